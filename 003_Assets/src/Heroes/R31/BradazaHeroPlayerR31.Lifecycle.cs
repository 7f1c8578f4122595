/*
 * Ties a hero card to the combatant it sits on and drives that hero's abilities each frame. Awake
 * caches sibling components, and OnEnable subscribes to roster and combatant events. Each hero
 * change tears down the previous card through BeforeSwitchR31, then rebinds its visuals, passives
 * and a cooldown array kept per card id. Update ticks passives, reads the digit keys and updates
 * animation. TryCastR31 either starts a Cast coroutine at once or enters a targeting mode.
 * UpdateTarget resolves that mode on a left click, and CancelTarget or a right click ends it.
 */
using System;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Characters.R27;
using Bradaza.Heroes.R31;
using Bradaza.Audio.R76228;
using Bradaza.Loot;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Bradaza.Heroes.R31
{
    // R31: Universal hero ownership. Every R27 definition is a native suit; the wizard data stays isolated.
    public sealed partial class BradazaHeroPlayerR31 : MonoBehaviour, IBradazaHeroAbilitiesR31, IBradazaHeroPresentationR31, Combat.IBradazaAirAttackR37
    {
        /// <summary>
        /// True when time is stopped. Under external control it is also true while the command
        /// source's simulation is inactive; otherwise it is true while the hero selection screen is
        /// open or pointer input is suppressed.
        /// </summary>
        bool Paused => Time.timeScale <= 0f || (ExternalControlR768
            ? !commandSourceR768.SimulationActive
            : HeroSelectionScreen.ActiveScreen != null || BradazaPointerUtility.InputSuppressed);
        void Awake()
        {
            // The spawned root itself implements Combat's authoritative
            // command source. Only locally authored avatars may be given a
            // controller; otherwise two avatars would contend for input.
            commandSourceR768 = GetComponent<IBradazaHeroCommandSourceR768>();
            Actor = GetComponent<Combatant>();
            roster = GetComponent<HeroRosterController>();
            // A roster is created only when ExternalControlR768 is false, so an externally driven
            // avatar may run with roster left null; later roster uses check for null.
            if (roster == null && !ExternalControlR768) roster = gameObject.AddComponent<HeroRosterController>();
            abilities = GetComponent<AbilityController>();
            motor = GetComponent<PlayerMotor>();
            oldAnimation = GetComponent<HumanoidAnimationDriver>();
            // Records the old driver's enabled state so BeforeSwitchR31 can restore it once no
            // card is bound.
            oldAnimationEnabled = oldAnimation != null && oldAnimation.enabled;
        }
        void OnEnable()
        {
            // OnDisable removes exactly these handlers, so the subscribe and unsubscribe lists
            // must stay in step.
            if (roster != null) roster.HeroChanged += Bind;
            Actor.Damaged += Hurt;
            Actor.Died += Died;
            Actor.Respawned += RespawnedR314;
        }
        void Start()
        {
            // HeroChanged reports only later changes, so the hero already current at Start is
            // bound here.
            if (roster != null && roster.CurrentHero != null) Bind(roster.CurrentHero);
        }
        void OnDisable()
        {
            if (roster != null) roster.HeroChanged -= Bind;
            Actor.Damaged -= Hurt;
            Actor.Died -= Died;
            Actor.Respawned -= RespawnedR314;
            // Disabling also tears down every card-owned effect, summon and coroutine and leaves
            // Card null.
            BeforeSwitchR31();
        }
        /// <summary>
        /// Looks up the card by the hero's id. The selection sound plays only for a locally
        /// controlled hero whose card id actually changed (compared ignoring case), so rebinding
        /// the same hero is silent.
        /// </summary>
        void Bind(HeroDefinition hero) { string old = Card != null ? Card.id : null; BindCardR768(BradazaHeroCatalogR31.Instance?.Find(hero.HeroId)); if (!ExternalControlR768 && Card != null && !string.Equals(old, Card.id, StringComparison.OrdinalIgnoreCase)) BradazaAudioR76228.HeroSelected(this); }
        public void GetHeroPresentationR31(string heroId, out Sprite portrait, out string role, out string summary)
        {
            BradazaHeroCardR31 card = BradazaHeroCatalogR31.Instance?.Find(heroId);
            portrait = BradazaHeroUiR31.Portrait(heroId); role = card?.role;
            // With no card, role and summary are null. The Dragon Lord gets a fixed passive line,
            // K10 reports five actives, and every other card reports four actives plus one
            // passive; the last two include its move percent.
            summary = card == null ? null : card.id == DragonLordIdR33 ? "Pasif: +%20 hız / ATK / zırh" : card.id == "K10" ? "Hız " + card.movePercent + "  ·  5 aktif" : "Hız " + card.movePercent + "  ·  4 aktif + 1 pasif";
        }
        void BindCardR768(BradazaHeroCardR31 card)
        {
            // Teardown runs before Card is replaced, so cleanup still sees the outgoing card; a
            // null card then leaves the component unbound.
            BeforeSwitchR31();
            ReleaseSourceBalanceObjectsR76212();
            Card = card; if (Card == null) return;
            // Cooldowns survive hero switches because each card id keeps its own five-slot array.
            // A new array holds zeros, which are already in the past, so every slot starts ready.
            if (!cooldowns.TryGetValue(Card.id, out ready)) { ready = new float[5]; cooldowns.Add(Card.id, ready); }
            if (oldAnimation != null) oldAnimation.enabled = false;
            animationDriver = Actor.VisualRoot != null ? Actor.VisualRoot.GetComponentInChildren<BradazaCharacterAnimationsR27>(true) : null;
            // AlwaysAnimate keeps the animator updating even when its renderers are off-screen.
            if (animationDriver != null && animationDriver.Animator != null) animationDriver.Animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // nextAura = 0 makes the next Update apply passives at once, and nextAttack =
            // Time.time allows an immediate attack.
            nextAura = 0; nextAttack = Time.time; sword = false;
            // Only K30 collects renderers whose names contain "ARROW"; every other card gets an
            // empty array.
            rangerArrows = Card.id == "K30" && Actor.VisualRoot != null ? Array.FindAll(Actor.VisualRoot.GetComponentsInChildren<Renderer>(true), r => r.name.IndexOf("ARROW", StringComparison.OrdinalIgnoreCase) >= 0) : Array.Empty<Renderer>();
            if (Card.id == "K15" || Card.id == "K16") if (Actor.VisualRoot != null) { var tint = Actor.VisualRoot.AddComponent<BradazaHeroTintR31>(); tint.tint = Card.id == "K15" ? new Color(1.00f, .72f, .50f) : new Color(.55f, .82f, 1.00f); }
             Transform aimPoint = Actor.VisualRoot != null ? Actor.VisualRoot.transform.Find("AimPoint") : null;
            // The AimPoint child is raised to the definition's aimHeight above the visual root.
            if (aimPoint != null && Card.definition != null) aimPoint.localPosition = Vector3.up * Card.definition.aimHeight;
            DragonBindR33();
            ShelobBindR76231();
            BradazaWizardHeroDataR3111.BindR76211(abilities, Card);
            // Passives are applied only after every hero-specific bind step, then the ability UI
            // is notified.
            ApplyPassives(); abilities?.NotifyR31();
        }
        public void BeforeSwitchR31()
        {
            bowPoseUntilR7615 = 0f; basicPoseUntilR7616 = 0f;
            DragonCleanupR33();
            WizardCleanupR76211();
            ShelobCleanupR76231();
            // StopAllCoroutines also stops any Cast still running, so the casting and busy flags
            // are reset beside it.
            StopAllCoroutines(); dots.Clear(); CancelTarget(); casting = false; busyUntil = channelUntil = 0;
            // effects maps a target to the effect ids this hero placed on it; each id is removed
            // from its target, and destroyed targets are skipped.
            foreach (var pair in effects) { if (pair.Key != null) foreach (string id in pair.Value) pair.Key.Remove(id); }
            effects.Clear();
            foreach (var summon in summons) if (summon != null) summon.Retire(); summons.Clear();
            foreach (GameObject fx in ownedFx) if (fx != null) Destroy(fx); ownedFx.Clear();
            if (trapFx != null) Destroy(trapFx); trapRoutine = null;
            // A dominated unit is handed back via SetTemporaryTeam(0, 0f) before the reference is
            // dropped.
            if (dominated != null) dominated.GetComponent<BradazaCharacterSkillsR29>()?.SetTemporaryTeam(0, 0f);
            dominated = null;
            marked = null; markUntil = burnUntil = heatUntil = solmirStealthUntilR77 = 0; heatStacks = 0; ambushArmed = false;
            if (oldAnimation != null) oldAnimation.enabled = oldAnimationEnabled;
            // The cooldown dictionary is left untouched, so the timers outlive the teardown.
            Card = null;
        }
        /// <summary>
        /// Death runs the full teardown but puts the same Card back, so the hero stays bound
        /// through death. The old animation driver is disabled again because the teardown had
        /// re-enabled it. Shelob and Dragon Lord state are then rebound before the death animation
        /// plays.
        /// </summary>
        void Died(Combatant actor, DamageInfo damage) { if (!ActiveR31) return; if (!ShelobR76231) BradazaAudioR76228.HeroDied(this); ShelobDeathAudioR76231(); var previousCard = Card; BeforeSwitchR31(); Card = previousCard; if (oldAnimation != null) oldAnimation.enabled = false; ShelobBindR76231(); if (IsDragonLordR33) { DragonBindR33(); DragonDeathR33(); } else animationDriver?.Death(); }
        void RespawnedR314(Combatant actor)
        {
            if (!ActiveR31) return;
            // The animation driver is looked up again on respawn rather than reused from before
            // death.
            animationDriver = Actor.VisualRoot != null ? Actor.VisualRoot.GetComponentInChildren<BradazaCharacterAnimationsR27>(true) : null;
            // Busy and channel times of zero lie in the past, so actions are free at once;
            // nextAttack = Time.time allows an attack this frame.
            casting = false; busyUntil = channelUntil = 0; nextAttack = Time.time; if (oldAnimation != null) oldAnimation.enabled = false; ShelobBindR76231();
            if (IsDragonLordR33) DragonRespawnR33(); else { animationDriver?.Pause(false); animationDriver?.Idle(); }
            ApplyPassives(); BradazaAudioR76228.HeroRespawned(this);
        }
        /// <summary>
        /// Only damage above zero plays hurt audio and breaks stealth, so zero-damage hits leave
        /// stealth intact.
        /// </summary>
        void Hurt(Combatant actor, DamageInfo damage) { if (ActiveR31 && damage.Amount > 0) { BradazaAudioR76228.HeroDamaged(this, damage.HitPoint); BreakStealth(); if (IsDragonLordR33) DragonHurtR33(); } }
        void Update()
        {
            if (!ActiveR31 || Paused || !Actor.IsAlive) return;
            ShelobTickTrampleR76231();
            // K10's stealth ends when its timer runs out or as soon as the hero moves.
            if (Card.id == "K10" && solmirStealthUntilR77 > 0) { if (Time.time >= solmirStealthUntilR77 || MovingR768) BreakStealth(); }
            // Passives are reapplied every 0.2 s: a tick at 10.05 sets the next one for 10.25.
            if (Time.time >= nextAura) { nextAura = Time.time + .2f; ApplyPassives(); }
            if (IsDragonLordR33) DragonTickR33();
            if (TargetingR31) UpdateTarget();
            // Keyboard stays null under external control or while match UI blocks gameplay, so the
            // digit keys are ignored then.
            Keyboard keyboard = ExternalControlR768 || Combat.BradazaMatchUiR7617.BlocksGameplay ? null : Keyboard.current;
            if (keyboard != null && !CastingR31)
            {
                // Keys 1 to 5 map to slots 0 to 4.
                if (keyboard.digit1Key.wasPressedThisFrame) TryCastR31(0);
                if (keyboard.digit2Key.wasPressedThisFrame) TryCastR31(1);
                if (keyboard.digit3Key.wasPressedThisFrame) TryCastR31(2);
                if (keyboard.digit4Key.wasPressedThisFrame) TryCastR31(3);
                if (keyboard.digit5Key.wasPressedThisFrame) TryCastR31(4);
            }
            if (animationDriver != null && !IsDragonLordR33)
            {
                // The animation freezes while the actor cannot act, unless an impact motion is
                // moving it.
                animationDriver.Pause(!Actor.CanAct && !BradazaImpactMotionR76210.IsActive(Actor));
                // && binds tighter than ||, so this reads (bow hero and bow pose still running) or
                // basic pose still running.
                bool posingRanged = MobaBowR7615 && Time.time < bowPoseUntilR7615 || Time.time < basicPoseUntilR7616;
                // Run and idle take over only when not casting and the actor can act, and either
                // the hero is moving or busy time has ended with no ranged pose holding.
                if (!CastingR31 && (MovingR768 || (Time.time >= busyUntil && !posingRanged)) && Actor.CanAct)
                {
                    // K30 picks its clip from two flags: running gives RUNB with the sword or RUNA
                    // with the bow, standing gives IDLE or IDLC.
                    if (Card.id == "K30") { var clip = RangerClip(MovingR768 ? (sword ? "RUNB" : "RUNA") : (sword ? "IDLE" : "IDLC")); if (clip != null) animationDriver.Play(clip.name, 0, false); }
                    else { if (MovingR768) animationDriver.Run(); else animationDriver.Idle(); }
                }
            }
        }
        /// <summary>
        /// Valid slots are 0 to 4; with no card every slot counts as active.
        /// </summary>
        public bool IsPassiveR31(int slot) => slot >= 0 && slot < 5 && Card != null && Card.skills[slot].passive;
        public string ReadyLabelR31(int slot) => !IsPassiveR31(slot) ? (Card != null && Card.id == "K30" && slot == 1 ? (sword ? "KILIÇ" : "YAY") : "HAZIR") : "PASİF";
        /// <summary>
        /// Passive and out-of-range slots report 0; a slot ready at 12.5 reports 2.5 at time 10.
        /// </summary>
        public float RemainingR31(int slot) => slot < 0 || slot >= 5 || IsPassiveR31(slot) ? 0 : Mathf.Max(0, ready[slot] - Time.time);
        /// <summary>
        /// Sets every slot ready now, passives included.
        /// </summary>
        public void RefreshR31() { for (int i = 0; i < 5; i++) ready[i] = Time.time; abilities?.NotifyR31(); }
        /// <summary>
        /// Delays only lengthen cooldowns: a slot ready at 15 stays at 15 after a 3 s delay at time
        /// 10.
        /// </summary>
        public void DelayR31(float seconds) { for (int i = 0; i < 5; i++) if (!IsPassiveR31(i)) ready[i] = Mathf.Max(ready[i], Time.time + seconds); abilities?.NotifyR31(); }
        /// <summary>
        /// Returns how many slots were restarted. Null, passive and still-locked skills are
        /// skipped, and a restart never shortens a longer remaining cooldown.
        /// </summary>
        public int RestartActiveCooldownsR76231()
        {
            if (!ActiveR31 || Card.skills == null) return 0;
            int restarted = 0;
            for (int i = 0; i < ready.Length && i < Card.skills.Length; i++)
            {
                var skill = Card.skills[i];
                if (skill == null || IsPassiveR31(i) || !SkillUnlockedR77(i)) continue;
                ready[i] = Mathf.Max(ready[i], Time.time + Mathf.Max(0f, skill.cooldown));
                restarted++;
            }
            abilities?.NotifyR31();
            return restarted;
        }

        public int RequiredSkillLevelR77(int slot)
        {
            AbilityDefinition[] abilities = Card != null && Card.hero != null ? Card.hero.Abilities : null;
            // A slot beyond the hero's ability list passes a null ability on to the progression
            // rule.
            AbilityDefinition ability = abilities != null && slot >= 0 && slot < abilities.Length ? abilities[slot] : null;
            return BradazaMatchAbilityProgressionR77.RequiredLevel(Actor, ability, slot);
        }

        public bool SkillUnlockedR77(int slot) => Actor != null && Actor.HeroLevel >= RequiredSkillLevelR77(slot);
        /// <summary>
        /// Each failing check returns false, most with a feedback message. true means a cast
        /// started or a targeting mode began.
        /// </summary>
        public bool TryCastR31(int slot)
        {
            if (slot < 0 || slot >= 5 || (!ExternalControlR768 && BradazaMatchUiR7617.BlocksGameplay)) return false;
            if (!SkillUnlockedR77(slot))
            {
                GetComponent<PlayerCombatController>()?.SetFeedbackR3115("Bu yetenek için maç seviyen yetersiz.", 2f); return false;
            }
            // Outside local practice, an equipped loot skill replaces slot 0 entirely and its own
            // TryCast result is returned.
            if (slot == 0 && !BradazaLocalPracticeR765.Contains(Actor) && GetComponent<Loot.R36.IBradazaLootSkillR39>() is { } equipmentSkill && equipmentSkill.IsEquipped) return equipmentSkill.TryCast();
            var nativeLootSkill = BradazaLocalPracticeR765.Contains(Actor) ? null : GetComponent<Loot.R36.IBradazaLootSkillR39>();
            // BeforeNativeCast runs before the remaining checks, so it is called even when this
            // cast then fails.
            nativeLootSkill?.BeforeNativeCast();
            if (!ActiveR31 || slot < 0 || slot >= 5 || Paused) return false;
            if (!IsPassiveR31(slot) && BradazaAbilitySealR76220.FeedbackIfBlocked(Actor)) return false;
            if (IsPassiveR31(slot) || CastingR31 || !Actor.CanUseAbilitiesR29 || RemainingR31(slot) > 0)
            { string message = IsPassiveR31(slot) ? "Bu pasif yetenek sürekli etkin." : CastingR31 ? "Önce kullanılan yetenek bitsin." : !Actor.CanUseAbilitiesR29 ? "Şu an yetenek kullanamıyorsun." : "Bekleme: " + RemainingR31(slot).ToString("0.0") + " sn"; GetComponent<PlayerCombatController>()?.SetFeedbackR3115(message, 3f); return false; }
            // Any earlier targeting is cancelled first. Area skills are handled by BeginAreaR40,
            // and self skills cast at once at the hero's position.
            var skill = Card.skills[slot]; CancelTarget(); if (BeginAreaR40(slot)) return true; if (skill.target == HeroTargetR31.Self) { StartCoroutine(Cast(slot, null, transform.position)); return true; }
            var selected = GetComponent<PlayerCombatController>()?.SelectedTarget?.Combatant;
            // An enemy skill with a valid selected target casts immediately. On failure,
            // blockedFrame stops the same click from being read as a confirm next frame.
            if (skill.target == HeroTargetR31.Enemy && selected != null) { string reason; if (!CanTargetSkillR3120(slot, selected, out reason)) { blockedFrame = Time.frameCount + 1; GetComponent<PlayerCombatController>()?.SetFeedbackR3115(skill.title + ": " + reason, 3f); return false; } StartCoroutine(Cast(slot, selected, selected.transform.position)); return true; }
            targetSlot = slot;
            // Enemy skills use a hidden ring indicator that UpdateTarget shows over the hovered
            // enemy. Other skills show a ground ring at least 0.65 in radius.
            if (skill.target == HeroTargetR31.Enemy) { targetRing = new GameObject("R3118 Yetenek Hedefi"); targetRing.AddComponent<BradazaTargetRingR3115>(); targetRing.SetActive(false); }
            else targetRing = BradazaHeroFxR31.Ring(transform.position, Mathf.Max(.65f, skill.radius), Card.accent);
            motor?.CancelDestination();
            GetComponent<PlayerCombatController>()?.CancelAttackOrderR3115();
            GetComponent<PlayerCombatController>()?.SetFeedbackR3115(skill.title + ": " + (skill.target == HeroTargetR31.Enemy ? "Düşmana sol tıkla" : "Yerde alan seç") + " · Sağ tık/Esc: iptal", 5f);
            // Blocking until the next frame keeps the press that opened targeting from also
            // confirming it.
            blockedFrame = Time.frameCount + 1; return true;
        }
        float SkillRange(int slot)
        {
            // Globally ground-targeted skills report 0 here; their reach is checked by
            // ValidMapPoint instead.
            if (GlobalGroundTargetR77(slot)) return 0;
            if (Card.id == "K30" && slot == 0 && sword) return Card.meleeRange;
            // A skill counts as ranged only for a ranged, non-dragon card in bow mode, and only
            // when it is active, not self, not teleport and not a self-centred area.
            bool rangedSkill = !IsDragonLordR33 && Card.ranged && !sword && !Card.skills[slot].passive && Card.skills[slot].target != HeroTargetR31.Self && Card.skills[slot].target != HeroTargetR31.Teleport && !AreaR40(slot).self;
            return BradazaHeroCombatTuningR7616.SkillRange(Actor, Card.skills[slot].range, rangedSkill, BradazaHeroCombatTuningR7616.IsBow(Card.id));
        }
        public float CastRangeR7616(int slot)
        {
            if (Card == null || slot < 0 || slot >= Card.skills.Length || Card.skills[slot] == null) return 0;
            if (GlobalGroundTargetR77(slot)) return 0;
            var skill = Card.skills[slot];
            // Zero means the skill has no cast range to show.
            return !skill.passive && skill.target != HeroTargetR31.Self && !AreaR40(slot).self ? SkillRange(slot) : 0;
        }
        bool GlobalGroundTargetR77(int slot) =>
            Card != null && Heroes.R77.BradazaValenorSkillsR77.IsGlobalGroundTarget(Card.id, slot);
        bool ValidEnemy(Combatant target, float range) { return BradazaTargetingR3115.CanHit(Actor, target, range, out _); }
        bool CanTargetSkillR3120(int slot, Combatant target, out string reason)
        {
            if (!BradazaTargetingR3115.CanHit(Actor, target, SkillRange(slot), out reason)) return false;
            // Shelob's slot 0 is further barred from targets that the air rules say it cannot
            // reach.
            if (Card != null && Card.id == "SHELOB" && slot == 0 && !BradazaAirRulesR37.CanHit(Actor, target, false))
            {
                reason = "Zehirli İğne havadaki hedefe erişemez.";
                return false;
            }
            return true;
        }
        void UpdateTarget()
        {
            // Right click, Escape, or losing the ability to cast cancels the mode. Clicks are then
            // suppressed so the cancelling press does nothing else.
            if (BradazaPointerUtility.SecondaryPressed || Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame || !Actor.CanUseAbilitiesR29) { CancelTarget(); blockedFrame = Time.frameCount + 1; BradazaPointerUtility.SuppressClicks(); return; }
            Vector2 screen = default; if (!BradazaPointerUtility.TryGetPointer(out screen) || Camera.main == null) return;
            var skill = Card.skills[targetSlot]; Combatant target = null; string reason = "Alan geçersiz veya menzil dışında.";
            hasSurface = BradazaHeroWorldR31.Ground(Camera.main.ScreenPointToRay(screen), transform, out RaycastHit hit); targetPoint = hit.point;
            // Global skills are validated against the map; every other skill must land within
            // SkillRange of the hero.
            if (GlobalGroundTargetR77(targetSlot)) targetValid = hasSurface && Heroes.R77.BradazaValenorSkillsR77.ValidMapPoint(transform, targetPoint, out reason);
            else targetValid = hasSurface && BradazaHeroWorldR31.Distance(transform.position, targetPoint) <= SkillRange(targetSlot);
            // Enemy skills replace the ground result: validity depends on the enemy under the
            // cursor, and the point snaps to that enemy.
            if (skill.target == HeroTargetR31.Enemy) { target = BradazaHeroWorldR31.Pick(screen, Actor); targetValid = target == null ? false : CanTargetSkillR3120(targetSlot, target, out reason); if (target != null) { targetPoint = target.transform.position; hasSurface = true; } }
            // A teleport must also find a safe landing spot within the skill's range.
            if (skill.target == HeroTargetR31.Teleport) targetValid &= BradazaHeroWorldR31.SafeTeleport(Actor, targetPoint, skill.range);
            if (NativeElementalR76206 && skill.target == HeroTargetR31.Ground) NativeAirTargetR76206(screen, targetSlot, ref target, ref reason);
            if (Card.id == "K10" && targetSlot == 4)
            {
                var iceTarget = BradazaHeroWorldR31.Pick(screen, Actor);
                // The point is moved onto the ground under the ice demon by casting a ray down
                // from 12 units above it.
                if (IsIceDemonR52(iceTarget)) { targetPoint = iceTarget.transform.position; if (BradazaHeroWorldR31.Ground(new Ray(targetPoint + Vector3.up * 12, Vector3.down), iceTarget.transform, out RaycastHit seat)) targetPoint = seat.point; hasSurface = true; targetValid = BradazaTargetingR3115.CanHit(Actor, iceTarget, SkillRange(targetSlot), out reason); }
            }
            // A pointer over UI always makes the target invalid.
            if (BradazaPointerUtility.IsOverUi(screen)) targetValid = false;
            UpdateAreaR40(screen, target);
            ShowCastRangeR61(targetSlot);
            if (Card.id == "K09" && (targetSlot == 0 || targetSlot == 4))
            {
                var marsTarget = GetComponent<PlayerCombatController>()?.SelectedTarget?.Combatant;
                if (BradazaHeroWorldR31.Enemy(Actor, marsTarget))
                {
                    float radius = Card.skills[targetSlot].radius;
                    // The selected enemy must lie within radius + 0.02: with radius 3, 3.01 passes
                    // and 3.05 fails.
                    if (BradazaHeroWorldR31.Distance(transform.position, marsTarget.transform.position) > radius + .02f)
                    {
                        targetValid = false;
                        reason = "Secili hedef " + radius.ToString("0.#") + " m etki alaninin disinda; yaklas.";
                    }
                    else if (targetSlot == 0) targetPoint = marsTarget.transform.position;
                    if (areaR40) areaR40.Show(transform.position, targetSlot == 0 ? (marsTarget.transform.position - transform.position) : transform.forward, targetValid, hasSurface);
                }
            }
            if (targetRing != null)
            {
                var indicator = targetRing.GetComponent<BradazaTargetRingR3115>();
                if (indicator != null)
                {
                    // The enemy indicator hides when nothing is hovered; otherwise it is tinted by
                    // validity and shows the name or the reason.
                    if (target == null || BradazaPointerUtility.IsOverUi(screen)) indicator.Hide();
                    else { indicator.Show(target, targetValid ? new Color(.25f, 1f, .85f) : new Color(1f, 0.3f, .08f)); string cursorMessage = targetValid ? (target.Stats != null ? target.Stats.DisplayName : "Hedef") + " · Sol tıkla" : reason; GetComponent<PlayerCombatController>()?.SetFeedbackR3115(cursorMessage, .4f); }
                }
                else
                {
                    // A ground ring is lifted 0.07 above the hit point and shown red when invalid.
                    targetRing.SetActive(hasSurface); targetRing.transform.position = targetPoint + Vector3.up*.07f; BradazaHeroFxR31.Colorize(targetRing, targetValid ? Card.accent : Color.red);
                }
            }
            // A confirm needs a left press after blockedFrame that is not over UI.
            if (BradazaPointerUtility.PrimaryPressed && Time.frameCount > blockedFrame && !BradazaPointerUtility.IsOverUi(screen))
            {
                // An invalid click explains why and leaves targeting open.
                if (!targetValid) { GetComponent<PlayerCombatController>()?.SetFeedbackR3115(reason, 3f); return; }
                // Slot and point are copied first because CancelTarget resets targetSlot to -1.
                int cast = targetSlot; Vector3 point = targetPoint; if (target != null) GetComponent<PlayerCombatController>()?.SelectTarget(BradazaTargetingR3115.Selectable(target)); CancelTarget(); blockedFrame = Time.frameCount + 1; GetComponent<PlayerCombatController>()?.SetFeedbackR3115("", 0);
                StartCoroutine(Cast(cast, target, point));
            }
        }
        void CancelTarget()
        {
            ClearAreaR40();
            // targetSlot of -1 marks that no targeting mode is active.
            targetSlot = -1; targetValid = hasSurface = false; if (targetRing != null) Destroy(targetRing);
        }
    }
}
