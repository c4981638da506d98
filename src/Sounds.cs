/*
 * Builds every clip in memory from Synth generators rather than loading assets. Load calls each
 * generator with a fixed seed, so the same audio comes out on every run, and wraps the float
 * samples in mono AudioClips at Synth.SampleRate. The static fields stay null until Load has run,
 * so it must be called before any of them, or Pick, is used.
 */
using System;
using UnityEngine;

namespace SirenHead
{
    internal static class Sounds
    {
        internal const int SirenSeed = 1201;
        internal const int ScreamSeed = 3307;
        internal const int DeathSeed = 5519;
        internal const int StepSeed = 7741;
        internal const int RadioSeed = 9109;
        internal const int WailSeed = 2213;
        internal const int CrunchSeed = 6607;

        internal static AudioClip SirenLoop;
        internal static AudioClip Scream;
        internal static AudioClip Death;
        internal static AudioClip Crunch;
        internal static AudioClip[] Steps;
        internal static AudioClip[] Radio;
        internal static AudioClip[] Wails;

        internal static void Load()
        {
            SirenLoop = Make("SirenHead_Siren", SirenSeed, Synth.SirenLoopSamples);
            Scream = Make("SirenHead_Scream", ScreamSeed, Synth.ScreamSamples);
            Death = Make("SirenHead_Death", DeathSeed, Synth.DeathSamples);
            Crunch = Make("SirenHead_Crunch", CrunchSeed, Synth.CrunchSamples);
            Steps = MakeSet("SirenHead_Step", 5, StepSeed, Synth.StepSamples);
            Radio = MakeSet("SirenHead_Radio", 4, RadioSeed, Synth.RadioSamples);
            Wails = MakeSet("SirenHead_Wail", 3, WailSeed, Synth.WailSamples);
        }

        internal static AudioClip Pick(AudioClip[] clips)
        {
            if (clips == null || clips.Length == 0) return null;
            // Range with int arguments excludes the maximum, so the index runs from 0 to Length -
            // 1.
            return clips[UnityEngine.Random.Range(0, clips.Length)];
        }

        private static AudioClip[] MakeSet(string name, int count, int seed, Func<int, float[]> generate)
        {
            var set = new AudioClip[count];
            for (var i = 0; i < count; i++)
                set[i] = Make(name + i, seed * (i + 1), generate);
            return set;
        }

        private static AudioClip Make(string name, int seed, Func<int, float[]> generate)
        {
            var samples = generate(seed);
            // The clip has one channel and is not streamed, and its length in frames equals the
            // generated sample count.
            var clip = AudioClip.Create(name, samples.Length, 1, Synth.SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
