// Stand-in for the Unity engine's audio (AudioSource, AudioClip, AudioMixerGroup): sources keep
// their settings and playing state, and a clip plays for its length; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        [SerializeField] private float _length = 1f;
        public float length { get => _length; set => _length = value; }
        public int samples => (int)(_length * frequency);
        /// <summary>
        /// Fixed at 44100 in this stub; Unity returns the clip's own sample rate.
        /// </summary>
        public int frequency => 44100;
    }

    public class AudioSource : Behaviour
    {
        [field: SerializeField] public AudioClip clip { get; set; }
        [field: SerializeField] public float volume { get; set; } = 1f;
        [field: SerializeField] public float pitch { get; set; } = 1f;
        [field: SerializeField] public bool loop { get; set; }
        [field: SerializeField] public bool mute { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public bool ignoreListenerPause { get; set; }
        [field: SerializeField] public bool ignoreListenerVolume { get; set; }
        [field: SerializeField] public float spatialBlend { get; set; }
        [field: SerializeField] public float panStereo { get; set; }
        [field: SerializeField] public float dopplerLevel { get; set; } = 1f;
        [field: SerializeField] public int priority { get; set; } = 128;
        [field: SerializeField] public float minDistance { get; set; } = 1f;
        [field: SerializeField] public float maxDistance { get; set; } = 500f;
        [field: SerializeField] public AudioRolloffMode rolloffMode { get; set; }
        [field: SerializeField] public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        private float _startedAt = -1f;
        private float _pausedAt = -1f;
        public float time { get => _startedAt < 0 ? 0 : Time.unscaledTime - _startedAt; set => _startedAt = Time.unscaledTime - value; }
        public int timeSamples { get => (int)(time * 44100); set => time = value / 44100f; }
        public bool isPlaying => _startedAt >= 0 && _pausedAt < 0 && clip != null && (loop || Time.unscaledTime - _startedAt < clip.length / Math.Max(0.01f, Math.Abs(pitch)));
        public void Play() { _startedAt = Time.unscaledTime; _pausedAt = -1f; }
        /// <summary>
        /// The delay is ignored and playback starts at once; Unity waits the given number of
        /// samples at 44.1 kHz.
        /// </summary>
        public void Play(ulong delay) => Play();
        /// <summary>
        /// Does nothing here, whereas Unity plays the clip once on this source, layered over
        /// whatever it is playing.
        /// </summary>
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volumeScale) { }
        public void Stop() { _startedAt = -1f; _pausedAt = -1f; }
        public void Pause() { if (_startedAt >= 0) _pausedAt = Time.unscaledTime; }
        public void UnPause() { if (_pausedAt >= 0) { _startedAt += Time.unscaledTime - _pausedAt; _pausedAt = -1f; } }
        private void OnEnable() { if (playOnAwake && clip != null) Play(); }
        private void OnDisable() => Stop();
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
