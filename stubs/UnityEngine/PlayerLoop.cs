// Stand-in for the Unity engine: the player loop (boot, per-frame phases), Time, coroutines and yield instructions, AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
namespace UnityEngine
{
    public static class Time
    {
        internal static float s_Time, s_Delta, s_Unscaled, s_UnscaledDelta, s_FixedTime; internal static double s_TimeD; internal static int s_Frame;
        public static float time => s_Time; public static double timeAsDouble => s_TimeD;
        public static float deltaTime => s_Delta; public static float unscaledDeltaTime => s_UnscaledDelta;
        public static float unscaledTime => s_Unscaled; public static double unscaledTimeAsDouble => s_Unscaled;
        /// <summary>
        /// Unlike Unity, where realtimeSinceStartup follows the wall clock, this stub returns the
        /// same simulated unscaled time that advances by PlayerLoopHost.FrameStep each frame, so it
        /// stays independent of real elapsed time.
        /// </summary>
        public static float realtimeSinceStartup => s_Unscaled; public static double realtimeSinceStartupAsDouble => s_Unscaled;
        public static float timeSinceLevelLoad => s_Time - SceneManager.s_LevelLoadTime;
        public static int frameCount => s_Frame;
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime => s_FixedTime; public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        /// <summary>
        /// Stored only: Step never clamps deltaTime to this value, unlike Unity, which caps the
        /// frame delta at maximumDeltaTime.
        /// </summary>
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        /// <summary>
        /// Returns the raw deltaTime, where Unity gives a smoothed average of recent deltas.
        /// </summary>
        public static float smoothDeltaTime => s_Delta;
        public static bool inFixedTimeStep { get; internal set; }
        /// <summary>
        /// Stored and otherwise ignored by this stub; in Unity, a nonzero value makes time advance
        /// by 1/captureFramerate each frame.
        /// </summary>
        public static int captureFramerate { get; set; }
    }

    /// <summary>Hosting API used by the player executable: boots the game assembly and runs frames.</summary>
    public static class PlayerLoopHost
    {
        public static float FrameStep { get; set; } = 1f / 60f;
        public static bool QuitRequested => Host.s_Quit;
        /// <summary>True while a UnityWebRequest is in flight (a host may pace frames to real time then).</summary>
        public static bool WaitingOnNetwork => Host.s_WebPending;
        public static string DataFolder => Host.s_DataFolder;
        /// <summary>Runs [RuntimeInitializeOnLoadMethod] methods in Unity's order around loading the first scene of BuildScenes.txt.</summary>
        public static void Boot(Assembly game, string dataFolder) => Host.Boot(game, dataFolder);
        /// <summary>Runs one frame; returns false once Application.Quit was called (OnApplicationQuit already sent).</summary>
        public static bool Step() => Host.Step();
        /// <summary>Sends OnApplicationQuit/quitting (if not yet sent) e.g. when the host stops at its time limit.</summary>
        public static void Shutdown() => Host.SendQuit();
        public static void SetFocus(bool focused) => Host.SetFocus(focused);
    }

    internal static class Host
    {
        internal static bool s_Quit, s_QuitSent, s_Focused = true, s_WebPending; internal static string s_DataFolder = AppContext.BaseDirectory; static float s_FixedAcc;
        static readonly List<(Coroutine c, int frame)> s_EndOfFrame = new List<(Coroutine, int)>();
        static Action s_GuiHook, s_GuiScriptHook, s_InputHook; static bool s_HooksLooked;
        static void Hooks()
        {
            if (s_HooksLooked) return; s_HooksLooked = true; var asm = typeof(Host).Assembly; const BindingFlags f = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            Action Hook(string type, string name) { var m = asm.GetType(type)?.GetMethod(name, f, null, Type.EmptyTypes, null); return m == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), m); }
            s_InputHook = Hook("UnityEngine.UnityHostInput", "NewFrame"); s_GuiHook = Hook("UnityEngine.GUI", "BeginFrameGUI"); s_GuiScriptHook = Hook("UnityEngine.GUI", "BeginOnGUI");
        }
        // Every [RuntimeInitializeOnLoadMethod] of the game, found in one pass over its types, in declaration order.
        static List<(MethodInfo m, RuntimeInitializeLoadType type)> InitMethods(Assembly game)
        {
            var ms = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (var t in SafeTypes(game)) foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                { var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>(); if (a != null && m.GetParameters().Length == 0) ms.Add((m, a.loadType)); }
            return ms;
        }
        static void RunInit(List<(MethodInfo m, RuntimeInitializeLoadType type)> init, RuntimeInitializeLoadType type) { foreach (var (m, t) in init) if (t == type) Engine.Call(m, null); }
        static IEnumerable<Type> SafeTypes(Assembly a) { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } }
        internal static void Boot(Assembly game, string dataFolder)
        {
            s_DataFolder = Path.GetFullPath(dataFolder ?? AppContext.BaseDirectory); Application.s_DataPath = s_DataFolder; Application.s_MainThread = Environment.CurrentManagedThreadId;
            SceneManager.ReadBuildList(Path.Combine(s_DataFolder, "BuildScenes.txt"));
            var init = InitMethods(game);
            RunInit(init, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInit(init, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInit(init, RuntimeInitializeLoadType.BeforeSplashScreen);
            SceneManager.BeginFirstScene();
            RunInit(init, RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.FinishFirstScene();
            RunInit(init, RuntimeInitializeLoadType.AfterSceneLoad);
        }
        internal static void SetFocus(bool f)
        {
            if (s_Focused == f) return; s_Focused = f;
            foreach (var mb in Engine.Behaviours()) if (!mb.m_Destroyed && mb.isActiveAndEnabled) { Engine.Call(mb.m_Info.OnApplicationFocus, mb, f, true); Engine.Call(mb.m_Info.OnApplicationPause, mb, !f, true); }
            Application.RaiseFocus(f);
        }
        internal static bool Step()
        {
            if (s_Quit) { SendQuit(); return false; }
            Hooks();
            float dt = PlayerLoopHost.FrameStep; Time.s_Frame++;
            Time.s_UnscaledDelta = dt; Time.s_Unscaled += dt; Time.s_Delta = dt * Time.timeScale; Time.s_Time += Time.s_Delta; Time.s_TimeD += Time.s_Delta;
            try { s_InputHook?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            s_WebPending = Networking.UnityWebRequest.Poll();
            SceneManager.ProcessLoads();
            Engine.RunStarts();
            s_FixedAcc += Time.s_Delta; Time.inFixedTimeStep = true;
            while (Time.fixedDeltaTime > 0 && s_FixedAcc >= Time.fixedDeltaTime)
            {
                s_FixedAcc -= Time.fixedDeltaTime; Time.s_FixedTime += Time.fixedDeltaTime;
                foreach (var mb in Engine.Behaviours()) if (mb.m_Info.FixedUpdate != null && Live(mb)) Engine.Call(mb.m_Info.FixedUpdate, mb);
                Physics.Simulate(Time.fixedDeltaTime);
                ResumeCoroutines(Coroutine.Kind.Fixed);
            }
            Time.inFixedTimeStep = false;
            Engine.RunStarts();
            foreach (var mb in Engine.Behaviours()) if (mb.m_Info.Update != null && Live(mb)) Engine.Call(mb.m_Info.Update, mb);
            Engine.RunInvokes();
            ResumeCoroutines(Coroutine.Kind.Frame);
            Engine.RunStarts();
            foreach (var mb in Engine.Behaviours()) if (mb.m_Info.LateUpdate != null && Live(mb)) Engine.Call(mb.m_Info.LateUpdate, mb);
            try { s_GuiHook?.Invoke(); } catch (Exception e) { Debug.LogException(e); }
            // Each live OnGUI is called once per frame here, whereas Unity may call OnGUI several
            // times a frame, once for each GUI event such as layout and repaint.
            foreach (var mb in Engine.Behaviours()) if (mb.m_Info.OnGUI != null && Live(mb)) { try { s_GuiScriptHook?.Invoke(); } catch (Exception e) { Debug.LogException(e); } Engine.Call(mb.m_Info.OnGUI, mb); }
            ResumeCoroutines(Coroutine.Kind.EndOfFrame);
            Engine.ProcessDestroys();
            if (s_Quit) { SendQuit(); return false; }
            return true;
        }
        static bool Live(MonoBehaviour mb) => !mb.m_Destroyed && mb.m_OnEnabled && mb.m_Started;
        static void ResumeCoroutines(Coroutine.Kind phase)
        {
            var list = Engine.s_Coroutines; if (list.Count == 0) return;
            foreach (var c in list.ToArray()) { if (c.m_Done) continue; if (c.Ready(phase)) c.Advance(); }
            list.RemoveAll(c => c.m_Done);
        }
        internal static void SendQuit()
        {
            if (s_QuitSent) return; s_QuitSent = true; s_Quit = true;
            foreach (var mb in Engine.Behaviours()) if (!mb.m_Destroyed && mb.m_OnEnabled) Engine.Call(mb.m_Info.OnApplicationQuit, mb);
            Application.RaiseQuitting();
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_Until = -1; public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting { get { if (m_Until < 0) m_Until = Time.realtimeSinceStartup + waitTime; if (Time.realtimeSinceStartup < m_Until) return true; m_Until = -1; return false; } }
        public override void Reset() { m_Until = -1; }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> m_P; public WaitUntil(Func<bool> predicate) { m_P = predicate; } public override bool keepWaiting => !m_P(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> m_P; public WaitWhile(Func<bool> predicate) { m_P = predicate; } public override bool keepWaiting => m_P(); }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_Done; internal float m_Progress; Action<AsyncOperation> m_Completed;
        public bool isDone => m_Done;
        public float progress => m_Done ? 1f : m_Progress;
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed { add { if (m_Done) value?.Invoke(this); else m_Completed += value; } remove { m_Completed -= value; } }
        internal void Complete() { if (m_Done) return; m_Done = true; m_Progress = 1; var c = m_Completed; m_Completed = null; try { c?.Invoke(this); } catch (Exception e) { Debug.LogException(e); } }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Kind { Frame, Fixed, EndOfFrame }
        internal readonly MonoBehaviour m_Owner; internal readonly IEnumerator m_Root; internal readonly string m_Method; internal bool m_Done;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        object m_Wait; int m_Frame; float m_Until; Kind m_Kind;
        internal Coroutine(MonoBehaviour owner, IEnumerator root, string method) { m_Owner = owner; m_Root = root; m_Method = method; m_Stack.Push(root); }
        internal void Stop() { if (m_Done) return; m_Done = true; m_Owner.m_Coroutines?.Remove(this); }
        internal bool Ready(Kind phase)
        {
            if (m_Owner.m_Destroyed) { Stop(); return false; }
            if (phase != m_Kind || m_Frame >= Time.frameCount && m_Kind == Kind.Frame) return false;
            switch (m_Wait)
            {
                case WaitForSeconds _: return Time.time >= m_Until;
                case Coroutine c: return c.m_Done;
                case AsyncOperation op: return op.isDone;
                case CustomYieldInstruction cy: return !cy.keepWaiting;
                default: return true;
            }
        }
        internal void Advance()
        {
            while (!m_Done)
            {
                var top = m_Stack.Peek(); bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, m_Owner); Stop(); return; }
                if (m_Done) return;
                if (!moved) { m_Stack.Pop(); if (m_Stack.Count == 0) { Stop(); return; } continue; }
                var y = top.Current; m_Wait = y; m_Frame = Time.frameCount; m_Kind = Kind.Frame;
                switch (y)
                {
                    case WaitForSeconds w: m_Until = Time.time + w.m_Seconds; return;
                    case WaitForFixedUpdate _: m_Kind = Kind.Fixed; return;
                    case WaitForEndOfFrame _: m_Kind = Kind.EndOfFrame; return;
                    case Coroutine _: case AsyncOperation _: case CustomYieldInstruction _: return;
                    case IEnumerator e: m_Wait = null; m_Stack.Push(e); continue;
                    default: return;
                }
            }
        }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
}
