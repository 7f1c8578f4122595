// Stand-in for the Unity engine's ParticleSystem: modules hold their values (struct handles onto the system's state, as in Unity);
// Play/Stop/Pause/Clear/Emit keep the playing state and particle count; nothing is simulated or drawn.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public Mesh mesh { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; } public float constant { get; set; } public float constantMin { get; set; } public float constantMax { get; set; }
            public AnimationCurve curve { get; set; } public float curveMultiplier { get; set; }
            public MinMaxCurve(float constant) : this() { this.constant = constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(time) * curveMultiplier : mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, 0.5f) : constant;
            internal float Max => mode == ParticleSystemCurveMode.TwoConstants ? constantMax : mode == ParticleSystemCurveMode.Curve ? curveMultiplier : constant;
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; } public Color color { get; set; } public Color colorMin { get; set; } public Color colorMax { get; set; } public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) : this() { this.color = colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; color = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        public struct Burst
        {
            public float time { get; set; } public MinMaxCurve count { get; set; } public int cycleCount { get; set; }
            public Burst(float time, short count) : this(time, (float)count) { }
            public Burst(float time, float count) : this() { this.time = time; this.count = count; cycleCount = 1; }
            public Burst(float time, MinMaxCurve count) : this() { this.time = time; this.count = count; cycleCount = 1; }
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; } public Vector3 velocity { get; set; } public float startSize { get; set; } public float startLifetime { get; set; } public Color32 startColor { get; set; }
            public float rotation { get; set; }
        }

        internal sealed class State
        {
            public float duration = 5f, gravityModifier, rate = 10f, shapeRadius = 1f, shapeAngle = 25f; public bool loop = true, playOnAwake = true, mainEnabled = true, emissionEnabled = true, shapeEnabled = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, rateOverTime = 10f, sizeOverLifetime = 1f, velX = 0f, velY = 0f, velZ = 0f, frameOverTime = 0f;
            public MinMaxGradient startColor = Color.white, colorOverLifetime = Color.white; public Color endColor = Color.white;
            public int maxParticles = 1000; public ParticleSystemSimulationSpace simulationSpace, velocitySpace; public ParticleSystemCullingMode cullingMode; public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; public Vector3 shapeRotation, shapePosition, shapeScale = Vector3.one;
            public bool colorEnabled, sizeEnabled, velocityEnabled, sheetEnabled; public int tilesX = 1, tilesY = 1, cycleCount = 1; public ParticleSystemAnimationType animation; public ParticleSystemAnimationMode sheetMode;
            public Burst[] bursts = new Burst[0];
        }
        readonly State s = new State();
        /// <summary>
        /// count changes only through Emit, Clear and a Stop that clears: rateOverTime and bursts
        /// add nothing while playing, and particles never die of age, whereas Unity emits by rate
        /// and bursts and removes particles when their lifetime ends.
        /// </summary>
        bool playing, paused; float startedAt; int count;

        public struct MainModule
        {
            readonly State s; internal MainModule(State s) { this.s = s; }
            public bool enabled { get => s.mainEnabled; set => s.mainEnabled = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            /// <summary>
            /// Only the constant of the assigned curve is kept, so a curve or a two-constants value
            /// reads back as a plain constant; Unity keeps the whole MinMaxCurve.
            /// </summary>
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value.constant; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
        }
        public struct EmissionModule
        {
            readonly State s; internal EmissionModule(State s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public void SetBursts(Burst[] bursts) => s.bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
        }
        public struct ShapeModule
        {
            readonly State s; internal ShapeModule(State s) { this.s = s; }
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.shapeRadius; set => s.shapeRadius = value; }
            public float angle { get => s.shapeAngle; set => s.shapeAngle = value; }
            public Vector3 rotation { get => s.shapeRotation; set => s.shapeRotation = value; }
            public Vector3 position { get => s.shapePosition; set => s.shapePosition = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly State s; internal ColorOverLifetimeModule(State s) { this.s = s; }
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorOverLifetime; set => s.colorOverLifetime = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly State s; internal SizeOverLifetimeModule(State s) { this.s = s; }
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeOverLifetime; set => s.sizeOverLifetime = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            readonly State s; internal VelocityOverLifetimeModule(State s) { this.s = s; }
            public bool enabled { get => s.velocityEnabled; set => s.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.velocitySpace; set => s.velocitySpace = value; }
            public MinMaxCurve x { get => s.velX; set => s.velX = value; }
            public MinMaxCurve y { get => s.velY; set => s.velY = value; }
            public MinMaxCurve z { get => s.velZ; set => s.velZ = value; }
        }
        public struct TextureSheetAnimationModule
        {
            readonly State s; internal TextureSheetAnimationModule(State s) { this.s = s; }
            public bool enabled { get => s.sheetEnabled; set => s.sheetEnabled = value; }
            public ParticleSystemAnimationMode mode { get => s.sheetMode; set => s.sheetMode = value; }
            public int numTilesX { get => s.tilesX; set => s.tilesX = value; }
            public int numTilesY { get => s.tilesY; set => s.tilesY = value; }
            public ParticleSystemAnimationType animation { get => s.animation; set => s.animation = value; }
            public int cycleCount { get => s.cycleCount; set => s.cycleCount = value; }
            public MinMaxCurve frameOverTime { get => s.frameOverTime; set => s.frameOverTime = value; }
        }

        public MainModule main => new MainModule(s);
        public EmissionModule emission => new EmissionModule(s);
        public ShapeModule shape => new ShapeModule(s);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(s);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(s);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(s);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(s);

        // A system added at run time plays at once when playOnAwake is set (the default), as in Unity.
        public ParticleSystem() { playing = true; startedAt = Time.time; }
        // A non-looping system stops by itself once its duration and its particles' lifetime have passed.
        public bool isPlaying => playing && !paused && (s.loop || Time.time - startedAt < s.duration + s.startLifetime.Max);
        public bool isPaused => paused;
        /// <summary>
        /// Once stopped rather than paused this reads 0, even while emitted particles would still
        /// be alive, and the kept count shows again after Play; Unity goes on reporting live
        /// particles after a Stop with StopEmitting.
        /// </summary>
        public int particleCount => isPlaying || paused ? count : 0;
        public float time => playing ? (Time.time - startedAt) % Mathf.Max(0.0001f, s.duration) : 0f;
        ParticleSystem[] Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Targets(withChildren)) { if (!p.paused || !p.playing) p.startedAt = Time.time; p.playing = true; p.paused = false; } }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { foreach (var p in Targets(withChildren)) { p.playing = p.paused = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.count = 0; } }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var p in Targets(withChildren)) if (p.playing) p.paused = true; }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Targets(withChildren)) p.count = 0; }
        public void Emit(int count) { this.count = Math.Min(s.maxParticles, this.count + Math.Max(0, count)); }
        /// <summary>
        /// The parameters are ignored and only count is added, capped at maxParticles; Unity gives
        /// the emitted particles these positions, velocities, sizes, lifetimes, colors and
        /// rotations.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { foreach (var p in Targets(withChildren)) if (p.isPlaying || p.paused) return true; return false; }
    }
}
