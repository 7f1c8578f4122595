/*
 * Runs a hero's skill casts and basic attacks as coroutines. Cast checks the slot, hands some
 * heroes to their own cast routines, plays the clip and waits for the impact moment. It can then
 * fly a projectile before calling Execute and the audio hooks. TryBasicR31 gates a basic attack,
 * sets the cooldown and busy timers, and starts BasicHit, which waits for the impact delay, flies
 * any bolt or arrow, and damages through Deal. The casting flag, the ready cooldown times,
 * busyUntil and the ownedFx list of spawned effects are shared between these paths, and
 * sourcePresentationR316 is set around Execute so that Deal and FxRing skip their own visuals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Combat.R40;
using Bradaza.Audio.R76228;
using Bradaza.Core;
using Bradaza.EagleMount.R57;
using Bradaza.Player;
using Bradaza.Visual.R600;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bradaza.Heroes.R31
{
    public sealed partial class BradazaHeroPlayerR31 : MonoBehaviour, IBradazaHeroAbilitiesR31, IBradazaHeroPresentationR31, IBradazaAirAttackR37
    {
        /// <summary>
        /// Coroutine for one skill slot. Exits before the casting flag is set leave no state
        /// behind. Exits after it reset casting themselves.
        /// </summary>
        System.Collections.IEnumerator Cast(int slot, Combatant target, Vector3 point)
        {
            // The actor is prepared for source combat before the attack for the slot is built, and
            // that attack is carried through to Execute.
            BradazaSourceCombatR76212.EnsureActor(Actor);
            var s = Card.skills[slot]; string id = Card.id;
            var sourceAttack = SourceSkillAttackR76212(slot);
            // A ground-targeted slot whose map point fails validation ends silently, before combat
            // activity or cooldown is touched.
            if (GlobalGroundTargetR77(slot) &&
                !global::Bradaza.Heroes.R77.BradazaValenorSkillsR77.ValidMapPoint(transform, point, out string worldBlocker))
                yield break;
            // Activity is registered before the hero branches below, so the delegated cast paths
            // also count as combat.
            Actor.RegisterCombatActivityR60(target);
            // The wizard, dragon-lord and Shelob paths take over the whole cast and return, so the
            // casting, cooldown and animation handling below never runs for them.
            if (WizardSourceSkillR76211(slot)) { yield return WizardCastR76211(slot, point, target); yield break; }
            if (IsDragonLordR33) { var spec = AreaR40(slot); if (spec.Directional) Face(point); yield return DragonAttack(slot, target, point); yield break; }
            if (ShelobR76231) { yield return ShelobCastR76231(slot, target, point, sourceAttack); yield break; }
            // From here on casting is true, so every exit below has to clear it again.
            BreakStealth(); casting = true; motor?.CancelDestination();
            // With a target the hero faces it. Without one the hero faces the point only for
            // non-enemy skills or directional areas.
            if (target != null) Face(target.transform.position);
            else if (s.target != HeroTargetR31.Enemy || AreaR40(slot).Directional) Face(point);
            var clip = BradazaHeroAnimationR314.Resolve(animationDriver, Card, slot);
            // For hero K18 slot 0 the native FX lookup is skipped, so nativeBinding and nativeFx
            // both stay null for the rest of the cast.
            bool igneusResolver = id == "K18" && slot == 0;
            var nativeBinding = igneusResolver ? null : BradazaNativeFxR316.Find($"hero:{s.id}");
            // Skill K10_1 rescales its fireball fire and smoke events on every cast by writing
            // into the found binding's event objects. For example, a fire Arrival event gets scale
            // 0.033 and a Flight event gets 0.027.
            if (nativeBinding?.events != null && s.id == "K10_1")
                foreach (var nativeEventR3111 in nativeBinding.events)
                {
                    if (nativeEventR3111 == null)
                        continue;
                    if (s.id == "K10_1" && nativeEventR3111.system == "R3111_SarumonFireballFire" &&
                        (nativeEventR3111.phase == BradazaFxPhaseR316.Flight || nativeEventR3111.phase == BradazaFxPhaseR316.Arrival))
                    {
                        nativeEventR3111.particleScale = nativeEventR3111.phase == BradazaFxPhaseR316.Arrival ? 0.033f : 0.027f;
                        nativeEventR3111.emissionMultiplier = 0.42f;
                    }
                    if (s.id == "K10_1" && nativeEventR3111.phase == BradazaFxPhaseR316.Arrival && nativeEventR3111.system == "R3111_SarumonFireballSmoke")
                    {
                        nativeEventR3111.particleScale = 0.035f;
                        nativeEventR3111.emissionMultiplier = 0.45f;
                    }
                }
            // Skill K51_1 rewires its light-ray events to run from the B_SWORD bone to the
            // target's AimPoint, stretching the model between the two.
            if (s.id == "K51_1" && nativeBinding?.events != null)
                foreach (var nativeEventR314 in nativeBinding.events)
                    if (nativeEventR314 != null && nativeEventR314.system == "witchkingLightRays")
                    {
                        nativeEventR314.bone = "B_SWORD"; nativeEventR314.targetBone = "AimPoint";
                        nativeEventR314.offset = new float[3]; nativeEventR314.follow = true; nativeEventR314.trackEndpoints = true;
                        nativeEventR314.stretchModelToTarget = true; nativeEventR314.modelStart = -53.101f; nativeEventR314.modelEnd = 244.224f;
                        nativeEventR314.modelWidth = 0.008f; nativeEventR314.emissionSeconds = 1f;
                        nativeEventR314.emissionMultiplier = 1.5f; nativeEventR314.brightness = 1.25f;
                    }
            // The native binding may replace the clip only when there is no animation override id
            // for this hero and slot.
            if (string.IsNullOrEmpty(BradazaHeroAnimationR314.OverrideId(id, slot))) clip = BradazaNativeFxR316.Clip(animationDriver, nativeBinding, clip);
            // Hero K30 picks its clip by weapon mode. Slot 0 with the sword uses the melee clip,
            // and slot 1 uses the STHB ranger clip with the sword and STHA without it.
            if (id == "K30" && slot == 0 && sword) clip = Card.meleeAttack;
            if (id == "K30" && slot == 1) clip = RangerClip(sword ? "STHB" : "STHA");
            // Missing animation aborts before the cooldown is charged, so the attempt costs
            // nothing. The message names the editor menu to run.
            if (clip == null || animationDriver == null || !animationDriver.ReadyR314)
            { casting = false; GameSignals.RaiseMessage("Yetenek animasyonu hazır değil. Bradaza/R31 - 17 Kahraman/3 Animasyonlari onar ve denetle menüsünü çalıştır."); yield break; }
            if (!BradazaWizardMotionR3111.Ready(nativeBinding, animationDriver))
            { casting = false; GameSignals.RaiseMessage("Büyü hareket bağlantısı eksik. Bradaza/R31 - 17 Kahraman/6 Iki buyucunun kaynak buyulerini bagla menüsünü çalıştır."); yield break; }
            // K16 slot 2 charges its cooldown at once, clears casting and hands over to the Dance
            // coroutine without playing a clip.
            if (id == "K16" && slot == 2)
            {
                ready[slot] = Time.time + s.cooldown; abilities?.NotifyR31(); casting = false;
                StartCoroutine(Dance(target, sourceAttack)); yield break;
            }
            // The visual length comes from the clip and castTime, and the native binding may then
            // replace it.
            float visual = BradazaCharacterAnimationsR27.CastDurationR314(clip, s.castTime);
            visual = BradazaNativeFxR316.Duration(nativeBinding, clip, visual);
            float started = Time.time;
            // A clip that cannot be played also aborts before the cooldown is charged.
            if (!animationDriver.TryPlayR314(clip.name, visual, true))
            { casting = false; GameSignals.RaiseMessage("Yetenek klibinin Animator bağlantısı eksik. R31 animasyon denetimini çalıştır."); yield break; }
            // The cooldown starts only once the clip is playing. Later cancellations keep it,
            // except the K23 slot 4 and teleport cases below.
            ready[slot] = Time.time + s.cooldown; abilities?.NotifyR31();
            // Seconds from clip start to the hit. The binding adjusts this only when its own
            // animation is the one playing.
            float impact = BradazaHeroAnimationR314.ImpactSeconds(id, slot, s, visual);
            if (nativeBinding != null && clip.name == nativeBinding.animationId)
                impact = BradazaNativeFxR316.Impact(nativeBinding, visual, impact);
            var nativeFx = igneusResolver ? null : BradazaNativeFxR316.Begin($"hero:{s.id}", Actor, target, point, s.radius, s.duration, visual);
            BradazaHeroCombatPresentationR600.Play(id, slot, Actor, target, point);
            // Destroyed entries are pruned from ownedFx before each add so the list does not fill
            // with dead references.
            if (nativeFx != null) { ownedFx.RemoveAll(x => x == null); ownedFx.Add(nativeFx.gameObject); }
            GameObject charge = null;
            // K09 slot 4 without native FX gets a fallback charge effect that lasts until the
            // impact, with a floor of 0.1 seconds.
            if (nativeFx == null && id == "K09" && slot == 4) { charge = BradazaSpellFxR314.Charge(transform, new Color(0.45f, 0.8f, 1f), Mathf.Max(0.1f, impact)); ownedFx.RemoveAll(x => x == null); ownedFx.Add(charge); }
            float end = Time.time + impact;
            // Waits until the impact time and stops early if the actor loses ability use. Authored
            // timelines also stop as soon as an enemy target becomes invalid.
            while (Time.time < end && Actor.CanUseAbilitiesR29)
            {
                if (nativeBinding?.authoredTimeline == true && s.target == HeroTargetR31.Enemy && !ValidImpactR52(slot, target))
                    break;
                yield return null;
            }
            if (charge != null) Destroy(charge);
            // After the wait the cast is cancelled if abilities are blocked or an enemy-targeted
            // skill no longer has a valid target.
            if (!Actor.CanUseAbilitiesR29 || ((s.target == HeroTargetR31.Enemy) && !ValidImpactR52(slot, target)))
            {
                if (nativeFx != null) nativeFx.Cancel();
                // K23 slot 4 replaces its full cooldown with 3 seconds on this cancel, unless
                // source balance skills are active.
                if (id == "K23" && slot == 4 && !SourceBalanceSkillsActiveR76212) ready[slot] = Time.time + 3;
                casting = false; abilities?.NotifyR31(); yield break;
            }
            // A rejected teleport cancels the effect and sets ready to now, which refunds the
            // cooldown in full.
            if (s.target == HeroTargetR31.Teleport && !BradazaHeroWorldR31.SafeTeleport(Actor, point, s.range))
            {
                if (nativeFx != null) nativeFx.Cancel(); ready[slot] = Time.time; casting = false; yield break;
            }

            // A projectile is spawned only when there is a target. Point-targeted casts skip
            // straight to Execute.
            var missileOrigin = BradazaWizardMotionR3111.Launch(nativeBinding, Actor);
            GameObject missile = target != null
                ? BradazaNativeFxR316.Projectile($"hero:{s.id}", Actor, target, missileOrigin)
                : null;
            // The effect is released with a flag saying whether no projectile was spawned.
            if (nativeFx != null)
                nativeFx.Release(missile == null);
            if (missile != null)
            {
                ownedFx.Add(missile);
                Vector3 start = missileOrigin;
                // Projectile speed comes from the binding when positive and defaults to 22 units
                // per second.
                float speed = nativeBinding != null && nativeBinding.projectileSpeed > 0f ? nativeBinding.projectileSpeed : 22f;
                // Flight time is distance over speed, clamped to 0.12–0.8 seconds. At 22 units per
                // second, 11 units gives 0.5 s, 2 units gives 0.09 s raised to 0.12 s, and 40
                // units gives 1.82 s capped at 0.8 s.
                float travel = Mathf.Clamp(Vector3.Distance(start, target.AimPoint) / speed, 0.12f, 0.8f);
                for (float elapsed = 0; elapsed < travel; elapsed += Time.deltaTime)
                {
                    // The missile is abandoned if the caster or target dies or disappears.
                    // Authored timelines also abandon it when the caster loses ability use.
                    if (!Actor.IsAlive || target == null || !target.IsAlive ||
                        ((nativeBinding?.authoredTimeline ?? false) && !Actor.CanUseAbilitiesR29))
                    {
                        Destroy(missile);
                        if (nativeFx != null)
                            nativeFx.Cancel();
                        casting = false;
                        yield break;
                    }
                    // Each frame the flight path is recomputed toward the target's current
                    // AimPoint, so the missile follows a moving target.
                    Vector3 to = target.AimPoint, before = missile.transform.position;
                    missile.transform.position = BradazaWizardMotionR3111.Flight(nativeBinding, start, to, elapsed / travel);
                    Vector3 delta = missile.transform.position - before;
                    if (delta.sqrMagnitude > 0.0001f) missile.transform.rotation = Quaternion.LookRotation(delta);
                    yield return null;
                }
                // The target is validated once more at arrival, so a target that left range during
                // flight takes no effect.
                if (target == null || !ValidImpactR52(slot, target))
                {
                    Destroy(missile);
                    if (nativeFx != null)
                        nativeFx.Cancel();
                    casting = false;
                    yield break;
                }
                BradazaWizardMotionR3111.FinishMissile(missile, target.AimPoint);
                if (nativeFx != null)
                    nativeFx.Hit(target, target.AimPoint);
            }
            // While Execute runs with a native effect, this flag makes Deal skip its beam and
            // FxRing skip its ring. The finally block clears it even if Execute throws.
            sourcePresentationR316 = nativeFx != null;
            bool presentationHandled = false;
            try
            {
                Execute(slot, target, point, sourceAttack);
                presentationHandled = true;
                BradazaAudioR76228.SkillExecuted(this, slot);
                BradazaAudioR76228.HeroSkillCast(this, slot);
            }
            finally
            {
                sourcePresentationR316 = false;
                // Casting is cleared here only when Execute threw. On success it stays set until
                // the follow-through below has finished.
                if (!presentationHandled) casting = false;
            }
            // Whether this cast killed the target is checked right after Execute. A channelled
            // binding then holds its impact effect at the body.
            bool defeatedByThisCastR3118 = target != null && !target.IsAlive;
            if (defeatedByThisCastR3118 && nativeFx != null && nativeBinding != null && nativeBinding.channelSeconds > 0f)
                nativeFx.HoldImpactR3118(target.AimPoint);
            // Authored timelines wait for the clip to finish. The predicate keeps the channel
            // going while the hero is active and can use abilities, and either the binding does
            // not channel, the cast was a kill, or the target is alive and in line of sight. The
            // single | binds tighter than ||.
            if (nativeBinding?.authoredTimeline ?? false)
                yield return BradazaWizardMotionR3111.Finish(
                    nativeBinding, animationDriver, started, visual,
                    () => ActiveR31 && Actor != null && Actor.CanUseAbilitiesR29 &&
                    (nativeBinding.channelSeconds <= 0f | defeatedByThisCastR3118 ||
                     target != null && target.IsAlive && BradazaHeroWorldR31.LineOfSight(Actor, target)),
                    nativeFx);
            casting = false;
            // The hero stays busy until the later of 0.08 s from now or the clip's end. For
            // example, with started 10 and visual 1.2, a finish at 10.5 gives 11.2.
            busyUntil = Mathf.Max(Time.time + .08f, started + visual);
        }
        /// <summary>
        /// True only for a target whose NPC component reports character id K04.
        /// </summary>
        bool IsIceDemonR52(Combatant target)
        {
            var ice = target != null ? target.GetComponent<BradazaCharacterNpcR27>() : null;
            return ice != null && ice.CharacterId == "K04";
        }

        /// <summary>
        /// For K10 slot 0 against that K04 NPC, range is measured to the body with 2 extra units,
        /// instead of the ValidEnemy check used in every other case.
        /// </summary>
        bool ValidImpactR52(int slot, Combatant target)
        {
            if (Card == null || Card.id != "K10" || slot != 0 || !IsIceDemonR52(target))
                return ValidEnemy(target, SkillRange(slot));
            return BradazaHeroWorldR31.Enemy(Actor, target) &&
                Bradaza.Combat.BradazaTargetingR3115.DistanceToBody(transform.position, target) <=
                SkillRange(slot) + 2f;
        }

        /// <summary>
        /// Non-K10 heroes use Around. For K10, a K04 enemy is hit by body distance with 0.05 slack
        /// and no line-of-sight test, and other enemies need centre distance within the radius plus
        /// line of sight.
        /// </summary>
        void FieldTargetsR52(Vector3 point, float radius, Action<Combatant> action)
        {
            if (Card == null || Card.id != "K10")
            {
                Around(point, radius, false, action, false);
                return;
            }
            foreach (var candidate in BradazaHeroWorldR31.Actors)
            {
                if (!BradazaHeroWorldR31.Enemy(Actor, candidate))
                    continue;
                if (IsIceDemonR52(candidate))
                {
                    if (Bradaza.Combat.BradazaTargetingR3115.DistanceToBody(point, candidate) <= radius + .05f)
                        action(candidate);
                    continue;
                }
                if (BradazaHeroWorldR31.Distance(point, candidate.transform.position) <= radius &&
                    BradazaHeroWorldR31.LineOfSight(Actor, candidate)) action(candidate);
            }
        }

        /// <summary>
        /// Returns the first driver clip whose name starts with GUFARAMIR_, then the state, then an
        /// underscore, compared ordinally. Returns null when there is no driver or no match.
        /// </summary>
        AnimationClip RangerClip(string state) => animationDriver == null ? null :
            Array.Find(animationDriver.Clips, c => c != null && c.name.StartsWith("GUFARAMIR_" + state + "_", StringComparison.Ordinal));
        /// <summary>
        /// The dragon cruise update runs every frame. After it, for K30 with a visual root, the
        /// ranger arrows are hidden while the sword is out.
        /// </summary>
        void LateUpdate()
        {
            DragonLateCruiseR76209();
            if (Card == null || Card.id != "K30" || Actor.VisualRoot == null) return;
            foreach (var r in rangerArrows) if (r != null) r.forceRenderingOff = sword;
        }
        /// <summary>
        /// Plays the clip when the driver knows its name and otherwise falls back to the generic
        /// attack animation.
        /// </summary>
        void Play(AnimationClip clip, float duration)
        {
            if (animationDriver == null) return;
            if (clip != null && animationDriver.HasClipR30(clip.name)) animationDriver.Play(clip.name, duration, true);
            else animationDriver.Attack(false);
        }
        /// <summary>
        /// Turns only around the vertical axis. Points closer than 0.1 units horizontally leave the
        /// rotation unchanged.
        /// </summary>
        void Face(Vector3 point)
        {
            var direction = point - transform.position;
            direction.y = 0f;
            if (direction.sqrMagnitude > .01f) transform.rotation = Quaternion.LookRotation(direction);
        }

        /// <summary>
        /// Returns false without changing state when any gate fails: gameplay blocked by match UI,
        /// inactive, paused, cannot act, still cooling down, target out of range, or an air target
        /// this attack cannot hit.
        /// </summary>
        public bool TryBasicR31(Combatant target)
        {
            if (!ExternalControlR768 && BradazaMatchUiR7617.BlocksGameplay) return false;
            if (IsDragonLordR33) return DragonTryBasicR33(target);
            if (!ActiveR31 || Paused || BlocksPrimaryR31 || !Actor.CanAct || Time.time < nextAttack ||
                !ValidEnemy(target, BasicRangeR31) || !BradazaAirRulesR37.CanHit(Actor, target, BasicCanHitAirR37)) return false;
            var clip = Card.ranged && !sword ? Card.rangedAttack : Card.meleeAttack;
            // Fallback interval in seconds per hero: 2.05 for K09 and K10, 1.75 for K15 and K16,
            // 1.25 otherwise.
            float fallback = Card.id == "K09" || Card.id == "K10" ? 2.05f :
                Card.id == "K15" || Card.id == "K16" ? 1.75f : 1.25f;
            // A source tempo entry supplies both the interval and the hit moment. Without one, the
            // tuning call derives the interval from the largest of the fallback, the actor's
            // attack interval and the clip length. For example, 1.25, 1.0 and a 1.5 s clip pass
            // 1.5.
            bool sourceBasicTempo = BradazaHeroBasicTempoR76215.TryResolve(
                Actor, Card.id, Card.ranged && !sword,
                out float tempoInterval, out float impactFraction);
            float cooldown = sourceBasicTempo ? tempoInterval : BradazaHeroCombatTuningR7616.BasicInterval(
                Actor, Mathf.Max(fallback, Actor.AttackInterval, clip != null ? clip.length : 0),
                Card.ranged && !sword, BradazaHeroCombatTuningR7616.IsBow(Card.id), false);
            var mount = GetComponent<BradazaEagleMountR57>();
            bool mounted = mount != null && mount.IsMounted;
            // When mounted, the mount must accept the attack first. A refusal returns false before
            // nextAttack is set, so no cooldown is spent.
            if (mounted && !mount.PlayMountedBasicR77(cooldown)) return false;
            nextAttack = Time.time + cooldown;
            bool mobaBow = sourceBasicTempo ||
                BradazaHeroCombatTuningR7616.Active(Actor) && (!Card.ranged || sword ||
                BradazaHeroCombatTuningR7616.IsBow(Card.id));
            // The hero stays busy for the full cooldown in MOBA or bow mode and for 80% of it
            // otherwise.
            busyUntil = Time.time + cooldown * (mobaBow ? 1f : .8f);
            if (mobaBow) basicPoseUntilR7616 = nextAttack + .08f;
            // Ambush is read before BreakStealth runs, because BreakStealth clears ambushArmed and
            // the stealth effect.
            bool ambush = Card.id == "K23" && Actor.IsHiddenR29 && ambushArmed && Time.time >= ambushReady;
            // MobaBowR7615 overrides the busy time with the full cooldown and holds the bow pose
            // 0.12 s past the next attack.
            if (MobaBowR7615) { busyUntil = Time.time + cooldown; bowPoseUntilR7615 = nextAttack + .12f; }
            BreakStealth(); Face(target.transform.position);
            if (mounted) BradazaAudioR76228.Creature(gameObject, "eagle", "claw_launch", transform.position, .78f);
            else { Play(clip, cooldown); if (!ShelobR76231) BradazaAudioR76228.HeroBasic(this); }
            // The hit lands after cooldown times impactFraction with a tempo entry, or 35% of the
            // cooldown otherwise. For example, a 1.5 s cooldown gives 0.525 s.
            StartCoroutine(BasicHit(target, cooldown * (sourceBasicTempo ? impactFraction : .35f), ambush, mounted));
            return true;
        }

        /// <summary>
        /// Delayed hit for a basic attack. Every wait inside it is followed by fresh validity
        /// checks before anything is applied.
        /// </summary>
        IEnumerator BasicHit(Combatant target, float delay, bool ambush, bool eagleStrikeR77 = false)
        {
            // Both attack descriptors are built before the delay, so they reflect the hero's state
            // when the attack started.
            var sourceAttack = SourceBasicAttackR76212();
            var burnAttack = SourceAttackR76212(BradazaSourceDamageKindR76212.Periodic,
                Card.id + ":blade-burn", BradazaSourceDamageKindR76212.Physical, 0f);
            yield return new WaitForSeconds(delay);
            if (eagleStrikeR77)
            {
                var mountedStrike = GetComponent<BradazaEagleMountR57>();
                // An eagle strike is dropped if the hero dismounted during the delay.
                if (mountedStrike == null || !mountedStrike.IsMounted) yield break;
            }
            if (!ActiveR31 || !Actor.CanAct || !ValidEnemy(target, BasicRangeR31) ||
                !BradazaAirRulesR37.CanHit(Actor, target, BasicCanHitAirR37)) yield break;
            // Multipliers stack. K22 at 8 or more units gets 1.1, and an ambush on top raises that
            // to 1.43. An ambush also blocks the next one for 8 seconds.
            float factor = Card.id == "K22" && BradazaHeroWorldR31.Distance(transform.position, target.transform.position) >= 8 ? 1.1f : 1f;
            if (Card.id == "K30" && !sword) factor *= 1.08f;
            if (Card.id == "K11") factor *= 1.15f;
            if (ambush) { factor *= 1.30f; ambushReady = Time.time + 8f; }
            bool arrowInFlight = false;
            // Only K22, K23 and K30 in ranged, non-sword mode have a native arrow key. All other
            // heroes get null.
            string bowKey = Card.ranged && !sword ? Card.id == "K22" ? "hero:K22_1" :
                Card.id == "K23" ? "hero:K23_5" : Card.id == "K30" ? "hero:K30_1" : null : null;
            // K11's bolt flight is awaited, then card and combatants are rechecked, since either
            // may have changed during the flight.
            if (Card.id == "K11" && !eagleStrikeR77)
            {
                yield return BradazaForestBoltR58.Fly(Actor, target, Card.accent);
                if (Card == null || Card.id != "K11" || Actor == null ||
                    !Actor.IsAlive || target == null || !target.IsAlive) yield break;
            }
            if (bowKey != null)
            {
                var fx = BradazaNativeFxR316.Find(bowKey);
                var launch = BradazaWizardMotionR3111.Launch(fx, Actor);
                var arrow = BradazaNativeFxR316.Projectile(bowKey, Actor, target, launch);
                if (arrow != null)
                {
                    arrowInFlight = true;
                    ownedFx.RemoveAll(x => x == null);
                    ownedFx.Add(arrow);
                    BradazaAudioR76228.ProjectileLaunch(gameObject, "arrow", launch);
                    // The arrow flies at 23 units per second, clamped to 0.14–0.9 s, on a straight
                    // line toward the target's current AimPoint.
                    float travel = Mathf.Clamp(Vector3.Distance(launch, target.AimPoint) / 23f, .14f, .9f);
                    for (float elapsed = 0; elapsed < travel; elapsed += Time.deltaTime)
                    {
                        if (!ActiveR31 || !Actor.IsAlive || target == null || !target.IsAlive)
                        {
                            Destroy(arrow);
                            yield break;
                        }
                        var before = arrow.transform.position;
                        arrow.transform.position = Vector3.Lerp(launch, target.AimPoint, Mathf.Clamp01(elapsed / travel));
                        var delta = arrow.transform.position - before;
                        if (delta.sqrMagnitude > .0001f) arrow.transform.rotation = Quaternion.LookRotation(delta);
                        yield return null;
                    }
                    if (!ValidEnemy(target, BasicRangeR31))
                    {
                        Destroy(arrow);
                        yield break;
                    }
                    BradazaWizardMotionR3111.FinishMissile(arrow, target.AimPoint);
                    BradazaAudioR76228.ProjectileImpact(gameObject, "arrow", target.AimPoint);
                }
            }
            if (!ActiveR31 || !Actor.CanAct || !ValidEnemy(target, BasicRangeR31)) yield break;
            // Eagle strikes count as melee. The beam is drawn only for a ranged, non-sword,
            // unmounted basic attack that had no native arrow.
            float actual = Deal(target, factor,
                eagleStrikeR77 ? BradazaDamageKind.Melee :
                Card.ranged && !sword ? BradazaDamageKind.Ranged : BradazaDamageKind.Melee,
                -1f, !eagleStrikeR77 && Card.ranged && !sword && !arrowInFlight, sourceAttack);
            if (actual > 0f)
            {
                if (eagleStrikeR77)
                    BradazaAudioR76228.Creature(gameObject, "eagle", "claw_impact", target.AimPoint, .82f);
                else if (!ShelobR76231)
                    BradazaAudioR76228.HeroBasicImpact(this, target.AimPoint);
            }
            // Shelob's impact audio is called whether or not damage landed and receives the actual
            // amount.
            ShelobBasicImpactAudioR76231(target, actual);
            // While burnUntil is active, each hit adds a fire damage-over-time at 0.10 for K15 or
            // 0.15 for other heroes. K15 also ignites environmental fire with radius 1.6 for 4.5
            // seconds.
            if (Time.time < burnUntil) { Dot(target, "blade", Card.id == "K15" ? .10f : .15f, 3, BradazaDamageKind.Fire, burnAttack); if (Card.id == "K15") IgniteEnvironmentalFireR77(target.transform.position, 1.6f, 4.5f, "Korlan:K15_2"); }
            if (Card.id == "K15")
            {
                // K15 heat grows by one per hit up to 3 while hits come within 4 seconds, and
                // resets to 1 otherwise. The attack rate becomes 1 + 0.06 per stack, at most 1.18.
                heatStacks = Time.time < heatUntil ? Mathf.Min(3, heatStacks + 1) : 1; heatUntil = Time.time + 4;
                Buff(Actor, "heat", "heat", new BradazaSkillModifiersR29 { attackRate = 1 + heatStacks * .06f }, 4);
            }
        }
        /// <summary>
        /// Returns the health the target actually lost, never negative. Non-enemies and melee hits
        /// against targets this hero cannot reach in the air return 0 with no damage.
        /// </summary>
        float Deal(Combatant target, float factor, BradazaDamageKind kind = BradazaDamageKind.Generic, float snapshot = -1f, bool drawBeam = true, BradazaSourceAttackR76212 sourceAttack = default)
        {
            if (!BradazaHeroWorldR31.Enemy(Actor, target)) return 0f;
            sourceAttack = ResolveIceSourceAttackR76212(sourceAttack, kind);
            if (kind == BradazaDamageKind.Melee && !IsDragonLordR33 && !BradazaAirRulesR37.CanHit(Actor, target, false)) return 0f;
            kind = SourceLegacyKindR76212(sourceAttack, kind);
            // A negative snapshot means the live attack damage is used. For example, 100 damage
            // with factor 1.1 on K30's marked target gives 100 × 1.1 × 1.2 = 132.
            float raw = (snapshot < 0 ? Actor.AttackDamage : snapshot) * factor;
            if (Card.id == "K30" && target == marked && Time.time < markUntil) raw *= 1.2f;
            float before = target.CurrentHealth;
            target.ApplyDamage(new DamageInfo(gameObject, raw, target.AimPoint, kind, sourceAttack));
            // The imported source effect already owns impact presentation.
            if (drawBeam && !sourcePresentationR316) BradazaHeroFxR31.Beam(Actor.AimPoint, target.AimPoint, Card.accent, .16f);
            return Mathf.Max(0, before - target.CurrentHealth);
        }
        float DealImpactR76210(Combatant target, float factor, Vector3 origin, float distance, float height,
            float flightSeconds, Vector3 direction = default, BradazaDamageKind kind = BradazaDamageKind.Generic,
            float snapshot = -1f, bool drawBeam = true, BradazaSourceAttackR76212 sourceAttack = default)
        {
            // Applies damage first, then launches impact motion scaled by the damage actually
            // dealt.
            float actual = Deal(target, factor, kind, snapshot, drawBeam, sourceAttack);
            ImpactR76210(target, origin, actual, distance, height, flightSeconds, direction);
            return actual;
        }
        bool ImpactR76210(Combatant target, Vector3 origin, float actual, float distance, float height,
            float flightSeconds, Vector3 direction = default)
        {
            // When no horizontal direction is given and the target stands within 0.01 of the
            // origin, the hero's forward is used. Otherwise the given direction is passed on
            // unchanged.
            if (target != null && direction.x * direction.x + direction.z * direction.z < .0001f)
            {
                var away = target.transform.position - origin;
                away.y = 0f;
                if (away.sqrMagnitude < .0001f) direction = transform.forward;
            }
            return BradazaImpactMotionR76210.Launch(
                target, origin, actual, distance, height, flightSeconds, direction);
        }
        /// <summary>
        /// Each applied effect id is recorded against its effects component in this.effects, and
        /// the set ignores duplicate ids.
        /// </summary>
        void Buff(Combatant target, string key, string group, BradazaSkillModifiersR29 values, float seconds)
        {
            if (target == null) return;
            var effects = BradazaCharacterEffectsR29.Ensure(target);
            string id = Prefix + key;
            if (!this.effects.TryGetValue(effects, out var owned)) this.effects.Add(effects, owned = new HashSet<string>());
            owned.Add(id); effects.Apply(id, group, values, seconds);
        }
        void BreakStealth()
        {
            // Removes this hero's stealth effect and clears the stealth timer and ambush arming,
            // so the next attack cannot ambush.
            BradazaCharacterEffectsR29.Ensure(Actor).Remove(Prefix + "stealth");
            solmirStealthUntilR77 = 0f;
            ambushArmed = false;
        }
        static void IgniteEnvironmentalFireR77(Vector3 point, float radius, float duration, string sourceId)
        {
            // The fire method is looked up by reflection only once per run, first by
            // assembly-qualified name and then by scanning loaded assemblies. When nothing is
            // found, every later call returns at once.
            if (!environmentalFireResolvedR77)
            {
                environmentalFireResolvedR77 = true;
                var type = Type.GetType("Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77, Assembly-CSharp");
                if (type == null)
                    foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        type = assembly.GetType("Bradaza.EnvironmentFire.R77.BradazaEnvironmentalFireR77");
                        if (type != null) break;
                    }
                environmentalFireImpactR77 = type?.GetMethod("IgniteImpact",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null, new[] { typeof(Vector3), typeof(float), typeof(float), typeof(string) }, null);
            }
            if (environmentalFireImpactR77 == null) return;
            // An exception from the call clears the cached method, so after one failure
            // environmental fire stays disabled.
            try { environmentalFireImpactR77.Invoke(null, new object[] { point, radius, duration, sourceId }); }
            catch (Exception) { environmentalFireImpactR77 = null; }
        }
        /// <summary>
        /// No ring is spawned while a source effect owns the presentation. Otherwise the ring is
        /// added to ownedFx after pruning destroyed entries.
        /// </summary>
        void FxRing(Vector3 p, float radius, float life) { if (sourcePresentationR316) return; ownedFx.RemoveAll(x => x == null); ownedFx.Add(BradazaHeroFxR31.Ring(p, radius, Card.accent, life)); }
    }
}
