/*
 * Gives a combatant a short knockback: a horizontal slide away from a point plus a sine arc on its
 * visual root, while stunning it and switching its animation. Kick adds or reuses one component
 * per combatant and calls Begin, which restarts the motion. LateUpdate, running late in execution
 * order, moves the body only where a ground raycast finds walkable floor, raises the visual, and
 * at the end restores it, sets an idle, paused or death pose and removes itself. OnDisable and
 * OnDestroy also restore the visual and clear the thrown reaction.
 */
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(250)]
    public sealed class BradazaSourceKnockbackR316 : MonoBehaviour
    {
        /// <summary>
        /// Reusable buffer for Ground's raycast; hits beyond 24 are dropped.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[24];
        Combatant actor; CharacterController controller; BradazaCharacterAnimationsR27 animationDriver;
        Transform visual; Vector3 baseLocal, direction; float elapsed, seconds, distance, height; string reaction;

        public static void Kick(Combatant target, Vector3 origin, float metres)
        {
            if (target == null || target.VisualRoot == null || !target.gameObject.activeInHierarchy) return;
            var driver = target.GetComponent<BradazaSourceKnockbackR316>();
            if (driver == null) driver = target.gameObject.AddComponent<BradazaSourceKnockbackR316>();
            driver.Begin(target, origin, metres);
        }
        void Begin(Combatant value, Vector3 from, float metres)
        {
            // Restore runs first so a kick during an arc captures the resting offset, not a raised
            // one.
            Restore(); actor = value; controller = GetComponent<CharacterController>(); visual = value.VisualRoot.transform; baseLocal = visual.localPosition;
            animationDriver = visual.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            // Direction is flattened; if the origin is within 0.1 m horizontally, the push goes
            // straight backwards from the facing.
            direction = transform.position - from; direction.y = 0f; if (direction.sqrMagnitude < .01f) direction = -transform.forward; direction.Normalize();
            // Distance is clamped to 0–3, duration is 0.4 + 0.12 per metre within 0.4–0.8, and arc
            // height is 0.55 per metre within 0.35–1.5; a 2 m kick lasts 0.64 s and peaks at 1.1.
            distance = Mathf.Clamp(metres, 0f, 3f); seconds = Mathf.Clamp(.4f + distance * .12f, .4f, .8f); height = Mathf.Clamp(distance * .55f, .35f, 1.5f);
            elapsed = 0f; reaction = null;
            if (animationDriver != null && animationDriver.Clips != null)
            {
                // The _FLYA_ clip is sought only when the set holds a run or walk clip; otherwise
                // the definition's hit clip is the fallback.
                AnimationClip run = System.Array.Exists(animationDriver.Clips, c => c != null && (c.name.Contains("_RUN") || c.name.Contains("_WLK")))
                    ? System.Array.Find(animationDriver.Clips, c => c != null && c.name.Contains("_FLYA_"))
                    : null;
                if (run == null && animationDriver.Definition != null) run = animationDriver.FindClipR314(animationDriver.Definition.hitClip);
                if (run != null) reaction = run.name;
            }
            if (actor.IsAlive) actor.ApplyStun(seconds);
            if (animationDriver != null) animationDriver.ThrownReactionR316(seconds);
        }
        bool Ground(Vector3 at, out Vector3 point)
        {
            // Casts from 1.5 above the point straight down 3 units against all layers, ignoring
            // triggers.
            point = at; int count = Physics.RaycastNonAlloc(at + Vector3.up * 1.5f, Vector3.down, hits, 3f, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue; bool found = false;
            for (int index = 0; index < count; index++)
            {
                RaycastHit hit = hits[index];
                // Skips steep surfaces (normal y below 0.55), colliders belonging to any
                // combatant, farther hits and hits 0.8 or more away from the current height; the
                // nearest remaining hit wins.
                if (hit.collider == null || hit.normal.y < .55f || hit.collider.GetComponentInParent<Combatant>() != null || hit.distance >= best || Mathf.Abs(hit.point.y - transform.position.y) >= .8f) continue;
                best = hit.distance; point = hit.point; found = true;
            }
            return found;
        }
        void LateUpdate()
        {
            // Ends when the actor or its visual root is gone or replaced.
            if (actor == null || visual == null || actor.VisualRoot == null || actor.VisualRoot.transform != visual) { Destroy(this); return; }
            if (Time.deltaTime <= 0f) return;
            // The step is capped by the time left, so the total slide equals distance exactly.
            float step = Mathf.Min(Time.deltaTime, seconds - elapsed); elapsed += step;
            Vector3 next = direction * (distance / seconds) * step;
            // Without valid ground ahead nothing moves, which keeps the body from being pushed off
            // edges. An enabled controller moves with a slight downward bias; otherwise only a
            // dead actor is placed directly on the hit point.
            if (Ground(transform.position + next, out Vector3 point))
            {
                if (controller != null && controller.enabled) controller.Move(next + Vector3.down * .02f);
                else if (!actor.IsAlive) transform.position = new Vector3(transform.position.x + next.x, point.y, transform.position.z + next.z);
            }
            float t = Mathf.Clamp01(elapsed / seconds);
            Vector3 local = Vector3.up * (Mathf.Sin(t * Mathf.PI) * height);
            // The world-up arc peaks at t = 0.5 and is converted into the parent's local space.
            visual.localPosition = baseLocal + (visual.parent != null ? visual.parent.InverseTransformVector(local) : local);
            if (animationDriver != null && animationDriver.ReadyR314)
            {
                animationDriver.Pause(false);
                // Replays the reaction if another clip took over, lasting for the remaining time
                // but at least 0.1.
                if (!string.IsNullOrEmpty(reaction) && animationDriver.CurrentClip != reaction) animationDriver.TryPlayR314(reaction, Mathf.Max(.1f, seconds - elapsed), true);
            }
            if (t >= 1f)
            {
                Restore();
                if (animationDriver != null)
                {
                    if (actor.IsAlive) { animationDriver.Idle(); animationDriver.Pause(!actor.CanAct); }
                    else animationDriver.Death();
                }
                Destroy(this);
            }
        }
        void Restore() { if (visual != null) visual.localPosition = baseLocal; }
        void OnDisable() { Restore(); if (animationDriver != null) animationDriver.ThrownReactionR316(0f); }
        void OnDestroy() { Restore(); if (animationDriver != null) animationDriver.ThrownReactionR316(0f); }
    }
}
