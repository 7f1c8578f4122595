/*
 * Builds a dragon's visible body at runtime from generated loft, wing and cone meshes plus Unity
 * primitives, then animates it each frame. Build must run first: it picks an element palette,
 * creates the materials, then assembles body, wings, tail, legs and aim points in an order where
 * later steps reuse transforms made earlier, such as the head. Update reads the pivots Build
 * stored and layers sine-based idle motion on them. TriggerCast or TriggerAbility set a cast
 * deadline that Update turns into an open jaw, raised wings and a brighter mouth glow. Every
 * material and mesh made here is tracked in lists so OnDestroy can release them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Enemies
{
    /// <summary>
    /// Procedural dragon visual built from generated meshes and primitives.
    /// </summary>
    public sealed class ProceduralDragonVisual : DragonVisualBase
    {
        /// <summary>
        /// Shader property IDs are looked up once and shared by all instances; CreateMaterial
        /// checks each with HasProperty before writing, so shaders lacking one are skipped rather
        /// than failing.
        /// </summary>
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly int Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int Smoothness = Shader.PropertyToID("_Smoothness");

        /// <summary>
        /// Filled by CreatePrimitive and CreateMeshObject, so it holds every renderer this visual
        /// creates, in build order.
        /// </summary>
        private readonly List<Renderer> renderers = new List<Renderer>();
        /// <summary>
        /// Runtime-created materials and meshes belong to this component alone; OnDestroy destroys
        /// everything in these two lists.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private readonly List<Mesh> generatedMeshes = new List<Mesh>();
        /// <summary>
        /// Tail pivots in chain order from the body outward; Update uses each index to stagger
        /// phase and amplitude.
        /// </summary>
        private readonly List<Transform> tailPivots = new List<Transform>();

        private Transform leftWing;
        private Transform rightWing;
        private Transform head;
        private Transform lowerJaw;
        private Transform mouthGlow;
        /// <summary>
        /// Wing rotations captured at the end of BuildWings; Update multiplies the flap onto these
        /// each frame instead of accumulating rotation.
        /// </summary>
        private Quaternion leftWingRest;
        private Quaternion rightWingRest;
        private Vector3 baseLocalPosition;
        private Quaternion baseLocalRotation;
        /// <summary>
        /// Time.time until which the cast pose holds; zero before any cast, so Update starts in the
        /// idle pose.
        /// </summary>
        private float castUntil;
        private DragonElement element;

        public override Transform Mouth { get; protected set; }
        public override Transform AimPoint { get; protected set; }
        /// <summary>
        /// ToArray builds a fresh array on every access, so callers get a snapshot that later
        /// builds do not change.
        /// </summary>
        public override Renderer[] Renderers => renderers.ToArray();
        public override DragonElement Element => element;
        /// <summary>
        /// Reports 2 only once BuildWings has created both pivots; before Build it reports 0.
        /// </summary>
        public override int WingCount => leftWing != null && rightWing != null ? 2 : 0;

        /// <summary>
        /// Any element other than Fire takes the second (cold) palette in every colour choice
        /// below, while the horn emission tests for Ice explicitly.
        /// </summary>
        public void Build(DragonElement dragonElement)
        {
            element = dragonElement;
            gameObject.name = dragonElement == DragonElement.Fire
                ? "Ignivar_DragonVisual"
                : "Skaldris_DragonVisual";
            // The resting position is stored because Update rewrites localPosition every frame as
            // this value plus a bob.
            baseLocalPosition = new Vector3(0f, DefaultFlightAltitude, 0f);
            baseLocalRotation = Quaternion.identity;
            transform.localPosition = baseLocalPosition;

            Color hide = dragonElement == DragonElement.Fire
                ? new Color(0.115f, 0.016f, 0.010f)
                : new Color(0.045f, 0.105f, 0.155f);
            Color scaleColor = dragonElement == DragonElement.Fire
                ? new Color(0.32f, 0.045f, 0.014f)
                : new Color(0.16f, 0.34f, 0.46f);
            Color membrane = dragonElement == DragonElement.Fire
                ? new Color(0.048f, 0.006f, 0.005f)
                : new Color(0.025f, 0.065f, 0.105f);
            Color accent = dragonElement == DragonElement.Fire
                ? new Color(1f, 0.25f, 0.025f)
                : new Color(0.20f, 0.82f, 1f);
            Color horn = dragonElement == DragonElement.Fire
                ? new Color(0.105f, 0.078f, 0.060f)
                : new Color(0.42f, 0.62f, 0.69f);

            // Each CreateMaterial call also registers the material for cleanup. Only the accent
            // material gets strong emission (its colour times 3.8); horns glow faintly only for
            // Ice.
            Material hideMat = CreateMaterial("DragonBody", hide, Color.black, 0.08f, 0.28f);
            Material scaleMat = CreateMaterial("DragonScales", scaleColor, Color.black, 0.12f, 0.36f);
            Material wingMat = CreateMaterial("DragonWings", membrane, Color.black, 0.02f, 0.18f);
            Material accentMat = CreateMaterial("DragonElementGlow", accent, accent * 3.8f, 0.05f, 0.62f);
            Material hornMat = CreateMaterial("DragonHorns", horn, dragonElement == DragonElement.Ice ? accent * 0.18f : Color.black, 0.08f, 0.56f);

            // BuildBody must come before BuildAimPoints, which parents the mouth point under the
            // head transform set here.
            BuildBody(hideMat, scaleMat, hornMat, accentMat);
            BuildWings(wingMat, scaleMat, accentMat);
            BuildTail(hideMat, scaleMat, accentMat);
            BuildLegs(hideMat, hornMat);
            BuildAimPoints(accentMat);
        }

        public void TriggerCast(float duration)
        {
            // The deadline only moves later: a cast never shortens an active one, and durations
            // under 0.15 s are raised to 0.15 s. Example: castUntil 10, time 8, duration 1 gives
            // max(10, 9) = 10; duration 0.05 at time 8 gives 8.15.
            castUntil = Mathf.Max(castUntil, Time.time + Mathf.Max(0.15f, duration));
        }

        /// <summary>
        /// The ability index does not change the animation; every ability plays the same cast pose
        /// for the given duration.
        /// </summary>
        public override void TriggerAbility(int abilityIndex, float duration)
        {
            TriggerCast(duration);
        }

        private void Update()
        {
            float t = Time.time;
            // Cast is a 0-or-1 flag, so every cast term below switches on and off at once with no
            // blend.
            float cast = Time.time < castUntil ? 1f : 0f;

            // Bobs ±0.20 around the stored base with a period of about 4.3 s (2π / 1.45); any
            // outside change to localPosition is overwritten next frame.
            transform.localPosition = baseLocalPosition + Vector3.up * (Mathf.Sin(t * 1.45f) * 0.20f);
            // Slow sway of up to ±1.8° pitch and ±4.2° roll; the differing rates keep the two
            // motions out of step.
            transform.localRotation = baseLocalRotation * Quaternion.Euler(Mathf.Sin(t * 0.72f) * 1.8f, 0f, Mathf.Sin(t * 0.58f) * 4.2f);

            // Two summed sines give a flap of at most ±28° with a faster ripple on top; both wings
            // share it with mirrored sign.
            float wingPhase = Mathf.Sin(t * 4.15f) * 24f + Mathf.Sin(t * 8.3f) * 4f;
            if (leftWing != null)
                leftWing.localRotation = leftWingRest * Quaternion.Euler(0f, cast * -8f, wingPhase + cast * 12f);
            if (rightWing != null)
                rightWing.localRotation = rightWingRest * Quaternion.Euler(0f, cast * 8f, -wingPhase - cast * 12f);

            if (head != null)
                head.localRotation = Quaternion.Euler(cast * -10f + Mathf.Sin(t * 1.2f) * 1.5f, Mathf.Sin(t * 0.82f) * 3f, 0f);
            if (lowerJaw != null)
            {
                // The jaw swings between 20° and 28° while casting and rests at 2° otherwise.
                float jaw = cast > 0f ? 24f + Mathf.Sin(t * 18f) * 4f : 2f;
                lowerJaw.localRotation = Quaternion.Euler(jaw, 0f, 0f);
            }
            if (mouthGlow != null)
            {
                // The glow pulses between 0.22 and 0.34 while casting; 0.10 matches the scale set
                // in BuildAimPoints.
                float pulse = cast > 0f ? 0.28f + Mathf.Sin(t * 17f) * 0.06f : 0.10f;
                mouthGlow.localScale = Vector3.one * pulse;
            }

            // Each pivot lags the previous by 0.58 rad and swings wider: pivot 0 moves ±4°, pivot
            // 8 moves ±16°. Pivots are chained, so rotations add up toward the tip, giving a
            // travelling wave.
            for (int i = 0; i < tailPivots.Count; i++)
            {
                float phase = Mathf.Sin(t * 1.55f - i * 0.58f) * (4f + i * 1.5f);
                float vertical = Mathf.Sin(t * 1.10f - i * 0.36f) * 1.8f;
                tailPivots[i].localRotation = Quaternion.Euler(vertical, phase, 0f);
            }
        }

        /// <summary>
        /// Builds torso, back plates, neck, head with jaw, eyes, horns and spine spikes. It sets
        /// head and lowerJaw, which Update animates and BuildAimPoints requires.
        /// </summary>
        private void BuildBody(Material body, Material scales, Material horn, Material accent)
        {
            // Ring centres run along Z from tail end (−2.05) to chest (1.43); each radius pair
            // gives ring width (x) and height (y), widest at the fourth ring.
            Vector3[] centers =
            {
                new Vector3(0f, -0.02f, -2.05f),
                new Vector3(0f, 0.03f, -1.46f),
                new Vector3(0f, 0.10f, -0.72f),
                new Vector3(0f, 0.16f, 0.12f),
                new Vector3(0f, 0.20f, 0.92f),
                new Vector3(0f, 0.22f, 1.43f)
            };
            Vector2[] radii =
            {
                new Vector2(0.42f, 0.36f),
                new Vector2(0.78f, 0.66f),
                new Vector2(1.10f, 0.84f),
                new Vector2(1.24f, 0.92f),
                new Vector2(1.06f, 0.82f),
                new Vector2(0.70f, 0.61f)
            };
            Mesh torsoMesh = CreateLoftMesh("DragonTorso", centers, radii, 18);
            generatedMeshes.Add(torsoMesh);
            CreateMeshObject("OrganicTorso", transform, torsoMesh, body);

            // A flatter loft above the torso, about 0.18 to 0.25 high, reads as a layer of back
            // armour.
            Vector3[] backCenters =
            {
                new Vector3(0f, 0.54f, -1.30f),
                new Vector3(0f, 0.72f, -0.54f),
                new Vector3(0f, 0.78f, 0.24f),
                new Vector3(0f, 0.70f, 0.92f)
            };
            Vector2[] backRadii =
            {
                new Vector2(0.52f, 0.18f),
                new Vector2(0.82f, 0.24f),
                new Vector2(0.91f, 0.25f),
                new Vector2(0.60f, 0.19f)
            };
            Mesh backMesh = CreateLoftMesh("DragonBackArmor", backCenters, backRadii, 16);
            generatedMeshes.Add(backMesh);
            CreateMeshObject("LayeredBackScales", transform, backMesh, scales);

            // The neck hangs off its own root at the chest end so the head chain can be placed
            // relative to it.
            Transform neckRoot = new GameObject("NeckRoot").transform;
            neckRoot.SetParent(transform, false);
            neckRoot.localPosition = new Vector3(0f, 0.16f, 1.30f);
            Vector3[] neckCenters =
            {
                new Vector3(0f, 0.04f, 0f),
                new Vector3(0f, 0.22f, 0.48f),
                new Vector3(0f, 0.47f, 0.97f),
                new Vector3(0f, 0.62f, 1.48f),
                new Vector3(0f, 0.66f, 1.86f)
            };
            Vector2[] neckRadii =
            {
                new Vector2(0.66f, 0.58f),
                new Vector2(0.61f, 0.54f),
                new Vector2(0.52f, 0.47f),
                new Vector2(0.43f, 0.39f),
                new Vector2(0.37f, 0.34f)
            };
            Mesh neckMesh = CreateLoftMesh("DragonNeck", neckCenters, neckRadii, 16);
            generatedMeshes.Add(neckMesh);
            CreateMeshObject("CurvedNeck", neckRoot, neckMesh, body);

            head = new GameObject("HeadPivot").transform;
            head.SetParent(neckRoot, false);
            // Putting the head pivot at the last neck ring centre makes head rotations in Update
            // turn about the neck tip.
            head.localPosition = neckCenters[neckCenters.Length - 1];

            Vector3[] skullCenters =
            {
                new Vector3(0f, 0.02f, -0.28f),
                new Vector3(0f, 0.08f, 0.14f),
                new Vector3(0f, 0.03f, 0.58f),
                new Vector3(0f, -0.07f, 1.03f),
                new Vector3(0f, -0.10f, 1.34f)
            };
            Vector2[] skullRadii =
            {
                new Vector2(0.48f, 0.40f),
                new Vector2(0.68f, 0.50f),
                new Vector2(0.60f, 0.43f),
                new Vector2(0.43f, 0.31f),
                new Vector2(0.26f, 0.20f)
            };
            Mesh skullMesh = CreateLoftMesh("SculptedDragonHead", skullCenters, skullRadii, 14);
            generatedMeshes.Add(skullMesh);
            CreateMeshObject("SculptedSkullAndSnout", head, skullMesh, body);
            CreateBoneBetween("BrowRidge_L", head, new Vector3(-0.48f, 0.32f, 0.10f), new Vector3(-0.30f, 0.25f, 0.78f), 0.085f, scales);
            CreateBoneBetween("BrowRidge_R", head, new Vector3(0.48f, 0.32f, 0.10f), new Vector3(0.30f, 0.25f, 0.78f), 0.085f, scales);

            // The jaw pivots at the rear of its own loft, so opening rotates it about that hinge
            // under the skull.
            lowerJaw = new GameObject("LowerJawPivot").transform;
            lowerJaw.SetParent(head, false);
            lowerJaw.localPosition = new Vector3(0f, -0.27f, 0.43f);
            Mesh jawMesh = CreateLoftMesh("DragonLowerJaw", new[]
            {
                Vector3.zero,
                new Vector3(0f, -0.01f, 0.48f),
                new Vector3(0f, 0.02f, 0.92f)
            }, new[]
            {
                new Vector2(0.42f, 0.13f),
                new Vector2(0.36f, 0.11f),
                new Vector2(0.22f, 0.08f)
            }, 12);
            generatedMeshes.Add(jawMesh);
            CreateMeshObject("TaperedLowerJaw", lowerJaw, jawMesh, body);

            BuildEye(head, new Vector3(-0.46f, 0.19f, 0.54f), accent);
            BuildEye(head, new Vector3(0.46f, 0.19f, 0.54f), accent);
            CreateBoneBetween("Horn_L", head, new Vector3(-0.38f, 0.34f, 0.02f), new Vector3(-0.72f, 0.80f, -0.72f), 0.09f, horn);
            CreateBoneBetween("Horn_R", head, new Vector3(0.38f, 0.34f, 0.02f), new Vector3(0.72f, 0.80f, -0.72f), 0.09f, horn);
            CreateBoneBetween("JawHorn_L", head, new Vector3(-0.42f, -0.13f, 0.44f), new Vector3(-0.68f, -0.06f, 0.05f), 0.055f, horn);
            CreateBoneBetween("JawHorn_R", head, new Vector3(0.42f, -0.13f, 0.44f), new Vector3(0.68f, -0.06f, 0.05f), 0.055f, horn);

            // One seven-sided cone mesh is shared by all ten spikes and registered once for
            // cleanup.
            Mesh spikeMesh = CreateConeMesh(7);
            generatedMeshes.Add(spikeMesh);
            for (int i = 0; i < 10; i++)
            {
                GameObject spike = CreateMeshObject($"BackSpike_{i:00}", transform, spikeMesh, horn);
                // Spikes step back 0.38 and down 0.036 each: the first sits at z 1.18, y 0.88, the
                // tenth at z −2.24, y 0.556; their height scale shrinks from 0.48 to 0.282.
                spike.transform.localPosition = new Vector3(0f, 0.88f - i * 0.036f, 1.18f - i * 0.38f);
                spike.transform.localScale = new Vector3(0.16f, 0.48f - i * 0.022f, 0.16f);
                spike.transform.localRotation = Quaternion.Euler(-10f, 0f, 0f);
            }
        }

        /// <summary>
        /// Wing pivots sit at mirrored shoulders; the membranes, bones and runes are children, so
        /// rotating a pivot moves the whole wing.
        /// </summary>
        private void BuildWings(Material wingMaterial, Material boneMaterial, Material accent)
        {
            Vector3 leftBasePosition = new Vector3(-0.78f, 0.48f, 0.34f);
            Vector3 rightBasePosition = new Vector3(0.78f, 0.48f, 0.34f);
            leftWing = new GameObject("WingPivot_L").transform;
            leftWing.SetParent(transform, false);
            leftWing.localPosition = leftBasePosition;
            leftWing.localRotation = Quaternion.Euler(-4f, 5f, -10f);

            rightWing = new GameObject("WingPivot_R").transform;
            rightWing.SetParent(transform, false);
            rightWing.localPosition = rightBasePosition;
            rightWing.localRotation = Quaternion.Euler(-4f, -5f, 10f);

            Mesh leftMesh = CreateWingMesh(false);
            Mesh rightMesh = CreateWingMesh(true);
            generatedMeshes.Add(leftMesh);
            generatedMeshes.Add(rightMesh);
            CreateMeshObject("WingMembrane_L", leftWing, leftMesh, wingMaterial);
            CreateMeshObject("WingMembrane_R", rightWing, rightMesh, wingMaterial);
            BuildWingBones(leftWing, -1f, boneMaterial);
            BuildWingBones(rightWing, 1f, boneMaterial);

            GameObject leftRune = CreatePrimitive(PrimitiveType.Sphere, "WingRune_L", leftWing, accent);
            leftRune.transform.localPosition = new Vector3(-3.18f, 0.07f, -0.92f);
            leftRune.transform.localScale = new Vector3(0.11f, 0.045f, 0.11f);
            GameObject rightRune = CreatePrimitive(PrimitiveType.Sphere, "WingRune_R", rightWing, accent);
            rightRune.transform.localPosition = new Vector3(3.18f, 0.07f, -0.92f);
            rightRune.transform.localScale = new Vector3(0.11f, 0.045f, 0.11f);

            // Rest rotations are read only after the pivots are fully set so Update has the tilted
            // base pose to flap around.
            leftWingRest = leftWing.localRotation;
            rightWingRest = rightWing.localRotation;
        }

        /// <summary>
        /// Side is −1 for the left and +1 for the right, mirroring X. The joint points match
        /// vertices of the wing profile, so bones run along the membrane edges.
        /// </summary>
        private void BuildWingBones(Transform wing, float side, Material material)
        {
            Vector3 humerus = new Vector3(side * 2.45f, 0.22f, -0.38f);
            Vector3 carpal = new Vector3(side * 4.15f, 0.05f, -1.06f);
            Vector3 outerTip = new Vector3(side * 5.35f, -0.13f, -1.94f);
            CreateBoneBetween("WingUpperArm", wing, Vector3.zero, humerus, 0.15f, material);
            CreateBoneBetween("WingForearm", wing, humerus, carpal, 0.115f, material);
            CreateBoneBetween("WingLeadingFinger", wing, carpal, outerTip, 0.072f, material);
            CreateBoneBetween("WingFingerOuter", wing, carpal, new Vector3(side * 3.92f, -0.42f, -3.08f), 0.060f, material);
            CreateBoneBetween("WingFingerMiddle", wing, humerus, new Vector3(side * 2.45f, -0.36f, -2.52f), 0.064f, material);
            CreateBoneBetween("WingFingerInner", wing, Vector3.zero, new Vector3(side * 0.72f, -0.18f, -1.26f), 0.068f, material);
        }

        /// <summary>
        /// Builds a chain of nine pivots, each parented to the last, with one tapering loft segment
        /// per pivot and a glowing sphere at the tip.
        /// </summary>
        private void BuildTail(Material body, Material scales, Material accent)
        {
            tailPivots.Clear();
            Transform parent = transform;
            Vector3 local = new Vector3(0f, 0f, -1.82f);
            for (int i = 0; i < 9; i++)
            {
                Transform pivot = new GameObject($"TailPivot_{i:00}").transform;
                pivot.SetParent(parent, false);
                // The first pivot is placed from the body root; the rest sit 0.62 behind their
                // parent, while each segment is 0.66 long, so neighbours overlap by 0.04.
                pivot.localPosition = i == 0 ? local : new Vector3(0f, 0f, -0.62f);
                tailPivots.Add(pivot);

                // Start radius tapers from 0.50 to 0.075 over i/8, end radius over (i+1)/9.
                // Example: i = 0 runs from 0.50 to about 0.449; i = 8 runs from 0.075 to 0.045.
                float radius = Mathf.Lerp(0.50f, 0.075f, i / 8f);
                float nextRadius = Mathf.Lerp(0.50f, 0.045f, (i + 1) / 9f);
                Mesh mesh = CreateLoftMesh($"TailSegmentMesh_{i:00}", new[]
                {
                    Vector3.zero,
                    new Vector3(0f, 0f, -0.34f),
                    new Vector3(0f, 0f, -0.66f)
                }, new[]
                {
                    new Vector2(radius, radius * 0.86f),
                    new Vector2(Mathf.Lerp(radius, nextRadius, 0.5f), Mathf.Lerp(radius, nextRadius, 0.5f) * 0.86f),
                    new Vector2(nextRadius, nextRadius * 0.86f)
                }, 12);
                generatedMeshes.Add(mesh);
                // Segments 1, 4 and 7 use the scale material; the rest use body material.
                CreateMeshObject($"TailSegment_{i:00}", pivot, mesh, i % 3 == 1 ? scales : body);
                parent = pivot;
            }

            // After the loop, parent is the last pivot, so the glow sits at the end of the final
            // segment and follows the whole tail wave.
            GameObject core = CreatePrimitive(PrimitiveType.Sphere, "TailElementGlow", parent, accent);
            core.transform.localPosition = new Vector3(0f, 0f, -0.66f);
            core.transform.localScale = Vector3.one * 0.14f;
        }

        private void BuildLegs(Material body, Material claw)
        {
            BuildLeg("FrontLeg_L", new Vector3(-0.78f, -0.48f, 0.92f), -1f, body, claw);
            BuildLeg("FrontLeg_R", new Vector3(0.78f, -0.48f, 0.92f), 1f, body, claw);
            BuildLeg("RearLeg_L", new Vector3(-0.88f, -0.46f, -0.86f), -1f, body, claw);
            BuildLeg("RearLeg_R", new Vector3(0.88f, -0.46f, -0.86f), 1f, body, claw);
        }

        /// <summary>
        /// Each leg is a hip transform with upper and lower capsules meeting at a knee, plus three
        /// claws from the ankle; side mirrors X for left and right.
        /// </summary>
        private void BuildLeg(string name, Vector3 hip, float side, Material body, Material claw)
        {
            Transform leg = new GameObject(name).transform;
            leg.SetParent(transform, false);
            leg.localPosition = hip;
            CreateBoneBetween("Upper", leg, Vector3.zero, new Vector3(side * 0.28f, -0.48f, -0.15f), 0.18f, body);
            CreateBoneBetween("Lower", leg, new Vector3(side * 0.28f, -0.48f, -0.15f), new Vector3(side * 0.40f, -0.72f, 0.28f), 0.12f, body);

            // c runs −1, 0, 1, spreading claws 0.10 apart in Z; the two outer claws reach 0.04
            // further forward and are named Claw_0 to Claw_2.
            for (int c = -1; c <= 1; c++)
            {
                Vector3 start = new Vector3(side * 0.40f, -0.72f, 0.28f + c * 0.10f);
                Vector3 end = start + new Vector3(side * 0.10f, -0.05f, 0.30f + Mathf.Abs(c) * 0.04f);
                CreateBoneBetween($"Claw_{c + 1}", leg, start, end, 0.045f, claw);
            }
        }

        /// <summary>
        /// The mouth point and glow are parented to head, so they follow head and neck motion; this
        /// needs BuildBody to have run.
        /// </summary>
        private void BuildAimPoints(Material accent)
        {
            Mouth = new GameObject("MouthPoint").transform;
            Mouth.SetParent(head, false);
            Mouth.localPosition = new Vector3(0f, -0.10f, 1.56f);
            mouthGlow = CreatePrimitive(PrimitiveType.Sphere, "MouthGlow", Mouth, accent).transform;
            mouthGlow.localScale = Vector3.one * 0.10f;
            // The point light rides on the glow sphere and takes its element colour; shadows are
            // off for this light.
            Light mouthLight = mouthGlow.gameObject.AddComponent<Light>();
            mouthLight.type = LightType.Point;
            mouthLight.color = element == DragonElement.Fire ? new Color(1f, 0.25f, 0.02f) : new Color(0.25f, 0.82f, 1f);
            mouthLight.range = 4.5f;
            mouthLight.intensity = 2.8f;
            mouthLight.shadows = LightShadows.None;

            // The aim point sits on the root rather than the head, so it follows the bob and sway
            // but not head turns or jaw motion.
            Transform aim = new GameObject("AimPoint").transform;
            aim.SetParent(transform, false);
            aim.localPosition = new Vector3(0f, 0.34f, 0.25f);
            AimPoint = aim;
        }

        private void BuildEye(Transform parent, Vector3 position, Material material)
        {
            GameObject eye = CreatePrimitive(PrimitiveType.Sphere, "ElementEye", parent, material);
            eye.transform.localPosition = position;
            eye.transform.localScale = new Vector3(0.14f, 0.11f, 0.08f);
        }

        /// <summary>
        /// Prefers the URP Lit shader and falls back to Standard if it is not found. Color sets the
        /// main colour; _BaseColor is set as well where the shader has it.
        /// </summary>
        private Material CreateMaterial(string materialName, Color color, Color emission, float metallic, float smoothness)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
                shader = Shader.Find("Standard");

            Material mat = new Material(shader)
            {
                name = materialName,
                color = color
            };
            if (mat.HasProperty(BaseColor))
                mat.SetColor(BaseColor, color);
            if (mat.HasProperty(Metallic))
                mat.SetFloat(Metallic, metallic);
            if (mat.HasProperty(Smoothness))
                mat.SetFloat(Smoothness, smoothness);
            // Emission is turned on only for a visible colour (largest channel above 0.001) on
            // shaders with _EmissionColor; black emission leaves the keyword off.
            if (emission.maxColorComponent > 0.001f && mat.HasProperty(EmissionColor))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor(EmissionColor, emission);
            }

            materials.Add(mat);
            return mat;
        }

        private GameObject CreatePrimitive(PrimitiveType primitiveType, string objectName, Transform parent, Material material)
        {
            // Collider is disabled so the decorative parts do not collide or block raycasts; the
            // primitive's built-in mesh is not tracked for destruction.
            GameObject item = GameObject.CreatePrimitive(primitiveType);
            item.name = objectName;
            item.transform.SetParent(parent, false);
            Collider collider = item.GetComponent<Collider>();
            if (collider != null)
                collider.enabled = false;

            Renderer renderer = item.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            renderers.Add(renderer);
            return item;
        }

        private GameObject CreateMeshObject(string objectName, Transform parent, Mesh mesh, Material material)
        {
            GameObject item = new GameObject(objectName);
            item.transform.SetParent(parent, false);
            MeshFilter filter = item.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            MeshRenderer renderer = item.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;
            renderers.Add(renderer);
            return item;
        }

        /// <summary>
        /// A capsule primitive is 2 units tall along Y and 1 unit wide, so scaling Y by half the
        /// length spans start to end, and the value passed as radius becomes the full width.
        /// Example: (0,0,0) to (2.45, 0.22, −0.38) is about 2.49 long, giving Y scale about 1.245,
        /// centred at the midpoint with Y rotated onto the direction.
        /// </summary>
        private void CreateBoneBetween(string objectName, Transform parent, Vector3 start, Vector3 end, float radius, Material material)
        {
            GameObject bone = CreatePrimitive(PrimitiveType.Capsule, objectName, parent, material);
            Vector3 delta = end - start;
            bone.transform.localPosition = (start + end) * 0.5f;
            bone.transform.localRotation = Quaternion.FromToRotation(Vector3.up, delta.normalized);
            bone.transform.localScale = new Vector3(radius, delta.magnitude * 0.5f, radius);
        }

        /// <summary>
        /// Mismatched or too-short inputs give an empty named mesh rather than an error; fewer than
        /// six sides are raised to six.
        /// </summary>
        private static Mesh CreateLoftMesh(string meshName, Vector3[] centers, Vector2[] radii, int sides)
        {
            if (centers == null || radii == null || centers.Length < 2 || centers.Length != radii.Length)
                return new Mesh { name = meshName };
            sides = Mathf.Max(6, sides);

            List<Vector3> vertices = new List<Vector3>(centers.Length * sides + 2);
            List<Vector2> uvs = new List<Vector2>(centers.Length * sides + 2);
            // Ring vertices plus two cap centres; the index capacity matches exactly: two
            // triangles per side per gap plus one per side per cap.
            List<int> triangles = new List<int>((centers.Length - 1) * sides * 6 + sides * 6);

            for (int center = 0; center < centers.Length; center++)
            {
                // V runs 0 at the first ring to 1 at the last; rings lie in the XY plane at each
                // centre, so the lofts here run along Z.
                float vCoordinate = center / (centers.Length - 1f);
                for (int side = 0; side < sides; side++)
                {
                    float angle = (side * Mathf.PI * 2f) / sides;
                    // Each ring is an ellipse with x radius as width and y radius as height.
                    Vector3 radial = new Vector3(Mathf.Cos(angle) * radii[center].x, Mathf.Sin(angle) * radii[center].y, 0f);
                    vertices.Add(centers[center] + radial);
                    uvs.Add(new Vector2(side / (float)sides, vCoordinate));
                }
            }

            for (int center = 0; center < centers.Length - 1; center++)
            {
                // a and b are the first vertex indices of this ring and the next; the modulo on
                // next closes each ring without a duplicate seam vertex.
                int a = center * sides;
                int b = (center + 1) * sides;
                for (int side = 0; side < sides; side++)
                {
                    int next = (side + 1) % sides;
                    triangles.Add(a + side); triangles.Add(b + side); triangles.Add(b + next);
                    triangles.Add(a + side); triangles.Add(b + next); triangles.Add(a + next);
                }
            }

            // Cap centres are added after the rings. Example: six centres with 18 sides give 108
            // ring vertices, indices 108 and 109 for the caps, and 216 triangles.
            int startIndex = vertices.Count;
            vertices.Add(centers[0]);
            uvs.Add(new Vector2(0.5f, 0f));
            int endIndex = vertices.Count;
            vertices.Add(centers[centers.Length - 1]);
            uvs.Add(new Vector2(0.5f, 1f));
            int endRing = (centers.Length - 1) * sides;
            for (int side = 0; side < sides; side++)
            {
                int next = (side + 1) % sides;
                // The start cap fans over ring 0 in reverse order to the end cap so both caps face
                // outward along the path.
                triangles.Add(startIndex); triangles.Add(next); triangles.Add(side);
                triangles.Add(endIndex); triangles.Add(endRing + side); triangles.Add(endRing + next);
            }

            Mesh mesh = new Mesh
            {
                name = meshName,
                vertices = vertices.ToArray(),
                triangles = triangles.ToArray(),
                uv = uvs.ToArray()
            };
            // Ring vertices are shared by side and cap triangles, so recalculated normals are
            // smoothed across those edges.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Mesh CreateWingMesh(bool right)
        {
            // Side mirrors every X coordinate so both wings come from one profile.
            float side = right ? 1f : -1f;
            Vector3[] profile =
            {
                Vector3.zero,
                new Vector3(side * 1.25f, 0.18f, -0.10f),
                new Vector3(side * 2.45f, 0.22f, -0.38f),
                new Vector3(side * 4.15f, 0.05f, -1.06f),
                new Vector3(side * 5.35f, -0.13f, -1.94f),
                new Vector3(side * 3.92f, -0.42f, -3.08f),
                new Vector3(side * 2.45f, -0.36f, -2.52f),
                new Vector3(side * 0.72f, -0.18f, -1.26f),
                new Vector3(side * 2.46f, 0.01f, -1.36f)
            };
            // The profile is duplicated 0.028 above and below, giving a top and bottom layer 0.056
            // apart; both share UVs.
            Vector3[] vertices = new Vector3[profile.Length * 2];
            Vector2[] uvs = new Vector2[vertices.Length];
            for (int i = 0; i < profile.Length; i++)
            {
                vertices[i] = profile[i] + Vector3.up * 0.028f;
                vertices[i + profile.Length] = profile[i] - Vector3.up * 0.028f;
                // UVs are divided by the largest |x| (5.35, the outer tip) and largest |z| (3.08,
                // the outer finger point), so they stay within 0 to 1.
                uvs[i] = new Vector2(Mathf.Abs(profile[i].x) / 5.35f, Mathf.Abs(profile[i].z) / 3.08f);
                uvs[i + profile.Length] = uvs[i];
            }

            // Eight triangles over the profile indices, most fanning around point 8 near the
            // middle of the membrane.
            int[] outline = { 0, 1, 7, 1, 8, 7, 1, 2, 8, 2, 3, 8, 3, 4, 5, 3, 5, 8, 8, 5, 6, 8, 6, 7 };
            List<int> triangles = new List<int>(outline.Length * 2);
            for (int i = 0; i < outline.Length; i += 3)
            {
                int a = outline[i];
                int b = outline[i + 1];
                int c = outline[i + 2];
                // Mirroring X flips winding, so the left wing reverses vertex order; within each
                // wing the bottom layer reverses the top's order so the layers face away from each
                // other.
                if (right)
                {
                    triangles.Add(a); triangles.Add(b); triangles.Add(c);
                    triangles.Add(a + profile.Length); triangles.Add(c + profile.Length); triangles.Add(b + profile.Length);
                }
                else
                {
                    triangles.Add(a); triangles.Add(c); triangles.Add(b);
                    triangles.Add(a + profile.Length); triangles.Add(b + profile.Length); triangles.Add(c + profile.Length);
                }
            }

            Mesh mesh = new Mesh
            {
                name = right ? "DragonWing_R" : "DragonWing_L",
                vertices = vertices,
                triangles = triangles.ToArray(),
                uv = uvs
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A unit cone: apex at (0,1,0), base centre at the origin, base ring of radius 1 in XZ;
        /// callers scale it.
        /// </summary>
        private static Mesh CreateConeMesh(int sides)
        {
            List<Vector3> vertices = new List<Vector3> { new Vector3(0f, 1f, 0f), Vector3.zero };
            for (int i = 0; i < sides; i++)
            {
                float angle = (i * Mathf.PI * 2f) / sides;
                vertices.Add(new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)));
            }
            List<int> triangles = new List<int>();
            for (int i = 0; i < sides; i++)
            {
                int a = 2 + i;
                int b = 2 + (i + 1) % sides;
                // Side triangles fan from the apex and base triangles from the base centre in
                // reverse order, so the base faces down.
                triangles.Add(0); triangles.Add(a); triangles.Add(b);
                triangles.Add(1); triangles.Add(b); triangles.Add(a);
            }
            Mesh mesh = new Mesh { name = "DragonSpike", vertices = vertices.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Materials and meshes made with new are not freed with the GameObjects, so they are
        /// destroyed here; the null checks skip any already destroyed.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Material mat in materials)
            {
                if (mat != null)
                    Destroy(mat);
            }
            foreach (Mesh mesh in generatedMeshes)
            {
                if (mesh != null)
                    Destroy(mesh);
            }
        }
    }
}
