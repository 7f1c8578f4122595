/*
 * Loads effect data from JSON text assets in Resources into three case-insensitive tables of
 * bindings, systems and models, then passes each binding once to BradazaFxPresentationR383.Apply.
 * The files are merged in a fixed order, and a later entry replaces an earlier one with the same
 * id. Find, System and Model each call Load first, so the first lookup loads the data if Preload
 * has not run yet. Begin and Projectile create host objects carrying a BradazaNativeFxPlayerR316
 * configured from a binding, and Projectile also builds child meshes from model parts using cached
 * materials. Rain spreads up to ten of those projectiles over a disc and moves them down over 0.35
 * seconds. Reset destroys the cached materials and clears every table and flag, so the data is
 * loaded again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    /// <summary>
    /// Frame-keyed entries for a system's colors and alphas arrays; a color key holds one RGB
    /// value, while an alpha key holds a min/max range.
    /// </summary>
    [Serializable] public sealed class BradazaFxColorR316 { public float frame; public float r, g, b; }
    [Serializable] public sealed class BradazaFxAlphaR316 { public float frame, min, max; }
    /// <summary>
    /// One particle system entry. Its supported flag is what HasProjectile and Projectile check
    /// before they count a phase-3 event's system as visible output.
    /// </summary>
    [Serializable] public sealed class BradazaFxSystemR316
    {
        public string id, texture, model, shader, attached, velocity, volume, draw, source;
        public bool supported, oneShot, ground, upEmitter, hollow;
        public float systemLife, gravity, radius, radiusRate, length;
        public int atlasColumns, atlasFrames;
        public float atlasSpeed;
        public float[] life, size, startSizeRate, burst, delay, initialDelay, sizeRate, sizeDamping;
        public float[] angle, angleRate, angleDamping, velocityDamping, drift;
        public float[] vx, vy, vz, outward, other, radial, normal, volumeOffset;
        public float[] start, end, half, colorScale;
        public float[] lightningAmplitude, lightningFrequency, lightningOffset;
        public BradazaFxColorR316[] colors;
        public BradazaFxAlphaR316[] alphas;
    }
    /// <summary>
    /// Vertices are flat xyz triples and uv flat pairs. bone0/weight0 and bone1/weight1 give each
    /// vertex up to two skinning influences, which ModelVertex reads.
    /// </summary>
    [Serializable] public sealed class BradazaFxPartR316
    {
        public string texture, mode;
        public float[] vertices, uv, weight0, weight1;
        public int[] triangles, bone0, bone1;
    }
    /// <summary>
    /// skinMatrices holds 3x4 matrices of 12 floats each, grouped frame by frame with boneCount
    /// matrices per frame; ModelVertex indexes it in that layout.
    /// </summary>
    [Serializable] public sealed class BradazaFxModelR316
    {
        public string id; public int frameCount, boneCount; public float fps;
        public float[] skinMatrices;
        public BradazaFxPartR316[] parts;
    }
    /// <summary>
    /// One effect layer of a binding. A phase-3 event counts as projectile output for HasProjectile
    /// and Projectile if its kind is "trail" or its system is marked supported.
    /// </summary>
    [Serializable] public sealed class BradazaFxEventR316
    {
        public string system, bone, targetBone, kind, texture;
        public int phase, anchor;
        public float[] offset, tintColor, tintTimes;
        public float delay, trailLength, trailWidth;
        public int trailSegments;
        public bool follow, sustain, groundAnchor, trackEndpoints, endOnOwner, localEnd;
        public float[] endOffset;
        public float endOffsetScale;
        public float emissionSeconds;
        public float opacity, emissionMultiplier, particleScale, maxBeamAmplitude, maxSizeRadius;
        public bool stretchModelToTarget;
        public float modelStart, modelEnd, modelWidth;
        public bool conformToGround;
        public bool directedR37, followRotationR37, projectileBoneR37;
        public float brightness, beamWidthPixels;
        public bool repeatBurstsR383, useAbilityDurationR383;
        public float maxSizeWorldR383;
    }
    [Serializable] public sealed class BradazaFxBindingR316
    {
        public string id, sourceCommand, sourceSkill, label, animationId, source, status;
        public string[] projectileModels, limitations;
        public bool projectile, authoredTimeline;
        public string loopAnimationId, recoveryAnimationId, launchBone;
        public float channelSeconds, recoverySeconds, projectileSpeed, projectileArc,
                     sourceRadius, impactSeconds, animationSeconds;
        public int renderableLayers, missingLayers;
        public BradazaFxEventR316[] events;
        /// <summary>
        /// Duration, Impact, Clip, Begin and Projectile return their fallback or null when this is
        /// false. Example: renderableLayers 0 with a null or empty projectileModels gives false.
        /// </summary>
        public bool HasPresentation => renderableLayers > 0 || (projectileModels != null && projectileModels.Length > 0);
    }
    /// <summary>
    /// Root object of each JSON file; Load uses a file only when format is 316.
    /// </summary>
    [Serializable] public sealed class BradazaFxDatabaseR316
    {
        public int format;
        public BradazaFxBindingR316[] bindings;
        public BradazaFxSystemR316[] systems;
        public BradazaFxModelR316[] models;
    }

    /// <summary>
    /// R31.6 native source-effect layer.  Loads the exported effect data from
    /// Resources and builds materials, projectiles and clip timings from it.
    /// </summary>
    public static class BradazaNativeFxR316
    {
        /// <summary>
        /// Prefix for every Resources path used here: the JSON databases, the Textures folder and
        /// the two shaders.
        /// </summary>
        public const string ResourceRoot = "BradazaNativeFxR316/";
        /// <summary>
        /// Keys ignore case, so ids that differ only in case share one entry, and the last one
        /// loaded keeps it.
        /// </summary>
        static readonly Dictionary<string,BradazaFxBindingR316> bindings = new Dictionary<string,BradazaFxBindingR316>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string,BradazaFxSystemR316> systems = new Dictionary<string,BradazaFxSystemR316>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string,BradazaFxModelR316> models = new Dictionary<string,BradazaFxModelR316>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by texture name plus the alpha flag. Material() creates these materials and Reset
        /// destroys them.
        /// </summary>
        static readonly Dictionary<string,Material> materials = new Dictionary<string,Material>();
        /// <summary>
        /// loaded makes Load run once per session; warned lets Warn log only one message.
        /// </summary>
        static bool loaded, warned;

        /// <summary>
        /// Loads the data before the first scene loads rather than on the first lookup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Preload() { Load(); }
        /// <summary>
        /// Runs at subsystem registration, before Preload, so static state left from an earlier
        /// play session is cleared and Load runs again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            // The cached materials are created with new Material, so they are destroyed before the
            // cache is emptied.
            foreach (Material m in materials.Values) if (m!=null) UnityEngine.Object.Destroy(m);
            bindings.Clear(); systems.Clear(); models.Clear(); materials.Clear();
            loaded = warned = false;
        }

        /// <summary>
        /// Reads NativeFxDatabase first, then WizardFxR3111, DragonFxR37 and ShelobFxR76231.
        /// Entries are written with the indexer, so a later file overrides an earlier entry with
        /// the same id.
        /// </summary>
        static void Load()
        {
            if (loaded) return;
            // Set before any file is read, so a missing or rejected file is not tried again on
            // every lookup.
            loaded = true;
            TextAsset asset = Resources.Load<TextAsset>(ResourceRoot + "NativeFxDatabase");
            if (asset == null)
                Warn("Kaynak efekt veri dosyası eksik. R31.6 paketindeki Assets klasörünü tam kopyala.");
            BradazaFxDatabaseR316 data = asset != null ? JsonUtility.FromJson<BradazaFxDatabaseR316>(asset.text) : null;
            // A missing asset or a wrong format number leaves empty data, and loading still goes
            // on so the extra files can fill the tables.
            if (data == null || data.format != 316) data = new BradazaFxDatabaseR316();
            // Each entry needs a non-null id, because the id becomes the dictionary key.
            if (data.bindings != null) foreach (BradazaFxBindingR316 b in data.bindings) bindings[b.id] = b;
            if (data.systems != null) foreach (BradazaFxSystemR316 s in data.systems) systems[s.id] = s;
            if (data.models != null) foreach (BradazaFxModelR316 m in data.models) models[m.id] = m;
            // Only this file's bindings and systems are merged; any models in it are ignored.
            TextAsset complete = Resources.Load<TextAsset>(ResourceRoot + "WizardFxR3111");
            if (complete != null)
            {
                BradazaFxDatabaseR316 more = JsonUtility.FromJson<BradazaFxDatabaseR316>(complete.text);
                if (more != null && more.format == 316)
                {
                    if (more.bindings != null) foreach (BradazaFxBindingR316 b in more.bindings) bindings[b.id] = b;
                    if (more.systems != null) foreach (BradazaFxSystemR316 s in more.systems) systems[s.id] = s;
                }
            }
            // Merges bindings, systems and models, overriding ids from the files read before it.
            TextAsset dragon = Resources.Load<TextAsset>(ResourceRoot + "DragonFxR37");
            if (dragon != null)
            {
                BradazaFxDatabaseR316 more = JsonUtility.FromJson<BradazaFxDatabaseR316>(dragon.text);
                if (more != null && more.format == 316)
                {
                    if (more.bindings != null) foreach (BradazaFxBindingR316 b in more.bindings) bindings[b.id] = b;
                    if (more.systems != null) foreach (BradazaFxSystemR316 s in more.systems) systems[s.id] = s;
                    if (more.models != null) foreach (BradazaFxModelR316 m in more.models) models[m.id] = m;
                }
            }
            // Read last, so its entries win over every earlier file.
            TextAsset spider = Resources.Load<TextAsset>(ResourceRoot + "ShelobFxR76231");
            if (spider != null)
            {
                BradazaFxDatabaseR316 more = JsonUtility.FromJson<BradazaFxDatabaseR316>(spider.text);
                if (more != null && more.format == 316)
                {
                    if (more.bindings != null) foreach (BradazaFxBindingR316 b in more.bindings) bindings[b.id] = b;
                    if (more.systems != null) foreach (BradazaFxSystemR316 s in more.systems) systems[s.id] = s;
                    if (more.models != null) foreach (BradazaFxModelR316 m in more.models) models[m.id] = m;
                }
            }
            // Runs once over the final merged set, so a binding that was overridden is never
            // passed to Apply.
            foreach (BradazaFxBindingR316 b in bindings.Values) BradazaFxPresentationR383.Apply(b);
        }
        /// <summary>
        /// Only the first warning of a session is logged; later ones, even with different text, are
        /// dropped until Reset.
        /// </summary>
        static void Warn(string text) { if (!warned) { warned = true; Debug.LogWarning("[BRADAZA R31.6] " + text); } }

        /// <summary>
        /// Returns null for a null or empty key or an unknown id. System and Model below follow the
        /// same pattern.
        /// </summary>
        public static BradazaFxBindingR316 Find(string key)
        { Load(); return string.IsNullOrEmpty(key) || !bindings.TryGetValue(key, out BradazaFxBindingR316 b) ? null : b; }
        public static BradazaFxSystemR316 System(string key)
        { Load(); return string.IsNullOrEmpty(key) || !systems.TryGetValue(key, out BradazaFxSystemR316 s) ? null : s; }
        public static BradazaFxModelR316 Model(string key)
        { Load(); return string.IsNullOrEmpty(key) || !models.TryGetValue(key, out BradazaFxModelR316 m) ? null : m; }

        /// <summary>
        /// Returns a vertex position at a frame. A model with one frame or fewer, no matrices, or
        /// no bone0 returns the stored position. Otherwise the frame's matrix block starts at frame
        /// × boneCount × 12: frame 2 with 5 bones starts at 120, and bone 3 within it starts at
        /// 156. The result is weight0 times the first bone's transform, plus weight1 times the
        /// second when weight1 &gt; 0. frame must be below frameCount and vertex below
        /// vertices.Length / 3.
        /// </summary>
        internal static Vector3 ModelVertex(BradazaFxModelR316 model, BradazaFxPartR316 part, int frame, int vertex)
        {
            Vector3 local = new Vector3(part.vertices[vertex * 3], part.vertices[vertex * 3 + 1], part.vertices[vertex * 3 + 2]);
            if (model.frameCount <= 1 || model.skinMatrices == null || model.skinMatrices.Length == 0 || part.bone0 == null) return local;
            int firstMatrix = frame * model.boneCount * 12;
            Vector3 p = SkinPoint(model.skinMatrices, firstMatrix + part.bone0[vertex] * 12, local) * part.weight0[vertex];
            if (part.weight1[vertex] > 0f) p += SkinPoint(model.skinMatrices, firstMatrix + part.bone1[vertex] * 12, local) * part.weight1[vertex];
            return p;
        }

        /// <summary>
        /// Applies a row-major 3x4 affine matrix starting at index i. The first three floats of
        /// each row multiply x, y and z, and the fourth float is the translation.
        /// </summary>
        static Vector3 SkinPoint(float[] m, int i, Vector3 p)
        {
            return new Vector3(
                m[i] * p.x + m[i + 1] * p.y + m[i + 2] * p.z + m[i + 3],
                m[i + 4] * p.x + m[i + 5] * p.y + m[i + 6] * p.z + m[i + 7],
                m[i + 8] * p.x + m[i + 9] * p.y + m[i + 10] * p.z + m[i + 11]);
        }

        /// <summary>
        /// Returns false both for an unknown key and for a binding without presentation.
        /// </summary>
        public static bool Has(string key) { return Find(key)?.HasPresentation ?? false; }
        /// <summary>
        /// True only for a binding flagged projectile that has a projectile model or a qualifying
        /// phase-3 event; an event whose system id is unknown counts as unsupported.
        /// </summary>
        public static bool HasProjectile(string key)
        {
            BradazaFxBindingR316 b = Find(key);
            if (b == null || !b.projectile) return false;
            if (b.projectileModels != null && b.projectileModels.Length > 0) return true;
            if (b.events != null) foreach (BradazaFxEventR316 e in b.events)
                if (e.phase == 3 && (e.kind == "trail" || (System(e.system)?.supported ?? false))) return true;
            return false;
        }

        /// <summary>
        /// Returns null without creating anything when HasProjectile is false. The returned object
        /// destroys itself, and its projectiles, once the fall ends.
        /// </summary>
        public static GameObject Rain(string key, Bradaza.Combat.Combatant owner, Vector3 point, float radius)
        {
            if (!HasProjectile(key)) return null;
            GameObject o = new GameObject("Bradaza_Source_Arrow_Rain");
            o.AddComponent<BradazaNativeRainR316>().Begin(key, owner, point, radius);
            return o;
        }
        /// <summary>
        /// Uses the clip's own length only when its name equals the binding's animationId, with a
        /// floor of 0.1 s: a 0.04 s clip gives 0.1 and a 1.2 s clip gives 1.2. Any other clip gets
        /// fallback.
        /// </summary>
        public static float Duration(BradazaFxBindingR316 binding, AnimationClip clip, float fallback)
        {
            if (binding == null || !binding.HasPresentation || clip == null || clip.name != binding.animationId) return fallback;
            return Mathf.Max(0.1f, clip.length);
        }
        /// <summary>
        /// A negative impactSeconds returns fallback, and an authored timeline returns
        /// impactSeconds unchanged.
        /// </summary>
        public static float Impact(BradazaFxBindingR316 binding, float visualSeconds, float fallback)
        {
            if (binding == null || !binding.HasPresentation || binding.impactSeconds < 0f) return fallback;
            if (binding.authoredTimeline) return binding.impactSeconds;
            // Otherwise the impact is scaled by visual length over exported length. impactSeconds
            // 0.6, animationSeconds 1.2 and visualSeconds 0.9 give 0.45. An animationSeconds of
            // 0.01 or less uses a ratio of 1, and the result is clamped between 0 and
            // visualSeconds, or 0.05 if visualSeconds is smaller.
            float ratio = binding.animationSeconds > .01f ? visualSeconds / binding.animationSeconds : 1f;
            return Mathf.Clamp(binding.impactSeconds * ratio, 0f, Mathf.Max(.05f, visualSeconds));
        }
        public static AnimationClip Clip(BradazaCharacterAnimationsR27 driver, BradazaFxBindingR316 binding, AnimationClip fallback)
        {
            if (driver == null || binding == null || !binding.HasPresentation || string.IsNullOrEmpty(binding.animationId)) return fallback;
            // This upper-cased copy is used only for the substring test; the lookup below uses the
            // original id.
            string animation = binding.animationId.ToUpperInvariant();
            // _IDL and _LVL clips never replace a command cast.
            if (animation.Contains("_IDL") || animation.Contains("_LVL")) return fallback;
            // If the driver has no clip with this id, the caller's fallback is kept.
            return driver.FindClipR314(binding.animationId) ?? fallback;
        }

        /// <summary>
        /// Starts the exported native effects for an existing Bradaza skill/VFX.
        /// </summary>
        public static BradazaNativeFxPlayerR316 Begin(string key, Bradaza.Combat.Combatant owner,
            Bradaza.Combat.Combatant target, Vector3 point, float radius, float duration,
            float visualSeconds)
        {
            // Returns null for an unknown key, a binding without presentation, or a null owner;
            // target may be null.
            BradazaFxBindingR316 binding = Find(key);
            if (binding == null || !binding.HasPresentation || owner == null) return null;
            // key cannot be null here, because Find returns null for a null or empty key.
            GameObject o = new GameObject("Bradaza_Source_FX_" + key.Replace(':', '_'));
            BradazaNativeFxPlayerR316 player = o.AddComponent<BradazaNativeFxPlayerR316>();
            // Projectile passes true as the last argument; effects started here pass false.
            player.Configure(binding, owner, target, point, radius, duration, visualSeconds, false);
            return player;
        }

        /// <summary>
        /// Creates a native projectile at the given start point.
        /// </summary>
        public static GameObject Projectile(string key, Bradaza.Combat.Combatant owner,
            Bradaza.Combat.Combatant target, Vector3 start)
        {
            BradazaFxBindingR316 binding = Find(key);
            if (binding == null || !binding.HasPresentation || !binding.projectile) return null;
            // Repeats the HasProjectile output test: with no model and no qualifying phase-3 event
            // nothing would show, so no host is created.
            bool output = binding.projectileModels != null && binding.projectileModels.Length > 0;
            if (binding.events != null) foreach (BradazaFxEventR316 e in binding.events)
                if (e.phase == 3 && (e.kind == "trail" || (BradazaNativeFxR316.System(e.system)?.supported ?? false))) output = true;
            if (!output) return null;
            GameObject host = new GameObject("Bradaza_Source_Projectile");
            host.transform.position = start;
            BradazaNativeFxPlayerR316 player = host.AddComponent<BradazaNativeFxPlayerR316>();
            // Aims at the target's AimPoint, or at start when there is no target, as when Rain
            // calls this.
            player.Configure(binding, owner, target, target != null ? target.AimPoint : start, 0f, 2f, 1f, true);
            // Each part of each listed model becomes a child mesh object. Unknown models, models
            // without parts, and parts with no buildable material are skipped.
            if (binding.projectileModels != null) foreach (string mk in binding.projectileModels)
            {
                BradazaFxModelR316 m = BradazaNativeFxR316.Model(mk);
                if (m == null || m.parts == null) continue;
                foreach (BradazaFxPartR316 part in m.parts)
                {
                    Material mat = Material(part.texture, part.mode);
                    if (mat == null) continue;
                    GameObject go = new GameObject(mk);
                    // Each child is drawn at one tenth of the host's scale.
                    go.transform.SetParent(host.transform, false); go.transform.localScale = Vector3.one * .1f;
                    Mesh mesh = new Mesh { name = "Source_" + mk };
                    // The vertex count is vertices.Length / 3, and uv must hold at least two
                    // floats per vertex.
                    Vector3[] vertices = new Vector3[part.vertices.Length / 3];
                    Vector2[] uv = new Vector2[vertices.Length];
                    Color[] colors = new Color[vertices.Length];
                    for (int i=0;i<vertices.Length;i++)
                    { vertices[i]=new Vector3(part.vertices[i*3],part.vertices[i*3+1],part.vertices[i*3+2]); uv[i]=new Vector2(part.uv[i*2],part.uv[i*2+1]); colors[i]=Color.white; }
                    mesh.vertices=vertices; mesh.uv=uv; mesh.colors=colors; mesh.triangles=part.triangles; mesh.RecalculateBounds();
                    go.AddComponent<MeshFilter>().sharedMesh=mesh; MeshRenderer r=go.AddComponent<MeshRenderer>(); r.sharedMaterial=mat; r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows=false;
                    // The player receives the mesh and the model data here; this method keeps no
                    // other reference to the mesh.
                    player.Own(mesh); player.Animate(mesh,m,part);
                }
            }
            return host;
        }

        /// <summary>
        /// Any mode containing ALPHA (in any case), or exactly W3D_DIFFUSE, transparent, opaque or
        /// cutout, selects SourceAlpha. Every other mode, including an empty one, selects
        /// SourceAdditive. Materials are cached by texture and that choice, e.g. key "fire:True".
        /// </summary>
        internal static Material Material(string texture, string shader)
        {
            bool alpha = !string.IsNullOrEmpty(shader) && (shader.IndexOf("ALPHA",StringComparison.OrdinalIgnoreCase) >= 0 ||
                shader == "W3D_DIFFUSE" || shader == "transparent" ||
                shader == "opaque" || shader == "cutout");
            string key = texture + ":" + alpha;
            if (materials.TryGetValue(key, out Material existing)) return existing;
            Texture2D tex = Resources.Load<Texture2D>(ResourceRoot + "Textures/" + texture);
            Shader shaderAsset = Resources.Load<Shader>(ResourceRoot + (alpha ? "SourceAlpha" : "SourceAdditive"));
            // A missing or unsupported shader logs the one-time warning and returns null without
            // caching, so each later call tries again.
            if (shaderAsset == null || !shaderAsset.isSupported)
            { Warn("Kaynak efekt shader'ı yüklenemedi. Bradaza/R31 - 17 Kahraman/4 Kaynak efektleri denetle menüsünü çalıştır."); return null; }
            // A named texture that is not found gives null, also uncached; an empty texture name
            // uses the white texture.
            if (tex == null && !string.IsNullOrEmpty(texture)) return null;
            Material m = new Material(shaderAsset) { name = "SourceFX_" + texture, mainTexture = tex != null ? tex : Texture2D.whiteTexture };
            materials[key] = m;
            return m;
        }

        /// <summary>
        /// Converts an exported triple to Unity axes as (-y, z, x): [1, 2, 3] becomes (-2, 3, 1).
        /// Null or fewer than three values give zero.
        /// </summary>
        internal static Vector3 Vector(float[] v)
        { return v == null || v.Length < 3 ? Vector3.zero : new Vector3(-v[1],v[2],v[0]); }
        /// <summary>
        /// An empty name or NONE returns root itself. Otherwise this returns the first match among
        /// root and all its descendants, including inactive ones, ignoring case, or null if nothing
        /// matches.
        /// </summary>
        internal static Transform Bone(Transform root, string name)
        {
            if (root == null || string.IsNullOrEmpty(name) || name.Equals("NONE",StringComparison.OrdinalIgnoreCase)) return root;
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.Equals(name,StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }
    }

    /// <summary>
    /// Drops a spread of native projectiles onto an area and removes them
    /// once the fall is over.
    /// </summary>
    public sealed class BradazaNativeRainR316 : MonoBehaviour
    {
        /// <summary>
        /// Projectiles created by this component; OnDestroy removes them whether the fall finished
        /// or stopped early.
        /// </summary>
        readonly List<GameObject> missiles = new List<GameObject>();
        public void Begin(string key, Bradaza.Combat.Combatant owner, Vector3 center, float radius)
        { StartCoroutine(Fall(key, owner, center, radius)); }
        /// <summary>
        /// Landing point i is at angle i × 2.39996323 radians and distance sqrt((i + 0.5) / 10) ×
        /// radius from center. Point 0 lands at about 0.22 × radius along +x, and point 9 at about
        /// 0.97 × radius.
        /// </summary>
        IEnumerator Fall(string key, Bradaza.Combat.Combatant owner, Vector3 center, float radius)
        {
            List<Vector3> ends = new List<Vector3>(), starts = new List<Vector3>();
            const int n=10; for(int i=0;i<n;i++)
            { float angle=i*2.39996323f; float r=Mathf.Sqrt((i+.5f)/n)*radius; Vector3 end=center+new Vector3(Mathf.Cos(angle),0,Mathf.Sin(angle))*r;
              // Each projectile starts 10 units up and offset by (-3, 0, -2) from its landing
              // point, so all of them fall along the same slant.
              Vector3 start=end+Vector3.up*10f-new Vector3(3,0,2); GameObject go=BradazaNativeFxR316.Projectile(key,owner,null,start);
              // A skipped projectile adds no entries, which keeps missiles, ends and starts
              // aligned by index.
              if(go==null)continue; go.transform.rotation=Quaternion.LookRotation(end-start); missiles.Add(go); ends.Add(end); starts.Add(start); }
            // Moves every projectile one step per frame over 0.35 seconds, and stops early if the
            // owner is gone or no longer alive.
            for(float t=0;t<.35f;t+=Time.deltaTime)
            { if(owner==null||!owner.IsAlive)break; for(int i=0;i<missiles.Count;i++) if(missiles[i]!=null) missiles[i].transform.position=Vector3.Lerp(starts[i],ends[i],Mathf.Clamp01(t/.35f)); yield return null; }
            // Destroying the host runs OnDestroy, which removes the projectiles.
            Destroy(gameObject);
        }
        void OnDestroy() { foreach(GameObject o in missiles) if(o!=null)Destroy(o); missiles.Clear(); }
    }
}
