// Stand-in for the Unity engine's uGUI components (UnityEngine.UI): they hold their state; Button/Slider raise their events; no drawing.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ICanvasElement { }
    public interface IClippable { }
    public interface IMaskable { }
    public interface IMaterialModifier { }

    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour, ICanvasElement
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => Canvas.Of(this);
        public Rect GetPixelAdjustedRect() { var rt = rectTransform; return rt != null ? rt.rect : default; }
        // Builds the graphic's mesh as Unity's canvas update does (a quad of the rect by default).
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = GetPixelAdjustedRect(); Color32 c = color; vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), c, new Vector4(0, 0)); vh.AddVert(new Vector3(r.xMin, r.yMax), c, new Vector4(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), c, new Vector4(1, 1)); vh.AddVert(new Vector3(r.xMax, r.yMin), c, new Vector4(1, 0));
            vh.AddTriangle(0, 1, 2); vh.AddTriangle(2, 3, 0);
        }
    }

    public abstract class MaskableGraphic : Graphic, IClippable, IMaskable, IMaterialModifier { }

    /// <summary>
    /// Image does not override OnPopulateMesh here, so its mesh is the plain quad whatever its
    /// type, fill or sprite. Unity's Image builds sliced, tiled and filled meshes.
    /// </summary>
    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum OriginHorizontal { Left, Right }
        public enum OriginVertical { Bottom, Top }
        public enum Origin360 { Bottom, Right, Top, Left }
        float fill = 1f; Sprite overrideValue;
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get => overrideValue != null ? overrideValue : sprite; set => overrideValue = value; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        public int fillOrigin { get; set; }
        public bool fillClockwise { get; set; } = true;
        public bool preserveAspect { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        string value = "";
        public string text { get => value; set => this.value = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        // Approximate text metrics: 0.55 em per character, 1.15 em per line (no font rasteriser here).
        string Plain => supportRichText ? System.Text.RegularExpressions.Regex.Replace(value, "<[^>]+>", "") : value;
        public float preferredWidth { get { float w = 0; foreach (var line in Plain.Split('\n')) w = Mathf.Max(w, line.Length * fontSize * 0.55f); return w; } }
        public float preferredHeight
        {
            get
            {
                float width = rectTransform != null ? rectTransform.rect.width : 0f; int lines = 0;
                foreach (var line in Plain.Split('\n')) lines += horizontalOverflow == HorizontalWrapMode.Wrap && width > 1f ? Mathf.Max(1, Mathf.CeilToInt(line.Length * fontSize * 0.55f / width)) : 1;
                return lines * fontSize * 1.15f * lineSpacing;
            }
        }
    }

    /// <summary>
    /// This ColorBlock has no colorMultiplier or fadeDuration, which Unity's struct carries.
    /// </summary>
    public struct ColorBlock
    {
        public Color normalColor { get; set; } public Color highlightedColor { get; set; } public Color pressedColor { get; set; }
        public Color selectedColor { get; set; } public Color disabledColor { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f), selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f) };
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        /// <summary>
        /// In this stub, no transition is ever applied. Setting colors, transition or interactable
        /// leaves targetGraphic's color unchanged, whereas Unity tints it per state.
        /// </summary>
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public virtual bool IsInteractable() => interactable && CanvasGroup.Allows(transform, false);
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) onClick.Invoke(); }
    }

    public class Slider : Selectable, IDragHandler, IPointerDownHandler
    {
        public class SliderEvent : UnityEvent<float> { }
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        float min, max = 1f, current;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        /// <summary>
        /// fillRect and handleRect are only stored here. Unity moves and resizes them to match the
        /// value.
        /// </summary>
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public bool wholeNumbers { get; set; }
        public float minValue { get => min; set { min = value; Set(current, true); } }
        public float maxValue { get => max; set { max = value; Set(current, true); } }
        public float value { get => current; set => Set(value, true); }
        public float normalizedValue { get => Mathf.Approximately(min, max) ? 0f : Mathf.InverseLerp(min, max, current); set => this.value = Mathf.Lerp(min, max, value); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(min, max), Mathf.Max(min, max)); if (wholeNumbers) v = Mathf.Round(v);
            if (v == current) return; current = v; if (notify) onValueChanged.Invoke(v);
        }
        // Pointer on the slider's rect sets the value from its position along the rect (left to right / bottom to top).
        void FromPointer(PointerEventData e)
        {
            // The value always jumps to the pointer. Unity keeps the offset when the press lands
            // on the handle, so grabbing the handle does not move it.
            var rt = transform as RectTransform; if (!IsInteractable() || rt == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, e.position, e.pressEventCamera, out var p)) return;
            var r = rt.rect; bool vertical = direction == Direction.BottomToTop || direction == Direction.TopToBottom;
            float t = vertical ? Mathf.InverseLerp(r.yMin, r.yMax, p.y) : Mathf.InverseLerp(r.xMin, r.xMax, p.x);
            if (direction == Direction.RightToLeft || direction == Direction.TopToBottom) t = 1f - t;
            normalizedValue = t;
        }
        public virtual void OnPointerDown(PointerEventData eventData) => FromPointer(eventData);
        public virtual void OnDrag(PointerEventData eventData) => FromPointer(eventData);
    }

    // Only looked up by type (is a text field selected?); no member is used.
    public class InputField : Selectable { }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        /// <summary>
        /// StopMovement does nothing, and this ScrollRect never scrolls. Unity's version zeroes its
        /// velocity and moves content on drag and scroll.
        /// </summary>
        public void StopMovement() { }
    }

    /// <summary>
    /// Mask and RectMask2D hide nothing in this stub. They only limit what GraphicRaycaster can
    /// hit.
    /// </summary>
    public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public class RectMask2D : UIBehaviour { public Vector4 padding { get; set; } }

    public abstract class BaseMeshEffect : UIBehaviour { }
    /// <summary>
    /// Shadow and Outline leave the mesh untouched here. Unity's versions add offset copies of the
    /// vertices in effectColor.
    /// </summary>
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }
    public class Outline : Shadow { }

    // Unity requires a Canvas here (which itself requires a RectTransform); both are named so the transform turns into a RectTransform.
    [RequireComponent(typeof(RectTransform), typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public override Camera eventCamera { get { var c = GetComponent<Canvas>(); return c != null ? c.eventCamera : null; } }
        // Graphics under this raycaster's canvas whose rect holds the pointer, topmost first.
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>(); if (canvas == null || !canvas.isActiveAndEnabled) return;
            var hits = new List<(Graphic g, int[] key)>();
            foreach (var g in Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None))
            {
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null || Canvas.Of(g) != canvas) continue;   // a nested canvas needs its own raycaster, as in uGUI
                if (!CanvasGroup.Allows(g.transform, true) || !ClipsAllow(g, eventData.position, eventCamera)) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, eventData.position, eventCamera)) continue;
                hits.Add((g, Order(g.transform)));
            }
            hits.Sort((a, b) => Compare(b.key, a.key));
            for (int i = 0; i < hits.Count; i++) resultAppendList.Add(new RaycastResult { gameObject = hits[i].g.gameObject, module = this, screenPosition = eventData.position, sortingOrder = canvas.effectiveOrder, depth = hits.Count - i });   // depth: draw order, topmost highest
        }
        // Masks and RectMask2D above a graphic cut what can be hit to their own rect.
        static bool ClipsAllow(Graphic g, Vector2 p, Camera cam)
        {
            for (var t = g.transform.parent; t != null; t = t.parent)
                if ((t.GetComponent<Mask>() is Mask m && m.isActiveAndEnabled || t.GetComponent<RectMask2D>() is RectMask2D r && r.isActiveAndEnabled) && t is RectTransform rt && !RectTransformUtility.RectangleContainsScreenPoint(rt, p, cam)) return false;
            return true;
        }
        static int[] Order(Transform t) { var l = new List<int>(); for (; t != null; t = t.parent) l.Insert(0, t.GetSiblingIndex()); return l.ToArray(); }
        static int Compare(int[] a, int[] b) { for (int i = 0; i < a.Length && i < b.Length; i++) if (a[i] != b[i]) return a[i].CompareTo(b[i]); return a.Length.CompareTo(b.Length); }
    }

    [RequireComponent(typeof(RectTransform), typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
        // Sets the canvas scale factor from the screen size as uGUI's scaler does.
        internal void Apply(Canvas canvas)
        {
            if (!isActiveAndEnabled) return;
            // ConstantPhysicalSize falls into this branch and uses scaleFactor, like
            // ConstantPixelSize. Unity derives the physical-size factor from the screen DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) { canvas.scaleFactor = scaleFactor; return; }
            float w = Screen.width / referenceResolution.x, h = Screen.height / referenceResolution.y;
            canvas.scaleFactor = screenMatchMode == ScreenMatchMode.Expand ? Mathf.Min(w, h) : screenMatchMode == ScreenMatchMode.Shrink ? Mathf.Max(w, h)
                : Mathf.Pow(2f, Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight));
        }
    }

    public class VertexHelper : System.IDisposable
    {
        readonly List<UIVertex> verts = new List<UIVertex>(); readonly List<int> indices = new List<int>();
        public int currentVertCount => verts.Count;
        public void Clear() { verts.Clear(); indices.Clear(); }
        public void AddVert(UIVertex v) => verts.Add(v);
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { var v = UIVertex.simpleVert; v.position = position; v.color = color; v.uv0 = uv0; verts.Add(v); }
        public void AddTriangle(int idx0, int idx1, int idx2) { indices.Add(idx0); indices.Add(idx1); indices.Add(idx2); }
        public void Dispose() => Clear();
    }
}
