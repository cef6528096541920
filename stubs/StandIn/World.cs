// Stand-in for what the Unity player does with the objects of a scene: sends the lifecycle
// messages (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy), runs frames,
// destroys at the end of the frame and copies objects for Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<(Object obj, float at)> _timedDestroy = new List<(Object, float)>();
        internal static int deferDepth;
        internal static bool deferring => deferDepth > 0;
        internal static bool buildingAsset;
        internal static Scene activeScene;
        /// <summary>Called once a frame, in order, after Update and before LateUpdate (tweens,
        /// animators, timelines, physics register here).</summary>
        public static event Action<float, float> AfterUpdate;
        public static event Action BeforeUpdate;

        // ---- messages ----
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(object) && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsAbstract && !x.ContainsGenericParameters);
            _methods[(type, name)] = m;
            return m;
        }

        public static bool SendMessage(object target, string name, object arg = null)
        {
            var m = FindMethod(target.GetType(), name);
            if (m == null) return false;
            try
            {
                var ps = m.GetParameters();
                var result = m.Invoke(target, ps.Length == 0 ? null : new[] { arg });
                // Any message whose method returns an IEnumerator is started as a coroutine here.
                // Unity does this only for some messages, such as Start, and not for Awake or
                // Update.
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }

        internal static void AwakeAndEnable(Behaviour b)
        {
            if (b.destroyed) return;
            if (!b.awoken) { b.awoken = true; SendMessage(b, "Awake"); }
            if (b.enabled && !b.enableSent && !b.destroyed && b.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            b.enableSent = true;
            SendMessage(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            if (!b.enableSent) return;
            SendMessage(b, "OnDisable");
            b.enableSent = false;
        }

        internal static void Activate(GameObject go)
        {
            foreach (var g in go.SelfAndDescendants(false).ToList())
                foreach (var c in g.components.ToArray())
                    if (c is Behaviour b && g.activeInHierarchy) AwakeAndEnable(b);
        }

        internal static void Deactivate(GameObject go)
        {
            foreach (var g in go.SelfAndDescendants(true).ToList())
                foreach (var c in g.components.ToArray())
                    if (c is Behaviour b && b.enableSent)
                    {
                        Disable(b);
                        if (b is MonoBehaviour mb) Coroutines.StopAll(mb);
                    }
        }

        internal static void HierarchyChanged(GameObject go, bool wasActive)
        {
            if (deferring || go.isAsset) return;
            bool now = go.activeInHierarchy;
            if (wasActive && !now) Deactivate(go);
            else if (!wasActive && now) Activate(go);
        }

        /// <summary>Builds objects without lifecycle messages (as Unity's loader does), then
        /// wakes every active one in creation order.</summary>
        public static void Build(Action build)
        {
            int first = objects.Count;
            deferDepth++;
            try { build(); }
            finally { deferDepth--; }
            if (deferring) return;
            Serialized.FillPlaceholders(objects.Skip(first).ToList(), false);
            foreach (var go in objects.Skip(first).ToList())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var c in go.components.ToArray())
                        if (c is Behaviour b && go.activeInHierarchy) AwakeAndEnable(b);
        }

        /// <summary>Creates an object that stands for an asset (a prefab): it gets no messages and
        /// is never found in the scene.</summary>
        public static GameObject Asset(string name, Action<GameObject> build = null)
        {
            bool was = buildingAsset;
            buildingAsset = true;
            try
            {
                var go = new GameObject(name);
                build?.Invoke(go);
                Serialized.FillPlaceholders(go.SelfAndDescendants(true), true);
                return go;
            }
            finally { buildingAsset = was; }
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (var c in go.components.ToArray())
                    if (!c.destroyed && c is T t && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return t;
            }
        }

        // ---- destruction ----
        internal static void DestroyLater(Object obj, float t) => _timedDestroy.Add((obj, Time.time + t));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                if (go.activeInHierarchy && !go.isAsset) Deactivate(go);
                foreach (var c in go.components.ToArray()) DestroyComponent(c);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
                objects.Remove(go);
            }
            else if (obj is Component c)
            {
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                if (c is Behaviour b) Disable(b);
                DestroyComponent(c);
            }
            else
            {
                SendMessage(obj, "OnDisable");
                SendMessage(obj, "OnDestroy");
                obj.destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            if (c is Behaviour b && b.awoken) SendMessage(c, "OnDestroy");
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        }

        internal static void FlushDestroy()
        {
            for (int i = _timedDestroy.Count - 1; i >= 0; i--)
                if (_timedDestroy[i].at <= Time.time) { pendingDestroy.Add(_timedDestroy[i].obj); _timedDestroy.RemoveAt(i); }
            while (pendingDestroy.Count > 0)
            {
                var list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
        }

        /// <summary>Destroys every object of the scene (not those kept by DontDestroyOnLoad).</summary>
        internal static void ClearScene()
        {
            // As in Unity, every object of the scene gets OnDisable before any is destroyed.
            var roots = objects.Where(g => g.transform.parent == null && !g.dontDestroy).ToList();
            foreach (var go in roots) Deactivate(go);
            foreach (var go in roots) DestroyNow(go);
            _timedDestroy.Clear();
        }

        // ---- frames ----
        private static IEnumerable<Behaviour> LiveBehaviours() =>
            objects.ToArray().Where(g => !g.destroyed && g.activeInHierarchy)
                .SelectMany(g => g.components.ToArray()).OfType<Behaviour>();

        /// <summary>Runs one frame of <paramref name="dt"/> real seconds.</summary>
        public static void Frame(float dt)
        {
            Time.Advance(dt);
            BeforeUpdate?.Invoke();
            foreach (var b in LiveBehaviours().ToList())
                if (!b.destroyed && b.isActiveAndEnabled && !b.started) { b.started = true; SendMessage(b, "Start"); }
            foreach (var b in LiveBehaviours().ToList())
                if (!b.destroyed && b.isActiveAndEnabled && b.started) SendMessage(b, "Update");
            Coroutines.Step(false);
            AfterUpdate?.Invoke(Time.deltaTime, Time.unscaledDeltaTime);
            foreach (var b in LiveBehaviours().ToList())
                if (!b.destroyed && b.isActiveAndEnabled && b.started) SendMessage(b, "LateUpdate");
            Coroutines.Step(true);
            FlushDestroy();
            SceneManager.ApplyPending();
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject so)
            {
                var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                copy.name = so.name + "(Clone)";
                CopyFields(so, copy, new Dictionary<Object, Object> { [so] = copy });
                return copy;
            }
            var srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = null;
            bool wasAsset = buildingAsset;
            buildingAsset = false;
            deferDepth++;
            try
            {
                root = CloneHierarchy(srcGo, map);
                foreach (var pair in map.ToList())
                    if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, map);
                root.name = srcGo.name + "(Clone)";
                if (parent != null) root.transform.SetParent(parent, worldStays);
                if (position.HasValue) root.transform.position = position.Value;
                if (rotation.HasValue) root.transform.rotation = rotation.Value;
            }
            finally { deferDepth--; buildingAsset = wasAsset; }
            if (!deferring && root.activeInHierarchy) Activate(root);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : null)
            {
                tag = src.tag, layer = src.layer, activeSelfFlag = src.activeSelfFlag
            };
            map[src] = go;
            var st = src.transform; var dt = go.transform;
            map[st] = dt;
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            if (st is RectTransform sr && dt is RectTransform dr)
            {
                dr.anchorMin = sr.anchorMin; dr.anchorMax = sr.anchorMax; dr.pivot = sr.pivot; dr.sizeDelta = sr.sizeDelta;
            }
            foreach (var c in src.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.go = go; copy.name = go.name;
                if (c is Behaviour b) ((Behaviour)copy).enabled = b.enabled;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in st.children)
            {
                var cg = CloneHierarchy(child.gameObject, map);
                cg.transform.SetParent(dt, false);
            }
            return go;
        }

        /// <summary>
        /// Any public field counts as serialized here, whatever its type. Unity skips public fields
        /// of types it cannot serialize, such as dictionaries, or interfaces without
        /// SerializeReference.
        /// </summary>
        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false));

        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (IsSerialized(f)) yield return f;
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map));
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                // A null reference to a plain serializable class stays null in the copy. Unity's
                // serializer gives such a field a new default instance instead.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                {
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                    return copy;
                }
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, map));
                    return copy;
                }
            }
            // A serializable object is copied as its runtime type, so a derived instance in a
            // base-typed field keeps its extra fields. Unity's default serializer stores such a
            // field as its declared type unless it is marked SerializeReference.
            var type = v.GetType();
            // A field whose class is not marked Serializable keeps pointing to the original's
            // instance in the copy. Unity does not serialize that field, so an instantiated copy
            // gets only what its constructor and field initializers set.
            if (type.IsPrimitive || type.IsEnum || !type.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(type)) return v;
            // Each occurrence is copied separately, so two fields that share one instance end up
            // with two instances. Under SerializeReference, Unity keeps such references shared.
            var clone = type.IsValueType ? v : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            if (!type.IsValueType && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                clone = Activator.CreateInstance(type, true);
            CopyFields(v, clone, map);
            return clone;
        }
    }
}
