// Stand-in for the Unity engine: Transform and RectTransform (hierarchy, cached local-to-world matrices, UI rect layout fields).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        bool m_Dirty = true; Matrix4x4 m_L2W, m_W2L; bool m_W2LValid; Quaternion m_Rot;
        public bool hasChanged { get; set; } = true;
        internal void SetDirty() { hasChanged = true; if (m_Dirty) return; m_Dirty = true; foreach (var c in m_Children) c.SetDirty(); }
        internal virtual Vector3 LocalPos() => m_LocalPosition;
        internal virtual void SetLocalPos(Vector3 v) => m_LocalPosition = v;
        void Update()
        {
            if (!m_Dirty) return;
            var local = Matrix4x4.TRS(LocalPos(), m_LocalRotation, m_LocalScale);
            if (m_Parent is null) { m_L2W = local; m_Rot = m_LocalRotation; }
            else { m_Parent.Update(); m_L2W = m_Parent.m_L2W * local; m_Rot = m_Parent.m_Rot * m_LocalRotation; }
            m_W2LValid = false; m_Dirty = false;
        }
        public Matrix4x4 localToWorldMatrix { get { Update(); return m_L2W; } }
        public Matrix4x4 worldToLocalMatrix { get { Update(); if (!m_W2LValid) { m_W2L = m_L2W.inverse; m_W2LValid = true; } return m_W2L; } }
        public Vector3 localPosition { get => LocalPos(); set { SetLocalPos(value); SetDirty(); } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value.normalized; SetDirty(); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; SetDirty(); } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 position { get { Update(); return new Vector3(m_L2W.m03, m_L2W.m13, m_L2W.m23); } set { localPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value); } }
        public Quaternion rotation { get { Update(); return m_Rot; } set { localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value; } }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies local scales component by component and ignores the rotations between levels,
        /// so under rotated, non-uniformly scaled parents the result can differ from Unity, which
        /// derives it from the world matrix.
        /// </summary>
        public Vector3 lossyScale { get { var s = m_LocalScale; for (var p = m_Parent; p is not null; p = p.m_Parent) s = Vector3.Scale(s, p.m_LocalScale); return s; } }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { m_LocalRotation = r.normalized; localPosition = p; }
        public void GetPositionAndRotation(out Vector3 p, out Quaternion r) { p = position; r = rotation; }
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => TransformDirection(new Vector3(x, y, z));
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public void Translate(Vector3 t) => Translate(t, Space.Self);
        public void Translate(Vector3 t, Space space) { if (space == Space.World) position += t; else position += TransformDirection(t); }
        public void Translate(float x, float y, float z, Space space = Space.Self) => Translate(new Vector3(x, y, z), space);
        public void Translate(Vector3 t, Transform relativeTo) { position += relativeTo ? relativeTo.TransformDirection(t) : t; }
        public void Rotate(Vector3 euler, Space space = Space.Self) { var q = Quaternion.Euler(euler); if (space == Space.Self) localRotation = m_LocalRotation * q; else rotation = q * rotation; }
        public void Rotate(float x, float y, float z, Space space = Space.Self) => Rotate(new Vector3(x, y, z), space);
        public void Rotate(Vector3 axis, float angle, Space space = Space.Self) { if (space == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis); else rotation = Quaternion.AngleAxis(angle, axis) * rotation; }
        public void RotateAround(Vector3 point, Vector3 axis, float angle) { var q = Quaternion.AngleAxis(angle, axis); position = point + q * (position - point); rotation = q * rotation; }
        public void LookAt(Transform target) { if (target) LookAt(target.position, Vector3.up); }
        public void LookAt(Transform target, Vector3 worldUp) { if (target) LookAt(target.position, worldUp); }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp) { var d = worldPosition - position; if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp); }

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, m_Parent)) return;
            for (var t = p; t is not null; t = t.m_Parent) if (ReferenceEquals(t, this)) { Debug.LogError("Cannot set a transform's parent to itself or one of its children."); return; }
            Vector3 wp = default, ws = default; Quaternion wr = default; if (worldPositionStays) { wp = position; wr = rotation; ws = lossyScale; }
            bool wasActive = m_GO.activeInHierarchy; var oldRootScene = root.m_GO.m_SceneHandle;
            if (m_Parent is null) SceneManager.RemoveRoot(m_GO); else m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if (p is null) SceneManager.AddRoot(m_GO, oldRootScene); else p.m_Children.Add(this);
            m_Dirty = false; SetDirty();
            if (worldPositionStays)
            {
                if (p is null) { m_LocalRotation = wr; m_LocalScale = ws; SetLocalPos(wp); }
                else { m_LocalRotation = (Quaternion.Inverse(p.rotation) * wr).normalized; var ps = p.lossyScale; m_LocalScale = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0); m_Dirty = false; SetDirty(); SetLocalPos(p.InverseTransformPoint(wp)); }
                m_Dirty = false; SetDirty();
            }
            bool nowActive = m_GO.activeInHierarchy; if (wasActive != nowActive) Engine.PropagateActive(m_GO, nowActive);
        }
        public Transform root { get { var t = this; while (t.m_Parent is not null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        /// <summary>
        /// An out-of-range index throws the List's ArgumentOutOfRangeException here; Unity throws
        /// UnityException ("Transform child out of bounds").
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];
        public void DetachChildren() { foreach (var c in m_Children.ToArray()) c.SetParent(null); }
        public bool IsChildOf(Transform p) { for (var t = this; t is not null; t = t.m_Parent) if (ReferenceEquals(t, p)) return true; return false; }
        List<Transform> Siblings => m_Parent is null ? null : m_Parent.m_Children;
        public int GetSiblingIndex() => m_Parent is null ? SceneManager.RootIndex(m_GO) : m_Parent.m_Children.IndexOf(this);
        public void SetSiblingIndex(int index) { var s = Siblings; if (s == null) { SceneManager.SetRootIndex(m_GO, index); return; } s.Remove(this); s.Insert(Math.Clamp(index, 0, s.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public Transform Find(string n)
        {
            if (n == null) return null; var t = this;
            foreach (var part in n.Split('/')) { if (part.Length == 0) continue; Transform next = null; foreach (var c in t.m_Children) if (c.m_GO.name == part) { next = c; break; } if (next is null) return null; t = next; }
            return t;
        }
        public Transform FindChild(string n) => Find(n);
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f), m_AnchorMax = new Vector2(0.5f, 0.5f), m_Pivot = new Vector2(0.5f, 0.5f), m_SizeDelta = new Vector2(100, 100), m_AnchoredPosition; float m_Z;
        internal Rect ParentRect() { if (m_Parent is RectTransform pr) return pr.rect; return default; }
        Vector2 AnchorRef() { var p = ParentRect(); var a = m_AnchorMin + Vector2.Scale(m_AnchorMax - m_AnchorMin, m_Pivot); return p.min + Vector2.Scale(p.size, a); }
        internal override Vector3 LocalPos() { var r = AnchorRef() + m_AnchoredPosition; return new Vector3(r.x, r.y, m_Z); }
        internal override void SetLocalPos(Vector3 v) { m_AnchoredPosition = (Vector2)v - AnchorRef(); m_Z = v.z; }
        void Changed() => SetDirty();
        public Vector2 anchorMin { get => m_AnchorMin; set { m_AnchorMin = value; Changed(); } }
        public Vector2 anchorMax { get => m_AnchorMax; set { m_AnchorMax = value; Changed(); } }
        public Vector2 pivot { get => m_Pivot; set { m_Pivot = value; Changed(); } }
        public Vector2 sizeDelta { get => m_SizeDelta; set { m_SizeDelta = value; Changed(); } }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set { m_AnchoredPosition = value; Changed(); } }
        public Vector3 anchoredPosition3D { get => new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_Z); set { m_AnchoredPosition = value; m_Z = value.z; Changed(); } }
        public Vector2 offsetMin { get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); set { var d = value - offsetMin; m_SizeDelta -= d; m_AnchoredPosition += Vector2.Scale(d, Vector2.one - m_Pivot); Changed(); } }
        public Vector2 offsetMax { get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); set { var d = value - offsetMax; m_SizeDelta += d; m_AnchoredPosition += Vector2.Scale(d, m_Pivot); Changed(); } }
        public Rect rect
        {
            get
            {
                Vector2 size;
                if (m_Parent is RectTransform pr) size = Vector2.Scale(pr.rect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
                else size = m_SizeDelta;
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }
        public void GetLocalCorners(Vector3[] c) { var r = rect; c[0] = new Vector3(r.xMin, r.yMin); c[1] = new Vector3(r.xMin, r.yMax); c[2] = new Vector3(r.xMax, r.yMax); c[3] = new Vector3(r.xMax, r.yMin); }
        public void GetWorldCorners(Vector3[] c) { GetLocalCorners(c); var m = localToWorldMatrix; for (int i = 0; i < 4; i++) c[i] = m.MultiplyPoint3x4(c[i]); }
        public void SetSizeWithCurrentAnchors(Axis axis, float size) { int i = (int)axis; var p = ParentRect().size; var sd = m_SizeDelta; sd[i] = size - p[i] * (m_AnchorMax[i] - m_AnchorMin[i]); sizeDelta = sd; }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0; bool end = edge == Edge.Top || edge == Edge.Right; float a = end ? 1 : 0;
            var mn = m_AnchorMin; var mx = m_AnchorMax; mn[axis] = a; mx[axis] = a; m_AnchorMin = mn; m_AnchorMax = mx;
            var sd = m_SizeDelta; sd[axis] = size; m_SizeDelta = sd; var ap = m_AnchoredPosition; ap[axis] = end ? -inset - size * (1 - m_Pivot[axis]) : inset + size * m_Pivot[axis]; m_AnchoredPosition = ap; Changed();
        }
        /// <summary>
        /// Empty body here, whereas Unity forces its cached rect data to be recalculated.
        /// </summary>
        public void ForceUpdateRectTransforms() { }
    }
}
