/*
 * Loads the giant prefab and builds a hidden probe unit to prove the model and its Animator work
 * before any giant wave is allowed. Initialize must run first; Update then polls the probe from
 * the next frame until both validations pass or a 4-second unscaled deadline expires, and Ready
 * gates SpawnWave. Any Fail clears Ready and retires the probe, so giant spawning stays off
 * afterwards. SpawnWave places at most one giant per lane and side on giant waves, and Archive
 * keeps the stats of departing giants so Snapshot can total archived and live giants without
 * counting any twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    [DisallowMultipleComponent] public sealed class BradazaMobaGiantWavesR7612 : MonoBehaviour
    {
        /// <summary>
        /// This serializable snapshot of readiness, spawn counts and combat totals is filled by
        /// Snapshot; visualStatus keeps its default text here.
        /// </summary>
        [Serializable] public sealed class AuditData { public bool sourceReady; public bool visualPass; public string issue; public int wave; public int blueSpawned, redSpawned, skippedSpawns, aliveBlue, aliveRed; public int punches, stomps, rocksReleased, damagingHits; public float actualDamage; public string visualStatus = "NOT_VERIFIED: inspect actual Play footage"; }
        private BradazaMobaMatchR765 match; private GameObject source; private BradazaMobaUnitR765 probe;
        /// <summary>
        /// beganFrame lets Update skip the frame in which Initialize created the probe.
        /// </summary>
        private bool preparing, stopped; private float deadline; private int beganFrame;
        private int spawnedBlue, spawnedRed, skipped;
        private int archivedPunches, archivedStomps, archivedRocks, archivedHits; private float archivedDamage;
        /// <summary>
        /// The archived set blocks a second Archive of the same unit and excludes archived units
        /// from the live sums.
        /// </summary>
        private readonly HashSet<BradazaMobaUnitR765> archived = new HashSet<BradazaMobaUnitR765>(); private readonly Collider[] overlaps = new Collider[64];
        public bool Ready { get; private set; } public string Issue { get; private set; }
        public void Initialize(BradazaMobaMatchR765 owner)
        {
            match = owner;
            source = Resources.Load<GameObject>("BradazaMobaR7612/Giant");
            if (source == null) { Fail("Dağ Devi prefabı hazırlanmadı; Console'daki R76.12 kaynak sonucunu kontrol et."); return; }
            BradazaMobaLaneR76 lane = match.LaneR768(0, "middle");
            Vector3 point;
            // The probe's spawn point is searched around a spot 5 units right of the blue entry
            // point.
            if (lane == null || !FindSpawn(match.Map.BlueEntryPoint + Vector3.right * 5f, out point)) { Fail("Dağ Devi denetimi için boş doğma alanı bulunamadı."); return; }
            try
            {
                probe = BradazaMobaUnitR765.Troop(match, source, lane, false, point, true, true);
                if (probe == null) { Fail("Dağ Devi model bileşeni eksik."); return; }
                match.Units.Add(probe);
                // All of the probe's renderers are switched off so it never shows in play.
                foreach (Renderer r in probe.GetComponentsInChildren<Renderer>()) r.forceRenderingOff = true;
                preparing = true; deadline = Time.unscaledTime + 4f; beganFrame = Time.frameCount;
            }
            catch (Exception exception) { Fail("Dağ Devi denetimi: " + exception.Message); }
        }
        void Update()
        {
            if (!preparing || stopped || Time.frameCount <= beganFrame) return;
            try
            {
                if (probe == null) { Fail("Dağ Devi denetim nesnesi kaldırıldı."); return; }
                string reason;
                // Both checks must pass; the probe is then retired, since it only existed to
                // validate the prefab.
                if (probe.ValidateGiant(out reason) && probe.ValidateAttackClip(out reason)) { Ready = true; preparing = false; RetireProbe(); return; }
                // The reason from the failed check is kept, and the timeout message is used only
                // when that reason is null.
                if (Time.unscaledTime >= deadline) Fail(reason ?? "Dağ Devi Animator hazırlığı zaman aşımına uğradı.");
            }
            catch (Exception exception) { Fail("Dağ Devi Animator: " + exception.Message); }
        }
        private void Fail(string reason)
        {
            Issue = reason; Ready = false; preparing = false; RetireProbe();
            Debug.LogWarning("[BRADAZA R76.12] " + reason + " Normal minyonlar devam eder; başka model dev olarak kullanılmaz.", this);
        }
        /// <summary>
        /// Retire is called before the reference is cleared, so repeated calls are harmless.
        /// </summary>
        private void RetireProbe() { if (probe != null) probe.Retire(); probe = null; }
        /// <summary>
        /// As a coroutine this makes up to six attempts, three lanes by two sides, pausing 0.15 s
        /// after each lane name.
        /// </summary>
        public IEnumerator SpawnWave(int wave)
        {
            if (!Ready || stopped || !BradazaMobaGiantRulesR7612.IsGiantWave(wave)) yield break;
            int added = 0;
            string[] names = { "top", "middle", "bottom" };
            foreach (string name in names)
            {
                for (int side = 0; side < 2; side++)
                {
                    // This is rechecked on every attempt because an earlier Spawn may have called
                    // Fail, or the match may have ended during a pause.
                    if (!Ready || stopped || !match.Running) yield break;
                    BradazaMobaLaneR76 lane = match.LaneR768(side, name);
                    // At least two waypoints are needed to get the lane direction.
                    if (lane == null || lane.waypoints == null || lane.waypoints.Length < 2) continue;
                    if (!BradazaMobaGiantRulesR7612.CanSpawn(wave, Living(side, name), match.CountTroops(side, name))) continue;
                    Vector3 tangent = lane.waypoints[1].position - lane.waypoints[0].position; tangent.y = 0f;
                    // The spawn spot lies 3 units behind the first waypoint, against the
                    // horizontal direction of the first segment; a zero-length segment leaves it
                    // on the waypoint.
                    Vector3 front = lane.waypoints[0].position - tangent.normalized * 3f, point;
                    // A lane with no clear ground is counted in skipped and left without a giant.
                    if (!FindSpawn(front, out point)) { skipped++; continue; }
                    if (Spawn(lane, point)) added++;
                }
                yield return new WaitForSeconds(0.15f);
            }
            if (added > 0) GameSignals.RaiseMessage("Kuşatma dalgası " + wave + ": Dağ Devleri koridorlara çıktı.");
        }
        private bool Spawn(BradazaMobaLaneR76 lane, Vector3 point)
        {
            BradazaMobaUnitR765 unit = null;
            try
            {
                unit = BradazaMobaUnitR765.Troop(match, source, lane, false, point, false, true);
                string reason = "Dağ Devi oluşturulamadı.";
                // A unit that fails validation is retired and Fail is called, which turns off
                // every later giant spawn.
                if (unit == null || !unit.ValidateGiant(out reason)) { if (unit != null) unit.Retire(); Fail(reason); return false; }
                // Lane team 0 counts as blue and any other team as red.
                match.Units.Add(unit); if (lane.team == 0) spawnedBlue++; else spawnedRed++; return true;
            }
            catch (Exception exception) { if (unit != null) unit.Retire(); Fail("Dev dalgası: " + exception.Message); return false; }
        }
        private int Living(int side, string lane)
        {
            int count = 0;
            // A null lane counts giants in every lane; probes and dead giants are never counted.
            foreach (BradazaMobaUnitR765 unit in match.Units)
                if (unit != null && unit.IsGiant && !unit.Probe && unit.Side == side && (lane == null || unit.Lane == lane) && unit.Actor != null && unit.Actor.IsAlive) count++;
            return count;
        }
        private bool FindSpawn(Vector3 point, out Vector3 safe)
        {
            safe = point;
            for (int i = 0; i < 25; i++)
            {
                // Candidates form rings: index 0 is the point itself, 1–8 lie at 1.8, 9–16 at 3.6
                // and 17–24 at 5.4, spaced 45° apart, so index 10 is 3.6 units away at 45°.
                float radius = i == 0 ? 0f : i <= 8 ? 1.8f : i <= 16 ? 3.6f : 5.4f;
                float angle = ((i - 1) % 8) * Mathf.PI * 0.25f;
                Vector3 cand = point + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                // A candidate must sit inside the map with a 1.2 inset and have a floor under it.
                Vector3 snapped; if (!match.Map.Contains(cand, -1.2f) || !match.SampleFloor(cand, out snapped)) continue;
                // A 0.76-radius capsule from 0.85 to 3.55 above the floor checks room for the
                // body, and a full buffer counts as blocked.
                int count = Physics.OverlapCapsuleNonAlloc(snapped + Vector3.up * 0.85f, snapped + Vector3.up * 3.55f, 0.76f, overlaps, ~0, QueryTriggerInteraction.Ignore);
                if (count == overlaps.Length) continue;
                bool nonWalkable = false;
                for (int o = 0; o < count; o++) if (overlaps[o] != null && !match.IsWalkableColliderR768(overlaps[o])) { nonWalkable = true; break; }
                if (nonWalkable) continue;
                // The returned point is raised 0.08 above the sampled floor.
                safe = snapped + Vector3.up * 0.08f; return true;
            }
            return false;
        }
        public void Archive(BradazaMobaUnitR765 unit)
        {
            // Probes, non-giants, units without combat data and units already archived are
            // ignored; HashSet.Add returning false catches the repeats.
            if (unit == null || unit.Probe || !unit.IsGiant || unit.GiantCombat == null || !archived.Add(unit)) return;
            BradazaMobaGiantCombatR7612 combat = unit.GiantCombat;
            archivedPunches += combat.Punches; archivedStomps += combat.Stomps;
            archivedRocks += combat.Rocks; archivedHits += combat.Hits; archivedDamage += combat.EffectiveDamage;
        }
        public AuditData Snapshot()
        {
            var data = new AuditData { sourceReady = Ready, issue = Issue, wave = match != null ? match.WaveR7612 : 0,
                blueSpawned = spawnedBlue, redSpawned = spawnedRed, skippedSpawns = skipped,
                punches = archivedPunches, stomps = archivedStomps, rocksReleased = archivedRocks,
                damagingHits = archivedHits, actualDamage = archivedDamage };
            // With no match only the archived totals are returned, and the alive counts stay zero.
            if (match == null) return data;
            data.aliveBlue = Living(0, null); data.aliveRed = Living(1, null);
            foreach (BradazaMobaUnitR765 u in match.Units)
            {
                // Live giants not yet archived are added on top of the archived totals.
                if (u == null || !u.IsGiant || u.Probe || u.GiantCombat == null || archived.Contains(u)) continue;
                BradazaMobaGiantCombatR7612 c = u.GiantCombat;
                data.punches += c.Punches; data.stomps += c.Stomps; data.rocksReleased += c.Rocks;
                data.damagingHits += c.Hits; data.actualDamage += c.EffectiveDamage;
            }
            return data;
        }
        public void Stop()
        {
            // Nothing here resets stopped, so after Stop, and therefore after OnDisable, Update
            // and SpawnWave stay inactive even if the component is re-enabled.
            stopped = true; preparing = false; RetireProbe();
        }
        void OnDisable() { Stop(); }
    }
}
