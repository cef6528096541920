// Stand-in for Unity's Playables and Timeline (UnityEngine.Playables, UnityEngine.Timeline,
// UnityEngine.Animations outputs): a PlayableDirector plays a TimelineAsset for its duration,
// fires its signals through the SignalReceivers on the director's object, and raises played
// and stopped. Tracks keep their clips and bindings; nothing is animated by the timeline itself.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine.Events;
using UnityEngine.Timeline;

namespace UnityEngine.Playables
{
    /// <summary>
    /// A director advances its own time from a hook it adds once to World.AfterUpdate, using
    /// unscaled time only in UnscaledGameTime mode. It fires each signal whose time it crosses to
    /// the SignalReceivers on its own object. At the end it loops, holds or stops according to its
    /// wrap mode. The graph shows only the timeline's output tracks with their Animator bindings,
    /// and nothing is animated.
    /// </summary>
    public enum PlayState { Paused, Playing }
    public enum DirectorWrapMode { Hold, Loop, None }
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public abstract class PlayableAsset : ScriptableObject
    {
        public virtual double duration => 0d;
    }

    public struct Playable { public static Playable Null => default; }

    public struct PlayableOutput
    {
        internal Object reference;
        internal Animator target;
        public Object GetReferenceObject() => reference;
        public bool IsPlayableOutputOfType<T>() where T : struct => typeof(T) == typeof(Animations.AnimationPlayableOutput) && reference is AnimationTrack;
    }

    public struct PlayableGraph
    {
        internal PlayableDirector director;
        public bool IsValid() => director != null && director.playableAsset != null;
        public int GetOutputCount() => director != null && director.playableAsset is TimelineAsset t ? t.GetOutputTracks().Count() : 0;
        public PlayableOutput GetOutput(int index)
        {
            var track = ((TimelineAsset)director.playableAsset).GetOutputTracks().ElementAt(index);
            return new PlayableOutput { reference = track, target = director.GetGenericBinding(track) as Animator };
        }
    }


    public class PlayableDirector : Behaviour
    {
        private readonly Dictionary<Object, Object> _bindings = new Dictionary<Object, Object>();
        private static bool _hooked;
        [field: SerializeField] public PlayableAsset playableAsset { get; set; }
        [field: SerializeField] public bool playOnAwake { get; set; } = true;
        [field: SerializeField] public DirectorWrapMode extrapolationMode { get; set; } = DirectorWrapMode.None;
        [field: SerializeField] public DirectorUpdateMode timeUpdateMode { get; set; } = DirectorUpdateMode.GameTime;
        public double time { get; set; }
        public double duration => playableAsset != null ? playableAsset.duration : 0d;
        public PlayState state { get; private set; } = PlayState.Paused;
        public PlayableGraph playableGraph => new PlayableGraph { director = _graphBuilt ? this : null };
        private bool _graphBuilt;
        public event Action<PlayableDirector> played;
        public event Action<PlayableDirector> paused;
        public event Action<PlayableDirector> stopped;

        /// <summary>
        /// Nothing in this class writes to the bindings, so this always gives null here, unlike
        /// Unity, which returns the object bound to the track.
        /// </summary>
        public Object GetGenericBinding(Object key) => key != null && _bindings.TryGetValue(key, out var v) ? v : null;

        private void OnEnable() { if (playOnAwake && playableAsset != null && state != PlayState.Playing) Play(); }

        public void Play()
        {
            Hook();
            _graphBuilt = true;
            bool was = state == PlayState.Playing;
            state = PlayState.Playing;
            if (!was) played?.Invoke(this);
        }
        public void Play(PlayableAsset asset) { playableAsset = asset; time = 0; Play(); }
        public void Pause() { if (state != PlayState.Playing) return; state = PlayState.Paused; paused?.Invoke(this); }
        public void Stop()
        {
            bool had = _graphBuilt;
            state = PlayState.Paused;
            _graphBuilt = false;
            time = 0;
            if (had) stopped?.Invoke(this);
        }
        /// <summary>
        /// This does nothing in this stub, unlike Unity, where it evaluates the timeline at the
        /// current time.
        /// </summary>
        public void Evaluate() { }

        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            World.AfterUpdate += (dt, unscaled) =>
            {
                foreach (var d in World.FindAll<PlayableDirector>(false).ToList())
                    if (d.isActiveAndEnabled && d.state == PlayState.Playing)
                        d.Advance(d.timeUpdateMode == DirectorUpdateMode.UnscaledGameTime ? unscaled : dt);
            };
        }

        private void Advance(float dt)
        {
            double before = time;
            time += dt;
            double end = duration;
            if (playableAsset is TimelineAsset timeline)
                foreach (var (at, signal) in timeline.signals.ToList())
                    if ((before < at || (before == 0 && at == 0)) && time >= at && state == PlayState.Playing)
                        foreach (var receiver in GetComponents<SignalReceiver>())
                            receiver.Fire(signal);
            if (state != PlayState.Playing || time < end) return;
            switch (extrapolationMode)
            {
                case DirectorWrapMode.Loop: time = end > 0 ? time % end : 0; break;
                case DirectorWrapMode.Hold: time = end; break;
                default: time = end; Stop(); break;
            }
        }
    }
}

namespace UnityEngine.Timeline
{
    using UnityEngine.Playables;

    public class SignalAsset : ScriptableObject { }

    /// <summary>Reacts to the signals of a timeline played by the director on the same object.</summary>
    public class SignalReceiver : MonoBehaviour
    {
        private readonly List<(SignalAsset signal, UnityEvent reaction)> _reactions = new List<(SignalAsset, UnityEvent)>();
        public void AddReaction(SignalAsset signal, UnityEvent reaction) => _reactions.Add((signal, reaction));
        internal void Fire(SignalAsset signal) { foreach (var (s, r) in _reactions.ToList()) if (s == signal) r.Invoke(); }
    }

    public class TimelineAsset : PlayableAsset
    {
        public double fixedDuration;
        public readonly List<TrackAsset> tracks = new List<TrackAsset>();
        /// <summary>Signal markers: the time and the signal fired.</summary>
        public readonly List<(double time, SignalAsset signal)> signals = new List<(double, SignalAsset)>();
        /// <summary>
        /// The duration comes only from fixedDuration here, unlike Unity, where it follows the
        /// clips unless the asset uses a fixed length.
        /// </summary>
        public override double duration => fixedDuration;
        public IEnumerable<TrackAsset> GetOutputTracks() => tracks;
    }

    public class TrackAsset : PlayableAsset
    {
        public readonly List<TimelineClip> clips = new List<TimelineClip>();
        public bool muted { get; set; }
        /// <summary>
        /// Only the track's own flag counts here, unlike Unity, where a muted parent group also
        /// mutes the track.
        /// </summary>
        public bool mutedInHierarchy => muted;
        public IEnumerable<TimelineClip> GetClips() => clips;
    }
    /// <summary>
    /// This is always true here, unlike Unity, where it is false for a track that uses an infinite
    /// clip.
    /// </summary>
    public class AnimationTrack : TrackAsset { public bool inClipMode => true; }
    public class AudioTrack : TrackAsset { }

    public class TimelineClip
    {
        public double start { get; set; }
        public double duration { get; set; }
        public double end => start + duration;
        public double timeScale { get; set; } = 1d;
        public Object asset { get; set; }
        /// <summary>
        /// This is always false here, unlike Unity, which reports times in the clip's
        /// post-extrapolation range.
        /// </summary>
        public bool IsPostExtrapolatedTime(double time) => false;
        public double ToLocalTime(double time) => (time - start) * timeScale;
    }

    public class AnimationPlayableAsset : PlayableAsset
    {
        public enum LoopMode { UseSourceAsset, On, Off }
        public AnimationClip clip { get; set; }
        public LoopMode loop { get; set; }
    }
    public class AudioPlayableAsset : PlayableAsset { public AudioClip clip { get; set; } public bool loop { get; set; } }
}

namespace UnityEngine.Animations
{
    public struct AnimationPlayableOutput
    {
        private Playables.PlayableOutput _output;
        public static AnimationPlayableOutput Null => default;
        public Animator GetTarget() => _output.target;
        public void SetTarget(Animator target) => _output.target = target;
        public bool IsOutputValid() => _output.reference != null;
        public static explicit operator AnimationPlayableOutput(Playables.PlayableOutput o) => new AnimationPlayableOutput { _output = o };
    }
}
