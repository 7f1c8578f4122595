// Stand-in for the Unity engine: Application, Debug, PlayerPrefs, SystemInfo, inspector/behaviour attributes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }
    public enum SystemLanguage { English = 10, Turkish = 37, Unknown = 43 }
    public enum NetworkReachability { NotReachable = 0, ReachableViaCarrierDataNetwork = 1, ReachableViaLocalAreaNetwork = 2 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        internal static string s_DataPath = AppContext.BaseDirectory;
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action<bool> focusChanged;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        /// <summary>
        /// Fixed here: isPlaying is always true and isEditor always false, whereas Unity reports
        /// the real play and Editor state.
        /// </summary>
        public static bool isPlaying => true; public static bool isEditor => false; public static bool isBatchMode => false; public static bool isMobilePlatform => false; public static bool isConsolePlatform => false;
        public static bool isFocused => Host.s_Focused;
        /// <summary>
        /// Only the three player values are ever returned here; Unity returns an Editor value such
        /// as WindowsEditor when running in the Editor.
        /// </summary>
        public static RuntimePlatform platform => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static string productName { get; set; } = "DORROBEX ONLINE";
        public static string companyName => "Bradaza";
        public static string identifier => "com.bradaza.dorrobexonline";
        public static string version => typeof(Host).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        public static string unityVersion => "6000.0.0f1-standin";
        public static string buildGUID => "";
        /// <summary>
        /// Uses the program's base directory, unlike a Unity player, whose dataPath is its separate
        /// data folder.
        /// </summary>
        public static string dataPath => s_DataPath.TrimEnd('/', '\\');
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        public static string temporaryCachePath { get { var p = Path.Combine(Path.GetTempPath(), companyName, productName); Directory.CreateDirectory(p); return p; } }
        public static string persistentDataPath
        {
            get
            {
                string b = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(b)) b = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
                // Off Windows the folder comes from the local application-data folder, unlike
                // Unity on Linux, which uses a unity3d folder under the user's config directory.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) b = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE") ?? b, "AppData", "LocalLow");
                var p = Path.Combine(b, companyName, productName); Directory.CreateDirectory(p); return p;
            }
        }
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; } = true;
        /// <summary>
        /// Only Turkish or English is reported here; Unity reports the system's actual language.
        /// </summary>
        public static SystemLanguage systemLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? SystemLanguage.Turkish : SystemLanguage.English;
        /// <summary>
        /// Always reports a local-network connection, whereas Unity reports the real reachability,
        /// including NotReachable.
        /// </summary>
        public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
        public static bool CanStreamedLevelBeLoaded(string levelName) => SceneManagement.SceneManager.CanLoad(levelName);
        public static bool CanStreamedLevelBeLoaded(int levelIndex) => levelIndex >= 0 && levelIndex < SceneManagement.SceneManager.sceneCountInBuildSettings;
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null) foreach (Func<bool> f in wantsToQuit.GetInvocationList()) if (!f()) return;
            ExitCode = exitCode; Host.s_Quit = true;
        }
        public static int ExitCode { get; private set; }
        public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); try { var psi = new System.Diagnostics.ProcessStartInfo(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? url : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "open" : "xdg-open") { UseShellExecute = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) }; if (!psi.UseShellExecute) psi.ArgumentList.Add(url); System.Diagnostics.Process.Start(psi); } catch (Exception) { } }
        internal static void RaiseFocus(bool f) { try { focusChanged?.Invoke(f); } catch (Exception e) { Debug.LogException(e); } }
        internal static void RaiseQuitting() { try { quitting?.Invoke(); } catch (Exception e) { Debug.LogException(e); } }
        [ThreadStatic] static bool t_InLog; internal static int s_MainThread = Environment.CurrentManagedThreadId;
        internal static void RaiseLog(string msg, string stack, LogType type)
        {
            if (t_InLog) return; t_InLog = true;
            try { if (Environment.CurrentManagedThreadId == s_MainThread) logMessageReceived?.Invoke(msg, stack, type); logMessageReceivedThreaded?.Invoke(msg, stack, type); } catch (Exception) { } finally { t_InLog = false; }
        }
    }

    public static class Debug
    {
        static readonly object s_Lock = new object();
        /// <summary>
        /// Always false here; Unity returns true in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;
        public static bool developerConsoleVisible { get; set; }
        static void Write(LogType type, object message, string stack = "")
        {
            string text = message is null ? "Null" : message.ToString(); string prefix = type switch { LogType.Error => "[Error] ", LogType.Assert => "[Assert] ", LogType.Warning => "[Warning] ", LogType.Exception => "[Exception] ", _ => "[Log] " };
            lock (s_Lock) Console.Out.WriteLine(prefix + text);
            Application.RaiseLog(text, stack ?? "", type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception is null ? "Null" : exception.GetType().FullName + ": " + exception.Message + (exception.StackTrace is string st ? "\n" + string.Join("\n", st.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => !l.TrimStart().StartsWith("at System.Reflection.") && !l.TrimStart().StartsWith("at UnityEngine.Engine.Call("))) : ""), exception?.StackTrace);
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogAssertion(object message) => Write(LogType.Assert, message);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void Assert(bool condition, string message) { if (!condition) Write(LogType.Assert, message); }
        /// <summary>
        /// These three are empty here; in Unity, DrawLine and DrawRay draw lines in the Scene view
        /// and Break pauses the Editor.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true) { }
        public static void Break() { }
    }

    /// <summary>
    /// Values are kept in a PlayerPrefs.json file under persistentDataPath and saved again on
    /// process exit. Unity on Windows keeps PlayerPrefs in the registry.
    /// </summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, JsonElement> s_Data; static readonly object s_Lock = new object();
        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, JsonElement> Data
        {
            get
            {
                if (s_Data != null) return s_Data; s_Data = new Dictionary<string, JsonElement>();
                try { if (File.Exists(FilePath)) s_Data = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? s_Data; } catch (Exception e) { Debug.LogWarning("PlayerPrefs file unreadable, starting empty: " + e.Message); }
                return s_Data;
            }
        }
        static void Set(string key, object v) { lock (s_Lock) Data[key] = JsonSerializer.SerializeToElement(v); }
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue = 0) { lock (s_Lock) return Data.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var i) ? i : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { lock (s_Lock) return Data.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetSingle() : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { lock (s_Lock) return Data.TryGetValue(key, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : defaultValue; }
        public static bool HasKey(string key) { lock (s_Lock) return Data.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (s_Lock) Data.Remove(key); }
        public static void DeleteAll() { lock (s_Lock) Data.Clear(); }
        public static void Save()
        {
            lock (s_Lock)
            {
                var tmp = FilePath + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                File.Move(tmp, FilePath, true);
            }
        }
        static PlayerPrefs() { AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { if (s_Data != null) Save(); } catch (Exception) { } }; }
    }

    public static class SystemInfo
    {
        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// Reports the memory available to the .NET runtime, not the physical RAM Unity reports.
        /// </summary>
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        /// <summary>
        /// The graphics values are fixed here, with no device, no memory and the Null device type;
        /// Unity reports the actual GPU.
        /// </summary>
        public static string graphicsDeviceName => "Headless (no GPU)";
        public static int graphicsMemorySize => 0;
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        /// <summary>
        /// The machine name is used here, whereas Unity derives this identifier from the hardware.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => RuntimeInformation.OSArchitecture.ToString();
        public static bool supportsInstancing => false;
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    public abstract class PropertyAttribute : Attribute { public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : PropertyAttribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : PropertyAttribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : PropertyAttribute { public readonly int minLines, maxLines; public TextAreaAttribute() : this(3, 3) { } public TextAreaAttribute(int minLines, int maxLines) { this.minLines = minLines; this.maxLines = maxLines; } }
    /// <summary>
    /// The line count is ignored here; Unity's MultilineAttribute stores it for the inspector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class MultilineAttribute : PropertyAttribute { public MultilineAttribute(int lines = 3) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class SpaceAttribute : PropertyAttribute { public readonly float height; public SpaceAttribute() : this(8) { } public SpaceAttribute(float height) { this.height = height; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Class, Inherited = false)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    /// <summary>
    /// Several attributes from here on ignore their constructor arguments (menu names, URLs,
    /// display names, HDR flags), which Unity keeps.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string menuName { get; set; } public string fileName { get; set; } public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } public ContextMenu(string itemName, bool isValidateFunction) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class ContextMenuItemAttribute : PropertyAttribute { public ContextMenuItemAttribute(string name, string function) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class SelectionBaseAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class HelpURLAttribute : Attribute { public HelpURLAttribute(string url) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class DelayedAttribute : PropertyAttribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class ColorUsageAttribute : PropertyAttribute { public ColorUsageAttribute(bool showAlpha) { } public ColorUsageAttribute(bool showAlpha, bool hdr) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class InspectorNameAttribute : PropertyAttribute { public InspectorNameAttribute(string displayName) { } }
}
namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class FormerlySerializedAsAttribute : Attribute { public string oldName { get; } public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; } }
}
namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)] public class PreserveAttribute : Attribute { }
}
