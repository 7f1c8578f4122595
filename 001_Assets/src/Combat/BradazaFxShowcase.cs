/*
 * Runs a looping demo of combat effects. Start gives the ground, caster and target new lit
 * materials, adds a ProceduralCombatVfx component, and schedules the first automatic effect half a
 * second later. Update then plays the next entry of Names whenever the auto timer expires. Play is
 * called by both Update and the OnGUI buttons: it records the label, advances the cycle and resets
 * both timers, then picks an effect by index. Projectile and Rain are coroutines that move or drop
 * orbs over several frames and call back into the vfx component for impacts, auras and cleanup.
 */
using System.Collections;
using UnityEngine;

namespace Bradaza.Combat
{
    public sealed class BradazaFxShowcase : MonoBehaviour
    {
        /// <summary>
        /// Holds every material ColorStage creates, so that OnDestroy can destroy them; the
        /// renderers only reference them through sharedMaterial.
        /// </summary>
        readonly System.Collections.Generic.List<Material> stageMaterials = new System.Collections.Generic.List<Material>();
        static readonly Color Ice = new Color(0.35f, 0.8f, 1f), Fire = new Color(1f, 0.32f, 0.035f);
        public Transform Caster, Target;
        public Renderer Ground;
        ProceduralCombatVfx vfx;
        /// <summary>
        /// The order is significant because Play's switch maps each index to one effect: index 0 is
        /// the fire projectile and index 5 combines absolute zero with freeze. Any reordering or
        /// new entry must match the cases.
        /// </summary>
        static readonly string[] Names = { "Alev Topu", "Buz Topu + Zayiflatma", "Kristal Yol", "Dondurma", "Buz Yagmuru", "Mutlak Sifir" };
        /// <summary>
        /// nextEffect is the index the auto timer plays next, and current is the label the GUI
        /// shows.
        /// </summary>
        int nextEffect; bool autoPlay = true; string current = "Hazir";
        /// <summary>
        /// nextAuto is the time of the next automatic play, and nextManual is the earliest time the
        /// GUI buttons respond again.
        /// </summary>
        float nextAuto, nextManual;

        void Start()
        {
            // If either transform is missing, the component disables itself, so Update and OnGUI
            // never run and vfx stays null.
            if (Caster == null || Target == null) { enabled = false; return; }
            vfx = gameObject.AddComponent<ProceduralCombatVfx>();
            ColorStage(Ground, new Color(0.075f, 0.09f, 0.12f));
            ColorStage(Caster.GetComponentInChildren<Renderer>(), new Color(0.3f, 0.45f, 0.6f));
            ColorStage(Target.GetComponentInChildren<Renderer>(), new Color(0.6f, 0.35f, 0.25f));
            nextAuto = Time.time + 0.5f;
        }

        void ColorStage(Renderer renderer, Color color)
        {
            if (renderer == null) return;

            // Tries the URP lit shader first, then the built-in Standard shader. If neither is
            // found, the renderer keeps its current material.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");

            if (shader == null)
                shader = Shader.Find("Standard");

            if (shader == null)
                return;

            Material material = new Material(shader);

            // Each color property is set only when the shader has it, so both the URP name
            // (_BaseColor) and the built-in name (_Color) are covered.
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", color);

            if (material.HasProperty("_Color"))
                material.SetColor("_Color", color);

            if (material.HasProperty("_Smoothness"))
                material.SetFloat("_Smoothness", 0.15f);

            renderer.sharedMaterial = material;
            stageMaterials.Add(material);
        }

        void Update()
        {
            if (autoPlay && vfx != null && Time.time >= nextAuto) Play(nextEffect);
        }

        void Play(int index)
        {
            // The cycle advances from the index just played, not from nextEffect, so clicking
            // entry 2 makes the auto cycle continue at 3. The modulo wraps 5 back to 0.
            current = Names[index]; nextEffect = (index + 1) % Names.Length;
            // Every play, manual or automatic, pushes the next automatic play 6.5 s out and locks
            // the buttons for 0.5 s.
            nextAuto = Time.time + 6.5f; nextManual = Time.time + 0.5f;
            Vector3 targetPosition = Target.position;
            switch (index)
            {
                case 0: StartCoroutine(Projectile(false)); break;
                case 1: StartCoroutine(Projectile(true)); break;
                case 2:
                    // The crystal path starts 0.6 units in front of the caster, along the
                    // normalized direction to the target.
                    Vector3 direction = (targetPosition - Caster.position).normalized;
                    vfx.PlayCrystalPath(Caster.position + direction * 0.6f, direction, 7f, 0.8f, Ice, 5f); break;
                case 3: vfx.PlayFreeze(Target, Ice, 3f); break;
                case 4: StartCoroutine(Rain(targetPosition)); break;
                case 5: vfx.PlayAbsoluteZero(targetPosition, Ice, 4f); vfx.PlayFreeze(Target, Ice, 3f); break;
            }
        }

        IEnumerator Projectile(bool frost)
        {
            GameObject orb = frost ? vfx.CreateFrostOrb(Ice) : vfx.CreateFireOrb(Fire);
            Vector3 start = Caster.position + Vector3.up * 1.4f, end = Target.position + Vector3.up * 1.1f;
            orb.transform.position = start;
            for (float elapsed = 0f; elapsed < 0.9f; elapsed += Time.deltaTime)
            {
                float t = Mathf.Clamp01(elapsed / 0.9f);
                // The sine term adds up to 0.5 units of height at the midpoint (t = 0.5) and none
                // at either end, giving an arc. The end point was fixed at launch, so a moving
                // target is not followed.
                orb.transform.position = Vector3.Lerp(start, end, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.5f;
                orb.transform.Rotate(0f, 360f * Time.deltaTime, 120f * Time.deltaTime);
                yield return null;
            }
            // A frost shot also applies a 5 s weakness aura. In both cases the orb is handed to
            // RetireProjectile after the impact.
            if (frost) { vfx.PlayFrostImpact(end, Ice, 1.25f); vfx.PlayWeaknessAura(Target, Ice, 5f); }
            else vfx.PlayFireImpact(end, Fire, 1.5f);
            vfx.RetireProjectile(orb);
        }

        IEnumerator Rain(Vector3 center)
        {
            // Starts the field effect once, then drops seven orbs 0.5 s apart at random points
            // within 2.2 units of the center, so the volley lasts about 3.5 s.
            vfx.PlayIceRainField(center, 3f, 3.5f, Ice);
            for (int i = 0; i < 7; i++)
            {
                Vector2 point = Random.insideUnitCircle * 2.2f;
                vfx.PlayFallingIceOrb(center + new Vector3(point.x, 0.08f, point.y), Ice, 0.34f);
                yield return new WaitForSeconds(0.5f);
            }
        }

        void OnGUI()
        {
            if (vfx == null) return;
            // The panel is a 280 by 330 box at the top-left of the screen.
            GUILayout.BeginArea(new Rect(16f, 16f, 280f, 330f), GUI.skin.box);
            GUILayout.Label("BRADAZA | ATES + BUZ / R01");
            GUILayout.Label("Simdi: " + current);
            autoPlay = GUILayout.Toggle(autoPlay, "Otomatik sirayla oynat");
            // Buttons are greyed out until nextManual passes. GUI.enabled is reset afterwards so
            // the text below is drawn normally.
            GUI.enabled = Time.time >= nextManual;
            for (int i = 0; i < Names.Length; i++) if (GUILayout.Button(Names[i], GUILayout.Height(29f))) Play(i);
            GUI.enabled = true;
            GUILayout.Label("Bu sahne efektleri gosterir.\nHasar ve durum testi: Bradaza_FirstPlayable.");
            GUILayout.EndArea();
        }

        void OnDestroy()
        {
            // The stage materials are created at runtime and are not assets, so they are destroyed
            // here explicitly.
            foreach (Material material in stageMaterials)
                if (material != null)
                    Destroy(material);
        }
    }
}
