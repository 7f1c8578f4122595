/*
 * Binds the combatants of a 4v4 match to balance profiles read from a validated JSON table. Begin
 * adds one host component to the match, creates a Context that is both the owner token and the key
 * in a static map, and binds the player, lane units, hero bots, bosses and power units. Each bind
 * calls DetachForMatch, sets a profile owned by the context and records an Entry. LateUpdate
 * re-binds the player when the hero id changes, reapplies hero skill tables and drops destroyed
 * actors. Close clears what the context set and calls BradazaWorldSourceBalanceR76212.Resume on
 * each live actor.
 */
using System;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Heroes.R31;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Moba.R76 {
    // Orijinal Bradaza denge tablosu 4v4'e uygulanır.
    [DefaultExecutionOrder(110)]
    [DisallowMultipleComponent]
    public sealed class BradazaMobaSourceBalanceR76212 : MonoBehaviour {
        /// <summary>
        /// One record per bound actor: hero entries set heroId and hero and clear role; unit, world
        /// and fort entries set only role, so LateUpdate skips them when reapplying skills.
        /// </summary>
        private sealed class Entry {
            public Combatant actor;
            public string heroId;
            public string role;
            public BradazaMobaSourceHeroR76212 hero;
        }

        /// <summary>
        /// Ownership token passed to SetSourceBalanceR76212 and the Clear/Transfer calls, and
        /// compared by reference with an actor's SourceBalanceOwnerR76212.
        /// </summary>
        private sealed class Context {
            public BradazaMobaSourceBalanceR76212 host;
            public readonly Dictionary<Combatant, Entry> actors =
                new Dictionary<Combatant, Entry>();
        }

        /// <summary>
        /// Keyed by the Context object itself, so RegisterSummon can go from an actor's owner token
        /// back to the host that bound it.
        /// </summary>
        private static readonly Dictionary<object, Context> contexts =
            new Dictionary<object, Context>();
        /// <summary>
        /// Shared by every match and loaded lazily through DatabaseR76212; static members read it
        /// directly and rely on Begin having loaded it.
        /// </summary>
        private static BradazaMobaSourceDatabaseR76212 database;

        private Context context;
        private BradazaMobaMatchR765 match;
        private HeroRosterController playerRoster;
        /// <summary>
        /// Reused buffer, because destroyed actors cannot be removed from context.actors while it
        /// is being enumerated.
        /// </summary>
        private readonly List<Combatant> retired = new List<Combatant>();
        /// <summary>
        /// Case-insensitive, so the fallback-profile warning is logged once per hero id for each
        /// host until Close clears it.
        /// </summary>
        private readonly HashSet<string> unknownHeroes =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// If Load throws, the field stays null and the next access tries again.
        /// </summary>
        internal static BradazaMobaSourceDatabaseR76212 DatabaseR76212 =>
            database ?? (database = BradazaMobaSourceDatabaseR76212.Load());

        /// <summary>
        /// Copies the values first because Close removes its context from the map during the loop.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            foreach (Context value in new List<Context>(contexts.Values)) {
                if (value.host != null) value.host.Close();
            }
            contexts.Clear();
            database = null;
        }


        /// <summary>
        /// Safe to repeat: a second call reuses the component and context and only runs Reenroll
        /// again. The database is touched first, so a missing or malformed table throws before any
        /// component is added.
        /// </summary>
        public static void Begin(BradazaMobaMatchR765 value) {
            if (value == null || value.Player == null) return;
            _ = DatabaseR76212;
            BradazaMobaSourceBalanceR76212 host =
                value.GetComponent<BradazaMobaSourceBalanceR76212>();
            if (host == null) host = value.gameObject.AddComponent<BradazaMobaSourceBalanceR76212>();
            host.match = value;
            // Only a new context subscribes to HeroChanged, so repeated Begin calls never add the
            // handler twice; after Close a fresh context is created.
            if (host.context == null) {
                host.context = new Context { host = host };
                contexts.Add(host.context, host.context);
                host.playerRoster = value.Player.GetComponent<HeroRosterController>();
                if (host.playerRoster != null)
                    host.playerRoster.HeroChanged += host.PlayerHeroChanged;
            }
            host.Reenroll();
        }

        /// <summary>
        /// Only closes the context; the component stays on the match, and a later Begin reuses it.
        /// </summary>
        public static void End(BradazaMobaMatchR765 value) {
            if (value != null) value.GetComponent<BradazaMobaSourceBalanceR76212>()?.Close();
        }

        /// <summary>
        /// True only between Begin and Close, since Close nulls context.
        /// </summary>
        internal static bool ActiveR76212(BradazaMobaMatchR765 value) {
            return value != null &&
                   value.GetComponent<BradazaMobaSourceBalanceR76212>()?.context != null;
        }

        /// <summary>
        /// Silently ignored when the match has no active host or actor is null.
        /// </summary>
        public static void RegisterHero(BradazaMobaMatchR765 value, Combatant actor,
            string heroId) {
            BradazaMobaSourceBalanceR76212 host = value != null
                ? value.GetComponent<BradazaMobaSourceBalanceR76212>() : null;
            if (host != null && host.context != null && actor != null)
                host.BindHero(actor, heroId);
        }

        public static void RegisterUnit(BradazaMobaMatchR765 value, Combatant actor,
            string role, string sourceIdentity = null) {
            BradazaMobaSourceBalanceR76212 host = value != null
                ? value.GetComponent<BradazaMobaSourceBalanceR76212>() : null;
            if (host != null && host.context != null && actor != null)
                host.BindUnit(actor, role, sourceIdentity);
        }

        /// <summary>
        /// Returns false with no host, no actor, or when BindWorldUnit rejects the world id.
        /// </summary>
        public static bool RegisterWorldUnit(BradazaMobaMatchR765 value,
            Combatant actor, string worldId) {
            BradazaMobaSourceBalanceR76212 host = value != null
                ? value.GetComponent<BradazaMobaSourceBalanceR76212>() : null;
            return host != null && host.context != null && actor != null &&
                   host.BindWorldUnit(actor, worldId);
        }

        /// <summary>
        /// Builds a one-off profile: health and attack come from the actor's current stats, armor
        /// and attack scalars come from the "tower" unit profile, there is no per-level growth, and
        /// it attacks as a structure. If SetSourceBalanceR76212 refuses, false is returned and no
        /// entry is recorded.
        /// </summary>
        public static bool RegisterDefenseR76217(BradazaMobaMatchR765 value,
            Combatant actor) {
            BradazaMobaSourceBalanceR76212 host = value != null
                ? value.GetComponent<BradazaMobaSourceBalanceR76212>() : null;
            if (host == null || host.context == null || actor == null ||
                actor.Stats == null) return false;
            // Unit("tower") throws if the table has no tower role.
            BradazaSourceProfileR76212 tower = database.Profile(
                database.Unit("tower").profile);
            if (tower == null) return false;
            BradazaWorldSourceBalanceR76212.DetachForMatch(actor, host.context);
            BradazaSourceProfileR76212 profile = new BradazaSourceProfileR76212 {
                id = "Bradaza:BuildableFort:R76217", sourceObject = "Player-built defence",
                label = actor.name, armorName = tower.armorName,
                baseHealth = actor.Stats.MaxHealth,
                baseAttack = actor.Stats.AttackDamage,
                healthPerLevel = 0f, attackPerLevel = 0f,
                defaultAttack = BradazaSourceDamageKindR76212.Structure,
                armor = tower.armor, attackScalars = tower.attackScalars
            };
            if (!actor.SetSourceBalanceR76212(host.context, profile)) return false;
            // role "buildable_fort" with no hero, so LateUpdate never reapplies skills to it.
            host.context.actors[actor] = new Entry {
                actor = actor, role = "buildable_fort"
            };
            return true;
        }

        /// <summary>
        /// A summon follows its owner. If the owner's token is a live match context, the summon is
        /// bound there as "summon_tree" or "summon_dead". Otherwise the world balance registers it.
        /// An owner with no token after EnsureActor leaves the summon untouched.
        /// </summary>
        public static void RegisterSummon(Combatant owner, Combatant actor, bool tree) {
            if (owner == null || actor == null) return;
            BradazaSourceCombatR76212.EnsureActor(owner);
            if (owner.SourceBalanceOwnerR76212 == null) return;
            if (contexts.TryGetValue(owner.SourceBalanceOwnerR76212, out Context context) &&
                context.host != null)
                context.host.BindUnit(actor, tree ? "summon_tree" : "summon_dead", null);
            else BradazaWorldSourceBalanceR76212.RegisterSummon(owner, actor, tree);
        }

        /// <summary>
        /// Trims, maps null to "" and strips a case-insensitive "R31_" prefix, so " r31_Foo " and
        /// "Foo" become the same id.
        /// </summary>
        private static string Canonical(string id) {
            id = (id ?? "").Trim();
            return id.StartsWith("R31_", StringComparison.OrdinalIgnoreCase)
                ? id.Substring(4) : id;
        }

        /// <summary>
        /// Priority: the roster's current hero, then GrowthHeroIdR76212, then the card id. It
        /// returns "" when none is available, and BindHero treats that as "nothing to bind".
        /// </summary>
        private string PlayerId() {
            if (match == null || match.Player == null) return "";
            HeroRosterController roster = playerRoster != null
                ? playerRoster : match.Player.GetComponent<HeroRosterController>();
            if (roster?.CurrentHero != null) return Canonical(roster.CurrentHero.HeroId);
            string growth = Canonical(match.Player.GrowthHeroIdR76212);
            if (growth.Length > 0) return growth;
            return Canonical(match.Player.GetComponent<BradazaHeroPlayerR31>()?.Card?.id);
        }

        /// <summary>
        /// Event path for hero swaps; LateUpdate also polls PlayerId, so a swap that raises no
        /// event is still picked up.
        /// </summary>
        private void PlayerHeroChanged(HeroDefinition hero) {
            if (context != null && match != null && match.Player != null && hero != null)
                BindHero(match.Player, hero.HeroId);
        }

        /// <summary>
        /// An unknown id gets the "*" profile and one warning. When the actor already had a
        /// different hero, the card's source balance and the ability cooldowns are cleared first so
        /// the old hero's values do not linger. Rebinding the same hero just overwrites. Setting
        /// role to null turns a former unit entry into a hero entry.
        /// </summary>
        private void BindHero(Combatant actor, string rawId) {
            string id = Canonical(rawId);
            if (id.Length == 0) return;
            BradazaWorldSourceBalanceR76212.DetachForMatch(actor, context);
            BradazaMobaSourceHeroR76212 hero = database.Hero(id, out bool known);
            if (!known && unknownHeroes.Add(id))
                Debug.LogWarning("[BRADAZA R76.20.12] " + id +
                                 ": açıkça tanımlı genel 4v4 profili kullanılıyor.");
            if (context.actors.TryGetValue(actor, out Entry previous)) {
                if (!string.Equals(previous.heroId, id,
                        StringComparison.OrdinalIgnoreCase)) {
                    actor.GetComponent<BradazaHeroPlayerR31>()?
                        .ClearSourceBalanceR76212(context, false);
                    actor.GetComponent<AbilityController>()
                        ?.ClearSourceCooldownsR76212(context);
                }
            } else {
                previous = new Entry { actor = actor };
                context.actors.Add(actor, previous);
            }
            previous.heroId = id;
            previous.role = null;
            previous.hero = hero;
            // Profile cannot miss here because Parse rejected heroes whose profile id is not in
            // the table.
            actor.SetSourceBalanceR76212(context, database.Profile(hero.profile));
            actor.GetComponent<Bradaza.Characters.R27.BradazaCharacterSkillsR29>()
                ?.RefreshSourceBalanceR76212();
            ApplySkills(previous);
        }

        /// <summary>
        /// The card path is used only when the actor's card is the same hero as the entry. It
        /// applies cooldowns and damage factors. Otherwise only cooldowns go to the
        /// AbilityController. Runs on every bind and every LateUpdate for hero entries.
        /// </summary>
        private void ApplySkills(Entry entry) {
            if (entry.actor == null || entry.hero == null) return;
            BradazaHeroPlayerR31 card =
                entry.actor.GetComponent<BradazaHeroPlayerR31>();
            if (card != null && card.Card != null &&
                string.Equals(Canonical(card.Card.id), entry.heroId,
                    StringComparison.OrdinalIgnoreCase))
                card.ApplySourceBalanceR76212(context, entry.hero.cooldowns,
                    entry.hero.factors);
            else entry.actor.GetComponent<AbilityController>()
                ?.ApplySourceCooldownsR76212(context, entry.hero.cooldowns);
        }

        /// <summary>
        /// Returns early when this context already owns the actor under the same role (ordinal,
        /// case-sensitive compare), so repeated Reenroll calls do not rebuild profiles.
        /// </summary>
        private void BindUnit(Combatant actor, string role, string identity) {
            BradazaWorldSourceBalanceR76212.DetachForMatch(actor, context);
            if (context.actors.TryGetValue(actor, out Entry current) &&
                current.hero == null && current.role == role &&
                ReferenceEquals(actor.SourceBalanceOwnerR76212, context)) return;
            // Unit throws for a role the table does not define.
            BradazaMobaSourceUnitR76212 mapping = database.Unit(role);
            BradazaSourceProfileR76212 canonical = database.Profile(mapping.profile);
            // A matching infantry identity takes priority over the role's canonical profile.
            BradazaSourceProfileR76212 exactInfantry =
                database.Infantry(role, identity);
            BradazaSourceProfileR76212 profile =
                exactInfantry ?? canonical;
            // Builds a copy. With preserveStats and Stats present, health and attack come from the
            // actor. Otherwise they come from the canonical role profile, not the infantry one,
            // while armor and scalars come from the chosen profile. Health is clamped to at least
            // 1 and attack to at least 0, growth is zeroed, and "archer" is forced to Projectile.
            // Example: preserveStats with MaxHealth 0 gives baseHealth 1.
            if (mapping.preserveStats || exactInfantry != null) {
                float health = mapping.preserveStats && actor.Stats != null
                    ? actor.Stats.MaxHealth : canonical.baseHealth;
                float attack = mapping.preserveStats && actor.Stats != null
                    ? actor.Stats.AttackDamage : canonical.baseAttack;
                profile = new BradazaSourceProfileR76212 {
                    id = profile.id + ":" + role,
                    sourceObject = profile.sourceObject,
                    armorName = profile.armorName, label = profile.label,
                    baseHealth = Mathf.Max(1f, health),
                    baseAttack = Mathf.Max(0f, attack),
                    healthPerLevel = 0f,
                    attackPerLevel = 0f,
                    defaultAttack = role == "archer"
                        ? BradazaSourceDamageKindR76212.Projectile
                        : profile.defaultAttack,
                    armor = profile.armor,
                    attackScalars = profile.attackScalars
                };
            }
            actor.SetSourceBalanceR76212(context, profile);
            actor.GetComponent<Bradaza.Characters.R27.BradazaCharacterSkillsR29>()
                ?.RefreshSourceBalanceR76212();
            // Replaces any earlier entry, so a hero entry on this actor becomes a unit entry.
            context.actors[actor] = new Entry { actor = actor, role = role };
        }

        /// <summary>
        /// An unknown world id changes nothing and returns false.
        /// </summary>
        private bool BindWorldUnit(Combatant actor, string worldId) {
            if (actor == null || string.IsNullOrWhiteSpace(worldId)) return false;
            BradazaWorldSourceBindingR76212 mapping =
                database.World(worldId.Trim());
            BradazaSourceProfileR76212 profile =
                mapping != null ? database.Profile(mapping.profile) : null;
            if (profile == null) return false;
            BradazaWorldSourceBalanceR76212.DetachForMatch(actor, context);
            // Also succeeds when the setter declines because this context already owns the actor.
            if (!actor.SetSourceBalanceR76212(context, profile) &&
                !ReferenceEquals(actor.SourceBalanceOwnerR76212, context))
                return false;
            actor.GetComponent<Bradaza.Characters.R27.BradazaCharacterSkillsR29>()
                ?.RefreshSourceBalanceR76212();
            context.actors[actor] = new Entry {
                actor = actor, role = "world:" + worldId.Trim()
            };
            return true;
        }

        /// <summary>
        /// Binds the player first, then lane units, bots, bosses and power units.
        /// GetComponentsInChildren(true) includes inactive children.
        /// </summary>
        private void Reenroll() {
            BindHero(match.Player, PlayerId());
            foreach (BradazaMobaUnitR765 unit in match.Units) {
                if (unit == null || unit.Actor == null) continue;
                // First match wins: core, then structure (inner or outer tower), giant, ranged
                // archer, else melee. A unit flagged both structure and giant is bound as a tower.
                string role = unit.IsCore ? "core"
                    : unit.IsStructure ? (unit.Inner ? "inner_tower" : "tower")
                    : unit.IsGiant ? "giant"
                    : unit.RangedR7617 ? "archer" : "melee";
                BindUnit(unit.Actor, role, unit.SourceIdentityR76212);
            }
            foreach (BradazaMobaHeroBotR768 bot in
                     match.GetComponentsInChildren<BradazaMobaHeroBotR768>(true)) {
                if (bot.Actor != null && bot.Card != null)
                    BindHero(bot.Actor, bot.Card.id);
            }
            foreach (BradazaMobaLugoridR7611 boss in
                     match.GetComponentsInChildren<BradazaMobaLugoridR7611>(true)) {
                if (boss.Actor != null)
                    BindUnit(boss.Actor, "boss_lugorid", "Lungorthin");
            }
            foreach (BradazaMobaPowerUnitR7619 power in
                     match.GetComponentsInChildren<BradazaMobaPowerUnitR7619>(true)) {
                // Role is "power_" plus the lower-cased power kind, and it must exist in the table
                // or Unit throws. Power units without a Ticket are skipped.
                if (power.Actor != null && power.Ticket != null)
                    BindUnit(power.Actor, "power_" +
                                          power.Power.Kind
                                              .ToString().ToLowerInvariant(),
                        power.SourceIdentityR76212);
            }
        }

        /// <summary>
        /// Closes itself once the match object is gone or its phase is Closed.
        /// </summary>
        private void LateUpdate() {
            if (context == null) return;
            if (match == null || match.State == BradazaMobaMatchR765.Phase.Closed) {
                Close();
                return;
            }
            if (match.Player != null) {
                string id = PlayerId();
                // Re-binds only when the resolved id is non-empty and differs from the stored one,
                // so a steady hero is not rebound every frame.
                if (id.Length > 0 &&
                    (!context.actors.TryGetValue(match.Player, out Entry mine) ||
                     !string.Equals(mine.heroId, id,
                         StringComparison.OrdinalIgnoreCase)))
                    BindHero(match.Player, id);
            }
            retired.Clear();
            foreach (KeyValuePair<Combatant, Entry> pair in context.actors) {
                // Unity's overloaded null check catches destroyed actors; they are collected and
                // removed after the loop.
                if (pair.Key == null) { retired.Add(pair.Key); continue; }
                if (pair.Value.hero != null) ApplySkills(pair.Value);
            }
            foreach (Combatant stale in retired) context.actors.Remove(stale);
        }

        /// <summary>
        /// Context is nulled before any cleanup, so the calls from OnDisable and then OnDestroy do
        /// the work only once.
        /// </summary>
        private void Close() {
            Context value = context;
            if (value == null) return;
            context = null;
            contexts.Remove(value);
            if (playerRoster != null)
                playerRoster.HeroChanged -= PlayerHeroChanged;
            playerRoster = null;
            // When the world balance has a resume owner, cooldowns are transferred to it.
            // Otherwise they are cleared, and the card's clear flag records which case applied.
            // The ability controller is cleared whenever a transfer is not possible or fails.
            foreach (Entry entry in value.actors.Values) {
                if (entry.actor == null) continue;
                try {
                    object resume = BradazaWorldSourceBalanceR76212.ResumeOwnerR76212;
                    BradazaHeroPlayerR31 card =
                        entry.actor.GetComponent<BradazaHeroPlayerR31>();
                    if (resume != null)
                        card?.TransferSourceCooldownsR76212(value, resume);
                    card?.ClearSourceBalanceR76212(value, resume == null);
                    AbilityController ability =
                        entry.actor.GetComponent<AbilityController>();
                    if (!(resume != null && ability != null &&
                          ability.TransferSourceCooldownsR76212(value, resume)))
                        ability?.ClearSourceCooldownsR76212(value);
                } catch (Exception error) {
                    Debug.LogException(error);
                } finally {
                    entry.actor.ClearSourceBalanceR76212(value);
                    entry.actor.GetComponent<Bradaza.Characters.R27.BradazaCharacterSkillsR29>()
                        ?.RefreshSourceBalanceR76212();
                    BradazaWorldSourceBalanceR76212.Resume(entry.actor);
                }
            }
            value.actors.Clear();
            retired.Clear();
            unknownHeroes.Clear();
        }

        /// <summary>
        /// Both hooks close; the second call finds context null and returns.
        /// </summary>
        private void OnDisable() { Close(); }
        private void OnDestroy() { Close(); }
    }

    /// <summary>
    /// JSON row for a hero. Parse requires exactly five cooldowns and five factors, one per ability
    /// slot: cooldowns finite and at least 0, factors finite and at least -1.
    /// </summary>
    [Serializable]
    internal sealed class BradazaMobaSourceHeroR76212 {
        public string id;
        public string profile;
        public float[] cooldowns;
        public float[] factors;
    }

    /// <summary>
    /// JSON row mapping a unit role to a profile; preserveStats keeps the actor's own health and
    /// attack.
    /// </summary>
    [Serializable]
    internal sealed class BradazaMobaSourceUnitR76212 {
        public string role;
        public string profile;
        public bool preserveStats;
    }

    /// <summary>
    /// JSON identity used by Infantry: id is matched as a whole token, aliases exactly
    /// (case-insensitive), and roles limits which unit roles it applies to; each role must exist in
    /// units.
    /// </summary>
    [Serializable]
    internal sealed class BradazaMobaSourceIdentityR76212 {
        public string id;
        public string profile;
        public string[] aliases;
        public string[] roles;
    }

    /// <summary>
    /// JSON row binding a world character id to a profile, looked up by World.
    /// </summary>
    [Serializable]
    internal sealed class BradazaWorldSourceBindingR76212 {
        public string id;
        public string profile;
        public bool dynamicHealth;
        public bool dynamicAttack;
    }

    /// <summary>
    /// Root of the JSON. Schema must be 1, and profiles, heroes and units are required; identities
    /// and world may be absent.
    /// </summary>
    [Serializable]
    internal sealed class BradazaMobaSourceDataR76212 {
        public int schema;
        public string version;
        public string sourceSha256;
        public BradazaSourceProfileR76212[] profiles;
        public BradazaMobaSourceHeroR76212[] heroes;
        public BradazaMobaSourceUnitR76212[] units;
        public BradazaMobaSourceIdentityR76212[] identities;
        public BradazaWorldSourceBindingR76212[] world;
    }

    /// <summary>
    /// All lookups are case-insensitive, so two ids that differ only in case make Dictionary.Add
    /// throw during Parse.
    /// </summary>
    internal sealed class BradazaMobaSourceDatabaseR76212 {
        private readonly Dictionary<string, BradazaSourceProfileR76212> profiles =
            new Dictionary<string, BradazaSourceProfileR76212>(
                StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, BradazaMobaSourceHeroR76212> heroes =
            new Dictionary<string, BradazaMobaSourceHeroR76212>(
                StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, BradazaMobaSourceUnitR76212> units =
            new Dictionary<string, BradazaMobaSourceUnitR76212>(
                StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<string, BradazaWorldSourceBindingR76212> world =
            new Dictionary<string, BradazaWorldSourceBindingR76212>(
                StringComparer.OrdinalIgnoreCase);

        private BradazaMobaSourceIdentityR76212[] identities;

        /// <summary>
        /// A missing resource throws InvalidOperationException instead of returning an empty table.
        /// </summary>
        public static BradazaMobaSourceDatabaseR76212 Load() {
            TextAsset asset = Resources.Load<TextAsset>(
                "BradazaSourceBalanceR76212/Balance");
            if (asset == null)
                throw new InvalidOperationException(
                    "4v4 denge tablosu eksik: BradazaSourceBalanceR76212/Balance.json");
            return Parse(asset.text);
        }

        /// <summary>
        /// Order matters. Profiles load first because every other section refers to them, and units
        /// load before identities because identity roles are checked against units. Any bad row
        /// throws, so a partial database is never returned.
        /// </summary>
        internal static BradazaMobaSourceDatabaseR76212 Parse(string json) {
            BradazaMobaSourceDataR76212 data =
                JsonUtility.FromJson<BradazaMobaSourceDataR76212>(json);
            if (data == null || data.schema != 1 || data.profiles == null ||
                data.heroes == null || data.units == null)
                throw new InvalidOperationException(
                    "4v4 denge tablosunun biçimi geçersiz.");
            BradazaMobaSourceDatabaseR76212 value =
                new BradazaMobaSourceDatabaseR76212();
            string reason;
            foreach (BradazaSourceProfileR76212 profile in data.profiles) {
                if (profile == null || !profile.ValidR76212(out reason))
                    throw new InvalidOperationException(
                        "Geçersiz 4v4 zırh/can profili.");
                value.profiles.Add(profile.id, profile);
            }
            foreach (BradazaMobaSourceHeroR76212 hero in data.heroes) {
                if (hero == null || string.IsNullOrEmpty(hero.id) ||
                    !value.profiles.ContainsKey(hero.profile) ||
                    hero.cooldowns == null || hero.cooldowns.Length != 5 ||
                    hero.factors == null || hero.factors.Length != 5)
                    throw new InvalidOperationException(
                        "4v4 kahraman yetenek tablosu geçersiz.");
                for (int slot = 0; slot < 5; slot++) {
                    if (!BradazaSourceCombatR76212.Finite(hero.cooldowns[slot]) ||
                        hero.cooldowns[slot] < 0f ||
                        !BradazaSourceCombatR76212.Finite(hero.factors[slot]) ||
                        hero.factors[slot] < -1f)
                        throw new InvalidOperationException(
                            "4v4 bekleme süresi/hasar katsayısı geçersiz: " + hero.id);
                }
                value.heroes.Add(hero.id, hero);
            }
            // "*" is required because Hero falls back to it for every unknown id.
            if (!value.heroes.ContainsKey("*"))
                throw new InvalidOperationException(
                    "4v4 genel kahraman profili eksik.");
            foreach (BradazaMobaSourceUnitR76212 unit in data.units) {
                if (unit == null || string.IsNullOrEmpty(unit.role) ||
                    !value.profiles.ContainsKey(unit.profile))
                    throw new InvalidOperationException(
                        "4v4 birim profili geçersiz.");
                value.units.Add(unit.role, unit);
            }
            // Kept as an array in file order; Infantry returns the first match, so earlier
            // identities win.
            value.identities = data.identities ?? Array.Empty<BradazaMobaSourceIdentityR76212>();
            foreach (BradazaMobaSourceIdentityR76212 identity in value.identities) {
                if (identity == null || string.IsNullOrEmpty(identity.id) ||
                    !value.profiles.ContainsKey(identity.profile) ||
                    identity.roles == null)
                    throw new InvalidOperationException("4v4 kaynak kimlik eşlemesi geçersiz.");
                foreach (string role in identity.roles)
                    if (!value.units.ContainsKey(role))
                        throw new InvalidOperationException(
                            "4v4 kaynak birim rolü bulunamadı: " + role);
            }
            foreach (BradazaWorldSourceBindingR76212 binding in
                     data.world ?? Array.Empty<BradazaWorldSourceBindingR76212>()) {
                if (binding == null || string.IsNullOrEmpty(binding.id) ||
                    !value.profiles.ContainsKey(binding.profile))
                    throw new InvalidOperationException(
                        "Dünya karakterinin kaynak denge profili geçersiz.");
                value.world.Add(binding.id, binding);
            }
            return value;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown id; callers pass ids that Parse checked.
        /// </summary>
        public BradazaSourceProfileR76212 Profile(string id) { return profiles[id]; }
        /// <summary>
        /// Returns null instead of throwing, which lets BindWorldUnit report false.
        /// </summary>
        public BradazaWorldSourceBindingR76212 World(string id) {
            return id != null && world.TryGetValue(id, out BradazaWorldSourceBindingR76212 value)
                ? value : null;
        }

        public BradazaMobaSourceUnitR76212 Unit(string role) {
            if (role != null && units.TryGetValue(role, out
                    BradazaMobaSourceUnitR76212 value)) return value;
            throw new InvalidOperationException("4v4 için tanımsız birim rolü: " + role);
        }

        /// <summary>
        /// Unknown ids get the "*" row, with known reporting which case applied; id must be
        /// non-null, which Canonical ensures.
        /// </summary>
        public BradazaMobaSourceHeroR76212 Hero(string id, out bool known) {
            known = heroes.TryGetValue(id, out BradazaMobaSourceHeroR76212 value);
            return known ? value : heroes["*"];
        }

        /// <summary>
        /// Returns null for a blank source. Only identities that list the role are considered
        /// (ordinal role match). Example: Reenroll passes role "boss_lugorid" with source
        /// "Lungorthin", which matches an identity with that id token or alias.
        /// </summary>
        public BradazaSourceProfileR76212 Infantry(string role, string source) {
            if (string.IsNullOrWhiteSpace(source)) return null;
            source = source.Trim();
            foreach (BradazaMobaSourceIdentityR76212 identity in identities) {
                if (Array.IndexOf(identity.roles, role) < 0) continue;
                bool matched = HasIdToken(source, identity.id);
                foreach (string alias in identity.aliases ?? Array.Empty<string>())
                    matched = matched ||
                        string.Equals(source, alias, StringComparison.OrdinalIgnoreCase);
                if (matched) return profiles[identity.profile];
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive search for id bounded by string ends or non-alphanumeric characters.
        /// Example: "Pike" matches in "Elite_Pike_2" because '_' is not a letter or digit, but not
        /// in "Pikeman".
        /// </summary>
        private static bool HasIdToken(string value, string id) {
            for (int start = value.IndexOf(id, StringComparison.OrdinalIgnoreCase);
                 start >= 0;
                 start = value.IndexOf(id, start + 1, StringComparison.OrdinalIgnoreCase)) {
                int end = start + id.Length;
                if ((start == 0 || !char.IsLetterOrDigit(value[start - 1])) &&
                    (end == value.Length || !char.IsLetterOrDigit(value[end])))
                    return true;
            }
            return false;
        }
    }
}
