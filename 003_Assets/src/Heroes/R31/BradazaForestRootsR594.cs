/*
 * Spawns short-lived 3D root and leafy-vine props that grow out of the ground, sway briefly and
 * shrink away. Area and Target place several pieces around a point or around a followed transform,
 * after Ready has lazily loaded four meshes and two materials into static fields that every piece
 * shares. Create builds each piece hidden at zero scale and stores its start time, lifetime and
 * sway phase. The per-instance Update then animates growth, fade and sway from Time.time and
 * destroys its own GameObject when the lifetime ends. Pieces 0 and 1 use the bark material and
 * pieces 2 and 3 the leaf material, and Decode enforces that split through each model's type
 * field.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Heroes.R31
{
        public sealed class BradazaForestRootsR594 : MonoBehaviour
        {
                /// <summary>
                /// Shared by all pieces and filled only when every resource loads; a failed load
                /// leaves them null, so the next Ready call tries again.
                /// </summary>
                private static Mesh[] models;
                private static Material bark, leaves;
                /// <summary>
                /// Limits the load-failure warning to one log even though Ready keeps retrying.
                /// </summary>
                private static bool warned;
                private MeshRenderer meshRenderer;
                private Transform follow;
                private Vector3 followOffset;
                private Quaternion baseRotation;
                private Vector3 fullScale;
                /// <summary>
                /// started already includes the spawn delay, and seed offsets the sway phase so
                /// neighbouring pieces do not move in step.
                /// </summary>
                private float started, duration, seed;

                public static void Area(Vector3 center, float seconds)
                {
                        if (!Ready()) return;
                        // Places three leaf pieces on a 0.66 ring, 120 degrees apart and starting
                        // at 18 degrees; i % 2 picks models 2, 3 and 2, and the staggered delays
                        // of 0, 0.11 and 0.22 s make them rise one after another.
                        for (int i = 0; i < 3; i++)
                        {
                                float angle = (i * 120f + 18f) * Mathf.Deg2Rad;
                                Vector3 offset = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 0.66f;
                                Create(2 + i % 2, center, null, offset, Quaternion.Euler(0f, i * 120f + 42f, 0f),
                                       0.43f, seconds, i * 0.11f, i);
                        }
                }

                public static void Target(Transform target, float height, float seconds)
                {
                        if (target == null || !Ready()) return;
                        // Scales the root size with the target's height: 1.5 gives 0.195, 3 clamps
                        // down to 0.25 and 0.5 clamps up to 0.12.
                        float size = Mathf.Clamp(height * 0.13f, 0.12f, 0.25f);
                        // Places two bark pieces on opposite sides at 45 and 225 degrees, 0.38
                        // from the target, and both follow it; seeds 3 and 4 keep their sway apart
                        // from Area's seeds 0 to 2.
                        for (int i = 0; i < 2; i++)
                        {
                                float angle = (i * 180f + 45f) * Mathf.Deg2Rad;
                                Vector3 offset = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * 0.38f;
                                Create(i, target.position, target, offset, Quaternion.Euler(0f, i * 180f - 26f, 0f),
                                       size, seconds, 0.06f + i * 0.15f, i + 3);
                        }
                }

                private static bool Ready()
                {
                        // Takes the fast path once all three shared resources exist.
                        if (models != null && bark != null && leaves != null) return true;
                        try
                        {
                                TextAsset data = Resources.Load<TextAsset>("BradazaVinesR59/RootModels");
                                Texture2D barkTexture = Resources.Load<Texture2D>("BradazaVinesR59/Root");
                                Texture2D leafTexture = Resources.Load<Texture2D>("BradazaVinesR59/VineLeaves");
                                // Falls back to the built-in URP Lit shader when the bundled one
                                // is missing.
                                Shader shader = Resources.Load<Shader>("BradazaVinesR59/ForestPropsR594") ?? Shader.Find("Universal Render Pipeline/Lit");
                                if (data == null || barkTexture == null || leafTexture == null || shader == null)
                                        throw new InvalidDataException("RootModels/Root/VineLeaves/ForestPropsR594 kaynağı eksik.");
                                // Everything is built into locals first and assigned to the
                                // statics only at the end, so any exception leaves the cache
                                // untouched and the method reports false.
                                Mesh[] decoded = Decode(data.bytes);
                                Material barkMaterial = BuildMaterial(shader, barkTexture, new Color(1.42f, 1.39f, 1.33f, 1f), "R594_OdunsuKok");
                                Material leafMaterial = BuildMaterial(shader, leafTexture, new Color(1.18f, 1.20f, 1.09f, 1f), "R594_YaprakliSarmasik");
                                models = decoded;
                                bark = barkMaterial;
                                leaves = leafMaterial;
                                return true;
                        }
                        catch (Exception exception)
                        {
                                // Any exception from loading or from Decode lands here, and
                                // callers then spawn nothing.
                                if (!warned) Debug.LogWarning("[BRADAZA R59.4] 3B kök kaynakları yüklenemedi: " + exception.Message);
                                warned = true;
                                return false;
                        }
                }

                private static Material BuildMaterial(Shader shader, Texture2D texture, Color color, string label)
                {
                        // Each property is set only if the shader declares it, so the same code
                        // fits shaders that use the URP names (_BaseMap, _BaseColor) or the legacy
                        // ones (_MainTex, _Color).
                        Material material = new Material(shader) { name = label };
                        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
                        if (material.HasProperty("_MainTex")) material.mainTexture = texture;
                        // Tint channels above 1 brighten the texture rather than darken it.
                        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
                        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
                        if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0.22f);
                        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0f);
                        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
                        // A _Cull value of 0 is CullMode.Off, so both faces of the thin geometry
                        // render.
                        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
                        if (material.HasProperty("_AlphaClip")) material.SetFloat("_AlphaClip", 1f);
                        // Alpha testing with the 0.22 cutoff cuts the leaf and bark edges out of
                        // the texture, and the material is placed in the alpha-test render queue.
                        material.EnableKeyword("_ALPHATEST_ON");
                        material.renderQueue = (int)RenderQueue.AlphaTest;
                        return material;
                }

                private static Mesh[] Decode(byte[] bytes)
                {
                        using (BinaryReader r = new BinaryReader(new MemoryStream(bytes)))
                        {
                                // The header must be a fixed four-character tag, then format
                                // version 1, then a model count of exactly 4.
                                if (new string(r.ReadChars(4)) != "R4RT" || r.ReadInt32() != 1 || r.ReadInt32() != 4)
                                        throw new InvalidDataException("3B kök veri sürümü.");
                                Mesh[] result = new Mesh[4];
                                for (int modelIndex = 0; modelIndex < result.Length; modelIndex++)
                                {
                                        // Models 0 and 1 must be type 0 and models 2 and 3 type 1,
                                        // which matches Create's split into bark and leaf
                                        // materials.
                                        int expected = modelIndex < 2 ? 0 : 1;
                                        int type = r.ReadInt32(), vertexCount = r.ReadInt32(), indexCount = r.ReadInt32();
                                        // Sizes are bounded before any array is allocated. The
                                        // 1000-vertex cap keeps every mesh within the default
                                        // 16-bit index format, and indexCount must form whole
                                        // triangles.
                                        if (type != expected || vertexCount < 3 || vertexCount > 1000 ||
                                            indexCount < 3 || indexCount > 6000 || indexCount % 3 != 0)
                                                throw new InvalidDataException("3B kök ağ boyutları.");
                                        Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
                                        Vector2[] uvs = new Vector2[vertexCount];
                                        // Each vertex is eight little-endian floats for position,
                                        // normal and UV, 32 bytes in all.
                                        for (int i = 0; i < vertexCount; i++)
                                        {
                                                vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                                                normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                                                uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                                        }
                                        int[] triangles = new int[indexCount];
                                        for (int i = 0; i < indexCount; i++)
                                        {
                                                triangles[i] = r.ReadInt32();
                                                // Every index is range-checked, so a corrupt file
                                                // fails here rather than inside Mesh.triangles.
                                                if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("3B kök üçgen dizisi.");
                                        }
                                        Mesh mesh = new Mesh { name = "R594_KokModel_" + modelIndex };
                                        mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.triangles = triangles;
                                        mesh.RecalculateBounds();
                                        result[modelIndex] = mesh;
                                }
                                // Trailing bytes also reject the file, so the layout must match
                                // exactly.
                                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("3B kök dosya sonu.");
                                return result;
                        }
                }

                private static void Create(int index, Vector3 point, Transform target, Vector3 offset,
                                           Quaternion rotation, float size, float seconds, float delay, float seed)
                {
                        GameObject go = new GameObject(index < 2 ? "R594_OdunsuKok" : "R594_YaprakliSarmasik");
                        // Sinks the piece 0.07 below the point so it appears to emerge from the
                        // ground.
                        go.transform.SetPositionAndRotation(point + offset + Vector3.down * 0.07f, rotation);
                        // Zero scale and a disabled renderer keep the piece invisible until Update
                        // reaches its start time.
                        go.transform.localScale = Vector3.zero;
                        MeshFilter filter = go.AddComponent<MeshFilter>();
                        filter.sharedMesh = models[index];
                        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                        renderer.sharedMaterial = index < 2 ? bark : leaves;
                        renderer.enabled = false;
                        renderer.shadowCastingMode = ShadowCastingMode.On;
                        renderer.receiveShadows = true;
                        BradazaForestRootsR594 instance = go.AddComponent<BradazaForestRootsR594>();
                        instance.meshRenderer = renderer;
                        instance.follow = target;
                        // followOffset repeats the same 0.07 sink, so a followed piece keeps its
                        // spawn offset relative to the target.
                        instance.followOffset = offset + Vector3.down * 0.07f;
                        instance.baseRotation = rotation;
                        instance.fullScale = Vector3.one * size;
                        instance.started = Time.time + delay;
                        // Lifetimes under 0.6 s are raised to 0.6.
                        instance.duration = Mathf.Max(0.6f, seconds);
                        instance.seed = seed;
                }

                private void Update()
                {
                        // Tracking runs even during the delay. Once the target is destroyed,
                        // follow compares equal to null and the piece stays where it last was
                        // until its lifetime ends.
                        if (follow != null) transform.position = follow.position + followOffset;
                        float age = Time.time - started;
                        if (age < 0f) return;
                        if (age >= duration) { Destroy(gameObject); return; }
                        if (!meshRenderer.enabled) meshRenderer.enabled = true;
                        // grow eases from 0 to 1 over the first 0.94 s and fade eases from 1 to 0
                        // over the last 0.32 s. With duration 2, age 0.47 gives grow 0.5 and fade
                        // 1, and age 1.84 gives fade 0.5.
                        float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.94f));
                        float fade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((duration - age) / 0.32f));
                        // Width and depth start at 68 percent and reach full size, while height
                        // rises from almost nothing; the 0.003 floor keeps the Y scale above zero.
                        // At grow 0.5 the XZ factor is 0.84.
                        transform.localScale = new Vector3(
                                fullScale.x * (0.68f + 0.32f * grow) * fade,
                                fullScale.y * Mathf.Max(0.003f, grow) * fade,
                                fullScale.z * (0.68f + 0.32f * grow) * fade);
                        // Sway is at most 3 degrees of yaw, scaled by grow and phase-shifted by
                        // seed.
                        transform.rotation = baseRotation * Quaternion.Euler(0f, Mathf.Sin(age * 4f + seed) * 3f * grow, 0f);
                }
        }
}
