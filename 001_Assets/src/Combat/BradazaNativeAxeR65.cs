/*
 * Builds a two-part animated axe from a packed binary mesh and animation asset plus two textures,
 * then rotates the parts every frame. Create loads the resources, adds the component and calls
 * Initialize. Initialize validates the byte layout, builds one mesh, child object and material per
 * part, and can add two trails. Update samples a 17-frame loop at 30 frames per second, counted
 * from beganAt, and interpolates each part's keyed rotations. The component owns the meshes and
 * materials it creates and destroys them in OnDestroy; the loaded textures are left alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Combat
{
    /// <summary>
    /// Rugimli'nin gerçek RUGimli_AXE1 dönüm animasyonu; 17 karelik döngü
    /// saniyede 30 kareyle tekrarlanır.
    /// </summary>
    public sealed class BradazaNativeAxeR65 : MonoBehaviour
    {
        /// <summary>
        /// Per-part animation data. frames holds strictly increasing key frame numbers in 0–16, and
        /// rotations holds the key rotation at the same index. baseRotation is applied before the
        /// keyed rotation.
        /// </summary>
        private sealed class Part
        {
            public Mesh mesh;
            public Transform transform;
            public Quaternion baseRotation;
            public int[] frames;
            public Quaternion[] rotations;
        }

        private readonly List<Part> parts = new List<Part>(2);
        /// <summary>
        /// Order matters here: index 0 is the opaque blade and index 1 the aura, because Initialize
        /// gives part p materials[p]. A trail material, when loaded, goes at index 2.
        /// </summary>
        private readonly List<Material> materials = new List<Material>(3);
        private float beganAt;
        private bool initialized;

        /// <summary>
        /// Logs and returns null when any of the three resources is missing or Initialize throws.
        /// On failure the half-built object is destroyed, and OnDestroy frees whatever meshes and
        /// materials were already made, so callers must handle a null result.
        /// </summary>
        public static GameObject Create()
        {
            var data = Resources.Load<TextAsset>("BradazaAxeR65/rugimli_axe_native");
            var blade = Resources.Load<Texture2D>("BradazaAxeR65/rugimli");
            var aura = Resources.Load<Texture2D>("BradazaAxeR65/exgimliaxespecial");
            if (data == null || blade == null || aura == null)
            {
                Debug.LogError("[BRADAZA R65] Gercek RUGimli_AXE1 modeli veya dokulari eksik.");
                return null;
            }
            var go = new GameObject("RUGIMLI_AXE1_Native");
            var axe = go.AddComponent<BradazaNativeAxeR65>();
            try { axe.Initialize(data.bytes, blade, aura); return go; }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                UnityEngine.Object.Destroy(go);
                return null;
            }
        }

        /// <summary>
        /// Transparent materials need the alpha shader from Resources and have no fallback, so a
        /// missing shader throws. Opaque ones try URP Lit, then Standard. The texture is set both
        /// as mainTexture and as _BaseMap so URP-style shaders pick it up too.
        /// </summary>
        private static Material MakeMaterial(Texture2D texture, bool transparent,
            bool blackIsTransparent = false)
        {
            var shader = transparent
                ? Resources.Load<Shader>("BradazaFxR65/BradazaFxAlphaR65")
                : Shader.Find("Universal Render Pipeline/Lit");
            if (!transparent && shader == null) shader = Shader.Find("Standard");
            if (shader == null) throw new InvalidOperationException("Axe shader missing");
            var material = new Material(shader)
            {
                name = "BradazaAxeR65_" + texture.name, mainTexture = texture
            };
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_UseLuminanceAlpha"))
                material.SetFloat("_UseLuminanceAlpha", blackIsTransparent ? 1f : 0f);
            // 3000 is Unity's Transparent queue, so the aura and the trails draw after opaque
            // geometry.
            if (transparent) material.renderQueue = 3000;
            return material;
        }


        private void Initialize(byte[] source, Texture2D blade, Texture2D aura)
        {
            materials.Add(MakeMaterial(blade, false));
            materials.Add(MakeMaterial(aura, true, true));
            transform.localScale = Vector3.one * 0.15f;
            using (var reader = new BinaryReader(new MemoryStream(source, false)))
            {
                // Header check: the 8-byte ASCII tag must match, and the next three ints must be
                // 2, 2 and 17 in that order. The loop below reads exactly two parts. Any mismatch
                // throws, and Create discards the object.
                if (Encoding.ASCII.GetString(reader.ReadBytes(8)) != "ASTRAA65"
                    || reader.ReadInt32() != 2 || reader.ReadInt32() != 2
                    || reader.ReadInt32() != 17)
                    throw new InvalidDataException(
                        "RUGimli_AXE1 converted animation incompatible");
                for (var p = 0; p < 2; p++)
                {
                    var index = reader.ReadInt32(); var links = reader.ReadInt32();
                    var vertexCount = reader.ReadInt32(); var triangleCount = reader.ReadInt32();
                    // Part records must come in order, index 0 then 1, with a link count of 4 for
                    // the first and 1 for the second. Vertex and triangle counts are capped at
                    // 1000, which rejects a corrupt header before the arrays are allocated.
                    if (index != p || links != (p == 0 ? 4 : 1)
                        || vertexCount < 3 || vertexCount > 1000 || triangleCount < 1
                        || triangleCount > 1000)
                        throw new InvalidDataException("Axe mesh identity/count invalid");
                    // Each vertex is five floats: position x, y, z, then u, v.
                    var vertices = new Vector3[vertexCount]; var uv = new Vector2[vertexCount];
                    for (var i = 0; i < vertexCount; i++)
                    {
                        vertices[i] = new Vector3(reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle());
                        uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    }
                    var triangles = new int[triangleCount * 3];
                    for (var i = 0; i < triangles.Length; i++)
                    {
                        triangles[i] = reader.ReadInt32();
                        // Every index is checked against vertexCount, so the mesh never receives
                        // an out-of-range triangle.
                        if (triangles[i] < 0 || triangles[i] >= vertexCount)
                            throw new InvalidDataException("Axe triangle invalid");
                    }
                    var mesh = new Mesh
                    {
                        name = p == 0 ? "RUGIMLI_AXE1_Blade" : "RUGIMLI_AXE1_Aura",
                        vertices = vertices, uv = uv, triangles = triangles
                    };
                    // The asset carries no normals, so they are computed from the triangles.
                    mesh.RecalculateNormals(); mesh.RecalculateBounds();
                    // The part's rest position and base rotation follow the triangle list. The
                    // position is applied once below, while the rotation is combined with the
                    // animated key in Update.
                    var position = new Vector3(reader.ReadSingle(), reader.ReadSingle(),
                        reader.ReadSingle());
                    var rotation = new Quaternion(reader.ReadSingle(), reader.ReadSingle(),
                        reader.ReadSingle(), reader.ReadSingle());
                    var keys = reader.ReadInt32();
                    if (keys < 2 || keys > 100)
                        throw new InvalidDataException("Axe animation keys invalid");
                    var part = new Part
                    {
                        mesh = mesh, frames = new int[keys],
                        rotations = new Quaternion[keys], baseRotation = rotation
                    };
                    for (var i = 0; i < keys; i++)
                    {
                        part.frames[i] = reader.ReadInt32();
                        part.rotations[i] = new Quaternion(reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        // Keys must be within 0–16 and strictly increasing, which the forward
                        // search in Update relies on. For example, 0, 8, 16 is accepted, while 0,
                        // 8, 8 throws.
                        if (part.frames[i] < 0 || part.frames[i] > 16
                            || (i > 0 && part.frames[i] <= part.frames[i - 1]))
                            throw new InvalidDataException("Axe animation frame order invalid");
                    }
                    var go = new GameObject(mesh.name);
                    // Passing false keeps local values, so the part sits in the root's local space
                    // under its 0.15 scale.
                    go.transform.SetParent(transform, false);
                    go.transform.localPosition = position;
                    part.transform = go.transform;
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = go.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = materials[p];
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                    parts.Add(part);
                }
                // The whole asset must be consumed. Leftover bytes mean the layout differs, and
                // the load is rejected.
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("Axe data has trailing bytes");
            }
            // Trails are optional: without the texture, no third material and no trail objects are
            // made. The trail objects are children of the root, not of a part, so they follow the
            // root's movement rather than the part rotations.
            var trail = Resources.Load<Texture2D>("BradazaAxeR65/excontrail");
            if (trail != null)
            {
                var trailMaterial = MakeMaterial(trail, true);
                materials.Add(trailMaterial);
                AddTrail("Tracer1", new Vector3(-2.09f, -0.02f, 0.23f), trailMaterial);
                AddTrail("Tracer2", new Vector3(1.72f, -0.13f, 0.21f), trailMaterial);
            }
            // OnEnable already ran during AddComponent, before the parts existed, so the start
            // time is set again here. initialized keeps Update idle until this point.
            beganAt = Time.time; initialized = true;
        }

        private void AddTrail(string name, Vector3 local, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = local;
            var trail = go.AddComponent<TrailRenderer>();
            trail.sharedMaterial = material; trail.time = 0.14f;
            trail.startWidth = 0.16f; trail.endWidth = 0f; trail.minVertexDistance = 0.1f;
            trail.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// Re-enabling the object restarts the loop at frame 0.
        /// </summary>
        private void OnEnable() { beganAt = Time.time; }
        private void Update()
        {
            if (!initialized) return;
            // Elapsed seconds times 30, wrapped into [0, 17). For example, 0.4 s gives 12, and 0.6
            // s gives 18, which wraps to 1.
            var frame = Mathf.Repeat((Time.time - beganAt) * 30f, 17f);
            foreach (var p in parts)
            {
                // a advances to the last key strictly below frame, staying at 0 if there is none.
                // With keys 0, 8, 16 and frame 12, a is 1 and b is 2, so amount is (12−8)/8 = 0.5.
                // Past the final key, b equals a and amount is 0, which holds the last rotation
                // until the loop wraps.
                var a = 0; while (a + 1 < p.frames.Length && p.frames[a + 1] < frame) a++;
                var b = Mathf.Min(a + 1, p.frames.Length - 1);
                var amount = b == a ? 0f
                    : Mathf.InverseLerp(p.frames[a], p.frames[b], frame);
                p.transform.localRotation = p.baseRotation
                    * Quaternion.Slerp(p.rotations[a], p.rotations[b], amount);
            }
        }
        private void OnDestroy()
        {
            // Meshes and materials were created with new in this class, so they are destroyed
            // here; textures from Resources are not.
            foreach (var part in parts) if (part.mesh != null) UnityEngine.Object.Destroy(part.mesh);
            foreach (var material in materials) if (material != null) UnityEngine.Object.Destroy(material);
        }
    }
}
