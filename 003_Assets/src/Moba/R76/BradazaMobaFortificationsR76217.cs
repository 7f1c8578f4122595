/*
 * Plans, builds, repairs and removes base fortifications around both team cores in a practice
 * match: for each lane, two corner towers plus the wall pieces joining them, where the lane leaves
 * a circle around the core. Begin finds both cores and tries several circle radii until every lane
 * exit on both sides fits the layout. It then hides scenery under the footprints, places tower
 * pads and rebuilds navigation. Purchases pass BlockReason, take a receipt from the fort rules and
 * spawn bodies. Update finishes due builds and repairs, and rolls back if an exception is thrown;
 * Destroyed reacts to pieces falling. State is kept per site (index = side * 3 + lane slot) and
 * per piece in one plan list whose Id equals its position; End must undo all of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// A negative execution order makes this Update run before components left at the default
    /// order.
    /// </summary>
    [DefaultExecutionOrder(-300), DisallowMultipleComponent]
    public sealed class BradazaMobaFortificationsR76217 : MonoBehaviour
    {
        public BradazaMobaEconomyR7617 Economy { get; private set; }
        public BradazaMobaFortRulesR76217 Rules { get; private set; }
        public BradazaMobaMatchR765 Match => Economy?.Practice?.Match;
        /// <summary>
        /// Every condition must hold. After End clears running, Live is false even if the economy
        /// is still running.
        /// </summary>
        public bool Live { get { return running && Economy != null && Economy.Started && Economy.Rules.Running && Economy.Practice.Live; } }
        /// <summary>
        /// Changes whenever a piece is spawned, destroyed, rolled back or cleared in End, so a
        /// stored value can be compared to detect that blocking geometry changed.
        /// </summary>
        public int NavigationRevision { get; private set; }
        public const float HalfWidth = 1.90f, HalfDepth = 1.90f;
        /// <summary>
        /// Two sides times three lanes. Sites 0–2 belong to side 0 and 3–5 to side 1; index / 3 is
        /// the side and index % 3 the lane.
        /// </summary>
        private const int Sites = 6;
        /// <summary>
        /// A piece's Id is its position in this list. plan[id] lookups therefore depend on the list
        /// only ever being cleared as a whole, never having single items removed.
        /// </summary>
        private readonly List<Planned> plan = new List<Planned>();
        /// <summary>
        /// The receipt of the construction currently running on each site. Rollback compares
        /// against it so a stale receipt is ignored.
        /// </summary>
        private readonly BradazaMobaFortRulesR76217.Receipt[] pending = new BradazaMobaFortRulesR76217.Receipt[Sites];
        /// <summary>
        /// Ids of pieces spawned by the current wall purchase on each site, so a rollback retires
        /// only those and not pieces that were already standing.
        /// </summary>
        private readonly List<int>[] created = new List<int>[Sites];
        private readonly Repair[] repairs = new Repair[Sites];
        /// <summary>
        /// Per-site cooldown set after a failed build (10 s) or failed repair (3 s); BlockReason
        /// refuses purchases until it passes.
        /// </summary>
        private readonly float[] retryAt = new float[Sites];
        /// <summary>
        /// Per-side time before a bot may buy again, set 20 s after a successful bot purchase.
        /// </summary>
        private readonly float[] nextBotBuild = new float[2];
        private readonly List<GameObject> pads = new List<GameObject>();
        private readonly List<GameObject> clearedScenery = new List<GameObject>();
        /// <summary>
        /// Shared overlap buffer. A query that fills it is treated as failing, because further hits
        /// may have been dropped.
        /// </summary>
        private readonly Collider[] overlaps = new Collider[96];
        private readonly HashSet<Combatant> actors = new HashSet<Combatant>();
        /// <summary>
        /// Cached child colliders per actor. FlightPairs flushes the cache every second and prunes
        /// actors that are gone.
        /// </summary>
        private readonly Dictionary<Combatant, Collider[]> actorColliders = new Dictionary<Combatant, Collider[]>();
        private readonly List<Combatant> expiredActors = new List<Combatant>();
        private BradazaMobaFortArtR76217 art;
        private bool running, navPreparing;
        private float nextPairs, nextColliderRefresh;
        private string problem;

        /// <summary>
        /// A null Body means the piece is not standing (never built or destroyed). DestroyedAt
        /// starts at -100, so a never-built piece always passes the 25 s repair wait (-100 + 25
        /// &lt; any Time.time).
        /// </summary>
        private sealed class Planned { public int Id, Index; public bool Tower; public float Width, Depth, Foundation; public Vector3 Point; public Quaternion Rotation; public BradazaMobaFortBodyR76217 Body; public float DestroyedAt = -100; }
        /// <summary>
        /// Seat is the economy index that paid. Pieces lists the plan ids to rebuild once ReadyAt
        /// passes.
        /// </summary>
        private sealed class Repair { public int Seat, Price; public float ReadyAt; public readonly List<int> Pieces = new List<int>(); }
        /// <summary>
        /// Must run before Begin, which reads Economy.Rules and the match through it.
        /// </summary>
        public void Initialize(BradazaMobaEconomyR7617 owner) { Economy = owner; }

        public static string SlotNameR76218(int slot)
        {
            // Any slot other than 0 or 1, including out-of-range values, gets the third label.
            switch (slot) { case 0: return "ÜST KORİDOR"; case 1: return "ORTA KORİDOR"; default: return "ALT KORİDOR"; }
        }
        /// <summary>
        /// Calls End first so a repeated Begin starts from empty state. Any exception ends the
        /// component again and stores its message in problem, which BlockReason and Describe report
        /// before anything else.
        /// </summary>
        public void Begin()
        {
            End(); Rules = new BradazaMobaFortRulesR76217(Economy.Rules); problem = null;
            try
            {
                if (Match == null || Match.Map == null) throw new InvalidOperationException("Üs haritası hazır değil.");
                art = new BradazaMobaFortArtR76217(); art.Load();
                Vector3[] cores = new Vector3[2]; bool[] found = new bool[2];
                foreach (BradazaMobaUnitR765 active in Match.StructuresR768)
                    if (active != null && active.IsCore && active.Side >= 0 && active.Side < 2) { cores[active.Side] = active.transform.position; found[active.Side] = true; }
                if (!found[0] || !found[1]) throw new InvalidOperationException("İki ana üs bulunamadı.");
                bool fit = false;
                // Radii are tried in this order and the first one where both sides fit wins. The
                // plan is cleared on each attempt, so a side-0 plan left by a failed radius never
                // survives.
                foreach (float radius in new[] { 23f, 24.5f, 22f, 26f })
                {
                    plan.Clear();
                    if (PlanSide(0, cores[0], cores[1], radius) && PlanSide(1, cores[1], cores[0], radius)) { fit = true; break; }
                }
                // Thrown before any purchase exists, so no gold has been taken at this point.
                if (!fit) throw new InvalidOperationException("Sur çevresi mevcut üs/kule/zemin düzenine sığmadı; altın harcanmadı.");
                // The created lists exist only from here on, which is why End clears them with a
                // null check.
                for (int site = 0; site < Sites; site++) created[site] = new List<int>();
                ClearFoundationScenery(); running = true;
                foreach (Planned part in plan)
                {
                    if (!part.Tower) continue;
                    // part.Index / 3 is the side. Pads are created in plan order for tower pieces
                    // only, and Update pairs pads with towers by counting towers in that same
                    // order.
                    GameObject pad = art.Pad(transform, part.Point, part.Rotation, part.Index / 3);
                    pad.transform.localScale = new Vector3(part.Width / 7.6f, 1, part.Depth / 3.8f);
                    pad.name = SlotNameR76218(part.Index % 3) + " · Kule yeri";
                    // Pads are shown only to the local player's team; Update re-evaluates this
                    // every frame.
                    pad.SetActive(IsLocalTeam(part.Index / 3));
                    pads.Add(pad);
                }
                // Navigation is rebuilt only when some scenery was hidden.
                if (clearedScenery.Count > 0) StartCoroutine(RebuildNavigation());
            }
            catch (Exception ex)
            {
                End();
                problem = ex.Message;
                Debug.LogError("[BRADAZA R76.20.18] " + problem, this);
            }
        }
        /// <summary>
        /// While this runs, navPreparing blocks purchases. If navigation is still not ready
        /// afterwards, problem is set, which BlockReason then returns for every purchase.
        /// </summary>
        private IEnumerator RebuildNavigation()
        {
            navPreparing = true;
            yield return Economy.Practice.Navigation.Build(Match);
            navPreparing = false;
            if (!Economy.Practice.Navigation.Ready) problem = "Sur çevresinin yolları hazırlanamadı.";
        }
        private bool PlanSide(int side, Vector3 core, Vector3 other, float radius)
        {
            // A flat unit direction from this core toward the other core. Angles are measured in
            // this frame, so both sides feed the layout the same way.
            Vector3 forward = other - core; forward.y = 0; forward.Normalize();
            Quaternion local = Quaternion.LookRotation(forward);
            float[] angles = new float[3]; string[] lanes = { "top", "middle", "bottom" };
            for (int slot = 0; slot < 3; slot++)
            {
                BradazaMobaLaneR76 lane = Match.LaneR768(side, lanes[slot]);
                // A missing lane, or one that never crosses the circle, rejects the whole radius
                // for both sides.
                if (lane?.waypoints == null || !CircleExit(core, radius, lane.waypoints, out Vector3 exit)) return false;
                Vector3 d = Quaternion.Inverse(local) * (exit - core);
                // Yaw in degrees, with 0 pointing straight at the enemy core. An exit directly to
                // the local +x side gives Atan2(1, 0) = 90.
                angles[slot] = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            }
            List<BradazaMobaBaseWallLayoutR76218.Piece> arrangement;
            // The layout signals unusable angles with ArgumentException, which is treated like any
            // other misfit of this radius.
            try { arrangement = BradazaMobaBaseWallLayoutR76218.Build(angles, radius); }
            catch (ArgumentException) { return false; }
            foreach (BradazaMobaBaseWallLayoutR76218.Piece item in arrangement)
            {
                Vector3 center = core + local * new Vector3(item.X, 0, item.Z);
                Quaternion rotation = local * Quaternion.Euler(0, item.Yaw, 0);
                // actorsBlock is false here, so living units never prevent planning; only terrain,
                // map bounds and blocking colliders do.
                if (!CheckSite(center, rotation, item.Width, item.Depth, false, out Vector3 floor, out float foundation)) return false;
                plan.Add(new Planned
                {
                    Id = plan.Count, Index = side * 3 + item.Slot, Tower = item.Tower, Width = item.Width, Depth = item.Depth,
                    Point = floor, Rotation = rotation, Foundation = foundation
                });
            }
            return true;
        }
        /// <summary>
        /// Walks the path starting from the center and finds the first segment that starts inside
        /// the flat circle and ends on or outside it. It then solves |inside + t·outside|² = r² for
        /// the larger root t. Example: radius 23, segment from (0,0,20) to (0,0,30): a = 100, b =
        /// 400, c = -129, root = (-400 + 460) / 200 = 0.3, giving exit (0,0,23).
        /// </summary>
        private static bool CircleExit(Vector3 center, float radius, Transform[] path, out Vector3 exit)
        {
            Vector3 previous = center; exit = center;
            foreach (Transform item in path)
            {
                if (item == null) continue;
                // Heights are zeroed only for the distance test; the Lerp below still interpolates
                // the real y.
                Vector3 point = item.position, inside = previous - center, outside = point - previous; inside.y = outside.y = 0;
                if (inside.sqrMagnitude <= radius * radius && (inside + outside).sqrMagnitude >= radius * radius)
                {
                    const float epsilon = 0.0001f;
                    float a = Vector3.Dot(outside, outside), b = 2f * Vector3.Dot(inside, outside), c = inside.sqrMagnitude - radius * radius;
                    // A near-zero segment length would divide by almost nothing, so it fails the
                    // lane instead.
                    if (a < epsilon) return false;
                    // Max(0, …) keeps a discriminant pushed slightly negative by rounding from
                    // producing NaN.
                    float parameter = (-b + Mathf.Sqrt(Mathf.Max(0f, b * b - 4f * a * c))) / (2f * a);
                    exit = Vector3.Lerp(previous, point, parameter); return true;
                }
                previous = point;
            }
            return false;
        }
        /// <summary>
        /// Returns the nearest ancestor (including the collider itself) under the map whose name
        /// has a tree or rock prefix, stopping before the map root. Anything belonging to a
        /// Combatant is never scenery.
        /// </summary>
        private GameObject Scenery(Collider c)
        {
            if (c == null || !c.transform.IsChildOf(Match.Map.transform) || c.GetComponentInParent<Combatant>() != null) return null;
            for (Transform current = c.transform; current != null && current != Match.Map.transform; current = current.parent)
                if (current.name.StartsWith("R76_Tree_", StringComparison.Ordinal) || current.name.StartsWith("R76_Rock_", StringComparison.Ordinal)) return current.gameObject;
            return null;
        }
        /// <summary>
        /// Samples the floor at the center and at the four rotated corners, and rejects the site on
        /// any missed sample or a height spread above 1.60. The floor is lifted to the highest
        /// sample + 0.02, and the foundation reaches down past the lowest: samples 0.0–0.5 give
        /// floor.y 0.52 and foundation 0.64 (minimum 0.12).
        /// </summary>
        private bool CheckSite(Vector3 point, Quaternion rotation, float width, float depth, bool actorsBlock, out Vector3 floor, out float foundation)
        {
            floor = point; foundation = .1f;
            if (!Match.Map.Contains(point, -4) || !Match.SampleFloor(point, out floor)) return false;
            float low = floor.y, high = floor.y;
            for (int xs = -1; xs <= 1; xs += 2)
                for (int zs = -1; zs <= 1; zs += 2)
                {
                    if (!Match.SampleFloor(point + rotation * new Vector3(xs * width * .5f, 0, zs * depth * .5f), out Vector3 sample)) return false;
                    low = Mathf.Min(low, sample.y); high = Mathf.Max(high, sample.y);
                }
            if (high - low > 1.60f) return false;
            floor.y = high + .02f; foundation = Mathf.Max(.12f, floor.y - low + .12f);
            // The box spans from 0.05 to 4.55 above the floor and is padded by 0.12 on each
            // horizontal side. Triggers are ignored.
            int count = Physics.OverlapBoxNonAlloc(floor + Vector3.up * 2.3f, new Vector3(width * .5f + .12f, 2.25f, depth * .5f + .12f), overlaps, rotation, ~0, QueryTriggerInteraction.Ignore);
            if (count >= overlaps.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Collider c = overlaps[i];
                // Walkable ground, scenery that Begin will hide, and existing fort pieces never
                // block.
                if (c == null || Match.IsWalkableColliderR768(c) || Scenery(c) != null || c.GetComponentInParent<BradazaMobaFortBodyR76217>() != null) continue;
                Combatant owner = c.GetComponentInParent<Combatant>();
                // Structures always block. Other combatants block only when actorsBlock is set and
                // they are alive and not flying with an active air body. Colliders with no
                // combatant that pass the previous filters block as well.
                if (owner != null && (owner.GetComponent<BradazaMobaUnitR765>()?.IsStructure != true &&
                        (!actorsBlock || !owner.IsAlive || owner.GetComponent<BradazaAirBodyR37>()?.ActiveR37 == true))) continue;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Uses 0.4 padding, wider than CheckSite's 0.12. The set removes duplicates where one
        /// object touches several pieces, and only active objects are recorded, so End re-enables
        /// exactly what was hidden here.
        /// </summary>
        private void ClearFoundationScenery()
        {
            HashSet<GameObject> occupied = new HashSet<GameObject>();
            foreach (Planned p in plan)
            {
                int count = Physics.OverlapBoxNonAlloc(p.Point + Vector3.up * 2.3f, new Vector3(p.Width * .5f + .4f, 2.25f, p.Depth * .5f + .4f), overlaps, p.Rotation, ~0, QueryTriggerInteraction.Ignore);
                if (count >= overlaps.Length) throw new InvalidOperationException("Sur çevresinde çok fazla engel var.");
                for (int i = 0; i < count; i++)
                { GameObject item = Scenery(overlaps[i]); if (item != null && item.activeSelf) occupied.Add(item); }
            }
            foreach (GameObject item in occupied) { clearedScenery.Add(item); item.SetActive(false); }
            // Pushes the deactivations into physics so queries later in the same frame no longer
            // hit the hidden scenery.
            Physics.SyncTransforms();
        }

        private int PlayerSite(int slot)
        {
            // Four seats per side: PlayerIndex 5 with slot 2 gives 5 / 4 * 3 + 2 = 5. Returns -1
            // for a missing economy, player or slot.
            return Economy == null || Economy.PlayerIndex < 0 || slot < 0 || slot >= 3 ? -1 : Economy.PlayerIndex / 4 * 3 + slot;
        }
        public string BlockReason(int slot, BradazaMobaFortRulesR76217.Weapon kind) { return BlockReason(Economy?.Practice?.Find(Match?.Player), PlayerSite(slot), kind); }
        /// <summary>
        /// Checks run in order and the first failing one is returned; null means the purchase may
        /// proceed. The stored problem outranks everything.
        /// </summary>
        private string BlockReason(BradazaMobaPracticeR768.Seat seat, int index, BradazaMobaFortRulesR76217.Weapon kind)
        {
            if (problem != null) return problem;
            if (!Live || Rules == null || index < 0 || index >= Sites || seat == null) return "İnşa için antrenmanı başlat.";
            if (navPreparing || !Economy.Practice.Navigation.Ready) return "Üs yolları hazırlanıyor.";
            if (repairs[index] != null) return "Bu hatta onarım sürüyor.";
            if (Time.time < retryAt[index]) return "Teknik inşa hatasından sonra birkaç saniye bekle.";
            // Wall on a site that exists means a repair, not a new build.
            if (kind == BradazaMobaFortRulesR76217.Weapon.Wall && Rules.Get(index).Exists)
            {
                if (Rules.Get(index).Constructing) return "Bu hatta inşa sürüyor.";
                if (index / 3 != seat.side) return "Yalnız kendi takımının surunu onarabilirsin.";
                int repairGold = RepairPrice(index, true);
                // A price of zero for eligible pieces while ineligible ones still cost something
                // means pieces fell less than 25 s ago.
                if (repairGold == 0) return RepairPrice(index, false) > 0 ? "Yıkılan parçalar için 25 sn bekle." : "Bu sur hattı sağlam.";
                if (Economy.Rules.Get(BradazaMobaEconomyR7617.Index(seat)).Gold < repairGold) return "Onarım için " + repairGold + " altın gerekli.";
            }
            else
            {
                string rule = Rules.BlockReason(BradazaMobaEconomyR7617.Index(seat), index, kind, Time.time);
                if (rule != null) return rule;
                // Weapon upgrades need both towers of the site standing and alive.
                if (kind != BradazaMobaFortRulesR76217.Weapon.Wall && AliveTowers(index) != 2)
                    return "Silah yükseltmeden önce yıkılan kuleyi onar.";
            }
            string trade = Economy.TradeBlockReasonR76182(seat);
            if (trade != null) return trade;
            foreach (Planned p in plan)
            {
                // Skips standing walls but still checks standing towers and all missing pieces. An
                // enemy within 12 flat units of any of them blocks the purchase.
                if (p.Index != index || (p.Body != null && !p.Tower)) continue;
                foreach (Combatant enemy in Match.CandidatesR768)
                    if (enemy != null && enemy.IsAlive && enemy.CharacterTeamR29 == Match.Team(1 - seat.side) &&
                        BradazaCombatGeometry.FlatDistanceToBody(p.Point, enemy) < 12) return "Sur hattına düşman çok yakın.";
                // Only pieces that still need spawning require a free footprint, and here living
                // ground units count as blockers.
                if (p.Body == null && !CheckSite(p.Point, p.Rotation, p.Width, p.Depth, true, out _, out _)) return "İnşa alanı dolu; birimlerin geçmesini bekle.";
            }
            return null;
        }
        private int AliveTowers(int index)
        {
            int count = 0;
            foreach (Planned p in plan) if (p.Index == index && p.Tower && p.Body != null && p.Body.Actor.IsAlive) count++;
            return count;
        }
        /// <summary>
        /// With eligible set, counts only pieces down for at least 25 s; never-built pieces always
        /// count because of their -100 default. The layout turns the counts into gold.
        /// </summary>
        private int RepairPrice(int index, bool eligible)
        {
            int walls = 0, towers = 0;
            foreach (Planned p in plan)
                if (p.Index == index && p.Body == null && (!eligible || Time.time >= p.DestroyedAt + 25f))
                { if (p.Tower) towers++; else walls++; }
            return BradazaMobaBaseWallLayoutR76218.RepairPrice(walls, towers);
        }
        public string WallButtonR76218(int slot)
        {
            int index = PlayerSite(slot);
            // A site that does not exist shows the fixed new-build label; otherwise the current
            // eligible repair price is shown.
            return Rules == null || index < 0 || !Rules.Get(index).Exists
                ? "2 BURÇ + SUR · 600"
                : "ONAR · " + RepairPrice(index, true);
        }
        public bool Purchase(int slot, BradazaMobaFortRulesR76217.Weapon kind) { return Purchase(Economy?.Practice?.Find(Match?.Player), PlayerSite(slot), kind, true); }
        /// <summary>
        /// inform is false for bots, so they get no notices, though announcements to the local team
        /// still happen. Wall on an existing site branches to a repair and never reaches the rules'
        /// TryBegin.
        /// </summary>
        private bool Purchase(BradazaMobaPracticeR768.Seat seat, int index, BradazaMobaFortRulesR76217.Weapon kind, bool inform)
        {
            string block = BlockReason(seat, index, kind);
            if (block != null) { if (inform) Economy.SetNotice(block); return false; }
            if (kind == BradazaMobaFortRulesR76217.Weapon.Wall && Rules.Get(index).Exists) return BeginRepair(seat, index, inform);
            BradazaMobaFortRulesR76217.Receipt receipt;
            if (!Rules.TryBegin(BradazaMobaEconomyR7617.Index(seat), index, kind, Time.time, out receipt, out block)) { if (inform) Economy.SetNotice(block); return false; }
            // The receipt is stored before any body is spawned, so a rollback triggered below
            // finds it current.
            pending[index] = receipt; created[index].Clear();
            try
            {
                if (kind == BradazaMobaFortRulesR76217.Weapon.Wall)
                {
                    // A new wall build spawns every missing piece of the site and records each id
                    // for rollback.
                    foreach (Planned p in plan)
                        if (p.Index == index && p.Body == null) { CreatePiece(p); created[index].Add(p.Id); }
                }
                else foreach (Planned p in plan) if (p.Index == index && p.Tower && p.Body != null) p.Body.BeginWeapon(kind);
            }
            catch (Exception ex) { Rollback(index, receipt, ex); return false; }
            string notice = (seat.side == 0 ? "Mavi" : "Kırmızı") + " · " + SlotNameR76218(index % 3) + " · İnşa başladı · -" +
                receipt.Price + " altın";
            if (inform) Economy.SetNotice(notice);
            Announce(seat.side, notice);
            return true;
        }
        /// <summary>
        /// Resetting nextPairs makes the next Update run FlightPairs, so the new blocker gets its
        /// flyer collision setup without waiting.
        /// </summary>
        private void CreatePiece(Planned p)
        {
            p.Body = BradazaMobaFortBodyR76217.Create(this, p.Index, p.Point, p.Rotation, art, p.Id, p.Tower, p.Width, p.Depth, p.Foundation);
            NavigationRevision++; nextPairs = 0;
        }
        /// <summary>
        /// Pieces and price use the same 25 s rule as RepairPrice. Gold is spent immediately, while
        /// the pieces appear only after 8 s in CompleteRepair. A failed spend returns false without
        /// any notice.
        /// </summary>
        private bool BeginRepair(BradazaMobaPracticeR768.Seat seat, int index, bool inform)
        {
            Repair repair = new Repair { Seat = BradazaMobaEconomyR7617.Index(seat), ReadyAt = Time.time + 8f, Price = RepairPrice(index, true) };
            foreach (Planned p in plan) if (p.Index == index && p.Body == null && Time.time >= p.DestroyedAt + 25f) repair.Pieces.Add(p.Id);
            if (repair.Price <= 0 || !Economy.Rules.TrySpend(repair.Seat, repair.Price)) return false;
            repairs[index] = repair;
            if (inform) Economy.SetNotice("Sur onarımı başladı · " + repair.Pieces.Count + " bölüm · -" + repair.Price + " altın · 8 sn");
            return true;
        }
        /// <summary>
        /// Validates every piece first and spawns only afterwards, so a blocked footprint or a
        /// nearby enemy fails before any body exists. Any exception retires what was spawned,
        /// refunds the full price and sets a 3 s retry.
        /// </summary>
        private void CompleteRepair(int index)
        {
            Repair repair = repairs[index];
            if (repair == null || Time.time < repair.ReadyAt) return;
            // This local list shadows the created field and tracks only pieces spawned by this
            // repair.
            List<int> created = new List<int>();
            try
            {
                if (!Rules.Get(index).Exists) throw new InvalidOperationException("Sur hattı tamamen yıkıldı; onarım iptal edildi.");
                foreach (int id in repair.Pieces)
                {
                    Planned p = plan[id];
                    if (p.Body != null) continue;
                    if (!CheckSite(p.Point, p.Rotation, p.Width, p.Depth, true, out _, out _)) throw new InvalidOperationException("Onarım alanı doldu.");
                    foreach (Combatant enemy in Match.CandidatesR768)
                        if (enemy != null && enemy.IsAlive && enemy.CharacterTeamR29 == Match.Team(1 - index / 3) &&
                            BradazaCombatGeometry.FlatDistanceToBody(p.Point, enemy) < 12) throw new InvalidOperationException("Onarım alanına düşman geldi.");
                }
                BradazaMobaFortRulesR76217.State state = Rules.Get(index).Status;
                foreach (int id in repair.Pieces)
                {
                    if (plan[id].Body != null) continue;
                    Planned p = plan[id]; CreatePiece(p); created.Add(id);
                    // Rebuilt towers get the site's current weapon back and are finished at once,
                    // with no construction wait.
                    if (p.Tower && (state == BradazaMobaFortRulesR76217.State.Archer || state == BradazaMobaFortRulesR76217.State.Catapult))
                        p.Body.BeginWeapon(state == BradazaMobaFortRulesR76217.State.Archer ? BradazaMobaFortRulesR76217.Weapon.Archer : BradazaMobaFortRulesR76217.Weapon.Catapult);
                    p.Body.FinishConstruction();
                }
                repairs[index] = null; Announce(index / 3, "Sur onarımı tamamlandı.");
            }
            catch (Exception ex)
            {
                foreach (int id in created) { plan[id].Body?.Retire(); plan[id].Body = null; }
                repairs[index] = null;
                Economy.Rules.RefundConstruction(repair.Seat, repair.Price);
                retryAt[index] = Time.time + 3f; NavigationRevision++;
                if (repair.Seat == Economy.PlayerIndex) Economy.SetNotice(ex.Message + " " + repair.Price + " altın iade edildi.");
            }
        }
        /// <summary>
        /// Ignores a receipt that is no longer pending for the site (replaced, or cleared by
        /// Destroyed). If the previous state was not Ruins, the standing towers had a weapon
        /// started and it is cancelled. A 10 s retry is set.
        /// </summary>
        private void Rollback(int index, BradazaMobaFortRulesR76217.Receipt receipt, Exception ex)
        {
            if (receipt == null || pending[index] != receipt) return;
            foreach (int id in created[index]) { Planned p = plan[id]; p.Body?.Retire(); p.Body = null; }
            created[index].Clear();
            if (receipt.previous != BradazaMobaFortRulesR76217.State.Ruins)
                foreach (Planned p in plan) if (p.Index == index && p.Tower && p.Body != null) p.Body.CancelWeapon();
            bool refunded = Rules.RollbackCreation(receipt); pending[index] = null; retryAt[index] = Time.time + 10; NavigationRevision++;
            // The exception is always logged; the refund notice appears only for the local player
            // and only when the rules report a refund.
            if (refunded && receipt.Seat == Economy.PlayerIndex) Economy.SetNotice("İnşa tamamlanamadı; " + receipt.Price + " altın iade edildi."); Debug.LogException(ex, this);
        }
        public string Describe(int slot)
        {
            int index = PlayerSite(slot);
            if (problem != null) return problem;
            if (Rules == null || index < 0) return "Sur planı hazırlanıyor";
            if (navPreparing) return "Üs yolları hazırlanıyor";
            BradazaMobaFortRulesR76217.Site site = Rules.Get(index);
            // Remaining seconds are rounded up and never shown below zero.
            if (repairs[index] != null) return "Onarım · " + Mathf.Max(0, Mathf.CeilToInt(repairs[index].ReadyAt - Time.time)) + " sn";
            if (site.Constructing) return "İnşa · " + Mathf.Max(0, Mathf.CeilToInt((float)(site.ReadyAt - Time.time))) + " sn";
            // A destroyed site can be bought again once RebuildAt passes; until then the countdown
            // is shown.
            if (!site.Exists) return Time.time >= site.RebuildAt ? "İki burç + bağlı surlar" : "Yıkıldı · " + Mathf.CeilToInt((float)(site.RebuildAt - Time.time)) + " sn";
            int bad = 0;
            foreach (Planned p in plan) if (p.Index == index && p.Body == null) bad++;
            return (site.Status == BradazaMobaFortRulesR76217.State.Wall ? "Burçlar hazır · Silahlar boş" :
                site.Status == BradazaMobaFortRulesR76217.State.Archer ? "Okçu kuleleri hazır" : "Mancınıklar hazır") + "\n" +
                (bad > 0 ? bad + " bölüm yıkıldı" : "Sur hattı sağlam");
        }

        public bool BotNeedsBuild(BradazaMobaHeroBotR768 bot)
        {
            // Bots may not build during the first 180 s of the match, or before their side's
            // cooldown ends.
            if (!Live || bot == null || bot.Side < 0 || bot.Side > 1 || Match.Elapsed < 180 || Time.time < nextBotBuild[bot.Side]) return false;
            foreach (BradazaMobaPracticeR768.Seat member in Economy.Practice.Seats)
                if (member.side == bot.Side && member.bot != null && member.slot < bot.Slot) return false; // builds once per team
            // Needs at least three items. The thresholds below are: 1000 gold for a new build,
            // repair price plus 400 for a repair, and 1400 for a weapon on a bare wall site with
            // both towers alive.
            BradazaMobaEconomyRulesR7617.Hero state = Economy.Rules.Get(bot.Side * 4 + bot.Slot);
            if (state == null || state.ItemCount < 3) return false;
            for (int slot = 0; slot < 3; slot++)
            {
                int index = bot.Side * 3 + slot;
                BradazaMobaFortRulesR76217.Site site = Rules.Get(index);
                if (!site.Exists && state.Gold >= 1000 &&
                    Rules.BlockReason(bot.Side * 4 + bot.Slot, index, BradazaMobaFortRulesR76217.Weapon.Wall, Time.time) == null) return true;
                if (site.Exists && !site.Constructing && RepairPrice(index, true) > 0 && state.Gold >= RepairPrice(index, true) + 400) return true;
                if (site.Status == BradazaMobaFortRulesR76217.State.Wall && AliveTowers(index) == 2 && state.Gold >= 1400) return true;
            }
            return false;
        }
        /// <summary>
        /// Walks the lanes top, middle, bottom. A site that is missing or needs repair gets Wall;
        /// otherwise the middle lane gets catapults and the others archers. The bot keeps 400 gold
        /// in reserve beyond the cost, and the first successful purchase starts the 20 s side
        /// cooldown.
        /// </summary>
        public void TryBot(BradazaMobaPracticeR768.Seat seat)
        {
            if (!Live || seat?.bot == null || Time.time < nextBotBuild[seat.side] || Match.Elapsed < 180) return;
            BradazaMobaEconomyRulesR7617.Hero state = Economy.Rules.Get(BradazaMobaEconomyR7617.Index(seat));
            if (state == null || state.ItemCount < 3) return;
            for (int offset = 0; offset < 3; offset++)
            {
                int index = seat.side * 3 + offset;
                BradazaMobaFortRulesR76217.Site site = Rules.Get(index);
                BradazaMobaFortRulesR76217.Weapon kind = site.Exists && RepairPrice(index, true) <= 0 ? offset == 1 ? BradazaMobaFortRulesR76217.Weapon.Catapult : BradazaMobaFortRulesR76217.Weapon.Archer : BradazaMobaFortRulesR76217.Weapon.Wall;
                int cost = kind == BradazaMobaFortRulesR76217.Weapon.Wall && site.Exists ? RepairPrice(index, true) : BradazaMobaFortRulesR76217.Price(kind);
                if (state.Gold >= cost + 400 && Purchase(seat, index, kind, false)) { nextBotBuild[seat.side] = Time.time + 20f; return; }
            }
        }
        /// <summary>
        /// Moves the point into each standing piece's local frame and tests the rectangle widened
        /// by margin. Rotations are pure yaw, so height is ignored.
        /// </summary>
        public bool BlocksNavigation(Vector3 p, float margin)
        {
            foreach (Planned wall in plan)
                if (wall.Body != null && wall.Body.Actor.IsAlive && Mathf.Abs((Quaternion.Inverse(wall.Rotation) * (p - wall.Point)).x) < wall.Width * .5f + margin
                    && Mathf.Abs((Quaternion.Inverse(wall.Rotation) * (p - wall.Point)).z) < wall.Depth * .5f + margin) return true;
            return false;
        }
        /// <summary>
        /// Runs every 0.12 s from Update. For each living non-fort actor within 15 flat units of a
        /// piece's blocker (225 = 15²), collision is ignored exactly while the actor's air body is
        /// active, so flyers pass the walls and ground units collide.
        /// </summary>
        private void FlightPairs()
        {
            if (Time.time >= nextColliderRefresh) { actorColliders.Clear(); nextColliderRefresh = Time.time + 1f; }
            actors.Clear();
            foreach (Combatant active in Match.CandidatesR768) if (active != null && active.IsAlive && active.GetComponent<BradazaMobaFortBodyR76217>() == null) actors.Add(active);
            foreach (BradazaMobaPracticeR768.Seat seat in Economy.Practice.Seats) if (seat.actor != null && seat.actor.IsAlive) actors.Add(seat.actor);
            foreach (Combatant actor in actors)
            {
                if (!actorColliders.TryGetValue(actor, out Collider[] colliders))
                {
                    colliders = actor.GetComponentsInChildren<Collider>(true);
                    actorColliders[actor] = colliders;
                }
                bool available = actor.GetComponent<BradazaAirBodyR37>()?.ActiveR37 == true;
                foreach (Planned item in plan)
                {
                    BradazaMobaFortBodyR76217 wall = item.Body; if (wall == null || wall.BlockerR76218 == null) continue;
                    Vector3 offset = actor.transform.position - item.Point; offset.y = 0;
                    if (offset.sqrMagnitude > 225f) continue;
                    // IgnoreCollision is called only when the current setting differs, which
                    // avoids redundant physics calls each pass.
                    foreach (Collider collider in colliders)
                        if (collider != null && collider.enabled && collider.gameObject.activeInHierarchy &&
                            Physics.GetIgnoreCollision(wall.BlockerR76218, collider) != available)
                            Physics.IgnoreCollision(wall.BlockerR76218, collider, available);
                }
            }
            expiredActors.Clear();
            // Entries for destroyed or inactive actors are collected first and removed afterwards,
            // because the dictionary cannot change while it is being enumerated.
            foreach (Combatant actor in actorColliders.Keys)
                if (actor == null || !actor.gameObject.activeInHierarchy) expiredActors.Add(actor);
            foreach (Combatant actor in expiredActors) actorColliders.Remove(actor);
        }
        /// <summary>
        /// Ignores bodies with an out-of-range id and any body that is no longer the current one
        /// for its piece. DestroyedAt starts the 25 s repair wait.
        /// </summary>
        internal void Destroyed(BradazaMobaFortBodyR76217 body, DamageInfo hit)
        {
            if (body == null || body.PieceIdR76218 < 0 || body.PieceIdR76218 >= plan.Count) return;
            Planned destroyed = plan[body.PieceIdR76218];
            if (destroyed.Body != body) return;
            destroyed.Body = null; destroyed.DestroyedAt = Time.time; NavigationRevision++;
            bool anyAlive = false;
            foreach (Planned active in plan) if (active.Index == body.Index && active.Body != null && active.Body.Actor.IsAlive) { anyAlive = true; break; }
            // When nothing on the site stands any more, the site is destroyed in the rules, the
            // running build is dropped and an unfinished repair is fully refunded.
            if (!anyAlive)
            {
                pending[body.Index] = null; created[body.Index].Clear();
                Rules.Destroy(body.Index, Time.time);
                Repair planned = repairs[body.Index]; repairs[body.Index] = null;
                if (planned != null)
                {
                    Economy.Rules.RefundConstruction(planned.Seat, planned.Price);
                    if (planned.Seat == Economy.PlayerIndex) Economy.SetNotice("Sur hattı tamamen yıkıldı. Başlamayan onarım için " + planned.Price + " altın iade edildi.");
                }
            }
            // Announcements and the tower bounty are skipped when the match is not live.
            if (!Live) return;
            Announce(body.Side, SlotNameR76218(body.Index % 3) + (body.IsTowerR76218 ? " köşe kulesi yıkıldı." : " yanında sur yıkıldı; gedik açıldı."));
            if (!body.IsTowerR76218) return;
            BradazaMobaPracticeR768.Seat source = Economy.Practice.SourceSeatR7617(hit.Source);
            if (source != null && source.side != body.Side)
            {
                // Only towers destroyed by a seat of the opposing side pay the 50 gold bounty.
                Economy.Rules.Grant(BradazaMobaEconomyR7617.Index(source), 50, 0);
                if (source.bot == null) Economy.SetNotice("Savunma kulesi yıkıldı · +50 maç altını");
            }
        }
        private bool IsLocalTeam(int side)
        {
            // False whenever there is no match or player, so announcements and pads stay hidden
            // then.
            return Match != null && Match.Player != null && Match.Player.CharacterTeamR29 == Match.Team(side);
        }
        private void Announce(int side, string message)
        {
            if (!IsLocalTeam(side)) return;
            // A fort event must never become a combat exception.
            try { GameSignals.RaiseMessage(message); } catch (Exception ex) { Debug.LogException(ex, this); }
        }

        /// <summary>
        /// Ends everything once the match closes. Pads are paired with towers by counting tower
        /// pieces in plan order, the same order Begin used to create them.
        /// </summary>
        private void Update()
        {
            if (!running) { return; }
            if (Match == null || Match.State == BradazaMobaMatchR765.Phase.Closed) { End(); return; }
            if (Time.time >= nextPairs) { nextPairs = Time.time + .12f; FlightPairs(); }
            int towerIndex = 0;
            foreach (Planned p in plan)
            {
                if (!p.Tower) continue;
                if (towerIndex < pads.Count && pads[towerIndex]) pads[towerIndex].SetActive(Live && p.Body == null && IsLocalTeam(p.Index / 3));
                towerIndex++;
            }
            if (!Live) return;
            for (int site = 0; site < Sites; site++)
            {
                // Due repairs are resolved before construction completion on the same site.
                CompleteRepair(site);
                if (!Rules.IsDue(site, Time.time)) continue;
                BradazaMobaFortRulesR76217.Receipt receipt = pending[site];
                try
                {
                    // The rules run the callback to finish every standing piece. A false result
                    // leaves the build pending for a later frame.
                    if (!Rules.Complete(site, Time.time, () => { foreach (Planned p in plan) if (p.Index == site && p.Body != null) p.Body.FinishConstruction(); })) continue;
                    pending[site] = null; created[site].Clear();
                }
                catch (Exception ex)
                {
                    Rollback(site, receipt, ex);
                    continue;
                }
                Announce(site / 3, SlotNameR76218(site % 3) + " savunması hazır.");
            }
        }
        /// <summary>
        /// Safe to call repeatedly and on a component that never began; it is used by Begin, Update
        /// and OnDisable. Hidden scenery is re-enabled, and pads plus any projectile or impact
        /// objects under this transform are destroyed.
        /// </summary>
        public void End()
        {
            running = false; navPreparing = false; StopAllCoroutines();
            foreach (Planned p in plan) p.Body?.Retire();
            plan.Clear();
            for (int i = 0; i < Sites; i++) { pending[i] = null; created[i]?.Clear(); repairs[i] = null; retryAt[i] = 0; }
            nextBotBuild[0] = nextBotBuild[1] = 0; actors.Clear(); actorColliders.Clear();
            foreach (GameObject pad in pads) if (pad) { pad.SetActive(false); Destroy(pad); }
            pads.Clear(); foreach (GameObject item in clearedScenery) if (item != null) item.SetActive(true); clearedScenery.Clear();
            foreach (BradazaMobaFortProjectileR76217 shot in GetComponentsInChildren<BradazaMobaFortProjectileR76217>()) { shot.gameObject.SetActive(false); Destroy(shot.gameObject); }
            foreach (BradazaMobaFortImpactR76217 burst in GetComponentsInChildren<BradazaMobaFortImpactR76217>()) { burst.gameObject.SetActive(false); Destroy(burst.gameObject); }
            art?.Dispose(); art = null; NavigationRevision++;
        }
        private void OnDisable() { End(); }
    }
}
