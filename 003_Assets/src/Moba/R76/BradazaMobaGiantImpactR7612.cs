/*
 * Spawns a short-lived dust-and-debris effect at a point. The effect is parented to the match, and
 * it uses a larger, denser burst when stomp is true. Emit builds and configures everything while
 * the object is inactive, then activates it, plays the burst and schedules destruction after 1.1
 * s. Update then moves each debris piece along a fixed arc and hides the effect wherever vision
 * rules forbid rendering.
 */
using UnityEngine;

namespace Bradaza.Moba.R76
{
    public sealed class BradazaMobaGiantImpactR7612 : MonoBehaviour
    {
        public static void Emit(BradazaMobaMatchR765 match,
            BradazaMobaGiantModelR7612 model, Vector3 point, bool stomp)
        {
            // No effect is made without a running match or a model to take meshes and materials
            // from.
            if (match == null || !match.Running || model == null) return;
            GameObject g = new GameObject("R7612_Tas_Toz_Etkisi");
            // Keeping the object inactive stops Update from running before the fields below are
            // set.
            g.SetActive(false);
            g.transform.SetParent(match.transform, false);
            g.transform.position = point + Vector3.up * 0.08f;
            BradazaMobaGiantImpactR7612 impact = g.AddComponent<BradazaMobaGiantImpactR7612>();
            impact.match = match;
            ParticleSystem particles = g.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = false; main.loop = false; main.duration = 0.15f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, stomp ? 2.3f : 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.65f, stomp ? 2.1f : 1.25f);
            main.startColor = new Color(0.47f, 0.40f, 0.29f, 0.55f);
            main.maxParticles = 48;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            // A single burst at time zero emits 32 particles for a stomp or 16 otherwise;
            // continuous emission is off.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(stomp ? 32 : 16)) });
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = stomp ? 2.4f : 0.55f;
            // Turning the emitter 90° about X lays the circle flat on the ground.
            shape.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.ColorOverLifetimeModule color = particles.colorOverLifetime;
            color.enabled = true;
            Gradient gradient = new Gradient();
            // Alpha rises from 0 to full by 10% of each particle's life, then fades back to 0.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f),
                    new GradientAlphaKey(0f, 1f) });
            color.color = gradient;
            ParticleSystemRenderer ps = particles.GetComponent<ParticleSystemRenderer>();
            ps.sharedMaterial = model.dustMaterial;
            ps.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.receiveShadows = false;

            int pieces = stomp ? 8 : 5;
            impact.pieces = new Transform[pieces]; impact.velocities = new Vector3[pieces];
            for (int i = 0; i < pieces; i++)
            {
                GameObject rock = new GameObject("Parca");
                rock.transform.SetParent(g.transform, false);
                rock.AddComponent<MeshFilter>().sharedMesh = model.rockMesh;
                rock.AddComponent<MeshRenderer>().sharedMaterial = model.rockMaterial;
                // Scale cycles 0.08, 0.105, 0.13 with i % 3.
                rock.transform.localScale = Vector3.one * (0.08f + (i % 3) * 0.025f);
                // Pieces are spread evenly around the circle: 8 at 45° steps for a stomp, 5 at 72°
                // otherwise.
                float angle = i * Mathf.PI * 2f / pieces;
                impact.pieces[i] = rock.transform;
                impact.velocities[i] = new Vector3(Mathf.Cos(angle), 1.3f + (i % 3) * 0.2f,
                    Mathf.Sin(angle)) * (stomp ? 2.3f : 1.6f);
            }
            impact.renderers = g.GetComponentsInChildren<Renderer>(true);
            g.SetActive(true);
            impact.Visibility();
            particles.Play();
            Destroy(g, 1.1f);
        }

        private BradazaMobaMatchR765 match;
        private float elapsed; private Renderer[] renderers;
        private Transform[] pieces; private Vector3[] velocities;

        private void Update()
        {
            // The effect removes itself at once if the match ends, without waiting for the 1.1 s
            // timer.
            if (match == null || !match.Running) { Destroy(gameObject); return; }
            elapsed += Time.deltaTime;
            for (int i = 0; i < pieces.Length; i++)
                if (pieces[i] != null)
                {
                    // Each piece follows v·t − 5t² upward. For example, stomp piece 0 starts at
                    // (2.3, 2.99, 0) and falls below −0.08 at about t = 0.62 s.
                    pieces[i].localPosition = velocities[i] * elapsed - Vector3.up * (5f * elapsed * elapsed);
                    pieces[i].Rotate(250f * Time.deltaTime, 80f * Time.deltaTime, 0f);
                    // A piece that drops below ground is hidden rather than destroyed.
                    if (pieces[i].localPosition.y < -0.08f) pieces[i].gameObject.SetActive(false);
                }
            Visibility();
        }

        private void Visibility()
        {
            bool visible = Bradaza.Combat.BradazaVisionRulesR762.CanRenderPoint(transform.position);
            foreach (Renderer r in renderers) if (r != null) r.forceRenderingOff = !visible;
        }
    }
}
