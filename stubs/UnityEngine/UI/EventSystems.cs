// Stand-in for the Unity engine's EventSystem (UnityEngine.EventSystems): raycasts uGUI graphics at the host pointer and sends pointer enter/exit/down/click/drag.
using System.Collections.Generic;
using UnityEngine.InputSystem;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour { public virtual bool IsActive() => isActiveAndEnabled; }

    public abstract class AbstractEventData
    {
        protected bool m_Used;
        public virtual bool used => m_Used;
        public virtual void Use() => m_Used = true;
        public virtual void Reset() => m_Used = false;
    }
    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem) { this.eventSystem = eventSystem; }
        public EventSystem eventSystem { get; }
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 pressPosition { get; set; }
        public InputButton button { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerDrag { get; set; }
        public RaycastResult pointerCurrentRaycast { get; set; }
        public RaycastResult pointerPressRaycast { get; set; }
        public bool dragging { get; set; }
        public Camera pressEventCamera => pointerPressRaycast.module != null ? pointerPressRaycast.module.eventCamera : null;
    }

    public struct RaycastResult
    {
        public BaseRaycaster module; public float distance; public float index; public int depth; public int sortingOrder; public Vector2 screenPosition;
        public GameObject gameObject { get; set; }
        public bool isValid => module != null && gameObject != null;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract Camera eventCamera { get; }
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    /// <summary>
    /// BaseInputModule is empty in this stub. Unity's version drives event processing through its
    /// Process method. Here EventSystem.Update does all the work, and a module only has to exist
    /// and be enabled.
    /// </summary>
    public abstract class BaseInputModule : UIBehaviour { }

    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        static EventSystem assigned;
        public static EventSystem current
        {
            get { if (assigned != null && assigned.isActiveAndEnabled) return assigned; systems.RemoveAll(s => s == null); foreach (var s in systems) if (s.isActiveAndEnabled) return s; return null; }
            set => assigned = value;
        }
        GameObject selected; PointerEventData pointer; readonly HashSet<GameObject> hovered = new HashSet<GameObject>();
        public bool sendNavigationEvents { get; set; } = true;
        public GameObject currentSelectedGameObject => selected;
        public BaseInputModule currentInputModule { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => this.selected = selected;
        public void UpdateModules() { currentInputModule = null; foreach (var m in GetComponents<BaseInputModule>()) if (m.isActiveAndEnabled) { currentInputModule = m; break; } }

        void OnEnable() { if (!systems.Contains(this)) systems.Add(this); }
        void OnDisable() { systems.Remove(this); if (assigned == this) assigned = null; }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in Object.FindObjectsByType<BaseRaycaster>(FindObjectsSortMode.None)) if (r.isActiveAndEnabled) r.Raycast(eventData, raycastResults);
            for (int i = 0; i < raycastResults.Count; i++) { var r = raycastResults[i]; r.index = i; raycastResults[i] = r; }
            // Results are ordered only by sortingOrder, then depth, then arrival order. Unity's
            // comparer also weighs camera depth, sorting layer and distance.
            raycastResults.Sort((a, b) => b.sortingOrder != a.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder) : b.depth != a.depth ? b.depth.CompareTo(a.depth) : a.index.CompareTo(b.index));
        }
        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        public bool IsPointerOverGameObject(int pointerId)
        {
            // pointerId is ignored, and a fresh raycast is made at the mouse position. Unity
            // instead asks the current input module about that pointer's last event.
            var list = new List<RaycastResult>(); RaycastAll(new PointerEventData(this) { position = Mouse.current.position.ReadValue() }, list); return list.Count > 0;
        }

        // Unity's EventSystem.Update lets the active input module process the pointer: enter/exit, down, click on release over the pressed object, drag.
        void Update()
        {
            if (current != this) return;
            UpdateModules(); if (currentInputModule == null) return;
            // Only the mouse and its left button are read. Unity's input modules also handle
            // touch, the other buttons and navigation.
            var mouse = Mouse.current;
            pointer ??= new PointerEventData(this);
            pointer.Reset(); pointer.delta = mouse.delta.ReadValue(); pointer.position = mouse.position.ReadValue(); pointer.button = PointerEventData.InputButton.Left;
            var hits = new List<RaycastResult>(); RaycastAll(pointer, hits);
            var top = hits.Count > 0 ? hits[0] : default; pointer.pointerCurrentRaycast = top;
            var now = new HashSet<GameObject>(); for (var t = top.gameObject != null ? top.gameObject.transform : null; t != null; t = t.parent) now.Add(t.gameObject);
            foreach (var g in new List<GameObject>(hovered)) if (!now.Contains(g)) { hovered.Remove(g); if (g != null) Send<IPointerExitHandler>(g, h => h.OnPointerExit(pointer)); }
            foreach (var g in now) if (hovered.Add(g)) Send<IPointerEnterHandler>(g, h => h.OnPointerEnter(pointer));
            pointer.pointerEnter = top.gameObject;
            var left = mouse.leftButton;
            if (left.wasPressedThisFrame)
            {
                pointer.pressPosition = pointer.position; pointer.pointerPressRaycast = top;
                var down = Find<IPointerDownHandler>(top.gameObject); if (down != null) Send<IPointerDownHandler>(down, h => h.OnPointerDown(pointer));
                pointer.pointerPress = Find<IPointerClickHandler>(top.gameObject) ?? down; pointer.pointerDrag = Find<IDragHandler>(top.gameObject);
                if (selected != null && pointer.pointerPress != selected) selected = null;
            }
            else if (left.isPressed && pointer.pointerDrag != null && pointer.delta != Vector2.zero) { pointer.dragging = true; Send<IDragHandler>(pointer.pointerDrag, h => h.OnDrag(pointer)); }
            if (left.wasReleasedThisFrame)
            {
                var up = Find<IPointerUpHandler>(pointer.pointerPress); if (up != null) Send<IPointerUpHandler>(up, h => h.OnPointerUp(pointer));
                var click = Find<IPointerClickHandler>(top.gameObject);
                if (click != null && click == pointer.pointerPress) Send<IPointerClickHandler>(click, h => h.OnPointerClick(pointer));
                pointer.pointerPress = pointer.pointerDrag = null; pointer.dragging = false;
            }
        }
        static GameObject Find<T>(GameObject g) where T : class { for (var t = g != null ? g.transform : null; t != null; t = t.parent) foreach (var c in t.GetComponents<Component>()) if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled)) return t.gameObject; return null; }
        static void Send<T>(GameObject g, System.Action<T> call) where T : class { foreach (var c in g.GetComponents<Component>()) if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) call(h); }
    }
}
