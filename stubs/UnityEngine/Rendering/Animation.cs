// Stand-in for the Unity engine's animation and audio objects (Animator, AnimationClip, controllers, playables, AudioSource/Clip/Listener):
// parameters, states, times and weights are kept and advance with game time; no pose is evaluated and no sound is played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, Fixed = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum HumanBodyBones { Hips = 0, Head = 10, LeftHand = 17, RightHand = 18 }

    public class Motion : Object { }
    public sealed class AnimationClip : Motion
    {
        public float length { get; set; }
        public bool legacy { get; set; }
        /// <summary>
        /// Judged here only by a nonpositive length; Unity reports whether the clip has any curves.
        /// </summary>
        public bool empty => length <= 0f;
        public bool isLooping { get; set; }
        public WrapMode wrapMode { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
        public void AddEvent(AnimationEvent evt) { var l = new List<AnimationEvent>(events) { evt }; events = l.ToArray(); }
    }
    public sealed class AnimationEvent { public float time { get; set; } }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }
    /// <summary>
    /// Always true in this stub, whereas Unity reports whether the avatar was actually set up
    /// correctly.
    /// </summary>
    public sealed class Avatar : Object { public bool isHuman { get; set; } public bool isValid => true; }
    public sealed class AvatarMask : Object
    {
        readonly List<(string path, bool active)> transforms = new List<(string, bool)>();
        public int transformCount { get => transforms.Count; set { while (transforms.Count < value) transforms.Add(("", true)); if (transforms.Count > value) transforms.RemoveRange(value, transforms.Count - value); } }
        public void SetTransformPath(int index, string path) => transforms[index] = (path, transforms[index].active);
        public void SetTransformActive(int index, bool value) => transforms[index] = (transforms[index].path, value);
    }
    public sealed class AnimatorControllerParameter { public string name { get; set; } public AnimatorControllerParameterType type { get; set; } public int nameHash => Animator.StringToHash(name); }
    public struct AnimatorClipInfo { public AnimationClip clip { get; set; } public float weight { get; set; } }
    public struct AnimatorStateInfo
    {
        internal int full, shortHash; internal float norm, len, spd; internal bool looping;
        public int shortNameHash => shortHash; public int nameHash => full;
        public float normalizedTime => norm; public float length => len; public float speed => spd; public bool loop => looping;
    }

    // The controller's states are its clips (a state is named after its clip, on "Base Layer"); parameters are those the game sets.
    public sealed class Animator : Behaviour
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>(); readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        readonly HashSet<int> triggers = new HashSet<int>(); readonly Dictionary<int, AnimatorControllerParameter> known = new Dictionary<int, AnimatorControllerParameter>();
        RuntimeAnimatorController controller; AnimationClip current; int stateFull, stateShort; float stateTime, lastT = -1f;

        // Unity hashes with CRC32 of the UTF-8 name.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF; foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? "")) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1)); }
            return (int)~crc;
        }
        public RuntimeAnimatorController runtimeAnimatorController { get => controller; set { controller = value; Rebind(); } }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;
        public bool isInitialized => controller != null && isActiveAndEnabled;
        public bool applyRootMotion { get; set; }
        public bool fireEvents { get; set; } = true;
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorControllerParameter[] parameters { get { var l = new List<AnimatorControllerParameter>(known.Values); return l.ToArray(); } }
        void Note(string name, AnimatorControllerParameterType type) { int h = StringToHash(name); if (!known.ContainsKey(h)) known[h] = new AnimatorControllerParameter { name = name, type = type }; }

        public void SetFloat(string name, float value) { Note(name, AnimatorControllerParameterType.Float); floats[StringToHash(name)] = value; }
        public void SetFloat(int id, float value) => floats[id] = value;
        /// <summary>
        /// The damped overloads ignore dampTime and deltaTime and set the value at once, unlike
        /// Unity, which moves the parameter toward the target over time.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) { Note(name, AnimatorControllerParameterType.Int); ints[StringToHash(name)] = value; }
        public void SetInteger(int id, int value) => ints[id] = value;
        /// <summary>
        /// Triggers only collect in a set: no transition ever consumes them, and only ResetTrigger
        /// or Rebind clears them, unlike Unity, where a transition resets the trigger it used.
        /// </summary>
        public void SetTrigger(string name) { Note(name, AnimatorControllerParameterType.Trigger); triggers.Add(StringToHash(name)); }
        public void SetTrigger(int id) => triggers.Add(id);
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => triggers.Remove(id);

        AnimationClip Clip(int hash)
        {
            if (controller == null) return null;
            foreach (var c in controller.animationClips) if (c != null && (StringToHash(c.name) == hash || StringToHash("Base Layer." + c.name) == hash)) return c;
            return null;
        }
        public bool HasState(int layerIndex, int stateID) => layerIndex == 0 && Clip(stateID) != null;
        // Time in the current state advances with game time (scaled by speed) between reads, or by Update(deltaTime).
        void Advance() { float t = updateMode == AnimatorUpdateMode.UnscaledTime ? Time.unscaledTime : Time.time; if (lastT >= 0f && isActiveAndEnabled) stateTime += (t - lastT) * speed; lastT = t; }
        public void Update(float deltaTime) { Advance(); stateTime += deltaTime * speed; }
        public void Rebind() { stateTime = 0f; lastT = -1f; current = null; stateFull = stateShort = 0; triggers.Clear(); if (controller != null && controller.animationClips.Length > 0) Enter(StringToHash("Base Layer." + controller.animationClips[0].name), 0f); }
        void Enter(int hash, float normalizedTime)
        {
            var clip = Clip(hash); if (clip == null) return;
            current = clip; stateFull = StringToHash("Base Layer." + clip.name); stateShort = StringToHash(clip.name);
            Advance(); stateTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * Mathf.Max(clip.length, 1e-4f);
        }
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Enter(stateNameHash, normalizedTime);
        /// <summary>
        /// Crossfades switch state immediately with no blend; the transition duration is ignored,
        /// and the offset is used as the normalized start time.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => Enter(StringToHash(stateName), normalizedTimeOffset);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => Enter(stateHashName, normalizedTimeOffset);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => CrossFadeInFixedTime(StringToHash(stateName), fixedTransitionDuration, layer, fixedTimeOffset);
        /// <summary>
        /// The offset is taken as seconds into the new state, entered at once with no blend.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) { Enter(stateHashName, 0f); stateTime = fixedTimeOffset; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            Advance(); float len = current != null ? current.length : 0f;
            return new AnimatorStateInfo { full = stateFull, shortHash = stateShort, len = len, spd = speed, looping = current != null && current.isLooping, norm = len > 0f ? stateTime / len : 0f };
        }
        /// <summary>
        /// At most one clip, with weight 1, is reported, because this stub never blends states.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => current != null ? new[] { new AnimatorClipInfo { clip = current, weight = 1f } } : new AnimatorClipInfo[0];
        // Humanoid bones are found by name below the animator (no avatar bone map in the stand-in).
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (!isHuman) return null; string key = humanBoneId.ToString().ToLowerInvariant();
            foreach (var t in GetComponentsInChildren<Transform>(true)) { var n = t.name.ToLowerInvariant().Replace(" ", "").Replace("_", "").Replace(".", ""); if (n.EndsWith(key) || n.EndsWith(key.Replace("right", "r")) || n.EndsWith(key.Replace("left", "l"))) return t; }
            return null;
        }
    }

    /// <summary>
    /// LoadAudioData loads nothing and always reports success.
    /// </summary>
    public sealed class AudioClip : Object { public float length { get; set; } public int frequency { get; set; } = 44100;  public bool LoadAudioData() => true; }
    public sealed class AudioListener : Behaviour { public static float volume { get; set; } = 1f; public static bool pause { get; set; } }
    public sealed class AudioSource : Behaviour
    {
        float startedAt; bool playing;
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        // Playing lasts the clip's length (at pitch) unless looping, as Unity reports it.
        public bool isPlaying => playing && clip != null && (loop || (Time.time - startedAt) * Mathf.Abs(pitch) < clip.length);
        /// <summary>
        /// Elapsed game time since Play, neither wrapped for looping clips nor scaled by pitch,
        /// unlike Unity's playback position within the clip.
        /// </summary>
        public float time => playing ? Time.time - startedAt : 0f;
        public void Play() { playing = clip != null; startedAt = Time.time; }
        public void Stop() => playing = false;
        /// <summary>
        /// Pause acts like Stop: no position is kept and there is no UnPause, so a later Play
        /// starts again from zero.
        /// </summary>
        public void Pause() => playing = false;
    }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }
    public enum PlayState { Paused = 0, Playing = 1 }
    // A playable node of a graph: time, speed, play state and weighted inputs.
    public sealed class PlayableHandle
    {
        internal PlayableGraph.Data graph; internal double time; internal double speed = 1; internal PlayState state = PlayState.Playing; internal bool destroyed;
        internal readonly List<(PlayableHandle input, float weight)> inputs = new List<(PlayableHandle, float)>(); internal AnimationClip clip; internal bool footIK = true; internal readonly HashSet<int> additive = new HashSet<int>();
        internal bool Valid => !destroyed && graph != null && !graph.destroyed;
        internal void Sync() => graph.Sync();
    }
    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { }

    public struct PlayableGraph
    {
        internal sealed class Data
        {
            public string name; public bool destroyed, playing; public DirectorUpdateMode mode = DirectorUpdateMode.GameTime; public float last = -1f;
            public readonly List<PlayableHandle> nodes = new List<PlayableHandle>();
            // With GameTime/UnscaledGameTime a playing graph advances its playing nodes as frames pass.
            public void Sync()
            {
                // DSPClock is handled like GameTime here and follows Time.time, where Unity would
                // drive it from the audio DSP clock.
                if (mode == DirectorUpdateMode.Manual) return; float t = mode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledTime : Time.time;
                if (playing && last >= 0f) Advance(t - last); last = t;
            }
            public void Advance(double dt) { foreach (var n in nodes) if (!n.destroyed && n.state == PlayState.Playing) n.time += dt * n.speed; }
        }
        internal Data data;
        public static PlayableGraph Create() => Create(null);
        public static PlayableGraph Create(string name) => new PlayableGraph { data = new Data { name = name } };
        public bool IsValid() => data != null && !data.destroyed;
        public bool IsPlaying() => IsValid() && data.playing;
        public void Play() { if (!IsValid()) return; data.Sync(); data.playing = true; data.last = data.mode == DirectorUpdateMode.UnscaledGameTime ? Time.unscaledTime : Time.time; }
        public void Stop() { if (!IsValid()) return; data.Sync(); data.playing = false; }
        public void Destroy() { if (data != null) data.destroyed = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { data.Sync(); data.mode = value; }
        public void Evaluate() => Evaluate(0f);
        public void Evaluate(float deltaTime) { if (!IsValid()) return; data.Sync(); data.Advance(deltaTime); }
        internal PlayableHandle Add(AnimationClip clip, int inputs) { var h = new PlayableHandle { graph = data, clip = clip }; for (int i = 0; i < inputs; i++) h.inputs.Add((null, 0f)); data.nodes.Add(h); return h; }
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            var d = destination.GetHandle(); if (d == null || !d.Valid) return false;
            while (d.inputs.Count <= destinationInputPort) d.inputs.Add((null, 0f));
            if (d.inputs[destinationInputPort].input != null) return false;
            d.inputs[destinationInputPort] = (source.GetHandle(), d.inputs[destinationInputPort].weight); return true;
        }
        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable { var h = input.GetHandle(); if (h != null && inputPort < h.inputs.Count) h.inputs[inputPort] = (null, h.inputs[inputPort].weight); }
        public void DestroyPlayable<U>(U playable) where U : struct, IPlayable
        {
            var h = playable.GetHandle(); if (h == null) return; h.destroyed = true;
            foreach (var n in data.nodes) for (int i = 0; i < n.inputs.Count; i++) if (n.inputs[i].input == h) n.inputs[i] = (null, n.inputs[i].weight);
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;
    public struct AnimationClipPlayable : IPlayable
    {
        PlayableHandle h; public PlayableHandle GetHandle() => h;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { h = graph.Add(clip, 0) };
        public bool IsValid() => h != null && h.Valid;
        public double GetTime() { if (!IsValid()) return 0; h.Sync(); return h.time; }
        public void SetTime(double value) { if (!IsValid()) return; h.Sync(); h.time = value; }
        public void SetSpeed(double value) { if (!IsValid()) return; h.Sync(); h.speed = value; }
        public void Play() { if (!IsValid()) return; h.Sync(); h.state = PlayState.Playing; }
        public void Pause() { if (!IsValid()) return; h.Sync(); h.state = PlayState.Paused; }
        public void SetApplyFootIK(bool value) { if (h != null) h.footIK = value; }
    }
    public struct AnimationMixerPlayable : IPlayable
    {
        PlayableHandle h; public PlayableHandle GetHandle() => h;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { h = graph.Add(null, inputCount) };
        public bool IsValid() => h != null && h.Valid;
        public void SetInputWeight(int inputIndex, float weight) { if (IsValid() && inputIndex < h.inputs.Count) h.inputs[inputIndex] = (h.inputs[inputIndex].input, weight); }
        public void SetSpeed(double value) { if (IsValid()) { h.Sync(); h.speed = value; } }
    }
    public struct AnimationLayerMixerPlayable : IPlayable
    {
        PlayableHandle h; public PlayableHandle GetHandle() => h;
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationLayerMixerPlayable { h = graph.Add(null, inputCount) };
        public bool IsValid() => h != null && h.Valid;
        public void SetInputWeight(int inputIndex, float weight) { if (IsValid() && inputIndex < h.inputs.Count) h.inputs[inputIndex] = (h.inputs[inputIndex].input, weight); }
        public void SetLayerAdditive(uint layerIndex, bool value) { if (h == null) return; if (value) h.additive.Add((int)layerIndex); else h.additive.Remove((int)layerIndex); }
        /// <summary>
        /// Empty in this stub, so the mask has no effect, unlike Unity, which restricts the layer
        /// to the mask's transforms.
        /// </summary>
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) { }
        public void SetSpeed(double value) { if (IsValid()) { h.Sync(); h.speed = value; } }
    }
    public struct AnimationPlayableOutput : IPlayableOutput
    {
        Animator target; PlayableHandle source;
        /// <summary>
        /// The graph and name are ignored and no output is registered, so nothing in a graph ever
        /// reaches the Animator.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { target = target };
        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable => source = value.GetHandle();
    }
}
