/*
 * Drives a flying enemy that patrols near its spawn point, chases the Player-tagged combatant and
 * casts three elemental abilities in rotation. Each frame Update works out a status text, returns
 * home when there is no target or the leash is exceeded, and otherwise faces and orbits the
 * target. When the cooldown has passed and the target is in attack range, it starts one of three
 * ability coroutines. Those coroutines share the casting flag, coroutine handle and
 * projectile-released flag with Update and CancelCastR76210. Each hit passes a source-combat route
 * check first, and FinishCast clears the shared state when the cast ends.
 */
using System.Collections;
using UnityEngine;
using Bradaza.Core;
using Bradaza.Combat;

namespace Bradaza.Enemies
{
    [RequireComponent(typeof(Combatant), typeof(Targetable), typeof(ProceduralCombatVfx))]
    public sealed class FlyingDragonNpc : MonoBehaviour
    {
        [SerializeField] DragonElement element;
        /// <summary>
        /// Flat distance to the player that AcquirePlayer accepts; Update also compares it with the
        /// target distance to decide whether to keep hovering at home.
        /// </summary>
        [SerializeField] float detectionRange = 30f;
        /// <summary>
        /// Measured flat from spawnPosition; beyond it the target is dropped and the dragon flies
        /// home.
        /// </summary>
        [SerializeField] float leashRange = 58f;
        /// <summary>
        /// Centre of a band used by OrbitTarget: with 17 it approaches above 19.5, backs off below
        /// 14 and circles in between.
        /// </summary>
        [SerializeField] float preferredRange = 17f;
        /// <summary>
        /// Used as a Slerp factor times deltaTime, so turning eases toward the goal rather than
        /// spinning at a fixed angular speed.
        /// </summary>
        [SerializeField] float turnSpeed = 3.2f;

        /// <summary>
        /// runtimeStats is only set by Configure and is destroyed in OnDestroy.
        /// </summary>
        Combatant combatant; Combatant target; DragonVisualBase visual; ProceduralCombatVfx vfx; ActorStats runtimeStats;
        /// <summary>
        /// orbitDirection is +1 or -1 and flips both the orbit tangent and the idle spin;
        /// nextAbilityTime is an absolute Time.time stamp.
        /// </summary>
        Vector3 spawnPosition; float nextAbilityTime; int abilityCycle; bool casting; float orbitDirection = 1f;
        /// <summary>
        /// The coroutine handle lets CancelCastR76210 stop a cast. The projectile field is only
        /// non-null during the projectile ability. The released flag turns true once that
        /// projectile's windup ends.
        /// </summary>
        Coroutine activeCastR76210; GameObject castProjectileR76210; bool projectileReleasedR76210;

        public DragonElement Element => element;
        /// <summary>
        /// Status text rewritten by nearly every branch of Update and by each cast, so it reflects
        /// the last branch taken.
        /// </summary>
        public string CurrentAbilityName { get; private set; } = "Devriye";
        public bool IsCasting => casting;
        public int CompletedCasts { get; private set; }
        /// <summary>
        /// Builds a new array on every read; indices 0, 1 and 2 line up with the ability slots used
        /// by TryCastAbility.
        /// </summary>
        public string[] AbilityNames => element == DragonElement.Fire ? new[] { "Alev Topu", "Ejder Alevi", "Yanan Diyar" } : new[] { "Buz Mizragi", "Don Nefesi", "Tipi Halkasi" };

        /// <summary>
        /// Overwrites what Awake set and resets the spawn point to the current position, so calling
        /// it after a move changes where the dragon leashes and patrols.
        /// </summary>
        public void Configure(DragonElement dragonElement, Combatant dragonCombatant, DragonVisualBase dragonVisual, ActorStats ownedRuntimeStats)
        {
            element = dragonElement; combatant = dragonCombatant; visual = dragonVisual; runtimeStats = ownedRuntimeStats; vfx = GetComponent<ProceduralCombatVfx>(); spawnPosition = transform.position;
            // Fire dragons orbit with +1 and may cast 2.4 s after configuration; ice dragons use
            // -1 and 3.2 s.
            orbitDirection = dragonElement == DragonElement.Fire ? 1f : -1f; nextAbilityTime = Time.time + (dragonElement == DragonElement.Fire ? 2.4f : 3.2f);
        }

        void Awake() { combatant = GetComponent<Combatant>(); vfx = GetComponent<ProceduralCombatVfx>(); spawnPosition = transform.position; }

        void Update()
        {
            if (combatant == null || !combatant.IsAlive) { CurrentAbilityName = "Yeniden doguyor"; return; }
            // While the impact motion is active, casts are interrupted unless a projectile is
            // already in flight. Breath and area casts never set the released flag, so they are
            // always cancelled here.
            if (BradazaImpactMotionR76210.IsActive(combatant)) { if (casting && !projectileReleasedR76210) CancelCastR76210(); CurrentAbilityName = "Savruluyor"; return; }
            if (combatant.IsFrozen) { CurrentAbilityName = "Dondu"; return; }
            if (target == null || !target.IsAlive) AcquirePlayer();
            if (target == null) { PatrolHome(); return; }
            float homeDistance = FlatDistance(transform.position, spawnPosition), targetDistance = FlatDistance(transform.position, target.transform.position);
            // Leash wins over pursuit: the target is cleared so the next frame has to reacquire it
            // within detection range.
            if (homeDistance > leashRange) { target = null; PatrolHome(); return; }
            // The dragon only idles when it is within 1 unit of home; if it is 5 units out with
            // the target 40 away, it keeps pursuing until the leash.
            if (targetDistance > detectionRange && homeDistance < 1f) { CurrentAbilityName = "Havada bekliyor"; return; }
            Face(target.AimPoint);
            // During a cast the dragon still turns toward the target but neither moves nor starts
            // another ability.
            if (casting) return;
            OrbitTarget(targetDistance);
            // abilityCycle advances before the attempt, so slots go 0, 1, 2, 0…, and a refused
            // attempt such as CanAct being false skips that slot.
            if (Time.time >= nextAbilityTime && targetDistance <= combatant.Stats.AttackRange) { int slot = abilityCycle % 3; abilityCycle++; TryCastAbility(slot, target); }
        }

        /// <summary>
        /// Refuses an index outside 0–2, an ongoing cast, a missing or unable caster, or a dead
        /// target. On success the explicit target becomes the stored target and the cooldown
        /// starts: 4.8 s, 6.8 s or 8.5 s from now.
        /// </summary>
        public bool TryCastAbility(int index, Combatant explicitTarget = null)
        {
            Combatant castTarget = explicitTarget != null ? explicitTarget : target;
            if (index < 0 || index > 2 || casting || combatant == null || !combatant.CanAct || castTarget == null || !castTarget.IsAlive) return false;
            target = castTarget; projectileReleasedR76210 = false; nextAbilityTime = Time.time + (index == 0 ? 4.8f : index == 1 ? 6.8f : 8.5f);
            switch (index) { case 0: activeCastR76210 = StartCoroutine(ProjectileAbilityRoutine(castTarget)); break; case 1: activeCastR76210 = StartCoroutine(BreathAbilityRoutine(castTarget)); break; default: activeCastR76210 = StartCoroutine(AreaAbilityRoutine(castTarget)); break; }
            return true;
        }

        IEnumerator ProjectileAbilityRoutine(Combatant castTarget)
        {
            // StartCoroutine runs this up to the first yield at once, so casting is already true
            // when TryCastAbility returns.
            BradazaSourceAttackR76212 sourceAttack = SourceAttackR76212(0); casting = true; CurrentAbilityName = AbilityNames[0]; visual?.TriggerAbility(0, 1.45f); Face(castTarget.AimPoint);
            Color color = ElementColor;
            GameObject projectile = element == DragonElement.Fire ? vfx.CreateFireOrb(color) : vfx.CreateFrostOrb(color);
            castProjectileR76210 = projectile;
            projectile.name = element == DragonElement.Fire ? "DragonFireballVfx" : "DragonIceSpearVfx";
            // Without a mouth transform the orb starts 5.8 units up and 2 units ahead of the
            // pivot.
            Vector3 start = visual != null && visual.Mouth != null ? visual.Mouth.position : transform.position + Vector3.up * 5.8f + transform.forward * 2f;
            projectile.transform.position = start;
            float windupElapsed = 0f;
            // Windup of 0.48 s grows the orb from 0.28 to 1.65 scale, so at 0.24 s it is about
            // 0.97; it ends early only if the caster dies.
            while (windupElapsed < 0.48f && combatant.IsAlive)
            {
                float progress = Mathf.Clamp01(windupElapsed / 0.48f);
                // Follow the mouth while the animation is still loading the projectile.
                start = visual != null && visual.Mouth != null ? visual.Mouth.position : start;
                projectile.transform.position = start;
                projectile.transform.localScale = Vector3.one * Mathf.Lerp(0.28f, 1.65f, progress);
                projectile.transform.Rotate(320f * Time.deltaTime, 760f * Time.deltaTime, 220f * Time.deltaTime, Space.Self);
                yield return null; windupElapsed += Time.deltaTime;
            }
            projectileReleasedR76210 = true;
            start = projectile.transform.position;
            float distance = castTarget != null ? Vector3.Distance(start, castTarget.AimPoint) : 12f;
            // Travel time is distance over 20 clamped to 0.34–0.82 s: 10 units gives 0.5 s, 4
            // units 0.34 s, 30 units 0.82 s.
            float travelDuration = Mathf.Clamp(distance / 20f, 0.34f, 0.82f);
            float elapsed = 0f;
            while (elapsed < travelDuration && combatant.IsAlive)
            {
                float travelProgress = Mathf.Clamp01(elapsed / travelDuration);
                // Re-reading the aim point every frame makes the orb home in on a moving target;
                // if the target dies it flies one attack range forward from its start.
                Vector3 travelTarget = castTarget != null && castTarget.IsAlive ? castTarget.AimPoint : start + transform.forward * combatant.Stats.AttackRange;
                // Adds an arc peaking 0.38 units above the straight line at the midpoint.
                projectile.transform.position = Vector3.Lerp(start, travelTarget, travelProgress) + Vector3.up * Mathf.Sin(travelProgress * Mathf.PI) * 0.38f;
                projectile.transform.Rotate(260f * Time.deltaTime, 640f * Time.deltaTime, 190f * Time.deltaTime, Space.Self);
                yield return null; elapsed += Time.deltaTime;
            }
            Vector3 impact = castTarget != null ? castTarget.AimPoint : projectile.transform.position;
            if (combatant.IsAlive && castTarget != null && castTarget.IsAlive && SourceCanAffectR76212(castTarget, sourceAttack))
            {
                // With AttackDamage 100 the hit deals 115; fire then adds three 16-damage burn
                // ticks, while ice applies a slow instead.
                float impactDamage = combatant.AttackDamage * 1.15f;
                castTarget.ApplyDamage(new DamageInfo(gameObject, impactDamage, impact, BradazaDamageKind.Auto, sourceAttack));
                if (element == DragonElement.Fire && castTarget.IsAlive) StartCoroutine(BurnRoutine(castTarget, combatant.AttackDamage * 0.16f, 3, sourceAttack));
                else if (element == DragonElement.Ice && castTarget.IsAlive) castTarget.ApplySlow(0.35f, 3.5f);
            }
            // The impact effect plays and the orb is destroyed even when no damage was dealt.
            vfx.PlayImpact(impact, color, 1.8f); Destroy(projectile);
            castProjectileR76210 = null;
            // The 0.2 s wait keeps casting true briefly after impact before FinishCast clears it.
            GameSignals.RaiseMessage(combatant.Stats.DisplayName + ": " + CurrentAbilityName); yield return new WaitForSeconds(0.2f); FinishCast();
        }

        IEnumerator BreathAbilityRoutine(Combatant castTarget)
        {
            BradazaSourceAttackR76212 sourceAttack = SourceAttackR76212(1); casting = true; CurrentAbilityName = AbilityNames[1]; visual?.TriggerAbility(1, 2.8f); Face(castTarget.AimPoint);
            Vector3 origin = visual != null && visual.Mouth != null ? visual.Mouth.position : transform.position + Vector3.up * 5.8f;
            // The breath direction is fixed at cast start, so a target that steps sideways leaves
            // the cone even though the origin follows the mouth.
            Vector3 direction = (castTarget.AimPoint - origin).normalized;
            vfx.PlayDragonBreath(origin, direction, 20f, 4.8f, ElementColor, 2.25f, element == DragonElement.Ice);
            GameSignals.RaiseMessage(combatant.Stats.DisplayName + ": " + CurrentAbilityName);
            // Six pulses 0.375 s apart span 2.25 s, the same duration passed to the breath effect;
            // each pulse deals 0.30× attack damage, up to 1.8× in total.
            for (int pulse = 0; pulse < 6 && combatant.IsAlive; pulse++)
            {
                yield return new WaitForSeconds(0.375f);
                if (castTarget == null || !castTarget.IsAlive || !SourceCanAffectR76212(castTarget, sourceAttack)) continue;
                origin = visual != null && visual.Mouth != null ? visual.Mouth.position : origin;
                Vector3 toTarget = castTarget.AimPoint - origin;
                // Hit test: within 20 units and a dot product of at least 0.72, about 44 degrees
                // off the breath direction.
                if (toTarget.magnitude <= 20f && Vector3.Dot(direction, toTarget.normalized) >= 0.72f)
                {
                    float breathDamage = combatant.AttackDamage * 0.30f;
                    castTarget.ApplyDamage(new DamageInfo(gameObject, breathDamage, castTarget.AimPoint, BradazaDamageKind.Auto, sourceAttack));
                    if (element == DragonElement.Ice && castTarget.IsAlive) castTarget.ApplySlow(0.5f, 2.2f);
                }
            }
            // The finisher is not gated on the cone, only on the target being alive and routable.
            if (castTarget != null && castTarget.IsAlive && SourceCanAffectR76212(castTarget, sourceAttack))
            {
                if (element == DragonElement.Fire) StartCoroutine(BurnRoutine(castTarget, combatant.AttackDamage * 0.12f, 2, sourceAttack));
                else { castTarget.ApplyFreeze(1.25f); vfx.PlayFreeze(castTarget.transform, ElementColor, 1.25f); }
            }
            FinishCast();
        }

        IEnumerator AreaAbilityRoutine(Combatant castTarget)
        {
            BradazaSourceAttackR76212 sourceAttack = SourceAttackR76212(2); casting = true; CurrentAbilityName = AbilityNames[2]; visual?.TriggerAbility(2, 2.2f); Face(castTarget.AimPoint);
            // The circle centre is fixed where the target stood at cast start; its height comes
            // from the dragon, but hits use flat distance so height does not matter.
            Vector3 center = castTarget.transform.position; center.y = transform.position.y + 0.08f; float radius = element == DragonElement.Fire ? 7.5f : 8.5f;
            vfx.PlayDragonArea(center, radius, ElementColor, 3.6f, element == DragonElement.Ice);
            GameSignals.RaiseMessage(combatant.Stats.DisplayName + ": " + CurrentAbilityName);
            // Six pulses 0.6 s apart span the 3.6 s area effect, each dealing 0.24× attack damage,
            // up to 1.44× in total.
            for (int pulse = 0; pulse < 6 && combatant.IsAlive; pulse++)
            {
                yield return new WaitForSeconds(0.6f);
                if (castTarget == null || !castTarget.IsAlive || !SourceCanAffectR76212(castTarget, sourceAttack) || FlatDistance(center, castTarget.transform.position) > radius) continue;
                castTarget.ApplyDamage(new DamageInfo(gameObject, combatant.AttackDamage * 0.24f, castTarget.AimPoint, BradazaDamageKind.Auto, sourceAttack));
                if (element == DragonElement.Ice && castTarget.IsAlive) castTarget.ApplySlow(0.45f, 2.4f);
            }
            // Unlike the breath finisher, the burn or freeze here requires the target to still be
            // inside the circle.
            if (castTarget != null && castTarget.IsAlive && SourceCanAffectR76212(castTarget, sourceAttack) && FlatDistance(center, castTarget.transform.position) <= radius)
            {
                if (element == DragonElement.Fire) StartCoroutine(BurnRoutine(castTarget, combatant.AttackDamage * 0.14f, 3, sourceAttack));
                else { castTarget.ApplyFreeze(1.6f); vfx.PlayFreeze(castTarget.transform, ElementColor, 1.6f); }
            }
            FinishCast();
        }

        /// <summary>
        /// Runs on its own coroutine, not stored in the cast handle, so cancelling a cast does not
        /// stop burns already started. The first tick lands 0.65 s after start, and a dead or no
        /// longer routable target ends it early.
        /// </summary>
        IEnumerator BurnRoutine(Combatant burnTarget, float tickDamage, int tickCount, BradazaSourceAttackR76212 sourceAttack)
        {
            for (int tick = 0; tick < tickCount; tick++)
            {
                yield return new WaitForSeconds(0.65f);
                if (burnTarget == null || !burnTarget.IsAlive || !SourceCanAffectR76212(burnTarget, sourceAttack)) yield break;
                burnTarget.ApplyDamage(new DamageInfo(gameObject, tickDamage, burnTarget.AimPoint, BradazaDamageKind.Auto, sourceAttack));
                vfx.PlayImpact(burnTarget.AimPoint, new Color(1f, 0.22f, 0.02f), 0.45f);
            }
        }

        BradazaSourceAttackR76212 SourceAttackR76212(int slot)
        {
            // The identifier joins element name and slot, so a fire breath yields
            // "Bradaza:WorldDragon:Fire:1".
            return new BradazaSourceAttackR76212(element == DragonElement.Fire ? BradazaSourceDamageKindR76212.DragonFire : BradazaSourceDamageKindR76212.DragonIce, "Bradaza:WorldDragon:" + element + ":" + slot, combatant);
        }

        bool SourceCanAffectR76212(Combatant victim, BradazaSourceAttackR76212 sourceAttack)
        {
            // Both actors are registered before routing; any result other than Reject counts as
            // allowed.
            BradazaSourceCombatR76212.EnsureActor(combatant); BradazaSourceCombatR76212.EnsureActor(victim);
            return BradazaSourceCombatR76212.Route(victim, combatant, sourceAttack, out _) != BradazaSourceDamageRouteR76212.Reject;
        }

        /// <summary>
        /// Only completed casts are counted; cancelled ones skip this.
        /// </summary>
        void FinishCast() { CompletedCasts++; casting = false; activeCastR76210 = null; projectileReleasedR76210 = false; CurrentAbilityName = "Havada dolasiyor"; }

        void CancelCastR76210()
        {
            if (activeCastR76210 != null) StopCoroutine(activeCastR76210);
            activeCastR76210 = null; casting = false; projectileReleasedR76210 = false;
            if (castProjectileR76210 != null) Destroy(castProjectileR76210);
            castProjectileR76210 = null;
            // Cooldown is never shortened: a cast started at t=10 in slot 0 keeps its 14.8 stamp
            // when cancelled at 10.3, while an already expired stamp becomes now plus 0.25 s.
            nextAbilityTime = Mathf.Max(nextAbilityTime, Time.time + 0.25f);
        }

        void OnDisable() { CancelCastR76210(); }

        void AcquirePlayer()
        {
            // Runs every frame while there is no target, doing a tag lookup each time.
            GameObject player = GameObject.FindGameObjectWithTag("Player"); if (player == null) return;
            var candidate = player.GetComponent<Combatant>();
            if (candidate != null && candidate.IsAlive && FlatDistance(transform.position, candidate.transform.position) <= detectionRange) target = candidate;
        }

        void OrbitTarget(float distance)
        {
            Vector3 toTarget = target.transform.position - transform.position; toTarget.y = 0f;
            // Skips the frame when the dragon is almost directly above the target, where
            // normalizing would be meaningless.
            if (toTarget.sqrMagnitude < 0.01f) return;
            // The tangent is the flat direction to the target turned sideways; orbitDirection
            // chooses which side.
            Vector3 direction = toTarget.normalized, tangent = Vector3.Cross(Vector3.up, direction) * orbitDirection;
            Vector3 move;
            if (distance > preferredRange + 2.5f) { move = (direction + tangent * 0.25f).normalized; CurrentAbilityName = "Hedefe yaklasiyor"; }
            else if (distance < preferredRange - 3f) { move = (-direction + tangent * 0.35f).normalized; CurrentAbilityName = "Yukselerek uzaklasiyor"; }
            else { move = tangent; CurrentAbilityName = "Hedefin etrafinda ucuyor"; }
            // Direction and tangent have no vertical part, so movement stays on the horizontal
            // plane at the combatant's move speed.
            transform.position += move * combatant.MoveSpeed * Time.deltaTime;
        }

        void PatrolHome()
        {
            Vector3 toHome = spawnPosition - transform.position; toHome.y = 0f;
            // The 0.45 squared threshold is about 0.67 units; homing uses 65% of move speed, and
            // once home the dragon spins at 7 degrees per second.
            if (toHome.sqrMagnitude > 0.45f) { transform.position += toHome.normalized * combatant.MoveSpeed * 0.65f * Time.deltaTime; Face(spawnPosition + transform.forward); CurrentAbilityName = "Yuvasina donuyor"; }
            else { CurrentAbilityName = "Havada bekliyor"; transform.Rotate(0f, orbitDirection * 7f * Time.deltaTime, 0f, Space.World); }
        }

        void Face(Vector3 point)
        {
            // Facing ignores height and does nothing when the point is within about 0.03 units
            // horizontally.
            Vector3 d = point - transform.position; d.y = 0f; if (d.sqrMagnitude <= .001f) return;
            Quaternion desired = Quaternion.LookRotation(d.normalized, Vector3.up);
            transform.rotation = Quaternion.Slerp(transform.rotation, desired, turnSpeed * Time.deltaTime);
        }

        Color ElementColor => element == DragonElement.Fire ? new Color(1f, .25f, .025f) : new Color(.24f, .82f, 1f);
        static float FlatDistance(Vector3 a, Vector3 b) { a.y = 0; b.y = 0; return Vector3.Distance(a, b); }
        /// <summary>
        /// Dragons never configured have no runtimeStats, so nothing is destroyed for them.
        /// </summary>
        void OnDestroy() { if (runtimeStats != null) Destroy(runtimeStats); }
    }
}
