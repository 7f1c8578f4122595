/*
 * A coroutine that draws a small glowing bolt flying from the caster's aim point to the target's,
 * with a trail in the given tint, then destroys it. The bolt's head color is fixed and only the
 * trail uses the tint.
 */
using System.Collections;
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Heroes.R31 {
    public static class BradazaForestBoltR58 {
        public static IEnumerator Fly(Combatant caster, Combatant target, Color tint) {
            if (caster == null || target == null) yield break;
            var start = caster.AimPoint;
            var bolt = new GameObject("Orman Bilgesi - duz atis");
            var r = bolt.AddComponent<SpriteRenderer>();
            r.sprite = BradazaHeroUiR31.Circle; r.color = new Color(.63f, 1f, .46f, .96f); r.sortingOrder = 15;
            bolt.transform.localScale = Vector3.one * .15f;
            var trail = bolt.AddComponent<TrailRenderer>();
            trail.time = .17f; trail.startWidth = .18f; trail.endWidth = .015f; trail.minVertexDistance = .025f;
            trail.startColor = new Color(tint.r, tint.g, tint.b, .8f);
            trail.endColor = new Color(tint.r, tint.g, tint.b, 0);
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            trail.sharedMaterial = Resources.Load<Material>("BradazaHeroesR31/EffectMaterial");
            // Flight time scales with distance at 23 units per second, clamped to between .16 and
            // .65 seconds. For example, 4.6 units gives .2 s, 2 units is raised to .16 s, and 23
            // units or more is held at .65 s.
            float duration = Mathf.Clamp(Vector3.Distance(start, target.AimPoint) / 23f, .16f, .65f), elapsed = 0;
            // The flight ends early if either combatant is destroyed or dies, and the bolt is
            // still destroyed below.
            while (elapsed < duration && caster != null && caster.IsAlive && target != null && target.IsAlive) {
                float u = Mathf.Clamp01(elapsed / duration);
                // The target's aim point is read again each frame, so the bolt follows a moving
                // target. The sine adds an arc that is 0 at both ends and peaks at .16 above the
                // straight line halfway along.
                bolt.transform.position = Vector3.Lerp(start, target.AimPoint, u) + Vector3.up * (.16f * Mathf.Sin(u * Mathf.PI));
                var cam = Camera.main;
                // Copying the camera rotation keeps the sprite facing the view.
                if (cam != null) bolt.transform.rotation = cam.transform.rotation;
                elapsed += Time.deltaTime; yield return null;
            }
            if (bolt != null) Object.Destroy(bolt);
        }
    }
}
