// Stand-in for the PrimeTween package: tweens and sequences that advance each frame with scaled
// or unscaled time, ease, repeat (restart or yoyo), start after a delay, chain, group and insert,
// fire their callbacks, stop and complete, and can be waited on in a coroutine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PrimeTween
{
    public enum Ease { Custom = -1, Default = 0, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic, InQuart, OutQuart, InOutQuart, InQuint, OutQuint, InOutQuint, InExpo, OutExpo, InOutExpo, InCirc, OutCirc, InOutCirc, InElastic, OutElastic, InOutElastic, InBack, OutBack, InOutBack, InBounce, OutBounce, InOutBounce }
    public enum CycleMode { Restart, Yoyo, Incremental, Rewind }

    internal abstract class Runner
    {
        internal object target;
        internal bool alive = true;
        internal bool unscaled;
        internal float timeScale = 1f;
        internal Action onComplete;
        internal bool nested;
        internal float elapsed;
        internal abstract float Total { get; }
        /// <summary>Moves to <paramref name="time"/> (seconds from its start).</summary>
        internal abstract void SetTime(float time);

        internal bool TargetGone => target is Object o && o == null;

        internal void Finish()
        {
            if (!alive) return;
            alive = false;
            Engine.running.Remove(this);
            onComplete?.Invoke();
        }
    }

    internal sealed class TweenRunner : Runner
    {
        internal float duration, startDelay, endDelay;
        internal int cycles = 1;
        internal CycleMode cycleMode;
        internal Ease ease;
        internal Action start;
        internal Action<float> apply;
        private bool _started;
        internal override float Total => cycles < 0 ? float.PositiveInfinity : startDelay + (duration + 0f) * Math.Max(1, cycles) + endDelay;

        internal override void SetTime(float time)
        {
            elapsed = time;
            if (time < startDelay || TargetGone) return;
            if (!_started) { _started = true; start?.Invoke(); }
            float t = time - startDelay;
            int done = duration > 0 ? (int)Math.Floor(t / duration) : Math.Max(1, cycles);
            int total = cycles < 0 ? int.MaxValue : Math.Max(1, cycles);
            float local;
            if (done >= total) { done = total - 1; local = 1f; }
            else local = duration > 0 ? (t - done * duration) / duration : 1f;
            // Incremental cycles play here like Restart, with no offset added per cycle, unlike
            // PrimeTween, which adds the start-to-end difference on each cycle.
            bool backwards = (cycleMode == CycleMode.Yoyo || cycleMode == CycleMode.Rewind) && done % 2 == 1;
            float p = backwards ? 1f - local : local;
            apply?.Invoke(Easing.Evaluate(ease, p));
        }
    }

    internal sealed class SequenceRunner : Runner
    {
        internal readonly List<(float at, Runner runner)> children = new List<(float, Runner)>();
        internal readonly List<(float at, Action callback)> callbacks = new List<(float, Action)>();
        internal float length;
        internal float lastStart;
        private readonly HashSet<int> _fired = new HashSet<int>();
        internal override float Total => length;

        internal override void SetTime(float time)
        {
            float before = elapsed;
            elapsed = time;
            foreach (var (at, runner) in children.ToArray())
            {
                if (time < at || !runner.alive) continue;
                runner.SetTime(Math.Min(time - at, runner.Total));
                if (time - at >= runner.Total) runner.Finish();
            }
            for (int i = 0; i < callbacks.Count; i++)
                if (!_fired.Contains(i) && time >= callbacks[i].at && alive)
                {
                    _fired.Add(i);
                    callbacks[i].callback();
                }
        }
    }

    internal static class Engine
    {
        internal static readonly List<Runner> running = new List<Runner>();
        private static bool _hooked;

        internal static void Add(Runner r)
        {
            if (!_hooked)
            {
                _hooked = true;
                World.AfterUpdate += Step;
            }
            running.Add(r);
        }

        private static void Step(float dt, float unscaledDt)
        {
            foreach (var r in running.ToArray())
            {
                if (!r.alive || r.nested) continue;
                if (r.TargetGone) { r.alive = false; running.Remove(r); continue; }
                float step = (r.unscaled ? unscaledDt : dt) * r.timeScale;
                float t = r.elapsed + step;
                // As in the package, an exception in a callback is logged and the tween ends.
                try
                {
                    r.SetTime(Math.Min(t, r.Total));
                    if (t >= r.Total) r.Finish();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    r.alive = false;
                    running.Remove(r);
                }
            }
        }
    }

    internal static class Easing
    {
        internal static float Evaluate(Ease ease, float t)
        {
            const float c1 = 1.70158f, c3 = c1 + 1f;
            double pi = Math.PI;
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - (float)Math.Cos(t * pi / 2);
                case Ease.Default:
                case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
                case Ease.OutSine: return (float)Math.Sin(t * pi / 2);
                case Ease.InOutSine: return -(float)(Math.Cos(pi * t) - 1) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.InOutQuad: return t < 0.5f ? 2 * t * t : 1 - (float)Math.Pow(-2 * t + 2, 2) / 2;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - (float)Math.Pow(1 - t, 3);
                case Ease.InOutCubic: return t < 0.5f ? 4 * t * t * t : 1 - (float)Math.Pow(-2 * t + 2, 3) / 2;
                case Ease.OutQuart: return 1f - (float)Math.Pow(1 - t, 4);
                case Ease.InExpo: return t == 0 ? 0 : (float)Math.Pow(2, 10 * t - 10);
                case Ease.OutExpo: return t == 1 ? 1 : 1 - (float)Math.Pow(2, -10 * t);
                case Ease.InBack: return c3 * t * t * t - c1 * t * t;
                case Ease.OutBack: return 1 + c3 * (float)Math.Pow(t - 1, 3) + c1 * (float)Math.Pow(t - 1, 2);
                case Ease.OutBounce:
                {
                    const float n1 = 7.5625f, d1 = 2.75f;
                    if (t < 1 / d1) return n1 * t * t;
                    if (t < 2 / d1) { t -= 1.5f / d1; return n1 * t * t + 0.75f; }
                    if (t < 2.5f / d1) { t -= 2.25f / d1; return n1 * t * t + 0.9375f; }
                    t -= 2.625f / d1; return n1 * t * t + 0.984375f;
                }
                // Eases without a case here (the quart-in, quint, circ, elastic, bounce-in and
                // in-out variants and others) fall back to linear, whereas PrimeTween gives each
                // its own curve.
                default: return t;
            }
        }
    }

    public struct Tween
    {
        internal Runner runner;
        internal Tween(Runner r) { runner = r; }
        public bool isAlive => runner != null && runner.alive;
        public float duration => runner is TweenRunner t ? t.duration : 0f;
        public float timeScale { get => runner?.timeScale ?? 1f; set { if (runner != null) runner.timeScale = value; } }
        public void Stop() { if (isAlive && !runner.nested) { runner.alive = false; Engine.running.Remove(runner); } }
        public void Complete()
        {
            if (!isAlive || runner.nested) return;
            if (!float.IsInfinity(runner.Total)) runner.SetTime(runner.Total);
            runner.Finish();
        }
        public Tween OnComplete(Action onComplete) { if (runner != null) runner.onComplete += onComplete; return this; }
        public Tween OnComplete<T>(T target, Action<T> onComplete) where T : class { if (runner != null) runner.onComplete += () => { if (!(target is Object o && o == null)) onComplete(target); }; return this; }
        public IEnumerator ToYieldInstruction() { var r = runner; while (r != null && r.alive) yield return null; }

        // ---- factories ----
        private static Tween Make<T>(object target, Func<T> get, Action<T> set, bool hasStart, T startValue, T endValue, Func<T, T, float, T> lerp,
            float duration, Ease ease, int cycles, CycleMode cycleMode, float startDelay, float endDelay, bool useUnscaledTime)
        {
            // As PrimeTween does, a tween of a missing target is refused with an error.
            if (get != null && (target == null || target is UnityEngine.Object o && o == null))
            {
                UnityEngine.Debug.LogError("PrimeTween: the tween's target is null or destroyed.");
                return default;
            }
            T from = startValue;
            var r = new TweenRunner
            {
                target = target, duration = Math.Max(0f, duration), ease = ease, cycles = cycles == 0 ? 1 : cycles, cycleMode = cycleMode,
                startDelay = startDelay, endDelay = endDelay, unscaled = useUnscaledTime
            };
            r.start = () => { if (!hasStart) from = get(); };
            r.apply = p => set(lerp(from, endValue, p));
            Engine.Add(r);
            return new Tween(r);
        }
        private static float LerpF(float a, float b, float t) => a + (b - a) * t;
        private static Vector3 LerpV3(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
        private static Vector2 LerpV2(Vector2 a, Vector2 b, float t) => a + (b - a) * t;
        private static Color LerpC(Color a, Color b, float t) => new Color(LerpF(a.r, b.r, t), LerpF(a.g, b.g, t), LerpF(a.b, b.b, t), LerpF(a.a, b.a, t));
        private static Quaternion LerpQ(Quaternion a, Quaternion b, float t) => Quaternion.SlerpUnclamped(a, b, t);

        public static Tween Custom(float startValue, float endValue, float duration, Action<float> onValueChange, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make<float>(null, null, onValueChange, true, startValue, endValue, LerpF, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Custom<T>(T target, float startValue, float endValue, float duration, Action<T, float> onValueChange, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) where T : class =>
            Make<float>(target, null, v => onValueChange(target, v), true, startValue, endValue, LerpF, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Custom(Color startValue, Color endValue, float duration, Action<Color> onValueChange, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make<Color>(null, null, onValueChange, true, startValue, endValue, LerpC, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Custom(Vector3 startValue, Vector3 endValue, float duration, Action<Vector3> onValueChange, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make<Vector3>(null, null, onValueChange, true, startValue, endValue, LerpV3, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);

        public static Tween Delay(float duration, Action onComplete = null, bool useUnscaledTime = false) => Delay<object>(null, duration, onComplete, useUnscaledTime);
        /// <summary>
        /// warnIfTargetDestroyed is ignored in this stub.
        /// </summary>
        public static Tween Delay<T>(T target, float duration, Action onComplete = null, bool useUnscaledTime = false, bool warnIfTargetDestroyed = true) where T : class
        {
            var r = new TweenRunner { target = target, duration = Math.Max(0f, duration), unscaled = useUnscaledTime, ease = Ease.Linear };
            Engine.Add(r);
            var t = new Tween(r);
            return onComplete != null ? t.OnComplete(onComplete) : t;
        }
        public static Tween Delay<T>(T target, float duration, Action<T> onComplete, bool useUnscaledTime = false, bool warnIfTargetDestroyed = true) where T : class =>
            Delay(target, duration, (Action)null, useUnscaledTime).OnComplete(target, onComplete);

        public static int StopAll(object onTarget = null)
        {
            int n = 0;
            foreach (var r in Engine.running.ToArray())
                if (!r.nested && (onTarget == null || ReferenceEquals(r.target, onTarget))) { r.alive = false; Engine.running.Remove(r); n++; }
            return n;
        }

        // Alpha
        public static Tween Alpha(CanvasGroup target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.alpha, v => target.alpha = v, false, 0f, endValue, LerpF, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Alpha(CanvasGroup target, float startValue, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.alpha, v => target.alpha = v, true, startValue, endValue, LerpF, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        private static void SetAlpha(Graphic g, float a) { var c = g.color; c.a = a; g.color = c; }
        public static Tween Alpha(Graphic target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.color.a, v => SetAlpha(target, v), false, 0f, endValue, LerpF, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Alpha(Graphic target, float startValue, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.color.a, v => SetAlpha(target, v), true, startValue, endValue, LerpF, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);

        // Color
        public static Tween Color(Graphic target, Color endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.color, v => target.color = v, false, default, endValue, LerpC, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Color(Graphic target, Color startValue, Color endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.color, v => target.color = v, true, startValue, endValue, LerpC, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);

        // Transform
        public static Tween Scale(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.localScale, v => target.localScale = v, false, default, endValue, LerpV3, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Scale(Transform target, Vector3 startValue, Vector3 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.localScale, v => target.localScale = v, true, startValue, endValue, LerpV3, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Scale(Transform target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Scale(target, Vector3.one * endValue, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Scale(Transform target, float startValue, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Scale(target, Vector3.one * startValue, Vector3.one * endValue, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween ScaleY(Transform target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.localScale.y, v => { var s = target.localScale; s.y = v; target.localScale = s; }, false, 0f, endValue, LerpF, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween ScaleY(Transform target, float startValue, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.localScale.y, v => { var s = target.localScale; s.y = v; target.localScale = s; }, true, startValue, endValue, LerpF, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Position(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.position, v => target.position = v, false, default, endValue, LerpV3, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Position(Transform target, Vector3 startValue, Vector3 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.position, v => target.position = v, true, startValue, endValue, LerpV3, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween LocalPosition(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.localPosition, v => target.localPosition = v, false, default, endValue, LerpV3, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween LocalPosition(Transform target, Vector3 startValue, Vector3 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.localPosition, v => target.localPosition = v, true, startValue, endValue, LerpV3, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Rotation(Transform target, Quaternion endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.rotation, v => target.rotation = v, false, default, endValue, LerpQ, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween Rotation(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Rotation(target, Quaternion.Euler(endValue), duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween LocalRotation(Transform target, Quaternion endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.localRotation, v => target.localRotation = v, false, default, endValue, LerpQ, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween LocalRotation(Transform target, Quaternion startValue, Quaternion endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.localRotation, v => target.localRotation = v, true, startValue, endValue, LerpQ, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween LocalRotation(Transform target, Vector3 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            LocalRotation(target, Quaternion.Euler(endValue), duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween UIAnchoredPosition(RectTransform target, Vector2 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.anchoredPosition, v => target.anchoredPosition = v, false, default, endValue, LerpV2, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween UIAnchoredPosition(RectTransform target, Vector2 startValue, Vector2 endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.anchoredPosition, v => target.anchoredPosition = v, true, startValue, endValue, LerpV2, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);
        public static Tween AudioVolume(AudioSource target, float endValue, float duration, Ease ease = Ease.Default, int cycles = 1, CycleMode cycleMode = CycleMode.Restart, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Make(target, () => target.volume, v => target.volume = v, false, 0f, endValue, LerpF, duration, ease, cycles, cycleMode, startDelay, endDelay, useUnscaledTime);

        // Punch and shake: oscillate around the start value and end on it.
        private static Tween Vibrate(Transform target, Func<Vector3> get, Action<Vector3> set, Vector3 strength, float duration, float frequency, bool enableFalloff, bool punch, int cycles, float startDelay, bool useUnscaledTime)
        {
            Vector3 from = default;
            var rng = new System.Random(target != null ? target.GetInstanceID() : 0);
            var r = new TweenRunner { target = target, duration = Math.Max(0f, duration), ease = Ease.Linear, cycles = cycles == 0 ? 1 : cycles, startDelay = startDelay, unscaled = useUnscaledTime };
            r.start = () => from = get();
            r.apply = p =>
            {
                if (p >= 1f) { set(from); return; }
                float falloff = enableFalloff ? 1f - p : 1f;
                float wave = punch ? (float)Math.Sin(p * frequency * Math.PI * 2 * Math.Max(0.01, duration)) : (float)(rng.NextDouble() * 2 - 1);
                set(from + strength * (wave * falloff));
            };
            Engine.Add(r);
            return new Tween(r);
        }
        /// <summary>
        /// This stub ignores easeBetweenShakes, asymmetryFactor and endDelay in every punch and
        /// shake, and shakes ignore frequency too, drawing a new random offset each frame seeded by
        /// the target's instance ID.
        /// </summary>
        public static Tween PunchScale(Transform target, Vector3 strength, float duration, float frequency = 10, bool enableFalloff = true, Ease easeBetweenShakes = Ease.Default, float asymmetryFactor = 0, int cycles = 1, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Vibrate(target, () => target.localScale, v => target.localScale = v, strength, duration, frequency, enableFalloff, true, cycles, startDelay, useUnscaledTime);
        public static Tween PunchLocalRotation(Transform target, Vector3 strength, float duration, float frequency = 10, bool enableFalloff = true, Ease easeBetweenShakes = Ease.Default, float asymmetryFactor = 0, int cycles = 1, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Vibrate(target, () => target.localEulerAngles, v => target.localEulerAngles = v, strength, duration, frequency, enableFalloff, true, cycles, startDelay, useUnscaledTime);
        public static Tween ShakeLocalPosition(Transform target, Vector3 strength, float duration, float frequency = 10, bool enableFalloff = true, Ease easeBetweenShakes = Ease.Default, float asymmetryFactor = 0, int cycles = 1, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Vibrate(target, () => target.localPosition, v => target.localPosition = v, strength, duration, frequency, enableFalloff, false, cycles, startDelay, useUnscaledTime);
        public static Tween ShakeLocalRotation(Transform target, Vector3 strength, float duration, float frequency = 10, bool enableFalloff = true, Ease easeBetweenShakes = Ease.Default, float asymmetryFactor = 0, int cycles = 1, float startDelay = 0, float endDelay = 0, bool useUnscaledTime = false) =>
            Vibrate(target, () => target.localEulerAngles, v => target.localEulerAngles = v, strength, duration, frequency, enableFalloff, false, cycles, startDelay, useUnscaledTime);
    }

    public struct Sequence
    {
        internal SequenceRunner runner;
        public bool isAlive => runner != null && runner.alive;
        public float duration => runner?.length ?? 0f;
        public float elapsedTime => runner?.elapsed ?? 0f;
        public float timeScale { get => runner?.timeScale ?? 1f; set { if (runner != null) runner.timeScale = value; } }

        /// <summary>
        /// This stub ignores cycles, cycleMode and sequenceEase, so a sequence always plays once
        /// with linear time, unlike PrimeTween, which repeats and eases it.
        /// </summary>
        public static Sequence Create(int cycles = 1, CycleMode cycleMode = CycleMode.Restart, Ease sequenceEase = Ease.Linear, bool useUnscaledTime = false)
        {
            var r = new SequenceRunner { unscaled = useUnscaledTime };
            Engine.Add(r);
            return new Sequence { runner = r };
        }

        private Sequence Add(Runner child, float at)
        {
            if (runner == null || child == null) return this;
            child.nested = true;
            Engine.running.Remove(child);
            runner.children.Add((at, child));
            runner.length = Math.Max(runner.length, at + (float.IsInfinity(child.Total) ? 0 : child.Total));
            return this;
        }
        public Sequence Chain(Tween t) { if (runner == null) return this; float at = runner.length; runner.lastStart = at; return Add(t.runner, at); }
        public Sequence Chain(Sequence s) { if (runner == null) return this; float at = runner.length; runner.lastStart = at; return Add(s.runner, at); }
        public Sequence Group(Tween t) => runner == null ? this : Add(t.runner, runner.lastStart);
        public Sequence Group(Sequence s) => runner == null ? this : Add(s.runner, runner.lastStart);
        public Sequence Insert(float atTime, Tween t) => Add(t.runner, atTime);
        public Sequence Insert(float atTime, Sequence s) => Add(s.runner, atTime);
        public Sequence ChainDelay(float d) { if (runner != null) { runner.lastStart = runner.length; runner.length += d; } return this; }
        public Sequence ChainCallback(Action callback) { runner?.callbacks.Add((runner.length, callback)); return this; }
        public Sequence ChainCallback<T>(T target, Action<T> callback) where T : class =>
            ChainCallback(() => { if (!(target is Object o && o == null)) callback(target); });
        public Sequence OnComplete(Action onComplete) { if (runner != null) runner.onComplete += onComplete; return this; }
        public Sequence OnComplete<T>(T target, Action<T> onComplete) where T : class { if (runner != null) runner.onComplete += () => { if (!(target is Object o && o == null)) onComplete(target); }; return this; }
        public void Stop() { if (isAlive && !runner.nested) { runner.alive = false; Engine.running.Remove(runner); } }
        public void Complete() { if (!isAlive || runner.nested) return; runner.SetTime(runner.length); runner.Finish(); }
        public IEnumerator ToYieldInstruction() { var r = runner; while (r != null && r.alive) yield return null; }
    }
}
