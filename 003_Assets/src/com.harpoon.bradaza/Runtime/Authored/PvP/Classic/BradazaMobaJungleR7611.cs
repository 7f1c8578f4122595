/*
 * Runs a neutral jungle boss camp inside a practice match. Initialize captures a source model,
 * clears map props around a fixed camp point, checks for free body space there, and registers an
 * objective marker; a coroutine then waits for the model cleanup to succeed. Update arms the
 * objective ledger and a damage-scale hook on the first live frame, spawns the boss 90 s later and
 * again 180 s after each defeat, retrying once per second. Defeated works out which side earned
 * the kill, asks the economy to pay through the ledger, and broadcasts a receipt. Any setup
 * failure goes through Fail, which records Problem and stops the camp; Shutdown, also run on
 * disable, destroys what the camp created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    /// <summary>R76.11: temiz asset kamp riski, Lugorid tek doğuş/leash makinesi ve müzakerelenemez takım ödülü.</summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaJungleR7611 : MonoBehaviour
    {
        /// <summary>
        /// Captured model instance that every spawn clones; Shutdown destroys it.
        /// </summary>
        GameObject template;
        GameObject markerObject;
        /// <summary>
        /// SourceReady requires this to report Succeeded, so Update does nothing until
        /// CompletePreparation's cleanup run has finished successfully.
        /// </summary>
        BradazaMobaModelCleanupR76191 cleanup;
        /// <summary>
        /// Objective rules shared by rewards, damage scaling, buff timers and per-seat gold; begun
        /// on the first live frame and finished or reset on stop.
        /// </summary>
        readonly BradazaMobaObjectiveRulesR7611 ledger = new BradazaMobaObjectiveRulesR7611();
        /// <summary>
        /// Fixed 64-slot buffer for spawn overlap checks; FindSpawn treats a full buffer as
        /// blocked, since more colliders may not have been reported.
        /// </summary>
        readonly Collider[] overlaps = new Collider[64];
        readonly List<int> route = new List<int>();
        /// <summary>
        /// started flips once on the first live frame; spawning keeps Update from starting a second
        /// Spawn coroutine; closed makes Shutdown one-shot and forces Live false.
        /// </summary>
        bool started, spawning, closed;
        /// <summary>
        /// spawnAt is 90 until the match starts; retryAt limits spawn attempts to one per second.
        /// </summary>
        float spawnAt = 90f, retryAt;
        /// <summary>
        /// life numbers each spawned boss so that a Defeated call from an older instance is
        /// ignored; the other counters accumulate totals from defeated bosses.
        /// </summary>
        int life, deaths, hitCount, resets;
        float damage;
        /// <summary>
        /// Stays -1 until the first receipt, then holds the credited side, or -1 when no side could
        /// be found.
        /// </summary>
        public int ReceiptSideR76213 { get; private set; } = -1;

        public BradazaMobaPracticeR768 Practice { get; private set; }
        public bool Live => !closed && Practice != null && Practice.Live;
        /// <summary>
        /// One above the larger team id, so teams 3 and 7 give 8; 1003 with no practice attached.
        /// </summary>
        public int NeutralTeam => Practice == null ? 1003 : Mathf.Max(Practice.Match.Team(0), Practice.Match.Team(1)) + 1;
        public Vector3 Camp { get; private set; }
        public BradazaMobaLugoridR7611 Boss { get; private set; }
        public string LastReceiptR76213 { get; private set; }
        public float ReceiptUntilR76213 { get; private set; }
        public string Problem { get; private set; }
        public string SourceName { get; private set; }
        public bool SourceReady => template != null && string.IsNullOrEmpty(Problem) && cleanup != null && cleanup.Succeeded;
        /// <summary>
        /// Reports a full 90 s before the match starts, then counts down to zero without going
        /// negative.
        /// </summary>
        public float UntilSpawn => started ? Mathf.Max(0f, spawnAt - Time.time) : 90f;
        public string HudStatus
        {
            get
            {
                // Checked in order: a setup problem overrides everything, then a living boss, then
                // spawning or the countdown, then the idle states.
                if (!string.IsNullOrEmpty(Problem)) return "Lugorid kaynağı/alanı eksik · Console";
                if (Live)
                {
                    if (Boss != null && Boss.Actor != null && Boss.Actor.IsAlive) return "Lugorid · " + Boss.Status;
                    return spawning ? "Lugorid hazırlanıyor" : "Lugorid · " + BradazaMobaPracticeRulesR768.Clock(UntilSpawn);
                }
                return Practice != null && Practice.Finished ? "Lugorid · Maç bitti" : "Lugorid · 4v4 bekleniyor";
            }
        }

        /// <summary>
        /// Any exception or failed step during capture and camp setup goes to Fail, and the cleanup
        /// coroutine only starts when both succeed.
        /// </summary>
        public void Initialize(BradazaMobaPracticeR768 practice, GameObject sourcePrefab = null)
        {
            Practice = practice;
            try
            {
                if (!BradazaMobaLugoridSourceR7611.Capture(transform, sourcePrefab, out template, out var source, out var failure, out cleanup))
                {
                    Fail(failure); return;
                }
                SourceName = source;
                if (!PrepareCamp(out failure)) { Fail(failure); return; }
            }
            catch (Exception exception) { Fail("Kaynak/kamp hazırlığı: " + exception.Message); return; }
            StartCoroutine(CompletePreparation());
        }

        IEnumerator CompletePreparation()
        {
            if (cleanup != null) yield return cleanup.Run();
            // Shutdown may run while the cleanup is pending; after that nothing more is reported.
            if (closed) yield break;
            if (cleanup == null || !cleanup.Succeeded) { Fail(cleanup?.Error ?? "Lugorid modeli temizlenemedi."); yield break; }
            GameSignals.RaiseMessage("Lugorid kampı hazır. 4v4 başladıktan 90 sn sonra doğar; ormanda altın işaret.");
        }

        bool PrepareCamp(out string reason)
        {
            var match = Practice.Match;
            var map = match.Map;
            // The camp sits at map-local (-24, 0, 24), snapped to walkable floor and lifted 0.07
            // above it.
            Vector3 raw = map.transform.TransformPoint(new Vector3(-24f, 0f, 24f));
            if (!match.SampleFloor(raw, out var sampled)) { reason = "Lugorid kampının altında yürünebilir zemin yok."; return false; }
            Camp = sampled + Vector3.up * 0.07f;
            foreach (var group in new[] { "Forest", "Rock_Formations" })
            {
                var branch = map.transform.Find(group); if (branch == null) continue;
                foreach (Transform child in branch)
                {
                    // extent is the largest horizontal half-size among the prop's colliders,
                    // capped at 5 when passed on; a rock 8 m wide on each side is treated as 5.
                    float extent = 0f;
                    foreach (var collider in child.GetComponentsInChildren<Collider>(true)) extent = Mathf.Max(extent, Mathf.Max(collider.bounds.extents.x, collider.bounds.extents.z));
                    if (Clearance(child.position, Mathf.Min(5f, extent))) child.gameObject.SetActive(false);
                }
            }
            foreach (var blocker in map.GetComponentsInChildren<BradazaMobaVisionBlockerR762>(true))
            {
                Bounds bounds = blocker.WorldBounds;
                // A vision blocker is disabled when its closest horizontal point is within 10 m of
                // the camp or when its centre falls in the cleared area.
                if (Flat(bounds.ClosestPoint(new Vector3(Camp.x, bounds.center.y, Camp.z)), Camp) < 10f || Clearance(bounds.center, 0f)) blocker.enabled = false;
            }
            foreach (var brush in map.GetComponentsInChildren<BradazaMobaBrushR763>(true))
                if (Clearance(brush.transform.position, 1f)) brush.gameObject.SetActive(false);
            // Flushes pending transform changes to the physics scene before FindSpawn runs its
            // overlap queries.
            Physics.SyncTransforms();
            // Setup fails if no body-sized gap remains after clearing; the found point itself is
            // discarded here.
            if (!FindSpawn(out _)) { reason = "Lugorid kampında güvenli gövde açıklığı bulunamadı."; return false; }
            markerObject = new GameObject("R7611_Lugorid_Kampi");
            markerObject.transform.SetParent(map.transform, false);
            markerObject.transform.position = Camp;
            var marker = markerObject.AddComponent<BradazaMobaMarkerR76>();
            marker.kind = BradazaMobaMarkerR76.Kind.Objective; marker.team = -1; marker.displayName = "Lugorid";
            // The marker is appended to any existing markers; a null list is treated as empty.
            var markers = new List<BradazaMobaMarkerR76>(map.markers ?? Array.Empty<BradazaMobaMarkerR76>()) { marker };
            map.markers = markers.ToArray();
            reason = null; return true;
        }

        /// <summary>
        /// A point is cleared when it lies within 10 m plus extent of the camp, or within 4 m plus
        /// extent of either approach segment; with extent 3, a prop 12 m from the camp is cleared
        /// because 12 &lt; 13.
        /// </summary>
        bool Clearance(Vector3 p, float extent)
        {
            return Flat(p, Camp) < 10f + extent || SegmentDistance(p, Camp, Approach(0)) < 4f + extent || SegmentDistance(p, Camp, Approach(1)) < 4f + extent;
        }

        /// <summary>
        /// Side 0 approaches from map-local offset (-12, -12) and side 1 from (12, 12), about 17 m
        /// from the camp horizontally.
        /// </summary>
        Vector3 Approach(int side) => Camp + Practice.Match.Map.transform.TransformDirection(new Vector3(side == 0 ? -12f : 12f, 0f, side == 0 ? -12f : 12f));

        /// <summary>
        /// Does nothing until the source and navigation are ready; otherwise it fails the camp on
        /// the first base that has no route to the camp.
        /// </summary>
        public void ValidateNavigation()
        {
            if (!SourceReady || Practice.Navigation == null || !Practice.Navigation.Ready) return;
            for (int side = 0; side < 2; side++)
                if (!Practice.Navigation.Route(Practice.BasePoint(side), Camp, route)) { Fail((side == 0 ? "Mavi" : "Kırmızı") + " üsten Lugorid kampına açık yol bulunamadı."); return; }
        }

        /// <summary>
        /// Attempt 0 tests the camp itself; attempts 1 to 8 test a 3 m ring at 0, 45, ... 315
        /// degrees. When all fail, point is left at the camp.
        /// </summary>
        bool FindSpawn(out Vector3 point)
        {
            point = Camp;
            for (int attempt = 0; attempt < 9; attempt++)
            {
                float angle = (attempt - 1) * Mathf.PI * .25f;
                var raw = Camp + (attempt == 0 ? Vector3.zero : new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3f);
                if (!Practice.Match.SampleFloor(raw, out var sampled)) continue;
                // Body capsule from 1.22 to 4.35 above the floor with radius 1.15, tested against
                // all layers while ignoring triggers.
                int count = Physics.OverlapCapsuleNonAlloc(sampled + Vector3.up * 1.22f, sampled + Vector3.up * 4.35f, 1.15f, overlaps, ~0, QueryTriggerInteraction.Ignore);
                bool free = count < overlaps.Length;
                // Only colliders the match accepts as walkable floor may overlap the body.
                for (int i = 0; free && i < count; i++) if (overlaps[i] != null && !Practice.Match.IsWalkableColliderR768(overlaps[i])) free = false;
                if (free) { point = sampled + Vector3.up * 0.07f; return true; }
            }
            return false;
        }

        void Update()
        {
            if (closed || Practice == null || !SourceReady) return;
            if (!Live) return;
            // Runs once: the ledger starts, the damage-scale seal is registered, and the first
            // spawn is set 90 s ahead.
            if (!started) { started = true; ledger.Begin(); Combat.BradazaArenaScopeR76213.SetSeal(this, OtherTargetScale); spawnAt = Time.time + 90f; }
            if (!spawning && Boss == null && Time.time >= spawnAt && Time.time >= retryAt)
            {
                // Set before trying so that a blocked spawn point is retried a second later rather
                // than every frame.
                retryAt = Time.time + 1f;
                if (FindSpawn(out Vector3 point)) StartCoroutine(Spawn(point));
            }
        }

        IEnumerator Spawn(Vector3 point)
        {
            spawning = true;
            GameObject root = null;
            string failure = null;
            try
            {
                root = Instantiate(template, transform, false);
                root.name = "Lugorid_R7611";
                Boss = root.AddComponent<BradazaMobaLugoridR7611>();
                // life is incremented before the boss receives it, so the first boss is life 1.
                Boss.Initialize(this, ++life, point);
                root.SetActive(true);
            }
            catch (Exception exception) { failure = exception.Message; }
            if (failure == null)
            {
                // Prepare runs a frame later; if the match stopped during that frame, the instance
                // is discarded without reporting a failure.
                yield return null;
                if (!Live) { if (root != null) Destroy(root); Boss = null; spawning = false; yield break; }
                try { if (Boss == null || !Boss.Prepare(out failure)) failure = failure ?? "Lugorid hazırlığı tamamlanamadı."; }
                catch (Exception exception) { failure = exception.Message; }
            }
            spawning = false;
            if (failure != null)
            {
                // A failed spawn disables the whole camp through Fail, so no further spawns are
                // tried.
                if (root != null) { root.SetActive(false); Destroy(root); }
                Boss = null; Fail(failure); yield break;
            }
            GameSignals.RaiseMessage("Lugorid ormanda doğdu. Kılıç, kırbaç ve ateş nefesine dikkat.");
        }

        /// <summary>
        /// Only active actors in this scene and inside the map count; heroes, this practice's ready
        /// power units, non-probe non-structure minions and summons owned by a seated hero qualify.
        /// </summary>
        public bool IsParticipant(Combatant actor)
        {
            if (actor == null || Practice == null || Practice.Match == null || !actor.gameObject.activeInHierarchy || actor.gameObject.scene != gameObject.scene || !Practice.Match.Map.Contains(actor.transform.position, 0f)) return false;
            if (HeroSeat(actor) != null) return true;
            var art = actor.GetComponent<BradazaMobaPowerUnitR7619>();
            if (art != null) return art.Ready && art.Manager != null && art.Manager.Practice == Practice;
            var minion = actor.GetComponent<BradazaMobaUnitR765>();
            if (minion != null) return minion.Match == Practice.Match && !minion.Probe && !minion.IsStructure;
            var capturedSummon = actor.GetComponent<BradazaHeroSummonR31>();
            return capturedSummon != null && HeroSeat(capturedSummon.OwnerR768) != null;
        }
        BradazaMobaPracticeR768.Seat HeroSeat(Combatant actor)
        {
            if (actor == null || Practice == null) return null;
            foreach (var seat in Practice.Seats) if (seat.actor == actor) return seat;
            return null;
        }

        BradazaMobaPracticeR768.Seat SourceSeat(GameObject source) => source == null ? null : Practice.SourceSeatR7617(source);

        public void Defeated(BradazaMobaLugoridR7611 victim, DamageInfo hit)
        {
            // Stale or duplicate reports are ignored by checking that the victim is the current
            // boss and carries the current life number.
            if (victim == null || victim != Boss || victim.Life != life || !Live) return;
            RecordCounters(victim); deaths++; Boss = null; spawnAt = Time.time + 180f;
            var seat = SourceSeat(hit.Source);
            // Credit comes first from the hit source's seat, otherwise from the seat of the
            // attacking Combatant, preferring the attack's recorded origin.
            var attacker = hit.SourceAttack.Origin != null ? hit.SourceAttack.Origin : hit.Source != null ? hit.Source.GetComponentInParent<Combatant>() : null;
            if (seat == null && attacker != null) seat = SourceSeat(attacker.gameObject);
            int side = seat != null ? seat.side : -1;
            string killer = seat != null ? seat.title : "bilinmiyor";
            var unit = attacker != null ? attacker.GetComponent<BradazaMobaUnitR765>() : null;
            var art = attacker != null ? attacker.GetComponent<BradazaMobaPowerUnitR7619>() : null;
            var capturedSummon = attacker != null ? attacker.GetComponent<BradazaHeroSummonR31>() : null;
            // A lane minion or a practice power unit overrides the seat's side and name with its
            // own; a summon keeps its owner's side.
            if (unit != null && unit.Match == Practice.Match && !unit.Probe && !unit.IsStructure)
            {
                side = unit.Side;
                killer = unit.IsGiant ? "Dağ Devi" : unit.RangedR7617 ? "Okçu minyon" : "Piyade minyon";
            }
            else if (art != null && art.Manager == Practice.Powers && art.Ticket != null)
            {
                side = art.Ticket.Side;
                killer = art.Power.Name + (seat != null ? " (" + seat.title + ")" : "");
            }
            else if (capturedSummon != null && seat != null)
                killer = seat.title + " (çağrısı)";
            string team = side == 0 ? "MAVİ" : side == 1 ? "KIRMIZI" : "";
            string receipt = null;
            if (side == 0 || side == 1)
            {
                // Payment is only attempted for side 0 or 1; the ledger and life number go to the
                // economy along with the side.
                if (Practice.Economy != null && Practice.Economy.TryObjectiveRewardR76213(ledger, side, life, out var ticket))
                {
                    int artPower = Practice.Powers != null ? Practice.Powers.ObjectivePowerR76213(victim.Actor, side) : 0;
                    var playerSeat = Practice.Find(Practice.Match.Player);
                    string your = "Sana: ödül yok";
                    // The local player's share is shown only when they are on the paid side in
                    // slot 0 to 3; a ticket with 150 gold and 0 XP for that slot shows "+150 maç
                    // altını" with no XP part.
                    if (playerSeat != null && playerSeat.side == side && playerSeat.slot >= 0 && playerSeat.slot < 4)
                    {
                        int g = ticket.Gold[playerSeat.slot], x = ticket.Xp[playerSeat.slot];
                        your = "Sana: " + (g > 0 ? "+" + g + " maç altını" : "ek altın yok") + (x > 0 ? " · +" + x + " XP" : "");
                    }
                    int teamGold = 0;
                    foreach (int amount in ticket.Gold) teamGold += amount;
                    receipt = team + " TAKIM LUGORİD'İ YENDİ · Son vuruş: " + killer + "\n" + your + " · Takım: " + teamGold + " altın" + (artPower > 0 ? " · +" + artPower + " güç" : "") + " · Alev Mührü: %" + Mathf.RoundToInt(3f) + " hasar / " + Mathf.RoundToInt(ledger.Remaining(side, Time.time)) + " sn";
                }
            }
            // Without payment, the message says whether the side was unknown or the payment did
            // not go through.
            if (receipt == null)
                receipt = (team.Length > 0 ? team + " TAKIM " : "") + "LUGORİD YENİLDİ · Son vuruş: " + killer + "\n" + (side < 0 ? "Takım belirlenemedi; ödül verilmedi." : "Maç cüzdanlarına ödeme yapılmadı; ödül verilmedi.");
            ReceiptSideR76213 = side;
            LastReceiptR76213 = receipt;
            // Uses unscaled time, so the receipt lasts 9 real seconds even when game time is
            // slowed or paused.
            ReceiptUntilR76213 = Time.unscaledTime + 9f;
            GameSignals.RaiseMessage(receipt);
        }

        /// <summary>
        /// Registered as the seal hook; targets outside the match get 1, and targets without a seat
        /// are scaled only when they are the boss, a practice power unit or a summon of a seated
        /// hero.
        /// </summary>
        float OtherTargetScale(Combatant target, GameObject source)
        {
            if (!Live || target == null || !Practice.InMatch(target)) return 1f;
            if (Practice.Find(target) == null)
            {
                bool sharedArt = Boss != null && Boss.Actor == target;
                var art = target.GetComponent<BradazaMobaPowerUnitR7619>();
                var captured = target.GetComponent<BradazaHeroSummonR31>();
                bool practiceArt = art != null && Practice.Powers != null && art.Manager == Practice.Powers;
                bool practiceSummon = captured != null && captured.OwnerR768 != null && Practice.Find(captured.OwnerR768) != null;
                if (!sharedArt && !practiceArt && !practiceSummon) return 1f;
            }
            return DamageScale(source);
        }

        public float DamageScale(GameObject source)
        {
            if (!Live) return 1f;
            var seat = SourceSeat(source);
            // Sources that resolve to no seat deal unscaled damage; otherwise the ledger decides
            // the factor for that seat's side at the current time.
            return seat == null ? 1f : ledger.DamageScale(seat.side, Time.time);
        }
        public int Gold(int side, int slot) => ledger.Gold(side, slot);
        public float BuffRemaining(int side) => Live ? ledger.Remaining(side, Time.time) : 0f;
        /// <summary>
        /// Gold held by the local player's seat, or 0 when the player has no seat.
        /// </summary>
        public int PlayerGold { get { var seat = Practice != null ? HeroSeat(Practice.Match.Player) : null; return seat == null ? 0 : Gold(seat.side, seat.slot); } }

        public bool TryBotObjective(BradazaMobaHeroBotR768 bot, out Vector3 goal, out Combatant visibleBoss)
        {
            goal = Camp; visibleBoss = null;
            // Bots engage only a live, engageable boss, and only while at hero level 5 or higher
            // with at least 60% health.
            if (!Live || Boss == null || !Boss.Engageable || bot == null || bot.Actor == null || bot.Actor.HeroLevel < 5 || bot.Actor.HealthNormalized < .6f) return false;
            int stable = 0, peers = 0; bool selected = false;
            foreach (var seat in Practice.Seats)
            {
                if (seat.side != bot.Side || seat.actor == null || !seat.actor.IsAlive || seat.actor.HeroLevel < 5 || seat.actor.HealthNormalized < .6f) continue;
                stable++;
                // Only the first two qualifying bots in seat order may go, and at least two
                // qualifying heroes, human or bot, must be on the side.
                if (seat.bot != null && peers < 2) { peers++; if (seat.bot == bot) selected = true; }
            }
            if (stable < 2 || !selected) return false;
            goal = Approach(bot.Side);
            // A boss visible within 26 m becomes the goal; otherwise a bot already within 3 m of
            // its approach point moves on to the camp.
            if (Practice.CanSeeEnemy(bot.Actor, Boss.Actor, 26f)) { visibleBoss = Boss.Actor; goal = Boss.transform.position; }
            else if (Flat(bot.transform.position, goal) < 3f) goal = Camp;
            return true;
        }

        /// <summary>
        /// Does not set closed; after Fail, Update still stops because Problem makes SourceReady
        /// false.
        /// </summary>
        public void Finish()
        {
            Combat.BradazaArenaScopeR76213.ClearSeal(this); ReceiptUntilR76213 = 0f;
            StopAllCoroutines(); spawning = false; ledger.Finish(); if (Boss != null) Boss.StopFight();
        }
        void Fail(string reason)
        {
            Problem = reason; Finish();
            Debug.LogWarning("[BRADAZA R76.11] Lugorid açılamadı: " + reason + " 4v4 koridor antrenmanı devam eder.", this);
            GameSignals.RaiseMessage("Lugorid açılamadı: " + reason);
        }
        public void Shutdown()
        {
            if (closed) return;
            closed = true; Finish();
            // Deactivated before Destroy so it stops acting during the rest of this frame.
            if (Boss != null) { Boss.gameObject.SetActive(false); Destroy(Boss.gameObject); Boss = null; }
            if (template != null) Destroy(template);
            if (markerObject != null) Destroy(markerObject);
            ledger.Reset();
        }
        /// <summary>
        /// Adds a boss's totals when it dies, so the audit can add the living boss's counts on top.
        /// </summary>
        void RecordCounters(BradazaMobaLugoridR7611 actor) { hitCount += actor.CompletedHits; resets += actor.LeashResets; damage += actor.EffectiveDamage; }
        public AuditData Snapshot()
        {
            var gold = new int[8];
            // Index i maps to side i / 4 and slot i % 4, so index 5 is side 1, slot 1.
            for (int i = 0; i < 8; i++) gold[i] = Gold(i / 4, i % 4);
            return new AuditData { source = SourceName, problem = Problem, sourceReady = SourceReady, state = Boss != null ? Boss.Status : HudStatus, alive = Boss != null && Boss.Actor != null && Boss.Actor.IsAlive, spawnedLives = life, deaths = deaths, awards = ledger.Awards, lastWinner = ledger.LastWinner, hp = Boss != null && Boss.Actor != null ? Boss.Actor.CurrentHealth : 0f, completedHits = hitCount + (Boss != null ? Boss.CompletedHits : 0), leashResets = resets + (Boss != null ? Boss.LeashResets : 0), effectiveDamage = damage + (Boss != null ? Boss.EffectiveDamage : 0f), blueBuffSeconds = BuffRemaining(0), redBuffSeconds = BuffRemaining(1), gold = gold };
        }
        [Serializable]
        public sealed class AuditData
        {
            public string source, problem, state;
            public bool sourceReady, alive, visualPass;
            public int spawnedLives, deaths, awards, lastWinner, completedHits, leashResets;
            public float hp, effectiveDamage, blueBuffSeconds, redBuffSeconds;
            public int[] gold;
        }
        void OnDisable() => Shutdown();
        /// <summary>
        /// Horizontal distance only; both heights are flattened to zero.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }
        static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            p.y = a.y = b.y = 0f; var d = b - a;
            // Projects p onto segment a-b, clamped to its ends, with .001 guarding a zero-length
            // segment; for a (0,0,0), b (10,0,0) and p (5,0,3) the projection is halfway and the
            // distance is 3.
            return Vector3.Distance(p, a + d * Mathf.Clamp01(Vector3.Dot(p - a, d) / Mathf.Max(.001f, d.sqrMagnitude)));
        }
    }
}
