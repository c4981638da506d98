using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

// The host is static (one plug-in, one engine, one round at a time), so the tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SirenHead.Tests
{
    /// <summary>
    /// Does BepInEx's and the game's part for the tests: the plug-in loaded once per run as the
    /// loader does, then for each test a fresh scene with a round, players and a Forest Keeper.
    /// </summary>
    internal static class Host
    {
        internal const float Frame = 1f / 60f;
        internal static readonly string ConfigFile;
        /// <summary>What the plug-in logged while it loaded.</summary>
        internal static readonly string LoadLog;

        static Host()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "sirenhead-tests-" + Guid.NewGuid().ToString("N"));
            ConfigFile = Path.Combine(Paths.ConfigPath, "taldador.sirenhead.cfg");
            Directory.CreateDirectory(Paths.ConfigPath);
            // A user's edit made before the game starts.
            File.WriteAllText(ConfigFile, "[Detection]\nGiveUpDistance = 150.5\n");
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            }
            finally
            {
                Console.SetOut(console);
            }
            LoadLog = log.ToString();
        }

        /// <summary>
        /// A fresh scene: a giant at the origin, started while the players are far off, then a
        /// player placed at each position (the first is the local one).
        /// </summary>
        internal static ForestGiantAI Spawn(out PlayerControllerB[] players, params Vector3[] positions)
        {
            Engine.Clear();
            UnityEngine.Random.InitState(1);
            players = Round.Begin(Array.ConvertAll(positions, _ => new Vector3(0f, 0f, -1000f)));
            ForestGiantAI giant = ForestKeeper.Spawn(Vector3.zero);
            Engine.Step(Frame);
            for (int i = 0; i < positions.Length; i++) players[i].transform.position = positions[i];
            return giant;
        }

        /// <summary>Keeps the player this far ahead of the giant (along +Z), so a chase can't reach it.</summary>
        internal static void KeepAhead(ForestGiantAI giant, PlayerControllerB player, float distance) =>
            player.transform.position = giant.transform.position + new Vector3(0f, 0f, distance);

        internal static Transform Find(Component root, string name) =>
            Array.Find(root.GetComponentsInChildren<Transform>(true), t => t.name == name);

        /// <summary>Steps whole frames for this long, the host's own part before each.</summary>
        internal static void Run(float seconds, Action eachFrame = null)
        {
            for (int frames = (int)Math.Round(seconds / Frame); frames > 0; frames--)
            {
                eachFrame?.Invoke();
                Engine.Step(Frame);
            }
        }

        /// <summary>Steps frames until the condition holds; false if it still doesn't after the time given.</summary>
        internal static bool RunUntil(Func<bool> done, float maxSeconds = 10f)
        {
            for (float t = 0f; t < maxSeconds; t += Frame)
            {
                if (done()) return true;
                Engine.Step(Frame);
            }
            return done();
        }

        /// <summary>Sets a config entry for one test and puts the old value back when disposed.</summary>
        internal static IDisposable Set<T>(ConfigEntry<T> entry, T value)
        {
            T old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        internal static AudioSource Source(ForestGiantAI giant, string name) =>
            Array.Find(giant.GetComponentsInChildren<AudioSource>(true), s => s.name == name);

        private sealed class Restore : IDisposable
        {
            private readonly Action undo;
            internal Restore(Action undo) => this.undo = undo;
            public void Dispose() => undo();
        }
    }
}
