// Stand-in for the Unity engine's uGUI canvas types (Canvas, CanvasGroup, CanvasRenderer, RectTransformUtility, UIVertex, RenderMode): state holders, no drawing.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        float scale = 1f;
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get => scale; set => scale = value > 0f ? value : 1f; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas { get { var p = transform.parent; return p == null || p.GetComponentInParent<Canvas>() == null; } }
        public Canvas rootCanvas { get { Canvas root = this; for (var t = transform.parent; t != null; t = t.parent) { var c = t.GetComponent<Canvas>(); if (c != null) root = c; } return root; } }
        // The sorting order that decides what is on top: nested canvases use their own only when overrideSorting is set.
        internal int effectiveOrder { get { for (Canvas c = this; c != null; c = c.transform.parent != null ? c.transform.parent.GetComponentInParent<Canvas>() : null) if (c.overrideSorting || c.isRootCanvas) return c.sortingOrder; return 0; } }
        // A root screen-space canvas spans the screen: size = screen / scaleFactor, scale = scaleFactor, centred, so its world space is screen pixels.
        internal void SyncScreenRect()
        {
            // Only WorldSpace is skipped, so a ScreenSpaceCamera root canvas is laid out in screen
            // pixels at z = 0 in this stub. Unity instead places it in front of worldCamera at its
            // plane distance.
            if (!isRootCanvas || renderMode == RenderMode.WorldSpace) return;
            var scaler = GetComponent<UI.CanvasScaler>(); if (scaler != null) scaler.Apply(this);
            var rt = (RectTransform)transform;
            rt.anchorMin = rt.anchorMax = Vector2.zero; rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
            rt.localScale = new Vector3(scale, scale, 1f);
            rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
            rt.rotation = Quaternion.identity;
        }
        // Canvas update before rendering: root screen-space canvases follow the screen size and their scalers.
        internal static void UpdateAll() { foreach (var c in FindObjectsByType<Canvas>(FindObjectsSortMode.None)) if (c.isActiveAndEnabled) c.SyncScreenRect(); }
        internal static Canvas Of(Component c) => c == null ? null : c.GetComponentInParent<Canvas>();
        // Camera used to map the canvas to the screen (null for an overlay canvas).
        internal Camera eventCamera => renderMode == RenderMode.ScreenSpaceOverlay ? null : worldCamera != null ? worldCamera : renderMode == RenderMode.WorldSpace ? Camera.main : null;
    }

    public sealed class CanvasGroup : Behaviour
    {
        float a = 1f;
        public float alpha { get => a; set => a = Mathf.Clamp01(value); }
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        // Walks the groups above a transform as uGUI does (stopping at ignoreParentGroups).
        internal static bool Allows(Transform t, bool raycast)
        {
            for (; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.isActiveAndEnabled) continue;
                    if (raycast ? !g.blocksRaycasts : !g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
    }

    /// <summary>
    /// CanvasRenderer has no members in this stub. Unity's version carries the color, alpha,
    /// material and mesh of each drawn element.
    /// </summary>
    public sealed class CanvasRenderer : Component { }

    public struct UIVertex
    {
        public Vector3 position; public Vector3 normal; public Vector4 tangent; public Color32 color; public Vector4 uv0;
        public static UIVertex simpleVert = new UIVertex { position = Vector3.zero, normal = Vector3.back, tangent = new Vector4(1f, 0f, 0f, -1f), color = new Color32(255, 255, 255, 255) };
    }

    public static class RectTransformUtility
    {
        static void Sync(Component c) { var canvas = Canvas.Of(c); if (canvas != null) canvas.rootCanvas.SyncScreenRect(); }
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
        static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            // In this stub, each query first lays out the root canvas again for the current screen
            // size and scaler. Unity's RectTransformUtility does not do this.
            worldPoint = Vector2.zero; if (rect == null) return false; Sync(rect);
            var ray = cam == null ? new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward) : cam.ScreenPointToRay(screenPoint);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float d)) return false;
            worldPoint = ray.GetPoint(d); return true;
        }
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var w)) return false;
            localPoint = rect.InverseTransformPoint(w); return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => RectangleContainsScreenPoint(rect, screenPoint, cam, Vector4.zero);
        // offset = padding (left, bottom, right, top) added to the rect, as in Unity.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p)) return false;
            var r = rect.rect;
            return p.x >= r.xMin - offset.x && p.x <= r.xMax + offset.z && p.y >= r.yMin - offset.y && p.y <= r.yMax + offset.w;
        }
    }
}
