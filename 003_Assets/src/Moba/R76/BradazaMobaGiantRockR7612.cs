/*
 * Throws a rock from a giant's rock socket along a parabolic arc toward an endpoint, sweeping a
 * sphere between frames to find the first thing it strikes. Launch is the only place the fields
 * are filled in, so a rock added any other way would destroy itself on its first Update. Each
 * Update moves progress forward, samples Point in small sub-steps and stops at the nearest
 * blocking hit. Impact runs once: it hands the scaled damage to the combat component, emits the
 * impact effect and destroys the object. Visibility hides the mesh wherever the vision rules
 * refuse to render its position.
 */
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    public sealed class BradazaMobaGiantRockR7612 : MonoBehaviour
    {
        private BradazaMobaGiantCombatR7612 combat; private BradazaMobaUnitR765 owner; private BradazaMobaMatchR765 match;
        private BradazaMobaGiantModelR7612 model; private MeshRenderer skin;
        private Vector3 start, end, previous; private Quaternion rotation; private float elapsed, seconds, arc, damageScale;
        private BradazaSourceAttackR76212 sourceAttackR76212; private readonly RaycastHit[] hits = new RaycastHit[64]; private bool impacted;
        /// <summary>
        /// Does nothing unless the owner belongs to a running match and the model has a rock
        /// socket, so no rock exists outside a live match.
        /// </summary>
        public static void Launch(BradazaMobaGiantCombatR7612 combat, BradazaMobaUnitR765 owner, BradazaMobaGiantModelR7612 model, Vector3 endpoint)
        {
            if (owner == null || owner.Match == null || !owner.Match.Running || model == null || model.rockSocket == null) return;
            var go = new GameObject("R7612_Dev_Tasi"); go.transform.SetParent(owner.Match.transform, false);
            var r = go.AddComponent<BradazaMobaGiantRockR7612>(); r.combat = combat; r.owner = owner; r.match = owner.Match; r.model = model;
            r.start = r.previous = model.rockSocket.position; r.end = endpoint; r.rotation = model.rockSocket.rotation;
            // Damage scales with the owner's attack relative to 125: an attack of 125 gives 1, and
            // 250 gives 2.
            r.damageScale = owner.Actor.AttackDamage / 125f;
            r.sourceAttackR76212 = new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.Projectile, "WildMountainGiantRockThrowWarhead", owner.Actor);
            // Flight time is distance over 18, clamped: 9 units takes 0.5 s, 3 units rises to 0.45
            // s and 30 units is capped at 1.4 s.
            r.seconds = Mathf.Clamp(Vector3.Distance(r.start, endpoint) / 18f, 0.45f, 1.4f);
            // Arc height is 16% of distance within 1 to 3 units, so a 10-unit throw peaks 1.6
            // units above the straight line.
            r.arc = Mathf.Clamp(Vector3.Distance(r.start, endpoint) * 0.16f, 1f, 3f);
            go.transform.position = r.start; go.transform.rotation = r.rotation; go.transform.localScale = model.heldRock.transform.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = model.rockMesh; r.skin = go.AddComponent<MeshRenderer>(); r.skin.sharedMaterial = model.rockMaterial;
            r.Visibility();
        }
        /// <summary>
        /// The lift 4·arc·t·(1−t) is zero at t=0 and t=1, so the path starts and ends exactly on
        /// its endpoints, and it peaks at t=0.5 at exactly arc.
        /// </summary>
        private Vector3 Point(float t) { return Vector3.Lerp(start, end, t) + Vector3.up * (4 * arc * t * (1 - t)); }
        void Update()
        {
            // A stopped match, or a lost owner or combat component, removes the rock without
            // dealing damage.
            if (match == null || !match.Running || owner == null || combat == null) { Destroy(gameObject); return; }
            float oldT = Mathf.Clamp01(elapsed / seconds); elapsed += Time.deltaTime; float newT = Mathf.Clamp01(elapsed / seconds);
            // Each sweep covers at most 0.04 of the normalized flight, so a frame jump of 0.1
            // makes ceil(2.5)=3 sweeps and a fast frame cannot tunnel past a target.
            int steps = Mathf.Max(1, Mathf.CeilToInt((newT - oldT) / 0.04f));
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Point(Mathf.Lerp(oldT, newT, i / (float)steps)); Vector3 delta = p - previous;
                if (delta.sqrMagnitude > 1e-6f)
                {
                    // The sweep tests every layer with a 0.45 radius and ignores triggers.
                    int count = Physics.SphereCastNonAlloc(previous, 0.45f, delta.normalized, hits, delta.magnitude, ~0, QueryTriggerInteraction.Ignore);
                    // A full buffer may have dropped hits, so the rock is removed with no impact
                    // rather than risk choosing the wrong nearest hit.
                    if (count == hits.Length) { Destroy(gameObject); return; }
                    float nearest = float.PositiveInfinity; RaycastHit nearestHit = default(RaycastHit);
                    for (int h = 0; h < count; h++)
                    {
                        if (hits[h].collider == null) continue;
                        Combatant c = hits[h].collider.GetComponentInParent<Combatant>();
                        // The owner, dead combatants and non-enemies are passed through, while
                        // colliders with no Combatant, such as terrain, still stop the rock.
                        if (c != null && (c == owner.Actor || !c.IsAlive || !Combatant.AreEnemiesR29(owner.Actor, c))) continue;
                        if (hits[h].distance < nearest) { nearest = hits[h].distance; nearestHit = hits[h]; }
                    }
                    // A zero distance means the sphere already overlapped at the sweep start, so
                    // the impact lands at the previous point; otherwise it backs off 0.08 along
                    // the travel direction.
                    if (!float.IsPositiveInfinity(nearest)) { Impact(nearest <= 0f ? previous : nearestHit.point - delta.normalized * 0.08f); return; }
                }
                // The previous point only advances after a clear sweep, so the next sweep starts
                // where this one ended.
                previous = p;
            }
            transform.position = previous; transform.rotation = rotation * Quaternion.Euler(elapsed * 230f, elapsed * 75f, 0f); Visibility();
            // With no hit along the way, reaching full progress detonates at the endpoint.
            if (newT >= 1f) Impact(end);
        }
        private void Impact(Vector3 point)
        {
            // This guard keeps damage and the effect to a single impact, even if Update would
            // reach this call again before destruction.
            if (impacted) return; impacted = true;
            if (match != null && match.Running && combat != null) combat.RockImpact(point, damageScale, sourceAttackR76212);
            if (match != null && match.Running && model != null) BradazaMobaGiantImpactR7612.Emit(match, model, point, false);
            Destroy(gameObject);
        }
        private void Visibility() { if (skin != null) skin.forceRenderingOff = !BradazaVisionRulesR762.CanRenderPoint(transform.position); }
    }
}
