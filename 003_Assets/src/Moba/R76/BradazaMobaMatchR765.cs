/*
 * Runs a local lane-practice match on a map. Initialize turns tower and core markers into
 * structure units, builds a screen-overlay HUD with a start button, and attaches the practice,
 * combat-text and giant-wave helpers. Pressing start moves the state from Ready to Running and
 * spawns one melee and one ranged probe troop, whose animation and attack clips are checked frame
 * by frame. Timed lane waves spawn only after that check passes. Units call back here for
 * targeting, line of sight, floor sampling and death reports. A core's death, an abort or Shutdown
 * retires troops, destroys missiles and stops coroutines, while a failed troop check leaves a
 * tower-only match running.
 */
using Bradaza.Combat; using Bradaza.Core; using System; using System.Collections; using System.Collections.Generic;
using UnityEngine; using UnityEngine.UI;
namespace Bradaza.Moba.R76 {
    [DisallowMultipleComponent]
    public sealed class BradazaMobaMatchR765 : MonoBehaviour {
        public enum Phase { Ready, Loading, Running, Finished, Closed, Locked = Ready }
        /// <summary>
        /// Starts Closed, so Update and OnGUI do nothing until Initialize moves the match to Ready;
        /// Initialize itself only proceeds from Closed.
        /// </summary>
        public Phase State { get; private set; } = Phase.Closed;
        public bool Running => State == Phase.Running;
        public Combatant Player { get; private set; }
        public BradazaMobaMapR76 Map { get; private set; }
        public BradazaMobaGiantWavesR7612 GiantWaves { get; private set; }
        /// <summary>
        /// Units holds structures, wave troops and probe troops alike, and structures is the
        /// tower/core subset of it. spawnHits only serves the capsule overlap in FindSpawn, where
        /// only a zero count matters. walkable is filled in BuildHud.
        /// </summary>
        public readonly List<BradazaMobaUnitR765> Units = new(); readonly List<BradazaMobaUnitR765> structures = new(); readonly List<Combatant> candidates = new(); readonly List<BradazaMobaMissileR765> missiles = new(); readonly Collider[] spawnHits = new Collider[48]; readonly List<MeshCollider> walkable = new();
        /// <summary>
        /// Static because LineOfSight is static, so every match instance shares this buffer. A
        /// query that fills all 48 slots is treated as blocked.
        /// </summary>
        static readonly RaycastHit[] sightHits = new RaycastHit[48];
        public GameObject meleeSource, rangedSource, meleePrepared, rangedPrepared;
        public string troopPreparationIssue;
        public int WaveR7612 => wave;
        BradazaLocalPracticeR765 practice;
        /// <summary>
        /// warmDeadline and nextHud are compared with unscaled time, while beganAt, nextWave and
        /// nextCandidates use scaled time.
        /// </summary>
        BradazaMobaLaneR76[] lanes; BradazaMobaUnitR765 warmMelee, warmRanged; Canvas hud; Text status; RectTransform hudPanel; Button startButton; Text startLabel; Font font; float beganAt, nextWave, nextCandidates, nextHud, finishedElapsed; int wave; int blueTeam, redTeam; Material missileMaterial; string failure; bool preparingTroops, wavesReady, warmPreparationAttempted; float warmDeadline; int warmStartedFrame; string warmStatus;
        /// <summary>
        /// While Running this is measured live from beganAt; otherwise it returns the value frozen
        /// when the match ended, which is zero before any finish.
        /// </summary>
        public float Elapsed => Running ? Time.time - beganAt : finishedElapsed;
        public IReadOnlyList<Combatant> CandidatesR768 => candidates;
        public IReadOnlyList<BradazaMobaUnitR765> StructuresR768 => structures;
        public bool TroopsReadyR768 => wavesReady;
        public bool TroopsPreparingR768 => preparingTroops;
        public string TroopFailureR768 => failure;
        /// <summary>
        /// Returns null before Initialize has found the lanes, and the first lane matching both
        /// side and id otherwise.
        /// </summary>
        public BradazaMobaLaneR76 LaneR768(int side, string lane) { return lanes == null ? null : Array.Find(lanes, l => l.team == side && l.laneId == lane); }
        public void StartPracticeR768() { StartPressed(); }
        /// <summary>
        /// Side 0 maps to the blue team and any other side value maps to the red team.
        /// </summary>
        public int Team(int side) { return side == 0 ? blueTeam : redTeam; } public Material MissileMaterial => missileMaterial;
        public void Initialize(BradazaMobaMapR76 map, Combatant player) {
            if (State != Phase.Closed || map == null || player == null) return;
            // Red is the player's opposite: a player on team 1 gives blue 1 and red 2, and a
            // player on team 2 gives blue 2 and red 1. Any team other than 2 yields red 2.
            Map = map; Player = player; blueTeam = player.CharacterTeamR29; redTeam = blueTeam == 2 ? 1 : 2; BradazaMobaSourceBalanceR76212.Begin(this);
            lanes = map.GetComponentsInChildren<BradazaMobaLaneR76>();
            Shader shader = Shader.Find("Bradaza/Moba/R765 Surface");
            // If the shader is missing, missileMaterial stays null and StartPressed will refuse to
            // start the match.
            if (shader != null) missileMaterial = new Material(shader) { name = "R765_Missile", hideFlags = HideFlags.HideAndDontSave };
            // Only Tower and Core markers become units, and each is registered in both structures
            // and Units so that targeting, HUD counts and health bars see it.
            foreach (var marker in map.markers) if (marker.kind == BradazaMobaMarkerR76.Kind.Tower || marker.kind == BradazaMobaMarkerR76.Kind.Core) { var u = BradazaMobaUnitR765.Structure(this, marker); structures.Add(u); Units.Add(u); }
            // Reuses a practice component already on the player, or adds one; Shutdown later
            // deactivates and destroys it either way.
            practice = player.GetComponent<BradazaLocalPracticeR765>(); if (practice == null) practice = player.gameObject.AddComponent<BradazaLocalPracticeR765>();
            practice.active = true; State = Phase.Ready;
            // BuildHud must run first: UpdateHud returns early until status exists, and BuildHud
            // also fills the walkable list that SampleFloor and FindSpawn depend on.
            BuildHud(); UpdateHud();
            BradazaMobaCombatTextR7615 combatText;
            combatText = base.GetComponent<BradazaMobaCombatTextR7615>();
            if (combatText == null) combatText = base.gameObject.AddComponent<BradazaMobaCombatTextR7615>();
            combatText.Initialize(this);
            // A new giant-wave component is added on every Initialize. SpawnWave waits for its
            // SpawnWave after the regular troop slots finish.
            GiantWaves = base.gameObject.AddComponent<BradazaMobaGiantWavesR7612>(); GiantWaves.Initialize(this);
            BradazaMobaPracticeR768 training;
            training = base.GetComponent<BradazaMobaPracticeR768>();
            // When a BradazaMobaPracticeR768 is present, the built-in HUD canvas is hidden before
            // that component is initialized with this match.
            if (training != null) { hud.enabled = false; training.Initialize(this); }
        }
        void Update() {
            // Losing the player or map after initialization ends the match through Shutdown
            // instead of leaving units running.
            if (State == Phase.Closed) return; if (Player == null || Map == null) { Shutdown(); return; }
            if (Running && preparingTroops) TickPreparation();
            // The candidate pool is rebuilt at most every 0.25 s of scaled time. Acquire only
            // looks at this list, so target choice can lag an actor's death or exit from the map
            // by up to a quarter second.
            if (Running && Time.time >= nextCandidates) { nextCandidates = Time.time + .25f; candidates.Clear(); foreach (var c in BradazaVisionRulesR762.RegisteredActors) if (c != null && c.IsAlive && c.gameObject.activeInHierarchy && c.gameObject.scene == gameObject.scene && Map.Contains(c.transform.position, 0f)) candidates.Add(c); }
            // nextWave stays at infinity until the troop check passes, and wave is incremented
            // before spawning, so the first wave is number 1 and waves then follow every 30 s.
            if (Running && wavesReady && Time.time >= nextWave) { nextWave = Time.time + 30f; wave++; StartCoroutine(SpawnWave(wave)); }
            // Uses unscaled time so the HUD keeps refreshing every 0.2 s even when the time scale
            // is zero.
            if (Time.unscaledTime >= nextHud) { nextHud = Time.unscaledTime + .2f; UpdateHud(); }
        }
        /// <summary>
        /// Serves two roles. While Running with troops neither preparing nor ready, which is the
        /// state after a failed check, it retries preparation. From Ready, it validates the setup
        /// and starts the match.
        /// </summary>
        void StartPressed() {
            BradazaPointerUtility.SuppressClicks();
            if (Player == null || !Player.IsAlive) return;
            if (Running && !preparingTroops && !wavesReady) { BeginPreparation(); return; }
            if (State != Phase.Ready) return;
            // Needs the missile material and exactly six lanes. The failure text names whichever
            // is missing, and the state stays Ready so the button can be pressed again.
            if (missileMaterial == null || lanes == null || lanes.Length != 6) { failure = $"Eksik: {(missileMaterial == null ? "mermi materyali " : "")}{(lanes == null || lanes.Length != 6 ? "koridor rotaları" : "")}"; GameSignals.RaiseMessage($"{failure}. Maç başlatılmadı."); UpdateHud(); return; }
            // nextWave is set to infinity so Update cannot spawn a wave before TickPreparation
            // schedules the first one.
            failure = null; State = Phase.Running; beganAt = Time.time; nextWave = float.PositiveInfinity; GameSignals.RaiseMessage("Antrenman başladı. Kırmızı dış kuleler hasar alabilir. Mavi kuleler senin takımında."); BeginPreparation(); UpdateHud();
        }
        /// <summary>
        /// Clears earlier probes and flags, then places one melee and one ranged probe on the blue
        /// middle lane, 3 units to either side of the blue entry point. Every failure, including an
        /// exception, goes through PreparationFailed, which keeps the tower match running.
        /// </summary>
        void BeginPreparation() {
            if (!Running) return;
            RetireWarmup(); wavesReady = false; failure = null; preparingTroops = true;
            // Recording the frame lets TickPreparation skip the frame in which the probes were
            // created.
            warmPreparationAttempted = false; warmDeadline = float.PositiveInfinity; warmStartedFrame = Time.frameCount;
            warmStatus = "Hazır askerler denetleniyor";
            try {
                if (meleePrepared == null || rangedPrepared == null) { PreparationFailed(string.IsNullOrEmpty(troopPreparationIssue) ? "Hazır piyade/okçu prefabı eksik. Harita R76.6 güncellemesi tamamlanmalı." : troopPreparationIssue); return; }
                BradazaMobaLaneR76 middle = Array.Find(lanes, l => l.team == 0 && l.laneId == "middle"); if (middle == null) { PreparationFailed("Orta koridor eksik."); return; }
                Vector3 meleeSpawn, rangedSpawn;
                // Because of short-circuit evaluation, the ranged spot is only searched for once a
                // melee spot has been found.
                if (!FindSpawn(Map.BlueEntryPoint + Vector3.right * 3f, out meleeSpawn) ||
                    !FindSpawn(Map.BlueEntryPoint - Vector3.right * 3f, out rangedSpawn)) { PreparationFailed("Asker kontrolü için üs doğma noktası dolu."); return; }
                warmMelee = MakeTroop(middle, false, meleeSpawn, true); warmRanged = MakeTroop(middle, true, rangedSpawn, true);
                if (warmMelee == null || warmRanged == null) { PreparationFailed("Hazır asker model/animasyon bağlantısı eksik."); return; }
                // TickPreparation restarts this 8 s deadline on its first real check, so the
                // countdown effectively begins one frame later.
                warmDeadline = Time.unscaledTime + 8f;
                warmStartedFrame = Time.frameCount;
            } catch (Exception e) { PreparationFailed("Asker oluşturma: " + e.Message); }
            UpdateHud();
        }
        void TickPreparation() {
            // Skips the creation frame, so the probes get at least one frame of updates before
            // they are inspected.
            if (Time.frameCount <= warmStartedFrame) return;
            if (!warmPreparationAttempted) {
                warmPreparationAttempted = true; warmDeadline = Time.unscaledTime + 8f;
            }
            try {
                if (warmMelee == null || warmRanged == null) { PreparationFailed("Kontrol askerlerinden biri kaldırıldı."); return; }
                bool meleeReady = warmMelee.PrepareAnimation(out string meleeIssue);
                bool rangedReady = warmRanged.PrepareAnimation(out string rangedIssue);
                // The status shows the melee issue first and the ranged issue only once melee is
                // ready.
                warmStatus = !meleeReady ? meleeIssue : !rangedReady ? rangedIssue : "Klip bağlantıları denetleniyor";
                if (!meleeReady || !rangedReady) {
                    // While not yet ready and still before the deadline, it simply returns and
                    // checks again on the next frame.
                    if (Time.unscaledTime >= warmDeadline) PreparationFailed("Hazırlık süresi doldu: " + warmStatus);
                    return;
                }
                // clipIssue is reused, and short-circuiting means the ranged clip is only
                // validated after melee passes, so the message always belongs to the first
                // failure.
                if (!warmMelee.ValidateAttackClip(out string clipIssue) || !warmRanged.ValidateAttackClip(out clipIssue)) { PreparationFailed(clipIssue); return; }
                // The first wave comes at least 1 s from now and no earlier than 8 s after the
                // start. For example, passing 2 s into the match gives beganAt + 8, which is 6 s
                // away; passing at 10 s gives Time.time + 1.
                RetireWarmup(); preparingTroops = false; wavesReady = true; nextWave = Mathf.Max(Time.time + 1f, beganAt + 8f);
                GameSignals.RaiseMessage("Piyade ve okçu bağlantıları hazır. İlk dalga " + Mathf.CeilToInt(nextWave - Time.time) + " saniye sonra."); UpdateHud();
            } catch (Exception e) { PreparationFailed("Asker denetimi: " + e.Message); }
        }
        void PreparationFailed(string reason) {
            // Running is left untouched, so UpdateHud sees Running without preparation or
            // readiness and offers the retry button.
            preparingTroops = wavesReady = warmPreparationAttempted = false; RetireWarmup();
            // Troops are a separate optional mode; keep the tower match open.
            failure = "KULE ANTRENMANI · Asker dalgası açılamadı";
            GameSignals.RaiseMessage($"{failure}: {reason}");
            Debug.LogWarning($"[BRADAZA R76.6] {reason} Kule antrenmanı açık; doğrulanmamış asker dalgası oluşturulmadı.", this);
            UpdateHud();
        }
        void RetireWarmup() { if (warmMelee != null) warmMelee.Retire(); if (warmRanged != null) warmRanged.Retire(); warmMelee = warmRanged = null; }
        /// <summary>
        /// Each of four slots places one unit per lane, waiting 0.65 s between slots; slots 0 to 2
        /// are melee and slot 3 is ranged. The loop bails out as soon as the match stops running or
        /// wavesReady is cleared.
        /// </summary>
        IEnumerator SpawnWave(int number) {
            for (int slot = 0; slot < 4; slot++) {
                foreach (var lane in lanes) {
                    if (!Running || !wavesReady) yield break;
                    // A lane is capped at 20 living non-probe troops, and it needs two waypoints
                    // to derive a spawn direction.
                    if (CountTroops(lane.team, lane.laneId) >= 20 || lane.waypoints.Length < 2) continue;
                    Vector3 wanted = lane.waypoints[0].position; Vector3 direction = lane.waypoints[1].position - wanted; direction.y = 0f; direction.Normalize();
                    Vector3 side = Vector3.Cross(Vector3.up, direction);
                    // Even slots sit 1.2 to the left of the lane direction and odd slots 1.2 to
                    // the right, with rows stepping 1.6 backwards every two slots. Slot 3, for
                    // example, ends up 1.2 right and 1.6 back.
                    wanted += side * (slot % 2 == 0 ? -1.2f : 1.2f) - direction * ((slot / 2) * 1.6f);
                    if (!FindSpawn(wanted, out Vector3 spawn)) continue;
                    // A failed unit aborts the whole wave. PreparationFailed has already cleared
                    // wavesReady, so no further waves spawn until the troops are retried.
                    if (!SpawnWaveUnit(lane, slot == 3, spawn)) yield break;
                }
                yield return new WaitForSeconds(.65f);
            }
            if (Running && GiantWaves != null) yield return GiantWaves.SpawnWave(number);
        }
        /// <summary>
        /// A wave troop must report AnimationReady immediately after creation; otherwise it is
        /// retired and troop waves are switched off.
        /// </summary>
        bool SpawnWaveUnit(BradazaMobaLaneR76 lane, bool ranged, Vector3 point) {
            try {
                BradazaMobaUnitR765 unit = MakeTroop(lane, ranged, point, false);
                if (unit != null && unit.AnimationReady) return true;
                if (unit != null) unit.Retire();
                PreparationFailed("Dalga askeri için hazırlanan Animator açılamadı.");
            } catch (Exception e) { PreparationFailed("Dalga askeri oluşturma: " + e.Message); }
            return false;
        }
        /// <summary>
        /// Tries a 3×3 grid with 0.9 spacing around the point in row order, from (−0.9, −0.9) to
        /// (+0.9, +0.9), so the exact centre is only the fifth try. On failure, safe is left equal
        /// to the input point.
        /// </summary>
        bool FindSpawn(Vector3 point, out Vector3 safe) {
            safe = point;
            for (int i = 0; i < 9; i++) {
                Vector3 candidate = point + new Vector3((i % 3 - 1) * .9f, 0, (i / 3 - 1) * .9f);
                // The clearance capsule runs from 0.65 to 1.45 above the sampled floor with radius
                // 0.4, so its lowest reach is 0.25 above the ground and the floor itself does not
                // count as an overlap. Non-trigger colliders on every layer block it, and the
                // accepted point is lifted by 0.08.
                if (SampleFloor(candidate, out Vector3 foot) && Physics.OverlapCapsuleNonAlloc(foot + Vector3.up * .65f, foot + Vector3.up * 1.45f, .4f, spawnHits, ~0, QueryTriggerInteraction.Ignore) == 0) { safe = foot + Vector3.up * .08f; return true; }
            }
            return false;
        }
        /// <summary>
        /// Chooses the prefab by the ranged flag and registers the unit in Units, probes included,
        /// so the teardown paths can retire it.
        /// </summary>
        BradazaMobaUnitR765 MakeTroop(BradazaMobaLaneR76 lane, bool ranged, Vector3 point, bool probe) { var unit = BradazaMobaUnitR765.Troop(this, ranged ? rangedPrepared : meleePrepared, lane, ranged, point, probe, false); if (unit != null) Units.Add(unit); return unit; }
        /// <summary>
        /// Counts only living lane troops of the given side and lane, excluding structures and
        /// probes.
        /// </summary>
        public int CountTroops(int side, string lane) { int n = 0; foreach (var u in Units) if (u != null && !u.IsStructure && !u.Probe && u.Side == side && u.Lane == lane && u.Actor != null && u.Actor.IsAlive) n++; return n; }
        /// <summary>
        /// Non-structures and outer towers are always attackable. An inner tower stays locked while
        /// a living outer tower of its side and lane exists. A core unlocks once any inner tower of
        /// its side is dead. For example, the red middle inner tower is protected while the red
        /// middle outer tower stands.
        /// </summary>
        public bool Unlocked(BradazaMobaUnitR765 structure) {
            if (structure == null || !structure.IsStructure) return true;
            if (!(structure.IsCore || structure.Inner)) return true;
            foreach (var t in structures) if (t != null && t.Side == structure.Side && !t.IsCore) {
                    if (structure.IsCore) { if (t.Inner && !t.Actor.IsAlive) return true; continue; }
                    if (t.Lane == structure.Lane && !t.Inner && t.Actor.IsAlive) return false;
                }
            return !structure.IsCore;
        }
        /// <summary>
        /// Returns the first living core that is not on the given side, or null when none remains.
        /// </summary>
        public Combatant EnemyCore(int side) { foreach (var u in structures) if (u != null && u.IsCore && u.Side != side && u.Actor.IsAlive) return u.Actor; return null; }
        public Combatant Acquire(BradazaMobaUnitR765 unit, float radius) {
            Combatant best = null; float score = float.PositiveInfinity;
            // The lowest score wins. A provoked target scores its distance minus 200, so it beats
            // any unprovoked one. A structure adds 100 to heroes and other structures, so it
            // prefers troops: a hero at 5 scores 105 against a troop at 12, unless the hero
            // provoked it (−195).
            foreach (var c in candidates) if (CanTarget(unit, c)) { float d = BradazaCombatGeometry.FlatDistanceToBody(unit.transform.position, c); if (d <= radius && LineOfSight(unit.Actor, c)) { var target = c.GetComponent<BradazaMobaUnitR765>(); float s = unit.IsProvokedByR768(c) ? d - 200f : d + (unit.IsStructure && (target == null || target.IsStructure) ? 100 : 0); if (s < score) { score = s; best = c; } } }
            return best;
        }
        public void NotifyHeroAggressionR768(Combatant attacker, Combatant victim) {
            // Each living non-core structure on the victim's team that is within 19 of both
            // attacker and victim, and can target and see the attacker, is provoked by that
            // attacker with a value of 4.
            if (!Running || attacker == null || victim == null || !Combatant.AreEnemiesR29(attacker, victim)) return;
            foreach (var structure in structures) if (structure != null && !structure.IsCore && structure.Actor.IsAlive && structure.Actor.CharacterTeamR29 == victim.CharacterTeamR29
                    && BradazaCombatGeometry.FlatDistanceToBody(structure.transform.position, attacker) <= 19f
                    && BradazaCombatGeometry.FlatDistanceToBody(structure.transform.position, victim) <= 19f
                    && CanTarget(structure, attacker) && LineOfSight(structure.Actor, attacker)) structure.ProvokeR768(attacker, 4f);
        }
        public bool CanTarget(BradazaMobaUnitR765 unit, Combatant victim) {
            // The checks run from cheapest to most specific: liveness, scene and map bounds,
            // enmity, hiding, air rules and vision. All of them must pass before the
            // component-specific rules below.
            if (!Running || unit == null || unit.Actor == null || victim == null || !victim.IsAlive
                || !victim.gameObject.activeInHierarchy || !Map.Contains(victim.transform.position, 0f) || victim.gameObject.scene != gameObject.scene
                || !Combatant.AreEnemiesR29(unit.Actor, victim) || victim.IsHiddenR29 || !BradazaAirRulesR37.CanBasic(unit.Actor, victim)
                || !BradazaVisionRulesR762.CanSeeActor(victim, unit.Actor)) return false;
            var guard = victim.GetComponent<BradazaMobaEntGuardR76214>();
            // Structures never target a guard, and other units only target one that is retaliating
            // against them.
            if (guard != null && (unit.IsStructure || !guard.RetaliatingAgainst(unit.Actor))) return false;
            var lugorid = victim.GetComponent<BradazaMobaLugoridR7611>();
            // Giants never target a lugorid, and others only when it reports itself engageable.
            if (lugorid != null && (unit.IsGiant || !lugorid.Engageable)) return false;
            // Probe troops are never targets, and structures are only targets while Unlocked.
            var other = victim.GetComponent<BradazaMobaUnitR765>(); return other == null || (!other.Probe && (!other.IsStructure || Unlocked(other)));
        }
        public static bool LineOfSight(Combatant from, Combatant to) {
            if (from == null || to == null) return false;
            // Aim points closer than 0.01 count as visible, which also avoids dividing by a
            // near-zero length.
            Vector3 delta = to.AimPoint - from.AimPoint; float d = delta.magnitude; if (d < .01f) return true;
            int n = Physics.RaycastNonAlloc(from.AimPoint, delta / d, sightHits, d, ~0, QueryTriggerInteraction.Ignore);
            if (n == sightHits.Length) return false;
            // Any hit whose collider has no Combatant in its parent chain blocks sight, so other
            // fighters standing in between do not.
            for (int i = 0; i < n; i++) { var collider = sightHits[i].collider; if (collider != null && collider.GetComponentInParent<Combatant>() == null) return false; }
            return true;
        }
        /// <summary>Whether a raycast collider is authored walkable ground for mouse movement.</summary>
        public bool IsWalkableColliderR768(Collider candidate) {
            // Only the terrain and bridge mesh colliders collected in BuildHud qualify, so this is
            // false for every collider before Initialize.
            return candidate is MeshCollider mesh && walkable.Contains(mesh);
        }
        /// <summary>Samples walkable terrain/bridge geometry below a point.</summary>
        public bool SampleFloor(Vector3 point, out Vector3 floor) {
            floor = point; float best = float.NegativeInfinity;
            // Each ray starts 20 above the point and reaches 45, so it searches down to 25 below.
            // Only fairly flat surfaces (normal.y over 0.65) count, and the highest such hit wins,
            // which picks a bridge deck over the terrain beneath it.
            foreach (var collider in walkable) if (collider != null && collider.enabled && collider.Raycast(new Ray(point + Vector3.up * 20f, Vector3.down), out var hit, 45f) && hit.normal.y > .65f && hit.point.y > best) { floor = hit.point; best = hit.point.y; }
            return !float.IsNegativeInfinity(best);
        }
        /// <summary>Leaves vision-rule practice without displaying or recording a win/loss.</summary>
        public void AbortPracticeR768() {
            if (!Running) return;
            // finishedElapsed is captured before the state changes, because Elapsed only measures
            // live time while Running.
            finishedElapsed = Elapsed; State = Phase.Finished; StopAllCoroutines(); GiantWaves?.Stop();
            preparingTroops = wavesReady = false; RetireWarmup();
            // Works on copies of Units and missiles, so any change to those lists while units
            // retire or missiles are destroyed cannot break the loops. Structures are left in
            // place.
            var snapshot = Units.ToArray(); foreach (var u in snapshot) if (u != null && !u.IsStructure) u.Retire();
            var shots = missiles.ToArray(); foreach (var m in shots) if (m != null) Destroy(m.gameObject); missiles.Clear();
            // Finish is passed −1 here, unlike a core loss, which passes the winning side.
            GetComponent<BradazaMobaPracticeR768>()?.Finish(-1);
        }
        /// <summary>
        /// Missiles register themselves when fired and unregister when they end, so every teardown
        /// path can destroy whatever is still in flight.
        /// </summary>
        public void Fired(BradazaMobaMissileR765 missile) { if (missile != null) missiles.Add(missile); } public void MissileEnded(BradazaMobaMissileR765 missile) { missiles.Remove(missile); }
        public void UnitDied(BradazaMobaUnitR765 unit) {
            if (!Running || unit == null) return;
            // A core's death ends the match with the same teardown as an abort. Finish receives 1
            // − side, so red core (1) gives 0 and blue core (0) gives 1. The result text is stored
            // in failure, which UpdateHud shows once Running is false.
            if (unit.IsCore) { finishedElapsed = Elapsed; State = Phase.Finished; StopAllCoroutines(); GiantWaves?.Stop(); preparingTroops = wavesReady = false; RetireWarmup(); var troops = Units.ToArray(); foreach (var u in troops) if (u != null && !u.IsStructure) u.Retire(); var shots = missiles.ToArray(); foreach (var m in shots) if (m != null) Destroy(m.gameObject); missiles.Clear(); GameSignals.RaiseMessage(unit.Side == 1 ? "Zafer! Kırmızı ana üs yıkıldı." : "Yenilgi. Mavi ana üs yıkıldı."); failure = unit.Side == 1 ? "ZAFER · Kırmızı ana üs yıkıldı" : "YENİLGİ · Mavi ana üs yıkıldı"; GetComponent<BradazaMobaPracticeR768>()?.Finish(1 - unit.Side); UpdateHud(); }
            else if (unit.IsStructure) GameSignals.RaiseMessage((unit.Side == 0 ? "Mavi" : "Kırmızı") + " kule yıkıldı.");
        }
        void BuildHud() {
            walkable.Clear();
            // Walkable ground is chosen purely by exact collider name or name prefix. This is the
            // only place walkable is filled.
            foreach (var mesh in Map.GetComponentsInChildren<MeshCollider>()) if (mesh.name == "R76_Terrain_Ground" || mesh.name.StartsWith("R763_StoneBridge_", StringComparison.Ordinal)) walkable.Add(mesh);
            GameObject go = new("R765_YerelMac", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)); go.transform.SetParent(transform, false);
            hud = go.GetComponent<Canvas>(); hud.renderMode = RenderMode.ScreenSpaceOverlay;
            hud.sortingOrder = 310;
            // The canvas scales against 1920×1080 and weighs width and height equally.
            CanvasScaler scaler = go.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
            font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); var panel = Rect("Match", go.transform, new Vector2(.5f, 1), new Vector2(0, -20), new Vector2(600, 90)); hudPanel = panel; panel.gameObject.AddComponent<Image>().color = new Color(.03f, .06f, .07f, .88f);
            status = Label(panel, "Yerel deneme", new Vector2(0, -4), new Vector2(590, 38), 20);
            RectTransform startRect = Rect("Start", panel, new Vector2(.5f, 0), new Vector2(0, 5), new Vector2(250, 38));
            var startImage = startRect.gameObject.AddComponent<Image>(); startImage.color = new Color(.16f, .36f, .40f);
            startButton = startRect.gameObject.AddComponent<Button>(); startButton.targetGraphic = startImage; startButton.onClick.AddListener(StartPressed);
            startLabel = Label(startRect, "ANTRENMANI BAŞLAT", Vector2.zero, new Vector2(250, 38), 19); startLabel.rectTransform.anchorMin = startLabel.rectTransform.anchorMax = startLabel.rectTransform.pivot = new Vector2(.5f, .5f);
        }
        /// <summary>
        /// Anchors and pivot share one point, so pos is an offset from that anchor point, for
        /// example the top centre of the parent for (0.5, 1).
        /// </summary>
        static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 pos, Vector2 size) { var go = new GameObject(name, typeof(RectTransform)); var r = go.GetComponent<RectTransform>(); r.SetParent(parent, false); r.anchorMin = r.anchorMax = r.pivot = anchor; r.anchoredPosition = pos; r.sizeDelta = size; return r; }
        Text Label(Transform parent, string value, Vector2 pos, Vector2 size, int textSize) {
 var t = Rect("Label", parent, new Vector2(.5f, 1), pos, size).gameObject.AddComponent<Text>(); t.text = value; t.font = font;
 // Best-fit text shrinks down to size 13, and labels ignore raycasts so they do not swallow clicks
 // meant for the start button underneath.
 t.fontSize = textSize; t.resizeTextForBestFit = true; t.resizeTextMinSize = 13; t.resizeTextMaxSize = textSize; t.alignment = TextAnchor.MiddleCenter; t.color = Color.white; t.raycastTarget = false; return t;
        }
        void UpdateHud() {
            if (status == null) return;
            // The button appears both before the start and after a failed troop check; the panel
            // shrinks from 90 to 44 high whenever it is hidden.
            bool canRetry = State == Phase.Ready || (Running && !preparingTroops && !wavesReady);
            startButton.gameObject.SetActive(canRetry);
            hudPanel.sizeDelta = new Vector2(600, canRetry ? 90 : 44);
            startLabel.text = State == Phase.Ready ? "ANTRENMANI BAŞLAT" : "ASKERLERİ YENİDEN DENE";
            startButton.interactable = Player != null && Player.IsAlive;
            int blue = 0, red = 0;
            // Tower counts include only living non-core structures, with side 0 counted as blue
            // and every other side as red.
            foreach (var tower in structures) if (tower != null && !tower.IsCore && tower.Actor.IsAlive) { if (tower.Side == 0) blue++; else red++; }
            // The status priority is: preparation countdown, then the troop failure text, then the
            // running timer with tower counts and the next-wave countdown, then the text for the
            // non-running states.
            if (Running && preparingTroops) status.text = $"ANTRENMAN AÇIK · Asker kontrolü {Mathf.CeilToInt(Mathf.Max(0, warmDeadline - Time.unscaledTime))} sn";
            else if (Running && !wavesReady) status.text = failure ?? "KULE ANTRENMANI · Askerler hazır değil";
            else if (Running) status.text = $"ANTRENMAN · {TimeSpan.FromSeconds(Elapsed):mm\\:ss} · Kule {blue}–{red} · Dalga {wave} / {Mathf.CeilToInt(Mathf.Max(0, nextWave - Time.time))} sn";
            else status.text = State == Phase.Loading ? "Asker animasyonları hazırlanıyor…" : failure ?? "ANTRENMAN · 3 koridor · Dış kule → iç kule → üs";
        }
        void OnGUI() {
            // Bars are drawn only during the Repaint event, and not at all while Closed or without
            // a main camera.
            if (State == Phase.Closed || Event.current.type != EventType.Repaint || Camera.main == null) return;
            Color old = GUI.color;
            foreach (var unit in Units) {
                if (unit == null || unit.Actor == null || !unit.Actor.IsAlive || unit.Probe || !BradazaVisionRulesR762.CanRenderActor(unit.Actor)) continue;
                // The bar height above the unit depends on its kind: 7.5 for structures, 4.7 for
                // giants and 2.2 for troops. A point behind the camera (z ≤ 0) is skipped.
                Vector3 head = Camera.main.WorldToScreenPoint(unit.transform.position + Vector3.up * (unit.IsStructure ? 7.5f : unit.IsGiant ? 4.7f : 2.2f));
                if (head.z <= 0 || !BradazaMatchUiR7617.CanDrawWorldLabel(head)) continue;
                // GUI space has its origin at the top, so the screen y value is flipped with
                // Screen.height − head.y.
                float width = unit.IsStructure ? 66 : unit.IsGiant ? 46 : 31; Rect bar = new(head.x - width * .5f, Screen.height - head.y, width, 5);
                // Draws the full dark background first, then narrows the same rect to the health
                // fraction for the coloured fill.
                GUI.color = new Color(.03f, .03f, .03f, .9f); GUI.DrawTexture(bar, Texture2D.whiteTexture); bar.width *= unit.Actor.HealthNormalized;
                // Structures that are still locked are drawn grey, side 0 blue and every other
                // side red.
                GUI.color = unit.IsStructure && !Unlocked(unit) ? Color.gray : unit.Side == 0 ? new Color(.20f, .78f, .95f) : new Color(1f, .30f, .18f); GUI.DrawTexture(bar, Texture2D.whiteTexture);
            }
            GUI.color = old;
        }
        public void Shutdown() {
            // A repeat call while already Closed only ends the source balance, so the
            // OnDisable/OnDestroy pair is harmless. Structures are not retired here, only troops,
            // missiles, helpers and the HUD.
            if (State == Phase.Closed) { BradazaMobaSourceBalanceR76212.End(this); return; } State = Phase.Closed; StopAllCoroutines(); RetireWarmup(); GetComponent<BradazaMobaCombatTextR7615>()?.Shutdown(); GiantWaves?.Stop(); GetComponent<BradazaMobaPracticeR768>()?.Shutdown(); BradazaMobaSourceBalanceR76212.End(this); preparingTroops = wavesReady = false;
            if (practice != null) { practice.active = false; Destroy(practice); practice = null; }
            var snapshot = Units.ToArray(); foreach (var u in snapshot) if (u != null && !u.IsStructure) u.Retire();
            var shots = missiles.ToArray(); foreach (var m in shots) if (m != null) Destroy(m.gameObject); missiles.Clear(); candidates.Clear();
            if (hud != null) hud.gameObject.SetActive(false); if (missileMaterial != null) Destroy(missileMaterial);
        }
        /// <summary>
        /// Disabling or destroying the component always closes the match, and a later call takes
        /// the early Closed path.
        /// </summary>
        void OnDisable() { Shutdown(); } void OnDestroy() { Shutdown(); }
    }
}
