// Stand-in for the Unity engine's render pipeline API (UnityEngine.Rendering, .Universal, .RenderGraphModule) and profiling (UnityEngine.Profiling, Unity.Profiling):
// state holders; passes are queued but nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum BlendOp { Add = 0, Subtract = 1, ReverseSubtract = 2, Min = 3, Max = 4 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
    [Flags] public enum ShaderPropertyFlags { None = 0, HideInInspector = 1, PerRendererData = 2, NoScaleOffset = 4, Normal = 8, HDR = 16, Gamma = 32, NonModifiableTextureData = 64, MainTexture = 128, MainColor = 256 }

    public struct ScriptableRenderContext { }
    public class ContextContainer { }
    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        static RenderPipelineAsset pipeline;
        // The game is built for URP, so its pipeline asset is a Universal one.
        public static RenderPipelineAsset currentRenderPipeline => pipeline ??= ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>();
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        // The player's render step: each enabled camera, by depth, raises begin/endCameraRendering (nothing is drawn).
        internal static void RenderCameras()
        {
            var cams = new List<Camera>(Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID)); cams.RemoveAll(c => !c.isActiveAndEnabled); cams.Sort((a, b) => a.depth.CompareTo(b.depth));
            // Passes queued with EnqueuePass are dropped here without RecordRenderGraph being
            // called on them; URP records each enqueued pass into that camera's render graph.
            foreach (var c in cams) { beginCameraRendering?.Invoke(default, c); c.GetUniversalPasses()?.Clear(); endCameraRendering?.Invoke(default, c); }
        }
    }
    static class CameraPasses { internal static List<Universal.ScriptableRenderPass> GetUniversalPasses(this Camera c) => Universal.CameraExtensions.Data(c, false)?.scriptableRenderer.queued; }
}

namespace UnityEngine.Rendering.RenderGraphModule
{
    public class RenderGraph { public string name { get; } = "RenderGraph"; }
    public interface IRenderGraphRecorder { void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData); }
}

namespace UnityEngine.Rendering.Universal
{
    using UnityEngine.Rendering.RenderGraphModule;
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
    public enum AntialiasingQuality { Low = 0, Medium = 1, High = 2 }
    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }
    public enum RenderPassEvent { BeforeRendering = 0, BeforeRenderingOpaques = 250, AfterRenderingOpaques = 300, BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, AfterRendering = 1000 }
    [Flags] public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }

    public abstract class ScriptableRenderPass : IRenderGraphRecorder
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        public ScriptableRenderPassInput input { get; private set; }
        public void ConfigureInput(ScriptableRenderPassInput passInput) => input = passInput;
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }
    public abstract class ScriptableRenderer { internal readonly List<ScriptableRenderPass> queued = new List<ScriptableRenderPass>(); public void EnqueuePass(ScriptableRenderPass pass) { if (pass != null) queued.Add(pass); } }
    public sealed class UniversalRenderer : ScriptableRenderer { }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
    }

    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public ScriptableRenderer scriptableRenderer { get; } = new UniversalRenderer();
    }

    public static class CameraExtensions
    {
        internal static UniversalAdditionalCameraData Data(Camera camera, bool create) { var d = camera.GetComponent<UniversalAdditionalCameraData>(); return d != null || !create ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>(); }
        // As in URP: the camera's additional data component, added when missing.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) => Data(camera, true);
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name) { }
        public static void BeginSample(string name, Object targetObject) { }
        public static void EndSample() { }
        /// <summary>
        /// Reports the managed heap size from the .NET garbage collector without forcing a
        /// collection; Unity reports memory held by its native allocators, so the figures are not
        /// comparable.
        /// </summary>
        public static long GetTotalAllocatedMemoryLong() => GC.GetTotalMemory(false);
    }
}

namespace Unity.Profiling
{
    public readonly struct ProfilerCategory
    {
        readonly string name;
        public ProfilerCategory(string categoryName) { name = categoryName; }
        public string Name => name;
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
        public static ProfilerCategory Physics => new ProfilerCategory("Physics");
    }
    [Flags] public enum ProfilerRecorderOptions { None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4, WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64, Default = 24 }
    // The stand-in has no profiler counters: a recorder is never valid and holds no samples.
    public struct ProfilerRecorder : IDisposable
    {
        public bool Valid => false;
        public int Count => 0;
        public long LastValue => 0;
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) => new ProfilerRecorder();
        public void Dispose() { }
    }
}
