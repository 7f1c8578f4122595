/*
 * Runs the player's basic-attack flow: each frame it reads clicks from PlayerInputReader, picks
 * targets through BradazaTargetingR3115, and turns a right click on an enemy into a standing
 * attack order. While an order stands, TickAttackOrderR3115 either steers PlayerMotor toward the
 * target or, once the target is in range and in line of sight, calls TryAttackTarget.
 * TryAttackTarget hands the basic attack to an active hero-abilities component or commander, or
 * else runs a delayed mage projectile, a delayed dwarf hit or an immediate melee resolve. The
 * selected target, the order flag and the chase flag are shared state, and changing the target
 * through SetSelectedTarget always cancels the order.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Audio.R76228;

namespace Bradaza.Player
{
    /// <summary>
    /// Order -60 makes Update run before default-order scripts but after PlayerInputReader at -200,
    /// so Move already holds this frame's keys.
    /// </summary>
    [DefaultExecutionOrder(-60)]
    [RequireComponent(typeof(PlayerInputReader))]
    [RequireComponent(typeof(Combatant))]
    public sealed class PlayerCombatController : MonoBehaviour
    {
        [SerializeField] private Transform weaponPivot;
        /// <summary>
        /// ~0 sets every bit, so by default target picking considers all layers.
        /// </summary>
        [SerializeField] private LayerMask targetLayers = ~0;

        private PlayerInputReader input;
        private Combatant attacker;
        private AbilityController abilityController;
        private HumanoidAnimationDriver animationDriver;
        private HeroRosterController heroRoster;
        private ProceduralCombatVfx vfx;
        /// <summary>
        /// Changed only through SetSelectedTarget, which keeps the SetSelected highlight on the old
        /// and new targets in step.
        /// </summary>
        private Targetable selectedTarget;
        /// <summary>
        /// Time.time in seconds before which the mage, dwarf and plain melee paths refuse a new
        /// basic attack.
        /// </summary>
        private float nextAttackTime;
        /// <summary>
        /// Mage projectile routines capture this at start and abort when it differs, so the
        /// increment in Configure ends any orb still in flight.
        /// </summary>
        private int fireAttackGeneration;
        private Coroutine swingRoutine;
        /// <summary>
        /// Captured in Awake and Configure; SwingRoutine starts and ends every swing at this
        /// rotation.
        /// </summary>
        private Quaternion weaponRestRotation;
        private PlayerMotor motor;
        private bool attackOrder;
        /// <summary>
        /// True only while this controller has set a combat destination, so StopChasingR3115 never
        /// cancels a destination something else gave the motor.
        /// </summary>
        private bool ownsChase;
        /// <summary>
        /// chaseCheckAt and chaseDistance form a progress check: every 2 seconds the current
        /// distance must have dropped by more than 0.1 units.
        /// </summary>
        private float chaseCheckAt;
        private float chaseDistance;
        private float feedbackUntil;
        private string feedback;
        /// <summary>
        /// Starts at -1 so no frame count can match before the first right click lands on a
        /// combatant.
        /// </summary>
        private int secondaryOwnedFrame = -1;

        public bool HasAttackOrderR3115 { get { return attackOrder; } }
        /// <summary>
        /// True only during the frame in which a right click hit a combatant.
        /// </summary>
        public bool ConsumesSecondaryR3115 { get { return secondaryOwnedFrame == Time.frameCount; } }
        /// <summary>
        /// Uses unscaled time, so messages still expire while Time.timeScale is 0; after expiry it
        /// returns an empty string.
        /// </summary>
        public string FeedbackR3115 { get { return Time.unscaledTime < feedbackUntil ? feedback : string.Empty; } }
        public float BasicRangeR3115
        {
            // Precedence: an active hero-abilities component's range, then an active commander
            // without a sword, then the Combatant's AttackRange, and 1.5 only when there is no
            // Combatant.
            get
            {
                var heroAbilities = GetComponent<Core.IBradazaHeroAbilitiesR31>();
                if (heroAbilities != null && heroAbilities.ActiveR31) return heroAbilities.BasicRangeR31;
                var c = GetComponent<BradazaCommanderR10>();
                return c != null && c.IsActive && !c.SwordEquipped ? c.BasicRangeR7616 : (attacker != null ? attacker.AttackRange : 1.5f);
            }
        }
        public bool BasicCanHitAirR37
        {
            get
            {
                // An active hero-abilities component decides alone and yields false unless it
                // implements IBradazaAirAttackR37; otherwise the two mages and an active, unarmed
                // commander can hit air targets.
                var heroAbilities = GetComponent<Core.IBradazaHeroAbilitiesR31>();
                if (heroAbilities != null && heroAbilities.ActiveR31)
                    return heroAbilities is Combat.IBradazaAirAttackR37 air && air.BasicCanHitAirR37;
                var c = GetComponent<BradazaCommanderR10>();
                return IsFrostMage || IsFireMage || (c != null && c.IsActive && !c.SwordEquipped);
            }
        }
        public Targetable SelectedTarget { get { return selectedTarget; } }

        private void Awake()
        {
            input = GetComponent<PlayerInputReader>();
            motor = GetComponent<PlayerMotor>();
            attacker = GetComponent<Combatant>();
            abilityController = GetComponent<AbilityController>();
            animationDriver = GetComponent<HumanoidAnimationDriver>();
            heroRoster = GetComponent<HeroRosterController>();
            vfx = GetComponent<ProceduralCombatVfx>();
            // Adding the effects component when it is absent guarantees vfx is set before
            // MageBasicAttackRoutine uses it.
            if (vfx == null) vfx = gameObject.AddComponent<ProceduralCombatVfx>();
            if (weaponPivot != null) weaponRestRotation = weaponPivot.localRotation;
        }

        private void Update()
        {
            // A dead or incomplete attacker drops any order and does no input handling.
            if (attacker == null || input == null || !attacker.IsAlive)
            {
                CancelAttackOrderR3115();
                return;
            }
            // While gameplay is paused or blocked by UI, only the chase stops; attackOrder
            // survives, so the order resumes on the first unblocked frame.
            if (Time.timeScale <= 0f || HeroSelectionScreen.ActiveScreen != null || BradazaPointerUtility.InputSuppressed || BradazaMatchUiR7617.BlocksGameplay)
            {
                StopChasingR3115();
                return;
            }

            // A target that turns invisible is deselected, which also cancels the order.
            if (selectedTarget != null && !BradazaTargetingR3115.VisibleActor(selectedTarget.Combatant, attacker))
                SetSelectedTarget(null);

            // Comparing the squared length to 0.01 means any move input stronger than 0.1 cancels
            // the order, so WASD always overrides it.
            if (input.Move.sqrMagnitude > 0.01f) CancelAttackOrderR3115();

            // While an ability blocks attacks or is casting, clicks are ignored and the order
            // pauses without being cancelled.
            bool blockedByAbility = abilityController != null && (abilityController.BlocksPrimaryAttack || abilityController.IsCasting);
            if (!blockedByAbility)
            {
                if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                {
                    SetSelectedTarget(null);
                    // Returning here also skips the order tick for this frame.
                    return;
                }
                // A left click only selects and never starts an attack; any running order is
                // cancelled first.
                if (input.PrimaryPressed && !BradazaPointerUtility.IsOverUi(BradazaPointerUtility.PrimaryPosition))
                {
                    CancelAttackOrderR3115();
                    Combatant target = BradazaTargetingR3115.Pick(BradazaPointerUtility.PrimaryPosition, attacker, targetLayers);
                    SetSelectedTarget(BradazaTargetingR3115.Selectable(target));
                    if (target != null) SetFeedbackR3115("Hedef seçildi · Sağ tık: saldır · 1–5: yetenek");
                }
                // A right click on a combatant selects it and, for an enemy, gives an attack
                // order; a right click on empty space clears the selection.
                if (input.SecondaryPressed && !BradazaPointerUtility.IsOverUi(BradazaPointerUtility.SecondaryPosition))
                {
                    Combatant target = BradazaTargetingR3115.Pick(BradazaPointerUtility.SecondaryPosition, attacker, targetLayers);
                    if (target != null)
                    {
                        secondaryOwnedFrame = Time.frameCount;
                        SetSelectedTarget(BradazaTargetingR3115.Selectable(target));
                        // Cancelling after the select call matters when the same target is clicked
                        // again, since SetSelectedTarget returns early for an unchanged target and
                        // would leave the old order running.
                        CancelAttackOrderR3115();
                        if (BradazaTargetingR3115.Enemy(attacker, target))
                        {
                            attackOrder = true;
                            BradazaAudioBridgeR76228.ReportAttackOrderAccepted(gameObject);
                            // Sets the distance baseline and the first progress check 2 seconds
                            // ahead.
                            chaseDistance = BradazaTargetingR3115.DistanceToBody(transform.position, target);
                            chaseCheckAt = Time.time + 2f;
                            SetFeedbackR3115("Saldırı emri verildi", 2f);
                        }
                        else
                        {
                            SetFeedbackR3115("Dost hedefe saldıramazsın.");
                        }
                    }
                    else
                    {
                        SetSelectedTarget(null);
                    }
                }
            }

            // Checks movement again after click handling so the order tick never runs in a frame
            // with move input.
            if (input.Move.sqrMagnitude > 0.01f) { CancelAttackOrderR3115(); return; }
            if (attackOrder && !blockedByAbility) TickAttackOrderR3115();
        }

        /// <summary>
        /// Runs each frame while an order stands: validate the target, check the air rule, attack
        /// when in range with line of sight, otherwise chase with a stall check.
        /// </summary>
        private void TickAttackOrderR3115()
        {
            Combatant target = selectedTarget != null ? selectedTarget.Combatant : null;
            if (!BradazaTargetingR3115.Enemy(attacker, target)) { SetSelectedTarget(null); return; }
            // An attacker that cannot act stops moving but keeps the order.
            if (!attacker.CanAct) { StopChasingR3115(); return; }
            if (!BradazaAirRulesR37.CanBasic(attacker, target))
            {
                CancelAttackOrderR3115();
                SetFeedbackR3115("Havadaki hedef için ok, fırlatılan balta veya büyü kullan.");
                return;
            }

            float distance = BradazaTargetingR3115.DistanceToBody(transform.position, target);
            // The 0.2 floor keeps a zero or negative range from making the target unreachable.
            float attackRange = Mathf.Max(0.2f, BasicRangeR3115);
            // TryAttackTarget is called every in-range frame and applies the cooldown itself, so
            // repeated calls start repeated attacks at the attack interval.
            if (distance <= attackRange)
            {
                StopChasingR3115();
                if (!BradazaTargetingR3115.LineOfSight(attacker, target))
                {
                    CancelAttackOrderR3115();
                    SetFeedbackR3115("Hedefle aranda engel var.");
                }
                else TryAttackTarget(target);
                return;
            }
            // Targets farther than 60 units, or a missing or disabled motor, end the order instead
            // of chasing.
            if (distance > 60f || motor == null || !motor.enabled)
            {
                CancelAttackOrderR3115();
                SetFeedbackR3115("Hedefe ulaşılamıyor.");
                return;
            }

            // On the first chase frame the baseline is reset from the current distance.
            if (!ownsChase) { chaseDistance = distance; chaseCheckAt = Time.time + 2f; }
            // 2 sn'de anlamlı ilerleme yoksa (ağaca saplandı) dur — sonsuz kovalamaz.
            if (Time.time >= chaseCheckAt)
            {
                // Example: with a baseline of 10, a distance of 9.95 after 2 seconds is at least
                // 9.9, so the order is cancelled; a distance of 9.8 becomes the new baseline for
                // the next 2 seconds.
                if (distance >= chaseDistance - 0.1f) { CancelAttackOrderR3115(); SetFeedbackR3115("Yol kapalı. Açık bir noktaya sağ tıkla.", 4f); return; }
                chaseDistance = distance; chaseCheckAt = Time.time + 2f;
            }

            // Zeroing y keeps the standoff offset horizontal, so height differences do not shift
            // the destination.
            Vector3 toward = target.transform.position - transform.position; toward.y = 0f;
            // Standoff is body radius plus 85 percent of range, at least 0.15; with radius 0.5 and
            // range 2 the motor aims 0.5 + 1.7 = 2.2 units from the target's center, inside the
            // range.
            float destinationStandoff = BradazaTargetingR3115.BodyRadius(target) + Mathf.Max(0.15f, attackRange * 0.85f);
            motor.SetCombatDestination(target.transform.position - toward.normalized * destinationStandoff);
            ownsChase = true;
            // Refreshed each chasing frame with 0.4 seconds, so the text vanishes shortly after
            // the chase ends.
            SetFeedbackR3115("Saldırı menziline yaklaşılıyor…", 0.4f);
        }

        private void StopChasingR3115()
        {
            // Only a destination this controller owns is cancelled.
            if (ownsChase && motor != null) motor.CancelDestination();
            ownsChase = false;
        }

        public void CancelAttackOrderR3115()
        {
            // Clearing the flag before stopping the chase means the next tick never resumes it;
            // the selection stays.
            attackOrder = false;
            StopChasingR3115();
        }

        public void SetFeedbackR3115(string message, float seconds = 3f)
        {
            feedback = message;
            feedbackUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Returns true only when an attack started; the shared air and CanHit checks run before
        /// any hero-specific path.
        /// </summary>
        public bool TryAttackTarget(Combatant target)
        {
            // Tüm hedef seçimi ve menzil/LoS kuralları paylaşılan
            // BradazaTargetingR3115 üzerinden tek sefer uygulanır.
            if (attacker == null || !attacker.IsAlive || !attacker.CanAct || !BradazaAirRulesR37.CanBasic(attacker, target) ||
                !BradazaTargetingR3115.CanHit(attacker, target, BasicRangeR3115, out string rejection)) return false;
            var heroAbilities = GetComponent<Core.IBradazaHeroAbilitiesR31>();
            // An active hero-abilities component does the whole attack; combat activity is
            // registered only when it reports a hit.
            if (heroAbilities != null && heroAbilities.ActiveR31)
            {
                bool heroHit = heroAbilities.TryBasicR31(target);
                if (heroHit) attacker.RegisterCombatActivityR60(target);
                return heroHit;
            }
            // From here on the cooldown in nextAttackTime and the casting check apply.
            if (target == null || Time.time < nextAttackTime || attacker.Stats == null || !attacker.CanAct) return false;
            if (abilityController != null && abilityController.IsCasting) return false;

            var commanderBasic = GetComponent<BradazaCommanderR10>();
            if (commanderBasic != null && commanderBasic.IsActive)
            {
                // An active commander resolves its own basic attack and, like the hero path,
                // registers activity only on success.
                bool bladeHit = commanderBasic.TryBasic(target);
                if (bladeHit) attacker.RegisterCombatActivityR60(target);
                return bladeHit;
            }

            // Look at the target.
            FaceTarget(target.transform.position);

            // Mages cast projectiles instead of axe swings
            if (IsFrostMage || IsFireMage)
            {
                // Mages check life and body distance again and report out-of-range with a message.
                float distance = BradazaTargetingR3115.DistanceToBody(attacker.transform.position, target);
                if (!target.IsAlive || distance > BasicRangeR3115)
                {
                    GameSignals.RaiseMessage("Hedef menzil disinda");
                    return false;
                }
                bool fire = IsFireMage;
                // The resolved interval sets the cooldown and animation length; interval times
                // releaseRatio is the projectile delay, so 1.2 seconds with a ratio of 0.5
                // releases after 0.6 seconds.
                BradazaHeroBasicTempoR76215.TryResolve(attacker, fire ? "Azhar" : "Eirwen", true, out float attackInterval, out float releaseRatio);
                nextAttackTime = Time.time + attackInterval;
                attacker.RegisterCombatActivityR60(target);
                animationDriver?.PlayMageBasicR7617(attackInterval);
                StartCoroutine(MageBasicAttackRoutine(target, fire, attackInterval * releaseRatio));
                return true;
            }

            // Dorn (Dwarf) melee
            if (heroRoster != null && heroRoster.IsDwarfActive)
            {
                // Dorn uses the same tempo scheme, but damage lands later in
                // DwarfBasicAttackRoutineR412.
                BradazaHeroBasicTempoR76215.TryResolve(attacker, "Dorn", false, out float dwarfInterval, out float dwarfRatio);
                nextAttackTime = Time.time + dwarfInterval;
                attacker.RegisterCombatActivityR60(target);
                PlayWeaponSwing(dwarfInterval);
                StartCoroutine(DwarfBasicAttackRoutineR412(target, dwarfInterval * dwarfRatio));
                return true;
            }

            // Plain melee is resolved at once, with the damage kind taken from the source
            // profile's defaultAttack or MeleeBasic when there is no profile.
            BradazaSourceCombatR76212.EnsureActor(attacker);
            if (!LocalCombatResolver.TryResolveMelee(attacker, target, attacker.AttackDamage, BasicRangeR3115, out string message, new BradazaSourceAttackR76212(attacker.SourceProfileR76212 != null ? (BradazaSourceDamageKindR76212)attacker.SourceProfileR76212.defaultAttack : BradazaSourceDamageKindR76212.MeleeBasic, "Bradaza:Legacy:MeleeBasic", attacker, BradazaSourceDamageKindR76212.Unspecified, 0f)))
            {
                GameSignals.RaiseMessage(message);
                return false;
            }
            nextAttackTime = Time.time + BradazaHeroCombatTuningR7616.BasicInterval(attacker, attacker.AttackInterval, false, false, false);
            attacker.RegisterCombatActivityR60(target);
            // A negative duration makes PlayWeaponSwing use the animation's default length.
            PlayWeaponSwing(-1f);
            GameSignals.RaiseMessage($"{target.Stats.DisplayName}: -{attacker.AttackDamage:0} can");
            return true;
        }

        /// <summary>
        /// Waits hitDelay, then checks everything again, including hero, casting and CanHit, so a
        /// changed state cancels the hit silently.
        /// </summary>
        private System.Collections.IEnumerator DwarfBasicAttackRoutineR412(Combatant target, float hitDelay)
        {
            // The cosmetic swing must confirm a hit, not bypass target validation.
            BradazaSourceAttackR76212 sourceAttack = new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.Hero, "Bradaza:Dorn:Basic", attacker, BradazaSourceDamageKindR76212.Unspecified, 0f);
            yield return new WaitForSeconds(hitDelay);
            if (heroRoster == null || !heroRoster.IsDwarfActive || attacker == null || !attacker.IsAlive || !attacker.CanAct || attacker.Stats == null ||
                (abilityController != null && abilityController.IsCasting) || !BradazaTargetingR3115.CanHit(attacker, target, BasicRangeR3115, out _)) yield break;
            if (LocalCombatResolver.TryResolveMelee(attacker, target, attacker.AttackDamage, BasicRangeR3115, out _, sourceAttack))
                GameSignals.RaiseMessage($"{target.Stats.DisplayName}: -{attacker.AttackDamage:0} can");
        }

        /// <summary>
        /// Both mage checks compare the current hero's HeroId to a fixed id; with no roster or hero
        /// both are false.
        /// </summary>
        private bool IsFrostMage { get { return heroRoster != null && heroRoster.CurrentHero != null && heroRoster.CurrentHero.HeroId == "Eirwen"; } }
        private bool IsFireMage { get { return heroRoster != null && heroRoster.CurrentHero != null && heroRoster.CurrentHero.HeroId == "Azhar"; } }

        private System.Collections.IEnumerator MageBasicAttackRoutine(Combatant target, bool fire, float releaseDelay)
        {
            BradazaSourceAttackR76212 sourceAttack = new BradazaSourceAttackR76212(fire ? BradazaSourceDamageKindR76212.FireBasic : BradazaSourceDamageKindR76212.FrostBasic, fire ? "Bradaza:Azhar:Basic" : "Bradaza:Eirwen:Basic", attacker, BradazaSourceDamageKindR76212.Unspecified, 0f);
            // Captured before waiting so a Configure call during the wind-up can be detected.
            int generation = fireAttackGeneration;
            // A projectile appears only when the staff reaches its release pose,
            // then follows an arc toward the currently targeted enemy.
            yield return new WaitForSeconds(releaseDelay);
            // After the release delay the routine ends with no orb when the attacker or target is
            // dead or the hero has changed.
            if (attacker == null || !attacker.IsAlive || target == null || !target.IsAlive ||
                (fire ? !IsFireMage || generation != fireAttackGeneration : !IsFrostMage)) yield break;

            Color color = fire ? new Color(1f, 0.50f, 0.045f) : new Color(0.38f, 0.84f, 1f);
            string attackName = fire ? "Alev Atisi" : "Buz Atışı";
            var orb = fire ? vfx.CreateFireOrb(color) : vfx.CreateFrostOrb(color);
            // Starts just ahead of and above the aim point; a mage visual replaces it with its
            // cast point, but the flight time still uses the unmoved point.
            Vector3 fallbackStart = attacker.AimPoint + (transform.forward * 0.48f) + (Vector3.up * 0.08f);
            Vector3 originalFallbackStart = fallbackStart;
            if (animationDriver != null && animationDriver.HasMageVisual) fallbackStart = animationDriver.MageCastPoint;
            Vector3 start = fallbackStart;
            orb.transform.position = start;

            float distance = target != null ? Vector3.Distance(originalFallbackStart, target.AimPoint) : 6f;
            // Flight time is distance / 22 clamped to 0.18–0.55 seconds: 6 units gives about 0.27
            // seconds, and 15 units gives 0.68, clamped to 0.55.
            float duration = Mathf.Clamp(distance / 22f, 0.18f, 0.55f);
            for (float elapsed = 0f; elapsed < duration; elapsed += Time.deltaTime)
            {
                // Checked every frame so a reconfigure, death or hero swap destroys the orb
                // mid-flight.
                if (generation != fireAttackGeneration || !attacker.IsAlive || (fire ? !IsFireMage : !IsFrostMage)) { Destroy(orb); yield break; }
                float t = Mathf.Clamp01(elapsed / duration);
                // The end point follows the living target each frame; if the target dies the orb
                // flies straight ahead for the basic range.
                Vector3 end = target != null && target.IsAlive ? target.AimPoint : start + transform.forward * BasicRangeR3115;
                // sin(t·π)·0.32 adds an arc that is zero at both ends and peaks at 0.32 units
                // halfway through.
                orb.transform.position = Vector3.Lerp(start, end, t) + Vector3.up * Mathf.Sin(t * Mathf.PI) * 0.32f;
                orb.transform.Rotate(240f * Time.deltaTime, 560f * Time.deltaTime, 160f * Time.deltaTime, Space.Self);
                yield return null;
            }
            if (generation != fireAttackGeneration || !attacker.IsAlive || (fire ? !IsFireMage : !IsFrostMage)) { Destroy(orb); yield break; }

            Vector3 hitPoint = target != null ? target.AimPoint : orb.transform.position;
            if (target != null && target.IsAlive)
            {
                // Fire damage goes through the burn status, frost applies Ice damage directly;
                // both use the same source attack record.
                if (fire) BradazaBurnStatusR09.Hit(gameObject, target, attacker.AttackDamage, attacker.AttackDamage, BradazaFireHitR09.Basic, sourceAttack);
                else target.ApplyDamage(new DamageInfo(gameObject, attacker.AttackDamage, hitPoint, BradazaDamageKind.Ice, sourceAttack));
                GameSignals.RaiseMessage($"{attackName}: {target.Stats.DisplayName} -{attacker.AttackDamage:0} can");
            }
            // Fire orbs are handed back to the effects component, frost orbs are destroyed
            // directly.
            if (fire) { vfx.PlayFireImpact(hitPoint, color, 0.9f); vfx.RetireProjectile(orb); }
            else { vfx.PlayImpact(hitPoint, color, 0.9f); Destroy(orb); }
        }

        private void SetSelectedTarget(Targetable newTarget)
        {
            // Reselecting the same target changes nothing, except that selecting null again still
            // cancels any order.
            if (selectedTarget == newTarget)
            {
                if (newTarget == null) CancelAttackOrderR3115();
                return;
            }
            // Every real change of target cancels the order before the highlight moves.
            CancelAttackOrderR3115();
            if (selectedTarget != null)
            {
                selectedTarget.SetSelected(false);
            }

            selectedTarget = newTarget;

            if (selectedTarget != null)
            {
                selectedTarget.SetSelected(true);
                // Falls back to a generic name when the combatant has no Stats.
                GameSignals.RaiseMessage("Hedef: " + (selectedTarget.Combatant.Stats != null ? selectedTarget.Combatant.Stats.DisplayName : "Karakter"));
            }
        }

        public void SelectTarget(Targetable newTarget)
        {
            SetSelectedTarget(newTarget);
        }

        /// <summary>
        /// Turns only around the vertical axis; offsets under about 0.03 units are ignored so
        /// LookRotation never gets a zero vector.
        /// </summary>
        private void FaceTarget(Vector3 targetPosition)
        {
            Vector3 toTarget = targetPosition - transform.position;
            toTarget.y = 0;
            if (toTarget.sqrMagnitude > 0.001f)
            {
                transform.rotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
            }
        }

        private void PlayWeaponSwing(float duration = -1f)
        {
            // Dwarf/Melee: the imported rig already contains a real character clip.
            // Do not overlay the primitive axe-pivot swing on top of it.
            if (animationDriver != null && animationDriver.HasAnimator)
            {
                if (duration > 0f) animationDriver.PlayAttack(duration);
                else animationDriver.PlayAttack();
                return;
            }
            if (weaponPivot == null) return;
            // A new swing restarts the pivot animation instead of overlapping the previous one.
            if (swingRoutine != null) StopCoroutine(swingRoutine);
            swingRoutine = StartCoroutine(SwingRoutine());
        }

        /// <summary>
        /// Three phases of about 0.10, 0.12 and 0.16 seconds: raise to -75 degrees on z, strike to
        /// +55, return to rest; the final line snaps exactly to rest.
        /// </summary>
        private System.Collections.IEnumerator SwingRoutine()
        {
            Quaternion raised = weaponRestRotation * Quaternion.Euler(0f, 0f, -75f);
            Quaternion struck = weaponRestRotation * Quaternion.Euler(0f, 0f, 55f);
            float t = 0f;
            while (t < 0.10f)
            {
                weaponPivot.localRotation = Quaternion.Slerp(weaponRestRotation, raised, t / 0.10f);
                yield return null;
                t += Time.deltaTime;
            }
            t = 0f;
            while (t < 0.12f)
            {
                weaponPivot.localRotation = Quaternion.Slerp(raised, struck, t / 0.12f);
                yield return null;
                t += Time.deltaTime;
            }
            t = 0f;
            while (t < 0.16f)
            {
                weaponPivot.localRotation = Quaternion.Slerp(struck, weaponRestRotation, t / 0.16f);
                yield return null;
                t += Time.deltaTime;
            }
            weaponPivot.localRotation = weaponRestRotation;
            swingRoutine = null;
        }

        private void OnDisable()
        {
            // Cancelling and deselecting here removes the highlight and any motor destination
            // while the component is off.
            CancelAttackOrderR3115();
            SetSelectedTarget(null);
        }

        // Sets the axe pivot after the component has been added.
        public void Configure(Transform axePivot)
        {
            // Resets the order, cooldown and selection, and the generation increment aborts
            // in-flight mage orbs before the pivot and its rest rotation are replaced.
            CancelAttackOrderR3115();
            fireAttackGeneration++;
            nextAttackTime = 0f;
            SetSelectedTarget(null);
            weaponPivot = axePivot;
            if (weaponPivot != null)
            {
                weaponRestRotation = weaponPivot.localRotation;
            }
        }
    }
}
