/*
 * Plays a meteor shower around a target point, using a packed binary asset of eight rock meshes,
 * each with its own per-frame path and rotations. Begin loads the asset and the lava texture, adds
 * the component and calls Initialize. Initialize parses and validates the data, derives scales
 * that fit the recorded landings into the requested radius, and builds one rock object, with
 * optional smoke, per meteor. Update maps elapsed time onto frames 0–106 and moves each rock along
 * its projected path. When a rock reaches its last frame, Update hides it, spawns an impact burst
 * and queues the impact point. Callers poll TryConsumeImpact and Finished, and the object destroys
 * itself two seconds after the duration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Bradaza.Combat
{
    /// <summary>
    /// Sekiz gerçek EXMETEOR parçası, efektin kendi küçük kare zamanlaması ve
    /// paketlenmiş GIMLIAXESPECIAL/smoke dokularıyla eksiksiz bir Rain kurulumu.
    /// </summary>
    public sealed class BradazaNativeMeteorRainR65 : MonoBehaviour
    {
        /// <summary>
        /// One rock. positions and rotations hold frames 0 through lastFrame. landing is
        /// basePosition plus the last-frame position and decides where the rock ends up around the
        /// target.
        /// </summary>
        private sealed class Meteor
        {
            public Transform transform;
            public Mesh mesh;
            public GameObject gameObject;
            public int lastFrame;
            public Vector3 basePosition;
            public Quaternion baseRotation;
            public Vector3[] positions;
            public Quaternion[] rotations;
            public Vector3 landing;
            public bool landed;
        }

        /// <summary>
        /// The shared timeline length. Every meteor's lastFrame is at most this value, and elapsed
        /// time is scaled onto 0–106.
        /// </summary>
        private const int MaxFrame = 106;
        private readonly List<Meteor> meteors = new List<Meteor>(8);
        /// <summary>
        /// Impact points in landing order, waiting to be taken by TryConsumeImpact.
        /// </summary>
        private readonly Queue<Vector3> impacts = new Queue<Vector3>();
        private Material lavaMaterial, smokeMaterial, impactMaterial;
        /// <summary>
        /// averageLanding is a running sum of landing X and Z during parsing and becomes the mean
        /// after division. It starts at zero because Initialize runs only once, from Begin.
        /// </summary>
        private Vector3 center, averageLanding;
        private float radius, scale, rockScale;
        private float travelScaleXZ, travelScaleY, startedAt, duration;
        private bool initialized;

        public bool Finished { get; private set; }

        /// <summary>
        /// Logs and returns null when the asset or the lava texture is missing, or when Initialize
        /// throws. The smoke and impact textures are optional. A returned effect is already running
        /// and removes itself.
        /// </summary>
        public static BradazaNativeMeteorRainR65 Begin(Vector3 destination,
            float effectRadius, float fallDuration)
        {
            var data = Resources.Load<TextAsset>("BradazaMeteorR65/exmeteor_native");
            var lava = Resources.Load<Texture2D>("BradazaMeteorR65/s3_lava");
            if (data == null || lava == null)
            {
                Debug.LogError("[BRADAZA R65] EXMETEOR verisi veya S3_Lava dokusu eksik. Meteor yagmuru gosterilemez.");
                return null;
            }
            var go = new GameObject("MeteorYagmuru_EXMETEOR_R65");
            var effect = go.AddComponent<BradazaNativeMeteorRainR65>();
            try
            {
                effect.Initialize(data.bytes, lava, destination, effectRadius, fallDuration);
                return effect;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                UnityEngine.Object.Destroy(go);
                return null;
            }
        }

        /// <summary>
        /// Each impact is handed out once, oldest first. When none is pending, it returns false
        /// with a zero vector, so callers should loop until false to drain frames where several
        /// rocks land.
        /// </summary>
        public bool TryConsumeImpact(out Vector3 position)
        {
            if (impacts.Count > 0) { position = impacts.Dequeue(); return true; }
            position = default;
            return false;
        }

        /// <summary>
        /// Transparent materials need the alpha shader from Resources and throw without it; opaque
        /// ones fall back from URP Lit to Standard. Instancing lets the renderers that share a
        /// material, such as the rocks sharing lava, be drawn instanced where the shader supports
        /// it.
        /// </summary>
        private static Material MakeMaterial(Texture2D texture, bool transparent,
            bool blackIsTransparent = false)
        {
            var shader = transparent
                ? Resources.Load<Shader>("BradazaFxR65/BradazaFxAlphaR65")
                : Shader.Find("Universal Render Pipeline/Lit");
            if (!transparent && shader == null) shader = Shader.Find("Standard");
            if (shader == null) throw new InvalidOperationException("Meteor materyali icin Unity shader bulunamadi.");
            var material = new Material(shader);
            material.name = "BradazaNativeMeteorR65_" + texture.name;
            material.mainTexture = texture;
            if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_UseLuminanceAlpha"))
                material.SetFloat("_UseLuminanceAlpha", blackIsTransparent ? 1f : 0f);
            material.enableInstancing = true;
            return material;
        }

        private void Initialize(byte[] source, Texture2D lava, Vector3 destination,
            float effectRadius, float fallDuration)
        {
            // Radius is at least 0.25 and duration at least 3.5 s, so the 106-frame timeline never
            // runs faster than about 30 frames per second.
            center = destination; radius = Mathf.Max(0.25f, effectRadius);
            duration = Mathf.Max(3.5f, fallDuration);
            lavaMaterial = MakeMaterial(lava, false);
            var smoke = Resources.Load<Texture2D>("BradazaMeteorR65/exsmokeplume");
            var impact = Resources.Load<Texture2D>("BradazaMeteorR65/exgimliaxespecial");
            // A missing smoke or impact texture only skips that effect; the null materials are
            // checked later.
            if (smoke != null) smokeMaterial = MakeMaterial(smoke, true);
            if (impact != null) impactMaterial = MakeMaterial(impact, true, true);

            using (var reader = new BinaryReader(new MemoryStream(source, false)))
            {
                var magic = Encoding.ASCII.GetString(reader.ReadBytes(8));
                // Header check: an 8-byte ASCII tag, an int that must be 1, then a meteor count
                // that must be exactly 8.
                if (magic != "ASTRAM65" || reader.ReadInt32() != 1)
                    throw new InvalidDataException("EXMETEOR donusum verisi uyumsuz.");
                var count = reader.ReadInt32(); if (count != 8)
                    throw new InvalidDataException("EXMETEOR sekiz parcasi eksik.");
                for (var m = 0; m < count; m++)
                {
                    var index = reader.ReadInt32(); var last = reader.ReadInt32();
                    var vertexCount = reader.ReadInt32(); var triangleCount = reader.ReadInt32();
                    var frameCount = reader.ReadInt32();
                    // index must be 1–9 but not 2, and it is only used in the object name. last,
                    // the landing frame, must be 1–106, and frameCount must be last + 1 so that
                    // positions[last] exists. The vertex and triangle caps reject corrupt counts
                    // before allocation.
                    if (index < 1 || index > 9 || index == 2 || last < 1
                        || last > MaxFrame || vertexCount < 3 || vertexCount > 10000
                        || triangleCount < 1 || triangleCount > 20000
                        || frameCount != last + 1)
                        throw new InvalidDataException("EXMETEOR geometri veya zaman verisi gecersiz.");
                    var vertices = new Vector3[vertexCount]; var uv = new Vector2[vertexCount];
                    for (var i = 0; i < vertexCount; i++)
                    {
                        vertices[i] = ReadVector3(reader); uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    }
                    var triangles = new int[triangleCount * 3];
                    for (var i = 0; i < triangles.Length; i++)
                    {
                        triangles[i] = reader.ReadInt32();
                        // Every triangle index must point inside this meteor's vertex array.
                        if (triangles[i] < 0 || triangles[i] >= vertexCount)
                            throw new InvalidDataException("EXMETEOR ucgen indeksi gecersiz.");
                    }
                    var mesh = new Mesh { name = "EXMETEOR_native_" + index };
                    mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = triangles;
                    mesh.RecalculateNormals(); mesh.RecalculateBounds();
                    // After the triangles come the base position, the base rotation, then
                    // frameCount pairs of a position (3 floats) and a rotation (4 floats). The
                    // initializer reads them in that file order.
                    var meteor = new Meteor
                    {
                        mesh = mesh, lastFrame = last,
                        basePosition = ReadVector3(reader), baseRotation = ReadQuaternion(reader),
                        positions = new Vector3[frameCount], rotations = new Quaternion[frameCount]
                    };
                    for (var f = 0; f < frameCount; f++)
                    {
                        meteor.positions[f] = ReadVector3(reader);
                        meteor.rotations[f] = ReadQuaternion(reader);
                    }
                    meteor.landing = meteor.basePosition + meteor.positions[last];
                    // Only X and Z are summed, so heights play no part in centring.
                    averageLanding += new Vector3(meteor.landing.x, 0f, meteor.landing.z);
                    meteors.Add(meteor);
                }
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                    throw new InvalidDataException("EXMETEOR dosyasinda beklenmedik kalan veri.");
            }

            // The mean horizontal landing point of the eight meteors.
            averageLanding /= meteors.Count;
            var farthest = 0f;
            foreach (var meteor in meteors)
            {
                var d = meteor.landing - averageLanding;
                // farthest is the largest horizontal distance from any landing to that mean. If
                // all landings coincide, there is no spread to scale, and the load fails.
                farthest = Mathf.Max(farthest, new Vector2(d.x, d.z).magnitude);
            }
            if (farthest < 0.01f) throw new InvalidDataException("EXMETEOR dusus yaricapi gecersiz.");
            // For example, radius 5 and farthest 2 give a scale of 2.5, so the outermost meteor
            // lands 5 units from the target.
            scale = radius / farthest;
            // maxXZ and maxY become the largest horizontal and vertical offsets of any frame from
            // its meteor's landing frame. They start at 0.01, so the divisions below never divide
            // by zero.
            var maxXZ = 0.01f; var maxY = 0.01f;
            foreach (var meteor in meteors)
            {
                var landingLocal = meteor.positions[meteor.lastFrame];
                foreach (var position in meteor.positions)
                {
                    var delta = position - landingLocal;
                    maxXZ = Mathf.Max(maxXZ, new Vector2(delta.x, delta.z).magnitude);
                    maxY = Mathf.Max(maxY, Mathf.Abs(delta.y));
                }
            }
            // Flight offsets are scaled separately from the landing spread and never above scale.
            // With radius 5, maxXZ 10 and maxY 20, XZ gives max(2, 3.25)/10 = 0.325 and Y gives
            // max(7, 8)/20 = 0.4. Both are below 2.5, so the widest sideways travel spans 3.25
            // units and the highest point is 8 units above landing height.
            travelScaleXZ = Mathf.Min(scale, Mathf.Max(2f, radius * 0.65f) / maxXZ);
            travelScaleY = Mathf.Min(scale, Mathf.Max(7f, radius * 1.6f) / maxY);
            // Rock size is capped at 0.055. With scale 2.5, 2.5 × 0.48 = 1.2 loses to the cap.
            rockScale = Mathf.Min(scale * 0.48f, 0.055f);

            foreach (var meteor in meteors)
            {
                var go = new GameObject(meteor.mesh.name);
                meteor.gameObject = go; meteor.transform = go.transform;
                meteor.transform.SetParent(transform, false);
                meteor.transform.localScale = Vector3.one * rockScale;
                go.AddComponent<MeshFilter>().sharedMesh = meteor.mesh;
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = lavaMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                if (smokeMaterial != null)
                {
                    var smokeObject = new GameObject(meteor.mesh.name + "_Smoke");
                    smokeObject.transform.SetParent(go.transform, false);
                    var smokeParticles = smokeObject.AddComponent<ParticleSystem>();
                    // A new ParticleSystem starts playing, and Unity rejects some main-module
                    // changes, such as duration, while it plays. So it is stopped and cleared
                    // first, configured, then played.
                    smokeParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    var main = smokeParticles.main;
                    // World simulation space leaves the emitted smoke behind as the rock moves.
                    main.loop = true; main.duration = 1f; main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.55f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.4f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.48f);
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.5f, 0.22f, 0.52f));
                    var emission = smokeParticles.emission; emission.rateOverTime = 22f;
                    var shape = smokeParticles.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.13f;
                    var smokeRenderer = smokeParticles.GetComponent<ParticleSystemRenderer>();
                    smokeRenderer.sharedMaterial = smokeMaterial;
                    smokeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    smokeRenderer.receiveShadows = false;
                    smokeParticles.Play();
                }
            }
            // Calling Update once puts every rock on its frame-0 path point right away, instead of
            // leaving it at the root origin until Unity's first Update. The scheduled destroy
            // keeps the object two seconds past the end of the timeline.
            startedAt = Time.time; initialized = true; Update();
            UnityEngine.Object.Destroy(gameObject, duration + 2f);
        }

        private static Vector3 ReadVector3(BinaryReader r) =>
            new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        private static Quaternion ReadQuaternion(BinaryReader r) =>
            new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        private void Update()
        {
            if (!initialized || Finished) return;
            // Elapsed time is scaled onto 0–106 and held at 106 once the duration has passed. For
            // example, duration 3.5 with 1.75 s elapsed gives frame 53: a meteor with lastFrame 40
            // has already landed, and one with lastFrame 80 is in flight.
            var frame = Mathf.Clamp01((Time.time - startedAt) / duration) * MaxFrame;
            var landed = 0;
            foreach (var meteor in meteors)
            {
                if (meteor.landed) { landed++; continue; }
                // Landing happens once per meteor. The rock is placed at its landing point, queued
                // for TryConsumeImpact, given an impact burst and hidden; later frames only count
                // it.
                if (frame >= meteor.lastFrame)
                {
                    meteor.landed = true; landed++;
                    var impactPosition = Project(meteor, meteor.lastFrame);
                    impacts.Enqueue(impactPosition);
                    EmitImpact(impactPosition);
                    meteor.gameObject.SetActive(false);
                    continue;
                }
                // a is the whole frame and amount its fraction. For example, frame 53.4 blends
                // entries 53 and 54 by 0.4. b is capped at lastFrame.
                var a = Mathf.Clamp(Mathf.FloorToInt(frame), 0, meteor.lastFrame);
                var b = Mathf.Min(a + 1, meteor.lastFrame);
                var amount = frame - a;
                var localPosition = Vector3.Lerp(meteor.positions[a], meteor.positions[b], amount);
                meteor.transform.position = Project(meteor, localPosition);
                var localRotation = Quaternion.Slerp(meteor.rotations[a], meteor.rotations[b], amount);
                // The world rotation is the base rotation followed by the keyed rotation. The
                // position goes through Project so that the path ends around center.
                meteor.transform.rotation = meteor.baseRotation * localRotation;
            }
            // Once every meteor has landed, Update returns at once on later frames.
            Finished = landed == meteors.Count;
        }

        /// <summary>
        /// Animasyondaki uçuş yolunu, iniş noktaları etki alanına ölçeklenmiş
        /// olarak hedefin çevresine yansıtır.
        /// </summary>
        private Vector3 Project(Meteor meteor, int frame)
        {
            return Project(meteor, meteor.positions[frame]);
        }

        /// <summary>
        /// Horizontal placement is the landing's offset from the mean times scale, plus the flight
        /// offset from the landing frame times travelScaleXZ. Height is only the flight offset
        /// times travelScaleY plus 0.15. At lastFrame the flight offset is zero, so the point is
        /// center plus (landing − mean) × scale, 0.15 above center; landing.y is not used.
        /// </summary>
        private Vector3 Project(Meteor meteor, Vector3 animatedPosition)
        {
            var local = animatedPosition - meteor.positions[meteor.lastFrame];
            return center + new Vector3(
                (meteor.landing.x - averageLanding.x) * scale
                    + local.x * travelScaleXZ,
                local.y * travelScaleY + 0.15f,
                (meteor.landing.z - averageLanding.z) * scale
                    + local.z * travelScaleXZ);
        }

        private void EmitImpact(Vector3 position)
        {
            // Without an impact material, no burst is shown, but Update still queues the point.
            if (impactMaterial == null) return;
            var go = new GameObject("EXMETEOR_Impact");
            go.transform.position = position;
            var particle = go.AddComponent<ParticleSystem>();
            particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particle.main;
            main.loop = false; main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.52f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 1.2f);
            // The largest start size follows the radius, capped at 1.25; radius 5 gives 0.9.
            main.startSize = new ParticleSystem.MinMaxCurve(0.28f, Mathf.Min(1.25f, radius * 0.18f));
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.5f, 0.1f, 0.85f));
            var emission = particle.emission; emission.rateOverTime = 0f;
            // A single burst of 10 particles at time zero takes the place of continuous emission.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)10) });
            var shape = particle.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = 0.24f;
            var renderer = particle.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = impactMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The burst is not parented to the effect, so it outlives it. 1.5 s covers the 0.2 s
            // duration plus the 0.52 s maximum lifetime.
            particle.Play(); UnityEngine.Object.Destroy(go, 1.5f);
        }

        private void OnDestroy()
        {
            foreach (var meteor in meteors)
                if (meteor.mesh != null) UnityEngine.Object.Destroy(meteor.mesh);
            if (lavaMaterial != null) UnityEngine.Object.Destroy(lavaMaterial);
            if (smokeMaterial != null) UnityEngine.Object.Destroy(smokeMaterial);
            // Impact objects are independent and live up to 1.5 s after emission, so their
            // material is destroyed 1.6 s later. The smoke objects are children and go with this
            // object, so the smoke material can go at once.
            if (impactMaterial != null) UnityEngine.Object.Destroy(impactMaterial, 1.6f);
        }
    }
}
