/*
 * Drives a dragon model through a Playables graph with no animator controller and places it at a
 * cruise height relative to its owner. The first Bind loads the variant's clips and avatar from
 * Resources, checks eight required clips and the chest bone, fits the size, adds a mouth socket,
 * swaps in generated materials and builds the graph. Later Binds on a valid graph only re-enable
 * playback and restart the hover. Play cross-fades between two clip slots feeding layer 0, while a
 * masked layer 1 keeps the wing bones on the hover cycle during fixed-wing casts. Update advances
 * fades and looping, then LateUpdate moves the root to the smoothed height or lowers it after
 * death.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Bradaza.Heroes.R31
{
    /// <summary>R76.20.4: mesh/kemik hiyerarşisini koruyan native ejder görseli.</summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-20)]
    public sealed class BradazaNativeDragonVisualR7620 : MonoBehaviour
    {
        /// <summary>
        /// Clips are keyed by the part of their name after the last '|'.
        /// </summary>
        readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
        /// <summary>
        /// Generated materials owned by this component and destroyed with it.
        /// </summary>
        readonly List<Material> materials = new List<Material>();
        PlayableGraph graph;
        AnimationMixerPlayable mixer;
        AnimationLayerMixerPlayable poseLayers;
        AnimationClipPlayable wingFlight;
        AvatarMask wingMask;
        float wingWeight;
        bool canAnimate = true;
        /// <summary>
        /// Two cross-fade slots. active indexes the incoming clip, and the other slot holds the
        /// outgoing clip until the next Play replaces it.
        /// </summary>
        AnimationClipPlayable[] players = new AnimationClipPlayable[2];
        int active;
        float fadeTime;
        float fadeLength;
        string current;
        bool loop;
        Transform owner;
        Animator animator;
        Combat.Combatant actor;
        float sampleAt;
        /// <summary>
        /// height is the sampled target, and currentHeight is the smoothed value actually applied.
        /// </summary>
        float height = 11f;
        float currentHeight = 11f;
        bool airborne = true;
        bool falling;
        BradazaDragonFlightProfileR76209.ReferenceGeometry referenceGeometryR76209;
        public Transform Mouth { get; private set; }
        public Transform Chest { get; private set; }
        public bool Ready => graph.IsValid();
        public string CurrentClipR76208 => current;
        public float CruiseHeightR76209 => currentHeight;
        /// <summary>
        /// Measured from the geometry captured when the size was fitted during Bind.
        /// </summary>
        public float ReferenceSpanR76209 => BradazaDragonFlightProfileR76209.MeasureReferenceSpan(referenceGeometryR76209);

        public bool Bind(Transform ownerTransform, string variant, Combat.Combatant combatant)
        {
            owner = ownerTransform;
            actor = combatant;
            airborne = true;
            falling = false;
            // A valid graph means setup already succeeded, so rebinding only restarts playback and
            // flight. A failed setup leaves no graph and runs the full path again.
            if (Ready)
            {
                enabled = true;
                if (animator != null)
                {
                    animator.enabled = true;
                    animator.speed = 1f;
                }
                if (!graph.IsPlaying()) graph.Play();
                if (actor != null && actor.IsAlive) ResetFlight();
                SetCanAct(true);
                Play("Dragon_Hover", true, 0.18f);
                return true;
            }
            // Prefers the child named R7620_SourceModel, then the first Animator found among the
            // children, then this object itself.
            var model = transform.Find("R7620_SourceModel");
            if (model == null)
            {
                var found = GetComponentInChildren<Animator>(true);
                model = found != null ? found.transform : transform;
            }
            animator = model.GetComponent<Animator>();
            if (animator == null) animator = model.gameObject.AddComponent<Animator>();
            // An existing valid avatar is kept; otherwise the first valid avatar in the variant
            // folder is used.
            if (animator.avatar == null || !animator.avatar.isValid)
                foreach (var avatar in Resources.LoadAll<Avatar>("BradazaNativeDragonsR7620/" + variant))
                    if (avatar != null && avatar.isValid) { animator.avatar = avatar; break; }
            animator.enabled = true;
            animator.speed = 1f;
            animator.runtimeAnimatorController = null;
            animator.updateMode = AnimatorUpdateMode.Normal;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            clips.Clear();
            foreach (var clip in Resources.LoadAll<AnimationClip>("BradazaNativeDragonsR7620/" + variant))
            {
                if (clip == null || clip.name.StartsWith("__preview__", StringComparison.Ordinal)) continue;
                // LastIndexOf returns -1 when there is no '|', so the whole name becomes the key.
                // A later clip with the same key replaces an earlier one.
                var key = clip.name.Substring(clip.name.LastIndexOf('|') + 1);
                clips[key] = clip;
            }
            // Any required clip that is missing, empty or zero-length aborts setup before the
            // graph exists, so Ready stays false.
            foreach (var key in new[] { "Dragon_Hover", "Dragon_NormalFly", "Dragon_Fire", "Dragon_Cast1", "Dragon_Cast2", "Dragon_Cast4", "Dragon_Cast8", "Dragon_Dead" })
                if (!clips.TryGetValue(key, out var clip) || clip.empty || clip.length <= 0f)
                { Debug.LogError("[BRADAZA R76.20.4] Animasyon eksik/boş: " + variant + "/" + key, this); return false; }
            Chest = FindBone("Bip01 Spine1") ?? FindBone("Bip01 Spine");
            if (Chest == null)
            { Debug.LogError("[BRADAZA R76.20.9] Ejderha göğüs kemiği eksik: " + variant + " / Bip01 Spine1", this); return false; }
            transform.localRotation = Quaternion.identity;
            // A failed size fit also aborts setup before the graph exists.
            if (!NormalizeSize()) return false;
            var mouthBone = FindBone("Bip01 Head") ?? Chest;
            Mouth = new GameObject("R7620_MouthSocket").transform;
            Mouth.SetParent(mouthBone, false);
            // The socket hangs off the head bone, or off the chest when there is no head, at a
            // fixed offset in that bone's local space.
            Mouth.localPosition = new Vector3(1.1f, -0.2f, 0f);
            SetupMaterials();
            foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                renderer.updateWhenOffscreen = true;
            }
            // Rebind runs after the avatar and socket changes, so the animator binds the current
            // hierarchy before the output is attached.
            animator.Rebind();
            graph = PlayableGraph.Create("R7620_" + variant);
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            // Clip slots mix into layer 0 of the layer mixer at full weight. Layer 1 is the wing
            // override, and the layer mixer is the source for the graph output.
            mixer = AnimationMixerPlayable.Create(graph, 2);
            poseLayers = AnimationLayerMixerPlayable.Create(graph, 2);
            graph.Connect(mixer, 0, poseLayers, 0);
            poseLayers.SetInputWeight(0, 1f);
            SetupWingLayer(model);
            AnimationPlayableOutput.Create(graph, "Dragon", animator).SetSourcePlayable(poseLayers);
            // Height is placed before the first Play, so the model starts at cruise height.
            ResetFlight();
            Play("Dragon_Hover", true, 0.01f);
            graph.Play();
            return true;
        }

        void SetupWingLayer(Transform modelRoot)
        {
            var bones = modelRoot.GetComponentsInChildren<Transform>(true);
            wingMask = new AvatarMask { name = "R76205_Wings", hideFlags = HideFlags.HideAndDontSave };
            wingMask.transformCount = bones.Length;
            int count = 0;
            for (int i = 0; i < bones.Length; i++)
            {
                var bone = bones[i];
                // Mask paths are relative to the model root, which gets an empty path. For
                // example, a bone Kpilya_L under Bip01/Spine becomes Bip01/Spine/Kpilya_L.
                string path = bone == modelRoot ? "" : bone.name;
                for (var p = bone.parent; bone != modelRoot && p != null && p != modelRoot; p = p.parent) path = p.name + "/" + path;
                bool wing = bone.name.StartsWith("Kpilya", StringComparison.Ordinal);
                wingMask.SetTransformPath(i, path);
                wingMask.SetTransformActive(i, wing);
                if (wing) count++;
            }
            // With no wing bones, no wing layer is connected and wingFlight stays invalid, so Play
            // and Update skip all wing logic.
            if (count == 0)
            {
                Debug.LogError("[BRADAZA R76.20.5] Kanat katmanı kurulamadı: Kpilya kemikleri eksik.", this);
                return;
            }
            // The wing layer loops the hover clip and replaces the masked bones rather than adding
            // to them. Its weight starts at 0, and Update raises it only during fixed-wing casts.
            wingFlight = AnimationClipPlayable.Create(graph, clips["Dragon_Hover"]);
            wingFlight.SetApplyFootIK(false);
            wingFlight.Play();
            graph.Connect(wingFlight, 0, poseLayers, 1);
            poseLayers.SetLayerAdditive(1, false);
            poseLayers.SetLayerMaskFromAvatarMask(1, wingMask);
            poseLayers.SetInputWeight(1, 0f);
        }

        /// <summary>
        /// Cast2 is not listed, so it moves the wings from its own clip. FastFly counts as flight
        /// even though it is not a required clip.
        /// </summary>
        static bool StaticWingCast(string key) => key == "Dragon_Fire" || key == "Dragon_Cast1" || key == "Dragon_Cast4" || key == "Dragon_Cast8";
        static bool FlightClip(string key) => key == "Dragon_Hover" || key == "Dragon_NormalFly" || key == "Dragon_FastFly";

        bool NormalizeSize()
        {
            if (BradazaDragonFlightProfileR76209.FitReferenceSpan(transform, ref referenceGeometryR76209))
                return true;
            Debug.LogError("[BRADAZA R76.20.9] Ejderha kaynak mesh boyutu hesaplanamadı.", this);
            return false;
        }
        Combat.BradazaAirBodyR37 airBody;
        Transform aimPoint;
        public void BindFlightBody(Combat.BradazaAirBodyR37 body, Transform aim)
        {
            airBody = body; aimPoint = aim;
            // The body is bound at the current applied height, and PlaceAtHeight rebinds it when
            // that height moves.
            if (airBody != null) airBody.BindR37(Chest, aimPoint, currentHeight);
        }
        void ResetFlight()
        {
            height = DesiredHeight(); currentHeight = height; sampleAt = Time.time + .2f; PlaceAtHeight();
        }
        float DesiredHeight()
        {
            return BradazaDragonFlightProfileR76209.DesiredChestHeight(owner);
        }
        void PlaceAtHeight()
        {
            if (owner != null)
                transform.position = BradazaDragonFlightProfileR76209.CruiseRoot(owner, transform, Chest, currentHeight);
            // The air body is rebound only when its camera height differs by more than 0.01 from
            // the applied height.
            if (airBody != null && Mathf.Abs(airBody.CameraHeightR38 - currentHeight) > .01f)
                airBody.BindR37(Chest, aimPoint, currentHeight);
        }
        public float Length(string key) => clips.TryGetValue(key, out var c) ? c.length : 0f;
        public void Play(string key, bool repeat, float fade = 0.18f, float speed = 1f)
        {
            if (!Ready || !clips.TryGetValue(key, out var clip)) return;
            // Asking again for the looping clip that is already active does nothing, so repeated
            // calls do not restart it.
            if (current == key && repeat) return;
            double carriedTime = 0;
            if (wingFlight.IsValid())
            {
                // Going from flight into a fixed-wing cast moves the wing layer to the flight
                // clip's phase, mapped onto the hover length. For example, NormalFly of 2 s at
                // time 3 is at phase 0.5, so a 1.6 s hover jumps to 0.8 s. The cast itself still
                // starts at 0.
                var carryDuration = Length("Dragon_Hover");
                // R76.20.3: uçuşta başlayan sabit kanatlı saldırı biter bitmez uçuş zamanıyla döner.
                if (StaticWingCast(key) && FlightClip(current) && players[active].IsValid())
                {
                    var currentDuration = Length(current);
                    if (currentDuration > 0.01) wingFlight.SetTime(players[active].GetTime() % currentDuration / currentDuration * carryDuration);
                }
                else if (FlightClip(key) && StaticWingCast(current) && carryDuration > 0.01)
                    carriedTime = wingFlight.GetTime() % carryDuration / carryDuration * clip.length;
                else if (FlightClip(key) && FlightClip(current) && players[active].IsValid())
                {
                    // Flight to flight keeps the old clip's phase, and cast back to flight takes
                    // the phase from the wing layer. Any other change starts at time 0.
                    var currentDuration = Length(current);
                    if (currentDuration > 0.01) carriedTime = players[active].GetTime() % currentDuration / currentDuration * clip.length;
                }
            }
            int next = 1 - active;
            // The reused slot still holds the outgoing clip from the previous switch, so that clip
            // is disconnected and destroyed before the new one fills the slot.
            if (players[next].IsValid()) { graph.Disconnect(mixer, next); graph.DestroyPlayable(players[next]); }
            players[next] = AnimationClipPlayable.Create(graph, clip);
            players[next].SetApplyFootIK(false);
            players[next].SetSpeed(Mathf.Max(.05f, speed));
            players[next].SetTime(carriedTime);
            players[next].Play();
            graph.Connect(players[next], 0, mixer, next);
            // The old clip starts at full weight and the new one at zero, and Update fades between
            // them. On the very first Play the new clip takes full weight at once.
            mixer.SetInputWeight(active, players[active].IsValid() ? 1f : 0f);
            mixer.SetInputWeight(next, players[active].IsValid() ? 0f : 1f);
            // Speed is floored at 0.05 and fade at 0.01 seconds, so Update never divides by zero.
            active = next; current = key; loop = repeat; fadeTime = 0f; fadeLength = Mathf.Max(0.01f, fade);
        }
        public void SetCanAct(bool value)
        {
            canAnimate = value;
            // Speed 0 on the layer mixer freezes the whole pose tree, and Update also stops
            // advancing fades while acting is off.
            if (Ready) poseLayers.SetSpeed(value ? 1 : 0);
        }
        public void SetAirborne(bool value) => airborne = value;
        /// <summary>
        /// Acting is forced back on so the death clip plays even after a freeze; falling then takes
        /// over LateUpdate.
        /// </summary>
        public void BeginDeath() { airborne = false; falling = true; SetCanAct(true); Play("Dragon_Dead", false, .08f); }
        void Update()
        {
            if (!Ready || !canAnimate) return;
            fadeTime += Time.deltaTime;
            // After the first switch the other slot stays valid until the next Play, so fading
            // stays true and t simply clamps at 1. For example, fade 0.18 after 0.09 s gives
            // weights 0.5 and 0.5.
            bool fading = players[1 - active].IsValid();
            float t = fading ? Mathf.Clamp01(fadeTime / fadeLength) : 1;
            mixer.SetInputWeight(active, t);
            mixer.SetInputWeight(1 - active, fading ? 1 - t : 0);
            if (loop && players[active].IsValid())
            {
                var d = Length(current);
                // Looping is done by hand: once time passes the clip length it wraps by modulo, so
                // 2.1 s on a 2 s clip becomes 0.1 s. Non-looping clips are left to run past their
                // end.
                if (d > .01 && players[active].GetTime() >= d) players[active].SetTime(players[active].GetTime() % d);
            }
            if (wingFlight.IsValid())
            {
                var hover = Length("Dragon_Hover");
                if (hover > .01 && wingFlight.GetTime() >= hover) wingFlight.SetTime(wingFlight.GetTime() % hover);
                // Wing weight ramps toward 1 during fixed-wing casts and back to 0 otherwise, and
                // a full change takes 0.18 s.
                wingWeight = Mathf.MoveTowards(wingWeight, StaticWingCast(current) ? 1 : 0, Time.deltaTime / .18f);
                poseLayers.SetInputWeight(1, wingWeight);
            }
        }
        void LateUpdate()
        {
            if (falling)
            {
                // While falling, height drops 7 units per second toward 0.4, whatever the owner or
                // life state.
                currentHeight = Mathf.MoveTowards(currentHeight, .4f, 7 * Time.deltaTime);
                PlaceAtHeight(); return;
            }
            if (owner == null || !airborne || actor == null || !actor.IsAlive) return;
            // The target height is resampled every 0.2 s, while smoothing and placement run every
            // frame.
            if (Time.time >= sampleAt) { sampleAt = Time.time + .2f; height = DesiredHeight(); }
            currentHeight = BradazaDragonFlightProfileR76209.SmoothHeight(currentHeight, height, Time.deltaTime);
            PlaceAtHeight();
        }
        Transform FindBone(string name)
        {
            // Searches inactive children too and returns the first name match, which can be this
            // object itself.
            foreach (var child in GetComponentsInChildren<Transform>(true)) if (child.name == name) return child;
            return null;
        }
        void SetupMaterials()
        {
            var shader = Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard");
            if (shader == null) { Debug.LogError("[BRADAZA R76.20] Ejderha için Lit shader bulunamadı.", this); return; }
            var cache = new Dictionary<string, Material>();
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
            {
                var source = renderer.sharedMaterials; var next = new Material[source.Length];
                for (int i = 0; i < source.Length; i++)
                {
                    // Materials are shared by name with Unity's " (Instance)" suffix removed, and
                    // each one needs a texture of that name under Textures.
                    string key = source[i] != null ? source[i].name.Replace(" (Instance)", "") : "";
                    if (!cache.TryGetValue(key, out var material))
                    {
                        var texture = Resources.Load<Texture2D>("BradazaNativeDragonsR7620/Textures/" + key);
                        // A missing texture keeps the original material in that slot and is not
                        // cached, so every slot using it looks it up and logs again.
                        if (texture == null) { Debug.LogError("[BRADAZA R76.20] Doku eksik: " + key, this); next[i] = source[i]; continue; }
                        material = new Material(shader) { name = "R7620_" + key, mainTexture = texture, color = Color.white };
                        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
                        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
                        // _Cull 0 turns off back-face culling, so both sides of each face draw.
                        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
                        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .2f);
                        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .2f);
                        materials.Add(material); cache.Add(key, material);
                    }
                    next[i] = material;
                }
                renderer.sharedMaterials = next;
            }
        }
        void OnDestroy()
        {
            // Destroys the graph, the mask and the generated materials; loaded clips, textures and
            // avatars are left alone.
            if (graph.IsValid()) graph.Destroy();
            if (wingMask != null) Destroy(wingMask);
            foreach (var material in materials) if (material != null) Destroy(material);
        }
    }
}
