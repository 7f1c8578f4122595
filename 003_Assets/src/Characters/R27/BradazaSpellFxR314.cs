/*
 * Plays short spell effects built from textured quads, called cards, plus an optional jagged line.
 * Each effect lives on its own GameObject that destroys itself once its lifetime ends. The static
 * Charge, Burst and Lightning builders call Create to set the start time and duration, then
 * AddCard once per sprite. Each card gets its own runtime material made from an additive shader.
 * Update turns elapsed time into a 0–1 fraction, and UpdateVisuals uses it to move, scale, spin
 * and fade every card and to redraw the bolt. OnDestroy frees the materials and the quad mesh that
 * the instance created.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Characters.R27
{
    public sealed class BradazaSpellFxR314 : MonoBehaviour
    {
        private const string Root = "BradazaHeroesR31/FX/";
        /// <summary>
        /// Per-sprite state: position is origin + velocity × elapsed seconds, scale blends from
        /// startSize to endSize, and the tint alpha is multiplied by the shared fade.
        /// </summary>
        private sealed class Card
        {
            public Transform transform; public Material material; public Vector3 velocity, origin;
            public float startSize, endSize, spin; public bool billboard; public Color tint;
        }
        private readonly List<Card> cards = new List<Card>();
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// The quad is built lazily by the first card and shared by all cards of this instance.
        /// </summary>
        private Mesh quad; private LineRenderer bolt; private Vector3 boltEnd; private Color boltColor;
        /// <summary>
        /// charging switches to a fade-in with linear growth instead of a fade-out with eased
        /// growth.
        /// </summary>
        private float started, seconds; private bool charging;

        private static BradazaSpellFxR314 Create(string label, Vector3 point, float life)
        {
            var go = new GameObject(label); go.transform.position = point;
            // Clamping the life to at least 0.05 keeps Update's division by seconds away from
            // zero.
            var fx = go.AddComponent<BradazaSpellFxR314>(); fx.started = Time.time; fx.seconds = Mathf.Max(.05f, life); return fx;
        }
        private Material MakeMaterial(string texture, Color tint)
        {
            // The shader is looked up in Resources first and then by name; a null result makes
            // callers skip the card or the bolt.
            var shader = Resources.Load<Shader>(Root + "SpellAdditive"); if (shader == null) shader = Shader.Find("Bradaza/R31/SpellAdditive"); if (shader == null) return null;
            var material = new Material(shader) { name = "R31.4 FX (runtime)" };
            // A null or empty texture means plain white, which the bolt uses; the material is
            // tracked before AddCard checks its texture, so OnDestroy still frees it.
            material.mainTexture = string.IsNullOrEmpty(texture) ? Texture2D.whiteTexture : Resources.Load<Texture2D>(Root + texture);
            material.color = tint; materials.Add(material); return material;
        }
        private void AddCard(string texture, Vector3 local, float from, float to, Color tint, bool billboard, Vector3 velocity, float spin = 0)
        {
            var material = MakeMaterial(texture, tint); if (material == null || material.mainTexture == null) return;
            if (quad == null)
            {
                quad = new Mesh { name = "R31.4 FX Quad" };
                // A unit square centred on the origin in the XY plane, made of two triangles.
                quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
                quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }; quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
                quad.triangles = new[] { 0, 1, 2, 0, 2, 3 }; quad.RecalculateBounds();
            }
            var go = new GameObject(texture); go.transform.SetParent(transform, false); go.transform.localPosition = local;
            // Flat cards are tipped 90° about X to lie on the ground; billboards are turned toward
            // the camera every frame instead.
            go.transform.localScale = Vector3.one * from; if (!billboard) go.transform.localRotation = Quaternion.Euler(90, 0, 0);
            var filter = go.AddComponent<MeshFilter>(); filter.sharedMesh = quad;
            var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
            cards.Add(new Card { transform = go.transform, material = material, origin = local, velocity = velocity, startSize = from, endSize = to, tint = tint, billboard = billboard, spin = spin });
        }
        public static GameObject Charge(Transform owner, Color color, float seconds)
        {
            // The effect is parented while keeping its world position, so it follows the caster.
            var fx = Create("R31.4 Işık hazırlığı", owner.position, seconds); fx.charging = true; fx.transform.SetParent(owner, true);
            // The ground ring shrinks from 4 to 0.7 while spinning at 100° per second.
            fx.AddCard("exring01", Vector3.up * .12f, 4, .7f, color, false, Vector3.zero, 100);
            fx.AddCard("exlnzflar2", Vector3.up * 1.25f, .2f, 1.8f, color, true, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.PI / 4; Vector3 p = new Vector3(Mathf.Cos(a) * 1.2f, .45f, Mathf.Sin(a) * 1.2f);
                // Eight sparks start on a 1.2-radius ring and move at a velocity that brings them
                // to (0, 1.2, 0) when the effect ends. With seconds = 2, the first spark starts at
                // (1.2, .45, 0) with velocity (-0.6, 0.375, 0).
                fx.AddCard("exlnzflar1", p, .18f, .08f, color, true, (Vector3.up * 1.2f - p) / Mathf.Max(.1f, seconds));
            }
            return fx.gameObject;
        }
        public static GameObject Burst(Vector3 center, float radius, Color color)
        {
            var fx = Create("R31.4 Işık şok dalgası", center, 1.15f);
            // Radius is floored at 1; on a unit quad a scale of 2 × radius equals the ring's
            // diameter.
            fx.AddCard("exring01", Vector3.up * .14f, .5f, Mathf.Max(1, radius) * 2, color, false, Vector3.zero);
            fx.AddCard("exring01", Vector3.up * .19f, .2f, Mathf.Max(1, radius) * 1.6f, color, false, Vector3.zero, 60);
            fx.AddCard("exexplo01", Vector3.up * 1.2f, 1.5f, 4, Color.Lerp(color, Color.white, .6f), true, Vector3.zero);
            for (int i = 0; i < 16; i++)
            {
                float a = i * Mathf.PI / 8; Vector3 dir = new Vector3(Mathf.Cos(a), .12f, Mathf.Sin(a));
                // The sixteen sparks move outward at 0.85 × radius per second, so over 1.15 s they
                // travel about 0.98 radius.
                fx.AddCard("exlnzflar1", Vector3.up * .5f, .25f, .06f, color, true, dir * radius * .85f);
            }
            return fx.gameObject;
        }
        public static void Lightning(Vector3 start, Vector3 end, Color color)
        {
            // The bolt end is stored relative to the start because the line uses the effect
            // object's local space.
            var fx = Create("R31.4 Yıldırım", start, .32f); fx.boltEnd = end - start; fx.boltColor = Color.Lerp(color, Color.white, .65f);
            var material = fx.MakeMaterial(null, Color.white); if (material == null) { Destroy(fx.gameObject); return; }
            var line = fx.gameObject.AddComponent<LineRenderer>(); fx.bolt = line; line.sharedMaterial = material; line.useWorldSpace = false; line.positionCount = 13; line.widthMultiplier = .095f; line.numCapVertices = 2;
            line.shadowCastingMode = ShadowCastingMode.Off; line.receiveShadows = false;
            // Drawing once here gives the line valid points before the first Update runs.
            fx.AddCard("exlnzflar2", end - start, .5f, 1.3f, fx.boltColor, true, Vector3.zero); fx.UpdateVisuals(0);
        }
        private void Update()
        {
            float t = (Time.time - started) / seconds; if (t >= 1) { Destroy(gameObject); return; } UpdateVisuals(Mathf.Clamp01(t));
        }
        private void UpdateVisuals(float t)
        {
            var camera = Camera.main; float local = Time.time - started;
            // A charge fades in from 0.25 to 0.95; other effects fade out quadratically, so at t =
            // 0.5 the alpha factor is 0.25.
            float alpha = charging ? Mathf.Lerp(.25f, .95f, t) : (1 - t) * (1 - t);
            foreach (var card in cards)
            {
                if (card.transform == null) continue;
                card.transform.localPosition = card.origin + card.velocity * local;
                // Non-charging cards grow on an ease-out curve: at t = 0.5 they are 75% of the way
                // to endSize.
                card.transform.localScale = Vector3.one * Mathf.Lerp(card.startSize, card.endSize, charging ? t : 1 - Mathf.Pow(1 - t, 2));
                if (card.billboard && camera != null) card.transform.rotation = camera.transform.rotation;
                else if (!card.billboard) card.transform.localRotation = Quaternion.Euler(90, 0, card.spin * local);
                // Because every card owns its material, writing the alpha here affects only that
                // card.
                Color c = card.tint; c.a *= alpha; card.material.color = c;
            }
            if (bolt != null)
            {
                // The sideways axis is horizontal and perpendicular to the bolt; for a vertical
                // bolt the cross product is near zero, so world right is used.
                Vector3 side = Vector3.Cross(boltEnd.normalized, Vector3.up).normalized; if (side.sqrMagnitude < .1f) side = Vector3.right;
                Color lineColor = boltColor; lineColor.a = alpha; bolt.startColor = bolt.endColor = lineColor;
                for (int i = 0; i < 13; i++)
                {
                    // The end points stay fixed. Interior points get a sine offset of up to 0.3
                    // sideways and 0.18 upward, and the Floor term changes its phase about 35
                    // times a second, which makes the bolt flicker.
                    float step = i / 12f, jitter = i == 0 || i == 12 ? 0 : Mathf.Sin(i * 2.7f + Mathf.Floor(local * 35) * 1.8f) * .3f;
                    bolt.SetPosition(i, boltEnd * step + side * jitter + Vector3.up * jitter * .6f);
                }
            }
        }
        private void OnDestroy()
        {
            foreach (var m in materials) if (m != null) Destroy(m); if (quad != null) Destroy(quad);
        }
    }
}
