/*
 * Hands a Timeline ambience over to this object's own AudioSource so that a looping clip carries
 * on from the matching point when the cutscene ends. TryGetLoopTime finds the atmosphere track
 * clip under the director time. It turns that into a position inside the loop.
 * ContinueFromTimeline then copies mixing settings from the AudioSource bound to the track and
 * starts the loop at the matching sample. StopPlayback, also run on disable, stops the source and
 * clears its clip.
 */
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

[DisallowMultipleComponent]
[RequireComponent(typeof(AudioSource))]
public sealed class CutsceneResultsAmbience : MonoBehaviour
{
    [SerializeField] private AudioTrack atmosphereTrack;
    [SerializeField] private AudioClip loop;

    [Tooltip("Time in the original recording that corresponds to the beginning of the loop.")]
    [SerializeField, Min(0f)] private float sourceLoopStart = 58f;

    [Tooltip("Timeline track volume multiplied by clip volume. Applied on top of the original AudioSource volume.")]
    [SerializeField, Range(0f, 1f)] private float timelineGain = 1f;

    private AudioSource _source;

    public bool TryGetLoopTime(double timelineTime, out double loopTime)
    {
        loopTime = 0d;
        if (atmosphereTrack == null || loop == null || loop.samples <= 0 || loop.frequency <= 0)
            return false;

        foreach (TimelineClip clip in atmosphereTrack.GetClips())
        {
            // Clip end is exclusive, so a time exactly at one clip's end is matched by the next
            // clip that starts there.
            if (timelineTime < clip.start || timelineTime >= clip.end) continue;
            if (clip.asset is not AudioPlayableAsset audio || audio.clip == null) continue;

            double duration = (double)loop.samples / loop.frequency;
            double time = clip.ToLocalTime(timelineTime) - sourceLoopStart;
            // C# % keeps the dividend's sign, so the add-and-mod-again wraps negatives into range:
            // duration 20, time -3 gives -3 % 20 = -3, then 17 % 20 = 17.
            loopTime = ((time % duration) + duration) % duration;
            return true;
        }
        return false;
    }

    public void ContinueFromTimeline(PlayableDirector director)
    {
        if (!Application.isPlaying || !isActiveAndEnabled || director == null
            || !TryGetLoopTime(director.time, out double time))
            return;
        if (director.GetGenericBinding(atmosphereTrack) is not AudioSource track || track == null)
            return;
        if (_source == null) _source = GetComponent<AudioSource>();
        // Returns if this component's source is the one the track is bound to, since otherwise it
        // would stop and repurpose the Timeline's own source.
        if (!_source.isActiveAndEnabled || _source == track) return;
        _source.Stop();
        _source.playOnAwake = false;
        _source.outputAudioMixerGroup = track.outputAudioMixerGroup;
        _source.volume = track.volume * timelineGain;
        _source.pitch = track.pitch;
        _source.panStereo = track.panStereo;
        // Spatial blend and doppler are forced to zero rather than copied, so the loop always
        // plays as flat 2D sound.
        _source.spatialBlend = 0f;
        _source.dopplerLevel = 0f;
        _source.ignoreListenerPause = track.ignoreListenerPause;
        _source.ignoreListenerVolume = track.ignoreListenerVolume;
        _source.clip = loop;
        _source.loop = true;
        // Seconds become a sample index: 1.5 s at 44100 Hz is 66150. The modulo folds a value
        // rounded up to exactly loop.samples back to 0.
        _source.timeSamples = (int)(System.Math.Round(time * loop.frequency) % loop.samples);
        _source.Play();
    }

    public void StopPlayback()
    {
        if (_source == null) _source = GetComponent<AudioSource>();
        if (_source == null) return;
        _source.Stop();
        _source.clip = null;
    }

    private void OnDisable() => StopPlayback();
}
