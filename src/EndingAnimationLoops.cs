/*
 * Hands animation from an ending Timeline to each target's Animator, so a looping clip keeps
 * playing, or the current pose is held, without Timeline driving it. Start and HoldCurrentPoses
 * find the clip active at the director's time on each unmuted clip-mode animation track, detach
 * that track's output from its Animator, and play the matching Animator state at the same
 * normalized time. Dispose restores each Animator's speed and reattaches outputs while the graph
 * is still valid; Start calls it first, so calls can be repeated.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;

internal sealed class EndingAnimationLoops : System.IDisposable
{
    /// <summary>
    /// A detached output with its former Animator and that Animator's speed, kept so Dispose can
    /// undo the handover.
    /// </summary>
    private struct DetachedOutput
    {
        public UnityEngine.Animations.AnimationPlayableOutput output;
        public Animator target;
        public float speed;
    }

    private readonly List<DetachedOutput> _detachedOutputs = new List<DetachedOutput>(4);
    private PlayableGraph _timelineGraph;

    public void Start(PlayableDirector director) => Start(director, false);
    public void HoldCurrentPoses(PlayableDirector director) => Start(director, true);

    private void Start(PlayableDirector director, bool holdCompleted)
    {
        Dispose();
        if (director == null || !(director.playableAsset is TimelineAsset timeline)) return;
        _timelineGraph = director.playableGraph;
        if (!_timelineGraph.IsValid()) return;
        foreach (var outputTrack in timeline.GetOutputTracks())
        {
            if (!(outputTrack is AnimationTrack track) || !track.inClipMode || track.mutedInHierarchy) continue;
            var clip = GetClipAtTime(track, director.time, holdCompleted);
            if (clip == null || !TryGetOutput(track, out var animationOutput)) continue;
            var animator = animationOutput.GetTarget();
            if (animator == null || animator.runtimeAnimatorController == null) continue;
            var asset = (AnimationPlayableAsset)clip.asset;
            // The Animator needs a layer-0 state named "<layer name>.<clip name>", such as "Base
            // Layer.Idle"; otherwise the track is skipped with a warning.
            var stateName = animator.GetLayerName(0) + "." + asset.clip.name;
            var stateHash = Animator.StringToHash(stateName);
            if (!animator.HasState(0, stateHash))
            {
                Debug.LogWarning("Ending: add the state '" + stateName + "' to " + animator.name + "'s Animator.", animator);
                continue;
            }
            var normalizedTime = asset.clip.length > 0f
                ? clip.ToLocalTime(director.time) / asset.clip.length
                : 0d;
            var clipLoops = asset.loop != AnimationPlayableAsset.LoopMode.Off && asset.clip.isLooping;
            // Looping playback keeps only the fraction: 3.5 s into a 2 s clip is 1.75, giving
            // 0.75. A held non-looping clip is clamped instead, so 1.75 becomes 1, its last pose.
            var normalized = !holdCompleted || clipLoops
                ? (float)(normalizedTime - System.Math.Floor(normalizedTime))
                : Mathf.Clamp01((float)normalizedTime);
            // A looping Animator state at time 1 would wrap to its first frame, so the hold stops
            // just short of the end.
            if (holdCompleted && !clipLoops && asset.clip.isLooping && normalized >= 1f) normalized = 0.999999f;
            _detachedOutputs.Add(new DetachedOutput { output = animationOutput, target = animator, speed = animator.speed });
            animationOutput.SetTarget(null); // Timeline no longer overrides its state every frame.
            // Speed 0 freezes the held pose; otherwise the clip's timeline speed carries over.
            animator.speed = holdCompleted ? 0f : (float)clip.timeScale;
            animator.Play(stateHash, 0, normalized);
            // A zero-time update applies the new pose immediately.
            animator.Update(0f);
        }
    }

    private static TimelineClip GetClipAtTime(AnimationTrack track, double time, bool holdCompleted)
    {
        foreach (var clip in track.GetClips())
        {
            // Accepts clips covering the time, or past their end but in post-extrapolation; the
            // first match in track order wins.
            if (time < clip.start || (time > clip.end && !clip.IsPostExtrapolatedTime(time))) continue;
            if (!(clip.asset is AnimationPlayableAsset animationClip) || animationClip.clip == null) continue;
            var loops = animationClip.loop != AnimationPlayableAsset.LoopMode.Off && animationClip.clip.isLooping;
            // Holding takes any animation clip; normal Start only takes looping ones.
            if (holdCompleted) return clip;
            if (loops) return clip;
        }
        return null;
    }

    private bool TryGetOutput(AnimationTrack track, out UnityEngine.Animations.AnimationPlayableOutput animationOutput)
    {
        for (var i = 0; i < _timelineGraph.GetOutputCount(); i++)
        {
            var output = _timelineGraph.GetOutput(i);
            // Matches the graph output whose reference object is this track.
            if (output.GetReferenceObject() != track || !output.IsPlayableOutputOfType<UnityEngine.Animations.AnimationPlayableOutput>())
                continue;
            animationOutput = (UnityEngine.Animations.AnimationPlayableOutput)output;
            return true;
        }
        animationOutput = UnityEngine.Animations.AnimationPlayableOutput.Null;
        return false;
    }

    public void Dispose()
    {
        foreach (var detachedOutput in _detachedOutputs)
        {
            if (detachedOutput.target == null) continue;
            detachedOutput.target.speed = detachedOutput.speed;
            // Outputs are reattached only while the graph and output still exist; the Animator
            // speed is restored either way.
            if (_timelineGraph.IsValid() && detachedOutput.output.IsOutputValid())
            {
                var output = detachedOutput.output;
                output.SetTarget(detachedOutput.target);
            }
        }

        _detachedOutputs.Clear();
        _timelineGraph = default;
    }
}
