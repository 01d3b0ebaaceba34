// Stand-in for UnityEngine.AudioSource (AudioModule): nothing is heard; playback runs by frame time (clip length
// at |pitch|), one-shots are tracked on their own, and every sound that starts is logged in StubPlayed.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        // Host-facing: every sound that started (clip name, Time.time, source object's name, effective volume).
        public static readonly List<(string clip, float time, string source, float volume)> StubPlayed
            = new List<(string clip, float time, string source, float volume)>();

        AudioClip clipValue;
        float volumeValue = 1f, pitchValue = 1f, blend;
        public bool loop, mute, bypassEffects, bypassListenerEffects, bypassReverbZones;
        public bool playOnAwake = true;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        public float minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread;
        public int priority = 128;
        public AudioMixerGroup outputAudioMixerGroup;

        bool playing, paused;
        float delay, position;
        List<(AudioClip clip, float left)> shots = new List<(AudioClip clip, float left)>();

        // Assigning another clip stops what the source plays (its one-shots go on).
        public AudioClip clip
        {
            get => clipValue;
            set { if (value != clipValue) { playing = false; delay = 0f; position = 0f; } clipValue = value; }
        }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }
        public float spatialBlend { get => blend; set => blend = Mathf.Clamp01(value); }

        public bool isPlaying => !paused && (playing || shots.Count > 0);
        public float time
        {
            get => position;
            set => position = clipValue == null ? 0f : Mathf.Clamp(value, 0f, clipValue.length);
        }
        public int timeSamples
        {
            get => clipValue == null ? 0 : (int)(position * clipValue.frequency);
            set => time = clipValue == null ? 0f : (float)value / clipValue.frequency;
        }

        bool Active => isActiveAndEnabled;

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delay)
        {
            if (clipValue == null || !Active) return;
            if (playing || paused) position = 0f;
            paused = false;
            playing = true;
            this.delay = Mathf.Max(0f, delay);
            if (this.delay <= 0f) Log(clipValue, volumeValue);
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (!Active) return;
            shots.Add((clip, clip.length));
            Log(clip, volumeValue * Mathf.Max(0f, volumeScale));
        }

        public void Stop()
        {
            playing = paused = false;
            delay = position = 0f;
            shots.Clear();
        }

        public void Pause() { if (playing || shots.Count > 0) paused = true; }
        public void UnPause() => paused = false;

        void Log(AudioClip c, float vol) => StubPlayed.Add((c.name, Time.time, gameObject.name, vol));

        void Awake()
        {
            // A clone must not share its original's playback state.
            shots = new List<(AudioClip clip, float left)>();
            playing = paused = false;
            delay = position = 0f;
        }

        void OnEnable() { if (playOnAwake && clipValue != null) Play(); }
        void OnDisable() => Stop();

        void Update()
        {
            if (paused) return;
            // Playback, the PlayDelayed countdown and the one-shot timers all advance by the
            // scaled Time.deltaTime, so timeScale 0 freezes them and timeScale 2 ends a 1-second
            // clip after half a second, whereas Unity's audio plays on unaffected by timeScale.
            float dt = Time.deltaTime, step = dt * Math.Abs(pitchValue);
            if (playing && delay > 0f)
            {
                delay -= dt;
                if (delay > 0f) step = 0f;
                else { Log(clipValue, volumeValue); step = -delay * Math.Abs(pitchValue); delay = 0f; }
            }
            if (playing && step > 0f)
            {
                float len = clipValue != null ? clipValue.length : 0f;
                position += step;
                if (position >= len)
                {
                    if (loop && len > 0f) position %= len;
                    else { playing = false; position = 0f; }
                }
            }
            for (int i = shots.Count - 1; i >= 0; i--)
            {
                float left = shots[i].left - dt * Math.Abs(pitchValue);
                if (left <= 0f) shots.RemoveAt(i); else shots[i] = (shots[i].clip, left);
            }
        }
    }
}
