/*
 * Carries out a hero's skills and passives. Execute branches on the card id and the slot number to
 * deal damage, heal, buff, crowd-control, summon or start timed coroutines. Most area effects go
 * through Around, which picks combatants from the world actor list by side, distance, an optional
 * frontal cone and line of sight. Timed effects run as coroutines on this behaviour and keep
 * shared fields (dots, trapRoutine, trapFx, ownedFx, channelUntil) so that a recast can replace an
 * effect or a hero can clear it. ApplyPassives rebuilds one "passive" modifier set from the card
 * id and whether slot 3 is unlocked, and Execute calls it again when the K30 stance flips.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using Bradaza.Visual.R599;

namespace Bradaza.Heroes.R31
{
    public sealed partial class BradazaHeroPlayerR31 : MonoBehaviour, IBradazaHeroAbilitiesR31, IBradazaHeroPresentationR31, IBradazaAirAttackR37
    {
        /// <summary>
        /// Calls action for each world actor on the requested side whose distance from p is within
        /// radius. The cone check uses the hero's own position and forward, not p: the flattened
        /// direction must have a dot product of at least .5 with forward (about 60 degrees either
        /// side). Actors within 0.1 m horizontally (sqrMagnitude &lt;= .01) pass the cone. For
        /// example, an enemy 2 m straight ahead gives a dot of 1 and is kept, while one 2 m to the
        /// side gives 0 and is skipped. Line of sight is checked only when enemies are requested.
        /// </summary>
        void Around(Vector3 p, float radius, bool allies, System.Action<Combatant> action, bool cone = false)
        {
            foreach (Combatant c in BradazaHeroWorldR31.Actors)
            {
                if ((allies ? !BradazaHeroWorldR31.Ally(Actor, c) : !BradazaHeroWorldR31.Enemy(Actor, c)) ||
                    BradazaHeroWorldR31.Distance(p, c.transform.position) > radius) continue;
                Vector3 d = c.transform.position - transform.position; d.y = 0;
                if (cone && d.sqrMagnitude > .01f && Vector3.Dot(transform.forward, d.normalized) < .5f) continue;
                if (!allies && !BradazaHeroWorldR31.LineOfSight(Actor, c)) continue;
                action(c);
            }
        }
        /// <summary>
        /// Heals by a fraction of the target's maximum health, and card K11 heals 10% more. With
        /// max health 1000 and fraction .04 this is 40, or 44 for K11. The heal source is this
        /// gameObject only when Actor is in the local practice set, and null otherwise.
        /// </summary>
        void Heal(Combatant target, float fraction)
        {
            target.Heal(target.MaxHealth*fraction*(Card.id == "K11" ? 1.1f : 1), Bradaza.Combat.BradazaLocalPracticeR765.Contains(Actor) ? gameObject : null);
        }
        /// <summary>
        /// Never moves bosses. With source presentation on, the shove is handed to the knockback
        /// kick. Otherwise the target moves horizontally away from the hero by metres, but only if
        /// it has an enabled CharacterController. A ray is also cast down from 1.2 m above the
        /// landing point, and it must hit ground within 1.2 m of the target's current height. A
        /// target standing exactly on the hero gets a zero direction and does not move.
        /// </summary>
        void Push(Combatant target, float metres)
        {
            if (BradazaHeroWorldR31.Boss(target)) return;
            if (sourcePresentationR316)
            {
                BradazaSourceKnockbackR316.Kick(target, transform.position, metres); return;
            }
            CharacterController controller = target.GetComponent<CharacterController>();
            if (controller == null || !controller.enabled) return;
            Vector3 delta = target.transform.position - transform.position; delta.y = 0;
            RaycastHit h;
            if (BradazaHeroWorldR31.Ground(new Ray(target.transform.position + delta.normalized*metres + Vector3.up*1.2f, Vector3.down), target.transform, out h) &&
                Mathf.Abs(h.point.y - target.transform.position.y) < 1.2f) controller.Move(delta.normalized*metres);
        }
        /// <summary>
        /// Casts one skill slot for this hero's card. The targeted branches use t without a null
        /// check, so the caller must pass a target for those slots. p is the aimed ground point for
        /// area skills, and sourceAttack is passed on so damage can be attributed. Card ids or
        /// slots with no branch get only the generic rings and the notification.
        /// </summary>
        void Execute(int slot, Combatant t, Vector3 p, BradazaSourceAttackR76212 sourceAttack)
        {
            // Every status created inside this scope, including ones from coroutines started here,
            // is attributed to this skill's icon and title.
            using (Bradaza.Combat.R40.BradazaStatusSourceR40.Use(Card.skills[slot].icon, Card.skills[slot].title))
            {
            HeroSkillR31 s = Card.skills[slot];
            Vector3 here = transform.position;
            // The storm visual runs before the switch. The K10 slot 4 damage itself comes from the
            // DragonAreaOverTime coroutine further down.
            if (Card.id == "K10" && slot == 4) BradazaWizardStormR405.Play(Actor, p);
            // Self-centred skills with a radius get a ring of that radius; K09 slot 4 is left out.
            if (s.target == HeroTargetR31.Self && s.radius > 0 && !(Card.id == "K09" && slot == 4)) FxRing(here, s.radius, .6f);
            switch (Card.id)
            {
                case "K09":
                    if (slot == 0)
                    {
                        BradazaCriticalSpellPresentationR599.WizardCone(Actor, t);
                        // The cone uses the skill data's own radius and factor, centred on the
                        // hero.
                        Around(here, s.radius, false, a => DealImpactR76210(a, s.factor, here, 2f, .7f, .6f, transform.forward,
                            BradazaDamageKind.Magic, -1, sourceAttack: sourceAttack), true);
                    }
                    break;
                case "K37":
                    if (slot == 0)
                        Around(here, 3, false, a => Deal(a, 1.5f, BradazaDamageKind.Physical, sourceAttack: sourceAttack), true);
                    if (slot == 1)
                        Buff(Actor, "power", "power", new BradazaSkillModifiersR29{ damage = 1.25f, armor = 1.2f }, 6);
                    if (slot == 2)
                        Around(here, 4, false, a => {
                            Deal(a, 1.1f, BradazaDamageKind.Magic, sourceAttack: sourceAttack); BradazaHeroWorldR31.Slow(a, .25f, 3);
                        }, false);
                    if (slot == 4) Summon(4, 12, 0.2f, 0.15f, 1f);
                    break;
                case "K10":
                {
                    if (slot == 0)
                    {
                        // Hits the chosen target, with the direction running from the hero to it.
                        // It then weakens the target and sets environmental fire at the target's
                        // position.
                        DealImpactR76210(t, 1.2f, t.transform.position, WizardLightningPreparationR76211, 0.85f, 0.65f,
                            t.transform.position-here, BradazaDamageKind.Fire, -1, sourceAttack: sourceAttack);
                        t.ApplyWeakness(0.1f, 3f);
                        IgniteEnvironmentalFireR77(t.transform.position, WizardLightningPreparationR76211, 6f, "Solmir:K10_1");
                    }
                    if (slot == 1)
                        Around(here, 5, false, a => DealImpactR76210(a, 1.1f, here, 2f, .7f, .6f, transform.forward,
                            BradazaDamageKind.Magic, -1, sourceAttack: sourceAttack), true);
                    if (slot == 2)
                    {
                        BradazaWizardStormR405.PlayIstari(Actor, t, s.duration);
                        Around(t.transform.position, s.radius, false, a => DealImpactR76210(a, s.factor, t.transform.position,
                            1f, .4f, .5f, Vector3.zero, BradazaDamageKind.Magic, -1, false, sourceAttack: sourceAttack), false);
                    }
                    if (slot == 3)
                    {
                        // The stealth end time lies at least .1 s ahead even when duration is zero
                        // or negative, but the buff itself is given the raw duration.
                        solmirStealthUntilR77 = Time.time + Mathf.Max(.1f, s.duration);
                        Buff(Actor, "stealth", "stealth", new BradazaSkillModifiersR29 { hidden = true }, s.duration);
                        FxRing(here, 1.15f, .55f);
                    }
                    if (slot == 4) StartCoroutine(DragonAreaOverTime(BradazaDamageKind.Magic, 3, 3f, p, 4f, sourceAttack, .4f, .25f, 0));
                    break;
                }
                case "K22":
                    if (slot == 0) Deal(t, 1.2f, BradazaDamageKind.Bow, sourceAttack: sourceAttack);
                    if (slot == 1) Buff(Actor, "step", "speed", new BradazaSkillModifiersR29 { speed = 1.25f }, 3);
                    if (slot == 2) Buff(Actor, "rapid", "rapid", new BradazaSkillModifiersR29 { attackRate = 1.3f }, 5);
                    if (slot == 4) StartCoroutine(DragonAreaOverTime(BradazaDamageKind.Bow, 5, 4f, p, 4f, sourceAttack, .25f, 0, 0));
                    break;
                case "K28":
                    if (slot == 0) Around(here, 3, false, a => Deal(a, 1.6f, BradazaDamageKind.Physical, sourceAttack: sourceAttack), true);
                    // The caster is healed 15% of max health and every other ally in range 8%.
                    if (slot == 1) Around(here, 5, true, a => Heal(a, a == Actor ? .15f : .08f), false);
                    if (slot == 2)
                    {
                        // Enemies within 4 are feared away from the hero first, then allies within
                        // 5 get a damage buff.
                        Around(here, 4, false, a => BradazaHeroWorldR31.Fear(a, here, 1), false);
                        Around(here, 5, true, a => Buff(a, "rally", "rally", new BradazaSkillModifiersR29 { damage = 1.1f }, 5), false);
                    }
                    if (slot == 4) Buff(Actor, "mastery", "power", new BradazaSkillModifiersR29 { damage = 1.2f, armor = 1.2f }, 8);
                    break;
                case "K11":
                {
                    if (slot == 0)
                    {
                        // The radius is clamped to at least .1 so the whirlwind visual and the
                        // pull maths never get zero. The returned effect object is kept in ownedFx
                        // with the hero's other effects.
                        float whirlwindRadius = Mathf.Max(.1f, s.radius);
                        GameObject whirlwind = Bradaza.Heroes.R77.BradazaValenorSkillsR77.PlayWhirlwind(Actor, p, s.duration, whirlwindRadius, "Eldoran");
                        if (whirlwind != null) ownedFx.Add(whirlwind);
                        StartCoroutine(WhirlwindR77(p, whirlwindRadius, sourceAttack));
                    }
                    // Four pulses over radius 6, each healing 4% of max health.
                    if (slot == 1) StartCoroutine(HealPulses(here, 6, 4, .04f));
                    if (slot == 2)
                    {
                        BradazaForestVinesR59.Area(p, 3, 2.3f);
                        Around(p, 3, false, a => {
                            Deal(a, .5f, BradazaDamageKind.Magic, -1, false, sourceAttack);
                            bool boss = BradazaHeroWorldR31.Boss(a);
                            // Bosses are slowed instead of rooted. The vine height is the aim
                            // point's height above the feet, clamped to .8–3.5, so an aim point 5
                            // m up gives 3.5. Bosses pass 3 instead of 2 as the last argument.
                            if (boss) BradazaHeroWorldR31.Slow(a, .25f, 3); else BradazaHeroWorldR31.Root(a, 2);
                            BradazaForestVinesR59.Target(a.transform,
                                Mathf.Clamp(a.AimPoint.y - a.transform.position.y, .8f, 3.5f),
                                boss ? 3 : 2);
                        }, false);
                    }
                    if (slot == 4) Summon(5, 15, .6f, .35f, 2f);
                    break;
                }
                case "K12":
                    // Lifesteal: the caster heals 15% of the value Deal returns, so 200 damage
                    // heals 30.
                    if (slot == 0) Actor.Heal(Deal(t, 1.2f, BradazaDamageKind.Magic, sourceAttack: sourceAttack) * .15f);
                    if (slot == 1) Buff(Actor, "stealth", "stealth", new BradazaSkillModifiersR29 { hidden = true, speed = 1.15f }, 6);
                    if (slot == 2) { t.ApplyWeakness(.1f, 4); Dot(t, "pain", .2f, 4, BradazaDamageKind.Magic, sourceAttack); }
                    if (slot == 4) StartCoroutine(DragonAreaOverTime(BradazaDamageKind.Magic, 4, 4, p, 4, sourceAttack, IceDragonSlowR754, 0, .1f));
                    break;
                case "K30":
                    // The sword flag picks physical or bow damage. Slot 1 flips it and rebuilds
                    // the passive at once, because the K30 sword stance changes the incoming
                    // modifier to .92.
                    if (slot == 0) { Deal(t, 1.2f, sword ? BradazaDamageKind.Physical : BradazaDamageKind.Bow, sourceAttack: sourceAttack); BradazaHeroWorldR31.Slow(t, .25f, 3); }
                    if (slot == 1) { sword = !sword; ApplyPassives(); }
                    if (slot == 2)
                    {
                        // Only one trap exists at a time: a recast stops the running trap routine
                        // and destroys its effect object before starting a new one.
                        if (trapRoutine != null) StopCoroutine(trapRoutine);
                        if (trapFx != null) Destroy(trapFx);
                        trapRoutine = StartCoroutine(Trap(p, sourceAttack));
                    }
                    // Remembers the marked target for 8 s, reveals it for 8 s and speeds the
                    // hunter up for the same time.
                    if (slot == 4) { marked = t; markUntil = Time.time+8; Buff(t, "mark", "reveal", new BradazaSkillModifiersR29 { revealed = true }, 8); Buff(Actor, "hunt", "speed", new BradazaSkillModifiersR29 { speed = 1.15f }, 8); FxRing(t.transform.position, 1, 8); }
                    break;
                case "K18":
                    if (slot == 0)
                    {
                        float whirlwindRadius = Mathf.Max(.1f, s.radius);
                        GameObject whirlwind = Bradaza.Heroes.R77.BradazaValenorSkillsR77.PlayWhirlwind(Actor, p, 4f, whirlwindRadius, "Valenor");
                        if (whirlwind != null) ownedFx.Add(whirlwind);
                        // Unlike K11, this whirlwind builds its own physical source attack keyed
                        // by the skill id, and its visual lasts a fixed 4 s.
                        BradazaSourceAttackR76212 skillAttack = SourceAttackR76212(
                            BradazaSourceDamageKindR76212.PhysicalHit, s.id, BradazaSourceDamageKindR76212.None, 0f);
                        StartCoroutine(WhirlwindR77(p, whirlwindRadius, skillAttack));
                    }
                    if (slot == 1) Around(here, 5, true, a => Heal(a, .12f), false);
                    if (slot == 2)
                    {
                        StartCoroutine(Reveal(p, s.radius, s.duration));
                        GameObject farsight = Bradaza.Heroes.R77.BradazaValenorSkillsR77.CreateFarsight(Actor, p, s.radius, s.duration);
                        if (farsight != null) ownedFx.Add(farsight);
                    }
                    if (slot == 4) StartCoroutine(Sanctuary(here));
                    break;
                case "K51":
                    if (slot == 0) { BradazaCriticalSpellPresentationR599.KingBolt(Actor, t); Deal(t, 1.2f, BradazaDamageKind.Magic, sourceAttack: sourceAttack); BradazaHeroWorldR31.Slow(t, .25f, 3); }
                    if (slot == 1) { BradazaCriticalSpellPresentationR599.KingFear(Actor); Around(here, 4, false, a => BradazaHeroWorldR31.Fear(a, here, 1.5f), false); }
                    // On a boss the seal branch does nothing at all, visual included.
                    if (slot == 2 && !BradazaHeroWorldR31.Boss(t))
                    {
                        BradazaCriticalSpellPresentationR599.KingSeal(Actor, t);
                        Buff(t, "seal", "silence", new BradazaSkillModifiersR29 { silence = true }, 2);
                    }
                    if (slot == 4) { BradazaCriticalSpellPresentationR599.KingBlade(Actor); burnUntil = Time.time+8; Buff(Actor, "cursedblade", "power", new BradazaSkillModifiersR29 { damage = 1.2f }, 8); }
                    break;
                case "K23":
                    if (slot == 0) { Deal(t, 1.3f, BradazaDamageKind.Bow, sourceAttack: sourceAttack); BradazaHeroWorldR31.Slow(t, .2f, 2); }
                    if (slot == 1) { Buff(Actor, "stealth", "stealth", new BradazaSkillModifiersR29 { hidden = true }, 8); ambushArmed = true; }
                    if (slot == 2) Buff(Actor, "aim", "power", new BradazaSkillModifiersR29 { damage = 1.2f }, 6);
                    if (slot == 4) Deal(t, 1.6f, BradazaDamageKind.Bow, sourceAttack: sourceAttack);
                    break;
                case "K15":
                    if (slot == 0) Around(here, 3, false, a => Deal(a, 1.6f, BradazaDamageKind.Physical, sourceAttack: sourceAttack), true);
                    if (slot == 1) burnUntil = Time.time+8;
                    if (slot == 2)
                    {
                        Around(here, 4, false, a => Deal(a, 1.2f, BradazaDamageKind.Fire, sourceAttack: sourceAttack), false);
                        IgniteEnvironmentalFireR77(here, 4, 6, "Korlan:K15_3");
                    }
                    if (slot == 4) Buff(Actor, "fireSoul", "power", new BradazaSkillModifiersR29 { damage = 1.2f, attackRate = 1.2f }, 8);
                    break;
                case "K16":
                    if (slot == 0) Deal(t, 1.2f, BradazaDamageKind.Physical, sourceAttack: sourceAttack);
                    if (slot == 1)
                    {
                        CharacterController cc = GetComponent<CharacterController>(); FxRing(here, .8f, .4f);
                        // The CharacterController is disabled while the position is written
                        // directly so the controller does not override the jump. It is then
                        // restored to its previous enabled state. The hero lands 4 cm above p, and
                        // any pending move order is cancelled so the motor does not walk back.
                        bool enabled = cc.enabled; cc.enabled = false; transform.position = p + Vector3.up * 0.04f; cc.enabled = enabled;
                        motor?.CancelDestination(); FxRing(p, .8f, .4f);
                    }
                    if (slot == 2) StartCoroutine(Dance(t, sourceAttack));
                    if (slot == 4) Buff(Actor, "duel", "power", new BradazaSkillModifiersR29 { attackRate = 1.2f, incoming = .8f }, 8);
                    break;
            }
            // Self skills with no radius get a small ring whose life is the duration clamped to
            // .5–2 s: duration 8 gives 2, duration 0 gives .5. Slot 3 is skipped.
            if (s.target == HeroTargetR31.Self && s.radius <= 0 && slot != 3) FxRing(here, 1.15f, Mathf.Max(.5f, Mathf.Min(2, s.duration)));
            // Listeners are notified after every cast, including card ids with no branch above.
            abilities?.NotifyR31();
            }
        }
        /// <summary>
        /// Returns at once when the hero is inactive or dead. Otherwise it builds one modifier set
        /// and applies it under the same "passive" key each time, so a new call replaces the
        /// earlier values. Most bonuses need slot 3 unlocked, but the K30 sword-stance reduction
        /// does not.
        /// </summary>
        void ApplyPassives()
        {
            if (!ActiveR31 || !Actor.IsAlive) return;
            bool unlocked = SkillUnlockedR77(3);
            BradazaSkillModifiersR29 passive = new BradazaSkillModifiersR29();
            // The dragon branches form an else-if chain, so only the first match applies; the
            // venom dragon is checked first. The per-card bonuses below are added on top.
            if (unlocked && VenomDragonR7620) passive.incoming = .9f;
            else if (unlocked && Card.id == "NATIVE_FIRE_DRAGON") { passive.damage = 1.15f; passive.attackRate = 1.1f; }
            else if (unlocked && Card.id == "NATIVE_ICE_DRAGON") passive.armor = 1.25f;
            else if (unlocked && IsDragonLordR33) { passive.damage = 1.2f; passive.speed = 1.2f; passive.armor = 1.2f; }
            if (unlocked && Card.id == "K09") passive.rangedIncoming = .9f;
            if (unlocked && Card.id == "K12") passive.magicIncoming = .9f;
            if (unlocked && Card.id == "K16") passive.attackRate = 1.1f;
            if (Card.id == "K30" && sword) passive.incoming = .92f;
            // The dragon lord's passive is given duration -1, and every other card .5.
            Buff(Actor, "passive", "heroPassive", passive, IsDragonLordR33 ? -1 : .5f);
            // Leadership aura: allies within 5 m for K28 or 4 m for K18 get armour 1.1 for .35 s.
            if (unlocked && (Card.id == "K28" || Card.id == "K18"))
                Around(transform.position, Card.id == "K28" ? 5f : 4f, true,
                    a => Buff(a, "leadership", "armorLeadership", new BradazaSkillModifiersR29 { armor = 1.1f }, .35f), false);
            // Enemies near K51 have their damage scaled to .92 for .35 s.
            if (unlocked && Card.id == "K51")
                Around(transform.position, 4, false, a => Buff(a, "dread", "dread",
                    new BradazaSkillModifiersR29 { damage = .92f }, .35f), false);
        }
        /// <summary>
        /// If the caller gives no primary damage source, one is built from damageKind with the key
        /// "card id:dot:kind". Entries are keyed by target and kind, so recasting the same kind on
        /// the same target stops the old ticks and starts a full new run instead of stacking.
        /// Damage uses the caster's AttackDamage taken at cast time.
        /// </summary>
        void Dot(Combatant target, string kind, float factor, int ticks, BradazaDamageKind damageKind, BradazaSourceAttackR76212 sourceAttack = default)
        {
            if (sourceAttack.Primary == BradazaSourceDamageKindR76212.None)
                sourceAttack = SourceAttackR76212(
                    BradazaSourceCombatR76212.PrimaryKind(default(BradazaSourceAttackR76212), damageKind),
                    Card.id + ":dot:" + kind);
            string k = target.BradazaObjectKeyR3845() + ":" + kind;
            Coroutine old; if (dots.TryGetValue(k, out old) && old != null) StopCoroutine(old);
            dots[k] = StartCoroutine(DotTicks(target, k, factor, ticks, damageKind, Actor.AttackDamage, sourceAttack));
        }
        IEnumerator DotTicks(Combatant target, string key, float factor, int ticks, BradazaDamageKind kind, float snapshot,
            BradazaSourceAttackR76212 sourceAttack)
        {
            // Including this instance's runtime hash keeps two heroes' dots of the same kind on
            // one target as separate status entries. The status shows until Time.time+ticks and
            // only while dots still holds this key.
            string statusKeyR40 = "dot:" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this) + ":" + key;
            Bradaza.Combat.R40.BradazaStatusListR40.Ensure(target).Put(statusKeyR40,
                kind == BradazaDamageKind.Fire ? "burn" : "dot", kind == BradazaDamageKind.Fire ? "Yanıyorsun" : "Sürekli hasar",
                null, Time.time+ticks, () => ActiveR31 && Actor.IsAlive && dots.ContainsKey(key),
                Bradaza.Combat.R40.BradazaStatusSourceR40.Current);
            // Each tick waits first, so with ticks 4 the hits land at 1, 2, 3 and 4 s.
            for (int index = 0; index < ticks; index++)
            {
                yield return new WaitForSeconds(1);
                // Ends early when the hero is inactive or dead, or when the target no longer
                // counts as an enemy.
                if (!ActiveR31 || !Actor.IsAlive || !BradazaHeroWorldR31.Enemy(Actor, target)) break;
                Deal(target, factor, kind, snapshot, drawBeam: !NativeDragonR7620, sourceAttack: sourceAttack);
            }
            // A routine stopped by a recast never reaches this cleanup; the replacement uses the
            // same key and status key, so its own cleanup removes them.
            dots.Remove(key);
            Bradaza.Combat.R40.BradazaStatusListR40.Remove(target, statusKeyR40);
        }
        /// <summary>
        /// Shows a ring at p for count seconds, then heals once a second. The caster is healed
        /// wherever it stands, and allies around p are healed with the caster excluded so it is not
        /// healed twice. Destroyed effect entries are pruned before each add, and the pulses stop
        /// if the caster dies.
        /// </summary>
        IEnumerator HealPulses(Vector3 p, float radius, int count, float fraction)
        {
            ownedFx.RemoveAll(x => x == null);
            ownedFx.Add(BradazaHeroFxR31.Ring(p, radius, new Color(.18f,1f,.42f,.9f), count));
            for (int i = 0; i < count; i++)
            {
                yield return new WaitForSeconds(1);
                if (!Actor.IsAlive) break;
                ownedFx.RemoveAll(x => x == null);
                ownedFx.Add(BradazaHeroFxR31.Ring(Actor.transform.position, 1.35f,
                    new Color(.45f,1f,.62f,1f), .55f));
                Heal(Actor, fraction);
                Around(p, radius, true, a => { if (a != Actor) Heal(a, fraction); }, false);
            }
        }
        /// <summary>
        /// Four pulses with the first immediate and the rest 1 s apart, so the whirlwind spans 3 s.
        /// Damage uses the attack value taken at the start.
        /// </summary>
        IEnumerator WhirlwindR77(Vector3 point, float radius, BradazaSourceAttackR76212 sourceAttack)
        {
            var pulled = new HashSet<int>();
            float snapshot = Actor.AttackDamage;
            for (int pulse = 0; pulse < 4; pulse++)
            {
                if (pulse > 0) yield return new WaitForSeconds(1f);
                if (!ActiveR31 || !Actor.IsAlive) yield break;
                Around(point, radius, false, target => {
                    Deal(target, .35f, BradazaDamageKind.Magic, snapshot, false, sourceAttack);
                    int key = target.BradazaObjectKeyR3845();
                    // The set lets each target be pulled only once, and never a boss. The pull
                    // distance is min(2, radius/2): radius 3 gives 1.5 and radius 6 gives 2.
                    if (pulled.Add(key) && !BradazaHeroWorldR31.Boss(target))
                        Bradaza.Heroes.R77.BradazaValenorSkillsR77.Pull(target, point,
                            Mathf.Min(2f, radius*.5f));
                }, false);
            }
        }
        /// <summary>
        /// Every .2 s, enemies within radius get a .3 s reveal. The overlap keeps them revealed
        /// without a gap until the end, and unlike Around there is no line-of-sight check.
        /// </summary>
        IEnumerator Reveal(Vector3 p, float radius, float duration)
        {
            FxRing(p, radius, duration); float end = Time.time+duration;
            while (Time.time < end)
            {
                foreach (Combatant c in BradazaHeroWorldR31.Actors) if (BradazaHeroWorldR31.Enemy(Actor, c) && BradazaHeroWorldR31.Distance(p, c.transform.position) <= radius)
                    Buff(c, "reveal", "reveal", new BradazaSkillModifiersR29 { revealed = true }, .3f);
                yield return new WaitForSeconds(.2f);
            }
        }
        /// <summary>
        /// For 5 s, every .05 s allies within 5 m get a .25 s buff with incoming .75. Once a second
        /// they are also healed 3%. Adding 1 to next keeps the heals on a fixed schedule, and the
        /// final heal after the loop usually brings the total to five heals (about 15%).
        /// </summary>
        IEnumerator Sanctuary(Vector3 p)
        {
            FxRing(p,5,5); float end = Time.time+5, next = Time.time+1;
            while (Time.time < end)
            {
                bool heal = Time.time >= next; if (heal) next += 1;
                Around(p,5,true,a => { Buff(a,"sanctuary","sanctuary",new BradazaSkillModifiersR29{incoming=.75f},.25f); if(heal) Heal(a,.03f); },false);
                yield return new WaitForSeconds(.05f);
            }
            Around(p,5,true,a=>Heal(a,.03f),false);
        }
        /// <summary>
        /// Channels three strikes on one target. Each strike plays the skill-2 clip, or .4 s if the
        /// clip gives no length, and deals damage 45% of the way in. The beam is drawn only when no
        /// native effect exists. Losing the ability to act, or the target leaving the 3 m check,
        /// cancels the effect and clears channelUntil. With .4 s the hits land at .18, .58 and .98
        /// s of a 1.2 s channel.
        /// </summary>
        IEnumerator Dance(Combatant target, BradazaSourceAttackR76212 sourceAttack)
        {
            AnimationClip clip = BradazaHeroAnimationR314.Resolve(animationDriver, Card, 2);
            float seconds = BradazaCharacterAnimationsR27.CastDurationR314(clip, .4f);
            var nativeFx = BradazaNativeFxR316.Begin("hero:" + Card.skills[2].id, Actor, target,
                target != null ? target.transform.position : transform.position, 3f, 3 * seconds, 3 * seconds);
            if (nativeFx != null) { ownedFx.Add(nativeFx.gameObject); nativeFx.Release(includeHit: true); }
            channelUntil = Time.time + 3f * seconds;
            for (int index = 0; index < 3; index++)
            {
                if (!Actor.CanUseAbilitiesR29 || !ValidEnemy(target, 3)) { if (nativeFx != null) nativeFx.Cancel(); channelUntil = 0; yield break; }
                Face(target.transform.position); Play(clip, seconds);
                yield return new WaitForSeconds(seconds * .45f);
                if (!Actor.CanUseAbilitiesR29 || !ValidEnemy(target, 3)) { if (nativeFx != null) nativeFx.Cancel(); channelUntil = 0; yield break; }
                Deal(target, .2f, BradazaDamageKind.Physical, -1, nativeFx == null, sourceAttack);
                yield return new WaitForSeconds(seconds * .55f);
            }
            // Only a dance that completes grants the 5 s damage buff.
            if (Actor.CanUseAbilitiesR29 && ActiveR31) Buff(Actor, "dance", "dance", new BradazaSkillModifiersR29 { damage = 1.2f }, 5);
            channelUntil = 0;
        }
    }
}
