/*
 * Checks the plug-in through the Host helpers, the way a player in the game would meet it. Each
 * test spawns a Forest Keeper with Host.Spawn, and the spawn position picks the case: -200 keeps
 * it roaming, 50 stays unseen, 25 starts a chase and 8 ends in a grab. Time moves only through
 * Host.Run and Host.RunUntil in steps of Host.Frame, so every check is tied to an elapsed time.
 * Results are read from the state index, the agent speed, the one-shots on named audio sources,
 * the HUD's shake list and bone transforms.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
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
            // Save writes one " = " line per bound entry, so 19 also shows that no setting was
            // bound twice.
            Assert.Equal(19, lines.Count(l => l.Contains(" = ")));
            Assert.Equal(new[] { "[General]", "[SirenHead]", "[Detection]", "[Audio]" }, lines.Where(l => l.StartsWith("[")));
            // ConfigFile writes numbers in the invariant culture, so the file shows 150.5 with a
            // point whatever the machine's culture.
            Assert.Contains("GiveUpDistance = 150.5", lines);
            Assert.Equal(150.5f, Plugin.GiveUpDistance.Value);
            Assert.NotNull(Sounds.SirenLoop);
            Assert.NotNull(giant.GetComponent<SirenHeadController>());
        }

        [Fact]
        public void Start_TurnsTheForestKeeperIntoSirenHead()
        {
            // Height is 27 for this test only, held by the using declaration; the model's x scale
            // of 1.5 is checked under that value.
            using var height = Host.Set(Plugin.Height, 27f);
            ForestGiantAI giant = Host.Spawn(out _, new Vector3(0f, 0f, -200f));

            Transform model = Host.Find(giant, "SirenHeadModel");
            // Lists the renderers left enabled outside SirenHeadModel in child order, so both the
            // set and its order are checked.
            Assert.Equal(new[] { "Dust", "RadarDot", "Flames" },
                giant.GetComponentsInChildren<Renderer>(true).Where(r => r.enabled && !r.transform.IsChildOf(model)).Select(r => r.name));
            Assert.Equal(1.5f, model.localScale.x);
            // Distinct and OrderBy make this a check of which materials are used, not how often or
            // where.
            Assert.Equal(new[] { "SirenHead_Dark", "SirenHead_Metal", "SirenHead_Skin" },
                model.GetComponentsInChildren<MeshRenderer>(true).Select(r => r.sharedMaterial.name).Distinct().OrderBy(n => n));
            Assert.Same(Host.Find(giant, "SirenHeadGrip"), giant.holdPlayerPoint);
            Assert.Equal(AnimatorCullingMode.CullCompletely, giant.creatureAnimator.cullingMode);
            Assert.All(new[] { "SirenHeadSiren", "SirenHeadVoice", "SirenHeadSteps" },
                n => Assert.Same(giant.creatureSFX.outputAudioMixerGroup, Host.Source(giant, n).outputAudioMixerGroup));
            var scanNode = giant.GetComponentInChildren<ScanNodeProperties>();
            Assert.Equal(("Siren Head", "Don't let it get close."), (scanNode.headerText, scanNode.subText));
        }

        [Fact]
        public void VanillaSight_IsBlinded()
        {
            ForestGiantAI giant = Host.Spawn(out _, new Vector3(0f, 0f, 50f));
            Host.Run(3f);

            Assert.Equal(0, giant.currentBehaviourStateIndex);
            // At 50 m for 3 s (180 frames), the giant stays searching and Player0's stealth meter
            // stays under 0.1.
            Assert.True(giant.playerStealthMeters[0] < 0.1f);
        }

        [Fact]
        public void LockOn_ChasesAPlayerWithinTheRadiusThroughTheChaseRpc()
        {
            ForestGiantAI giant = Host.Spawn(out PlayerControllerB[] players, new Vector3(0f, 0f, 25f));
            // A quarter second, 15 frames, is enough at 25 m to lock on.
            Host.Run(0.25f);

            Assert.Equal(1, giant.currentBehaviourStateIndex);
            Assert.Same(players[0], giant.chasingPlayer);
        }

        [Fact]
        public void Chase_WindsUpToChaseSpeedAndEndsWhenTheTargetDies()
        {
            ForestGiantAI giant = Host.Spawn(out PlayerControllerB[] players, new Vector3(0f, 0f, 25f));
            Host.Run(0.25f);
            float before = giant.agent.speed;
            Host.Run(1f);
            // Speed climbs about 4 a second: one second after lock-on it is 3.9 to 4.1 higher, and
            // by two seconds it rests at 9.
            Assert.InRange(giant.agent.speed - before, 3.9f, 4.1f);
            Host.Run(1f);
            Assert.Equal(9f, giant.agent.speed);

            players[0].isPlayerDead = true;
            // Two frames after the target dies, the chase is over and the speed is back at 3.2.
            Host.Run(2 * Host.Frame);
            Assert.Equal(0, giant.currentBehaviourStateIndex);
            Assert.Equal(3.2f, giant.agent.speed);
        }

        [Fact]
        public void GrabAndEat_LiftsTheVictimBeforeTheHeadThenScreamsAndCrunches()
        {
            ForestGiantAI giant = Host.Spawn(out PlayerControllerB[] players, new Vector3(0f, 0f, 8f));
            PlayerControllerB victim = players[0];
            AudioSource voice = Host.Source(giant, "SirenHeadVoice");
            // RunUntil's result is asserted, so a grab that never comes fails here rather than
            // later.
            Assert.True(Host.RunUntil(() => victim.inAnimationWithEnemy != null));
            Vector3 caught = victim.transform.position;
            // Fear is zeroed and the shot count kept, so the checks below see only what the meal
            // adds.
            victim.fearLevel = 0f;
            int shots = voice.OneShots.Count;

            // Timeline from the grab: by 0.4 s the grip is within 0.5 m of where the victim was
            // caught. There is no voice shot by 1.85 s, then a full-volume scream by 1.95 s that
            // sets fear to 1. By 2.45 s the victim is beside the head and at most 3 m below it.
            // The crunch has not played at 4.65 s but has by 4.75 s.
            Host.Run(0.4f);
            Assert.True(Vector3.Distance(Host.Find(giant, "SirenHeadGrip").position, caught) < 0.5f);
            Host.Run(1.45f);
            Assert.Equal(shots, voice.OneShots.Count);
            Host.Run(0.1f);
            Assert.Equal((Sounds.Scream, 1f), (voice.OneShots.Last().clip, voice.OneShots.Last().volume));
            Assert.Equal(1f, victim.fearLevel);
            Host.Run(0.5f);
            Transform head = Host.Find(giant, "Head");
            Assert.InRange(head.position.y - victim.transform.position.y, 0f, 3f);
            Assert.True(Vector3.Distance(head.position, victim.transform.position) < 3f);
            Host.Run(2.2f);
            Assert.NotEqual(Sounds.Crunch, voice.OneShots.Last().clip);
            Host.Run(0.1f);
            Assert.Equal(Sounds.Crunch, voice.OneShots.Last().clip);

            // The meal over, the arm eases out of the hold instead of reaching back down.
            float held = victim.transform.position.y;
            Assert.True(Host.RunUntil(() => victim.isPlayerDead));
            Host.Run(2 * Host.Frame);
            // Two frames after death, the grip is no more than 1 m under the last height the
            // victim was held at.
            Assert.True(Host.Find(giant, "SirenHeadGrip").position.y > held - 1f);
        }

        [Fact]
        public void ChaseSounds_ScreamFearAndTheSirenFadingInThenOutAndStopping()
        {
            ForestGiantAI giant = Host.Spawn(out PlayerControllerB[] players, new Vector3(0f, 0f, 25f));
            AudioSource voice = Host.Source(giant, "SirenHeadVoice"), siren = Host.Source(giant, "SirenHeadSiren");
            Host.Run(0.25f);
            // The chase scream plays at 0.9, while the meal's plays at 1.
            Assert.Equal((Sounds.Scream, 0.9f), (voice.OneShots.Last().clip, voice.OneShots.Last().volume));
            Assert.Equal(1f, players[0].fearLevel);
            Host.Run(1f);
            Assert.True(siren.isPlaying);
            Assert.Equal(1f, siren.volume);

            players[0].isPlayerDead = true;
            Host.Run(1f);
            Assert.True(siren.isPlaying);
            // One second after the target dies, the siren still plays at 0.6 to 0.8; by 3.5 s it
            // has stopped.
            Assert.InRange(siren.volume, 0.6f, 0.8f);
            Host.Run(2.5f);
            Assert.False(siren.isPlaying);
        }

        [Fact]
        public void Ambient_WailsOrRadioWhileRoamingAndNoneWhileChasing()
        {
            using var min = Host.Set(Plugin.AmbientMinSeconds, 2f);
            using var max = Host.Set(Plugin.AmbientMaxSeconds, 3f);
            ForestGiantAI giant = Host.Spawn(out PlayerControllerB[] players, new Vector3(0f, 0f, -200f));
            AudioSource voice = Host.Source(giant, "SirenHeadVoice");
            Host.Run(20f);
            // With 2 to 3 s between ambient shots, 20 s gives between 20/3, about 6, and 20/2 = 10
            // of them.
            Assert.InRange(voice.OneShots.Count, 6, 10);
            Assert.All(voice.OneShots, o => Assert.Equal(0.85f, o.volume));
            Assert.All(voice.OneShots, o => Assert.Matches("^SirenHead_(Wail|Radio)", o.clip.name));

            Host.Run(0.25f, () => Host.KeepAhead(giant, players[0], 25f));
            Assert.Equal(Sounds.Scream, voice.OneShots.Last().clip);
            int heard = voice.OneShots.Count;
            // Held in the chase for 10 more seconds, the voice adds no shot, so ambient sounds
            // stop while chasing.
            Host.Run(10f, () => Host.KeepAhead(giant, players[0], 25f));
            Assert.Equal(1, giant.currentBehaviourStateIndex);
            Assert.Equal(heard, voice.OneShots.Count);
        }

        [Fact]
        public void Walking_EachFootfallPlaysAStepAndShakesTheCameraNearby()
        {
            // The local player stands in the ship, where it can't be locked on to: near, then far.
            ForestGiantAI giant = Host.Spawn(out PlayerControllerB[] players, new Vector3(0f, 0f, -200f));
            players[0].isInHangarShipRoom = true;
            AudioSource steps = Host.Source(giant, "SirenHeadSteps");
            // At 21 m every footfall shakes the camera a little. At 23 m footfalls go on but the
            // shake count stays the same, so the shake reach lies between 21 and 23 m.
            Host.Run(15f, () => Host.KeepAhead(giant, players[0], 21f));
            int near = steps.OneShots.Count;
            Assert.True(near > 3);
            Assert.Equal(Enumerable.Repeat(ScreenShakeType.Small, near), HUDManager.Instance.Shakes);
            Host.Run(15f, () => Host.KeepAhead(giant, players[0], 23f));
            Assert.True(steps.OneShots.Count > near + 3);
            Assert.Equal(near, HUDManager.Instance.Shakes.Count);

            Assert.All(steps.OneShots, o => Assert.Equal(0.75f, o.volume));
            Assert.All(steps.OneShots, o => Assert.InRange(o.pitch, 0.92f, 1.06f));
            // Pitches vary from step to step within 0.92 to 1.06.
            Assert.True(steps.OneShots.Select(o => o.pitch).Distinct().Count() > 1);
        }

        [Fact]
        public void HeadAndArms_FollowTheChasedPlayerTwitchWhenIdleAndShakeWhenStunned()
        {
            ForestGiantAI giant = Host.Spawn(out PlayerControllerB[] players, new Vector3(0f, 0f, -200f));
            Transform head = Host.Find(giant, "Head"), shoulder = Host.Find(giant, "Shoulder1");
            float idle = 0f;
            // The head stays within 0.01 degrees of rest for the first 3.5 s, then twitches more
            // than 3 degrees by 13 s.
            Host.Run(3.5f, () => idle = Math.Max(idle, Angle(head.localRotation, Quaternion.identity)));
            Assert.True(idle < 0.01f);
            Host.Run(9.5f, () => idle = Math.Max(idle, Angle(head.localRotation, Quaternion.identity)));
            Assert.True(idle > 3f);

            // Placing Player0 25 m along the giant's facing starts a chase.
            players[0].transform.position = giant.transform.position + giant.transform.forward * 25f;
            Host.Run(1.5f);
            Assert.Equal(1, giant.currentBehaviourStateIndex);
            Vector3 toEyes = (players[0].gameplayCamera.transform.position - head.position).normalized;
            // The head must point within 10 degrees of the line to the player's camera.
            Assert.True(Vector3.Dot(head.forward, toEyes) > Math.Cos(10 * Math.PI / 180));

            giant.stunNormalizedTimer = 2f;
            Host.Run(0.5f);
            // Half a second into the stun, one more frame turns both head and shoulder by over a
            // degree.
            Quaternion headBefore = head.localRotation, shoulderBefore = shoulder.localRotation;
            Host.Run(Host.Frame);
            Assert.True(Angle(head.localRotation, headBefore) > 1f);
            Assert.True(Angle(shoulder.localRotation, shoulderBefore) > 1f);
        }

        [Fact]
        public void Death_StopsTheSirenPlaysTheDeathSoundOnceAndFallsForwardThenLands()
        {
            ForestGiantAI giant = Host.Spawn(out PlayerControllerB[] players, new Vector3(0f, 0f, 25f));
            AudioSource voice = Host.Source(giant, "SirenHeadVoice"), siren = Host.Source(giant, "SirenHeadSiren");
            AudioSource steps = Host.Source(giant, "SirenHeadSteps");
            Transform root = Host.Find(giant, "SirenHeadModel");
            // Killed in mid-stride, when the next footfall is due.
            Host.Run(1.25f);
            players[0].isInHangarShipRoom = true;
            giant.isEnemyDead = true;
            // A dead body's legs land no footfall before the fall does.
            int heard = steps.OneShots.Count;
            Host.Run(Host.Frame);
            Assert.False(siren.isPlaying);
            Assert.Equal((Sounds.Death, 1f), (voice.OneShots.Last().clip, voice.OneShots.Last().volume));

            Host.Run(1.3f);
            // A dot of 0.3 to 0.45 puts the model's up 63 to 73 degrees from the giant's forward.
            // So about 1.3 s after death it has tipped some 17 to 27 degrees of its fall.
            Assert.InRange(Vector3.Dot(root.up, giant.transform.forward), 0.3f, 0.45f);
            Assert.True(Host.RunUntil(() => HUDManager.Instance.Shakes.Contains(ScreenShakeType.Big), 1.4f));
            // Landing adds exactly two step shots, after which the body lies flat with its up
            // along the giant's forward.
            Assert.Equal(heard + 2, steps.OneShots.Count);
            Assert.True(Vector3.Dot(root.up, giant.transform.forward) > 0.99f);
            Host.Run(3f);
            // Three more seconds add no step, big shake or second death sound.
            Assert.Equal(heard + 2, steps.OneShots.Count);
            Assert.Single(HUDManager.Instance.Shakes, ScreenShakeType.Big);
            Assert.Single(voice.OneShots, o => o.clip == Sounds.Death);

            // Killed in the middle of a meal: the meal's scream and crunch never follow.
            giant = Host.Spawn(out players, new Vector3(0f, 0f, 8f));
            voice = Host.Source(giant, "SirenHeadVoice");
            Assert.True(Host.RunUntil(() => players[0].inAnimationWithEnemy != null));
            Host.Run(1f);
            giant.isEnemyDead = true;
            Host.Run(5f);
            // Five seconds on, Death is still the voice's last shot.
            Assert.Equal(Sounds.Death, voice.OneShots.Last().clip);
        }

        [Fact]
        public void Synthesis_MakesEverySoundAndTheSameSeedGivesTheSameSamples()
        {
            // The siren loop holds 12 seconds of samples at Synth.SampleRate.
            Assert.Equal(12f * Synth.SampleRate, Sounds.SirenLoop.samples);
            Assert.Equal((5, 4, 3), (Sounds.Steps.Length, Sounds.Radio.Length, Sounds.Wails.Length));
            // Clip lengths are rounded to two decimals before comparing.
            Assert.Equal(new[] { 2.6f, 5f, 1.1f }, new[] { Sounds.Scream, Sounds.Death, Sounds.Crunch }.Select(c => (float)Math.Round(c.length, 2)));

            var kept = new float[Sounds.Steps[0].samples];
            Sounds.Steps[0].GetData(kept, 0);
            // Running the step synthesis again with the same seed gives the stored samples
            // exactly; doubling the seed changes them.
            Assert.Equal(kept, Synth.StepSamples(Sounds.StepSeed));
            Assert.NotEqual(kept, Synth.StepSamples(Sounds.StepSeed * 2));
        }

        [Fact]
        public void Materials_AreLitTiledOpaqueAndMadeOnce()
        {
            // Skin is checked at 256 pixels square, Metal at 128.
            foreach (var (material, size) in new[] { (Materials.Skin(), 256), (Materials.Metal(), 128) })
            {
                Assert.Equal("HDRP/Lit", material.shader.name);
                var texture = (Texture2D)material.GetTexture("_BaseColorMap");
                // One texture is bound under both property names.
                Assert.Same(texture, material.GetTexture("_MainTex"));
                Assert.Equal((size, size, TextureWrapMode.Repeat), (texture.width, texture.height, texture.wrapMode));
                Assert.True(texture.mipmapCount > 1);

                Color32[] pixels = texture.GetPixels32();
                Assert.All(pixels, p => Assert.Equal(255, p.a));
                // Across the wrap (last column to first, last row to first) colour steps no more than inside.
                int Step(int a, int b) => Math.Abs(pixels[a].r - pixels[b].r) + Math.Abs(pixels[a].g - pixels[b].g);
                int inside = 0, seam = 0;
                for (int i = 0; i < size; i++)
                {
                    // inside keeps the largest step between horizontal and vertical neighbours,
                    // with i fixing the row or column and j walking along it.
                    for (int j = 0; j < size - 1; j++) inside = Math.Max(inside, Math.Max(Step(i * size + j, i * size + j + 1), Step(j * size + i, (j + 1) * size + i)));
                    // seam compares the last pixel of each row with its first, and the last of
                    // each column with its first.
                    seam = Math.Max(seam, Math.Max(Step(i * size + size - 1, i * size), Step((size - 1) * size + i, i)));
                }
                // The wrap may step no more than the worst step inside, so the texture tiles
                // without a visible edge.
                Assert.InRange(seam, 0, inside);
            }
            // A second call returns the same instance, so these materials are made once.
            Assert.Same(Materials.Skin(), Materials.Skin());
            Assert.Same(Materials.Dark(), Materials.Dark());
        }

        /// <summary>
        /// Gives the angle in degrees between two rotations. The w of a⁻¹·b is the cosine of half
        /// the angle, e.g. 0.7071 for a 90 degree turn, giving 2·45 = 90. Abs counts q and -q as
        /// one rotation, and Min keeps rounding above 1 out of Acos.
        /// </summary>
        internal static float Angle(Quaternion a, Quaternion b) =>
            (float)(2 * Math.Acos(Math.Min(1, Math.Abs((Quaternion.Inverse(a) * b).w))) * 180 / Math.PI);
    }
}
