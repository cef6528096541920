/*
 * Plays a sound by id: PlayCharacterSound takes the first matching entry in sounds, picks a random
 * clip other than the last one, randomizes pitch within the entry's range and fires it as a
 * one-shot on a voice from GetVoice. GetVoice returns an idle voice if there is one. Otherwise it
 * creates child AudioSources that copy the original source's routing and 3D settings, up to
 * MaxVoices. Once the pool is full it reuses voices in round-robin order and stops whatever each
 * was playing.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Character voices with per-sound random clip and pitch variation, played on a small pool of
/// voices that copy the settings of the original source.
/// </summary>
public class CharacterAudio : MonoBehaviour
{
    /// <summary>
    /// Gates all playback, since nothing plays unless it is active and enabled, and serves as the
    /// parent and settings template for every pooled voice.
    /// </summary>
    [SerializeField] private AudioSource source;
    [SerializeField] private Sound[] sounds;

    [Serializable]
    private class Sound
    {
        public string      id;
        public AudioClip[] clips;
        [Range(0f, 1f)] public float     volume     = 0.5f;
        // Left: minimum pitch; right: maximum. Equal values disable the variation.
        public Vector2     pitchRange = new Vector2(0.95f, 1.05f);

        /// <summary>
        /// Runtime only; -1 means nothing has played yet, so the first pick draws from every clip.
        /// </summary>
        [NonSerialized] public int lastClipIndex = -1;
        /// <summary>
        /// Frame number of the last successful play of this sound.
        /// </summary>
        [NonSerialized] public int lastFrame     = -1;
    }

    private const int MaxVoices = 8;
    private readonly List<AudioSource> _voices = new List<AudioSource>();
    /// <summary>
    /// Round-robin cursor used only once the pool is full; it wraps by the pool count.
    /// </summary>
    private int _nextVoiceToReplace;

    public void PlayCharacterSound(string soundId)
    {
        if (source == null || !source.isActiveAndEnabled) return;
        if (sounds == null) return;

        foreach (Sound s in sounds)
        {
            if (s == null || s.id != soundId) continue;

            // The same sound is played at most once per frame.
            if (s.clips == null || s.clips.Length == 0) return;
            if (s.lastFrame == Time.frameCount) return;

            int clipIndex = s.clips.Length;
            if (clipIndex > 1 && s.lastClipIndex >= 0 && s.lastClipIndex < clipIndex)
            {
                // Avoid repeating the same clip twice in a row.
                clipIndex = UnityEngine.Random.Range(0, clipIndex - 1);
                // Draws from one fewer slot and shifts picks at or above the last index up by one,
                // so each other clip is equally likely. Example: 4 clips, last 2: Range(0,3) gives
                // 0, 1 or 2, and 2 becomes 3, so the picks are 0, 1 or 3.
                if (clipIndex >= s.lastClipIndex) clipIndex++;
            }
            else
            {
                // Reached with a single clip or no valid previous index; the int Range excludes
                // its upper bound, so the index stays inside clips.
                clipIndex = UnityEngine.Random.Range(0, clipIndex);
            }

            AudioClip clip = s.clips[clipIndex];
            // A null slot aborts without updating lastFrame or lastClipIndex.
            if (clip == null) return;

            s.lastFrame     = Time.frameCount;
            s.lastClipIndex = clipIndex;
            AudioSource voice = GetVoice();
            // Orders the ends so a reversed range still works and clamps them into 0.01 to 3, with
            // max never below min. Example: (1.2, 0.9) yields a pitch between 0.9 and 1.2.
            float minPitch = Mathf.Clamp(Mathf.Min(s.pitchRange.x, s.pitchRange.y), 0.01f, 3f);
            float maxPitch = Mathf.Clamp(Mathf.Max(s.pitchRange.x, s.pitchRange.y), minPitch, 3f);
            voice.pitch = UnityEngine.Random.Range(minPitch, maxPitch);
            // Volume, mute and listener pause follow the source on every play, while routing and
            // 3D settings are copied only when the voice is created.
            voice.volume = source.volume;
            voice.mute = source.mute;
            voice.ignoreListenerPause = source.ignoreListenerPause;
            voice.PlayOneShot(clip, s.volume);
            return;
        }
    }

    private AudioSource GetVoice()
    {
        for (int i = 0; i < _voices.Count; i++)
        {
            if (!_voices[i].isPlaying) return _voices[i];
        }

        // Overlapping dialogue remains audible while the collection is bounded.
        if (_voices.Count < MaxVoices)
        {
            var voiceObject = new GameObject("CharacterAudioVoice");
            voiceObject.transform.SetParent(source.transform, false);
            AudioSource voice = voiceObject.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.loop = false;
            voice.outputAudioMixerGroup = source.outputAudioMixerGroup;
            voice.priority = source.priority;
            voice.spatialBlend = source.spatialBlend;
            voice.panStereo = source.panStereo;
            voice.dopplerLevel = source.dopplerLevel;
            voice.rolloffMode = source.rolloffMode;
            voice.minDistance = source.minDistance;
            voice.maxDistance = source.maxDistance;
            _voices.Add(voice);
            return voice;
        }

        // Every voice is busy and the pool is full. With 8 voices, cursor 7 returns voice 7 and
        // wraps to 0.
        AudioSource reused = _voices[_nextVoiceToReplace];
        _nextVoiceToReplace = (_nextVoiceToReplace + 1) % _voices.Count;
        reused.Stop();
        return reused;
    }

    /// <summary>
    /// Stops only the pooled voices, not the original source.
    /// </summary>
    public void StopAllSounds()
    {
        for (int i = 0; i < _voices.Count; i++)
        {
            if (_voices[i] != null) _voices[i].Stop();
        }
    }

    private void OnDisable()
    {
        StopAllSounds();
    }
}
