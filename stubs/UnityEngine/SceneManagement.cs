// Stand-in for the Unity engine: SceneManagement (build scene list from BuildScenes.txt, empty scenes, single/additive loads completing next frame).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }
    public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }
    public struct LoadSceneParameters { public LoadSceneMode loadSceneMode; public LocalPhysicsMode localPhysicsMode; public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; } }

    [Serializable] public struct SceneHandle : IEquatable<SceneHandle>
    {
        readonly ulong m_Value;
        internal SceneHandle(ulong v) { m_Value = v; }
        public static SceneHandle None => default;
        public ulong GetRawData() => m_Value;
        public static SceneHandle FromRawData(ulong v) => new SceneHandle(v);
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.m_Value == b.m_Value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.m_Value != b.m_Value;
        public bool Equals(SceneHandle o) => m_Value == o.m_Value;
        public override bool Equals(object o) => o is SceneHandle h && h.m_Value == m_Value;
        public override int GetHashCode() => m_Value.GetHashCode();
        public override string ToString() => m_Value.ToString();
    }

    [Serializable] public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        public SceneHandle handle => new SceneHandle((ulong)m_Handle);
        internal int id => m_Handle;
        SceneManager.Data D => SceneManager.Get(m_Handle);
        public string name => D?.name; public string path => D?.path ?? "";
        public int buildIndex => D?.buildIndex ?? -1;
        public bool isLoaded => D?.loaded ?? false;
        /// <summary>
        /// isDirty is fixed at false, and the isSubScene setter discards its value, so isSubScene
        /// always reads false; in Unity the setter stores the flag.
        /// </summary>
        public bool isDirty => false; public bool isSubScene { get => false; set { } }
        public int rootCount => D?.roots.Count ?? 0;
        public bool IsValid() => D != null;
        /// <summary>
        /// An invalid scene yields an empty array here, where Unity throws ArgumentException.
        /// </summary>
        public GameObject[] GetRootGameObjects() => D?.roots.Where(g => !g.m_Destroyed).ToArray() ?? new GameObject[0];
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); if (D != null) roots.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "";
    }

    public static class SceneManager
    {
        internal sealed class Data { public int handle; public string name, path; public int buildIndex; public bool loaded; public readonly List<GameObject> roots = new List<GameObject>(); }
        static readonly Dictionary<int, Data> s_Scenes = new Dictionary<int, Data>();
        static readonly List<Data> s_Loaded = new List<Data>();
        static List<string> s_Build = new List<string>();
        static int s_NextHandle = 1; internal static int ActiveHandle; internal static int DontDestroyScene; internal static float s_LevelLoadTime;
        sealed class Pending { public int buildIndex; public LoadSceneMode mode; public AsyncOperation op; public Data data; }
        static readonly List<Pending> s_Pending = new List<Pending>();
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static Data Get(int h) => s_Scenes.TryGetValue(h, out var d) ? d : null;
        internal static void ReadBuildList(string file)
        {
            s_Build = File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToList() : new List<string>();
            if (s_Build.Count == 0) { Debug.LogWarning("BuildScenes.txt missing or empty: starting with an untitled scene."); s_Build.Add("Assets/Scenes/SampleScene.unity"); }
        }
        static string NameOf(string path) => Path.GetFileNameWithoutExtension(path);
        static Data NewScene(int buildIndex, string name, string path) { var d = new Data { handle = s_NextHandle++, buildIndex = buildIndex, name = name, path = path }; s_Scenes[d.handle] = d; return d; }
        static void EnsureDdol() { if (DontDestroyScene == 0) { var d = NewScene(-1, "DontDestroyOnLoad", ""); d.loaded = true; DontDestroyScene = d.handle; } }
        internal static void BeginFirstScene()
        {
            EnsureDdol(); if (ActiveHandle != 0) return; var d = NewScene(0, NameOf(s_Build[0]), s_Build[0]); s_Loaded.Add(d); ActiveHandle = d.handle;
        }
        internal static void FinishFirstScene() { var d = Get(ActiveHandle); d.loaded = true; s_LevelLoadTime = Time.time; Raise(() => sceneLoaded?.Invoke(new Scene(d.handle), LoadSceneMode.Single)); }
        static void Raise(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }

        // roots
        internal static void AddRoot(GameObject g, int handle)
        {
            if (handle == 0 || Get(handle) == null) { if (ActiveHandle == 0) { EnsureDdol(); var d0 = NewScene(0, NameOf(s_Build.Count > 0 ? s_Build[0] : "Untitled"), s_Build.Count > 0 ? s_Build[0] : ""); s_Loaded.Add(d0); ActiveHandle = d0.handle; } handle = ActiveHandle; }
            g.m_SceneHandle = handle; Get(handle).roots.Add(g);
        }
        internal static void RemoveRoot(GameObject g) { Get(g.m_SceneHandle)?.roots.Remove(g); }
        internal static List<GameObject> Roots(int h) => Get(h)?.roots ?? new List<GameObject>();
        internal static int RootIndex(GameObject g) => Roots(g.m_SceneHandle).IndexOf(g);
        internal static void SetRootIndex(GameObject g, int i) { var r = Roots(g.m_SceneHandle); r.Remove(g); r.Insert(Math.Clamp(i, 0, r.Count), g); }
        internal static void MoveToScene(GameObject g, int handle) { if (g.m_SceneHandle == handle) return; RemoveRoot(g); g.m_SceneHandle = handle; Get(handle).roots.Add(g); }

        // queries
        public static int sceneCount => s_Loaded.Count;
        public static int loadedSceneCount => s_Loaded.Count(d => d.loaded);
        public static int sceneCountInBuildSettings => s_Build.Count;
        public static Scene GetActiveScene() => new Scene(ActiveHandle);
        public static bool SetActiveScene(Scene scene)
        {
            var d = Get(scene.id); if (d == null || !d.loaded || d.handle == DontDestroyScene) return false;
            if (d.handle == ActiveHandle) return true; var old = new Scene(ActiveHandle); ActiveHandle = d.handle;
            Raise(() => activeSceneChanged?.Invoke(old, scene)); return true;
        }
        public static Scene GetSceneAt(int index) => index >= 0 && index < s_Loaded.Count ? new Scene(s_Loaded[index].handle) : throw new ArgumentException("Invalid index");
        public static Scene GetSceneByName(string name) => new Scene(s_Loaded.FirstOrDefault(d => d.name == name || d.path == name)?.handle ?? 0);
        public static Scene GetSceneByPath(string path) => new Scene(s_Loaded.FirstOrDefault(d => string.Equals(d.path, path, StringComparison.OrdinalIgnoreCase))?.handle ?? 0);
        public static Scene GetSceneByBuildIndex(int i) => new Scene(s_Loaded.FirstOrDefault(d => d.buildIndex == i)?.handle ?? 0);
        internal static int BuildIndexOf(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath)) return -1;
            for (int i = 0; i < s_Build.Count; i++) if (string.Equals(s_Build[i], nameOrPath, StringComparison.OrdinalIgnoreCase)) return i;
            var n = nameOrPath.EndsWith(".unity") ? nameOrPath[..^6] : nameOrPath;
            for (int i = 0; i < s_Build.Count; i++) { var p = s_Build[i][..^Math.Min(6, s_Build[i].Length)]; if (NameOf(s_Build[i]) == n || p.EndsWith("/" + n)) return i; }
            return -1;
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid() || !scene.isLoaded) throw new ArgumentException("Scene is invalid or not loaded.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            MoveToScene(go, scene.id);
        }

        // loading
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Queue(BuildIndexOf(sceneName), mode, sceneName);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => Queue(sceneBuildIndex, mode, "#" + sceneBuildIndex);
        /// <summary>
        /// Only loadSceneMode is read; localPhysicsMode is ignored, so no separate physics scene is
        /// created, unlike Unity.
        /// </summary>
        public static Scene LoadScene(string sceneName, LoadSceneParameters p) { var q = Queue(BuildIndexOf(sceneName), p.loadSceneMode, sceneName); return new Scene(q?.data.handle ?? 0); }
        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => Queue(BuildIndexOf(sceneName), mode, sceneName)?.op;
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters p) => Queue(BuildIndexOf(sceneName), p.loadSceneMode, sceneName)?.op;
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => Queue(sceneBuildIndex, mode, "#" + sceneBuildIndex)?.op;
        static Pending Queue(int index, LoadSceneMode mode, string asked)
        {
            if (index < 0 || index >= s_Build.Count) { Debug.LogError($"Scene '{asked}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded."); return null; }
            var p = new Pending { buildIndex = index, mode = mode, op = new AsyncOperation { m_Progress = 0.9f }, data = NewScene(index, NameOf(s_Build[index]), s_Build[index]) };
            s_Pending.Add(p); return p;
        }
        internal static void ProcessLoads()
        {
            while (s_Pending.Count > 0)
            {
                var p = s_Pending[0]; if (!p.op.allowSceneActivation) return; s_Pending.RemoveAt(0);
                if (p.mode == LoadSceneMode.Single)
                    foreach (var d in s_Loaded.ToArray()) { Engine.DestroyScene(d.handle); s_Loaded.Remove(d); d.loaded = false; s_Scenes.Remove(d.handle); var sc = new Scene(d.handle); Raise(() => sceneUnloaded?.Invoke(sc)); }
                s_Loaded.Add(p.data); p.data.loaded = true; s_LevelLoadTime = Time.time;
                if (p.mode == LoadSceneMode.Single || Get(ActiveHandle) == null) { var old = new Scene(ActiveHandle); ActiveHandle = p.data.handle; Raise(() => activeSceneChanged?.Invoke(old, new Scene(p.data.handle))); }
                var s = new Scene(p.data.handle); Raise(() => sceneLoaded?.Invoke(s, p.mode));
                p.op.Complete();
            }
        }
        public static AsyncOperation UnloadSceneAsync(Scene scene) => Unload(Get(scene.id));
        /// <summary>
        /// The options argument is ignored; Unity uses UnloadAllEmbeddedSceneObjects to also unload
        /// objects embedded in the scene.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions o) => Unload(Get(scene.id));
        public static AsyncOperation UnloadSceneAsync(string sceneName) => Unload(Get(GetSceneByName(sceneName).id) ?? Get(GetSceneByPath(sceneName).id));
        public static AsyncOperation UnloadSceneAsync(int buildIndex) => Unload(Get(GetSceneByBuildIndex(buildIndex).id));
        static AsyncOperation Unload(Data d)
        {
            if (d == null || !s_Loaded.Contains(d)) { Debug.LogError("Scene to unload is invalid"); return null; }
            if (s_Loaded.Count <= 1) { Debug.LogWarning("Unloading the last loaded scene is not supported."); return null; }
            Engine.DestroyScene(d.handle); s_Loaded.Remove(d); d.loaded = false; var sc = new Scene(d.handle);
            if (ActiveHandle == d.handle) { var next = s_Loaded[0]; ActiveHandle = next.handle; Raise(() => activeSceneChanged?.Invoke(sc, new Scene(next.handle))); }
            s_Scenes.Remove(d.handle); Raise(() => sceneUnloaded?.Invoke(sc));
            // Scene objects are destroyed and every event is raised before this returns, so the
            // operation is already complete; in Unity the unload finishes in a later frame.
            var op = new AsyncOperation(); op.Complete(); return op;
        }
        public static Scene CreateScene(string sceneName) { var d = NewScene(-1, sceneName, ""); d.loaded = true; s_Loaded.Add(d); return new Scene(d.handle); }
        internal static bool CanLoad(string nameOrPath) => BuildIndexOf(nameOrPath) >= 0;
    }

    public static class SceneUtility
    {
        public static int GetBuildIndexByScenePath(string path) => SceneManager.BuildIndexOf(path);
    }
}
