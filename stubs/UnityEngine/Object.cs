// Stand-in for the Unity engine: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject (lifecycle, lookup, Instantiate, Destroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    [Serializable] public class Object
    {
        static int s_NextId = 1;
        [NonSerialized] int m_InstanceID;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] string m_Name = "";
        public Object() { m_InstanceID = s_NextId++; }
        internal void NewId() { m_InstanceID = s_NextId++; m_Destroyed = false; }
        public virtual string name { get => this is Component c && !(c is null) && c.m_GO is not null ? c.m_GO.m_Name : m_Name; set { if (this is Component c && c.m_GO is not null) c.m_GO.m_Name = value ?? ""; else m_Name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public int GetEntityId() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override string ToString() => m_Destroyed ? "null" : $"{name} ({GetType().FullName})";
        static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object a, Object b) { bool an = IsNull(a), bn = IsNull(b); if (an || bn) return an && bn; return ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        internal Object ShallowClone() { var c = (Object)MemberwiseClone(); c.NewId(); return c; }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (IsNull(obj)) return; if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; } Engine.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// The allowDestroyingAssets argument is ignored, so any object is destroyed at once; Unity
        /// refuses to destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (IsNull(obj)) return; Engine.DestroyNow(obj); }
        public static void DestroyObject(Object obj) => Destroy(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject; if (IsNull(go)) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            SceneManager.MoveToScene(go, SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Engine.Clone(original, null, false, null, default);
        public static Object Instantiate(Object original, Transform parent) => Engine.Clone(original, parent, false, null, default);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Engine.Clone(original, parent, instantiateInWorldSpace, null, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Engine.Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Engine.Clone(original, parent, true, position, rotation);

        public static T FindAnyObjectByType<T>() where T : Object => (T)Engine.FindFirst(typeof(T), false);
        public static T FindAnyObjectByType<T>(FindObjectsInactive inc) where T : Object => (T)Engine.FindFirst(typeof(T), inc == FindObjectsInactive.Include);
        public static Object FindAnyObjectByType(Type type) => Engine.FindFirst(type, false);
        public static Object FindAnyObjectByType(Type type, FindObjectsInactive inc) => Engine.FindFirst(type, inc == FindObjectsInactive.Include);
        public static T FindFirstObjectByType<T>() where T : Object => (T)Engine.FindFirst(typeof(T), false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive inc) where T : Object => (T)Engine.FindFirst(typeof(T), inc == FindObjectsInactive.Include);
        public static T FindObjectOfType<T>() where T : Object => (T)Engine.FindFirst(typeof(T), false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Engine.FindFirst(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => Engine.FindFirst(type, false);
        public static T[] FindObjectsByType<T>() where T : Object => Engine.FindAll<T>(false, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inc) where T : Object => Engine.FindAll<T>(inc == FindObjectsInactive.Include, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => Engine.FindAll<T>(false, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inc, FindObjectsSortMode sort) where T : Object => Engine.FindAll<T>(inc == FindObjectsInactive.Include, sort);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sort) => Engine.FindAll(type, false, sort);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive inc, FindObjectsSortMode sort) => Engine.FindAll(type, inc == FindObjectsInactive.Include, sort);
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.FindAll<T>(false, FindObjectsSortMode.None);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Engine.FindAll<T>(includeInactive, FindObjectsSortMode.None);
        public static Object[] FindObjectsOfType(Type type) => Engine.FindAll(type, false, FindObjectsSortMode.None);
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal bool m_Constructing;
        [NonSerialized] internal int m_SceneHandle;
        [NonSerialized] internal string m_Name = "";
        [NonSerialized] internal int m_RegIndex = -1;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components) => Engine.InitGameObject(this, name, components, false);
        internal GameObject(string name, bool rect, bool constructing) { m_Constructing = constructing; Engine.InitGameObject(this, name, null, rect); }
        public override string name { get => m_Name; set => m_Name = value ?? ""; }
        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Only the strings are compared, so a tag that is not defined just gives false; Unity
        /// reports an undefined tag as an error.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        public bool isStatic { get; set; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy { get { for (var t = m_Transform; t is not null; t = t.m_Parent) if (!t.m_GO.m_ActiveSelf || t.m_GO.m_Constructing) return false; return true; } }
        public bool active { get => activeInHierarchy; set => SetActive(value); }
        public Scene scene => new Scene(m_Transform.root.m_GO.m_SceneHandle);
        public ulong sceneCullingMask => ulong.MaxValue;
        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy; m_ActiveSelf = value; bool now = activeInHierarchy;
            if (was != now) Engine.PropagateActive(this, now);
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Engine.AddComponent(this, type, true);
        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in m_Components) if (c.GetType().Name == type || c.GetType().FullName == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in m_Components) if (c is T t) results.Add(t); }
        public Component[] GetComponents(Type type) => m_Components.Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)Engine.InChildren(this, typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Engine.InChildren(this, type, includeInactive);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)Engine.InParent(this, typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Engine.InParent(this, type, includeInactive);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Engine.AllInChildren(this, includeInactive, results); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) { var l = new List<Component>(); Engine.AllInChildren(this, includeInactive, l); return l.Where(type.IsInstanceOfType).ToArray(); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { var l = new List<T>(); GetComponentsInParent(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); for (var t = m_Transform; t is not null; t = t.m_Parent) if (includeInactive || t.m_GO.activeInHierarchy) foreach (var c in t.m_GO.m_Components) if (c is T x) results.Add(x); }
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => Engine.SendMessage(this, method, value, options);
        public static GameObject Find(string name) => Engine.FindGameObject(name);
        /// <summary>
        /// A tag that is not defined gives null here; Unity throws for an undefined tag.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Engine.AllGameObjects(false).FirstOrDefault(g => g.tag == tag);
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// A tag that is not defined gives an empty array here; Unity throws for an undefined tag.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.AllGameObjects(false).Where(g => g.tag == tag).ToArray();
        public static GameObject CreatePrimitive(PrimitiveType type) => Engine.CreatePrimitive(type);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GO;
        public GameObject gameObject => m_GO;
        public Transform transform => m_GO?.m_Transform;
        public string tag { get => m_GO.tag; set => m_GO.tag = value; }
        public bool CompareTag(string t) => m_GO.tag == t;
        public T GetComponent<T>() => m_GO.GetComponent<T>();
        public Component GetComponent(Type type) => m_GO.GetComponent(type);
        public Component GetComponent(string type) => m_GO.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GO.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GO.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GO.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GO.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GO.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GO.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GO.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_GO.GetComponentInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GO.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GO.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => m_GO.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GO.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GO.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GO.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GO.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GO.GetComponentsInChildren(type, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GO.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GO.GetComponentsInParent(includeInactive, results);
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => m_GO.SendMessage(method, value, options);
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour mb) Engine.EnabledChanged(mb); } }
        public bool isActiveAndEnabled => m_Enabled && m_GO != null && m_GO.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awoken, m_Started, m_OnEnabled, m_StartQueued;
        [NonSerialized] internal long m_Seq;
        [NonSerialized] internal Engine.TypeInfo m_Info;
        [NonSerialized] internal List<Coroutine> m_Coroutines;
        public bool useGUILayout { get; set; } = true;
        public bool didStart => m_Started; public bool didAwake => m_Awoken;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine, null);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (m == null) { Debug.LogError($"Coroutine '{methodName}' couldn't be started!"); return null; }
            var e = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            return Engine.StartCoroutine(this, e, methodName);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { if (m_Coroutines == null || routine == null) return; foreach (var c in m_Coroutines.ToArray()) if (c.m_Root == routine) c.Stop(); }
        public void StopCoroutine(string methodName) { if (m_Coroutines == null) return; foreach (var c in m_Coroutines.ToArray()) if (c.m_Method == methodName) c.Stop(); }
        public void StopAllCoroutines() { if (m_Coroutines == null) return; foreach (var c in m_Coroutines.ToArray()) c.Stop(); }
        public void Invoke(string methodName, float time) => Engine.Invoke(this, methodName, time, -1);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.Invoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Engine.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);
        public bool IsInvoking() => Engine.IsInvoking(this, null);
        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) { var so = (ScriptableObject)Activator.CreateInstance(type, true); so.name = ""; Engine.CallSO(so, "Awake"); Engine.CallSO(so, "OnEnable"); return so; }
    }
}
