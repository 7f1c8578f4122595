/*
 * Resolves, inside a source prefab, the one animator whose skeleton, mesh and controller clips fit
 * the spider character, and attaches balance profiles to every Combatant in the loaded scenes. The
 * static resolver first collects spider definitions from NPC and animation-driver components plus
 * an optional hint. It then tests each animator in turn for rig paths, a controller, unique clip
 * names and the required clips. The balance component is created before the first scene loads and
 * keeps a single instance. It resolves actors from the combat hook event, from a half-second scan
 * and from its public static calls, and stamps each bound actor with a private owner token.
 * Entries are released when a match takes the actor or when the component shuts down.
 */
using System.Collections.Generic;
using System.Linq;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    public static class BradazaSpiderSourceR762271
    {
        /// <summary>
        /// ValidateClips requires these clip names verbatim in the controller; only Bite can
        /// instead be met by the definition's attackClipA.
        /// </summary>
        public const string Bite = "MUSHELOB_ATKA_cef0fe53";
        public const string Cast = "MUSHELOB_SPCA_656ed1d9";
        public const string TunnelEnter = "MUSHELOB_TUNA_8e93241c";
        public const string TunnelExit = "MUSHELOB_TUNB_ba28bccd";
        /// <summary>
        /// Base path under the animator's transform; HasSpiderRig appends the head and leg bone
        /// chains to it.
        /// </summary>
        private const string Neck = "ROOTTRANSFORM/ROOTDUMMY/B_NECK";
        /// <summary>
        /// Accepts the bare id and the R27_-prefixed form; a null id compares unequal, so a missing
        /// hint never counts as a spider.
        /// </summary>
        public static bool IsSpider(string id) { return id == "K02" || id == "R27_K02"; }
        /// <summary>
        /// Returns true with one Binding or false with problem text. Definitions are gathered
        /// first, then animators, then each animator is validated. Animators with their own
        /// controller win over animators that borrow controllerHint.
        /// </summary>
        public static bool TryResolve(GameObject root, BradazaCharacterDefinitionR27 definitionHint, RuntimeAnimatorController controllerHint, out Binding result, out string problem)
        {
            result = null; problem = null; if (root == null) { problem = "K02 kaynak prefabı boş."; return false; }
            var drivers = root.GetComponentsInChildren<BradazaCharacterAnimationsR27>(true);
            // wrongHint notes that some definition found on the prefab has another id; it aborts
            // resolution only when no spider definition was found at all.
            List<BradazaCharacterDefinitionR27> hints = new List<BradazaCharacterDefinitionR27>(); bool wrongHint = false;
            foreach (var npc in root.GetComponentsInChildren<BradazaCharacterNpcR27>(true)) AddDefinition(npc.Definition, hints, ref wrongHint);
            foreach (var driver in drivers) AddDefinition(driver.Definition, hints, ref wrongHint);
            // A prefab naming another character is rejected before the hint is consulted, so a
            // spider definitionHint cannot rescue it.
            if (hints.Count == 0 && wrongHint) { problem = "Kaynak karakter K02 değil; farklı karaktere örümcek animasyonu bağlanmadı."; return false; }
            // The hint is appended last, so definitions found on the prefab are tried before it
            // during validation.
            if (IsSpider(definitionHint != null ? definitionHint.characterId : null) && !hints.Contains(definitionHint)) hints.Add(definitionHint);
            if (hints.Count == 0) { problem = "K02 karakter tanımı yok: animasyon sürücüsü, NPC ve K02 katalog tanımı boş."; return false; }
            // Driver animators go in first, then every Animator under the root. AddAnimator drops
            // duplicates and animators outside the root, so each animator appears once, in
            // driver-first order.
            List<Animator> animators = new List<Animator>(); foreach (var driver in drivers) AddAnimator(root, driver.Animator, animators); foreach (var animator in root.GetComponentsInChildren<Animator>(true)) AddAnimator(root, animator, animators);
            if (animators.Count == 0) { problem = "K02 hiyerarşisinde Animator yok."; return false; }
            var rejected = new List<string>(); Binding sceneController = null, projectController = null; bool manySceneControllers = false, manyProjectControllers = false;
            foreach (var animator in animators)
            {
                // rejected keeps one reason per skipped animator and is reported only when neither
                // category yields a unique winner.
                if (!HasSpiderRig(animator)) { rejected.Add(animator.name + ": K02 kafa/bacak iskeleti veya görünür mesh yok"); continue; }
                // An animator without its own controller is treated as a scene asset and borrows
                // controllerHint.
                bool sceneAsset = animator.runtimeAnimatorController == null;
                var controller = sceneAsset ? controllerHint : animator.runtimeAnimatorController;
                if (controller == null) { rejected.Add(animator.name + ": Animator Controller yok"); continue; }
                AnimationClip[] clips; string read;
                if (!ReadClips(controller, out clips, out read)) { rejected.Add(animator.name + ": " + read); continue; }
                Binding candidate = null;
                // The first hint whose clip requirements pass wins; if none pass, read holds the
                // failure text of the last hint tried.
                foreach (var hint in hints) { if (ValidateClips(clips, hint, out read)) { candidate = new Binding { Animator = animator, Controller = controller, Clips = clips, Definition = hint }; break; } }
                if (candidate == null) { rejected.Add(animator.name + ": " + read); continue; }
                // Only the first valid candidate per category is kept; a second valid animator in
                // the same category sets the matching many-flag instead of replacing it.
                if (!sceneAsset) { if (projectController != null && projectController.Animator != animator) manyProjectControllers = true; else projectController = candidate; }
                else { if (sceneController != null && sceneController.Animator != animator) manySceneControllers = true; else sceneController = candidate; }
            }
            // Example: one project candidate plus one scene candidate returns the project one. Two
            // project candidates fail even with a single scene candidate, because the next line
            // needs projectController to be null.
            if (projectController != null && !manyProjectControllers) { result = projectController; return true; }
            if (projectController == null && sceneController != null && !manySceneControllers) { result = sceneController; return true; }
            // The ambiguity message takes precedence over the collected rejection reasons.
            problem = manyProjectControllers || manySceneControllers ? "K02 kaynağında birden fazla uygun iskelet var; doğru model prefabı seçilmeli." : "K02 bağlantısı çözülemedi. " + string.Join(" | ", rejected.ToArray());
            return false;
        }
        /// <summary>
        /// Null definitions are ignored, and a non-spider one only raises the flag without being
        /// added. Duplicates are stored once.
        /// </summary>
        private static void AddDefinition(BradazaCharacterDefinitionR27 value, List<BradazaCharacterDefinitionR27> values, ref bool wrongIdentity) { if (value == null) return; if (!IsSpider(value.characterId)) { wrongIdentity = true; return; } if (!values.Contains(value)) values.Add(value); }
        private static void AddAnimator(GameObject root, Animator value, List<Animator> values)
        {
            // Accepts the root itself or any descendant, so driver-referenced animators living
            // outside the prefab are filtered out.
            if (value != null && (value.transform == root.transform || value.transform.IsChildOf(root.transform)) && !values.Contains(value)) values.Add(value);
        }
        private static bool HasSpiderRig(Animator animator)
        {
            Transform node = animator.transform;
            // All three bone chains must exist below the animator's own transform; a slash path in
            // Transform.Find walks exact child names, so a renamed or reparented bone fails the
            // check.
            if (node.Find(Neck + "/B_HEAD/B_ANTENNAE01") == null || node.Find(Neck + "/BAT_LEG01/BAT_LEG02/BAT_LEG03") == null || node.Find(Neck + "/BAT_LEG22/BAT_LEG23/BAT_LEG24") == null) return false;
            // At least one skinned mesh with vertices must also exist below the animator, inactive
            // children included.
            foreach (var skinned in animator.GetComponentsInChildren<SkinnedMeshRenderer>(true)) if (skinned.sharedMesh != null && skinned.sharedMesh.vertexCount > 0) return true;
            return false;
        }
        private static bool ReadClips(RuntimeAnimatorController controller, out AnimationClip[] clips, out string problem)
        {
            // Ordinal map keyed by clip name. Repeats of the same clip object merge, but two
            // different clips sharing a name fail the read, because lookups by name would be
            // ambiguous.
            Dictionary<string, AnimationClip> values = new Dictionary<string, AnimationClip>(System.StringComparer.Ordinal); problem = null;
            foreach (var value in controller.animationClips ?? new AnimationClip[0])
            {
                // Null, zero-length and unnamed clips are dropped, so they can never satisfy a
                // requirement.
                if (value == null || value.length <= 0f || string.IsNullOrEmpty(value.name)) continue;
                AnimationClip existing; if (values.TryGetValue(value.name, out existing) && existing != value) { clips = null; problem = "Aynı isimde farklı animasyon klipleri: " + value.name; return false; }
                values[value.name] = value;
            }
            // Sorting by ordinal name makes the returned array and WalkClip's prefix search
            // independent of the controller's clip order.
            clips = new AnimationClip[values.Count]; values.Values.CopyTo(clips, 0); System.Array.Sort(clips, (a, b) => string.CompareOrdinal(a.name, b.name)); return true;
        }
        /// <summary>
        /// A null or empty name never matches, so an unset definition field counts as missing.
        /// </summary>
        private static bool Contains(AnimationClip[] clips, string name) { return !string.IsNullOrEmpty(name) && System.Array.Exists(clips, c => c.name == name); }
        public static string WalkClip(AnimationClip[] clips, BradazaCharacterDefinitionR27 definition)
        {
            // The configured walkClip is used only if it is present and has a walk or run prefix.
            // Otherwise the walk prefix is searched across all sorted clips before the run prefix.
            // Example: with walkClip unset and clips MUSHELOB_RUN_a and MUSHELOB_WLK_b, the result
            // is MUSHELOB_WLK_b.
            string configured = definition.walkClip; if (Contains(clips, configured) && (configured.StartsWith("MUSHELOB_WLK", System.StringComparison.Ordinal) || configured.StartsWith("MUSHELOB_RUN", System.StringComparison.Ordinal))) return configured;
            foreach (string prefix in new[] { "MUSHELOB_WLK", "MUSHELOB_RUN" }) foreach (var clip in clips) if (clip.name.StartsWith(prefix, System.StringComparison.Ordinal)) return clip.name;
            return null;
        }
        /// <summary>
        /// Collects every missing requirement instead of stopping at the first, so the problem text
        /// lists all gaps at once.
        /// </summary>
        private static bool ValidateClips(AnimationClip[] clips, BradazaCharacterDefinitionR27 definition, out string problem)
        {
            problem = null; var missing = new List<string>();
            if (!Contains(clips, definition.idleClip)) missing.Add("bekleme: " + definition.idleClip);
            if (!Contains(clips, definition.deathClip)) missing.Add("ölüm: " + definition.deathClip);
            // Passes if either the fixed bite clip or attackClipA exists; the message still names
            // the fixed clip.
            if (!Contains(clips, Bite) && !Contains(clips, definition.attackClipA)) missing.Add("ısırık: " + Bite);
            if (!Contains(clips, Cast)) missing.Add("zehir/ağ: " + Cast);
            if (!Contains(clips, TunnelEnter)) missing.Add("tünel girişi: " + TunnelEnter);
            if (!Contains(clips, TunnelExit)) missing.Add("tünel çıkışı: " + TunnelExit);
            if (WalkClip(clips, definition) == null) missing.Add("yürüme/koşma");
            if (missing.Count == 0) return true;
            problem = "Controller içinde gerekli klip eksik: " + string.Join(", ", missing.ToArray()); return false;
        }
        /// <summary>
        /// Clips holds the deduplicated, sorted array from ReadClips, and Definition holds the hint
        /// that passed validation.
        /// </summary>
        public sealed class Binding { public Animator Animator; public RuntimeAnimatorController Controller; public AnimationClip[] Clips; public BradazaCharacterDefinitionR27 Definition; }
    }

    /// <summary>
    /// The negative execution order runs this component's Awake, Start and LateUpdate ahead of
    /// components at the default order.
    /// </summary>
    [DefaultExecutionOrder(-160), DisallowMultipleComponent]
    public sealed class BradazaWorldSourceBalanceR76212 : MonoBehaviour
    {
        /// <summary>
        /// The single live instance; Awake destroys any other copy.
        /// </summary>
        private static BradazaWorldSourceBalanceR76212 instance;
        /// <summary>
        /// Token stamped on every actor this component balances; actors carrying a different owner
        /// are left untouched.
        /// </summary>
        private readonly object owner = new object();
        /// <summary>
        /// Keyed by Combatant; an entry records what the actor was bound as, so repeated
        /// resolutions can skip unchanged actors.
        /// </summary>
        private readonly Dictionary<Combatant, Entry> entries = new Dictionary<Combatant, Entry>();
        /// <summary>
        /// Reentrancy guard: if resolving an actor raises the hook event for that same actor, the
        /// nested call returns at once.
        /// </summary>
        private readonly HashSet<Combatant> resolving = new HashSet<Combatant>();
        /// <summary>
        /// Reused buffer for destroyed keys, because the dictionary cannot be modified while it is
        /// enumerated.
        /// </summary>
        private readonly List<Combatant> retired = new List<Combatant>();
        private BradazaMobaSourceDatabaseR76212 database;
        private bool closing;
        /// <summary>
        /// Uses unscaled time, so scans continue while timeScale is zero.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Null when there is no instance or it is closing, so callers cannot hand actors to an
        /// owner that is shutting down.
        /// </summary>
        internal static object ResumeOwnerR76212 { get { return instance != null && !instance.closing ? instance.owner : null; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { if (instance == null) return; var closing = instance; closing.Shutdown(); Destroy(closing.gameObject); instance = null; }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install() { if (instance != null) return; GameObject go = new GameObject("Bradaza_Ortak_Denge_R76212"); go.AddComponent<BradazaWorldSourceBalanceR76212>(); }

        private void Awake()
        {
            if (instance != null && instance != this) { Destroy(gameObject); return; }
            // The database is read once here, and every later profile lookup goes through this
            // reference.
            instance = this; DontDestroyOnLoad(gameObject); database = BradazaMobaSourceBalanceR76212.DatabaseR76212;
            // Routes actors announced by combat code into Ensure; Shutdown removes this
            // subscription.
            BradazaSourceCombatR76212.EnsureActorR76212 += Ensure;
        }
        /// <summary>
        /// First scan runs after all Awakes; later scans are driven from LateUpdate.
        /// </summary>
        private void Start() { Scan(); }

        /// <summary>
        /// Removes the actor's entry and hands cooldown state to nextOwner when one is given;
        /// actors without an entry are ignored.
        /// </summary>
        public static void DetachForMatch(Combatant actor, object nextOwner = null) { if (instance != null && actor != null) instance.Release(actor, nextOwner); }
        public static void Resume(Combatant actor) { if (instance != null && !instance.closing) instance.Ensure(actor); }
        /// <summary>
        /// The summoner is resolved first, and the summon is bound only if this instance owns the
        /// summoner. Summon entries are flagged, so Scan and Ensure do not re-resolve them.
        /// </summary>
        public static void RegisterSummon(Combatant summoner, Combatant actor, bool tree)
        {
            if (instance == null || instance.closing || summoner == null || actor == null) return;
            instance.Ensure(summoner);
            if (summoner.SourceBalanceOwnerR76212 != instance.owner) return;
            instance.BindRole(actor, tree ? "summon_tree" : "summon_dead", null, true);
        }
        /// <summary>
        /// Trims, then strips the prefix regardless of case; for example " r31_abc " becomes "abc",
        /// and null becomes "", which Resolve treats as no hero.
        /// </summary>
        private static string Canonical(string id) { id = (id ?? "").Trim(); return id.StartsWith("R31_", System.StringComparison.OrdinalIgnoreCase) ? id.Substring(4) : id; }

        private void Ensure(Combatant actor)
        {
            // Skips actors outside a valid scene, such as prefab assets, and actors without stats.
            if (closing || actor == null || actor.Stats == null || !actor.gameObject.scene.IsValid()) return;
            if (actor.SourceBalanceOwnerR76212 != null && actor.SourceBalanceOwnerR76212 != owner) return;
            // Inactive actors are not resolved, and an actor already being resolved is not entered
            // twice.
            if (!actor.gameObject.activeInHierarchy || !resolving.Add(actor)) return;
            try {
            Entry existing;
            // A summon keeps its binding while owner and Stats object are unchanged; a replaced
            // Stats object triggers a full resolve.
            if (entries.TryGetValue(actor, out existing) && existing.summon && actor.SourceBalanceOwnerR76212 == owner && existing.stats == actor.Stats) return;
            Resolve(actor);
            }
            finally { resolving.Remove(actor); }
        }

        /// <summary>
        /// Picks a category in fixed priority: match unit, match bot, jungle boss, power unit, then
        /// player hero, world boss, catalogued NPC, world creature, dragon, and finally defense
        /// class. Hero summons return early and are left to RegisterSummon. In an active match,
        /// match actors are registered with the match balance instead of bound here.
        /// </summary>
        private void Resolve(Combatant actor)
        {
            BradazaMobaUnitR765 unit = actor.GetComponent<BradazaMobaUnitR765>();
            if (unit != null && unit.Match != null) {
                // Core first, then structures (inner tower or tower), giant and ranged archer;
                // anything else is melee.
                string role = unit.IsCore ? "core" : unit.IsStructure ? unit.Inner ? "inner_tower" : "tower" : unit.IsGiant ? "giant" : unit.RangedR7617 ? "archer" : "melee";
                if (BradazaMobaSourceBalanceR76212.ActiveR76212(unit.Match)) BradazaMobaSourceBalanceR76212.RegisterUnit(unit.Match, actor, role, unit.SourceIdentityR76212);
                else BindRole(actor, role, unit.SourceIdentityR76212);
                return; }
            BradazaMobaHeroBotR768 bot = actor.GetComponent<BradazaMobaHeroBotR768>();
            // Bots outside an active match fall through to the player and generic checks below.
            if (bot != null && bot.Practice != null && bot.Practice.Match != null && BradazaMobaSourceBalanceR76212.ActiveR76212(bot.Practice.Match)) {
                if (bot.Card != null) BradazaMobaSourceBalanceR76212.RegisterHero(bot.Practice.Match, actor, bot.Card.id);
                return; }
            BradazaMobaLugoridR7611 lugorid = actor.GetComponent<BradazaMobaLugoridR7611>();
            if (lugorid != null && lugorid.Jungle != null && lugorid.Jungle.Practice != null && lugorid.Jungle.Practice.Match != null) {
                BradazaMobaMatchR765 match = lugorid.Jungle.Practice.Match;
                if (BradazaMobaSourceBalanceR76212.ActiveR76212(match)) BradazaMobaSourceBalanceR76212.RegisterUnit(match, actor, "boss_lugorid", "Lungorthin");
                else BindRole(actor, "boss_lugorid", "Lungorthin");
                return; }
            BradazaMobaPowerUnitR7619 power = actor.GetComponent<BradazaMobaPowerUnitR7619>();
            if (power != null && power.Manager != null && power.Manager.Practice != null && power.Manager.Practice.Match != null && power.Ticket != null) {
                BradazaMobaMatchR765 powerMatch = power.Manager.Practice.Match;
                // The role comes from the lower-cased enum name, so a kind named Shield would
                // yield "power_shield".
                string role = "power_" + power.Power.Kind.ToString().ToLowerInvariant();
                if (BradazaMobaSourceBalanceR76212.ActiveR76212(powerMatch)) BradazaMobaSourceBalanceR76212.RegisterUnit(powerMatch, actor, role, power.SourceIdentityR76212);
                else BindRole(actor, role, power.SourceIdentityR76212);
                return; }
            if (actor.GetComponent<BradazaHeroSummonR31>() != null) return;
            var playerRoster = actor.GetComponent<Bradaza.Player.HeroRosterController>();
            // The roster's current hero takes precedence over the player card; if both are
            // missing, the id is empty and hero binding is skipped.
            var player = actor.GetComponent<BradazaHeroPlayerR31>(); string heroId = Canonical(playerRoster?.CurrentHero?.HeroId ?? player?.Card?.id);
            if (heroId.Length > 0) { BindHero(actor, heroId); return; }
            if (actor.GetComponent<Bradaza.Enemies.LungorthinNpc>() != null) { BindRole(actor, "boss_lugorid", "Lungorthin"); return; }
            var npc = actor.GetComponent<BradazaCharacterNpcR27>(); string npcCharacter = npc != null ? npc.CharacterId : null;
            // Without an NPC id, the definition of the first animation driver in the children is
            // used, inactive ones included.
            if (string.IsNullOrEmpty(npcCharacter)) npcCharacter = actor.GetComponentInChildren<BradazaCharacterAnimationsR27>(true)?.Definition?.characterId;
            BradazaWorldSourceBindingR76212 world = database.World(npcCharacter);
            if (world != null)
            {
                // The key ties the entry to the character id, so rescans with the same id and
                // Stats object do not rebind.
                string key = "npc:" + npcCharacter; if (AlreadyBound(actor, key)) return;
                var profile = database.Profile(world.profile);
                // Dynamic flags take the actor's current value as the base and zero that growth.
                // Example: dynamicHealth with MaxHealth 800 gives baseHealth 800 and
                // healthPerLevel 0, while attack keeps the profile's values.
                if (world.dynamicHealth || world.dynamicAttack) profile = Copy(profile, key, world.dynamicHealth ? actor.Stats.MaxHealth : profile.baseHealth, world.dynamicAttack ? actor.Stats.AttackDamage : profile.baseAttack, world.dynamicHealth ? 0f : profile.healthPerLevel, world.dynamicAttack ? 0f : profile.attackPerLevel);
                Bind(actor, key, profile);
                return;
            }
            Bradaza.Enemies.BradazaWorldCreatureNpcR22 creature = actor.GetComponent<Bradaza.Enemies.BradazaWorldCreatureNpcR22>();
            if (creature != null) { BindRole(actor, creature.Kind == Bradaza.Enemies.BradazaWorldCreatureKindR22.Tree ? "world_tree" : "world_stone", null); return; }
            if (actor.GetComponent<Bradaza.Enemies.FlyingDragonNpc>() != null) { BindRole(actor, "world_dragon", null); return; }
            // Fallback by defense class; any class other than tree, stone or undead maps to
            // world_normal.
            string fallback = actor.DefenseClass == BradazaDefenseClassR11.Tree ? "world_tree" : actor.DefenseClass == BradazaDefenseClassR11.Stone ? "world_stone" : actor.DefenseClass == BradazaDefenseClassR11.Undead ? "world_undead" : "world_normal";
            BindRole(actor, fallback, null);
        }

        /// <summary>
        /// An entry counts only while key, Stats object and owner all still match; a swapped Stats
        /// object or foreign owner forces rebinding.
        /// </summary>
        private bool AlreadyBound(Combatant actor, string key) { Entry entry; return entries.TryGetValue(actor, out entry) && entry.key == key && entry.stats == actor.Stats && actor.SourceBalanceOwnerR76212 == owner; }
        private Entry Bind(Combatant actor, string key, BradazaSourceProfileR76212 profile, bool summon = false)
        {
            // Switching to a different key first clears the previous hero skill balance, with
            // restoreCooldowns false.
            Entry previous; if (entries.TryGetValue(actor, out previous) && previous.key != key) ClearSkills(actor, null, false);
            // Stamps owner and profile on the actor, then lets the skills component refresh from
            // them.
            actor.SetSourceBalanceR76212(owner, profile); actor.GetComponent<Bradaza.Characters.R27.BradazaCharacterSkillsR29>()?.RefreshSourceBalanceR76212();
            Entry entry = new Entry { actor = actor, key = key, stats = actor.Stats, summon = summon }; entries[actor] = entry; return entry;
        }
        private void BindHero(Combatant actor, string id)
        {
            string key = "hero:" + id;
            // Database lookups happen only when the hero is not already bound; skills are applied
            // on every call either way.
            if (!AlreadyBound(actor, key)) { bool old; var hero = database.Hero(id, out old); var entry = Bind(actor, key, database.Profile(hero.profile)); entry.hero = hero; entry.heroId = id; }
            // Running on every call lets LateUpdate keep cooldowns and factors in force each
            // frame.
            ApplySkills(entries[actor]);
        }
        private void ApplySkills(Entry entry)
        {
            if (entry.actor == null || entry.hero == null) return;
            var player = entry.actor.GetComponent<BradazaHeroPlayerR31>();
            // Cooldowns and factors are applied only while the player's card still matches the
            // bound id, compared case-insensitively after Canonical; otherwise only cooldowns
            // reach the AbilityController.
            if (player?.Card != null && string.Equals(Canonical(player.Card.id), entry.heroId, System.StringComparison.OrdinalIgnoreCase)) player.ApplySourceBalanceR76212(owner, entry.hero.cooldowns, entry.hero.factors);
            else entry.actor.GetComponent<AbilityController>()?.ApplySourceCooldownsR76212(owner, entry.hero.cooldowns);
        }
        private void BindRole(Combatant actor, string role, string identity, bool summon = false)
        {
            // Identity is part of the key, so one role with different identities binds separately;
            // a null identity leaves a trailing colon.
            string key = "role:" + role + ":" + identity; if (AlreadyBound(actor, key)) return;
            var unit = database.Unit(role);
            var profile = database.Profile(unit.profile);
            // An infantry profile, when present, replaces the role's profile.
            BradazaSourceProfileR76212 infantry = database.Infantry(role, identity), selected = infantry ?? profile;
            // preserveStats keeps the actor's current health and attack. Infantry without
            // preserveStats takes its bases from the role profile, not the infantry one. Growth is
            // zeroed in both cases.
            if (unit.preserveStats || infantry != null) selected = Copy(selected, key, unit.preserveStats ? actor.Stats.MaxHealth : profile.baseHealth, unit.preserveStats ? actor.Stats.AttackDamage : profile.baseAttack, 0f, 0f);
            Bind(actor, key, selected, summon);
        }

        private static BradazaSourceProfileR76212 Copy(BradazaSourceProfileR76212 source, string id, float hp, float attack, float hpGrowth, float attackGrowth)
        {
            // The role or NPC key is appended to the source id; health is clamped to at least 1
            // and attack to at least 0, and the other fields come from source.
            return new BradazaSourceProfileR76212 { id = source.id + ":" + id, label = source.label, sourceObject = source.sourceObject, armorName = source.armorName, baseHealth = Mathf.Max(1f, hp), baseAttack = Mathf.Max(0f, attack), healthPerLevel = hpGrowth, attackPerLevel = attackGrowth, defaultAttack = source.defaultAttack, armor = source.armor, attackScalars = source.attackScalars };
        }
        /// <summary>
        /// With a next owner, cooldowns are transferred rather than restored; restoreCooldowns only
        /// matters when there is no next owner.
        /// </summary>
        private void ClearSkills(Combatant actor, object nextOwner = null, bool restoreCooldowns = true)
        {
            var player = actor.GetComponent<BradazaHeroPlayerR31>();
            if (nextOwner != null) player?.TransferSourceCooldownsR76212(owner, nextOwner);
            player?.ClearSourceBalanceR76212(owner, nextOwner == null && restoreCooldowns);
            var ability = actor.GetComponent<AbilityController>();
            // Ability cooldowns are cleared when there is no next owner or when the transfer
            // reports false.
            if (!(nextOwner != null && ability != null && ability.TransferSourceCooldownsR76212(owner, nextOwner))) ability?.ClearSourceCooldownsR76212(owner);
        }
        /// <summary>
        /// Only actors with an entry are released; the finally block clears the owner stamp even if
        /// skill cleanup throws.
        /// </summary>
        private void Release(Combatant actor, object nextOwner = null)
        { if (!entries.Remove(actor)) return; try { ClearSkills(actor, nextOwner); } finally { actor.ClearSourceBalanceR76212(owner); actor.GetComponent<Bradaza.Characters.R27.BradazaCharacterSkillsR29>()?.RefreshSourceBalanceR76212(); } }
        private void Scan()
        {
            if (closing) return;
            // The next scan is scheduled before this one runs.
            nextScan = Time.unscaledTime + 0.5f;
            foreach (var actor in FindObjectsByType<Combatant>())
            {
                if (actor == null || actor.Stats == null) continue;
                // Actors owned elsewhere and flagged summons are skipped, as in Ensure.
                if (actor.SourceBalanceOwnerR76212 != null && actor.SourceBalanceOwnerR76212 != owner) continue;
                Entry existing;
                if (entries.TryGetValue(actor, out existing) && existing.summon) continue;
                if (!resolving.Add(actor)) continue;
                try { Resolve(actor); } finally { resolving.Remove(actor); }
            }
        }
        /// <summary>
        /// Scans on schedule, reapplies hero skills every frame and drops entries whose actor has
        /// been destroyed.
        /// </summary>
        private void LateUpdate()
        {
            if (closing) return;
            if (Time.unscaledTime >= nextScan) Scan();
            retired.Clear();
            foreach (var pair in entries)
            {
                // A destroyed Unity object compares equal to null but stays a dictionary key, so
                // it is collected here and removed after the loop.
                if (pair.Key == null) { retired.Add(pair.Key); continue; }
                if (pair.Value.hero != null) ApplySkills(pair.Value);
            }
            foreach (var actor in retired) entries.Remove(actor);
        }
        /// <summary>
        /// Idempotent; it unsubscribes first so no new actors arrive, then releases actors from a
        /// copy of the values, because Release removes entries.
        /// </summary>
        private void Shutdown()
        { if (closing) return;
            closing = true; BradazaSourceCombatR76212.EnsureActorR76212 -= Ensure;
            // Each failure is logged on its own, so one bad actor does not stop the rest from
            // being released.
            foreach (var entry in new List<Entry>(entries.Values)) if (entry.actor != null) { try { Release(entry.actor); } catch (System.Exception exception) { Debug.LogException(exception); } }
            entries.Clear(); if (instance == this) instance = null; }
        /// <summary>
        /// Disabling counts as a full shutdown: closing stays true, so a re-enabled component no
        /// longer balances actors.
        /// </summary>
        private void OnDisable() { Shutdown(); }
        private void OnDestroy() { Shutdown(); }

        /// <summary>
        /// stats records the Stats object at bind time for change checks, and summon marks entries
        /// that Scan and Ensure must leave alone.
        /// </summary>
        private sealed class Entry { public Combatant actor; public string key, heroId; public BradazaMobaSourceHeroR76212 hero; public ActorStats stats; public bool summon; }
    }
}
