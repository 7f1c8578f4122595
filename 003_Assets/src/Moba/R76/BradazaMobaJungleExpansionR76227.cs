/*
 * Runs a jungle boss objective for a live practice match, and does nothing while a network session
 * is set. Update starts a session on the first live frame and waits for the navigation graph. It
 * then checks that both bases and both entrances can walk to the camp, and launches the Spawn
 * coroutine at match time 01:30. Each kill schedules the next spawn 180 seconds later. Defeated
 * works out which side landed the last hit, pays that side through Rewards when all four slots are
 * filled, and refreshes hero progression. SyncBuffs then copies the side's timed speed buff onto
 * seated actors. A stored Problem stops the loop until the next session start, and EndSession
 * removes any pending or live boss and every applied buff.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bradaza.Core;
using Bradaza.Combat;
using Bradaza.Characters.R27;
using Bradaza.Combat.R40;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// R76.20.27 resmi orman genişlemesi: Örümcek kampı, iki giriş, Lugoid oyuncu
    /// canavarı ve takım ödülü.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaJungleExpansionR76227 : MonoBehaviour
    {
        public UnityEngine.GameObject spiderPrefab;
        public BradazaCharacterDefinitionR27 spiderDefinition;
        public RuntimeAnimatorController spiderController;
        [Header("Build'e dahil edilen boss kaynakları")]
        public UnityEngine.GameObject lugoridPrefab;
        public AnimationClip entIdleClip;
        public AnimationClip entMoveClip;
        public AnimationClip entAttackClip;
        public Transform camp;
        /// <summary>
        /// Needs exactly two entries, and the index is the side: ValidateRoutes checks entrances[0]
        /// for side 0 and entrances[1] for side 1.
        /// </summary>
        public Transform[] entrances = Array.Empty<Transform>();
        public Sprite strideIcon;
        [Serializable] public sealed class SavedProp { public Transform target; public Vector3 position; public bool active; }
        [Serializable] public sealed class SavedMesh { public MeshFilter filter; public Mesh original; }
        [HideInInspector] public List<SavedProp> changedProps = new List<SavedProp>();
        [HideInInspector] public List<SavedMesh> changedMeshes = new List<SavedMesh>();
        [HideInInspector] public Mesh originalGround, generatedGround;
        [HideInInspector] public Texture2D originalMinimap;
        [HideInInspector] public Transform scenery;
        /// <summary>
        /// Begun at each session start and finished in EndSession; it answers how much buff time a
        /// side has left and produces payout receipts.
        /// </summary>
        public readonly BradazaSpiderObjectiveRulesR76227 Rewards = new BradazaSpiderObjectiveRulesR76227();
        /// <summary>
        /// Serves as both the effect id and the status source key, so Remove in SyncBuffs and
        /// EndSession finds the same entry Apply created.
        /// </summary>
        private const string BuffKey = "R76227_SpiderStride";
        /// <summary>
        /// Maps each buffed actor to the absolute Time.time its buff ends; it lets SyncBuffs skip
        /// unchanged buffs and lets teardown find every actor to clean.
        /// </summary>
        private readonly Dictionary<Combatant, float> appliedEnds = new Dictionary<Combatant, float>();
        /// <summary>
        /// Scratch list so entries can be removed from appliedEnds after its enumeration has
        /// finished, not during it.
        /// </summary>
        private readonly List<Combatant> stale = new List<Combatant>();
        /// <summary>
        /// Reused buffer that Navigation.Route fills with node indices.
        /// </summary>
        private readonly List<int> route = new List<int>();
        private bool started, spawning, routesValidated, navigationWarningSent;
        /// <summary>
        /// Reset to 0 per session and incremented once per spawn attempt that reaches Initialize;
        /// Defeated ignores victims whose Life differs.
        /// </summary>
        private int life;
        private float spawnAt, nextSync, navigationDeadline;
        private GameObject pending;
        private Coroutine spawnRoutine;
        public BradazaMobaPracticeR768 Practice { get; private set; }
        public BradazaMobaSpiderR76227 Boss { get; private set; }
        public bool Live => started && !NetworkSession && Practice != null && Practice.Live;
        public float BuffRemaining(int side) => Live ? Rewards.Remaining(side, Time.time) : 0f;
        /// <summary>
        /// One above the larger team id, so it never equals either side; teams 1 and 2 give 3.
        /// Falls back to 1003 before Practice is found.
        /// </summary>
        public int NeutralTeam => Practice != null
            ? Math.Max(Practice.Match.Team(0), Practice.Match.Team(1)) + 1
            : 1003;

        public string Problem { get; private set; }
        /// <summary>
        /// Precedence is Problem, then boss status, then the waiting text, then a rounded-up
        /// countdown, e.g. 12.2 s left shows 13. The countdown is prefixed while routes are
        /// unvalidated.
        /// </summary>
        public string State => Problem ?? (Boss != null ? Boss.Status : !Live ? "Maç bekleniyor" :
            $"{(routesValidated ? string.Empty : "Orman yolları hazırlanıyor · ")}Doğuş: {Mathf.CeilToInt(Mathf.Max(0f, spawnAt - Time.time))} sn");
        public static bool NetworkSession { get; private set; }
        public bool SourcesReady => spiderPrefab != null && spiderDefinition != null && spiderController != null &&
                                    lugoridPrefab != null && entIdleClip != null && entMoveClip != null && entAttackClip != null;
        public static void SetNetworkSession(bool online) => NetworkSession = online;
        /// <summary>
        /// Clears the static flag at subsystem registration so an earlier play session's value does
        /// not carry over when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSession() => NetworkSession = false;

        private void Update()
        {
            // Looked up every frame until the sibling component exists.
            if (Practice == null) Practice = GetComponent<BradazaMobaPracticeR768>();
            // Leaving the live state tears down spawns and buffs once, because `started` guards
            // the call.
            if (NetworkSession || Practice == null || !Practice.Live) { if (started) EndSession(); return; }
            if (!started)
            {
                // First live frame of a session: clears the latched Problem and restarts rewards
                // and the life counter.
                started = true; routesValidated = navigationWarningSent = false; Problem = null; Rewards.Begin(); life = 0;
                float elapsed = Practice.Match != null ? Practice.Match.Elapsed : 0f;
                // The first spawn targets match time 90 s; elapsed 30 gives 60 s from now, and
                // elapsed 120 spawns immediately.
                spawnAt = Time.time + Mathf.Max(0f, 90f - elapsed);
                // Unscaled time, so a paused or slowed game still reaches the ten-second warning.
                navigationDeadline = Time.unscaledTime + 10f;
            }
            // A recorded failure halts everything until the match stops and a new session clears
            // it.
            if (Problem != null) return;
            if (!routesValidated)
            {
                BradazaMobaNavigationR768 navigation = Practice.Navigation;
                if (navigation == null || !navigation.Ready)
                {
                    string failure = navigation?.Failure;
                    // A reported navigation failure is fatal. Slow readiness only logs one warning
                    // and keeps waiting.
                    if (!string.IsNullOrEmpty(failure)) { Fail("Orman yol ağı hazırlanamadı: " + failure); return; }
                    if (!navigationWarningSent && Time.unscaledTime >= navigationDeadline)
                    {
                    navigationWarningSent = true;
                    Debug.LogWarning("[BRADAZA R76.20.27] Orman yol ağı 10 saniyede hazır olmadı; kalıcı hata sayılmadan bekleniyor.", this);
                    }
                    return;
                }
                if (!ValidateRoutes(out string invalid)) { Fail(invalid); return; }
                routesValidated = true;
                Debug.Log("[BRADAZA R76.20.27] Örümcek kampı yolları doğrulandı; ilk doğuş maç 01:30.", this);
            }
            // Buff syncing is throttled to four times a second.
            if (Time.time >= nextSync) { nextSync = Time.time + .25f; SyncBuffs(); }
            if (Problem == null && !spawning && Boss == null && Time.time >= spawnAt)
            {
                // A living candidate within 4 units of the camp on the XZ plane postpones the
                // spawn by 1.5 s and re-checks then.
                foreach (Combatant actor in Practice.Match.CandidatesR768)
                    if (actor != null && actor.IsAlive && Vector2.Distance(new Vector2(actor.transform.position.x, actor.transform.position.z), new Vector2(camp.position.x, camp.position.z)) < 4)
                    { spawnAt = Time.time + 1.5f; return; }
                // Set before the coroutine starts so later frames cannot launch a second spawn.
                spawning = true;
            spawnRoutine = StartCoroutine(Spawn());
            }
        }

        private bool ValidateRoutes(out string reason)
        {
            reason = null;
            if (spiderPrefab == null || camp == null || entrances == null || entrances.Length != 2)
            { reason = "Örümcek kaynağı veya iki orman girişi eksik; R76.20.27 kurulumunu çalıştır."; return false; }
            if (Practice.Navigation == null || !Practice.Navigation.Ready) { reason = "Orman yol ağı hazır değil."; return false; }
            for (int side = 0; side < 2; side++)
            {
                if (!Reaches(Practice.BasePoint(side), camp.position))
                { reason = (side == 0 ? "Mavi" : "Kırmızı") + " üsten örümcek kampına yürünebilir yol yok."; return false; }
                if (entrances[side] == null || !Reaches(entrances[side].position, camp.position))
                { reason = "Örümcek kampının " + (side + 1) + ". girişi kapalı."; return false; }
            }
            return true;
        }

        /// <summary>
        /// A route counts only if its first and last nodes lie within 2.8 units of the requested
        /// points, compared at the points' own heights. A route that snaps to some distant node
        /// fails.
        /// </summary>
        private bool Reaches(Vector3 start, Vector3 end)
        {
            if (!Practice.Navigation.Route(start, end, route) || route.Count == 0) return false;
            Vector3 first = Practice.Navigation.Point(route[0]), last = Practice.Navigation.Point(route[route.Count - 1]);
            first.y = start.y; last.y = end.y;
            return Vector3.Distance(first, start) <= 2.8f &&
                   Vector3.Distance(last, end) <= 2.8f;
        }

        private IEnumerator Spawn()
        {
            // The root stays inactive while components are added, so the boss is not enabled
            // before Initialize and Prepare have run.
            pending = new GameObject("Dev Örümcek");
            pending.SetActive(false);
            pending.transform.SetParent(transform, false);
            pending.transform.position = camp.position;
            GameObject visual = Instantiate(spiderPrefab, pending.transform, false);
            visual.name = "Visual";
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            if (!BradazaSpiderSourceR762271.TryResolve(
                    visual,
                    spiderDefinition,
                    spiderController,
                    out BradazaSpiderSourceR762271.Binding source,
                    out string sourceError))
            {
                FailSpawn(sourceError);
                yield break;
            }
            Animator animator = source.Animator;
            AnimationClip[] clips = source.Clips;
            BradazaCharacterDefinitionR27 identity = source.Definition;
            BradazaMobaModelCleanupR76191 cleanup = new BradazaMobaModelCleanupR76191(visual);
            // Cleanup spans frames and the match may end meanwhile, so Live is checked again.
            // FailSpawn without a reason discards the object but records no Problem.
            yield return cleanup.Run();
            if (!Live) { FailSpawn(); yield break; }
            if (!cleanup.Succeeded) { FailSpawn(cleanup.Error); yield break; }
            animator.runtimeAnimatorController = source.Controller;
            // Embedded particle effects are stopped, cleared and kept from emitting.
            foreach (ParticleSystem effect in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var emission = effect.emission;
                emission.enabled = false;
            }
            BradazaCharacterAnimationsR27 animations = visual.AddComponent<BradazaCharacterAnimationsR27>();
            animations.Configure(animator, clips, identity);
            animator.enabled = true;
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Activates each object from the animator up to, but not including, the still-inactive
            // root.
            for (Transform current = animator.transform; current != null && current != pending.transform; current = current.parent)
                current.gameObject.SetActive(true);
            visual.SetActive(true);
            BradazaMobaSpiderR76227 actor = pending.AddComponent<BradazaMobaSpiderR76227>();
            string error = null;
            // The life number is taken before Initialize; an exception becomes a spawn failure
            // instead of escaping the coroutine.
            try { actor.Initialize(this, ++life, visual, animations); } catch (Exception exception) { error = exception.Message; }
            if (error != null) { FailSpawn(error); yield break; }
            pending.SetActive(true);
            // Prepare runs one frame after activation, and only if the match is still live.
            yield return null;
            if (!Live) { FailSpawn(); yield break; }
            if (!actor.Prepare(out error)) { FailSpawn(error); yield break; }
            // Commits the boss only after every step has succeeded, which clears the spawning
            // state.
            Boss = actor; pending = null; spawning = false; spawnRoutine = null;
            int renderers = visual.GetComponentsInChildren<Renderer>(true).Length;
            Debug.Log($"[BRADAZA R76.20.27] Dev Örümcek doğdu · yaşam={actor.Life} · konum={actor.transform.position:F2} · renderer={renderers} · animator={animator != null && animator.enabled}", actor);
            GameSignals.RaiseMessage("Dev Örümcek ormanda doğdu · Ödül: takımına %3 hareket hızı / 90 sn.");
        }

        private void FailSpawn(string reason = null)
        {
            // Shared cleanup for every failed spawn path; it sets Problem only when a reason is
            // given.
            if (pending != null) { pending.SetActive(false); Destroy(pending); }
            pending = null; spawning = false; spawnRoutine = null;
            if (reason != null) Fail(reason);
        }

        private void Fail(string reason)
        {
            Problem = reason;
            GameSignals.RaiseMessage("Örümcek kampı açılamadı: " + reason);
            Debug.LogError($"[BRADAZA R76.20.27] {reason}", this);
        }

        internal bool IsParticipant(Combatant actor) => Live && Practice.Jungle != null && Practice.Jungle.IsParticipant(actor);

        internal void Defeated(BradazaMobaSpiderR76227 victim, DamageInfo hit)
        {
            // Rejects late or duplicate calls from a boss that is not the current one, or from an
            // earlier life.
            if (!Live || victim != Boss || victim.Life != life) return;
            Boss = null;
            spawnAt = Time.time + 180f;
            // Side is taken first from the hit source's seat, then from the killer combatant's
            // seat. A lane or power unit from this match overrides both. With no seat found, side
            // stays -1 and nothing is paid.
            BradazaMobaPracticeR768.Seat seat = Practice.SourceSeatR7617(hit.Source);
            Combatant killer = hit.SourceAttack.Origin != null
                ? hit.SourceAttack.Origin
                : (hit.Source != null ? hit.Source.GetComponentInParent<Combatant>() : null);
            if (seat == null && killer != null) seat = Practice.SourceSeatR7617(killer.gameObject);
            int side = seat != null ? seat.side : -1;
            string killerName = seat != null ? seat.title : "bilinmiyor";
            BradazaMobaUnitR765 unitKiller = killer != null ? killer.GetComponent<BradazaMobaUnitR765>() : null;
            BradazaMobaPowerUnitR7619 powerKiller = killer != null ? killer.GetComponent<BradazaMobaPowerUnitR7619>() : null;
            // Probe and structure units are excluded from the minion or giant override.
            if (unitKiller != null && unitKiller.Match == Practice.Match && !unitKiller.Probe && !unitKiller.IsStructure)
            {
                side = unitKiller.Side;
                killerName = unitKiller.IsGiant ? "Dağ Devi" : "Minyon";
            }
            else if (powerKiller != null && powerKiller.Manager == Practice.Powers && powerKiller.Ticket != null)
            {
                side = powerKiller.Ticket.Side;
                killerName = powerKiller.Power.Name;
            }
            // Slots 0–3 set bits; payment needs mask 15 and exactly four members. Slots 0, 1 and 3
            // give mask 11 and no payment, and a duplicate slot raises members to 5.
            int mask = 0, members = 0;
            foreach (BradazaMobaPracticeR768.Seat participant in Practice.Seats)
                if (participant != null && participant.side == side && participant.slot >= 0 && participant.slot < 4) { mask |= 1 << participant.slot; members++; }
            string kill;
            if (mask == 15 && members == 4 && Practice.Economy != null &&
                Rewards.TryPay(life, side, Time.time, Practice.Economy.Rules, out BradazaSpiderObjectiveRulesR76227.Receipt receipt))
            {
                foreach (BradazaMobaPracticeR768.Seat roster in Practice.Seats)
                    if (roster != null && roster.side == side) RefreshProgress(roster);
                SyncBuffs();
                BradazaMobaPracticeR768.Seat mine = Practice.Find(Practice.Match.Player);
                // Receipt arrays are indexed by slot and are shown only to a local player on the
                // paid side.
                string personal = mine != null && mine.side == side ? $"Sana: +{receipt.Gold[mine.slot]} maç altını · +{receipt.Xp[mine.slot]} XP" : "Sana: ödül yok";
                kill = $"{(side == 0 ? "MAVİ" : "KIRMIZI")} TAKIM DEV ÖRÜMCEĞİ YENDİ · Son vuruş: {killerName}\n{personal} · Örümcek Adımı: %3 hareket hızı / 90 sn";
                Practice.Economy.SetNotice(kill);
            }
            else kill = $"Dev Örümcek yenildi · Son vuruş: {killerName} · Ödül ödenemedi; bonus verilmedi.";
            Debug.Log($"[BRADAZA R76.20.27] Dev Örümcek ölümü işlendi · yaşam={victim.Life} · ödülSayısı={Rewards.Awards} · yenidenDoğuş=180 sn · {kill.Replace('\n', ' ')}", this);
            GameSignals.RaiseMessage(kill);
        }

        private void RefreshProgress(BradazaMobaPracticeR768.Seat seat)
        {
            if (seat.actor == null) return;
            // Economy heroes are indexed side*4+slot, so side 1 slot 2 is hero 6.
            BradazaMobaEconomyRulesR7617.Hero hero = Practice.Economy.Rules.Get(seat.side * 4 + seat.slot);
            if (hero == null) return;
            // A seat with no bot updates HeroProgression with level, XP and the XP requirement; a
            // bot seat only gets its hero level set.
            if (seat.bot == null) seat.actor.GetComponent<HeroProgression>()?.SetMatchProgressR7617(hero.Level, hero.Experience, BradazaMobaEconomyRulesR7617.RequiredExperience(hero.Level));
            else if (seat.bot.Card?.hero != null) seat.actor.SetHeroLevel(seat.bot.Card.hero.HeroId, hero.Level);
            seat.actor.GetComponent<AbilityController>()?.NotifyR31();
        }

        /// <summary>
        /// First drops buffs whose actor has lost its seat or whose side has no time left, then
        /// applies or refreshes buffs for seated actors.
        /// </summary>
        private void SyncBuffs()
        {
            stale.Clear();
            foreach (var pair in appliedEnds)
            {
                BradazaMobaPracticeR768.Seat seat = pair.Key != null ? Practice.Find(pair.Key) : null;
                if (seat == null || Rewards.Remaining(seat.side, Time.time) <= 0f) stale.Add(pair.Key);
            }
            foreach (Combatant actor in stale) { if (actor != null) actor.GetComponent<BradazaCharacterEffectsR29>()?.Remove(BuffKey); appliedEnds.Remove(actor); }
            foreach (BradazaMobaPracticeR768.Seat seat in Practice.Seats)
            {
                if (seat?.actor == null) continue;
                float remaining = Rewards.Remaining(seat.side, Time.time);
                if (remaining <= 0f) continue;
                float end = Time.time + remaining;
                // Reapplies only when the end time moves by at least 0.01 s, e.g. after a new
                // payout extends the side's buff.
                if (appliedEnds.TryGetValue(seat.actor, out float old) && Mathf.Abs(end - old) < .01f) continue;
                // The status source scope labels the Apply call with the icon and text.
                using (BradazaStatusSourceR40.Use(strideIcon, "HIZ +%3 · Örümcek Adımı", BuffKey))
                    BradazaCharacterEffectsR29.Ensure(seat.actor).Apply(BuffKey, BuffKey, new BradazaSkillModifiersR29 { speed = 1.03f }, remaining);
                appliedEnds[seat.actor] = end;
            }
        }

        /// <summary>
        /// Does not clear Problem; the next session start does that.
        /// </summary>
        private void EndSession()
        {
            started = routesValidated = navigationWarningSent = false; Rewards.Finish();
            if (spawnRoutine != null) StopCoroutine(spawnRoutine);
            spawnRoutine = null;
            if (pending != null) { pending.SetActive(false); Destroy(pending); }
            pending = null; spawning = false;
            if (Boss != null) { Boss.gameObject.SetActive(false); Destroy(Boss.gameObject); }
            Boss = null;
            foreach (var pair in appliedEnds) if (pair.Key != null) pair.Key.GetComponent<BradazaCharacterEffectsR29>()?.Remove(BuffKey);
            appliedEnds.Clear();
        }
        private void OnDisable() => EndSession();
    }
}
