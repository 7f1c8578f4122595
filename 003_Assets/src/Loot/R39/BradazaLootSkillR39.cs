/*
 * Replaces the first ability slot of the current hero with a loot skill and runs that skill:
 * targeting, cooldown, effects and summon commands. Update tracks the loot runtime singleton and
 * subscribes Sync to its Changed event. Sync resolves the skill from the local player's "skill"
 * equipment slot and loads its AbilityDefinition. DisplayAbilities hands the ability bar a copy
 * with slot 0 swapped. TryCast either opens a ground-targeting preview or calls Execute directly,
 * and Confirm later executes at the chosen point. ClearActive tears down targeting, stealth,
 * effects and summon whenever the hero changes, the actor dies, or the component is disabled or
 * destroyed.
 */
using System.Reflection;
using System.Collections.Generic;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Bradaza.Heroes.R31;
using Bradaza.Loot.R36;
using UnityEngine.Rendering.Universal;

namespace Bradaza.Loot.R39
{
    /// <summary>
    /// The negative execution order makes this Update run before components at default order in
    /// each frame.
    /// </summary>
    [DefaultExecutionOrder(-120), DisallowMultipleComponent]
    public sealed class BradazaLootSkillR39 : MonoBehaviour, IBradazaLootSkillR39
    {
        /// <summary>
        /// Static, so every instance shares it; keys carry hero and skill id, so a cooldown
        /// outlives hero swaps and component re-creation.
        /// </summary>
        static readonly LootSkillClockR39 Clock = new LootSkillClockR39();

        /// <summary>
        /// Runs at SubsystemRegistration, before the first scene loads, so cooldowns from a
        /// previous play session are dropped even when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetClock() => Clock.Clear();

        /// <summary>
        /// Frame numbers, with -1 meaning none: primary attack is blocked through frame `blocked`,
        /// `lastAttempt` allows one cast attempt per frame, and confirm input is ignored on the
        /// frame in `targetOpened`.
        /// </summary>
        int blocked = -1, lastAttempt = -1, targetOpened = -1;
        BradazaLootRuntimeR36 runtime;
        Bradaza.Combat.Combatant actor;
        HeroRosterController roster;
        AbilityController abilities;
        AbilityTargetingPreview preview;
        PlayerCombatController combat;
        PlayerMotor motor;
        LootSkillSpecR39 spec;
        AbilityDefinition definition;
        /// <summary>
        /// display is a cached clone of originalArray with slot 0 replaced by definition.
        /// </summary>
        AbilityDefinition[] display, originalArray;
        string boundHero;

        string key;
        bool targeting;
        bool hooksReady;
        /// <summary>
        /// Remembers each renderer's previous forceRenderingOff, so ending stealth restores the
        /// exact prior state rather than forcing renderers on.
        /// </summary>
        readonly Dictionary<Renderer, bool> hiddenRenderers = new Dictionary<Renderer, bool>();
        float effectUntil;
        BradazaCharacterEffectsR29 effects;
        BradazaLootSummonR39 summon;
        GameObject effectRing;
        /// <summary>
        /// Scopes effects to this component, so Remove only takes off what this skill applied.
        /// </summary>
        string EffectKey => "R39:" + this.BradazaObjectKeyR3845();

        /// <summary>
        /// Gate for nearly every member. It turns false as soon as the current hero differs from
        /// the hero bound in Sync, even before Sync runs again.
        /// </summary>
        public bool IsEquipped =>
            enabled && hooksReady && spec != null && definition != null && runtime != null && runtime.IsLocalTest &&
            roster != null && roster.CurrentHero != null && roster.CurrentHero.HeroId == boundHero;
        public bool Targeting => targeting && IsEquipped;
        public bool ValidPoint => Targeting && preview != null && preview.PointerWithinRange;
        public bool HasSurface => Targeting && preview != null && preview.HasSurfacePoint;
        /// <summary>
        /// Stays true one frame past the end of targeting or a cast. Example: a confirm on frame
        /// 100 sets blocked to 101, so frames 100 and 101 both suppress the primary attack that the
        /// same click would start.
        /// </summary>
        public bool BlocksPrimary => Targeting || Time.frameCount <= blocked;
        public float Remaining => IsEquipped ? Clock.Remaining(key, Time.time) : 0f;

        void Awake()
        {
            actor = GetComponent<Bradaza.Combat.Combatant>();
            roster = GetComponent<HeroRosterController>();
            abilities = GetComponent<AbilityController>();
            // Checks only that the property exists on AbilityController; CanChange refuses every
            // slot change while this is false.
            hooksReady = typeof(Bradaza.Combat.AbilityController).GetProperty("LootHooksReadyR39") != null;
            combat = GetComponent<PlayerCombatController>();
            motor = GetComponent<PlayerMotor>();
            preview = GetComponent<AbilityTargetingPreview>();
            if (preview == null) preview = gameObject.AddComponent<AbilityTargetingPreview>();
            // Needs Combatant and HeroRosterController on the same object; these subscriptions are
            // undone in OnDestroy.
            actor.Died += Died;
            actor.Damaged += Damaged;
            actor.DamageDealtR29 += Dealt;
            roster.HeroChanged += HeroChanged;
        }

        void HeroChanged(HeroDefinition hero)
        {
            ClearActive();
            // Nulling spec means Sync's early return cannot match the old skill, so the new hero's
            // skill is always resolved.
            spec = null; definition = null; display = null;
            Sync();
        }

        void Died(Bradaza.Combat.Combatant a, Bradaza.Combat.DamageInfo d) => ClearActive();
        void Damaged(Bradaza.Combat.Combatant a, Bradaza.Combat.DamageInfo d) => BreakStealth();
        void Dealt(Bradaza.Combat.Combatant a, Bradaza.Combat.DamageInfo d) => BreakStealth();

        void Sync()
        {
            // Each step needs the previous one: the runtime's view, the self member whose heroId
            // matches the current hero, the "skill" equipment entry, the inventory instance with a
            // "skill" item, and then the catalog spec. Any miss gives a null spec and unequips.
            var view = runtime != null && runtime.IsLocalTest ? runtime.View : null;
            string hero = roster.CurrentHero != null ? roster.CurrentHero.HeroId : null;
            var me = view != null ? view.members.Find(m => m.playerId == view.selfId) : null;
            var eq = view != null && me != null && me.heroId == hero
                ? view.equipment.Find(e => e.slot == "skill") : null;
            var item = eq != null ? view.inventory.Find(i => i.instanceId == eq.instanceId && i.item != null && i.item.slot == "skill") : null;
            var next = item != null ? Bradaza.Loot.R36.LootSkillCatalogR39.Find(item.item.id) : null;
            // Changed fires for any runtime change; returning here keeps active effects and
            // targeting alive when the skill and hero are the same.
            if (next == spec && boundHero == hero) return;

            ClearActive();
            spec = next;
            boundHero = hero;
            key = next == null ? null : "editor_test:" + hero + ":" + next.id;
            // If the asset is missing, an error is reported but spec stays set; IsEquipped stays
            // false because definition is null.
            definition = next == null ? null : Resources.Load<AbilityDefinition>("BradazaLootR39/Abilities/" + next.id);
            if (next != null && definition == null)
                runtime.SetError("R39 yetenek tanımı bulunamadı: " + next.id);
            // Dropping the cache makes the next DisplayAbilities call clone afresh.
            display = null; originalArray = null;
            abilities?.NotifyR31();
        }

        /// <summary>
        /// Example: originals [A, B, C] become [definition, B, C]. The clone is rebuilt only when a
        /// different array reference arrives, and slots from 1 up are recopied on every call so
        /// edits to originals still show.
        /// </summary>
        public AbilityDefinition[] DisplayAbilities(AbilityDefinition[] originals)
        {
            if (!IsEquipped || definition == null || originals == null || originals.Length == 0)
                return originals;
            if (display == null || originalArray != originals)
            {
                originalArray = originals;
                display = (AbilityDefinition[])originals.Clone();
            }
            for (int i = 1; i < display.Length; i++) display[i] = originals[i];
            display[0] = definition;
            return display;
        }

        /// <summary>
        /// A slot change needs the hooks ready, a living actor and nothing in progress: no
        /// targeting, loot cooldown, effect time, summon, native cast, native targeting or slot-0
        /// cooldown.
        /// </summary>
        public bool CanChange(out string reason)
        {
            reason = null;
            if (!hooksReady)
            {
                reason = "R39 yetenek bağlantısı hazır değil. Unity derlemesini ve R39 bağlantı kontrolünü tamamla.";
                return false;
            }
            if (actor == null || !actor.IsAlive)
            {
                reason = "Hayattayken yetenek değiştirebilirsin.";
                return false;
            }
            if (Targeting || Remaining > 0f || Time.time < effectUntil || summon != null || (abilities != null && (abilities.IsCasting || abilities.IsTargeting || abilities.GetRemainingCooldown(0) > 0f)))
            {
                reason = "Yetenek, çağrı veya bekleme süresi bitmeden yuva değiştirilemez.";
                return false;
            }
            return true;
        }

        public void Delay(float seconds) { if (IsEquipped) Clock.Delay(key, Time.time, seconds); }

        public void BeforeNativeCast() { CancelTarget(); BreakStealth(); }

        /// <summary>
        /// Called for the skill's slot. A ranged skill opens a preview and returns true without
        /// casting; a second call while targeting confirms; a zero-range skill executes at the
        /// actor's position.
        /// </summary>
        public bool TryCast()
        {
            if (!IsEquipped || lastAttempt == Time.frameCount) return false;
            lastAttempt = Time.frameCount;

            if (!actor.CanUseAbilitiesR29 || Time.timeScale <= 0f || HeroSelectionScreen.ActiveScreen != null ||
                (abilities != null && abilities.IsCasting)) return false;

            // Example: 4.27 seconds left shows as "4.3".
            if (Remaining > 0f) { Message(spec.title + ": " + Remaining.ToString("0.0") + " sn"); return false; }
            if (Targeting) return Confirm();
            if (abilities != null && abilities.IsTargeting)
            { Message("Önce mevcut hedef seçimini iptal et."); return false; }

            if (spec.range > 0f)
            {
                if (actor.IsRooted) { Message("Hareketsiz bırakılmışken bu yeteneği kullanamazsın."); return false; }
                // blocked is one frame ahead so the opening press does not also start a primary
                // attack.
                targeting = true; targetOpened = Time.frameCount; blocked = Time.frameCount + 1;
                motor?.CancelDestination();
                combat?.CancelAttackOrderR3115();
                // Summon previews with a 1.1 radius and the other skills with 0.6.
                preview.Begin(spec.range, spec.id == "skill_summon" ? 1.1f : 0.6f, Accent(spec.icon), null, true, false);
                Message(spec.title + ": boş zemin seç. Sol tık / 1: kullan · Sağ tık / Esc: iptal");
                return true;
            }
            return Execute(transform.position);
        }

        bool Confirm()
        {
            // Refreshed here because Confirm can run from TryCast before the preview has updated
            // this frame.
            preview.RefreshPointer();
            if (!preview.PointerWithinRange) { Message("Menzil içinde, boş ve yürünebilir bir zemin seç."); return false; }
            var p = preview.CurrentPoint;
            // Checked before Execute so an unsafe blink point gets its own message; Execute checks
            // it again.
            if (spec.id == "skill_blink" && !BradazaHeroWorldR31.SafeTeleport(actor, p, spec.range)) { Message("Bu noktaya güvenli bir geçiş yok."); return false; }
            bool ok = Execute(p);
            // Suppressing clicks keeps the confirming click from reaching other pointer handlers.
            if (ok) { CancelTarget(); BradazaPointerUtility.SuppressClicks(); }
            return ok;
        }

        bool Execute(Vector3 point)
        {
            // Repeats the TryCast gates because Confirm can run frames after targeting began, when
            // state may have changed.
            if (!IsEquipped || !actor.CanUseAbilitiesR29 || Remaining > 0f || Time.timeScale <= 0f ||
                HeroSelectionScreen.ActiveScreen != null || (abilities != null && abilities.IsCasting)) return false;
            if (spec.range > 0f && actor.IsRooted) { CancelTarget(); Message("Hareketsiz bırakıldın; hedef seçimi iptal edildi."); return false; }
            // The 0.01 tolerance treats near-full health as full, so no cooldown is spent.
            if (spec.id == "skill_heal" && actor.CurrentHealth >= actor.MaxHealth - 0.01f) { Message("Canın zaten dolu; bekleme süresi başlamadı."); return false; }
            if (spec.id == "skill_blink" && !BradazaHeroWorldR31.SafeTeleport(actor, point, spec.range)) return false;

            BradazaLootSummonR39 createdSummon = null;
            if (spec.id == "skill_summon")
            {
                string reason;
                createdSummon = BradazaLootSummonR39.Create(actor, point, spec.duration, out reason);
                if (createdSummon == null) { Message(reason); return false; }
            }

            // The summon exists before the cooldown commits; if Commit fails it is retired, so no
            // summon is left without a spent cooldown.
            if (!Clock.Commit(key, Time.time, spec.cooldown))
            { if (createdSummon != null) createdSummon.Retire(); return false; }
            if (createdSummon != null) summon = createdSummon;
            effects = BradazaCharacterEffectsR29.Ensure(actor);
            // Skills with zero duration leave effectUntil at the current time, so they never hold
            // CanChange back.
            effectUntil = Time.time + spec.duration;

            if (spec.id == "skill_haste")
                effects.Apply(EffectKey, "r39_haste", new BradazaSkillModifiersR29 { speed = 1.20f }, spec.duration);
            else if (spec.id == "skill_guard")
                effects.Apply(EffectKey, "r39_guard", new BradazaSkillModifiersR29 { armor = 1.30f }, spec.duration);
            else if (spec.id == "skill_heal")
                actor.Heal(actor.MaxHealth * 0.25f, gameObject);
            else if (spec.id == "skill_stealth")
            {
                effects.Apply(EffectKey, "r39_stealth", new BradazaSkillModifiersR29 { hidden = true }, spec.duration);
                // Includes inactive children, so renderers enabled later during stealth stay
                // hidden too.
                if (actor.VisualRoot != null)
                    foreach (var r in actor.VisualRoot.GetComponentsInChildren<Renderer>(true))
                    { hiddenRenderers[r] = r.forceRenderingOff; r.forceRenderingOff = true; }
            }
            else if (spec.id == "skill_blink")
            {
                // The controller is disabled for the move so its own position does not override
                // the teleport; finally restores its prior enabled state even if the move throws.
                var controller = GetComponent<CharacterController>();
                bool wasEnabled = controller != null && controller.enabled;
                try
                {
                    if (controller != null) controller.enabled = false;
                    motor?.CancelDestination();
                    transform.position = point;
                }
                finally { if (controller != null) controller.enabled = wasEnabled; }
            }
            if (effectRing != null) Destroy(effectRing);
            // Instant skills get a 0.7 second ring. Timed skills other than summon parent the ring
            // to the player so it follows them; the summon ring stays at the summon point.
            effectRing = BradazaHeroFxR31.Ring(point, 1.1f, Accent(spec.icon), spec.duration > 0f ? spec.duration : 0.7f);
            if (spec.duration > 0f && spec.id != "skill_summon") effectRing.transform.SetParent(transform, true);
            blocked = Time.frameCount + 1;
            abilities?.NotifyR31();
            Message(spec.title);
            return true;
        }

        /// <summary>
        /// Unknown icons fall back to the last colour.
        /// </summary>
        public static Color Accent(string icon) => icon == "heal" ? new Color(.2f,1f,.45f)
            : icon == "stealth" ? new Color(.7f,.3f,1f)
            : icon == "summon" ? new Color(1f,.4f,.08f) : new Color(.2f,.8f,1f);

        void Update()
        {
            // Polled every frame so a replaced or late-created runtime is picked up. The Changed
            // subscription moves to the new instance and Sync runs at once.
            var r = BradazaLootRuntimeR36.Instance;
            if (r != runtime)
            {
                if (runtime != null) runtime.Changed -= Sync;
                runtime = r;
                if (r != null) { r.Changed += Sync; Sync(); }
            }
            if (!IsEquipped)
            {
                // Loss of equip can happen without an event, for example a hero swap, so leftover
                // state is torn down here.
                if (targeting || hiddenRenderers.Count > 0 || summon != null) ClearActive();
                return;
            }
            // Stealth expiry is handled here because the renderers hidden in Execute are restored
            // only by BreakStealth.
            if (Time.time >= effectUntil && hiddenRenderers.Count > 0) BreakStealth();

            if (!actor.CanUseAbilitiesR29 || HeroSelectionScreen.ActiveScreen != null || (Targeting && actor.IsRooted))
            { CancelTarget(); return; }
            if (Time.timeScale <= 0f || BradazaPointerUtility.InputSuppressed) return;
            var keyboard = Keyboard.current;
            Vector2 point = default, commandPoint = default;

            if (Targeting)
            {
                if (BradazaPointerUtility.SecondaryPressed || (keyboard != null && keyboard.escapeKey.wasPressedThisFrame))
                { CancelTarget(); BradazaPointerUtility.SuppressClicks(); return; }
                // Skips the frame targeting opened, so the key that opened it is not read as a
                // confirm.
                if (Time.frameCount <= targetOpened) return;
                if ((BradazaPointerUtility.PrimaryPressed && BradazaPointerUtility.TryGetPointer(out point) && !BradazaPointerUtility.IsOverUi(point))
                    || (keyboard != null && keyboard.digit1Key.wasPressedThisFrame))
                { lastAttempt = Time.frameCount; Confirm(); return; }
            }
            else if (summon != null && keyboard != null)
            {
                if (keyboard.hKey.wasPressedThisFrame) { summon.Follow(); Message("Muhafız seni takip ediyor."); }
                // G needs a main camera, a pointer off the UI, and a ground hit under the pointer;
                // GoTo refusing a point produces the range message.
                if (keyboard.gKey.wasPressedThisFrame && Camera.main != null &&
                    BradazaPointerUtility.TryGetPointer(out commandPoint) && !BradazaPointerUtility.IsOverUi(commandPoint)
                    && BradazaHeroWorldR31.Ground(Camera.main.ScreenPointToRay(commandPoint), transform, out var hit))
                {
                    if (summon.GoTo(hit.point)) Message("Muhafız konuma gidiyor.");
                    else Message("Muhafız komutu en fazla 20 m.");
                }
            }
        }

        /// <summary>
        /// Renderers are restored whatever the spec. Effect, ring and timer are cleared only for
        /// stealth, so damage does not end other skills early. Destroyed renderers are skipped.
        /// </summary>
        void BreakStealth()
        {
            if (spec != null && spec.id == "skill_stealth")
            {
                if (effects != null) effects.Remove(EffectKey);
                if (effectRing != null) Destroy(effectRing);
                effectRing = null;
                effectUntil = 0f;
            }
            foreach (var pair in hiddenRenderers) if (pair.Key != null) pair.Key.forceRenderingOff = pair.Value;
            hiddenRenderers.Clear();
        }
        /// <summary>
        /// blocked advances only when targeting was actually open.
        /// </summary>
        void CancelTarget() { if (targeting && preview != null) preview.End(); if (targeting) blocked = Time.frameCount + 1; targeting = false; }
        /// <summary>
        /// Full teardown shared by hero change, death, unequip, disable and destroy. It also
        /// removes non-stealth effects and retires the summon.
        /// </summary>
        void ClearActive()
        {
            CancelTarget(); BreakStealth();
            if (effects != null) effects.Remove(EffectKey);
            effectUntil = 0f;
            if (effectRing != null) Destroy(effectRing); effectRing = null;
            if (summon != null) summon.Retire();
            summon = null;
        }
        /// <summary>
        /// Shown for three seconds; dropped silently without a PlayerCombatController.
        /// </summary>
        void Message(string text) { combat?.SetFeedbackR3115(text, 3f); }
        void OnDisable() => ClearActive();
        /// <summary>
        /// Unsubscribing keeps the runtime, actor and roster from calling into a destroyed
        /// component.
        /// </summary>
        void OnDestroy()
        {
            ClearActive();
            if (runtime != null) runtime.Changed -= Sync;
            if (actor != null) { actor.Died -= Died; actor.Damaged -= Damaged; actor.DamageDealtR29 -= Dealt; }
            if (roster != null) roster.HeroChanged -= HeroChanged;
        }
    }
}
