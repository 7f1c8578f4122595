/*
 * Drives a hero that fights with either a bow or a sword. Configure activates the component only
 * for a five-skill set whose first entry has one expected name. While active, Update reapplies the
 * passive and rage multipliers to the Combatant every frame. TryCast and TryBasic validate input,
 * then start coroutines that mark the hero busy, optionally switch weapons, wait for animation
 * release points, and deal damage or fire a tracking arrow. Death, respawn, disabling, and losing
 * the ability to act all cancel these coroutines, and every path except the last also clears rage.
 */
using System;
using System.Collections;
using UnityEngine;
using Bradaza.Core;
using Bradaza.Player;
using Bradaza.Combat.R40;

namespace Bradaza.Combat
{
    [DisallowMultipleComponent]
    public sealed class BradazaCommanderR10 : MonoBehaviour
    {
        Combatant actor;
        HeroProgression progression;
        PlayerMotor motor;
        HumanoidAnimationDriver driver;
        BradazaCommanderAnimationsR10 visual;
        AbilityDefinition[] skills;
        public bool IsActive
        {
            get { return active; }
        }

        public bool IsBusy
        {
            get { return active && busy; }
        }

        public bool SwordEquipped
        {
            get { return active && sword; }
        }

        /// <summary>
        /// Sword stance uses the stat attack range, bow stance the fixed 19-unit BowRange; both
        /// pass through the shared tuning with a flag set for bow. Returns 0 without stats.
        /// </summary>
        public float BasicRangeR7616
        {
            get
            {
                return actor == null || actor.Stats == null
                    ? 0f
                    : BradazaHeroCombatTuningR7616.BasicRange(actor, sword ? actor.Stats.AttackRange : BradazaCommanderRulesR10.BowRange, !sword, true);
            }
        }

        float PinRangeR7616(AbilityDefinition ability)
        {
            return BradazaHeroCombatTuningR7616.SkillRange(actor, ability.CastRange, true, true);
        }

        /// <summary>
        /// Rage is a deadline and expires by itself; setting rageEndsAt to 0 ends it at once.
        /// </summary>
        public bool IsRaging
        {
            get { return active && actor != null && actor.IsAlive && Time.time < rageEndsAt; }
        }

        /// <summary>
        /// Requires at least three skills, with slot 2 unlocked through match progression.
        /// </summary>
        public bool PassiveActive
        {
            get { return active && actor != null && actor.IsAlive && skills != null && skills.Length > 2 && skills[2] != null && BradazaMatchAbilityProgressionR77.IsUnlocked(actor, skills[2], 2); }
        }

        /// <summary>
        /// busy allows only one action at a time. sword is the current stance. alternate flips on
        /// every basic attack and selects between the two sword swings.
        /// </summary>
        bool busy, sword, alternate, active;
        /// <summary>
        /// nextBasic is the absolute Time.time at which the next basic attack may start.
        /// </summary>
        float rageEndsAt, nextBasic;
        /// <summary>
        /// The arrow in flight, kept so CancelAction can destroy it.
        /// </summary>
        GameObject projectile;

        void Awake()
        {
            actor = GetComponent<Combatant>();
            progression = GetComponent<HeroProgression>();
            motor = GetComponent<PlayerMotor>();
            driver = GetComponent<HumanoidAnimationDriver>();
        }

        /// <summary>
        /// Handlers are added on every enable and removed in OnDisable, so they are never attached
        /// twice.
        /// </summary>
        void OnEnable()
        {
            if (actor == null) actor = GetComponent<Combatant>();
            actor.Died += OnDied;
            actor.Respawned += OnRespawned;
        }

        void OnDisable()
        {
            if (actor != null) { actor.Died -= OnDied; actor.Respawned -= OnRespawned; }
            Cancel();
            // After being disabled, the component stays inactive until Configure runs again.
            active = false;
        }

        public void Configure(AbilityDefinition[] definitions)
        {
            // Cancel runs while the previous active flag still holds, so modifiers from an old
            // active set are reset.
            Cancel();
            skills = definitions;
            active = definitions != null && definitions.Length == 5 &&
                     definitions[0] != null && definitions[0].name == "Gorvakh_Pin_R10";
            visual = driver != null && driver.Animator != null ? driver.Animator.GetComponent<BradazaCommanderAnimationsR10>() : null;
            // Without the animation component, TryCast and TryBasic refuse every request because
            // visual is null.
            if (active && visual == null) Debug.LogError("[BRADAZA R10] Gorvakh animasyon baglantisi eksik. Bradaza > Updates > 10 kurulumunu calistir.");
            // Every configuration starts in bow stance with no basic-attack cooldown.
            sword = false; nextBasic = 0; visual?.SetSword(false);
        }

        internal void RebindSourceCooldownsR76212(AbilityDefinition[] expected, AbilityDefinition[] replacement)
        {
            // Reference comparison: the array is swapped only if the caller still holds the one
            // currently in use.
            if (skills == expected) skills = replacement;
        }

        void Update()
        {
            if (!active || actor == null || !actor.IsAlive) return;
            // Losing the ability to act aborts the current action, but rage keeps running.
            if (busy && !actor.CanAct) CancelAction();
            // Example: passive plus rage give 1 + 0.25 + 0.5 = 1.75 for attack, and the same
            // factor is used for armor. Passive alone gives a speed factor of 1.25.
            float attack = BradazaCommanderRulesR10.AttackFactor(PassiveActive, IsRaging);
            actor.SetRuntimeModifiers(attack, BradazaCommanderRulesR10.SpeedFactor(PassiveActive));
            actor.SetRuntimeArmorMultiplier(attack);
            visual?.SetRage(IsRaging);
        }

        public bool TryCast(int slot, AbilityDefinition ability, Combatant target)
        {
            // Slots: 0 pin, 1 rage, 2 passive (refused with a message), 3 weapon toggle, 4 seal.
            // Returns true only when a coroutine was started.
            if (!active || !actor.CanAct || busy || ability == null || visual == null) return false;
            if (BradazaCommanderRulesR10.IsPassive(slot)) { GameSignals.RaiseMessage("Komutanin Gucu pasif: seviye acilinca otomatik uygulanir."); return false; }
            if (BradazaCommanderRulesR10.IsEmpty(slot)) return false;
            // The pin target is checked here, again after the weapon switch, and again at the
            // release point.
            if (slot == 0) { if (!ValidTarget(target, PinRangeR7616(ability))) { GameSignals.RaiseMessage("Kilitleyen Ok: menzilde canli hedef sec."); return false; } StartCoroutine(PinRoutine(target, ability)); return true; }
            if (slot == 1) { StartCoroutine(RageRoutine(ability)); return true; }
            if (slot == 3) { StartCoroutine(ToggleRoutine()); return true; }
            if (slot == 4)
            {
                string sealReason;
                // The seal check uses the ability's raw CastRange, not the tuned range.
                if (!BradazaAbilitySealR76220.CanApply(actor, target, ability.CastRange, out sealReason)) { GameSignals.RaiseMessage("Yetenek M\u00fchr\u00fc: " + sealReason); return false; }
                StartCoroutine(SealRoutine(target, ability));
                return true;
            }
            return false;
        }

        public bool TryBasic(Combatant target)
        {
            if (!active || visual == null || !actor.CanAct || actor.Stats == null || busy || Time.time < nextBasic) return false;
            float range = BasicRangeR7616;
            if (!ValidTarget(target, range)) { GameSignals.RaiseMessage("Hedef menzil disinda"); return false; }
            float interval;
            // When the tempo lookup fails, the stat interval is floored at 0.35 s before tuning.
            if (!BradazaHeroBasicTempoR76215.TryResolve(actor, "Gorvakh", !sword, out interval, out _))
                interval = BradazaHeroCombatTuningR7616.BasicInterval(actor, Mathf.Max(0.35f, actor.AttackInterval), !sword, true, false);
            // The cooldown is set before the routine runs, so a cancelled attack still waits the
            // full interval.
            nextBasic = Time.time + interval;
            StartCoroutine(BasicRoutine(target, sword, interval));
            return true;
        }

        bool ValidTarget(Combatant target, float range)
        {
            string reason;
            return BradazaTargetingR3115.CanHit(actor, target, range, out reason);
        }

        void Face(Combatant target)
        {
            if (target == null) return;
            Vector3 direction = target.transform.position - transform.position; direction.y = 0;
            // Very short directions are skipped so LookRotation never gets a zero vector.
            if (direction.sqrMagnitude > 0.001f) transform.rotation = Quaternion.LookRotation(direction);
        }

        /// <summary>
        /// Being busy also clears any movement destination.
        /// </summary>
        void BeginAction() { busy = true; motor?.CancelDestination(); }

        IEnumerator ChangeWeapon(bool useSword)
        {
            if (sword == useSword) yield break;
            // Switching to the bow ends rage immediately. The stance flag changes only after
            // SwitchTime, so a cancel mid-switch keeps the old stance.
            if (!useSword) { rageEndsAt = 0; visual.SetRage(false); }
            visual.PlayAction(useSword ? 5 : 6, BradazaCommanderRulesR10.SwitchTime);
            yield return new WaitForSeconds(BradazaCommanderRulesR10.SwitchTime);
            sword = useSword; visual.SetSword(sword);
        }

        IEnumerator ToggleRoutine()
        {
            BeginAction(); yield return ChangeWeapon(!sword); busy = false;
            GameSignals.RaiseMessage(sword ? "Kilic kusanildi. Sol tik: normal kilic saldirisi." : "Yay kusanildi. Sol tik: normal ok atisi.");
        }

        IEnumerator RageRoutine(AbilityDefinition ability)
        {
            BeginAction(); yield return ChangeWeapon(true);
            visual.PlayAction(4, 0.85f); yield return new WaitForSeconds(0.85f);
            // Rage duration counts from the end of the 0.85 s animation. Calling Update applies
            // the multipliers this frame instead of the next.
            rageEndsAt = Time.time + ability.Duration; busy = false; Update();
            GameSignals.RaiseMessage($"Savas Ofkesi: {ability.Duration:0} sn +%50 hasar ve zirh. Yay cekmek ofkeyi bitirir.");
        }

        IEnumerator PinRoutine(Combatant target, AbilityDefinition ability)
        {
            BradazaSourceAttackR76212 sourceAttack = new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.HeroRanged, "Bradaza:Gorvakh:Pin", actor);
            BeginAction();
            yield return ChangeWeapon(false);
            if (!ValidTarget(target, PinRangeR7616(ability))) { busy = false; yield break; }
            Face(target);
            visual.PlayAction(3, 0.85f);
            // The two waits add up to 0.85 s, the animation length, and the arrow is released at
            // the first one.
            yield return new WaitForSeconds(0.48208958f);
            // Damage is attack × multiplier, for example 40 × 1.5 = 60. Shoot is its own
            // coroutine, but StopAllCoroutines still stops it.
            if (ValidTarget(target, PinRangeR7616(ability))) StartCoroutine(Shoot(target, actor.AttackDamage * ability.DamageMultiplier, ability.Duration, true, sourceAttack));
            yield return new WaitForSeconds(0.36791044f);
            busy = false;
        }

        IEnumerator SealRoutine(Combatant target, AbilityDefinition ability)
        {
            BeginAction();
            yield return ChangeWeapon(false);
            string blockedReason;
            if (!BradazaAbilitySealR76220.CanApply(actor, target, ability.CastRange, out blockedReason)) { busy = false; yield break; }
            Face(target);
            visual.PlayAction(3, 0.9f);
            GameSignals.RaiseMessage("Yetenek M\u00fchr\u00fc haz\u0131rlan\u0131yor.");
            // 0.504 s plus 0.396 s matches the 0.9 s animation; the seal is applied at the first
            // mark.
            yield return new WaitForSeconds(0.504f);
            // Conditions are checked again at release, and the message appears only if Apply
            // succeeds.
            if (BradazaAbilitySealR76220.CanApply(actor, target, ability.CastRange, out blockedReason) &&
                BradazaAbilitySealR76220.Apply(actor, target, ability.Duration, ability.Icon))
                GameSignals.RaiseMessage("Yetenek M\u00fchr\u00fc: aktif yetenekler tam bekleme s\u00fcresinden yeniden ba\u015flad\u0131; " + ability.Duration.ToString("0.#") + " sn kilitli.");
            yield return new WaitForSeconds(0.396f);
            busy = false;
        }

        IEnumerator BasicRoutine(Combatant target, bool melee, float duration)
        {
            BradazaSourceAttackR76212 sourceAttack = new BradazaSourceAttackR76212(melee ? BradazaSourceDamageKindR76212.HeroMelee : BradazaSourceDamageKindR76212.HeroRanged, melee ? "Bradaza:Gorvakh:Sword" : "Bradaza:Gorvakh:Bow", actor);
            BeginAction(); Face(target);
            // Animation index: bow 0, sword swings alternate between 1 and 2, and rage uses 7.
            int action = melee ? (IsRaging ? 7 : (alternate ? 2 : 1)) : 0;
            alternate = !alternate;
            visual.PlayAction(action, duration);
            // The hit lands at 48% of the interval for the sword and about 72% for the bow.
            // Example: a 1.2 s sword interval hits at 0.576 s.
            float release = melee ? 0.48f : 0.71929824f;
            yield return new WaitForSeconds(duration * release);
            if (melee)
            {
                // A sword hit is applied instantly, after the range is checked again at release.
                if (ValidTarget(target, BasicRangeR7616)) target.ApplyDamage(new DamageInfo(gameObject, actor.AttackDamage, target.AimPoint, BradazaDamageKind.Hero, sourceAttack));
            }
            else if (ValidTarget(target, BasicRangeR7616)) StartCoroutine(Shoot(target, actor.AttackDamage, 0, false, sourceAttack));
            yield return new WaitForSeconds(duration * (1f - release));
            busy = false;
        }

        IEnumerator Shoot(Combatant target, float damage, float pinDuration, bool pin, BradazaSourceAttackR76212 sourceAttack)
        {
            GameObject prefab = Resources.Load<GameObject>("BradazaCommanderR10/Arrow");
            // Without the prefab, no arrow is fired and no damage is dealt.
            if (prefab == null) { Debug.LogError("[BRADAZA R10] Arrow prefab eksik; kurulum 10'u calistir."); yield break; }
            // A 3-second timed destroy removes the arrow if this coroutine never reaches its own
            // cleanup.
            GameObject arrow = UnityEngine.Object.Instantiate(prefab); UnityEngine.Object.Destroy(arrow, 3); projectile = arrow;
            Vector3 start = visual.ArrowPoint, end = target != null ? target.AimPoint : start + transform.forward * 10;
            // Flight time assumes 35 units/s, clamped to 0.08–0.55 s. Example: 19 units gives
            // about 0.54 s.
            float flight = Mathf.Clamp(Vector3.Distance(start,end)/35f,0.08f,0.55f);
            // The arrow homes in by re-reading the aim point every frame. If the target dies
            // mid-flight, the loop breaks and no damage is dealt.
            for (float t=0;t<flight;t+=Time.deltaTime) { if (target==null || !target.IsAlive) break; end=target.AimPoint; Vector3 p=Vector3.Lerp(start,end,t/flight); Vector3 d=end-p;arrow.transform.position=p; if(d.sqrMagnitude>0.0001f)arrow.transform.rotation=Quaternion.LookRotation(d); yield return null; }
            // The root is applied only if the hit actually lowered health and the target survived,
            // so a fully absorbed hit does not pin.
            if (target!=null && target.IsAlive) { float before=target.CurrentHealth; target.ApplyDamage(new DamageInfo(gameObject,damage,target.AimPoint,BradazaDamageKind.HeroRanged,sourceAttack)); if(pin && target.IsAlive && target.CurrentHealth<before){BradazaStatusSourceR40.Apply(gameObject,0,delegate{ target.ApplyRoot(pinDuration); }); BradazaCommanderPinFxR10.Show(target,pinDuration); GameSignals.RaiseMessage($"Kilitleyen Ok: {pinDuration:0} sn hareket kilidi.");}}
            if(arrow!=null)UnityEngine.Object.Destroy(arrow); if(projectile==arrow)projectile=null;
        }

        /// <summary>
        /// Stops every coroutine on this component, including any Shoot already in flight.
        /// </summary>
        void CancelAction()
        { StopAllCoroutines(); busy=false; if(projectile!=null)UnityEngine.Object.Destroy(projectile); projectile=null; visual?.CancelAction(); }

        void Cancel()
        {
            CancelAction(); rageEndsAt=0; visual?.SetRage(false);
            if(active && actor!=null)actor.ResetRuntimeModifiers();
        }

        void OnDied(Combatant source,DamageInfo info){ if(active) Cancel(); }
        /// <summary>
        /// Respawning also returns the hero to bow stance.
        /// </summary>
        void OnRespawned(Combatant source){ if(active){Cancel();sword=false; visual?.SetSword(false);} }
    }

    public static class BradazaCommanderRulesR10
    {
        public const float BaseArmor=20, BowRange=19, SwitchTime=0.65f;
        public static float AttackFactor(bool passive,bool rage){return 1+(passive?.25f:0)+(rage?.5f:0);} public static float SpeedFactor(bool passive){return passive?1.25f:1;}
        /// <summary>
        /// Damage factor is 100 / (100 + armor), with negative armor treated as 0. Example: armor
        /// 20 gives 0.833, and armor 100 gives 0.5.
        /// </summary>
        public static float ArmorDamageFactor(float armor){return 100/(100+Math.Max(0,armor));}
        public static bool IsPassive(int slot){return slot==2;}
        public static bool IsEmpty(int slot){return false;}
    }
}
