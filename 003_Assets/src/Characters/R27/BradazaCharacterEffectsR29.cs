/*
 * Keeps a per-character table of timed skill modifiers keyed by string, and works out combined
 * multipliers, additive bonuses and boolean flags from it each time a property is read. Apply and
 * Remove change the table and then ask the Combatant to refresh its vitals against the max health
 * read before the change. Update republishes HUD status entries every quarter second and purges
 * expired entries every half second. Each entry is mirrored into BradazaStatusListR40 under the
 * prefix plus its key, but only when a HeroRosterController sits on the same object.
 */
using System;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Combat.R40;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    [DisallowMultipleComponent]
    public sealed class BradazaCharacterEffectsR29 : MonoBehaviour, IBradazaCharacterEffectsR29
    {
        /// <summary>
        /// One live effect: its stacking group, its modifier values, an absolute end time in
        /// Time.time (infinity when permanent), a copied status source, and the liveness delegate
        /// handed to the status list.
        /// </summary>
        private sealed class Applied
        {
            public string group;
            public BradazaSkillModifiersR29 values;
            public float end;
            public BradazaStatusSourceR40.Info statusSource;
            public Func<bool> statusAlive;
        }

        private readonly Dictionary<string, Applied> effects = new Dictionary<string, Applied>();
        /// <summary>
        /// Reused list that collects expired keys, so they can be removed after enumeration,
        /// because a Dictionary cannot be changed while it is being iterated.
        /// </summary>
        private readonly List<string> expired = new List<string>();
        /// <summary>
        /// Scratch table reused by Factor: for each group, x holds the highest value seen and y the
        /// lowest.
        /// </summary>
        private readonly Dictionary<string, Vector2> groups = new Dictionary<string, Vector2>();
        private static readonly BradazaStatusSourceR40.Info EmptySourceR76221 = new BradazaStatusSourceR40.Info();
        private Combatant actor;
        private float nextCleanup;
        private float nextStatusRefreshR76221;
        private HeroRosterController statusRosterR76221;
        private const string StatusPrefixR76221 = "effect:R29:";
        /// <summary>
        /// The indices choose fields in Factor; the additive ones (9, 10, 11 and 12) sum from a
        /// zero base instead of multiplying from one.
        /// </summary>
        public float Damage => Factor(0); public float Speed => Factor(1); public float Armor => Factor(2); public float AttackRate => Factor(3); public float Health => Factor(4); public float Experience => Factor(5); public float ArmorFlat => Factor(9, true); public float LifeSteal => Factor(10, true);
        /// <summary>
        /// Reveal (flag 6) overrides both hiding and disguise.
        /// </summary>
        public bool Hidden => Flag(0) && !Flag(6);
        public bool Revealed => Flag(6);
        public bool Invulnerable => Flag(1);
        public bool FearImmune => Flag(2);
        public bool Silenced => Flag(3);
        public bool RetainStealth => Flag(4);
        public bool MirrorOnHit => Flag(5);
        public bool Disguised => Flag(7) && !Flag(6);
        public float Bounty => Factor(11, true);
        public float Poison => Factor(12, true);

        /// <summary>
        /// Returns the existing component or adds one, and in both cases binds it to the target and
        /// registers it with the Combatant.
        /// </summary>
        public static BradazaCharacterEffectsR29 Ensure(Combatant target)
        {
            var effects = target.GetComponent<BradazaCharacterEffectsR29>();
            if (effects == null) effects = target.gameObject.AddComponent<BradazaCharacterEffectsR29>();
            effects.actor = target;
            target.SetCharacterEffectsR29(effects);
            return effects;
        }

        private void Awake()
        {
            actor = GetComponent<Combatant>();
            if (actor != null) actor.SetCharacterEffectsR29(this);
        }

        public void Apply(string key, string group, BradazaSkillModifiersR29 values, float seconds)
        {
            if (values == null || actor == null) return;
            // Max health is read before the table changes, so the Combatant can compare the old
            // and new maximum.
            var old = actor.MaxHealth;
            // Re-applying an existing key replaces its values and timer but keeps the earlier
            // liveness delegate, so the status list entry keeps the same callback.
            Applied preserved;
            effects.TryGetValue(key, out preserved);
            // The current status source is copied field by field into a new Info at apply time;
            // the match-finished key gets no source.
            var source = key == "R768_MatchFinished" ? null : BradazaStatusSourceR40.Current;
            var applied = new Applied
            {
                group = group,
                values = values,
                end = seconds < 0 ? float.PositiveInfinity : Time.time + seconds,
                statusSource = source == null
                    ? null
                    : new BradazaStatusSourceR40.Info
                    {
                        icon = source.icon, title = source.title,
                        command = source.command
                    },
                statusAlive = preserved == null ? null : preserved.statusAlive
            };
            effects[key] = applied;
            actor.RefreshCharacterVitalsR29(old);
            PublishStatusR76221(key, applied);
        }

        public void Remove(string key)
        {
            if (actor == null) return;
            var old = actor.MaxHealth;
            // Vitals are refreshed only when the key existed, but the status entry is removed
            // either way.
            if (effects.Remove(key)) actor.RefreshCharacterVitalsR29(old);
            BradazaStatusListR40.Remove(actor, StatusPrefixR76221 + key);
        }
        public float Incoming(BradazaDamageKind kind)
        {
            // Invulnerability returns zero at once. Otherwise the general incoming factor is
            // multiplied by the magic factor for magic and poison damage, or by the ranged factor
            // for ranged damage, and then clamped to 0..10.
            if (Invulnerable) return 0;
            var factor = Factor(6);
            if (kind == BradazaDamageKind.Magic || kind == BradazaDamageKind.Poison) factor *= Factor(7);
            if (kind == BradazaDamageKind.Ranged) factor *= Factor(8);
            return Mathf.Clamp(factor, 0, 10);
        }

        /// <summary>
        /// Within a group only the strongest raise and the strongest cut count. Each group starts
        /// at 1 (or 0 when additive) and keeps its max and min, and the groups are then multiplied
        /// (or added). Example: group A holding 1.5 and 0.8 gives x 1.5 and y 0.8, so 1.2; adding
        /// group B at 0.5 gives 0.6. Additive values 5 and 3 in one group give 5 + 0 = 5. Expired
        /// entries are skipped by time, so results are right even before Update purges them.
        /// </summary>
        private float Factor(int field, bool additive = false)
        {
            groups.Clear();
            foreach (var item in effects.Values)
            {
                if (Time.time >= item.end) continue;
                var values = item.values;
                var value = field == 0 ? values.damage : field == 1 ? values.speed : field == 2 ? values.armor : field == 3 ? values.attackRate : field == 4 ? values.health : field == 5 ? values.experience : field == 6 ? values.incoming : field == 7 ? values.magicIncoming : field == 8 ? values.rangedIncoming : field == 9 ? values.armorFlat : field == 10 ? values.lifeSteal : field == 11 ? values.bounty : values.poison;
                Vector2 current;
                if (!groups.TryGetValue(item.group, out current)) current = additive ? Vector2.zero : Vector2.one;
                current.x = Mathf.Max(current.x, value);
                current.y = Mathf.Min(current.y, value);
                groups[item.group] = current;
            }
            var result = additive ? 0.0f : 1.0f;
            foreach (var pair in groups.Values) result = additive ? result + pair.x + pair.y : result * pair.x * pair.y;
            // Only the multiplicative result is clamped, to 0..20; additive sums have no bound.
            return additive ? result : Mathf.Clamp(result, 0, 20);
        }

        private bool Flag(int field)
        {
            // Returns true as soon as any unexpired effect sets the flag.
            foreach (var item in effects.Values)
            {
                if (Time.time >= item.end) continue;
                var value = field == 0 ? item.values.hidden : field == 1 ? item.values.invulnerable : field == 2 ? item.values.fearImmune : field == 3 ? item.values.silence : field == 4 ? item.values.retainStealth : field == 5 ? item.values.mirrorOnHit : field == 6 ? item.values.revealed : item.values.disguised;
                if (value) return true;
            }
            return false;
        }

        private void Update()
        {
            // This runs on the first frame because the timer starts at zero. Republishing lets the
            // status list drop or update entries whose visibility changed, for example after a
            // reveal.
            if (Time.time >= nextStatusRefreshR76221)
            {
                nextStatusRefreshR76221 = Time.time + 0.25f;
                if (HasPlayerHudR76221())
                    foreach (var item in effects)
                        PublishStatusR76221(item.Key, item.Value);
            }
            if (Time.time < nextCleanup) return;
            // The purge only tidies the table and the status list, since every read already
            // ignores expired entries.
            nextCleanup = Time.time + 0.5f;
            expired.Clear();
            foreach (var item in effects)
                if (Time.time >= item.Value.end) expired.Add(item.Key);
            foreach (var key in expired)
            {
                effects.Remove(key);
                BradazaStatusListR40.Remove(actor, StatusPrefixR76221 + key);
            }
            // Expiry here does not refresh vitals against the old maximum, so health above the new
            // maximum is pushed back through a refresh at the current maximum.
            if (actor != null && actor.CurrentHealth > actor.MaxHealth) actor.RefreshCharacterVitalsR29(actor.MaxHealth);
        }

        private void OnDestroy()
        {
            foreach (var key in effects.Keys)
                BradazaStatusListR40.Remove(actor, StatusPrefixR76221 + key);
            // Unregisters so the Combatant no longer points at this destroyed component.
            if (actor != null) actor.SetCharacterEffectsR29(null);
        }

        private bool HasPlayerHudR76221()
        {
            // The roster is cached only once it is found, so objects without one call GetComponent
            // again on every check.
            if (statusRosterR76221 == null)
                statusRosterR76221 = GetComponent<HeroRosterController>();
            return statusRosterR76221 != null;
        }

        private bool StatusAliveR76221(string key)
        {
            Applied applied;
            // this == null uses Unity's destroyed-object check, because the status list may call
            // this delegate after the component is gone.
            if (this == null || actor == null || !actor.IsAlive ||
                !effects.TryGetValue(key, out applied)) return false;
            return BradazaStatusPresentationR76219.Active(
                       applied.end, Time.time, true) &&
                   BradazaCharacterEffectStatusR76221.Visible(
                       key, applied.values, Flag(6));
        }

        private void PublishStatusR76221(string key, Applied applied)
        {
            if (!HasPlayerHudR76221()) return;
            var id = StatusPrefixR76221 + key;
            if (!StatusAliveR76221(key))
            {
                BradazaStatusListR40.Remove(actor, id);
                return;
            }
            // A null description means the effect has no status to show, so any old entry is
            // removed.
            var view = BradazaCharacterEffectStatusR76221.Describe(
                key, applied.group, applied.values, Flag(6),
                applied.statusSource == null ? null : applied.statusSource.title);
            if (view == null)
            {
                BradazaStatusListR40.Remove(actor, id);
                return;
            }
            // The delegate captures the key rather than the entry, so it reads whatever entry
            // holds that key at call time and stays valid across re-application.
            if (applied.statusAlive == null)
                applied.statusAlive = () => StatusAliveR76221(key);
            // A shared empty Info is passed when no source was captured.
            BradazaStatusListR40.Ensure(actor).Put(
                id, view.Kind, view.Title, view.Detail, applied.end,
                applied.statusAlive, applied.statusSource ?? EmptySourceR76221,
                view.Maintained);
        }
    }
}
