/*
 * Generators turn a seed into a mono float buffer at SampleRate. Each one seeds System.Random with
 * its argument and computes one sample per loop step, in time order. The step reuses stateful
 * pieces: phase accumulators measured in cycles, one-pole smoothers of the form x += (target - x)
 * * k, Echo delay lines and Biquad filters. A tanh soft clip precedes Normalize to a fixed peak.
 * Because that state carries from sample to sample, samples must be produced in order.
 * SirenLoopSamples instead hands a per-sample closure to RenderLoop, which turns its output into a
 * seamless loop.
 */
using System;

namespace SirenHead
{
    /// <summary>
    /// Параметрический саунд-дизайн без единого внешнего файла.
    /// Каждый звук детерминирован по seed.
    /// </summary>
    internal static class Synth
    {
        /// <summary>
        /// Durations are written in seconds and converted with this constant. Sounds also passes it
        /// as the clip rate, so changing it keeps durations but changes the sample counts.
        /// </summary>
        internal const int SampleRate = 44100;
        private const double TwoPi = 6.283185307179586;

        internal static float[] SirenLoopSamples(int seed)
        {
            var rng = new Random(seed);
            var echoA = new Echo(0.38f);
            var echoB = new Echo(0.71f);
            // фазы держим между вызовами — фаза непрерывна
            double p1 = 0, p2 = 0, p3 = 0;
            var smooth = 0f;
            var wind = 0f;
            var crackle = 0f;

            // The closure mutates the phases, smoothers and echoes captured above. It must
            // therefore be called once per sample with increasing t, which is what RenderLoop
            // does.
            float Carrier(float t)
            {
                // Wraps t into [0, 1) of a 12 s cycle, including the negative t of the warmup. For
                // example, t = -1.5 gives 10.5 / 12 = 0.875, which falls in the silent part.
                var cycle = ((t % 12f + 12f) % 12f) / 12f;
                float shape;
                // The siren rises over the first 24% (2.88 s) and holds with a sag to 0.94 until
                // 50%. It then falls to 0 by 78% and stays silent for the rest.
                if (cycle < 0.24f) shape = SmoothStep(cycle / 0.24f);
                else if (cycle < 0.5f) shape = 1f - 0.06f * (cycle - 0.24f) / 0.26f;
                else if (cycle < 0.78f) shape = Lerp(0.94f, 0f, SmoothStep((cycle - 0.5f) / 0.28f));
                else shape = 0f;

                // Pitch runs from 165 Hz at shape 0 to 530 Hz at shape 1, with a ±1.2% vibrato at
                // 5.3 Hz.
                var hz = Lerp(165f, 530f, shape) * (1d + 0.012 * Math.Sin(TwoPi * 5.3 * t));
                p1 += hz / SampleRate;
                // The second and third voices sit at 1.19× and 1.004× the base pitch. The
                // near-unison third voice beats slowly against the first.
                p2 += hz * 1.19 / SampleRate;
                p3 += hz * 1.004 / SampleRate;
                var tone = Rotor(p1) * 0.5f + Rotor(p2) * 0.35f + Rotor(p3) * 0.3f;
                smooth += (tone - smooth) * 0.45f;

                // ветер: сглаженный шум с огибающей той же формы; редкие одиночные щелчки
                var hiss = (float)(rng.NextDouble() * 2 - 1);
                wind += (hiss - wind) * 0.08f;
                // At 1 / 6300 per sample this fires on average about 7 times a second. Each
                // crackle then decays by 0.9985 per sample.
                if (rng.NextDouble() < 1.0 / 6300.0) crackle = 1f;
                crackle *= 0.9985f;

                var raw = smooth * (0.55f + 0.45f * shape) + wind * 0.25f * shape + hiss * crackle * 0.35f;
                raw = (float)Math.Tanh(raw * 2.4f);
                return raw + echoA.Process(raw, 0.35f) * 0.35f + echoB.Process(raw, 0.2f) * 0.22f;
            }

            // Uses a 12 s period, a 1.5 s crossfade and 3 s of discarded warmup, so the echoes are
            // already full when the kept audio starts.
            var loop = RenderLoop(Carrier, 12f, 1.5f, 3f);
            Normalize(loop, 0.9f);
            return loop;
        }

        internal static float[] ScreamSamples(int seed)
        {
            var rng = new Random(seed);
            int total = (int)(2.6 * SampleRate);
            var result = new float[total];
            var echo = new Echo(0.33f);
            double phaseA = 0, phaseB = 0;
            var smoothTone = 0f;
            var lowpass = 0f;

            for (var i = 0; i < total; i++)
            {
                var t = i / (float)SampleRate;
                var hiss = (float)(rng.NextDouble() * 2 - 1);
                lowpass += (hiss - lowpass) * 0.3f;
                // Subtracting the smoothed noise from the raw noise leaves only its high-frequency
                // part.
                var air = hiss - lowpass;
                float raw;

                if (t < 2.15f)
                {
                    // Pitch glides from 260 to 780 Hz over 0.28 s. The vibrato depth grows with
                    // the same rise, so the onset is steady.
                    var rise = SmoothStep(Math.Min(1f, t / 0.28f));
                    var hz = Lerp(260f, 780f, rise) * (1d + 0.035 * Math.Sin(TwoPi * 6.2 * t) * rise);
                    phaseA += hz / SampleRate;
                    phaseB += hz * 1.5 / SampleRate;
                    var tone = Rotor(phaseA) * 0.6f + Saw(phaseB) * 0.25f;
                    smoothTone += (tone - smoothTone) * 0.6f;
                    var onset = Math.Min(1f, t / 0.04f);
                    // Fades the tone over its last 0.2 s. For example, t = 2.05 gives 0.5, and the
                    // fade reaches 0 at 2.15, where the noise burst takes over.
                    var sustainEnd = t > 1.95f ? 1f - (t - 1.95f) / 0.2f : 1f;
                    raw = (float)Math.Tanh((smoothTone + air * 0.18f) * 4f) * onset * sustainEnd;
                }
                else
                {
                    // прохрип: затухающий шумовой всплеск
                    var burst = t - 2.15f;
                    // Redrawn every sample, this chops the burst between full and 20% level. The
                    // burst itself decays as exp(-7 × elapsed).
                    var on = rng.NextDouble() < 0.5 ? 1f : 0.2f;
                    raw = air * on * (float)Math.Exp(-burst * 7f) * 0.6f;
                }

                result[i] = raw + echo.Process(raw, 0.3f) * 0.3f;
            }

            Normalize(result, 0.95f);
            return result;
        }

        internal static float[] DeathSamples(int seed)
        {
            var rng = new Random(seed);
            int total = (int)(5.0 * SampleRate);
            var result = new float[total];
            var echo = new Echo(0.45f);
            double phase = 0;
            var tone = 0f;
            var gate = 1f;
            var gateLeft = 0;

            for (var i = 0; i < total; i++)
            {
                var t = i / (float)SampleRate;
                var progress = t / 5f;

                // глиссандо вниз
                var hz = 34d + 500d * Math.Exp(-t * 1.1);
                phase += hz / SampleRate;
                var noise = (float)(rng.NextDouble() * 2 - 1);

                // к концу перебои всё чаще
                if (--gateLeft <= 0)
                {
                    gateLeft = (int)(Range(rng, 0.02f, 0.09f) * SampleRate);
                    gate = rng.NextDouble() < 0.25 + progress * 0.6 ? 0.1f : 1f;
                }

                var raw = Rotor(phase) * 0.7f + noise * 0.1f;
                tone += (raw - tone) * 0.35f;

                // Combines a 50 ms attack with (1 - progress)^1.5, which reaches 0 at 5 s. Halfway
                // through, the level is about 0.354.
                float level = Math.Min(1f, t / 0.05f) * (float)Math.Pow(1f - progress, 1.5);
                var output = (float)Math.Tanh(tone * 3f) * level * gate;
                result[i] = output + echo.Process(output, 0.35f) * 0.35f;
            }

            Normalize(result, 0.9f);
            return result;
        }

        internal static float[] StepSamples(int seed)
        {
            var rng = new Random(seed);
            // These three draws come first, so each seed fixes the thud pitch, the scrape pitch
            // and the scrape start before any noise is drawn.
            float impactHz = Range(rng, 38f, 52f);
            float scrapeHz = Range(rng, 170f, 290f);
            float scrapeStart = Range(rng, 0.05f, 0.14f);
            int total = (int)(1.3 * SampleRate);
            var result = new float[total];
            double ph1 = 0, ph2 = 0;
            var clickLp = 0f;
            var clackLp = 0f;
            var scrapeEnv = 0f;
            var nextScrape = 0f;

            for (var i = 0; i < total; i++)
            {
                var t = i / (float)SampleRate;
                var noise = (float)(rng.NextDouble() * 2 - 1);

                // глухой удар
                ph1 += impactHz * (0.7 + 0.5 * Math.Exp(-t * 12)) / SampleRate;
                var impact = (float)Math.Sin(TwoPi * ph1) * (float)Math.Exp(-t * 6.5) * Math.Min(1f, t / 0.006f);

                // щелчок и стук
                clickLp += (noise - clickLp) * 0.18f;
                var click = clickLp * (float)Math.Exp(-t * 16) * 0.9f;
                // The slower smoother (0.015) removes most of the noise level, which the ×3 gain
                // restores. Its slower decay (2.5) makes the clack outlast the click.
                clackLp += (noise - clackLp) * 0.015f;
                var clack = clackLp * (float)Math.Exp(-t * 2.5) * 3f;

                // скрежет подошвы
                float scrape = 0f;
                if (t > scrapeStart && t < scrapeStart + 0.32f)
                {
                    var u = t - scrapeStart;
                    // Inside the 0.32 s window, the envelope retriggers every 8–25 ms. A half-sine
                    // shapes the window, and the pitch sinks to 80.8% by its end.
                    if (u >= nextScrape)
                    {
                        scrapeEnv = 1f;
                        nextScrape = u + Range(rng, 0.008f, 0.025f);
                    }
                    scrapeEnv *= 0.996f;
                    ph2 += scrapeHz * (1 - u * 0.6) / SampleRate;
                    scrape = Saw(ph2) * scrapeEnv * (float)Math.Sin(Math.PI * u / 0.32f) * 0.22f;
                }

                result[i] = (float)Math.Tanh((impact * 1.3f + click + clack + scrape) * 1.4f);
            }

            Normalize(result, 0.95f);
            return result;
        }

        internal static float[] RadioSamples(int seed)
        {
            var rng = new Random(seed);
            // Clip length is random between 4 and 6 s. The sample count and every time marker
            // below depend on this value.
            float total = Range(rng, 4f, 6f);
            int count = (int)(total * SampleRate);
            var result = new float[count];
            var bandA = new Biquad();
            var peak1 = new Biquad();
            var peak2 = new Biquad();
            var bandB = new Biquad();
            // bandA colours the static noise, and bandB at a fixed 1200 Hz shapes the distorted
            // line signal.
            bandA.SetBandpass(Range(rng, 2200f, 3600f), 0.7);
            bandB.SetBandpass(1200, 0.6);
            var echo = new Echo(0.29f);

            float onsetAt = Range(rng, 0.6f, 1.4f);
            // The buzzing line sounds only between onsetAt and dropAt. sigAt + 0.9 stays below
            // total, so the signature ends before the clip does.
            float dropAt = total - Range(rng, 0.8f, 1.6f);
            float sigAt = Range(rng, 0.2f, total - 1f); // коротенькая сигнатура между порывами
            double ph = 0, ph2 = 0;
            float freq = Range(rng, 95f, 135f);
            // A starting gate of 0 makes the first sample inside the line window draw the filter
            // centres, target and pitch.
            int gate = 0;
            float gateTarget = 0f;
            float lineEnv = 0f;
            float swell = 0f;

            for (var i = 0; i < count; i++)
            {
                var t = i / (float)SampleRate;
                var n = (float)(rng.NextDouble() * 2 - 1);
                // Swells fire on average 3 times a second and decay by 0.99995 per sample. The
                // static level moves between 0.25 and 1 accordingly.
                if (rng.NextDouble() < 1.0 / 14700.0) swell = 1f;
                swell *= 0.99995f;
                var click = rng.NextDouble() < 0.002 ? n * 3 : 0; // щелчок
                var source = (float)bandA.Process(n) * (0.25f + 0.75f * swell) + click * 0.3f;

                float line = 0f;
                if (t > onsetAt && t < dropAt)
                {
                    if (--gate <= 0)
                    {
                        gate = (int)(Range(rng, 0.07f, 0.17f) * SampleRate);
                        peak1.SetBandpass(Range(rng, 280f, 820f), 5);
                        peak2.SetBandpass(Range(rng, 900f, 2300f), 7);
                        // One in five gates targets silence. lineEnv glides toward the target at
                        // 0.002 per sample, so changes are not abrupt.
                        gateTarget = rng.NextDouble() < 0.2 ? 0f : Range(rng, 0.5f, 1f);
                        freq *= Range(rng, 0.93f, 1.07f);
                        // The pitch takes a random walk of ±7% per gate, clamped to 80–160 Hz. For
                        // example, 155 × 1.07 = 165.85 becomes 160.
                        freq = Math.Max(80, Math.Min(160, freq));
                    }
                    lineEnv += (gateTarget - lineEnv) * 0.002f;

                    ph += freq / SampleRate;
                    var buzz = Saw(ph) + n * 0.15f;
                    // Two narrow resonances (Q 5 and 7) at random centres act as shifting formants
                    // on the sawtooth buzz.
                    line = (float)(peak1.Process(buzz) * 1.2 + peak2.Process(buzz) * 0.8) * lineEnv;
                    line = (float)bandB.Process(Math.Tanh(line * 3)) * 1.5f;
                }

                // одна короткая «сигнатура»: тон с подъёмом и спадом высоты
                float signature = 0f;
                if (t > sigAt && t < sigAt + 0.9f)
                {
                    var u = (t - sigAt) / 0.9f;
                    ph2 += Lerp(900f, 2300f, (float)Math.Sin(Math.PI * u)) / SampleRate;
                    signature = (float)Math.Sin(TwoPi * ph2) * (float)Math.Sin(Math.PI * u) * 0.12f;
                }

                // Applies a 0.15 s fade-in and a 0.4 s fade-out ending exactly at total.
                var env = Math.Min(1f, t / 0.15f) * Math.Min(1f, (total - t) / 0.4f);
                var raw = (float)Math.Tanh((source * 0.6f + line + signature) * 1.6f) * env;
                result[i] = raw + echo.Process(raw, 0.3f) * 0.3f;
            }

            Normalize(result, 0.8f);
            return result;
        }

        internal static float[] WailSamples(int seed)
        {
            var rng = new Random(seed);
            float total = Range(rng, 6.5f, 8f);
            int count = (int)(total * SampleRate);
            var result = new float[count];
            float start = Range(rng, 95f, 125f);
            // For example, start = 110 with a ratio of 3 gives a top of 330 Hz.
            float top = start * Range(rng, 2.6f, 3.2f);
            float peakAt = Range(rng, 2.0f, 2.8f);
            float holdUntil = peakAt + Range(rng, 1.0f, 1.8f);
            var echoA = new Echo(0.29f);
            var echoB = new Echo(0.53f);
            var echoC = new Echo(0.97f);
            double ph1 = 0, ph2 = 0;
            var tone = 0f;

            for (var i = 0; i < count; i++)
            {
                var t = i / (float)SampleRate;
                float shape;
                if (t < peakAt) shape = SmoothStep(t / peakAt);
                else if (t < holdUntil) shape = 1f;
                else shape = 1f - SmoothStep((t - holdUntil) / (total - holdUntil - 0.3f));
                double hz = Lerp(start, top, Math.Max(0, shape));
                hz *= 1 + 0.01 * Math.Sin(TwoPi * 4.1 * t); // лёгкое вибрато
                ph1 += hz / SampleRate;
                ph2 += hz * 1.19 / SampleRate;
                var body = Rotor(ph1) * 0.6f + Rotor(ph2) * 0.4f;
                tone += (body - tone) * 0.12f;
                var env = Math.Max(0f, shape) * Math.Min(1f, t / 0.3f);
                var voiced = tone * env;
                // Three echoes at 0.29, 0.53 and 0.97 s with decreasing feedback and mix spread
                // the tail.
                result[i] = voiced + echoA.Process(voiced, 0.4f) * 0.4f + echoB.Process(voiced, 0.35f) * 0.3f + echoC.Process(voiced, 0.3f) * 0.25f;
            }

            Normalize(result, 0.75f);
            return result;
        }

        internal static float[] CrunchSamples(int seed)
        {
            var rng = new Random(seed);
            int total = (int)(1.1 * SampleRate);
            var result = new float[total];
            var flakeAt = new float[11];
            var flakePitch = new float[11];
            float at = 0f;
            // Eleven flakes start at 0 and follow one another at 15–60 ms gaps. The last starts by
            // 0.6 s, and each has its own pitch between 1400 and 3200 Hz.
            for (var i = 0; i < 11; i++) { flakeAt[i] = at; flakePitch[i] = Range(rng, 1400f, 3200f); at += Range(rng, 0.015f, 0.06f); }
            float lowpass = 0f;
            var rumbleLp = 0f;
            for (var i = 0; i < total; i++)
            {
                var t = i / (float)SampleRate;
                var hiss = (float)(rng.NextDouble() * 2 - 1);
                lowpass += (hiss - lowpass) * 0.3f;
                var air = hiss - lowpass;

                // The thud's instantaneous frequency is 70 × (1 - t) Hz, sinking from 70 Hz at the
                // start to 7 Hz by the end at 1.1 s.
                var bend = t * (1 - t * 0.5);
                var mix = (float)Math.Sin(TwoPi * 70 * bend) * (float)Math.Exp(-t * 9f) * 0.8f;
                rumbleLp += (hiss - rumbleLp) * 0.06f;
                var rumble = rumbleLp * (float)Math.Exp(-t * 5f) * 2.2f
                    * (0.6f + 0.4f * (float)Math.Sin(TwoPi * 13 * t));
                mix += rumble;
                for (var f = 0; f < 11; f++)
                {
                    if (t < flakeAt[f]) continue;
                    var u = t - flakeAt[f];
                    // Each flake contributes for 80 ms only. Its tone and noise decay within a few
                    // milliseconds.
                    if (u > 0.08f) continue;
                    mix += ((float)Math.Sin(TwoPi * flakePitch[f] * u) * 0.5f * (float)Math.Exp(-u * 450f)
                        + air * (float)Math.Exp(-u * 600f)) * 0.8f;
                }

                result[i] = (float)Math.Tanh(mix * 1.5f);
            }
            Normalize(result, 0.9f);
            return result;
        }

        /// <summary>
        /// Phase is in cycles. tanh(3·sin) gives a near-square wave, which is mixed 70/30 with a
        /// sawtooth at the same phase.
        /// </summary>
        private static float Rotor(double phase) =>
            (float)Math.Tanh(3 * Math.Sin(TwoPi * phase)) * 0.7f + Saw(phase) * 0.3f;

        /// <summary>
        /// Renders warmup + period + crossfade samples in order and keeps those from t = 0 on. The
        /// first crossfade samples of the loop blend, with equal power, from the audio just past
        /// the period into the start. Sample core - 1 is therefore followed on wrap by raw[core],
        /// which is continuous. For 12 s, 1.5 s and 3 s this gives 529200 kept, 66150 blended and
        /// 132300 discarded samples.
        /// </summary>
        private static float[] RenderLoop(Func<float, float> render, float period, float crossfade, float warmup)
        {
            int pre = (int)(warmup * SampleRate);
            int core = (int)(period * SampleRate);
            int cross = (int)(crossfade * SampleRate);
            var raw = new float[core + cross];
            for (var t = -pre; t < core + cross; t++)
            {
                var s = render(t / (float)SampleRate);
                if (t >= 0) raw[t] = s;
            }

            var loop = new float[core];
            for (var i = 0; i < core; i++)
            {
                if (i < cross)
                {
                    var u = i / (double)cross;
                    loop[i] = (float)(raw[core + i] * Math.Cos(u * Math.PI / 2) + raw[i] * Math.Sin(u * Math.PI / 2));
                }
                else loop[i] = raw[i];
            }
            return loop;
        }

        private static float Saw(double phase)
        {
            // The fractional part works for negative phase too, giving a ramp from -1 to just
            // under 1 per cycle.
            var p = phase - Math.Floor(phase);
            return (float)(2 * p - 1);
        }

        /// <summary>
        /// Draws a uniform value in [min, max). Every call consumes one draw, so reordering calls
        /// changes the sounds produced for a seed.
        /// </summary>
        private static float Range(Random rng, float min, float max) => min + (float)rng.NextDouble() * (max - min);

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float SmoothStep(float t)
        {
            t = Math.Max(0f, Math.Min(1f, t));
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Scales so that the largest absolute sample equals peak. An all-zero buffer is returned
        /// unchanged.
        /// </summary>
        private static void Normalize(float[] samples, float peak)
        {
            float max = 0f;
            foreach (var s in samples) max = Math.Max(max, Math.Abs(s));
            if (max <= 0f) return;
            var scale = peak / max;
            for (var i = 0; i < samples.Length; i++) samples[i] *= scale;
        }

        /// <summary>
        /// A circular delay line with one slot per sample of delay. Process returns what was
        /// written one buffer length earlier and writes input plus that value times feedback, so
        /// each repeat is quieter by the feedback factor. For example, 0.38 s gives 16758 slots.
        /// </summary>
        private class Echo
        {
            private readonly float[] buffer;
            private int index;

            public Echo(float seconds) => buffer = new float[Math.Max(1, (int)(seconds * SampleRate))];

            public float Process(float input, float feedback)
            {
                var delayed = buffer[index];
                buffer[index] = input + delayed * feedback;
                index = (index + 1) % buffer.Length;
                return delayed;
            }
        }

        // полосовой фильтр (RBJ)
        private class Biquad
        {
            /// <summary>
            /// Coefficients are stored already divided by a0. The x/y history is kept across
            /// SetBandpass calls, so RadioSamples can retune mid-stream without resetting the
            /// filter.
            /// </summary>
            private double b0, b1, b2, a1, a2;
            private double x1, x2, y1, y2;

            public void SetBandpass(double hz, double q)
            {
                var w0 = TwoPi * hz / SampleRate;
                // This is the 0 dB peak-gain bandpass form: the centre frequency passes at unit
                // gain, and a higher q narrows the band.
                var alpha = Math.Sin(w0) / (2 * q);
                var norm = 1 + alpha;
                b0 = alpha / norm;
                b1 = 0;
                b2 = -alpha / norm;
                a1 = -2 * Math.Cos(w0) / norm;
                a2 = (1 - alpha) / norm;
            }

            public double Process(double x)
            {
                // Computes the direct-form-I difference equation, one input sample per call, in
                // time order.
                var y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                x2 = x1; x1 = x; y2 = y1; y1 = y;
                return y;
            }
        }
    }
}
