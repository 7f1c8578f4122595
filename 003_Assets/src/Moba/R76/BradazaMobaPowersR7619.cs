/*
 * Summons team power units into a bot practice match, and animates models through a hand-driven
 * playable graph. BradazaMobaPowersR7619 tracks the match each frame: it begins the rules round
 * when the match goes live and finishes it when play stops. It prepares each power's source
 * template in a coroutine, turns kills and objectives into side points, and runs casts from
 * players or the red-side bot. A cast passes Block and ValidPoint, reserves a rules ticket and
 * lays out a formation of free points. It then spawns the bodies over one frame and either commits
 * the ticket or cancels it, so a failed cast costs no points. BradazaMobaPowerVisualR7619
 * crossfades idle, move and attack clips on a model's Animator through a two-input mixer that it
 * evaluates itself.
 */
using System.Collections;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// Plays clips on an Animator without a controller: Prepare builds the graph, Locomotion and
    /// Attack pick clips, and the owner must call Tick every frame, because the graph uses manual
    /// time and nothing advances on its own.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaPowerVisualR7619 : MonoBehaviour
    {
        public Animator animator; public AnimationClip idle, move, attack; public float HitFraction = .5f;
        /// <summary>
        /// Two mixer inputs used as ping-pong slots: the active clip sits in `slot` and the
        /// previous one fades out in the other, with per-slot clip, play time, speed factor and
        /// loop flag kept in the parallel arrays.
        /// </summary>
        readonly UnityEngine.Animations.AnimationClipPlayable[] nodes = new UnityEngine.Animations.AnimationClipPlayable[2];
        readonly AnimationClip[] playing = new AnimationClip[2]; readonly float[] elapsed = new float[2], rate = new float[2]; readonly bool[] loop = new bool[2];
        UnityEngine.Playables.PlayableGraph graph; UnityEngine.Animations.AnimationMixerPlayable mixer; int slot; float blend = 1f;
        public bool Ready => graph.IsValid() && animator != null && animator.isActiveAndEnabled;
        /// <summary>
        /// Returns true at once if already set up; otherwise it fails with a reason when the
        /// Animator or any of the three clips is missing.
        /// </summary>
        public bool Prepare(out string reason)
        {
            reason = null;
            if (Ready) return true;
            if (animator == null || idle == null || move == null || attack == null) { reason = "Modelin rig/bekleme/yürüme/saldırı klibi eksik."; return false; }
            // Culling is forced to AlwaysAnimate for the first evaluation, so the idle pose is
            // applied even if the model is off screen, and it is relaxed to CullUpdateTransforms
            // after that.
            animator.enabled = true; animator.applyRootMotion = false; animator.fireEvents = false; animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            graph = UnityEngine.Playables.PlayableGraph.Create("Bradaza_TakimCagrisi"); graph.SetTimeUpdateMode(UnityEngine.Playables.DirectorUpdateMode.Manual);
            mixer = UnityEngine.Animations.AnimationMixerPlayable.Create(graph, 2);
            UnityEngine.Animations.AnimationPlayableOutput.Create(graph, "NativeRig", animator).SetSourcePlayable(mixer); graph.Play();
            // Evaluating with zero delta poses the rig in the first idle frame before the caller
            // ever ticks.
            Play(idle, 0, true); Tick(0, false); animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms; return true;
        }
        public void Locomotion(bool walking) { Play(walking ? move : idle, 0, true); }
        public bool Attack(float seconds) { return Play(attack, seconds, false, true); }
        /// <summary>
        /// Loads a clip into the inactive slot and makes it active. Seconds stretches a one-shot to
        /// a fixed duration, for example a 1.2 s clip with seconds 0.6 gets rate 2. Restart forces
        /// a reload even if the same clip is already active.
        /// </summary>
        bool Play(AnimationClip clip, float seconds, bool repeat, bool restart = false)
        {
            if (!graph.IsValid() || clip == null) return false;
            // Asking for the clip that is already active is a no-op, so calling Locomotion every
            // frame does not restart the walk cycle.
            if (!restart && playing[slot] == clip) return true;
            int next = 1 - slot;
            // Only the slot being overwritten is torn down; the clip in the current slot stays so
            // it can fade out.
            if (nodes[next].IsValid()) { graph.Disconnect(mixer, next); graph.DestroyPlayable(nodes[next]); }
            // Speed 0 stops the graph from moving time on its own; Tick sets the time by hand from
            // elapsed × rate.
            nodes[next] = UnityEngine.Animations.AnimationClipPlayable.Create(graph, clip); nodes[next].SetApplyFootIK(false); nodes[next].SetSpeed(0);
            graph.Connect(nodes[next], 0, mixer, next); playing[next] = clip; elapsed[next] = 0;
            rate[next] = seconds > 0f ? clip.length / seconds : 1f; loop[next] = repeat; slot = next;
            // The first clip ever played shows at full weight; later clips start at weight 0 and
            // fade in.
            blend = playing[1 - slot] == null ? 1 : 0; return true;
        }
        /// <summary>
        /// Paused keeps the current pose and weights but still evaluates, so the rig does not
        /// drift.
        /// </summary>
        public void Tick(float delta, bool paused)
        {
            if (!Ready) return;
            if (!paused) {
                // The crossfade lasts 0.1 s: at a 0.016 s delta the blend rises by 0.16 per frame
                // and reaches 1 in about seven frames.
                blend = Mathf.Min(1, blend + delta / .1f);
                for (int i = 0; i < 2; i++) if (nodes[i].IsValid() && playing[i] != null) {
                    elapsed[i] += delta * rate[i]; float length = Mathf.Max(.01f, playing[i].length);
                    // Looping clips wrap by the clip length, and one-shots hold just before their
                    // end so the last pose stays in place. A length floor of 0.01 avoids a zero
                    // modulus.
                    nodes[i].SetTime(loop[i]? elapsed[i] % length : Mathf.Min(elapsed[i], length - .001f));
                }
            }
            mixer.SetInputWeight(slot, blend); mixer.SetInputWeight(1 - slot, 1 - blend); graph.Evaluate(0);
        }
        /// <summary>
        /// Destroying the graph makes Ready false, so Prepare builds a new graph the next time it
        /// is called.
        /// </summary>
        void OnDisable() { if (graph.IsValid()) graph.Destroy(); }
        void OnDestroy() { if (graph.IsValid()) graph.Destroy(); }
    }
    /// <summary>
    /// Runs team power casting for one practice session. It is set up by Initialize and torn down
    /// for good by Shutdown, which also runs when the component is disabled.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaPowersR7619 : MonoBehaviour
    {
        public BradazaMobaPracticeR768 Practice { get; private set; }
        public BradazaMobaPowerRulesR7619 Rules { get; } = new BradazaMobaPowerRulesR7619();
        public BradazaMobaPowerSourcesR7619 Sources { get; } = new BradazaMobaPowerSourcesR7619();
        public string Notice { get; private set; } = "Takımca güç kazan · U: çağrılar";
        public bool SourcesReady { get; private set; }
        /// <summary>
        /// Side of the player's seat, or -1 when there is no match, player or seat.
        /// </summary>
        public int PlayerSide => Practice?.Match?.Player == null ? -1 : Practice.Find(Practice.Match.Player)?.side ?? -1;
        public readonly List<BradazaMobaPowerUnitR7619> Units = new List<BradazaMobaPowerUnitR7619>();
        /// <summary>
        /// Gives each defeated combatant a stable small number, so that deaths can be keyed for
        /// Rules.Reward. It is cleared whenever a new round begins.
        /// </summary>
        readonly Dictionary<Combatant, int> ids = new Dictionary<Combatant, int>();
        readonly List<BradazaMobaPracticeR768.Seat> assists = new List<BradazaMobaPracticeR768.Seat>();
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<int> route = new List<int>();
        /// <summary>
        /// Fixed query buffers: a physics result that fills a whole buffer counts as possibly cut
        /// off, and that candidate is rejected.
        /// </summary>
        readonly Collider[] overlaps = new Collider[64];
        readonly RaycastHit[] groundHits = new RaycastHit[128];
        BradazaMobaPowerHudR7619 hud;
        bool closed, begun;
        /// <summary>
        /// pendingCount counts Spawn coroutines that are still running; Busy reports true while any
        /// remain.
        /// </summary>
        int pendingCount, nextId, casts, failedCasts, retiredHits;
        float botAt, retiredDamage;
        [System.Serializable]
        public sealed class AuditData
        {
            public bool visualPass; public int bluePoints, redPoints, casts, failures, liveBodies, effectiveHits;
            public float effectiveDamage; public string[] sources;
        }
        public bool Busy => pendingCount > 0;
        public void Initialize(BradazaMobaPracticeR768 practice)
        {
            Practice = practice; hud = gameObject.AddComponent<BradazaMobaPowerHudR7619>(); hud.Initialize(this);
            StartCoroutine(PrepareSources());
        }
        /// <summary>
        /// Captures each source in turn, waiting on its capture before moving on, and stops early
        /// if Shutdown runs. For Rock and Dragon powers it also builds one test object, and marks
        /// the source failed with a reason if that build returns null. SourcesReady is set only
        /// after the whole loop ends.
        /// </summary>
        private IEnumerator PrepareSources()
        {
            for (int i = 0; i < Sources.Entries.Length; i++) {
                if (closed) yield break;
                Sources.Capture(i, Practice, transform);
                yield return Sources.CompleteCapture(i);
                if (closed) yield break;
                BradazaMobaPowerRulesR7619.Kind k = BradazaMobaPowerRulesR7619.Catalog[i].Kind;
                if (Sources.Entries[i].Ready && (k == BradazaMobaPowerRulesR7619.Kind.Rock || k == BradazaMobaPowerRulesR7619.Kind.Dragon)) {
                    GameObject verify = k == BradazaMobaPowerRulesR7619.Kind.Rock ? BradazaHeroRockR405.Create(Vector3.zero) : BradazaElementFx.CreateFireProjectile(Color.white);
                    if (verify == null) SourceFailed(i, k == BradazaMobaPowerRulesR7619.Kind.Rock ? "exsnowchunk model/doku/SourceAlpha kaynağı eksik." : "FireFlipbook / Glow / Mist materyalleri eksik.");
                    else { verify.SetActive(false); Object.Destroy(verify); }
                }
            }
            SourcesReady = true;
        }
        void Update()
        {
            if (closed || Practice == null) return;
            // A match that stops being live finishes the round once; `begun` keeps Finish from
            // running every frame.
            if (!Practice.Live) { if (begun) { begun = false; Finish(); } return; }
            if (!begun) { begun = true; Rules.Begin(); ids.Clear(); nextId = 0; }
            Rules.Tick(Time.time);
            // The bot tries a cast at most once every 2 seconds, and only after sources are
            // prepared.
            if (SourcesReady && Time.time >= botAt) { botAt = Time.time + 2; TryBot(); }
        }
        public void Message(string text) { Notice = text; if (!string.IsNullOrEmpty(text)) GameSignals.RaiseMessage(text); }
        /// <summary>
        /// Returns null when a cast is allowed, otherwise a player-facing reason. Session, index
        /// and source checks come first, then caster state and recall, and the side's rules check
        /// comes last.
        /// </summary>
        public string Block(int index, Combatant caster)
        {
            if (closed || Practice == null || !Practice.Live || !Rules.Running) return "Önce botlu 4v4 antrenmanını başlat.";
            if (index < 0 || index >= Sources.Entries.Length) return "Çağrı bulunamadı.";
            if (!SourcesReady) return "Çağrı kaynakları hazırlanıyor.";
            if (!Sources.Entries[index].Ready) return Sources.Entries[index].Problem ?? "Kaynak bağlı değil.";
            var seat = caster != null ? Practice.Find(caster) : null;
            if (seat == null || !caster.IsAlive) return "Çağrı için yaşayan bir takım kahramanı gerekli.";
            if (!caster.CanUseAbilitiesR29) return "Kontrol veya susturma etkisinin bitmesini bekle.";
            AbilityController abilities = caster.GetComponent<AbilityController>();
            if (abilities != null && (abilities.IsCasting || abilities.IsTargeting)) return "Önce mevcut yeteneği bitir veya hedeflemeyi iptal et.";
            if (Practice.RecallRemaining > 0 && caster == Practice.Match.Player) return "Önce üsse dönüşü tamamla.";
            return Rules.Block(seat.side, index, Time.time);
        }
        public bool GroundPoint(Ray ray, out Vector3 point)
        {
            // Picks the nearest hit within 500 units whose collider the match counts as walkable,
            // skipping trigger colliders.
            point = Vector3.zero; float best = float.MaxValue; bool found = false; int count = Physics.RaycastNonAlloc(ray, groundHits, 500, ~0, QueryTriggerInteraction.Ignore);
            if (count >= groundHits.Length) return false;
            for (int i = 0; i < count; i++) {
                RaycastHit hit = groundHits[i];
                if (hit.distance < best && Practice.Match.IsWalkableColliderR768(hit.collider)) { best = hit.distance; point = hit.point; found = true; }
            }
            return found;
        }
        public bool ValidPoint(Combatant caster, Vector3 point, out string reason)
        {
            reason = null;
            if (caster == null || !caster.IsAlive || (Practice?.Navigation?.Ready != true)) { reason = "Kahraman/yürünebilir harita hazır değil."; return false; }
            // The -3 argument to Contains is passed here, and Formation passes -2 for each unit
            // point it places.
            if (!Practice.Match.Map.Contains(point, -3)) { reason = "Haritanın içinde bir alan seç."; return false; }
            if (BradazaHeroWorldR31.Distance(caster.transform.position, point) > 25f) { reason = "Çağrı menzili 25 metre."; return false; }
            if (caster == Practice.Match.Player && !BradazaVisionRulesR762.CanRenderPoint(point)) { reason = "Savaş sisinin açık olduğu alanı seç."; return false; }
            // The snapped floor point is not kept; the sample only has to succeed, and a
            // navigation route to the raw point must also exist.
            if (!Practice.Match.SampleFloor(point, out Vector3 snapped) || !Practice.Navigation.Route(caster.transform.position, point, route)) { reason = "Seçilen alana yürünebilir yol yok."; return false; }
            return true;
        }
        /// <summary>
        /// Refusals are shown only to the player, while a failed Reserve is always shown. If the
        /// formation fails, the reserved ticket is cancelled. On success the positions are copied
        /// into an array, because the shared list is reused by the next cast.
        /// </summary>
        public bool TryCast(int index, Combatant caster, Vector3 point)
        {
            string reason = Block(index, caster);
            if (reason == null) ValidPoint(caster, point, out reason);
            if (reason != null) { if (caster == Practice.Match.Player) Message(reason); return false; }
            int side = Practice.Find(caster).side;
            if (!Rules.Reserve(side, index, Time.time, out BradazaMobaPowerRulesR7619.Ticket ticket, out reason)) { Message(reason); return false; }
            if (!Formation(index, point, out reason)) { Rules.Cancel(ticket); if (caster == Practice.Match.Player) Message(reason); return false; }
            pendingCount++; StartCoroutine(Spawn(ticket, caster, point, positions.ToArray())); return true;
        }
        /// <summary>
        /// Fills `positions` with one point per unit in the power. Each unit tries up to 41 points
        /// on a spiral around the center, with distance 0.6·√attempt, so attempt 40 sits at about
        /// 3.79, just inside the 3.8 limit. A single-unit power tries the center only.
        /// </summary>
        private bool Formation(int index, Vector3 center, out string reason)
        {
            reason = null; positions.Clear(); BradazaMobaPowerRulesR7619.Power power = BradazaMobaPowerRulesR7619.Catalog[index];
            float radius = power.Count > 1 ? .45f : .9f;
            for (int q = 0; q < power.Count; q++) {
                bool found = false;
                for (int attempt = 0; attempt < (power.Count > 1 ? 41 : 1); attempt++) {
                    float angle = attempt * 2.399963f; float distance = attempt == 0 ? 0 : .6f * Mathf.Sqrt(attempt); if (distance > 3.8f) continue;
                    Vector3 raw = center + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * distance;
                    if (!Practice.Match.Map.Contains(raw, -2) || !Practice.Match.SampleFloor(raw, out Vector3 point)) continue;
                    bool clear = true;
                    // Minimum spacing is twice the radius plus 0.2: 1.1 for multi-unit powers with
                    // radius 0.45, and 2.0 for single units with radius 0.9.
                    foreach (Vector3 other in positions) if (BradazaHeroWorldR31.Distance(other, point) < radius * 2 + .2f) clear = false;
                    if (!clear) continue;
                    // A capsule of the unit's radius, running from just above the floor to the
                    // power's height, must touch only walkable colliders.
                    int counted = Physics.OverlapCapsuleNonAlloc(point + Vector3.up * (radius + .08f), point + Vector3.up * Mathf.Max(radius + .1f, power.Height - radius), radius, overlaps, ~0, QueryTriggerInteraction.Ignore);
                    if (counted >= overlaps.Length) continue;
                    for (int i = 0; i < counted; i++) if (overlaps[i] != null && !Practice.Match.IsWalkableColliderR768(overlaps[i])) { clear = false; break; }
                    // Each point must also be reachable from the center, so units are not placed
                    // behind walls.
                    if (!clear || !Practice.Navigation.Route(center, point, route)) continue;
                    positions.Add(point); found = true; break;
                }
                if (!found) { reason = "Çağrının bütün birimleri için yeterli boş alan yok. Daha açık bir yer seç."; return false; }
            }
            return true;
        }
        /// <summary>
        /// Bodies are created inactive to the vision system in the first frame and prepared one
        /// frame later. The ticket is committed only if everything succeeded and the caster and
        /// match are still valid. Any failure retires the bodies and cancels the ticket.
        /// </summary>
        private IEnumerator Spawn(BradazaMobaPowerRulesR7619.Ticket ticket, Combatant caster, Vector3 center, Vector3[] points)
        {
            List<BradazaMobaPowerUnitR7619> group = new List<BradazaMobaPowerUnitR7619>(); string failure = null;
            try {
                foreach (Vector3 position in points) {
                    // Each body is added to Units right away, so a later failure must retire it;
                    // UnitRemoved then takes it back out.
                    GameObject body = Object.Instantiate(Sources.Entries[ticket.PowerIndex].Template, transform); BradazaMobaPowerUnitR7619 unit = body.AddComponent<BradazaMobaPowerUnitR7619>();
                    group.Add(unit); Units.Add(unit); body.name = "Çağrı_" + BradazaMobaPowerRulesR7619.Catalog[ticket.PowerIndex].Name;
                    unit.Initialize(this, ticket, caster, position, center);
                    body.SetActive(true); BradazaVisionRulesR762.ActorDisabled(unit.Actor);
                }
            } catch (System.Exception error) { failure = error.Message; }
            yield return null;
            if (failure == null) try {
                foreach (BradazaMobaPowerUnitR7619 unit in group) if (unit == null || !unit.Prepare(out failure)) { failure = failure ?? "Çağrı hazırlığı tamamlanamadı."; break; }
            } catch (System.Exception error) { failure = error.Message; }
            // A preparation error is written onto the source itself, so Block refuses that power
            // from then on.
            if (failure != null) SourceFailed(ticket.PowerIndex, failure);
            if (failure == null && (!Practice.Live || caster == null || !caster.IsAlive || !caster.CanUseAbilitiesR29)) failure = "Çağrı hazırlanırken kahraman/maç durumu değişti.";
            if (failure == null && !Rules.Commit(ticket, group.Count, Time.time)) failure = "Takım çağrısı kilidi veya puanı değişti.";
            if (failure != null) {
                foreach (BradazaMobaPowerUnitR7619 unit in group) if (unit != null) unit.Retire();
                Rules.Cancel(ticket); failedCasts++; Message("Çağrı iptal: " + failure + " Güç puanı harcanmadı.");
            } else {
                foreach (BradazaMobaPowerUnitR7619 unit in group) unit.Activate();
                casts++; Message((ticket.Side == 0 ? "MAVİ" : "KIRMIZI") + " · " + BradazaMobaPowerRulesR7619.Catalog[ticket.PowerIndex].Name + " çağrıldı · " + BradazaMobaPowerRulesR7619.Catalog[ticket.PowerIndex].Seconds + " sn.");
            }
            // Clamped because Finish resets the count to 0 while coroutines may already have been
            // stopped.
            pendingCount = Mathf.Max(0, pendingCount - 1);
        }
        /// <summary>
        /// Awards kill points to the side credited with the kill: the source seat's side, or else
        /// the side whose team matches the damage source's combatant. Summoned power units,
        /// same-team kills and sourceless unit kills give nothing.
        /// </summary>
        public void Defeated(Combatant target, DamageInfo hit)
        {
            if (!Rules.Running || !Practice.Live || target == null || target.GetComponent<BradazaMobaPowerUnitR7619>() != null) return;
            BradazaMobaPracticeR768.Seat source = Practice.SourceSeatR7617(hit.Source);
            Combatant caster = hit.Source != null ? hit.Source.GetComponentInParent<Combatant>() : null;
            int side = source != null ? source.side : (caster != null && caster.CharacterTeamR29 == Practice.Match.Team(0) ? 0 : caster != null && caster.CharacterTeamR29 == Practice.Match.Team(1) ? 1 : -1);
            if (side < 0 || target.CharacterTeamR29 == Practice.Match.Team(side)) return;
            int points = 0; BradazaMobaPracticeR768.Seat seat = Practice.Find(target); BradazaMobaUnitR765 unit = target.GetComponent<BradazaMobaUnitR765>();
            // Hero kills give 6 plus 2 for each distinct assisting slot on the scoring side, so
            // two assisting teammates make 10.
            if (seat != null) { Practice.AssistsR7617(target, source, assists); HashSet<int> credited = new HashSet<int>(); foreach (BradazaMobaPracticeR768.Seat assist in assists) if (assist.side == side) credited.Add(assist.slot); points = 6 + credited.Count * 2; }
            else if (unit != null && !unit.Probe) points = unit.IsStructure ? 5 : source != null ? unit.IsGiant ? 3 : 1 : 0;
            if (points <= 0) return;
            if (!ids.TryGetValue(target, out int id)) ids[target] = id = ++nextId;
            // Packs the combatant's number into the high 32 bits and its death sequence into the
            // low bits. For example id 3 and death 7 give (3<<32)|7, so each death of the same
            // combatant gets its own key.
            long death = ((long)id << 32) | (uint)target.DeathSequenceR32;
            Rules.Reward(death, side, points);
        }
        internal int ObjectivePowerR76213(Combatant target, int side)
        {
            if (target == null || target.GetComponent<BradazaMobaLugoridR7611>() == null || !Rules.Running || !Practice.Live || side < 0 || side > 1) return 0;
            if (!ids.TryGetValue(target, out int id)) ids[target] = id = ++nextId;
            long death = ((long)id << 32) | (uint)target.DeathSequenceR32;
            // The result is the actual point gain reported by Rules, which can be less than 10 or
            // zero.
            int before = Rules.Points(side); Rules.Reward(death, side, 10); return Rules.Points(side) - before;
        }
        /// <summary>
        /// Red side only, and only while it has no active group and no cooldown. The first living
        /// red seat that can act, has an enemy within 14 and is not under an enemy tower tries
        /// powers from index 5 down to 0. It aims 30% of the way toward the target, and the loop
        /// stops after that seat whether or not a cast succeeded.
        /// </summary>
        private void TryBot()
        {
            if (Rules.Group(1) != null || Rules.Cooldown(1, Time.time) > 0) return;
            foreach (BradazaMobaPracticeR768.Seat seat in Practice.Seats) {
                if (seat.side != 1 || seat.actor == null || !seat.actor.IsAlive || !seat.actor.CanUseAbilitiesR29) continue;
                Combatant target = Practice.ChooseEnemy(seat.actor, 14); if (target == null || Practice.EnemyTowerCovers(seat.actor, seat.actor.transform.position)) continue;
                foreach (int index in new int[] { 5, 4, 3, 2, 1, 0 }) if (Block(index, seat.actor) == null) {
                    Vector3 point = Vector3.Lerp(seat.actor.transform.position, target.transform.position, .3f);
                    if (TryCast(index, seat.actor, point)) return;
                }
                break;
            }
        }
        public void SourceFailed(int index, string reason) { Sources.Entries[index].Problem = reason; }
        /// <summary>
        /// Ignores units it does not know, so a body reported twice is counted once. It folds the
        /// unit's hits and damage into the retired totals before releasing it from its ticket.
        /// </summary>
        public void UnitRemoved(BradazaMobaPowerUnitR7619 unit)
        {
            if (!Units.Remove(unit)) return;
            retiredHits += unit.Hits; retiredDamage += unit.DamageDone;
            Rules.BodyRemoved(unit.Ticket);
        }
        /// <summary>
        /// Draws health bars only in the Repaint pass, above each visible live unit. Bars are green
        /// for the player's side and orange-red otherwise, and narrower for multi-unit powers.
        /// </summary>
        void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || Camera.main == null) return;
            Color old = GUI.color;
            foreach (BradazaMobaPowerUnitR7619 unit in Units) {
                if (unit == null || !unit.Ready || unit.Actor == null || !unit.Actor.IsAlive || !BradazaVisionRulesR762.CanRenderActor(unit.Actor)) continue;
                Vector3 screen = Camera.main.WorldToScreenPoint(unit.Actor.AimPoint + Vector3.up * 1.3f);
                if (screen.z <= 0 || !BradazaMatchUiR7617.CanDrawWorldLabel(new Vector2(screen.x, screen.y))) continue;
                // GUI space has y pointing down, so the screen y is flipped against Screen.height.
                float w = unit.Power.Count > 1 ? 38 : 62; Rect bar = new Rect(screen.x - w * .5f, Screen.height - screen.y, w, 5);
                GUI.color = new Color(.02f, .025f, .03f, .9f); GUI.DrawTexture(bar, Texture2D.whiteTexture);
                bar.x += 1; bar.y += 1; bar.width = (w - 2) * unit.Actor.HealthNormalized; bar.height = 3;
                GUI.color = unit.Ticket.Side == PlayerSide ? new Color(.22f, .85f, .6f) : new Color(1f, .35f, .22f); GUI.DrawTexture(bar, Texture2D.whiteTexture);
            }
            GUI.color = old;
        }
        /// <summary>
        /// Effective hits and damage add retired totals to those of bodies still alive. Each source
        /// line shows its origin when ready, otherwise its problem, or PREPARING.
        /// </summary>
        public AuditData Snapshot()
        {
            AuditData data = new AuditData { bluePoints = Rules.Points(0), redPoints = Rules.Points(1), casts = casts, failures = failedCasts,
                liveBodies = Units.Count, effectiveHits = retiredHits, effectiveDamage = retiredDamage, sources = new string[Sources.Entries.Length] };
            for (int i = 0; i < data.sources.Length; i++) data.sources[i] = BradazaMobaPowerRulesR7619.Catalog[i].Name + ": " + (Sources.Entries[i].Ready ? "SOURCE_READY: " + Sources.Entries[i].Origin : Sources.Entries[i].Problem ?? "PREPARING");
            foreach (BradazaMobaPowerUnitR7619 unit in Units) if (unit != null) { data.effectiveHits += unit.Hits; data.effectiveDamage += unit.DamageDone; }
            return data;
        }
        public void Finish()
        {
            StopAllCoroutines(); Rules.Finish(); hud?.Close();
            // Iterates over a copy, because retiring a unit can remove it from Units through
            // UnitRemoved.
            foreach (BradazaMobaPowerUnitR7619 unit in Units.ToArray()) if (unit != null) unit.Retire(); pendingCount = 0;
        }
        public void Shutdown()
        {
            // Runs once. It finishes the round, then releases the HUD, the sources and the death
            // ids; the closed flag also stops PrepareSources and blocks later casts.
            if (closed) return; closed = true; Finish(); hud?.Shutdown(); Sources.Dispose(); ids.Clear();
        }
        void OnDisable() { Shutdown(); }
    }
}
