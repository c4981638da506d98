using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SirenHead.Tests
{
    /// <summary>One test a job, through the plug-in as BepInEx loads it and the game runs it.</summary>
    public class JobTests
    {
        [Fact]
        public void Load_BindsTheConfigFileMakesTheSoundsAndPatchesTheGame()
        {
            ForestGiantAI giant = Host.Spawn(out _, new Vector3(0f, 0f, -200f));

            Assert.Contains("[Info   :SirenHead] SirenHead 1.0.0 loaded. Forest Keepers are now Siren Head.", Host.LoadLog);
            string[] lines = File.ReadAllLines(Host.ConfigFile);
            Assert.Equal(19, lines.Count(l => l.Contains(" = ")));
            Assert.Equal(new[] { "[General]", "[SirenHead]", "[Detection]", "[Audio]" }, lines.Where(l => l.StartsWith("[")));
            Assert.Contains("GiveUpDistance = 150.5", lines);
            Assert.Equal(150.5f, Plugin.GiveUpDistance.Value);
            Assert.NotNull(Sounds.SirenLoop);
            Assert.NotNull(giant.GetComponent<SirenHeadController>());
        }
    }
}
