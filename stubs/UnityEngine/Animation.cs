// Stand-in for the Unity engine's Animator: a controller asset (RuntimeAnimatorController) holds
// parameters and layers of states with clips, clip events, transitions and
// StateMachineBehaviours; the Animator plays it frame by frame, sends the clip events to the
// scripts on its object and calls the behaviours' OnStateEnter/OnStateExit.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, Fixed, UnscaledTime }
    public enum AnimatorConditionMode { If = 1, IfNot = 2, Greater = 3, Less = 4, Equals = 6, NotEqual = 7 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public float defaultFloat;
        public int nameHash => Animator.StringToHash(name);
    }

    [Serializable]
    public class AnimationEvent
    {
        public float time;
        public string functionName;
        public string stringParameter = "";
    }

    public class AnimationClip : Object
    {
        public float length = 1f;
        public bool isLooping;
        public AnimationEvent[] events = new AnimationEvent[0];
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public struct AnimatorStateInfo
    {
        internal string stateName;
        internal string layerName;
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public float speed { get; internal set; }
        public bool loop { get; internal set; }
        public int fullPathHash => Animator.StringToHash((layerName ?? "Base Layer") + "." + stateName);
        public int nameHash => fullPathHash;
        public bool IsName(string name) => name == stateName || name == (layerName ?? "Base Layer") + "." + stateName;
    }

    public abstract class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    /// <summary>The controller asset. In the stand-in it holds its graph directly.</summary>
    public class RuntimeAnimatorController : Object
    {
        public List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        public List<AnimatorLayerData> layers = new List<AnimatorLayerData>();
    }

    public class AnimatorLayerData
    {
        public string name = "Base Layer";
        public List<AnimatorStateData> states = new List<AnimatorStateData>();
        /// <summary>Transitions from any state.</summary>
        public List<AnimatorTransitionData> anyState = new List<AnimatorTransitionData>();
    }

    public class AnimatorStateData
    {
        public string name;
        public AnimationClip clip;
        public float speed = 1f;
        /// <summary>A float parameter that multiplies the speed, or null.</summary>
        public string speedParameter;
        public List<AnimatorTransitionData> transitions = new List<AnimatorTransitionData>();
        public List<StateMachineBehaviour> behaviours = new List<StateMachineBehaviour>();
    }

    public class AnimatorTransitionData
    {
        public string to;
        public List<(string parameter, AnimatorConditionMode mode, float threshold)> conditions = new List<(string, AnimatorConditionMode, float)>();
        /// <summary>Normalized exit time, or a negative number for none.</summary>
        public float exitTime = -1f;
    }

    public class Animator : Behaviour
    {
        [field: SerializeField] public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        [field: SerializeField] public float speed { get; set; } = 1f;
        /// <summary>
        /// Culling mode and root motion are only stored; no culling or root motion happens, unlike
        /// Unity.
        /// </summary>
        [field: SerializeField] public AnimatorCullingMode cullingMode { get; set; }
        [field: SerializeField] public AnimatorUpdateMode updateMode { get; set; }
        [field: SerializeField] public bool applyRootMotion { get; set; }
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> _ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        private readonly HashSet<int> _triggers = new HashSet<int>();
        private RuntimeAnimatorController _bound;
        private LayerState[] _layers = new LayerState[0];
        private static bool _hooked;

        private class LayerState { public AnimatorStateData state; public float time; public AnimatorStateData next; }

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        public AnimatorControllerParameter[] parameters => Bind() ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0];
        public int layerCount => Bind() ? _layers.Length : 0;
        public string GetLayerName(int i) => Bind() && i < runtimeAnimatorController.layers.Count ? runtimeAnimatorController.layers[i].name : "";
        public int GetLayerIndex(string name) => Bind() ? runtimeAnimatorController.layers.FindIndex(l => l.name == name) : -1;

        private bool Bind()
        {
            if (runtimeAnimatorController == null) return false;
            if (_bound == runtimeAnimatorController) return true;
            Hook();
            _bound = runtimeAnimatorController;
            _floats.Clear(); _ints.Clear(); _bools.Clear(); _triggers.Clear();
            foreach (var p in _bound.parameters)
            {
                if (p.type == AnimatorControllerParameterType.Float) _floats[p.nameHash] = p.defaultFloat;
                if (p.type == AnimatorControllerParameterType.Int) _ints[p.nameHash] = 0;
                if (p.type == AnimatorControllerParameterType.Bool) _bools[p.nameHash] = false;
            }
            _layers = _bound.layers.Select(l => new LayerState()).ToArray();
            for (int i = 0; i < _layers.Length; i++)
                if (_bound.layers[i].states.Count > 0) Enter(i, _bound.layers[i].states[0]);
            return true;
        }

        private static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            World.AfterUpdate += (dt, unscaled) =>
            {
                // Animators in Fixed update mode step here with the frame's scaled delta, unlike
                // Unity, which advances them in the physics loop.
                foreach (var a in World.FindAll<Animator>(false).ToList())
                    if (a.isActiveAndEnabled) a.Step(a.updateMode == AnimatorUpdateMode.UnscaledTime ? unscaled : dt);
            };
        }

        private void OnEnable() => Bind();

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// These setters store values even under names the controller does not declare, unlike
        /// Unity, which warns and ignores them; transition conditions then see the stored value.
        /// </summary>
        public void SetTrigger(int id) { Bind(); _triggers.Add(id); }
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) => _triggers.Remove(id);
        public void SetBool(string name, bool v) => SetBool(StringToHash(name), v);
        public void SetBool(int id, bool v) { Bind(); _bools[id] = v; }
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _bools.TryGetValue(id, out var v) && v;
        public void SetFloat(string name, float v) => SetFloat(StringToHash(name), v);
        public void SetFloat(int id, float v) { Bind(); _floats[id] = v; }
        /// <summary>
        /// Damp time and delta are ignored and the value is set at once, unlike Unity, which eases
        /// toward it.
        /// </summary>
        public void SetFloat(string name, float v, float damp, float dt) => SetFloat(name, v);
        public float GetFloat(string name) => _floats.TryGetValue(StringToHash(name), out var v) ? v : 0f;
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int v) => SetInteger(StringToHash(name), v);
        public void SetInteger(int id, int v) { Bind(); _ints[id] = v; }

        public bool HasState(int layer, int stateHash) =>
            Bind() && layer < _bound.layers.Count && _bound.layers[layer].states.Any(s => StringToHash(s.name) == stateHash || StringToHash(_bound.layers[layer].name + "." + s.name) == stateHash);
        /// <summary>
        /// Transitions switch states in one step with no blend, so this is always false and the
        /// next-state queries below give nothing, unlike Unity.
        /// </summary>
        public bool IsInTransition(int layer) => false;

        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => Play(StringToHash(stateName), layer, normalizedTime);
        /// <summary>
        /// The state is entered at once, with the behaviours' exit and enter hooks called during
        /// this call, whereas Unity applies Play at the animator's next update.
        /// </summary>
        public void Play(int stateHash, int layer = -1, float normalizedTime = 0f)
        {
            if (!Bind()) return;
            for (int i = 0; i < _layers.Length; i++)
            {
                if (layer >= 0 && i != layer) continue;
                var st = _bound.layers[i].states.FirstOrDefault(s => StringToHash(s.name) == stateHash || StringToHash(_bound.layers[i].name + "." + s.name) == stateHash);
                if (st == null) continue;
                Enter(i, st);
                _layers[i].time = float.IsNegativeInfinity(normalizedTime) ? 0 : normalizedTime * Length(st);
                break;
            }
        }
        public void Rebind() { _bound = null; Bind(); }
        public void Update(float deltaTime) { if (Bind()) Step(deltaTime); }

        private static float Length(AnimatorStateData s) => s.clip != null ? Math.Max(1e-4f, s.clip.length) : 1f;

        private AnimatorStateInfo Info(int layer, AnimatorStateData s, float time) => s == null ? default : new AnimatorStateInfo
        {
            stateName = s.name, layerName = _bound.layers[layer].name, length = Length(s), speed = s.speed,
            normalizedTime = time / Length(s), loop = s.clip != null && s.clip.isLooping
        };

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) =>
            Bind() && layer < _layers.Length ? Info(layer, _layers[layer].state, _layers[layer].time) : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layer) =>
            Bind() && layer < _layers.Length && _layers[layer].state?.clip != null
                ? new[] { new AnimatorClipInfo { clip = _layers[layer].state.clip, weight = 1f } }
                : new AnimatorClipInfo[0];
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layer) => new AnimatorClipInfo[0];

        private void Enter(int layer, AnimatorStateData next)
        {
            var ls = _layers[layer];
            var old = ls.state;
            if (old != null)
                foreach (var b in old.behaviours) b.OnStateExit(this, Info(layer, old, ls.time), layer);
            ls.state = next;
            ls.time = 0f;
            foreach (var b in next.behaviours) b.OnStateEnter(this, Info(layer, next, 0f), layer);
        }

        private bool ConditionsHold(AnimatorTransitionData t)
        {
            foreach (var (parameter, mode, threshold) in t.conditions)
            {
                int id = StringToHash(parameter);
                bool ok;
                if (_triggers.Contains(id)) ok = mode == AnimatorConditionMode.If;
                else if (_bools.TryGetValue(id, out var b)) ok = mode == AnimatorConditionMode.If ? b : mode == AnimatorConditionMode.IfNot && !b;
                else if (_ints.TryGetValue(id, out var i))
                    ok = mode == AnimatorConditionMode.Greater ? i > threshold : mode == AnimatorConditionMode.Less ? i < threshold
                        : mode == AnimatorConditionMode.Equals ? i == (int)threshold : mode == AnimatorConditionMode.NotEqual && i != (int)threshold;
                else if (_floats.TryGetValue(id, out var f)) ok = mode == AnimatorConditionMode.Greater ? f > threshold : mode == AnimatorConditionMode.Less && f < threshold;
                else ok = false;
                if (!ok) return false;
            }
            return true;
        }

        private void Step(float dt)
        {
            for (int layer = 0; layer < _layers.Length; layer++)
            {
                var ls = _layers[layer];
                if (ls.state == null) continue;
                var st = ls.state;
                float len = Length(st);
                float before = ls.time;
                float multiplier = st.speedParameter != null && _floats.TryGetValue(StringToHash(st.speedParameter), out var m) ? m : 1f;
                ls.time += dt * speed * st.speed * multiplier;
                FireEvents(st, before, ls.time, len);
                if (ls.state != st) continue;
                var data = _bound.layers[layer];
                var candidates = data.anyState.Concat(st.transitions);
                foreach (var t in candidates)
                {
                    if (t.exitTime >= 0 && ls.time / len < t.exitTime) continue;
                    if (t.exitTime < 0 && t.conditions.Count == 0) continue;
                    if (!ConditionsHold(t)) continue;
                    var next = data.states.FirstOrDefault(s => s.name == t.to);
                    if (next == null) continue;
                    foreach (var (parameter, _, _) in t.conditions) _triggers.Remove(StringToHash(parameter));
                    Enter(layer, next);
                    break;
                }
            }
        }

        private void FireEvents(AnimatorStateData st, float from, float to, float len)
        {
            if (st.clip == null || st.clip.events.Length == 0 || to <= from) return;
            bool loop = st.clip.isLooping;
            foreach (var e in st.clip.events.ToArray())
            {
                float et = e.time;
                bool crossed = loop
                    ? Math.Floor((to - et) / len) > Math.Floor((from - et) / len) && to >= et
                    : (from < et || (from == 0f && et == 0f)) && to >= et;
                if (!crossed) continue;
                foreach (var mb in GetComponents<MonoBehaviour>())
                {
                    var m = World.FindMethod(mb.GetType(), e.functionName);
                    if (m == null) continue;
                    var ps = m.GetParameters();
                    object value = ps.Length == 0 ? null
                        : ps[0].ParameterType == typeof(AnimationEvent) ? (object)e : e.stringParameter;
                    World.SendMessage(mb, e.functionName, value);
                }
            }
        }
    }
}

namespace UnityEngine.Animations
{
    public interface IAnimationWindowPreview
    {
        void StartPreview();
        void StopPreview();
        void UpdatePreviewGraph(Playables.PlayableGraph graph);
        Playables.Playable BuildPreviewGraph(Playables.PlayableGraph graph, Playables.Playable inputPlayable);
    }
}
