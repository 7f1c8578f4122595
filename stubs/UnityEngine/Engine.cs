// Stand-in for the Unity engine: internal object registry, component lifecycle (Awake/OnEnable/Start/OnDisable/OnDestroy), Instantiate cloning, destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    internal static class Engine
    {
        const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal sealed class TypeInfo
        {
            public MethodInfo Awake, OnEnable, OnDisable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDestroy, OnApplicationQuit, OnApplicationFocus, OnApplicationPause;
            public int Order;
        }
        static readonly Dictionary<Type, TypeInfo> s_Infos = new Dictionary<Type, TypeInfo>();
        static MethodInfo Magic(Type t, string name, Type[] args)
        {
            for (var x = t; x != null && x != typeof(MonoBehaviour) && x != typeof(ScriptableObject) && x != typeof(object); x = x.BaseType)
            { var m = x.GetMethod(name, Inst | BindingFlags.DeclaredOnly, null, args, null); if (m != null) return m; }
            return null;
        }
        internal static TypeInfo Info(Type t)
        {
            if (s_Infos.TryGetValue(t, out var i)) return i;
            var none = Type.EmptyTypes; var b = new[] { typeof(bool) };
            i = new TypeInfo
            {
                Awake = Magic(t, "Awake", none), OnEnable = Magic(t, "OnEnable", none), OnDisable = Magic(t, "OnDisable", none), Start = Magic(t, "Start", none),
                Update = Magic(t, "Update", none), LateUpdate = Magic(t, "LateUpdate", none), FixedUpdate = Magic(t, "FixedUpdate", none), OnGUI = Magic(t, "OnGUI", none),
                OnDestroy = Magic(t, "OnDestroy", none), OnApplicationQuit = Magic(t, "OnApplicationQuit", none), OnApplicationFocus = Magic(t, "OnApplicationFocus", b), OnApplicationPause = Magic(t, "OnApplicationPause", b),
                Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0
            };
            s_Infos[t] = i; return i;
        }
        static readonly Dictionary<Type, Type[]> s_Required = new Dictionary<Type, Type[]>();
        static Type[] Required(Type t) { if (!s_Required.TryGetValue(t, out var r)) s_Required[t] = r = t.GetCustomAttributes<RequireComponent>(true).SelectMany(a => new[] { a.m_Type0, a.m_Type1, a.m_Type2 }).Where(x => x != null && x != t).ToArray(); return r; }
        internal static object Call(MethodInfo m, object target, object arg = null, bool hasArg = false)
        {
            if (m == null) return null;
            try { return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, hasArg ? new[] { arg } : null, null); }
            catch (Exception e) { Debug.LogException(e, target as Object); return null; }
        }
        internal static void CallSO(ScriptableObject so, string name) { var m = Magic(so.GetType(), name, Type.EmptyTypes); if (m != null) Call(m, so); }

        // ---- registry ----
        static readonly List<GameObject> s_All = new List<GameObject>();
        internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static bool s_SortDirty; static MonoBehaviour[] s_Snapshot = new MonoBehaviour[0]; static long s_Seq;
        internal static MonoBehaviour[] Behaviours() { if (s_SortDirty) { s_Behaviours.Sort((a, b) => a.m_Info.Order != b.m_Info.Order ? a.m_Info.Order.CompareTo(b.m_Info.Order) : a.m_Seq.CompareTo(b.m_Seq)); s_Snapshot = s_Behaviours.ToArray(); s_SortDirty = false; } return s_Snapshot; }
        static void Register(GameObject g) { g.m_RegIndex = s_All.Count; s_All.Add(g); }
        static void Unregister(GameObject g) { int i = g.m_RegIndex; if (i < 0) return; var last = s_All[s_All.Count - 1]; s_All[i] = last; last.m_RegIndex = i; s_All.RemoveAt(s_All.Count - 1); g.m_RegIndex = -1; }
        internal static IEnumerable<GameObject> AllGameObjects(bool includeInactive) { foreach (var g in s_All.ToArray()) if (!g.m_Destroyed && (includeInactive || g.activeInHierarchy)) yield return g; }

        internal static void InitGameObject(GameObject g, string name, Type[] comps, bool rect)
        {
            g.m_Name = name ?? ""; var t = rect ? new RectTransform() : new Transform(); t.m_GO = g; g.m_Transform = t; g.m_Components.Add(t);
            Register(g); SceneManager.AddRoot(g, SceneManager.ActiveHandle);
            if (comps != null) foreach (var c in comps) if (c != null) AddComponent(g, c, true);
        }
        internal static Component AddComponent(GameObject g, Type type, bool lifecycle)
        {
            if (g.m_Destroyed) return null;
            if (type == null || !typeof(Component).IsAssignableFrom(type)) { Debug.LogError($"AddComponent asking for invalid type {type}"); return null; }
            if (type == typeof(Transform)) return g.m_Transform;
            if (type == typeof(RectTransform)) { if (g.m_Transform is RectTransform r) return r; return ToRect(g); }
            if (type.IsAbstract) { Debug.LogError($"Cannot add component of abstract type {type.Name}"); return null; }
            var info = typeof(MonoBehaviour).IsAssignableFrom(type) ? Info(type) : null;
            foreach (var req in Required(type)) if (g.GetComponent(req) == null && !req.IsAbstract) AddComponent(g, req, lifecycle);
            if (type.GetCustomAttribute<DisallowMultipleComponent>(true) != null && g.GetComponent(type) != null) { Debug.LogWarning($"Can't add component '{type.Name}' to {g.name} because such a component is already added to the game object!"); return null; }
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            Attach(g, c);
            if (lifecycle && c is MonoBehaviour mb && g.activeInHierarchy) { Awake(mb); if (!mb.m_Destroyed && mb.m_Enabled && g.activeInHierarchy) Enable(mb); }
            return c;
        }
        internal static void Attach(GameObject g, Component c)
        {
            c.m_GO = g; g.m_Components.Add(c);
            if (c is MonoBehaviour mb) { mb.m_Info = Info(mb.GetType()); mb.m_Seq = ++s_Seq; s_Behaviours.Add(mb); s_SortDirty = true; }
        }
        static RectTransform ToRect(GameObject g)
        {
            var old = g.m_Transform; var r = new RectTransform { m_GO = g };
            r.m_LocalRotation = old.m_LocalRotation; r.m_LocalScale = old.m_LocalScale; r.m_Parent = old.m_Parent;
            foreach (var c in old.m_Children) { c.m_Parent = r; r.m_Children.Add(c); }
            if (old.m_Parent is not null) { var s = old.m_Parent.m_Children; s[s.IndexOf(old)] = r; }
            g.m_Components[0] = r; g.m_Transform = r; r.SetLocalPos(old.m_LocalPosition); r.SetDirty(); old.m_Destroyed = true; return r;
        }

        static void Awake(MonoBehaviour mb) { if (mb.m_Awoken) return; mb.m_Awoken = true; Call(mb.m_Info.Awake, mb); }
        static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        static void Enable(MonoBehaviour mb)
        {
            if (mb.m_OnEnabled) return; mb.m_OnEnabled = true;
            if (!mb.m_Started && !mb.m_StartQueued) { mb.m_StartQueued = true; s_StartQueue.Add(mb); }
            Call(mb.m_Info.OnEnable, mb);
        }
        static void Disable(MonoBehaviour mb) { if (!mb.m_OnEnabled) return; mb.m_OnEnabled = false; Call(mb.m_Info.OnDisable, mb); }
        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || mb.m_GO == null || !mb.m_GO.activeInHierarchy) return;
            if (mb.m_Enabled) { Awake(mb); if (mb.m_Enabled) Enable(mb); } else Disable(mb);
        }
        internal static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                var batch = s_StartQueue.ToArray(); s_StartQueue.Clear();
                Array.Sort(batch, (a, b) => a.m_Info.Order != b.m_Info.Order ? a.m_Info.Order.CompareTo(b.m_Info.Order) : a.m_Seq.CompareTo(b.m_Seq));
                foreach (var mb in batch)
                {
                    mb.m_StartQueued = false; if (mb.m_Destroyed || mb.m_Started || !mb.m_OnEnabled) continue;
                    mb.m_Started = true; var r = Call(mb.m_Info.Start, mb);
                    if (r is IEnumerator e && !mb.m_Destroyed) StartCoroutine(mb, e, "Start");
                }
            }
        }
        internal static void PropagateActive(GameObject g, bool active)
        {
            var comps = g.m_Components.ToArray();
            if (active)
            {
                foreach (var c in comps) if (c is MonoBehaviour mb && !mb.m_Destroyed && g.activeInHierarchy) { Awake(mb); if (mb.m_Enabled && !mb.m_Destroyed && g.activeInHierarchy) Enable(mb); }
                foreach (var ch in g.m_Transform.m_Children.ToArray()) if (ch.m_GO.m_ActiveSelf && g.activeInHierarchy) PropagateActive(ch.m_GO, true);
            }
            else
            {
                foreach (var c in comps) if (c is MonoBehaviour mb) { Disable(mb); mb.StopAllCoroutines(); }
                foreach (var ch in g.m_Transform.m_Children.ToArray()) if (ch.m_GO.m_ActiveSelf) PropagateActive(ch.m_GO, false);
            }
        }

        // ---- destruction ----
        static readonly List<(Object obj, float at)> s_Pending = new List<(Object, float)>();
        internal static void ScheduleDestroy(Object o, float t) { foreach (var p in s_Pending) if (ReferenceEquals(p.obj, o) && t <= 0 && p.at <= Time.time) return; s_Pending.Add((o, Time.time + Math.Max(0, t))); }
        internal static void ProcessDestroys()
        {
            if (s_Pending.Count == 0) return; float now = Time.time; var due = new List<Object>();
            for (int i = 0; i < s_Pending.Count; i++) if (s_Pending[i].at <= now) { due.Add(s_Pending[i].obj); s_Pending.RemoveAt(i--); }
            foreach (var o in due) DestroyNow(o);
        }
        internal static void DestroyNow(Object o)
        {
            if (o is null || o.m_Destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
            // refuses to destroy a Transform component, logs an error and leaves the object in
            // place.
            if (o is GameObject g) DestroyGO(g);
            else if (o is Transform) { DestroyGO(((Transform)o).m_GO); }
            else if (o is Component c) DestroyComponent(c);
            else { if (o is ScriptableObject so) { CallSO(so, "OnDisable"); CallSO(so, "OnDestroy"); } o.m_Destroyed = true; }
        }
        /// <summary>
        /// Components listed in another component's RequireComponent attribute are removed here
        /// without any check, unlike Unity, which refuses to destroy a component that another
        /// component on the same GameObject depends on and logs an error instead.
        /// </summary>
        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb) { Disable(mb); mb.StopAllCoroutines(); CancelInvoke(mb, null); if (mb.m_Awoken) Call(mb.m_Info.OnDestroy, mb); s_Behaviours.Remove(mb); s_SortDirty = true; }
            c.m_GO?.m_Components.Remove(c); c.m_Destroyed = true;
        }
        static void DestroyGO(GameObject g)
        {
            if (g.m_Destroyed) return;
            if (g.activeInHierarchy) PropagateActive(g, false);
            var all = new List<GameObject>(); Collect(g, all);
            foreach (var x in all) foreach (var c in x.m_Components.ToArray()) if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); CancelInvoke(mb, null); if (mb.m_Awoken && !mb.m_Destroyed) Call(mb.m_Info.OnDestroy, mb); }
            var t = g.m_Transform; if (t.m_Parent is null) SceneManager.RemoveRoot(g); else t.m_Parent.m_Children.Remove(t);
            foreach (var x in all) { foreach (var c in x.m_Components) { c.m_Destroyed = true; if (c is MonoBehaviour mb) s_Behaviours.Remove(mb); } x.m_Destroyed = true; Unregister(x); }
            s_SortDirty = true;
        }
        static void Collect(GameObject g, List<GameObject> all) { all.Add(g); foreach (var c in g.m_Transform.m_Children) Collect(c.m_GO, all); }
        internal static void DestroyScene(int handle) { foreach (var g in SceneManager.Roots(handle).ToArray()) DestroyGO(g); }

        // ---- lookup ----
        internal static Object FindFirst(Type t, bool inc)
        {
            bool wantGO = t == typeof(GameObject);
            foreach (var g in s_All) { if (g.m_Destroyed || (!inc && !g.activeInHierarchy)) continue; if (wantGO) return g; foreach (var c in g.m_Components) if (t.IsInstanceOfType(c)) return c; }
            return null;
        }
        internal static T[] FindAll<T>(bool inc, FindObjectsSortMode sort) where T : Object { var l = new List<T>(); foreach (var o in FindAll(typeof(T), inc, sort)) l.Add((T)o); return l.ToArray(); }
        internal static Object[] FindAll(Type t, bool inc, FindObjectsSortMode sort)
        {
            var l = new List<Object>(); bool wantGO = t == typeof(GameObject);
            foreach (var g in s_All) { if (g.m_Destroyed || (!inc && !g.activeInHierarchy)) continue; if (wantGO) { l.Add(g); continue; } foreach (var c in g.m_Components) if (t.IsInstanceOfType(c)) l.Add(c); }
            if (sort == FindObjectsSortMode.InstanceID) l.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return l.ToArray();
        }
        internal static GameObject FindGameObject(string name)
        {
            if (string.IsNullOrEmpty(name)) return null; bool rooted = name.StartsWith("/"); var parts = name.Split('/', StringSplitOptions.RemoveEmptyEntries); if (parts.Length == 0) return null;
            foreach (var g in s_All)
            {
                if (g.m_Destroyed || g.m_Name != parts[^1] || !g.activeInHierarchy) continue;
                var t = g.m_Transform; bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--) { t = t.m_Parent; ok = t is not null && t.m_GO.m_Name == parts[i]; }
                if (ok && (!rooted || t.m_Parent is null)) return g;
            }
            return null;
        }
        internal static Component InChildren(GameObject g, Type t, bool inc) => InChildren(g, t, inc, inc || g.activeInHierarchy);
        static Component InChildren(GameObject g, Type t, bool inc, bool active)
        {
            if (!active) return null;
            foreach (var c in g.m_Components) if (t.IsInstanceOfType(c)) return c;
            foreach (var ch in g.m_Transform.m_Children) { var r = InChildren(ch.m_GO, t, inc, inc || ch.m_GO.m_ActiveSelf); if (r != null) return r; }
            return null;
        }
        internal static void AllInChildren<T>(GameObject g, bool inc, List<T> res) => AllInChildren(g, inc, inc || g.activeInHierarchy, res);
        static void AllInChildren<T>(GameObject g, bool inc, bool active, List<T> res)
        {
            if (!active) return;
            foreach (var c in g.m_Components) if (c is T x) res.Add(x);
            foreach (var ch in g.m_Transform.m_Children) AllInChildren(ch.m_GO, inc, inc || ch.m_GO.m_ActiveSelf, res);
        }
        internal static Component InParent(GameObject g, Type t, bool inc)
        {
            for (var tr = g.m_Transform; tr is not null; tr = tr.m_Parent) { if (!inc && !tr.m_GO.activeInHierarchy) continue; foreach (var c in tr.m_GO.m_Components) if (t.IsInstanceOfType(c)) return c; }
            return null;
        }
        internal static void SendMessage(GameObject g, string method, object value, SendMessageOptions opt)
        {
            bool found = false;
            foreach (var c in g.m_Components.ToArray()) if (c is MonoBehaviour mb)
                {
                    var ms = mb.GetType().GetMethods(Inst).Where(m => m.Name == method && m.GetParameters().Length <= 1).ToArray(); if (ms.Length == 0) continue; found = true; var m = ms[0];
                    Call(m, mb, value, m.GetParameters().Length == 1);
                }
            if (!found && opt == SendMessageOptions.RequireReceiver) Debug.LogError($"SendMessage {method} has no receiver!");
        }

        // ---- primitives ----
        internal static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            Bounds b = type switch { PrimitiveType.Sphere => new Bounds(Vector3.zero, Vector3.one), PrimitiveType.Capsule => new Bounds(Vector3.zero, new Vector3(1, 2, 1)), PrimitiveType.Cylinder => new Bounds(Vector3.zero, new Vector3(1, 2, 1)), PrimitiveType.Cube => new Bounds(Vector3.zero, Vector3.one), PrimitiveType.Plane => new Bounds(Vector3.zero, new Vector3(10, 0, 10)), _ => new Bounds(Vector3.zero, new Vector3(1, 1, 0)) };
            // The primitive's mesh here carries only a name and the bounds chosen above, with no
            // vertices or triangles, unlike the built-in primitive meshes Unity assigns, which
            // hold real geometry.
            var mesh = new Mesh { name = type.ToString(), bounds = b };
            g.AddComponent<MeshFilter>().sharedMesh = mesh; g.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: g.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: g.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: g.AddComponent<BoxCollider>(); break;
                default: g.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return g;
        }

        // ---- Instantiate ----
        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion rot)
        {
            if (original is null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                var srcGO = original as GameObject ?? ((Component)original).m_GO; var map = new Dictionary<Object, Object>();
                var root = CloneTree(srcGO, map, true); var pairs = new List<(Component, Component)>();
                foreach (var kv in map) if (kv.Key is Component sc && !(sc is Transform)) pairs.Add((sc, (Component)kv.Value));
                foreach (var (s, d) in pairs) CopyFields(s, d, map);
                root.m_Name = srcGO.m_Name + "(Clone)";
                var rt = root.m_Transform; var st = srcGO.m_Transform;
                if (parent is not null) { rt.SetParent(parent, false); if (pos.HasValue) rt.SetPositionAndRotation(pos.Value, rot); else if (worldStays) rt.SetPositionAndRotation(st.position, st.rotation); }
                else if (pos.HasValue) rt.SetPositionAndRotation(pos.Value, rot);
                else { rt.m_LocalRotation = st.rotation; rt.m_LocalScale = st.lossyScale; rt.localPosition = st.position; }
                root.m_Constructing = false;
                if (root.activeInHierarchy) PropagateActive(root, true);
                return map[original];
            }
            if (original is ScriptableObject) { var so = (ScriptableObject)Activator.CreateInstance(original.GetType(), true); CopyFields(original, so, new Dictionary<Object, Object>()); so.name = original.name + "(Clone)"; CallSO(so, "Awake"); CallSO(so, "OnEnable"); return so; }
            var copy = original.ShallowClone(); CopyFields(original, copy, new Dictionary<Object, Object>()); copy.name = original.name + "(Clone)"; return copy;
        }
        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, bool isRoot)
        {
            var g = new GameObject(src.m_Name, src.m_Transform is RectTransform, isRoot);
            g.layer = src.layer; g.tag = src.tag; g.m_ActiveSelf = src.m_ActiveSelf; g.isStatic = src.isStatic; g.hideFlags = src.hideFlags;
            var st = src.m_Transform; var t = g.m_Transform; map[src] = g; map[st] = t;
            t.m_LocalRotation = st.m_LocalRotation; t.m_LocalScale = st.m_LocalScale;
            if (st is RectTransform sr && t is RectTransform tr) { tr.anchorMin = sr.anchorMin; tr.anchorMax = sr.anchorMax; tr.pivot = sr.pivot; tr.sizeDelta = sr.sizeDelta; tr.anchoredPosition3D = sr.anchoredPosition3D; } else t.m_LocalPosition = st.m_LocalPosition;
            foreach (var c in src.m_Components) { if (c is Transform) continue; Component n; try { n = (Component)Activator.CreateInstance(c.GetType(), true); } catch (Exception e) { Debug.LogException(e.InnerException ?? e); continue; } Attach(g, n); map[c] = n; if (c is Behaviour sb) ((Behaviour)n).m_Enabled = sb.m_Enabled; }
            foreach (var ch in st.m_Children)
            {
                var cg = CloneTree(ch.m_GO, map, false); var ct = cg.m_Transform;
                SceneManager.RemoveRoot(cg); ct.m_Parent = t; t.m_Children.Add(ct); ct.SetDirty();
                if (st is RectTransform && ct is RectTransform crt && ch is RectTransform csr) crt.anchoredPosition3D = csr.anchoredPosition3D;
            }
            t.SetDirty(); return g;
        }
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Type> s_Base = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform), typeof(RectTransform), typeof(GameObject), typeof(object), typeof(ValueType) };
        static bool EngineAsm(Type t) => t.Assembly == typeof(Engine).Assembly;
        static FieldInfo[] Fields(Type t)
        {
            if (s_Fields.TryGetValue(t, out var f)) return f;
            var l = new List<FieldInfo>(); bool isObj = typeof(Object).IsAssignableFrom(t);
            for (var x = t; x != null && !s_Base.Contains(x); x = x.BaseType)
                foreach (var fi in x.GetFields(Inst | BindingFlags.DeclaredOnly))
                {
                    if (fi.IsLiteral || typeof(Delegate).IsAssignableFrom(fi.FieldType)) continue;
                    if (isObj && EngineAsm(x)) { if (!fi.IsInitOnly || fi.FieldType.IsValueType) l.Add(fi); continue; }
                    if (fi.IsInitOnly || fi.IsNotSerialized) continue;
                    if (fi.IsPublic || fi.GetCustomAttribute<SerializeField>() != null) if (Serializable(fi.FieldType)) l.Add(fi);
                }
            return s_Fields[t] = l.ToArray();
        }
        internal static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) { var e = t.GetElementType(); return t.GetArrayRank() == 1 && !e.IsArray && !IsList(e) && Serializable(e); }
            if (IsList(t)) { var e = t.GetGenericArguments()[0]; return !e.IsArray && !IsList(e) && Serializable(e); }
            if (t.IsAbstract || t.IsInterface || t.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(t) || t == typeof(object) || t == typeof(decimal)) return false;
            if (t.IsGenericType && !EngineAsm(t) && t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsSerializable || (t.IsValueType && EngineAsm(t));
        }
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in Fields(src.GetType())) { try { f.SetValue(dst, CopyValue(f.GetValue(src), map, depth + 1)); } catch (Exception) { } }
        }
        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 10) return v;
            if (v is Events.UnityEventBase) { try { return Activator.CreateInstance(t, true); } catch (MissingMethodException) { return v; } } // runtime listeners are not serialized
            if (v is Array a) { var r = Array.CreateInstance(t.GetElementType(), a.Length); for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i); return r; }
            if (IsList(t)) { var r = (IList)Activator.CreateInstance(t); foreach (var e in (IList)v) r.Add(CopyValue(e, map, depth + 1)); return r; }
            if (v is IDictionary d) { var r = (IDictionary)Activator.CreateInstance(t); foreach (DictionaryEntry e in d) r[e.Key] = e.Value; return r; }
            if (t.IsValueType) { if (Fields(t).Length == 0) return v; var box = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); CopyFields(v, box, map, depth); return box; }
            if (!Serializable(t)) return v;
            object inst; try { inst = Activator.CreateInstance(t, true); } catch { inst = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
            CopyFields(v, inst, map, depth); return inst;
        }

        // ---- coroutines & invokes ----
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine, string method)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (mb.m_Destroyed || !mb.m_GO.activeInHierarchy) { Debug.LogError($"Coroutine couldn't be started because the the game object '{mb.name}' is inactive!"); return null; }
            var c = new Coroutine(mb, routine, method); (mb.m_Coroutines ??= new List<Coroutine>()).Add(c); s_Coroutines.Add(c);
            c.Advance(); return c;
        }
        sealed class InvokeEntry { public MonoBehaviour mb; public string name; public float at, rate; }
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        internal static void Invoke(MonoBehaviour mb, string name, float t, float rate) => s_Invokes.Add(new InvokeEntry { mb = mb, name = name, at = Time.time + Math.Max(0, t), rate = rate });
        internal static void CancelInvoke(MonoBehaviour mb, string name) => s_Invokes.RemoveAll(e => ReferenceEquals(e.mb, mb) && (name == null || e.name == name));
        internal static bool IsInvoking(MonoBehaviour mb, string name) => s_Invokes.Exists(e => ReferenceEquals(e.mb, mb) && (name == null || e.name == name));
        internal static void RunInvokes()
        {
            if (s_Invokes.Count == 0) return;
            foreach (var e in s_Invokes.ToArray())
            {
                if (e.at > Time.time || !s_Invokes.Contains(e)) continue;
                if (e.rate > 0) e.at += e.rate; else s_Invokes.Remove(e);
                if (e.mb.m_Destroyed) { s_Invokes.Remove(e); continue; }
                if (!e.mb.m_GO.activeInHierarchy) continue;
                var m = e.mb.GetType().GetMethod(e.name, Inst, null, Type.EmptyTypes, null);
                if (m == null) Debug.LogError($"Trying to Invoke method: {e.mb.GetType().Name}.{e.name} couldn't be called."); else Call(m, e.mb);
            }
        }
    }
}
