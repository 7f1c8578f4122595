/*
 * Plays a skinned vine animation that climbs out of a point or around a target, fades out and
 * destroys itself, and also triggers the matching root props. Ready parses a fixed-size rig file
 * once into a static VineData that every vine shares, holding bind poses, mesh data and per-frame
 * bone transforms. Create builds one GameObject per vine with its own bone hierarchy and
 * transparent material, and builds the shared skinned mesh on first use. Update then samples the
 * baked frames by age, moves the bones and fades the material alpha. OnDestroy releases the
 * per-vine material, while the mesh and the parsed data stay cached.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Heroes.R31
{
        public sealed class BradazaForestVinesR59 : MonoBehaviour
        {
                /// <summary>
                /// framePositions and frameRotations are stored frame by frame, each frame holding
                /// one local transform per bone, so bone i of frame f sits at index f * boneCount +
                /// i.
                /// </summary>
                private sealed class VineData
                {
                        public BonePose[] bind;
                        public Vector3[] vertices, normals, framePositions;
                        public Quaternion[] frameRotations;
                        public Vector2[] uv;
                        public BoneWeight[] weights;
                        public int[] triangles;
                        public int frames;
                }
                /// <summary>
                /// parent is -1 for a root bone and otherwise a lower bone index.
                /// </summary>
                private struct BonePose { public int parent; public Vector3 position; public Quaternion rotation; }
                /// <summary>
                /// cached is filled once and never reset. sharedMesh is built from the first vine
                /// created and reused by all later ones.
                /// </summary>
                private static VineData cached;
                private static Mesh sharedMesh;
                /// <summary>
                /// Shared by Ready and Create, so only the first of their warnings is logged.
                /// </summary>
                private static bool warned;
                private VineData data;
                private Transform[] bones;
                private Transform follow;
                private Material material;
                private SkinnedMeshRenderer vineRenderer;
                private float started, duration;

                public static void Area(Vector3 center, float radius, float seconds)
                {
                        if (!Ready()) return;
                        // Creates three vines 120 degrees apart in yaw, each tilted 32 degrees by
                        // the X rotation, raised 0.43 and delayed 0, 0.11 and 0.22 s. Width scale
                        // follows radius: radius 3 gives 0.114, and radius 1 clamps up to 0.065.
                        for (int i = 0; i < 3; i++)
                                Create(center + Vector3.up * 0.43f, null, Quaternion.Euler(0f, i * 120f, 0f) * Quaternion.Euler(-32f, 0f, 0f),
                                       Mathf.Clamp(radius * 0.038f, 0.065f, 0.16f), 0.72f, seconds, i * 0.11f, "R59_Sarmasik_Alan");
                        // Roots are added only after the vine rig has loaded, because a failed
                        // Ready returns above.
                        BradazaForestRootsR594.Area(center, seconds);
                }

                public static void Target(Transform target, float height, float seconds)
                {
                        if (target == null || !Ready()) return;
                        // A target 1.8 high gives width scale 0.099 and height scale 0.81; the
                        // height scale is clamped to the range 0.65 to 0.9.
                        float scale = Mathf.Clamp(height * 0.055f, 0.055f, 0.12f);
                        // Creates two vines on opposite sides, tilted 57 degrees and delayed 0.07
                        // and 0.20 s, that follow the target.
                        for (int i = 0; i < 2; i++)
                                Create(target.position + Vector3.up * 0.43f, target,
                                       Quaternion.Euler(0f, i * 180f + 35f, 0f) * Quaternion.Euler(-57f, 0f, 0f),
                                       scale, Mathf.Clamp(height * 0.45f, 0.65f, 0.9f), seconds, 0.07f + i * 0.13f, "R59_Sarmasik_Hedef");
                        BradazaForestRootsR594.Target(target, height, seconds);
                }

                private static bool Ready()
                {
                        // A successful parse is kept for the rest of the session, while a failure
                        // leaves cached null so each call retries.
                        if (cached != null) return true;
                        try
                        {
                                TextAsset asset = Resources.Load<TextAsset>("BradazaVinesR59/VineRig");
                                if (asset == null) throw new InvalidDataException("VineRig.bytes bulunamadı");
                                cached = Parse(asset.bytes);
                                return true;
                        }
                        catch (Exception exception)
                        {
                                if (!warned) Debug.LogWarning("[BRADAZA R59] Sarmaşık iskeleti okunamadı: " + exception.Message);
                                warned = true;
                                return false;
                        }
                }

                private static VineData Parse(byte[] bytes)
                {
                        using (BinaryReader r = new BinaryReader(new MemoryStream(bytes)))
                        {
                                if (new string(r.ReadChars(4)) != "R59V" || r.ReadInt32() != 1) throw new InvalidDataException("Sarmaşık veri sürümü");
                                int bcount = r.ReadInt32(), vcount = r.ReadInt32(), icount = r.ReadInt32(), frames = r.ReadInt32(), fps = r.ReadInt32(), flags = r.ReadInt32();
                                // Every count must match exactly: 28 bones, 195 vertices, 768
                                // indices and 121 frames at 30 fps with no flags, which gives the
                                // file one fixed length. fps is only checked here; Update times
                                // the clip by its own 1.35 s.
                                if (bcount != 28 || vcount != 195 || icount != 768 || frames != 121 || fps != 30 || flags != 0) throw new InvalidDataException("Sarmaşık veri boyutları");
                                VineData d = new VineData
                                {
                                        bind = new BonePose[bcount], vertices = new Vector3[vcount], normals = new Vector3[vcount],
                                        uv = new Vector2[vcount], weights = new BoneWeight[vcount], triangles = new int[icount],
                                        frames = frames, framePositions = new Vector3[frames * bcount], frameRotations = new Quaternion[frames * bcount]
                                };
                                for (int i = 0; i < bcount; i++)
                                {
                                        // A parent must come before its child, which lets Create
                                        // parent the bones in a single forward pass.
                                        int p = r.ReadInt32(); if (p < -1 || p >= i) throw new InvalidDataException("Sarmaşık kemik sırası");
                                        d.bind[i] = new BonePose { parent = p, position = V3(r), rotation = Q4(r) };
                                }
                                for (int i = 0; i < vcount; i++)
                                {
                                        d.vertices[i] = V3(r); d.normals[i] = V3(r); d.uv[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                                        // Each vertex carries two bone indices as unsigned 16-bit
                                        // values plus two weights, which matches the two-bone skin
                                        // quality set in Create.
                                        int b0 = r.ReadUInt16(), b1 = r.ReadUInt16(); if (b0 >= bcount || b1 >= bcount) throw new InvalidDataException("Sarmaşık ağırlık kemiği");
                                        d.weights[i] = new BoneWeight { boneIndex0 = b0, boneIndex1 = b1, weight0 = r.ReadSingle(), weight1 = r.ReadSingle() };
                                }
                                for (int i = 0; i < icount; i++) { d.triangles[i] = r.ReadInt32(); if (d.triangles[i] < 0 || d.triangles[i] >= vcount) throw new InvalidDataException("Sarmaşık yüzü"); }
                                // 121 frames times 28 bones gives 3388 position and rotation
                                // pairs.
                                for (int i = 0; i < d.framePositions.Length; i++) { d.framePositions[i] = V3(r); d.frameRotations[i] = Q4(r); }
                                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Sarmaşık dosya sonu");
                                return d;
                        }
                }
                private static Vector3 V3(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
                /// <summary>
                /// Components are read in x, y, z, w order.
                /// </summary>
                private static Quaternion Q4(BinaryReader r) { return new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

                private static void Create(Vector3 point, Transform target, Quaternion rotation, float scale, float heightScale, float seconds, float delay, string label)
                {
                        Texture2D texture = Resources.Load<Texture2D>("BradazaVinesR59/Vines");
                        // Tries the bundled shader first, then the named fallbacks in order,
                        // ending with Sprites/Default.
                        Shader shader = Resources.Load<Shader>("BradazaVinesR59/VisibleVines") ?? Shader.Find("Bradaza/R59.2/VisibleVines") ?? Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Sprites/Default");
                        // Without a texture or a shader, the vine is skipped entirely.
                        if (texture == null || shader == null) { if (!warned) Debug.LogWarning("[BRADAZA R59] Sarmaşık dokusu veya saydam shader bulunamadı."); warned = true; return; }
                        GameObject go = new GameObject(label);
                        go.transform.SetPositionAndRotation(point, rotation);
                        // The scale is non-uniform: scale widens the vine in X and Z, while
                        // heightScale stretches it in Y.
                        go.transform.localScale = new Vector3(scale, heightScale, scale);
                        BradazaForestVinesR59 vine = go.AddComponent<BradazaForestVinesR59>();
                        // The lifetime is at least 0.6 s, and started includes the delay.
                        vine.data = cached; vine.follow = target; vine.started = Time.time + delay; vine.duration = Mathf.Max(0.6f, seconds);
                        vine.bones = new Transform[cached.bind.Length];
                        for (int i = 0; i < vine.bones.Length; i++)
                        {
                                BonePose p = cached.bind[i];
                                Transform bone = new GameObject("VineBone_" + i).transform;
                                // Because every parent has a lower index, vine.bones[p.parent]
                                // already exists when it is used here.
                                bone.SetParent(p.parent < 0 ? go.transform : vine.bones[p.parent], false);
                                bone.localPosition = p.position; bone.localRotation = p.rotation;
                                vine.bones[i] = bone;
                        }
                        // Built while this vine's bones still sit at their bind pose, before any
                        // Update moves them.
                        if (sharedMesh == null) sharedMesh = BuildMesh(cached, vine.bones, go.transform);
                        // Each vine gets its own material so its alpha fade does not affect other
                        // vines; OnDestroy destroys it.
                        vine.material = new Material(shader) { name = "R59_MBVines_Transparent" };
                        if (vine.material.HasProperty("_MainTex")) vine.material.mainTexture = texture;
                        if (vine.material.HasProperty("_BaseMap")) vine.material.SetTexture("_BaseMap", texture);
                        // These settings switch URP-style shaders to alpha-blended transparency
                        // with no depth writes and both faces drawn. Shaders without these
                        // properties keep their own defaults.
                        if (vine.material.HasProperty("_Surface")) vine.material.SetFloat("_Surface", 1f);
                        if (vine.material.HasProperty("_Blend")) vine.material.SetFloat("_Blend", 0f);
                        if (vine.material.HasProperty("_Cull")) vine.material.SetFloat("_Cull", 0f);
                        if (vine.material.HasProperty("_ZWrite")) vine.material.SetFloat("_ZWrite", 0f);
                        if (vine.material.HasProperty("_SrcBlend")) vine.material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
                        if (vine.material.HasProperty("_DstBlend")) vine.material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
                        vine.material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                        vine.material.SetOverrideTag("RenderType", "Transparent");
                        vine.material.renderQueue = (int)RenderQueue.Transparent;
                        SkinnedMeshRenderer renderer = go.AddComponent<SkinnedMeshRenderer>();
                        renderer.sharedMesh = sharedMesh; renderer.bones = vine.bones; renderer.rootBone = vine.bones[0]; renderer.sharedMaterial = vine.material;
                        // With a delay, the renderer starts disabled and Update turns it on once
                        // the start time passes.
                        renderer.quality = SkinQuality.Bone2; renderer.enabled = delay <= 0f; renderer.updateWhenOffscreen = true; renderer.localBounds = new Bounds(new Vector3(-10f, 1f, 1f), new Vector3(80f, 20f, 25f));
                        renderer.shadowCastingMode = ShadowCastingMode.Off;
                        vine.vineRenderer = renderer;
                }
                private static Mesh BuildMesh(VineData source, Transform[] bones, Transform root)
                {
                        Mesh m = new Mesh { name = "R59_MBVines01_OriginalMesh" };
                        m.vertices = source.vertices; m.normals = source.normals; m.uv = source.uv; m.triangles = source.triangles; m.boneWeights = source.weights;
                        Matrix4x4[] poses = new Matrix4x4[bones.Length];
                        // Each bind pose is the bone's world-to-local matrix times the root's
                        // local-to-world matrix. In effect this is the inverse of the bone's pose
                        // relative to the root, so it does not depend on where this first vine was
                        // placed, and the mesh can be shared.
                        for (int i = 0; i < bones.Length; i++) poses[i] = bones[i].worldToLocalMatrix * root.localToWorldMatrix;
                        m.bindposes = poses; m.RecalculateBounds(); return m;
                }

                private void Update()
                {
                        if (data == null || bones == null) return;
                        if (follow == null)
                        {
                                // Only target vines are removed when their target disappears. Area
                                // vines always have follow null and keep playing.
                                if (name == "R59_Sarmasik_Hedef") { Destroy(gameObject); return; }
                        }
                        else transform.position = follow.position + Vector3.up * 0.43f;
                        float age = Time.time - started;
                        if (age < 0f) return;
                        // Delayed vines get their renderer enabled here.
                        if (vineRenderer != null && !vineRenderer.enabled) vineRenderer.enabled = true;
                        if (age >= duration) { Destroy(gameObject); return; }
                        // Frame progress eases over 1.35 s across all 121 frames. Age 0.3 gives
                        // about 0.126 of the way, near frame 15.1, so frames 15 and 16 blend at t
                        // of about 0.1. After 1.35 s the vine holds the last frame.
                        float frame = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 1.35f)) * (data.frames - 1);
                        // second is clamped so the last frame never reads past the array.
                        int first = Mathf.FloorToInt(frame), second = Mathf.Min(first + 1, data.frames - 1); float t = frame - first;
                        for (int i = 0; i < bones.Length; i++)
                        {
                                int a = first * bones.Length + i, b = second * bones.Length + i;
                                bones[i].localPosition = Vector3.Lerp(data.framePositions[a], data.framePositions[b], t);
                                bones[i].localRotation = Quaternion.Slerp(data.frameRotations[a], data.frameRotations[b], t);
                        }
                        // Alpha drops linearly to 0 over the final 0.25 s and is written to
                        // whichever colour property the shader has.
                        float alpha = Mathf.Clamp01((duration - age) / 0.25f);
                        if (material != null) { Color c = new Color(1f, 1f, 1f, alpha); if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", c); if (material.HasProperty("_Color")) material.SetColor("_Color", c); }
                }
                /// <summary>
                /// Only the per-vine material is destroyed here; the shared mesh and the parsed
                /// data stay cached.
                /// </summary>
                private void OnDestroy() { if (material != null) Destroy(material); }
        }
}
