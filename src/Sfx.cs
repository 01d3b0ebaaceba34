/*
 * Builds every sound as a mono AudioClip at runtime from code, with no audio files. Each public
 * method hands Make a cache key, a length in seconds and a lambda that fills a float sample
 * buffer. Make returns the cached clip for that key if one exists. Otherwise it allocates the
 * buffer, runs the lambda, optionally scales the result so its loudest sample equals the given
 * peak, and creates and caches the clip. The lambdas share the helpers Saw, Noise, BandPass,
 * LowPass and Echo, and seed System.Random with fixed numbers, so a given key always yields the
 * same samples.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LethalFazbear
{
    /// Every sound the mod needs, synthesised as an AudioClip at
    /// runtime. Cached per name so each is built once.
    internal static class Sfx
    {
        /// <summary>
        /// Unity's overloaded == makes a destroyed clip compare equal to null, so Make rebuilds
        /// such an entry instead of returning it.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> cache = new Dictionary<string, AudioClip>();
        /// <summary>
        /// One sample rate sets buffer lengths, filter coefficients and the time t = i / Rate that
        /// every synth uses.
        /// </summary>
        private const int Rate = 44100;

        /// <summary>
        /// Only the key decides reuse: a second call with the same key returns the first clip even
        /// if the lambda or peak would differ.
        /// </summary>
        private static AudioClip Make(string key, float seconds, Func<float[], int> synth,
            bool normalize = true, float peak = 0.95f)
        {
            if (cache.TryGetValue(key, out AudioClip cached) && cached != null) return cached;
            // The length is truncated to whole samples, e.g. 0.12 s gives 5292 and 1.6 s gives
            // 70560.
            var d = new float[(int)(seconds * Rate)];
            synth(d);
            if (normalize)
            {
                // Starting at 0.0001 keeps the division below finite when the buffer is silent;
                // all-zero samples stay zero after scaling.
                float m = 0.0001f;
                for (int i = 0; i < d.Length; i++) m = Mathf.Max(m, Mathf.Abs(d[i]));
                // Scaling goes both ways, e.g. a loudest sample of 2.0 with peak 0.7 gives k =
                // 0.35, and a quiet buffer is made louder.
                float k = peak / m;
                for (int i = 0; i < d.Length; i++) d[i] *= k;
            }
            // One channel, not streamed, so SetData below supplies the whole clip at once.
            var c = AudioClip.Create("Fazbear " + key, d.Length, 1, Rate, false);
            c.SetData(d, 0);
            cache[key] = c;
            return c;
        }

        /// <summary>
        /// Phase is counted in cycles, and the result runs from -1 up to just under 1, e.g. phase
        /// 0.25 gives 0.5 and phase 0.75 gives -0.5.
        /// </summary>
        private static float Saw(float phase) => 2f * (phase - Mathf.Floor(phase + 0.5f));
        /// <summary>
        /// Uniform noise in [-1, 1); every call advances the generator, so the order of calls
        /// shapes the output.
        /// </summary>
        private static float Noise(System.Random r) => (float)r.NextDouble() * 2f - 1f;

        /// <summary>
        /// Second-order band-pass with unity gain at its centre frequency; it is a struct holding
        /// its own history, so each synth keeps a local copy and copies never share state.
        /// </summary>
        private struct BandPass
        {
            private float a0, a1, a2, b1, b2, x1, x2, y1, y2;
            public BandPass(float freq, float q)
            {
                // w is the centre frequency in radians per sample; a larger q gives a smaller
                // alpha and a narrower band.
                float w = 2f * Mathf.PI * freq / Rate;
                float alpha = Mathf.Sin(w) / (2f * q);
                float cosw = Mathf.Cos(w);
                float a0d = 1f + alpha;
                // Fields named a are the feed-forward taps and b the feedback taps, all divided by
                // 1 + alpha so the output needs no further division.
                a0 = alpha / a0d; a1 = 0f; a2 = -alpha / a0d;
                b1 = -2f * cosw / a0d; b2 = (1f - alpha) / a0d;
                x1 = x2 = y1 = y2 = 0;
            }
            public float Run(float x)
            {
                // Each output mixes the current and two previous inputs with the two previous
                // outputs.
                float y = a0 * x + a1 * x1 + a2 * x2 - b1 * y1 - b2 * y2;
                // History shifts only after y is computed, since the formula above reads the old
                // values.
                x2 = x1; x1 = x;
                y2 = y1; y1 = y;
                return y;
            }
        }

        /// <summary>
        /// One-pole smoother: k is the fraction of the gap to the input closed each sample, e.g.
        /// 400 Hz gives k ≈ 0.055.
        /// </summary>
        private struct LowPass
        {
            private float k, y;
            public LowPass(float freq) { k = 1f - Mathf.Exp(-2f * Mathf.PI * freq / Rate); y = 0f; }
            public float Run(float x) { y += k * (x - y); return y; }
        }

        /// <summary>
        /// Feedback delay: copy accumulates its own delayed samples, so echo n comes back scaled by
        /// feedback to the n, e.g. 0.19 s is 8379 samples.
        /// </summary>
        private static void Echo(float[] d, float delaySec, float feedback, float mix)
        {
            int del = (int)(delaySec * Rate);
            var copy = (float[])d.Clone();
            // Samples before the first delay stay dry, and a delay at least as long as the buffer
            // leaves it unchanged.
            for (int i = del; i < d.Length; i++)
            {
                copy[i] += copy[i - del] * feedback;
                // The wet signal already holds the dry sample, so mix 0.35 keeps 0.65 dry plus
                // 0.35 of dry and echoes.
                d[i] = d[i] * (1f - mix) + copy[i] * mix;
            }
        }

        // ---------------------------------------------------------------- enemy

        public static AudioClip Scream(int seed, float basePitch) => Make("scream" + seed, 1.6f, d =>
        {
            // The seed picks the pitch jumps and the noise, while the cache key holds only the
            // seed, so basePitch counts only on the first build for that seed.
            var r = new System.Random(seed);
            var ph = new float[5];
            // Three near-unison oscillators thicken the tone, and two more sit about a fifth and
            // an octave above.
            var mult = new[] { 1f, 1.007f, 0.993f, 1.5f, 2.01f };
            float pitch = basePitch, target = basePitch;
            var nf = new BandPass(2400, 0.7f);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // Every 1336 samples (about 30 ms) a new target is drawn between 1 and 2.6 times
                // basePitch.
                if (i % 1336 == 0) target = basePitch * (1f + (float)r.NextDouble() * 1.6f);
                // Pitch closes 0.4% of the gap per sample, so jumps glide over a few milliseconds
                // instead of clicking.
                pitch += (target - pitch) * 0.004f;
                float s = 0;
                for (int k = 0; k < ph.Length; k++)
                {
                    ph[k] += pitch * mult[k] / Rate;
                    s += Saw(ph[k]) * (k < 3 ? 0.35f : 0.2f);
                }
                // A 73 Hz tremolo swings the level between 0.2 and 1.0.
                s *= 0.6f + 0.4f * Mathf.Sin(2 * Mathf.PI * 73 * t);
                s += nf.Run(Noise(r)) * 1.8f;
                // Gain 4 into tanh saturates the sum into a harsh, bounded signal.
                s = (float)Math.Tanh(s * 4.0);
                // 12 ms attack, then a fade over the last 0.35 s that reaches zero exactly at 1.6
                // s.
                float env = Mathf.Min(1f, t / 0.012f) * Mathf.Clamp01((1.6f - t) / 0.35f);
                d[i] = s * env;
            }
            return 0;
        });

        public static AudioClip Step(int variant) => Make("step" + variant, 0.45f, d =>
        {
            // Each variant has its own seed, offset by 100, and shifted pitches below, so
            // footsteps differ.
            var r = new System.Random(100 + variant);
            // Variant 2, for example, thumps at 76 Hz.
            float thump = 62f + variant * 7f;
            var resonances = new[] { 520f + variant * 40, 1130f + variant * 25, 1870f + variant * 60, 2650f };
            var bp = new BandPass(1600f, 1.2f);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // The factor (1 - 0.4t) bends the thud's pitch down as it decays.
                float thud = Mathf.Sin(2 * Mathf.PI * thump * t * (1 - t * 0.4f)) * Mathf.Exp(-t * 22f) * 1.4f;
                float res = 0;
                for (int k = 0; k < resonances.Length; k++)
                    res += Mathf.Sin(2 * Mathf.PI * resonances[k] * t) * Mathf.Exp(-t * (14f + k * 6f)) * 0.18f;
                float click = bp.Run(Noise(r)) * Mathf.Exp(-t * 60f) * 0.9f;
                // A faint 900 Hz buzz sweeping upward, faded in over 50 ms.
                float rattle = Mathf.Sin(2 * Mathf.PI * (900f + 900f * t) * t) * 0.06f
                               * Mathf.Clamp01(t * 20f) * Mathf.Exp(-t * 6f);
                d[i] = thud + res + click + rattle;
            }
            return 0;
        });

        public static AudioClip Shutdown() => Make("shutdown", 1.6f, d =>
        {
            var r = new System.Random(31);
            float ph = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // Exponent 0.6 makes the fall fast early, e.g. at 0.8 s the frequency is about 346
                // Hz.
                float f = Mathf.Lerp(900f, 60f, Mathf.Pow(t / 1.6f, 0.6f));
                // Phase is summed sample by sample because the frequency changes; sin(2πft) with a
                // moving f would bend the sweep.
                ph += f / Rate;
                float body = Mathf.Sin(2 * Mathf.PI * ph) * 0.6f + Saw(ph * 2f) * 0.2f;
                // Full level until 0.9 s, then down to zero at 1.5 s.
                body *= Mathf.Clamp01((1.5f - t) / 0.6f);
                // A short low thunk and burst of noise lands after the whine has nearly faded.
                if (t > 1.3f && t < 1.45f)
                    body += Mathf.Sin(2 * Mathf.PI * 70f * t) * Mathf.Exp(-(t - 1.3f) * 30f) * 1.2f
                            + Noise(r) * 0.3f * Mathf.Exp(-(t - 1.3f) * 40f);
                d[i] = body;
            }
            return 0;
        }, true, 0.7f);

        // --------------------------------------------------------------- chimes

        public static AudioClip Ding() => Make("ding", 2.2f, d =>
        {
            float[] f = { 880f, 698.46f }; // A5 then F5
            for (int n = 0; n < 2; n++)
            {
                // The second note starts 0.45 s in, at sample 19845.
                int start = (int)(n * 0.45f * Rate);
                // Each note rings to the end of the buffer, so the two overlap and add.
                for (int i = 0; start + i < d.Length; i++)
                {
                    float t = i / (float)Rate;
                    float v = Mathf.Sin(2 * Mathf.PI * f[n] * t) + 0.35f * Mathf.Sin(2 * Mathf.PI * f[n] * 2.4f * t) * Mathf.Exp(-t * 5f);
                    // Clamp01(t * 300) ramps in over about 3 ms so each attack does not click.
                    d[start + i] += v * Mathf.Exp(-t * 2.2f) * Mathf.Clamp01(t * 300f) * 0.45f;
                }
            }
            return 0;
        }, true, 0.7f);

        public static AudioClip Boot() => Make("boot", 1.4f, d =>
        {
            float ph = 0;
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // Exponent 1.4 makes the rise from 80 Hz slow at first and steep near 1100 Hz.
                float f = Mathf.Lerp(80f, 1100f, Mathf.Pow(t / 1.4f, 1.4f));
                ph += f / Rate;
                float tone = Mathf.Sin(2 * Mathf.PI * ph) * 0.5f;
                // modT restarts every 0.18 s, retriggering a fast-decaying 2400 Hz beep.
                float modT = t % 0.18f;
                tone += Mathf.Sin(2 * Mathf.PI * 2400f * t) * Mathf.Exp(-modT * 120f) * 0.4f; // beep-beep modulation
                // Fades in over 1/6 s and out over the last 0.2 s.
                d[i] = tone * Mathf.Clamp01(t * 6f) * Mathf.Clamp01((1.4f - t) * 5f);
            }
            return 0;
        }, true, 0.6f);

        /// Glockenspiel-like chimes: a short phrase of bell notes that
        /// ring out one after another.
        public static AudioClip Chimes() => Make("chimes", 9.0f, d =>
        {
            float[] notes = { 659.25f, 523.25f, 587.33f, 392f, 392f, 587.33f, 659.25f, 523.25f };
            // Six notes at 1.2 s spacing are played, reading the array in order.
            for (int n = 0; n < 6; n++)
            {
                int start = (int)(n * 1.2f * Rate);
                float f = notes[n % notes.Length];
                // A note rings up to 3.5 s but stops at the buffer end; the note at 6.0 s is cut
                // at 9.0 s.
                for (int i = 0; start + i < d.Length && i < (int)(3.5f * Rate); i++)
                {
                    float t = i / (float)Rate;
                    // bell partials: fundamental, an inharmonic overtone, a high ping
                    float v = Mathf.Sin(2 * Mathf.PI * f * t)
                              + 0.5f * Mathf.Sin(2 * Mathf.PI * f * 2.76f * t) * Mathf.Exp(-t * 2f)
                              + 0.25f * Mathf.Sin(2 * Mathf.PI * f * 5.4f * t) * Mathf.Exp(-t * 4f);
                    d[start + i] += v * Mathf.Exp(-t * 1.1f) * Mathf.Clamp01(t * 200f) * 0.4f;
                }
            }
            return 0;
        }, true, 0.8f);

        public static AudioClip Servo() => Make("servo", 0.32f, d =>
        {
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // Because f itself grows with t, the phase is 2π(700t + 1100t²), so the heard
                // pitch rises from 700 to about 1400 Hz.
                float f = 700f + 1100f * t;
                float tone = Mathf.Sin(2 * Mathf.PI * f * t) + 0.4f * Mathf.Sin(2 * Mathf.PI * f * 2.02f * t);
                tone *= 0.5f + 0.5f * Mathf.Sin(2 * Mathf.PI * 47f * t); // gear teeth
                // A half-sine window over 0.32 s keeps both ends at zero.
                d[i] = tone * Mathf.Sin(Mathf.PI * t / 0.32f) * 0.5f;
            }
            return 0;
        }, true, 0.5f);

        public static AudioClip Laugh() => Make("laugh", 2.2f, d =>
        {
            var r = new System.Random(7);
            float ph = 0;
            var f1 = new BandPass(480, 6);
            var f2 = new BandPass(820, 7);
            var f3 = new BandPass(2450, 9);
            var lp = new LowPass(3200);
            // Three laugh bursts of 0.42 s each.
            var starts = new[] { 0.05f, 0.52f, 0.98f };
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float env = 0, f = 82f;
                for (int b = 0; b < starts.Length; b++)
                {
                    float local = t - starts[b];
                    // Outside every burst env stays 0 and f 82, so that stretch is silent.
                    if (local < 0 || local > 0.42f) continue;
                    env = Mathf.Sin(Mathf.PI * local / 0.42f);
                    env *= env;
                    // Burst 1 at 0.2 s in, for example, gives 96 - 6 - 6 = 84 Hz.
                    f = 96f - b * 6f - local * 30f;      // descends as it runs out of breath
                }
                // After 1.45 s a decaying tail overrides the bursts at a lower pitch.
                if (t > 1.45f) { float local = t - 1.45f; env = 0.6f * Mathf.Exp(-local * 3f) * Mathf.Clamp01(local * 20f); f = 70f - local * 10f; }
                // About 5.9 Hz vibrato of ±2% (37 rad/s).
                ph += f * (1f + 0.02f * Mathf.Sin(t * 37f)) / Rate;
                // The sixth power of the positive half-sine gives narrow glottal-like pulses,
                // shifted down by 0.3.
                float buzz = Mathf.Pow(Mathf.Max(0, Mathf.Sin(2 * Mathf.PI * ph)), 6f) * 2f - 0.3f;
                buzz += Noise(r) * 0.05f;
                // Three band-passes act as formants, shaping the pulses into a voice.
                float v = f1.Run(buzz) * 1.2f + f2.Run(buzz) * 0.8f + f3.Run(buzz) * 0.25f;
                v = (float)Math.Tanh(v * 3.0);
                d[i] = lp.Run(v) * env;
            }
            Echo(d, 0.19f, 0.35f, 0.35f);
            return 0;
        }, true, 0.95f);

        public static AudioClip MusicBox() => Make("musicbox", 16.7f, d =>
        {
            // 112 bpm, one octave up.
            float[,] notes =
            {
                { 12, .75f }, { 14, .25f }, { 12, .5f }, { 9, .5f }, { 9, .5f }, { 9, .5f }, { 7, .5f }, { 9, .5f },
                { 10, .5f }, { 9, 1.5f }, { 10, .75f }, { 7, .25f }, { 12, .5f }, { 9, .5f }, { 5, 1f }, { 2, .5f },
                { 7, .5f }, { 0, 2f }, { 2, .75f }, { 7, .25f }, { 9, .5f }, { 10, .5f }, { 9, .5f }, { 7, .5f },
                { 5, .5f }, { 4, .5f }, { 5, .5f }, { 7, 1.5f }, { 12, .75f }, { 14, .25f }, { 12, .5f }, { 9, .5f },
                { 9, .5f }, { 9, .5f }, { 7, .5f }, { 9, .5f }, { 10, .5f }, { 9, 1.5f }, { 7, .5f }, { 5, .5f },
                { 4, .5f }, { 2, .5f }, { 4, 1f }, { 7, 1f }, { 5, 2f },
            };
            float beat = 60f / 112f;
            float t0 = 0.1f;
            for (int n = 0; n < notes.GetLength(0); n++)
            {
                // Offset 12 maps to 523.25 Hz before doubling, so it sounds at 1046.5 Hz and
                // offset 0 at 523.25 Hz.
                float f = 523.25f * Mathf.Pow(2f, (notes[n, 0] - 12f) / 12f) * 2f;
                // t0 begins with a 0.1 s lead-in and marks each note's start.
                int start = (int)(t0 * Rate);
                // Clamps each note to what is left of the buffer; the cue is 16.7 s long so that the
                // last note (from 15.1 s, 28 beats after the lead-in) fits with its 1.6 s decay.
                int len = Math.Min(d.Length - start, (int)(1.6f * Rate));
                for (int i = 0; i < len; i++)
                {
                    float t = i / (float)Rate;
                    float v = Mathf.Sin(2 * Mathf.PI * f * t) * Mathf.Exp(-t * 3.2f)
                              + 0.35f * Mathf.Sin(2 * Mathf.PI * f * 3.98f * t) * Mathf.Exp(-t * 9f)
                              + 0.15f * Mathf.Sin(2 * Mathf.PI * f * 2f * t) * Mathf.Exp(-t * 5f)
                              + 0.2f * Mathf.Sin(2 * Mathf.PI * f * 7.1f * t) * Mathf.Exp(-t * 40f); // pluck
                    d[start + i] += v * 0.3f;
                }
                // One beat is 60/112 ≈ 0.536 s, so a 0.5 entry advances about 0.27 s.
                t0 += notes[n, 1] * beat;
            }
            Echo(d, 0.11f, 0.3f, 0.25f);
            return 0;
        }, true, 0.8f);

        public static AudioClip PotsAndPans() => Make("pots", 4f, d =>
        {
            var r = new System.Random(55);
            // One attack at random intervals, each a cluster of metal partials.
            float t0 = 0.05f;
            // Hits keep starting until t0 reaches 3.6 s.
            while (t0 < 3.6f)
            {
                // Each hit has its own base pitch between 280 and 800 Hz.
                float f = 280f + (float)r.NextDouble() * 520f;
                var partials = new[] { 1f, 2.32f, 3.86f, 5.41f, 6.93f };
                float vol = 0.5f + (float)r.NextDouble() * 0.5f;
                int start = (int)(t0 * Rate);
                // Without the clamp, a hit starting near 3.6 s would run 0.3 s past the 4 s
                // buffer.
                int len = Math.Min(d.Length - start, (int)(0.7f * Rate));
                for (int i = 0; i < len; i++)
                {
                    float t = i / (float)Rate;
                    float v = 0;
                    for (int k = 0; k < partials.Length; k++)
                        v += Mathf.Sin(2 * Mathf.PI * f * partials[k] * t) * Mathf.Exp(-t * (6f + k * 4f)) / (k + 1);
                    v += Noise(r) * Mathf.Exp(-t * 80f) * 0.6f; // the initial hit
                    d[start + i] += v * vol;
                }
                // Gaps of 0.15–0.65 s; the draws inside the loop above come first, so these gaps
                // depend on them too.
                t0 += 0.15f + (float)r.NextDouble() * 0.5f;
            }
            return 0;
        }, true, 0.7f);

        public static AudioClip Static() => Make("static", 1.4f, d =>
        {
            var r = new System.Random(3);
            var bp = new BandPass(3000, 0.5f);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // About 0.2% of samples get a loud crackle; the test itself uses a random draw.
                float crackle = r.NextDouble() < 0.002 ? Noise(r) * 3f : 0f;
                // Full level until 1.0 s, then fades to zero over the last 0.4 s.
                d[i] = (bp.Run(Noise(r)) * 2f + crackle) * Mathf.Clamp01((1.4f - t) / 0.4f);
            }
            return 0;
        }, true, 0.8f);

        // ------------------------------------------------------ ambience / area

        public static AudioClip Drone() => Make("drone", 6f, d =>
        {
            var r = new System.Random(9);
            var lp = new LowPass(400f);
            int fade = Rate / 2;
            var next = new float[fade];
            // Runs half a second past the end, into next: what would follow the last sample.
            for (int i = 0; i < d.Length + fade; i++)
            {
                float t = i / (float)Rate;
                float v = Mathf.Sin(2 * Mathf.PI * 41f * t)
                          + Mathf.Sin(2 * Mathf.PI * 41.7f * t) // a detuned doubling -> slow beating
                          + 0.5f * Mathf.Sin(2 * Mathf.PI * 82.5f * t);
                v += lp.Run(Noise(r)) * 2.5f;
                // Filter and phase carry on past the end, so next[0] is the true continuation of
                // the last sample; the crossfade then starts the clip with it.
                if (i < d.Length) d[i] = v; else next[i - d.Length] = v;
            }
            // Crossfades the first half second from what follows the end, so the clip loops
            // without a click.
            for (int i = 0; i < fade; i++) { float g = i / (float)fade; d[i] = d[i] * g + next[i] * (1f - g); }
            return 0;
        }, true, 0.6f);

        public static AudioClip Moan(int seed, float pitch) => Make("moan" + seed, 1.8f, d =>
        {
            var r = new System.Random(seed);
            float ph = 0;
            var f1 = new BandPass(340, 5);
            var f2 = new BandPass(700, 6);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // About 4.8 Hz vibrato of ±4%, with the pitch sinking 8% per second, about 14% by
                // the end.
                ph += pitch * (1 + 0.04f * Mathf.Sin(t * 30) - t * 0.08f) / Rate;
                float src = Saw(ph) + Noise(r) * 0.1f;
                float v = (float)Math.Tanh((f1.Run(src) + f2.Run(src) * 0.6f) * 4.0);
                // A half-sine swell over the full 1.8 s.
                d[i] = v * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / 1.8f));
            }
            Echo(d, 0.23f, 0.3f, 0.3f);
            return 0;
        }, true, 0.95f);

        public static AudioClip Hum() => Make("hum", 4f, d =>
        {
            var r = new System.Random(4);
            var lp = new LowPass(900);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // 60 Hz with its second and third harmonics; the 0.35 peak keeps it quiet.
                float v = Mathf.Sin(2 * Mathf.PI * 60 * t) * 0.5f + Mathf.Sin(2 * Mathf.PI * 120 * t) * 0.35f
                          + Mathf.Sin(2 * Mathf.PI * 180 * t) * 0.12f;
                v += lp.Run(Noise(r)) * 0.4f;
                d[i] = v;
            }
            return 0;
        }, true, 0.35f);

        public static AudioClip Curtain() => Make("curtain", 0.9f, d =>
        {
            var r = new System.Random(12);
            var bp = new BandPass(1800, 0.8f);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // 40 rad/s (about 6.4 Hz) flutters the level between 0.2 and 1.0.
                d[i] = bp.Run(Noise(r)) * Mathf.Sin(Mathf.PI * t / 0.9f) * (0.6f + 0.4f * Mathf.Sin(t * 40f));
            }
            return 0;
        }, true, 0.5f);

        public static AudioClip DoorSlam() => Make("doorslam", 1.1f, d =>
        {
            var r = new System.Random(5);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // For the first 0.12 s, noise rises linearly before the body starts.
                float impact = t < 0.12f ? (Noise(r) * 0.25f) * (t / 0.12f) : 0f;
                float env = t >= 0.12f ? Mathf.Exp(-(t - 0.12f) * 9f) : 0f;
                float v = Mathf.Sin(2 * Mathf.PI * 55f * t) * env + Mathf.Sin(2 * Mathf.PI * 140f * t) * env * 0.5f
                          + Noise(r) * env * 0.5f;                                   // the door hitting its frame
                // A 410 Hz ring starting with the impact and decaying more slowly than the body.
                float latch = t >= 0.12f ? Mathf.Sin(2 * Mathf.PI * 410f * t) * Mathf.Exp(-(t - 0.12f) * 5f) * 0.2f : 0f;
                d[i] = impact + v + latch;
            }
            return 0;
        }, true, 0.95f);

        public static AudioClip DoorOpen() => Make("dooropen", 0.7f, d =>
        {
            var r = new System.Random(6);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Clamp01(t * 20f) * Mathf.Exp(-t * 3f);
                // The tone's heard pitch is 90 + 120t Hz, a slight upward creak.
                d[i] = (Noise(r) * 0.4f + Mathf.Sin(2 * Mathf.PI * (90f + 60f * t) * t) * 0.5f) * env;
            }
            return 0;
        }, true, 0.7f);

        public static AudioClip Click() => Make("click", 0.12f, d =>
        {
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // Two decaying sine pings, the 2400 Hz… the 2200 Hz one fading faster than the 700
                // Hz one.
                d[i] = Mathf.Sin(2 * Mathf.PI * 2200f * t) * Mathf.Exp(-t * 90f) + Mathf.Sin(2 * Mathf.PI * 700f * t) * Mathf.Exp(-t * 60f) * 0.5f;
            }
            return 0;
        }, true, 0.6f);

        public static AudioClip LightHum() => Make("lighthum", 2f, d =>
        {
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                float raw = Mathf.Sin(2 * Mathf.PI * 120f * t) * 0.6f
                            + Mathf.Sin(2 * Mathf.PI * 240f * t) * 0.25f
                            + Mathf.Sin(2 * Mathf.PI * 360f * t) * 0.15f;
                // Raising the magnitude to 0.6 flattens the peaks into a buzzier tone; a 3 Hz
                // flicker varies the level between 0.7 and 1.0.
                d[i] = Mathf.Sign(raw) * Mathf.Pow(Mathf.Abs(raw), 0.6f) * (0.85f + 0.15f * Mathf.Sin(6f * Mathf.PI * t)); // flicker
            }
            return 0;
        }, true, 0.5f);

        public static AudioClip RunBang() => Make("runbang", 0.6f, d =>
        {
            var r = new System.Random(21);
            for (int i = 0; i < d.Length; i++)
            {
                float t = i / (float)Rate;
                // A 55 Hz boom plus a faster-decaying noise burst for the hit.
                d[i] = Mathf.Sin(2 * Mathf.PI * 55f * t) * Mathf.Exp(-t * 14f) * 1.5f + Noise(r) * Mathf.Exp(-t * 30f) * 0.7f;
            }
            return 0;
        }, true, 0.95f);
    }
}
