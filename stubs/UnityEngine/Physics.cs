// Stand-in for the Unity engine: 3D physics queries answered from collider shapes (box/sphere/capsule exact, mesh by its triangles, terrain by its height surface), layers, triggers, Rigidbody and CharacterController movement.
using System;
using System.Collections.Generic;
using System.Linq;
namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, CollidedSides = 1, Above = 2, CollidedAbove = 2, Below = 4, CollidedBelow = 4 }

    [Serializable] public struct LayerMask
    {
        [SerializeField] int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        /// <summary>
        /// Only the built-in layer names are known, so LayerToName, NameToLayer and GetMask ignore
        /// layers named in the project settings: for example, NameToLayer gives -1 for such a name,
        /// and GetMask leaves it out of the mask.
        /// </summary>
        static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static string LayerToName(int layer) => layer >= 0 && layer < s_Names.Length ? s_Names[layer] : "";
        public static int NameToLayer(string name) { if (string.IsNullOrEmpty(name)) return -1; return Array.IndexOf(s_Names, name); }
        public static int GetMask(params string[] names) { int m = 0; foreach (var n in names) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider; internal Vector3 m_Point, m_Normal; internal float m_Distance;
        public Collider collider => m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Transform transform => m_Collider ? m_Collider.transform : null;
        public Rigidbody rigidbody => m_Collider ? m_Collider.attachedRigidbody : null;
        /// <summary>
        /// Always null in this stub, unlike Unity, which reports the articulation body that was
        /// hit.
        /// </summary>
        public ArticulationBody articulationBody => null;
        /// <summary>
        /// These are fixed values here; Unity fills in the barycentric coordinate, the triangle
        /// index and the texture coordinate for hits on mesh colliders.
        /// </summary>
        public Vector3 barycentricCoordinate => Vector3.zero; public int triangleIndex => -1; public Vector2 textureCoord => Vector2.zero;
        public int colliderInstanceID => m_Collider ? m_Collider.GetInstanceID() : 0;
    }
    public class ArticulationBody : Behaviour { }
    public class PhysicsMaterial : Object { public float dynamicFriction { get; set; } = 0.6f; public float staticFriction { get; set; } = 0.6f; public float bounciness { get; set; } }

    public class Collider : Component
    {
        internal static readonly List<Collider> s_All = new List<Collider>();
        public Collider() { s_All.Add(this); }
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public PhysicsMaterial sharedMaterial { get; set; }
        public PhysicsMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public bool providesContacts { get; set; }
        public LayerMask includeLayers { get; set; } public LayerMask excludeLayers { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        // shape: oriented box (local center/half size) or capsule/sphere (world segment + radius)
        internal virtual bool IsBox => false;
        internal virtual void Box(out Vector3 localCenter, out Vector3 localHalf) { localCenter = Vector3.zero; localHalf = Vector3.zero; }
        internal virtual void Capsule(out Vector3 a, out Vector3 b, out float r) { a = b = transform.position; r = 0; }
        public Bounds bounds
        {
            get
            {
                if (IsBox) { Box(out var c, out var h); var m = transform.localToWorldMatrix; var wc = m.MultiplyPoint3x4(c); var e = new Vector3(Math.Abs(m.m00) * h.x + Math.Abs(m.m01) * h.y + Math.Abs(m.m02) * h.z, Math.Abs(m.m10) * h.x + Math.Abs(m.m11) * h.y + Math.Abs(m.m12) * h.z, Math.Abs(m.m20) * h.x + Math.Abs(m.m21) * h.y + Math.Abs(m.m22) * h.z); return new Bounds(wc, e * 2); }
                Capsule(out var a, out var b, out float r); var bb = new Bounds(a, Vector3.one * 2 * r); bb.Encapsulate(new Bounds(b, Vector3.one * 2 * r)); return bb;
            }
        }
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (this is TerrainCollider tc && tc.terrainData != null) return Inside(p) ? p : tc.Surface(p);
            if (IsBox) { Box(out var c, out var h); var t = transform; var lp = t.InverseTransformPoint(p) - c; var cl = new Vector3(Mathf.Clamp(lp.x, -h.x, h.x), Mathf.Clamp(lp.y, -h.y, h.y), Mathf.Clamp(lp.z, -h.z, h.z)); return t.TransformPoint(cl + c); }
            Capsule(out var a, out var b, out float r); var s = Physics.ClosestOnSegment(a, b, p); var d = p - s; return d.magnitude <= r ? p : s + d.normalized * r;
        }
        public Vector3 ClosestPointOnBounds(Vector3 p) => bounds.ClosestPoint(p);
        internal float Distance(Vector3 p) => (ClosestPoint(p) - p).magnitude;
        internal bool Inside(Vector3 p) { if (this is TerrainCollider tc && tc.terrainData != null) { var q = tc.Surface(p); return q.x == p.x && q.z == p.z && p.y <= q.y; } if (IsBox) { Box(out var c, out var h); var lp = transform.InverseTransformPoint(p) - c; return Math.Abs(lp.x) <= h.x && Math.Abs(lp.y) <= h.y && Math.Abs(lp.z) <= h.z; } Capsule(out var a, out var b, out float r); return (Physics.ClosestOnSegment(a, b, p) - p).sqrMagnitude <= r * r; }
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) { bool ok = Physics.CastShape(this, ray.origin, ray.direction, 0, maxDistance, out hit); return ok; }
        internal bool Live => !m_Destroyed && enabled && m_GO != null && m_GO.activeInHierarchy;
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } public Vector3 size { get; set; } = Vector3.one;
        internal override bool IsBox => true;
        internal override void Box(out Vector3 c, out Vector3 h) { c = center; h = new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f; }
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } public float radius { get; set; } = 0.5f;
        internal override void Capsule(out Vector3 a, out Vector3 b, out float r) { var t = transform; a = b = t.TransformPoint(center); var s = t.lossyScale; r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); }
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public int direction { get; set; } = 1;
        internal override void Capsule(out Vector3 a, out Vector3 b, out float r) => Physics.CapsuleOf(transform, center, radius, height, direction, out a, out b, out r);
    }
    public class MeshCollider : Collider
    {
        Mesh m_Mesh; TriangleGrid m_Grid; int m_GridFrame = -1;
        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_Grid = null; m_GridFrame = -1; } }
        // triangle grid of the mesh (rebuilt when the mesh changed; checked at most once per frame)
        internal TriangleGrid Grid()
        {
            // A convex mesh, like any mesh without triangles, is treated as its local bounding box
            // through Box; Unity collides with the mesh's convex hull.
            if (m_Mesh == null || convex) return null;
            if (m_GridFrame == Time.frameCount && m_Grid != null) return m_Grid.Empty ? null : m_Grid;
            m_GridFrame = Time.frameCount; var v = m_Mesh.vertices; var t = m_Mesh.triangles;
            if (m_Grid == null || !m_Grid.Same(v, t)) m_Grid = new TriangleGrid(v, t);
            return m_Grid.Empty ? null : m_Grid;
        }
        public bool convex { get; set; }
        internal override bool IsBox => true;
        internal override void Box(out Vector3 c, out Vector3 h) { var b = m_Mesh != null ? m_Mesh.bounds : default; c = b.center; h = b.extents; }
    }
    public class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }
        internal override bool IsBox => true;
        internal override void Box(out Vector3 c, out Vector3 h) { var s = terrainData != null ? terrainData.size : Vector3.zero; h = s * 0.5f; c = h; }
        float Cell => Math.Min(terrainData.size.x, terrainData.size.z) / (terrainData.heightmapResolution - 1);
        // the height surface in world space (a terrain is neither rotated nor scaled) at p's x/z, clamped to the terrain's area
        internal Vector3 Surface(Vector3 p)
        {
            var o = transform.position; var s = terrainData.size; float x = Mathf.Clamp(p.x, o.x, o.x + s.x), z = Mathf.Clamp(p.z, o.z, o.z + s.z);
            return new Vector3(x, o.y + terrainData.GetInterpolatedHeight((x - o.x) / s.x, (z - o.z) / s.z), z);
        }
        // where a ray (d normalised) coming from above first meets the surface; none when it starts below it
        internal bool Cast(Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
        {
            t = 0; normal = Vector3.up; if (terrainData == null) return false; var org = transform.position; var s = terrainData.size; float t0 = 0, t1 = max;
            foreach (int i in new[] { 0, 2 })
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < org[i] || o[i] > org[i] + s[i]) return false; continue; }
                float a = (org[i] - o[i]) / d[i], b = (org[i] + s[i] - o[i]) / d[i]; if (a > b) (a, b) = (b, a); t0 = Math.Max(t0, a); t1 = Math.Min(t1, b); if (t0 > t1) return false;
            }
            float Above(float at) { var p = o + d * at; return p.y - Surface(p).y; }
            float lo = t0, hi = t0, horiz = new Vector2(d.x, d.z).magnitude; if (Above(t0) < 0) return false;
            if (horiz < 1e-6f) { if (d.y >= 0) return false; hi = t0 + Above(t0) / -d.y; if (hi > t1) return false; lo = hi; }
            else for (float step = Cell * 0.5f / horiz; ; lo = hi) { if (lo >= t1) return false; hi = Math.Min(lo + step, t1); if (Above(hi) <= 0) break; }
            for (int i = 0; i < 24 && hi - lo > 1e-5f; i++) { float mid = (lo + hi) * 0.5f; if (Above(mid) > 0) lo = mid; else hi = mid; }
            t = hi; var at = o + d * t; float e = Cell * 0.5f;
            normal = new Vector3(Surface(at - Vector3.right * e).y - Surface(at + Vector3.right * e).y, 2 * e, Surface(at - Vector3.forward * e).y - Surface(at + Vector3.forward * e).y).normalized; return true;
        }
    }

    internal sealed class TriangleGrid
    {
        readonly Vector3[] v; readonly int[] t; readonly List<int>[] cells; readonly int n; readonly Vector3 mn, mx; readonly float cx, cz; readonly int hash;
        public bool Empty => t.Length < 3;
        static int Hash(Vector3[] v, int[] t) { var h = new HashCode(); h.Add(v.Length); h.Add(t.Length); for (int i = 0; i < v.Length; i += Math.Max(1, v.Length / 64)) h.Add(v[i]); return h.ToHashCode(); }
        public bool Same(Vector3[] nv, int[] nt) => nv.Length == v.Length && nt.Length == t.Length && Hash(nv, nt) == hash;
        public TriangleGrid(Vector3[] verts, int[] tris)
        {
            v = verts; t = tris; hash = Hash(verts, tris); int tc = tris.Length / 3; n = Math.Clamp((int)Math.Sqrt(tc / 4.0), 1, 128); cells = new List<int>[n * n];
            if (verts.Length == 0) return; mn = verts[0]; mx = verts[0]; foreach (var p in verts) { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
            cx = Math.Max((mx.x - mn.x) / n, 1e-4f); cz = Math.Max((mx.z - mn.z) / n, 1e-4f);
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                int x0 = Cx(Math.Min(a.x, Math.Min(b.x, c.x))), x1 = Cx(Math.Max(a.x, Math.Max(b.x, c.x))), z0 = Cz(Math.Min(a.z, Math.Min(b.z, c.z))), z1 = Cz(Math.Max(a.z, Math.Max(b.z, c.z)));
                for (int x = x0; x <= x1; x++) for (int z = z0; z <= z1; z++) (cells[x * n + z] ??= new List<int>()).Add(i);
            }
        }
        int Cx(float x) => Math.Clamp((int)((x - mn.x) / cx), 0, n - 1); int Cz(float z) => Math.Clamp((int)((z - mn.z) / cz), 0, n - 1);
        // ray in the mesh's local space (direction not normalised: t stays the world distance); two-sided
        public bool Raycast(Vector3 o, Vector3 d, float max, out float best, out Vector3 normal)
        {
            best = float.PositiveInfinity; normal = Vector3.up; float t0 = 0, t1 = max; var lo = mn - Vector3.one * 1e-3f; var hi = mx + Vector3.one * 1e-3f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i]; if (a > b) (a, b) = (b, a); t0 = Math.Max(t0, a); t1 = Math.Min(t1, b); if (t0 > t1) return false;
            }
            var seen = new HashSet<int>(); float horiz = new Vector2(d.x, d.z).magnitude; float step = horiz < 1e-9f ? float.PositiveInfinity : Math.Min(cx, cz) * 0.5f / horiz;
            for (float tt = t0; ; tt += step)
            {
                float ts = Math.Min(tt, t1); var p = o + d * ts; var cell = cells[Cx(p.x) * n + Cz(p.z)];
                if (cell != null) foreach (int i in cell) if (seen.Add(i) && Tri(o, d, v[t[i]], v[t[i + 1]], v[t[i + 2]], out float th) && th >= 0 && th <= max && th < best) { best = th; normal = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]); }
                if (best <= ts || ts >= t1 || float.IsInfinity(step)) break;
            }
            return !float.IsInfinity(best);
        }
        static bool Tri(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0; var e1 = b - a; var e2 = c - a; var p = Vector3.Cross(d, e2); float det = Vector3.Dot(e1, p); if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det; var s = o - a; float u = Vector3.Dot(s, p) * inv; if (u < -1e-6f || u > 1 + 1e-6f) return false;
            var q = Vector3.Cross(s, e1); float w = Vector3.Dot(d, q) * inv; if (w < -1e-6f || u + w > 1 + 1e-6f) return false;
            t = Vector3.Dot(e2, q) * inv; return t >= 0;
        }
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> s_All = new List<Rigidbody>();
        public Rigidbody() { s_All.Add(this); }
        public Vector3 linearVelocity { get; set; } public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; } public bool useGravity { get; set; } = true; public bool detectCollisions { get; set; } = true;
        public float mass { get; set; } = 1f; public float linearDamping { get; set; } public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDamping { get; set; } = 0.05f; public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public RigidbodyConstraints constraints { get; set; } public RigidbodyInterpolation interpolation { get; set; } public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f; public Vector3 centerOfMass { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        bool m_Sleeping;
        /// <summary>
        /// The transform is set at once; Unity moves the body during the next physics step and
        /// takes interpolation into account.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        /// <summary>
        /// Velocity changes immediately, using the fixed time step for Force; Unity gathers forces
        /// and applies them in the next physics step, so the velocity read back right after this
        /// call differs.
        /// </summary>
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return; float m = Math.Max(mass, 1e-6f), dt = Time.fixedDeltaTime; m_Sleeping = false;
            linearVelocity += mode switch { ForceMode.Force => f * dt / m, ForceMode.Acceleration => f * dt, ForceMode.Impulse => f / m, _ => f };
        }
        public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 f, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(f), mode);
        /// <summary>
        /// Only Force is scaled, by the time step and the mass; the other modes add the torque
        /// straight to the angular velocity. Unity uses the inertia tensor and scales Acceleration
        /// by the time step.
        /// </summary>
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += mode == ForceMode.Force ? t * Time.fixedDeltaTime / Math.Max(mass, 1e-6f) : t; }
        /// <summary>
        /// The upwards modifier tilts the push direction here; Unity instead shifts the explosion
        /// point down by that amount and applies the force at the body's closest point, which also
        /// makes it spin.
        /// </summary>
        public void AddExplosionForce(float force, Vector3 pos, float radius, float up = 0, ForceMode mode = ForceMode.Force) { var d = position - pos; float k = radius > 0 ? 1 - Mathf.Clamp01(d.magnitude / radius) : 1; AddForce((d.normalized + Vector3.up * up).normalized * force * k, mode); }
        public void Sleep() { m_Sleeping = true; linearVelocity = Vector3.zero; angularVelocity = Vector3.zero; } public void WakeUp() => m_Sleeping = false; public bool IsSleeping() => m_Sleeping;
        internal void Step(float dt)
        {
            if (isKinematic || m_Sleeping || m_Destroyed || !gameObject.activeInHierarchy) return;
            var v = linearVelocity; if (useGravity) v += Physics.gravity * dt; v *= 1f / (1f + dt * linearDamping);
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0; if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0; if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            var move = v * dt; var p = transform.position; float dist = move.magnitude;
            if (dist > 1e-7f && detectCollisions && Physics.SweepBody(this, p, move / dist, dist, out var hit)) { transform.position = p + move / dist * Math.Max(0, hit.distance - 0.001f); v = Vector3.ProjectOnPlane(v, hit.normal); }
            else transform.position = p + move;
            linearVelocity = v;
            // Rotation is frozen only when all three rotation flags are set, and angular damping
            // and maxAngularVelocity are not read; Unity freezes each axis on its own and applies
            // both settings.
            if (angularVelocity.sqrMagnitude > 1e-10f && (constraints & RigidbodyConstraints.FreezeRotation) != RigidbodyConstraints.FreezeRotation) transform.rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * transform.rotation;
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f;
        public float slopeLimit { get; set; } = 45f; public float stepOffset { get; set; } = 0.3f; public float skinWidth { get; set; } = 0.08f; public float minMoveDistance { get; set; } = 0.001f;
        public bool detectCollisions { get; set; } = true; public bool enableOverlapRecovery { get; set; } = true;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }
        internal override void Capsule(out Vector3 a, out Vector3 b, out float r) => Physics.CapsuleOf(transform, center, radius, height, 1, out a, out b, out r);
        public bool SimpleMove(Vector3 speed) { m_FallSpeed = isGrounded ? 0 : m_FallSpeed + Physics.gravity.y * Time.deltaTime; Move(new Vector3(speed.x, m_FallSpeed, speed.z) * Time.deltaTime); return isGrounded; }
        float m_FallSpeed;
        /// <summary>
        /// slopeLimit, minMoveDistance and enableOverlapRecovery are never read, and the side
        /// push-out works on closest points rather than a capsule sweep, unlike Unity's controller,
        /// which does take these settings into account.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            var t = transform; var start = t.position; var flags = CollisionFlags.None; var pos = start + new Vector3(motion.x, 0, motion.z);
            float s = Math.Max(Math.Abs(t.lossyScale.x), Math.Abs(t.lossyScale.z)); float r = radius * s, hh = Math.Max(height * Math.Abs(t.lossyScale.y) * 0.5f, r);
            Vector3 C(Vector3 p) => p + Vector3.Scale(center, t.lossyScale);
            // horizontal: push out of solid colliders the capsule would enter (ignoring what is under the feet)
            foreach (var col in Physics.Solid(this))
            {
                if (col is TerrainCollider || col is MeshCollider mesh && mesh.Grid() != null) continue; // terrains and triangle meshes act as ground only
                var c = C(pos); var a = c + Vector3.up * (hh - r); var b = c - Vector3.up * (hh - r - Math.Max(stepOffset, 0.05f));
                if (b.y > a.y) b = a;
                var sp = Physics.SegmentClosest(col, a, b, out var onShape); var d = sp - onShape; float gap = d.magnitude; d.y = 0; float m = d.magnitude;
                if (col.Inside(sp) || gap < r) { var n = m > 1e-5f ? d / m : -new Vector3(motion.x, 0, motion.z).normalized; if (n.sqrMagnitude < 1e-6f) continue; pos += n * (r - (col.Inside(sp) ? -m : m)); flags |= CollisionFlags.Sides; }
            }
            // vertical with ground: highest solid surface under the feet, or y = 0
            pos.y += motion.y; float footOffset = center.y * Math.Abs(t.lossyScale.y) - hh; float foot = pos.y + footOffset;
            // When nothing solid lies below, the ground is taken as y = 0 unless the probe already
            // starts below 0; Unity has no implicit floor, so a controller there would keep
            // falling.
            float ground = 0f; float probeTop = Math.Max(start.y, pos.y) + footOffset + Math.Max(stepOffset, 0.05f) + 0.01f;
            if (Physics.GroundBelow(this, new Vector3(pos.x, probeTop, pos.z), r * 0.5f, out float gy)) ground = gy;
            else if (probeTop < 0) ground = float.NegativeInfinity;
            isGrounded = false;
            if (foot <= ground + skinWidth && motion.y <= 0.0001f) { pos.y = ground - footOffset; isGrounded = true; flags |= CollisionFlags.Below; }
            else if (foot < ground) { pos.y = ground - footOffset; isGrounded = true; flags |= CollisionFlags.Below; }
            t.position = pos; float dt = Time.deltaTime; velocity = dt > 0 ? (pos - start) / dt : Vector3.zero; collisionFlags = flags; return flags;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = -5, AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0, -9.81f, 0);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Stored but never read: triangle meshes are always hit from both sides here, while Unity
        /// skips back faces unless this is true.
        /// </summary>
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static float defaultContactOffset { get; set; } = 0.01f;
        static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();
        static readonly HashSet<(int, int)> s_IgnoredLayers = new HashSet<(int, int)>();
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (!a || !b) return; var k = Key(a.GetInstanceID(), b.GetInstanceID()); if (ignore) s_Ignored.Add(k); else s_Ignored.Remove(k); }
        public static bool GetIgnoreCollision(Collider a, Collider b) => a && b && s_Ignored.Contains(Key(a.GetInstanceID(), b.GetInstanceID()));
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { if (ignore) s_IgnoredLayers.Add(Key(a, b)); else s_IgnoredLayers.Remove(Key(a, b)); }
        public static bool GetIgnoreLayerCollision(int a, int b) => s_IgnoredLayers.Contains(Key(a, b));
        static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);
        /// <summary>
        /// Empty because collider shapes are read from the transforms at query time, so the queries
        /// already see the current transforms.
        /// </summary>
        public static void SyncTransforms() { }
        /// <summary>
        /// Only rigidbody motion is stepped. Bodies slide along what they hit, but they do not push
        /// each other, and no collision or trigger messages are sent, unlike Unity's simulation.
        /// </summary>
        public static void Simulate(float step) { if (Rigidbody.s_All.Count == 0) return; Rigidbody.s_All.RemoveAll(r => r.m_Destroyed); foreach (var r in Rigidbody.s_All.ToArray()) r.Step(step); }

        // ---- shape helpers ----
        internal static void CapsuleOf(Transform t, Vector3 center, float radius, float height, int dir, out Vector3 a, out Vector3 b, out float r)
        {
            var s = t.lossyScale; var axis = dir == 0 ? Vector3.right : dir == 2 ? Vector3.forward : Vector3.up;
            float axScale = Math.Abs(s[Math.Clamp(dir, 0, 2)]), radScale = dir == 0 ? Math.Max(Math.Abs(s.y), Math.Abs(s.z)) : dir == 2 ? Math.Max(Math.Abs(s.x), Math.Abs(s.y)) : Math.Max(Math.Abs(s.x), Math.Abs(s.z));
            r = radius * radScale; float half = Math.Max(0, height * axScale * 0.5f - r);
            var c = t.TransformPoint(center); var w = t.rotation * axis; a = c + w * half; b = c - w * half;
        }
        internal static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p) { var ab = b - a; float l = ab.sqrMagnitude; if (l < 1e-12f) return a; return a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l); }
        internal static Vector3 SegmentClosest(Collider c, Vector3 a, Vector3 b, out Vector3 onShape)
        {
            Vector3 best = a; onShape = c.ClosestPoint(a); float bd = (onShape - a).sqrMagnitude;
            for (int i = 1; i <= 8; i++) { var p = Vector3.Lerp(a, b, i / 8f); var q = c.ClosestPoint(p); float d = (q - p).sqrMagnitude; if (d < bd) { bd = d; best = p; onShape = q; } }
            return best;
        }
        static bool Accept(Collider c, int mask, QueryTriggerInteraction q)
        {
            if (!c.Live || (mask & (1 << c.gameObject.layer)) == 0) return false;
            if (c.isTrigger && (q == QueryTriggerInteraction.Ignore || (q == QueryTriggerInteraction.UseGlobal && !queriesHitTriggers))) return false;
            return true;
        }
        static int s_Compacted = -1;
        internal static List<Collider> Candidates(int mask, QueryTriggerInteraction q)
        {
            var all = Collider.s_All; if (s_Compacted != Time.frameCount) { all.RemoveAll(c => c.m_Destroyed); s_Compacted = Time.frameCount; }
            var l = new List<Collider>(); for (int i = 0; i < all.Count; i++) if (Accept(all[i], mask, q)) l.Add(all[i]); return l;
        }
        internal static IEnumerable<Collider> Solid(Collider self)
        {
            var root = self.transform;
            foreach (var c in Candidates(AllLayers, QueryTriggerInteraction.Ignore))
                if (!ReferenceEquals(c, self) && !c.transform.IsChildOf(root) && !GetIgnoreCollision(self, c) && !GetIgnoreLayerCollision(self.gameObject.layer, c.gameObject.layer) && !(c is CharacterController cc && !cc.detectCollisions)) yield return c;
        }
        internal static bool GroundBelow(Collider self, Vector3 from, float radius, out float y)
        {
            y = float.NegativeInfinity; bool any = false;
            foreach (var c in Solid(self)) if (CastShape(c, from, Vector3.down, radius, 10000f, out var h)) { float gy = h.point.y; if (!any || gy > y) { y = gy; any = true; } }
            return any;
        }
        internal static bool SweepBody(Rigidbody body, Vector3 from, Vector3 dir, float dist, out RaycastHit best)
        {
            best = default; bool any = false; var own = body.GetComponentsInChildren<Collider>(); float r = 0; foreach (var oc in own) { var e = oc.bounds.extents; r = Math.Max(r, Math.Min(e.x, Math.Min(e.y, e.z))); }
            foreach (var c in Candidates(AllLayers, QueryTriggerInteraction.Ignore)) { if (Array.IndexOf(own, c) >= 0) continue; if (CastShape(c, from, dir, r, dist, out var h) && (!any || h.distance < best.distance)) { best = h; any = true; } }
            return any;
        }

        // sweep of a sphere (radius r, 0 = ray) against a collider; no hit when starting inside
        internal static bool CastShape(Collider c, Vector3 o, Vector3 d, float r, float max, out RaycastHit hit)
        {
            hit = default; d = d.normalized; if (d.sqrMagnitude < 1e-12f) return false; float t; Vector3 n;
            if (c is TerrainCollider terrain)
            {
                if (!terrain.Cast(o, d, max + r, out t, out n)) return false;
                hit.m_Point = o + d * t; hit.m_Collider = c; hit.m_Normal = n; hit.m_Distance = Math.Max(0, t - r); return hit.m_Distance <= max;
            }
            if (c is MeshCollider mc && mc.Grid() is TriangleGrid g)
            {
                var tr = c.transform; var w2l = tr.worldToLocalMatrix;
                if (!g.Raycast(w2l.MultiplyPoint3x4(o), w2l.MultiplyVector(d), max + r, out t, out var ln)) return false;
                n = tr.localToWorldMatrix.MultiplyVector(ln).normalized; if (Vector3.Dot(n, d) > 0) n = -n;
                hit.m_Point = o + d * t; hit.m_Collider = c; hit.m_Normal = n; hit.m_Distance = Math.Max(0, t - r); return hit.m_Distance <= max;
            }
            if (c.IsBox)
            {
                c.Box(out var lc, out var lh); var tr = c.transform; var s = tr.lossyScale; var rot = tr.rotation; var inv = Quaternion.Inverse(rot);
                var h = new Vector3(Math.Abs(lh.x * s.x) + r, Math.Abs(lh.y * s.y) + r, Math.Abs(lh.z * s.z) + r); var wc = tr.TransformPoint(lc);
                var lo = inv * (o - wc); var ld = inv * d; float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(ld[i]) < 1e-12f) { if (lo[i] < -h[i] || lo[i] > h[i]) return false; continue; }
                    float t1 = (-h[i] - lo[i]) / ld[i], t2 = (h[i] - lo[i]) / ld[i]; float sg = -1; if (t1 > t2) { (t1, t2) = (t2, t1); sg = 1; }
                    if (t1 > tmin) { tmin = t1; axis = i; sign = sg; }
                    tmax = Math.Min(tmax, t2); if (tmin > tmax) return false;
                }
                if (tmin < 0 || axis < 0 || tmin > max) return false;
                t = tmin; var ln = Vector3.zero; ln[axis] = sign; n = rot * ln;
                hit.m_Point = o + d * t - n * r;
            }
            else
            {
                c.Capsule(out var a, out var b, out float cr); float R = cr + r;
                if ((ClosestOnSegment(a, b, o) - o).sqrMagnitude < R * R) return false;
                t = float.PositiveInfinity;
                void Sphere(Vector3 sc) { var m = o - sc; float bq = Vector3.Dot(m, d), cq = m.sqrMagnitude - R * R; float disc = bq * bq - cq; if (disc < 0) return; float tt = -bq - MathF.Sqrt(disc); if (tt >= 0 && tt < t) t = tt; }
                Sphere(a); if (b != a)
                {
                    Sphere(b); var ab = b - a; float L = ab.magnitude; var ax = ab / L; var ao = o - a;
                    var dp = d - ax * Vector3.Dot(d, ax); var op = ao - ax * Vector3.Dot(ao, ax); float qa = dp.sqrMagnitude, qb = 2 * Vector3.Dot(dp, op), qc = op.sqrMagnitude - R * R; float disc = qb * qb - 4 * qa * qc;
                    if (qa > 1e-12f && disc >= 0) { float tt = (-qb - MathF.Sqrt(disc)) / (2 * qa); if (tt >= 0) { float proj = Vector3.Dot(ao + d * tt, ax); if (proj >= 0 && proj <= L && tt < t) t = tt; } }
                }
                if (float.IsInfinity(t) || t > max) return false;
                var center = o + d * t; var seg = ClosestOnSegment(a, b, center); n = (center - seg).normalized; hit.m_Point = seg + n * cr;
            }
            hit.m_Collider = c; hit.m_Normal = n; hit.m_Distance = t; return true;
        }
        static RaycastHit[] Cast(Vector3 o, Vector3 d, float r, float max, int mask, QueryTriggerInteraction q)
        {
            var l = new List<RaycastHit>(); foreach (var c in Candidates(mask, q)) if (CastShape(c, o, d, r, max, out var h)) l.Add(h);
            l.Sort((x, y) => x.distance.CompareTo(y.distance)); return l.ToArray();
        }
        static bool First(RaycastHit[] all, out RaycastHit hit) { hit = all.Length > 0 ? all[0] : default; return all.Length > 0; }
        static int Fill(RaycastHit[] src, RaycastHit[] dst) { int n = Math.Min(src.Length, dst?.Length ?? 0); Array.Copy(src, dst ?? new RaycastHit[0], n); return n; }

        // ---- raycasts ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0, maxDistance, layerMask, q).Length > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(Cast(origin, direction, 0, maxDistance, layerMask, q), out hitInfo);
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, maxDistance, layerMask, q);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, q);
        /// <summary>
        /// Hits are sorted by distance here; Unity does not guarantee any order for RaycastAll.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(ray.origin, ray.direction, 0, maxDistance, layerMask, q);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, 0, maxDistance, layerMask, q);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(ray.origin, ray.direction, 0, maxDistance, layerMask, q), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, direction, 0, maxDistance, layerMask, q), results);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);
        // ---- sphere / capsule casts ----
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(Cast(origin, direction, radius, maxDistance, layerMask, q), out hitInfo);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, q);
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, q).Length > 0;
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(origin, direction, radius, maxDistance, layerMask, q);
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, q);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, direction, radius, maxDistance, layerMask, q), results);
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(Cast(ray.origin, ray.direction, radius, maxDistance, layerMask, q), results);
        /// <summary>
        /// A capsule cast is approximated by five sphere casts from evenly spaced points on p1 to
        /// p2, keeping the nearest hit for each collider; Unity sweeps the exact capsule, so hits
        /// between the sample spheres can differ.
        /// </summary>
        static RaycastHit[] CapsuleCastHits(Vector3 p1, Vector3 p2, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            var best = new Dictionary<Collider, RaycastHit>();
            for (int i = 0; i <= 4; i++) foreach (var h in Cast(Vector3.Lerp(p1, p2, i / 4f), dir, radius, max, mask, q)) if (!best.TryGetValue(h.collider, out var b) || h.distance < b.distance) best[h.collider] = h;
            return best.Values.OrderBy(h => h.distance).ToArray();
        }
        public static bool CapsuleCast(Vector3 p1, Vector3 p2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => First(CapsuleCastHits(p1, p2, radius, direction, maxDistance, layerMask, q), out hitInfo);
        public static bool CapsuleCast(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CapsuleCastHits(p1, p2, radius, direction, maxDistance, layerMask, q).Length > 0;
        public static RaycastHit[] CapsuleCastAll(Vector3 p1, Vector3 p2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => CapsuleCastHits(p1, p2, radius, direction, maxDistance, layerMask, q);
        public static int CapsuleCastNonAlloc(Vector3 p1, Vector3 p2, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => Fill(CapsuleCastHits(p1, p2, radius, direction, maxDistance, layerMask, q), results);
        // ---- overlaps ----
        static Collider[] OverlapSeg(Vector3 a, Vector3 b, float r, int mask, QueryTriggerInteraction q) { var l = new List<Collider>(); foreach (var c in Candidates(mask, q)) { var p = SegmentClosest(c, a, b, out var s); if ((s - p).sqrMagnitude <= r * r || c.Inside(p)) l.Add(c); } return l.ToArray(); }
        static int FillC(Collider[] src, Collider[] dst) { int n = Math.Min(src.Length, dst?.Length ?? 0); if (n > 0) Array.Copy(src, dst, n); return n; }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSeg(position, position, radius, layerMask, q);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => FillC(OverlapSphere(position, radius, layerMask, q), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSphere(position, radius, layerMask, q).Length > 0;
        public static Collider[] OverlapCapsule(Vector3 p0, Vector3 p1, float radius, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSeg(p0, p1, radius, layerMask, q);
        public static int OverlapCapsuleNonAlloc(Vector3 p0, Vector3 p1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => FillC(OverlapSeg(p0, p1, radius, layerMask, q), results);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapSeg(start, end, radius, layerMask, q).Length > 0;
        /// <summary>
        /// An approximate test: a collider counts as overlapping if its closest point to the centre
        /// lies in the box, the centre lies inside the collider, or the box point nearest the
        /// collider's bounds centre lies inside it. Overlaps that none of these checks catch are
        /// not reported, unlike Unity's exact box test.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0) orientation = Quaternion.identity;
            var inv = Quaternion.Inverse(orientation); var l = new List<Collider>();
            bool InBox(Vector3 p) { var lp = inv * (p - center); return Math.Abs(lp.x) <= halfExtents.x + 1e-4f && Math.Abs(lp.y) <= halfExtents.y + 1e-4f && Math.Abs(lp.z) <= halfExtents.z + 1e-4f; }
            foreach (var c in Candidates(layerMask, q))
            {
                var cp = c.ClosestPoint(center); if (InBox(cp) || c.Inside(center)) { l.Add(c); continue; }
                var lp = inv * (c.bounds.center - center); var bp = center + orientation * new Vector3(Mathf.Clamp(lp.x, -halfExtents.x, halfExtents.x), Mathf.Clamp(lp.y, -halfExtents.y, halfExtents.y), Mathf.Clamp(lp.z, -halfExtents.z, halfExtents.z));
                if (c.Inside(bp)) l.Add(c);
            }
            return l.ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => FillC(OverlapBox(center, halfExtents, orientation, layerMask, q), results);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) => OverlapBox(center, halfExtents, orientation, layerMask, q).Length > 0;
        /// <summary>
        /// The position and rotation arguments are ignored, and the collider is used where it
        /// currently stands; Unity places the collider at the given pose for this query.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) => collider.ClosestPoint(point);
    }
}
