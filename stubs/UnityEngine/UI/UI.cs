// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Events):
// graphics and canvas groups keep their values; buttons, sliders and events fire their
// listeners; the event system keeps the selected object. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    [Serializable]
    public class UnityEventBase
    {
        /// <summary>Listeners set in the scene (persistent): a target and its method name.</summary>
        [SerializeField] internal List<PersistentCall> persistent = new List<PersistentCall>();
        public void AddPersistentListener(Object target, string method) => persistent.Add(new PersistentCall { target = target, method = method });
        internal void InvokePersistent(object arg)
        {
            foreach (var call in persistent.ToArray())
                if (call.target != null) StandIn.World.SendMessage(call.target, call.method, arg);
        }
    }

    [Serializable]
    public class PersistentCall { public Object target; public string method; }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction a) => _listeners.Add(a);
        public void RemoveListener(UnityAction a) => _listeners.Remove(a);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { InvokePersistent(null); foreach (var l in _listeners.ToArray()) l(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => _listeners.Add(a);
        public void RemoveListener(UnityAction<T0> a) => _listeners.Remove(a);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg) { InvokePersistent(arg); foreach (var l in _listeners.ToArray()) l(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnValidate() { }
        protected virtual void OnRectTransformDimensionsChange() { }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
    }
    public enum MoveDirection { Left, Up, Right, Down, None }
    public class AxisEventData : BaseEventData
    {
        public AxisEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 moveVector { get; set; }
        public MoveDirection moveDir { get; set; }
    }
    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler : IEventSystemHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }

    public class BaseInputModule : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        /// <summary>
        /// With no event system enabled, this stub falls back to a scene search, while Unity
        /// returns the first enabled event system it has registered, or null.
        /// </summary>
        public static EventSystem current { get => _current != null ? _current : Object.FindAnyObjectByType<EventSystem>(); set => _current = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        public bool sendNavigationEvents { get; set; } = true;
        public bool alreadySelecting { get; private set; }
        protected override void OnEnable() { if (_current == null) _current = this; }
        protected override void OnDisable() { if (_current == this) _current = null; }
        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData data)
        {
            // A nested call made while selecting returns silently here; Unity's EventSystem logs
            // an error for it before returning.
            if (alreadySelecting || selected == currentSelectedGameObject) return;
            alreadySelecting = true;
            try
            {
                var old = currentSelectedGameObject;
                // Every component with the handler gets the call here, disabled ones included,
                // while Unity's ExecuteEvents skips behaviours that are not active and enabled.
                if (old != null) foreach (var h in old.GetComponents<IDeselectHandler>()) h.OnDeselect(data);
                currentSelectedGameObject = selected;
                if (selected != null) foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(data);
            }
            finally { alreadySelecting = false; }
        }
    }
}

namespace UnityEngine
{

    public class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public static void ForceUpdateCanvases() => willRenderCanvases?.Invoke();
    }

    public class CanvasGroup : Behaviour
    {
        [field: SerializeField] public float alpha { get; set; } = 1f;
        [field: SerializeField] public bool interactable { get; set; } = true;
        [field: SerializeField] public bool blocksRaycasts { get; set; } = true;
    }

    public class CanvasRenderer : Component
    {
    }

    public struct UIVertex
    {
        public Vector3 position; public Color32 color; public Vector4 uv0;
        public static UIVertex simpleVert => new UIVertex { color = new Color32(255, 255, 255, 255) };
    }

}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<UIVertex> _verts = new List<UIVertex>();
        private readonly List<int> _indices = new List<int>();
        public int currentVertCount => _verts.Count;
        public void Clear() { _verts.Clear(); _indices.Clear(); }
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) => _verts.Add(new UIVertex { position = position, color = color, uv0 = uv0 });
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => AddVert(position, color, new Vector4(uv0.x, uv0.y, 0, 0));
        public void AddVert(UIVertex v) => _verts.Add(v);
        public void AddTriangle(int a, int b, int c) { _indices.Add(a); _indices.Add(b); _indices.Add(c); }
    }

    public interface ICanvasElement { }
    public interface IMaskable { }
    public interface IMaterialModifier { }
    public interface ILayoutElement { }

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : UIBehaviour, ICanvasElement
    {
        [SerializeField] protected Color m_Color = Color.white;
        [field: SerializeField] public bool raycastTarget { get; set; } = true;
        [field: SerializeField] public virtual Material material { get; set; }
        public virtual Color color { get => m_Color; set { m_Color = value; SetVerticesDirty(); } }
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// Nothing in this stub rebuilds the mesh, so OnPopulateMesh is never run on a change;
        /// Unity queues the graphic for a canvas rebuild here.
        /// </summary>
        public virtual void SetVerticesDirty() { }
        /// <summary>
        /// The base mesh stays empty in this stub; Unity's Graphic fills a quad covering its rect
        /// in the colour.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class MaskableGraphic : Graphic, IMaskable, IMaterialModifier
    {
        [field: SerializeField] public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic, ILayoutElement
    {
        [field: SerializeField] public Sprite sprite { get; set; }
        [field: SerializeField] public float fillAmount { get; set; } = 1f;
        [field: SerializeField] public bool preserveAspect { get; set; }
    }


    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.gray, selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1, fadeDuration = 0.1f };
    }

    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler, IMoveHandler, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        [SerializeField] private bool m_Interactable = true;
        [field: SerializeField] public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        [field: SerializeField] public Transition transition { get; set; } = Transition.ColorTint;
        [field: SerializeField] public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        [field: SerializeField] public Graphic targetGraphic { get; set; }
        /// <summary>
        /// The setter only stores the flag; Unity's also updates the visual state and clears the
        /// selection when this object is selected and is made non-interactable.
        /// </summary>
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public virtual bool IsInteractable() => m_Interactable && GetComponentsInParent<CanvasGroup>().All(g => g.interactable);
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
        /// <summary>
        /// A move does nothing in this stub; Unity's Selectable finds the neighbour in that
        /// direction through navigation and selects it.
        /// </summary>
        public virtual void OnMove(AxisEventData eventData) { }
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnPointerDown(PointerEventData eventData) { }
        public virtual void OnPointerUp(PointerEventData eventData) { }
        protected virtual void DoStateTransition(int state, bool instant) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : Events.UnityEvent { }
        [field: SerializeField] public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        private void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        /// <summary>
        /// Any pointer button presses the button here; Unity's Button reacts only to the left
        /// button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) => Press();
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : Events.UnityEvent<float> { }
        [SerializeField] private float m_Value;
        [field: SerializeField] public float minValue { get; set; }
        [field: SerializeField] public float maxValue { get; set; } = 1f;
        [field: SerializeField] public bool wholeNumbers { get; set; }
        [field: SerializeField] public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        private float Clamp(float v) { v = Mathf.Clamp(v, minValue, maxValue); return wholeNumbers ? Mathf.Round(v) : v; }
        public float value { get => m_Value; set { float v = Clamp(value); if (v == m_Value) return; m_Value = v; onValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(float v) => m_Value = Clamp(v);
    }


    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        /// <summary>
        /// Plain stored value in this stub: Unity's Scrollbar clamps it to 0..1, moves the handle
        /// and fires its onValueChanged event.
        /// </summary>
        [field: SerializeField] public float value { get; set; }
        [field: SerializeField] public float size { get; set; } = 0.2f;
        [field: SerializeField] public RectTransform handleRect { get; set; }
        [field: SerializeField] public Direction direction { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [field: SerializeField] public RectTransform content { get; set; }
        [field: SerializeField] public RectTransform viewport { get; set; }
        [field: SerializeField] public bool horizontal { get; set; }
        [field: SerializeField] public bool vertical { get; set; } = true;
        [field: SerializeField] public MovementType movementType { get; set; } = MovementType.Elastic;
        [field: SerializeField] public float scrollSensitivity { get; set; } = 1f;
        [field: SerializeField] public bool inertia { get; set; } = true;
        [field: SerializeField] public Scrollbar verticalScrollbar { get; set; }
        /// <summary>
        /// Only stored in this stub; in Unity this position is worked out from the content and
        /// viewport bounds, and setting it moves the content.
        /// </summary>
        [field: SerializeField] public float verticalNormalizedPosition { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public void StopMovement() => velocity = Vector2.zero;
    }

    public class RectMask2D : UIBehaviour { [field: SerializeField] public Vector4 padding { get; set; } [field: SerializeField] public Vector2Int softness { get; set; } }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        [field: SerializeField] public float preferredWidth { get; set; } = -1;
        [field: SerializeField] public float preferredHeight { get; set; } = -1;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        [field: SerializeField] public RectOffset padding { get; set; } = new RectOffset();
    }
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [field: SerializeField] public float spacing { get; set; }
    }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        [field: SerializeField] public ScreenMatchMode screenMatchMode { get; set; }
        [field: SerializeField] public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour { }
    public class BaseMeshEffect : UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
    }

    public static class LayoutUtility
    {
        /// <summary>The children's layout heights, stacked (as a vertical layout group would).</summary>
        public static float GetPreferredHeight(RectTransform rect)
        {
            // Unity asks the layout components on rect itself; this stub sums the active children
            // instead, taking a LayoutElement's non-negative preferred height or else the child's
            // current rect height, then adds the group's padding and spacing, and ignores flexible
            // sizes and child control settings.
            var group = rect.GetComponent<VerticalLayoutGroup>();
            float total = 0f; int count = 0;
            foreach (Transform child in rect)
            {
                if (!child.gameObject.activeSelf || !(child is RectTransform r)) continue;
                var element = child.GetComponent<LayoutElement>();
                total += element != null && element.preferredHeight >= 0 ? element.preferredHeight : r.rect.height;
                count++;
            }
            if (group != null) total += group.padding.vertical + group.spacing * Math.Max(0, count - 1);
            return total;
        }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Empty in this stub, so no sizes or positions change; Unity recomputes the layout under
        /// rect immediately.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform rect) { }
    }
}

namespace UnityEngine
{
    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}
