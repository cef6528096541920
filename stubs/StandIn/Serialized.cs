// Stand-in for what Unity's scene and prefab loader does with serialized fields: the scene code
// sets them by name (Set), and whatever an engine-type field still lacks after the build gets a
// blank placeholder, while null strings, arrays, lists and [Serializable] objects become empty
// ones, as deserialization would leave them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Serialized
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static FieldInfo Field(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, Flags) ?? t.GetField("<" + name + ">k__BackingField", Flags);
                if (f != null) return f;
            }
            throw new ArgumentException($"{type.Name} has no field {name}");
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, HashSet<string>> _explicit =
            new System.Runtime.CompilerServices.ConditionalWeakTable<object, HashSet<string>>();

        /// <summary>Sets a serialized field by name, as the scene file would; a field set to null
        /// here stays null (no placeholder).</summary>
        public static T Set<T>(this T target, string field, object value)
        {
            var f = Field(target.GetType(), field);
            _explicit.GetOrCreateValue(target).Add(f.Name);
            if (value != null && f.FieldType.IsArray && value is IList list && !f.FieldType.IsInstanceOfType(value))
            {
                var array = Array.CreateInstance(f.FieldType.GetElementType(), list.Count);
                for (int i = 0; i < list.Count; i++) array.SetValue(list[i], i);
                value = array;
            }
            f.SetValue(target, value);
            return target;
        }

        public static object Get(object target, string field) => Field(target.GetType(), field).GetValue(target);

        private static readonly Dictionary<Type, Type> Concrete = new Dictionary<Type, Type>
        {
            [typeof(TMPro.TMP_Text)] = typeof(TMPro.TextMeshProUGUI),
            [typeof(UnityEngine.UI.Graphic)] = typeof(UnityEngine.UI.Image),
            [typeof(UnityEngine.UI.MaskableGraphic)] = typeof(UnityEngine.UI.Image),
            [typeof(UnityEngine.UI.Selectable)] = typeof(UnityEngine.UI.Button),
            [typeof(Collider)] = typeof(BoxCollider),
            [typeof(Renderer)] = typeof(MeshRenderer),
        };

        /// <summary>Fills what the objects' game components left empty (see the file's top).</summary>
        internal static void FillPlaceholders(IEnumerable<GameObject> built, bool asset)
        {
            GameObject holder = null;
            GameObject Holder()
            {
                if (holder != null) return holder;
                bool was = World.buildingAsset;
                World.buildingAsset = asset;
                holder = new GameObject("Placeholders");
                holder.activeSelfFlag = false;
                World.buildingAsset = was;
                return holder;
            }
            foreach (var go in built.ToList())
                foreach (var c in go.components.ToList())
                    if (c.GetType().Assembly != typeof(World).Assembly)
                        Fill(c, c.GetType(), Holder, asset, 0);
        }

        private static void Fill(object target, Type type, Func<GameObject> holder, bool asset, int depth)
        {
            _explicit.TryGetValue(target, out var setByScene);
            foreach (var f in World.SerializedFields(type))
            {
                if (setByScene != null && setByScene.Contains(f.Name)) continue;
                var ft = f.FieldType;
                var value = f.GetValue(target);
                if (ft == typeof(string)) { if (value == null) f.SetValue(target, ""); continue; }
                if (ft.IsArray) { if (value == null) f.SetValue(target, Array.CreateInstance(ft.GetElementType(), 0)); continue; }
                if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)) { if (value == null) f.SetValue(target, Activator.CreateInstance(ft)); continue; }
                if (typeof(Object).IsAssignableFrom(ft))
                {
                    if (value is Object o && o != null) continue;
                    if (ft.Assembly != typeof(World).Assembly) continue;
                    // In a Unity player, an unassigned reference field stays null. Here it gets a
                    // blank object instead, so game code that checks such a field for null sees
                    // something else.
                    var placeholder = Make(ft, f.Name, holder, asset);
                    if (placeholder != null) f.SetValue(target, placeholder);
                    continue;
                }
                // Nested serializable objects are filled only four levels deep here, while Unity's
                // serializer goes down to a depth limit of ten.
                if (!ft.IsValueType && !ft.IsAbstract && ft.IsDefined(typeof(SerializableAttribute), false) && depth < 4
                    && !typeof(Delegate).IsAssignableFrom(ft) && ft.GetConstructor(Type.EmptyTypes) != null)
                {
                    if (value == null) { value = Activator.CreateInstance(ft); f.SetValue(target, value); }
                    Fill(value, ft, holder, asset, depth + 1);
                }
            }
        }

        private static Object Make(Type type, string name, Func<GameObject> holder, bool asset)
        {
            if (Concrete.TryGetValue(type, out var concrete)) type = concrete;
            if (type.IsAbstract || type.ContainsGenericParameters) return null;
            bool was = World.buildingAsset;
            World.buildingAsset = asset;
            try
            {
                if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
                {
                    if (type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour)) return null;
                    bool rect = type == typeof(RectTransform) || type.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>().Any(r => r.m_Type0 == typeof(RectTransform));
                    var go = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
                    go.transform.SetParent(holder().transform, false);
                    if (type == typeof(GameObject)) return go;
                    if (typeof(Transform).IsAssignableFrom(type)) return go.transform;
                    return go.AddComponent(type);
                }
                if (typeof(ScriptableObject).IsAssignableFrom(type)) return ScriptableObject.CreateInstance(type);
                if (type.GetConstructor(Type.EmptyTypes) != null) { var o = (Object)Activator.CreateInstance(type); o.name = name; return o; }
                return null;
            }
            finally { World.buildingAsset = was; }
        }
    }
}
