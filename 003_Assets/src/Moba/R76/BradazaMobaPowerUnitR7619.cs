/*
 * A temporary summoned fighter that joins a match for the length of its ticket, fights nearby
 * enemies and then removes itself. Initialize builds the body, stats scaled by the owner's hero
 * level, the Combatant, vision and hidden renderers. Prepare then checks the team and animation
 * sources, and Activate switches everything on; Update does nothing until Ready is set. Each frame
 * Update handles knockback, fire control and stun first, then runs any attack in progress, finds a
 * target, and either attacks or moves toward the target or a formation spot. Attacks run through
 * BeginAction and TickAction, which deal damage via Area, the Projectile coroutine or Hit. Retire
 * is the shared teardown for timeout, death and match end.
 */
using System.Collections;
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Player;
using UnityEngine;
namespace Bradaza.Moba.R76 {
/// <summary>R76.19 güç çağrısıyla alana inen geçici savaşçı birimi.</summary>
[DisallowMultipleComponent]
public sealed class BradazaMobaPowerUnitR7619 : MonoBehaviour, IBradazaCharacterFactionR29, IBradazaAirAttackR37, IBradazaOverheadHealthBarR767, ICombatBodyRadius, IIncomingDamageModifier {
    BradazaMobaPowerVisualR7619 visual; Bradaza.Enemies.LungorthinAnimations lugAnimations;
    Bradaza.Enemies.LungorthinVfx lugEffects; CharacterController motor; Collider body; ActorStats stats; Combatant target;
    /// <summary>
    /// route holds navigation node indices from Navigation.Route and routeIndex points at the next
    /// one; missiles keeps live projectiles so Retire can destroy them.
    /// </summary>
    readonly List<int> route=new List<int>(); readonly List<GameObject> missiles=new List<GameObject>();
    /// <summary>
    /// formation is the spawn offset from the field center and is reused around either anchor or
    /// the owner; lockedPoint and facing are frozen when an attack starts.
    /// </summary>
    Transform muzzle; Renderer[] renderers; bool[] rendererStates; Vector3 anchor, formation, destination, lockedPoint, facing;
    /// <summary>
    /// action is 0 when idle, otherwise the attack chosen in BeginAction; breathTicks counts breath
    /// damage pulses already dealt in the current action.
    /// </summary>
    float thinkAt, pathAt, clock, duration, nextAttack, gravity, specialAt; int routeIndex, action, breathTicks;
    /// <summary>
    /// retired makes Retire run once; impacted limits a single-hit attack to one hit;
    /// wasImpactedR76210 detects the first frame of knockback and the first frame after it.
    /// </summary>
    BradazaSourceAttackR76212 actionSourceR76212; bool retired, engaged, impacted, wasImpactedR76210;
    /// <summary>Kurulu yüzey kurallarını sağlayan yönetici.</summary>
    public BradazaMobaPowersR7619 Manager { get; private set; }
    /// <summary>Çağrının kabul edilmiş hareketli savaşçısı.</summary>
    public Combatant Actor { get; private set; }
    /// <summary>Bahşeden oyuncu/çağıran savaşçı.</summary>
    public Combatant Owner { get; private set; }
    /// <summary>R76.212 kaynak ordu ve püskülcü gövdesiyle hasar atfı yapan çekirdek kimliği.</summary>
    public string SourceIdentityR76212 { get; private set; }
    /// <summary>Çağrının ticket'ı.</summary>
    public BradazaMobaPowerRulesR7619.Ticket Ticket { get; private set; }
    /// <summary>Katalogdaki çağrı tanımı.</summary>
    public BradazaMobaPowerRulesR7619.Power Power => BradazaMobaPowerRulesR7619.Catalog[Ticket.PowerIndex];
    /// <summary>Çağrının takımı; yönetici yoksa -1.</summary>
    public int Team => Manager == null ? -1 : Manager.Practice.Match.Team(Ticket.Side);
    /// <summary>Çağrı kendi tepe can çubuğunu kullanır.</summary>
    public bool HasCustomOverheadHealthBar => true;
    /// <summary>Tekil dev çağrılar geniş, çoklu birlikler dar gövde yarıçapı kullanır.</summary>
    public float CombatBodyRadius => Power.Count > 1 ? 0.4f : 0.78f;
    /// <summary>Ağaç, ejderha ve Lugorid çağrılarının temel atışı hava birimlerini vurabilir.</summary>
    public bool BasicCanHitAirR37 => Power.Kind == BradazaMobaPowerRulesR7619.Kind.Tree || Flying || NativeLugorid;
    /// <summary>Kalan ticket süresi.</summary>
    public float Remaining => Manager == null ? 0 : Manager.Rules.Remaining(Ticket, Time.time);
    /// <summary>Çağrı etkinleştirildi mi?</summary>
    public bool Ready { get; private set; }
    /// <summary>Kaydedilen isabet sayısı.</summary>
    public int Hits { get; private set; }
    /// <summary>Uygulanan toplam ham hasar.</summary>
    public float DamageDone { get; private set; }
    /// <summary>Oyuncuya gösterilen son eylem.</summary>
    public string Status { get; private set; } = "Hazırlanıyor";
    bool Flying => Power.Kind == BradazaMobaPowerRulesR7619.Kind.Dragon;
    bool NativeLugorid => Power.Kind == BradazaMobaPowerRulesR7619.Kind.Lugorid;
    /// <summary>Bahşi kabul eden alan ve dönüşümden sonra kurulan savaşçıyı kilit halinde ilişkilendirir.</summary>
    /// <param name="manager">Sahne yöneticisi.</param><param name="ticket">Oyun mantığındaki işçi ticket'ı.</param>
    /// <param name="owner">Çağıran oyuncu.</param><param name="point">Alandaki mevcut işçi yeri.</param><param name="center">Alan merkezi.</param>
    public void Initialize(BradazaMobaPowersR7619 manager, BradazaMobaPowerRulesR7619.Ticket ticket, Combatant owner, Vector3 point, Vector3 center) {
        // formation is relative, e.g. center (10,0,10) and point (12,0,9) give (2,0,-1).
        Manager = manager; Ticket = ticket; Owner = owner; anchor = center; formation = point - center;
        transform.position = point + Vector3.up * .06f;
        visual = GetComponent<BradazaMobaPowerVisualR7619>(); lugAnimations = GetComponent<Bradaza.Enemies.LungorthinAnimations>(); lugEffects = GetComponent<Bradaza.Enemies.LungorthinVfx>();
        Transform v = transform.Find("Visual");
        if (v == null) throw new System.InvalidOperationException("Çağrının görsel kökü eksik.");
        // The first child that matches becomes the muzzle, inactive ones included; "MOUTH" counts
        // only for dragons and an exact "ROCK" only for trees.
        foreach (Transform t in v.GetComponentsInChildren<Transform>(true)) {
            string n = t.name.ToUpperInvariant();
            if (n.Contains("FIREPOINT") || (Flying && n.Contains("MOUTH")) || (Power.Kind == BradazaMobaPowerRulesR7619.Kind.Tree && n == "ROCK")) { muzzle = t; break; }
        }
        // Flying units get their visual raised 6.5 and a sphere collider at that height instead of
        // a CharacterController, so motor stays null and Gravity does nothing for them.
        if (Flying) {
            v.localScale *= 1.18f; v.localPosition += Vector3.up * 6.5f;
            SphereCollider sphere = gameObject.AddComponent<SphereCollider>(); sphere.radius = .9f; sphere.center = Vector3.up * (6.5f + Power.Height * .55f); body = sphere;
        } else {
            // Ground body sized from the catalog height; the radius is 0.4 for multi-unit powers
            // and 0.78 for single ones.
            motor = gameObject.AddComponent<CharacterController>(); motor.height = Power.Height; motor.radius = CombatBodyRadius; motor.center = Vector3.up * (Power.Height * .5f + .03f);
            motor.skinWidth = .04f; motor.stepOffset = .3f; motor.slopeLimit = 43;
            body = motor;
        }
        // The body stays off until Activate, so nothing can collide with or hit the unit during
        // preparation.
        body.enabled = false;
        // The aim point sits at 65% of the height, plus the same 6.5 lift for flyers so it matches
        // the raised visual.
        Transform aim = new GameObject("Aim").transform; aim.SetParent(transform, false); aim.localPosition = Vector3.up * (Power.Height * .65f + (Flying ? 6.5f : 0));
        // Health and damage scale by 4.5% per owner level above 1, capped at level 10: level 5
        // gives 1.18 and level 10 or higher gives 1.405.
        float scale = 1f + .045f * Mathf.Clamp(owner.HeroLevel - 1, 0, 9);
        // The remaining stat values are chosen by whether the unit flies and whether the power has
        // more than one unit.
        stats = ActorStats.CreateRuntime(Power.Name, Power.Health * scale, Power.Damage * scale, Flying?5.5f:Power.Count>1?4.8f:3.4f,Power.Range,Power.Count>1?1.3f:2.5f);
        gameObject.AddComponent<BradazaLocalPracticeR765>(); Actor = gameObject.AddComponent<Combatant>();
        Actor.Configure(stats, aim, v.gameObject, new[] { body }); Actor.SetHeroLevel("", Mathf.Clamp(owner.HeroLevel, 1, 10));
        // Army powers take their source label from the match's prepared melee troop visual, and
        // the ?. chain can leave it null; other kinds use the source entry at the power index.
        SourceIdentityR76212=Power.Kind==BradazaMobaPowerRulesR7619.Kind.Army ? manager.Practice.Match.meleePrepared?.GetComponent<BradazaMobaTroopVisualR766>()?.sourceLabel : manager.Sources.Entries[ticket.PowerIndex].Origin;
        // The unit tag is "power_" plus the lowercase kind, e.g. "power_dragon".
        BradazaMobaSourceBalanceR76212.RegisterUnit(manager.Practice.Match,Actor,"power_"+Power.Kind.ToString().ToLowerInvariant(),SourceIdentityR76212);
        // Vision radius is 17 for flyers and 12 otherwise; it stays disabled until Activate.
        gameObject.AddComponent<Targetable>(); BradazaMobaVisionSourceR762 vision=gameObject.AddComponent<BradazaMobaVisionSourceR762>(); vision.owner=Actor; vision.radius=Flying?17:12; vision.enabled=false;
        if (Flying) gameObject.AddComponent<BradazaAirBodyR37>().BindR37(aim,aim,6.5f);
        // Each renderer's enabled state is saved before all are hidden; Prepare reads these states
        // and Activate restores exactly them.
        renderers = v.GetComponentsInChildren<Renderer>(true); rendererStates = new bool[renderers.Length];
        for (int i = 0; i < renderers.Length; i++) { rendererStates[i] = renderers[i].enabled; renderers[i].forceRenderingOff = false; renderers[i].enabled = false; }
        // Death goes through Retire; OnDestroy removes this handler.
        Actor.Died += Died;
    }
    /// <summary>Takım bağlantısını, iskeletli gövdeleri ve animasyon kaynaklarını doğrular.</summary>
    public bool Prepare(out string reason) {
        reason = null;
        // Team is -1 when there is no manager, so a missing manager fails here too.
        if (Actor == null || Actor.CharacterTeamR29 != Team) { reason = "Çağrı takım bağlantısı eşleşmiyor."; return false; }
        // Only renderers that were enabled before hiding count as skinned bodies.
        bool skinned = false; for (int i=0;i<renderers.Length;i++) if (rendererStates[i] && renderers[i] is SkinnedMeshRenderer) skinned = true;
        if (!skinned) { reason = "Kaynak modelin bütün iskeletli gövdeleri kapalı."; return false; }
        if (NativeLugorid) {
            if (lugAnimations == null || lugEffects == null) { reason = "Lugorid animasyon/efekt bağlantısı eksik."; return false; }
            // Each validator fills reason when it fails.
            if (!lugAnimations.ValidateR7611(out reason, true) || !lugEffects.ValidateR7611(out reason)) return false;
            lugAnimations.Locomotion(false);
        } else { if (visual == null || !visual.Prepare(out reason)) { reason = reason ?? "Kaynak animasyon başlatılamadı."; return false; } }
        return true;
    }
    /// <summary>Gövdeyi, görüşü ve görselleri açarak çağrıyı etkinleştirir.</summary>
    public void Activate() { Ready = true; body.enabled = true; Actor.RestoreFullHealth(); GetComponent<BradazaMobaVisionSourceR762>().enabled=true; for (int i=0;i<renderers.Length;i++) if (renderers[i] != null) renderers[i].enabled = rendererStates[i]; BradazaVisionRulesR762.ActorEnabled(Actor); nextAttack = Time.time + .5f; specialAt = Time.time + 2f; }
    /// <summary>
    /// The checks are ordered: retirement, then knockback, then fire control, then stun, then a
    /// running attack, and only then targeting and movement.
    /// </summary>
    void Update() {
        if (retired || !Ready) return;
        // Any of the match ending, death, an expired ticket or a missing owner ends the unit.
        if (Manager == null || !Manager.Practice.Live || !Actor.IsAlive || Remaining <= 0f || Owner == null) { Retire(); return; }
        // On the first knockback frame the running attack and route are dropped; gravity is zeroed
        // and not applied while knockback lasts.
        if (BradazaImpactMotionR76210.IsActive(Actor)) { if(!wasImpactedR76210){action=0;route.Clear();lugEffects?.EndAction();wasImpactedR76210=true;} gravity=0f;Status="Savruluyor";return; }
        // After knockback the think and path timers are cleared so both run at once, and the next
        // attack waits at least 0.15 s.
        if(wasImpactedR76210){wasImpactedR76210=false;gravity=0f;pathAt=thinkAt=0f;nextAttack=Mathf.Max(nextAttack,Time.time+.15f);}
        // Fire control overrides everything each frame and clears the target.
        if (BradazaEntFireMotionR76213.Controls(Actor)) { action=0;target=null;route.Clear();pathAt=thinkAt=0;gravity=0f;Status="Tutuştu";return; }
        bool stunned = !Actor.CanAct; if (visual != null) visual.Tick(Time.deltaTime, stunned); if (lugAnimations != null) lugAnimations.Pause(stunned); if (lugEffects != null) lugEffects.SetPaused(stunned);
        // A stunned unit still falls under gravity.
        if (stunned) { Gravity(); return; }
        // While an attack runs, targeting and movement are skipped until its clock reaches
        // duration.
        if (action != 0) { TickAction(); Gravity(); return; }
        // Targets are rechecked every 0.25 s; a current target is kept up to 20 m, but Acquire
        // only picks new ones within 18 or 15 m.
        if (Time.time >= thinkAt) { thinkAt = Time.time + .25f; if (!Valid(target, 20f)) target = Acquire(); }
        if (target != null) {
            engaged = true; float gap = BradazaCombatGeometry.FlatDistanceToBody(transform.position, target);
            // With range 6: a visible target within 6 m is attacked once the cooldown is over; if
            // the cooldown is still running, beyond 5.4 m the unit keeps closing, and otherwise it
            // faces the target and stands.
            if (gap <= Power.Range && Time.time >= nextAttack && BradazaMobaMatchR765.LineOfSight(Actor, target)) BeginAction(gap); else if (gap > Power.Range * .9f) Move(target.transform.position); else { Face(target.transform.position); Locomotion(false); }
        } else {
            // After the first engagement the unit follows the living owner at its formation
            // offset; otherwise it holds its spot around the field center.
            Vector3 home = engaged && Owner.IsAlive ? Owner.transform.position + formation : anchor + formation;
            if (Flat(transform.position, home) > 2.5f) Move(home); else Locomotion(false);
        }
        Gravity();
    }
    Combatant Acquire() {
        Combatant best = null; float score = float.MaxValue;
        // The target the owner has selected wins if it is valid within 18 m.
        Combatant selected = Owner != null ? Owner.GetComponent<PlayerCombatController>()?.SelectedTarget?.Combatant : null;
        // Önce oyuncunun seçtiği hedef, sonra en yakın düşman; yapılar geri planda kalır.
        if (Valid(selected, 18f)) return selected;
        foreach (Combatant c in Manager.Practice.Match.CandidatesR768) {
            if (!Valid(c,15f)) continue;
            float score2=Flat(transform.position,c.transform.position);
            // Structures get a 10 m penalty: a structure at 4 m scores 14, so a creature at 9 m is
            // chosen over it.
            BradazaMobaUnitR765 unit=c.GetComponent<BradazaMobaUnitR765>(); if(unit!=null&&unit.IsStructure)score2+=10;
            if (score2 < score) { score = score2; best = c; }
        }
        return best;
    }
    /// <summary>
    /// Distance is measured to the target's body edge; probe units never qualify, structures only
    /// when the match has unlocked them, and Lugorid units only while engageable.
    /// </summary>
    bool Valid(Combatant a, float range) => a != null && a.IsAlive && a.gameObject.activeInHierarchy && Manager.Practice.InMatch(a) && Combatant.AreEnemiesR29(Actor, a) && !a.IsHiddenR29 && BradazaVisionRulesR762.CanSeeActor(a,Actor) && BradazaAirRulesR37.CanHit(Actor,a,BasicCanHitAirR37)
        && BradazaCombatGeometry.FlatDistanceToBody(transform.position, a) <= range && BradazaMobaMatchR765.LineOfSight(Actor, a)
        && (!a.TryGetComponent(out BradazaMobaUnitR765 unit) || (!unit.Probe && (!unit.IsStructure || Manager.Practice.Match.Unlocked(unit))))
        && (!a.TryGetComponent(out Bradaza.Moba.R76.BradazaMobaLugoridR7611 lug) || lug.Engageable);
    void BeginAction(float distance) {
        // The target point and facing are locked here, so later arc checks use the starting
        // direction even if the target moves.
        Face(target.transform.position); lockedPoint = target.AimPoint; facing = transform.forward; clock = 0; impacted = false; breathTicks = 0;
        if (NativeLugorid) {
            // A Lugorid uses the sword within 4 m and the whip beyond; the breath takes over when
            // its 10 s cooldown is done and the target is within 12 m, e.g. at 8 m with the
            // special ready it picks 3.
            action = distance <= 4 ? 1 : 2; if (Time.time >= specialAt && distance <= 12) { action = 3; specialAt = Time.time + 10; }
            duration = action == 3 ? 4.3f : action == 2 ? 2.6f : 2.3f;
            lugAnimations.Play(action == 3 ? "MUBALROG_FIRA" : action == 2 ? "MUBALROG_WIPA" : "MUBALROG_ATKB", duration, true);
            Status = action == 3 ? "Ateş nefesi" : action == 2 ? "Ateş kırbacı" : "Kılıç darbesi";
        } else {
            // Other kinds last the longer of the attack interval and the clip length divided by
            // 1.3; if the visual refuses, the attack is retried after 0.5 s.
            action = 1; duration = Mathf.Max(Actor.AttackInterval, visual.attack.length / 1.3f);
            if (!visual.Attack(duration)) { action = 0; nextAttack = Time.time + .5f; return; } Status = "Saldırıyor";
        }
        // The source record is built once per attack, so every hit of that attack shares it.
        actionSourceR76212=SourceAttackR76212();
    }
    void TickAction() {
        clock += Time.deltaTime;
        if (NativeLugorid) {
            if (action == 2) lugEffects.Whip(lockedPoint, clock / duration);
            if (action == 3 && clock >= 1.4f) {
                lugEffects.Breath(clock <= 3.8f, (facing + Vector3.down * .15f).normalized);
                // Breath pulses start at 1.4 s and add one every 0.4 s up to 6: clock 2.2 gives 3
                // and 3.4 or later gives 6; the while loop catches up missed pulses after a long
                // frame.
                int ticks = Mathf.Clamp(1 + Mathf.FloorToInt((clock - 1.4f) / .4f), 0, 6);
                // Each pulse deals 30% of attack damage in a 12 m, 75 degree cone and can hit air.
                while (breathTicks < ticks) { breathTicks++; Area(transform.position, 12, 75, Actor.AttackDamage * .3f, true, false,actionSourceR76212); }
            } else if (action != 3 && !impacted && clock >= (action == 2 ? 1.15f : .85f)) {
                impacted = true; Vector3 c = action == 2 ? lockedPoint : transform.position; lugEffects.Burst(c, 1.5f);
                // The sword lands at 0.85 s around the unit (4.5 m, 105 degree cone, ground only);
                // the whip lands at 1.15 s on the locked point (2 m, full circle, air too).
                Area(c, action == 2 ? 2f : 4.5f, action == 2 ? 360 : 105, Actor.AttackDamage, action == 2, false,actionSourceR76212);
            }
        } else if (!impacted && clock >= duration * visual.HitFraction) {
            impacted = true;
            if (Power.Kind == BradazaMobaPowerRulesR7619.Kind.Tree || Flying) StartCoroutine(Projectile(target));
            else if (Power.Kind == BradazaMobaPowerRulesR7619.Kind.Frost) Area(transform.position, 4, 110, Actor.AttackDamage, false, true,actionSourceR76212);
            else if (Valid(target, Power.Range + .4f)) Hit(target, Actor.AttackDamage, false,actionSourceR76212);
        }
        // After an attack the next may start 0.25 s later.
        if (clock >= duration) { action = 0; nextAttack = Time.time + .25f; lugEffects?.EndAction(); Locomotion(false); }
    }
    IEnumerator Projectile(Combatant victim) {
        if (!Valid(victim, Power.Range + .5f)) yield break;
        // Damage and source are captured at launch, so later changes do not affect this shot.
        BradazaSourceAttackR76212 sourceAttack=actionSourceR76212;float damage=Actor.AttackDamage;
        Vector3 start = muzzle != null ? muzzle.position : Actor.AimPoint + transform.forward * .65f, end = victim.AimPoint;
        GameObject projectile = Flying ? BradazaElementFx.CreateFireProjectile(new Color(1, .35f, .08f)) : Bradaza.Heroes.R31.BradazaHeroRockR405.Create(start);
        if (projectile == null) { Manager.SourceFailed(Ticket.PowerIndex, "Taş/alev mermisinin gerçek model veya doku kaynağı eksik."); Retire(); yield break; }
        missiles.Add(projectile);
        // Flight time is distance over 18, clamped to 0.25–1.2 s: 9 m takes 0.5 s and 30 m takes
        // 1.2 s.
        float time = Mathf.Clamp(Vector3.Distance(start, end) / 18f, .25f, 1.2f), elapsed = 0;
        // The flight stops early if the unit retires, dies or expires, or the victim dies or drops
        // out of vision; the end check below still decides whether damage lands.
        while (elapsed < time && !retired && Actor != null && Actor.IsAlive && Remaining > 0 && victim != null && victim.IsAlive&&BradazaVisionRulesR762.CanSeeActor(victim,Actor)) {
            end = victim.AimPoint; float t = Mathf.Clamp01(elapsed / time);
            // Rocks follow an arc peaking 1.1 m above the line at midflight; fireballs fly
            // straight.
            projectile.transform.position = Vector3.Lerp(start, end, t) + Vector3.up * (Flying ? 0 : Mathf.Sin(t * Mathf.PI) * 1.1f);
            elapsed += Time.deltaTime; yield return null;
        }
        missiles.Remove(projectile); if (projectile != null) Destroy(projectile);
        // Impact allows 1.5 m beyond range so a target drifting slightly away is still hit.
        if (retired || Remaining <= 0 || !Valid(victim, Power.Range + 1.5f)) yield break;
        // A dragon fireball splashes 2.8 m in a full circle around the last aim point; a rock hits
        // only the victim.
        if (Flying) Area(end, 2.8f, 360, damage, true, false,sourceAttack); else Hit(victim, damage, false,sourceAttack);
    }
    void Area(Vector3 center, float radius, float arc, float damage, bool air, bool slow,BradazaSourceAttackR76212 sourceAttack) {
        foreach (Combatant victim in Manager.Practice.Match.CandidatesR768) {
            // Candidates pass the 22 m validity filter, the air rule for this attack, and the
            // radius check to their body edge.
            if (!Valid(victim, 22) || !BradazaAirRulesR37.CanHit(Actor,victim,air) || BradazaCombatGeometry.FlatDistanceToBody(center, victim) > radius) continue;
            Vector3 delta = victim.transform.position - center; delta.y = 0;
            // The arc is centered on the locked facing, so 105 allows 52.5 degrees each way;
            // victims within 0.1 m of the center are always hit.
            if (arc < 359 && delta.sqrMagnitude > .01f && Vector3.Angle(facing, delta) > arc * .5f) continue;
            Hit(victim, damage, slow,sourceAttack);
        }
    }
    BradazaSourceAttackR76212 SourceAttackR76212() {
        // Lugorid sources are chosen by the running action; other kinds by power kind below.
        if(NativeLugorid)return action==3?new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.needleSwitch,"MordorLungorthinBreath",Actor,BradazaSourceDamageKindR76212.oathbreakerSword,.5f):
            action==2?new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.needleSwitch,"MordorBalrogWhipDurin",Actor,BradazaSourceDamageKindR76212.treebeardRockWarhead,24f/36):
            new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.needleSwitch,"MordorBalrogSwordSwipeDurin",Actor,BradazaSourceDamageKindR76212.treebeardRockWarhead,17f/31);
        switch(Power.Kind){
            case BradazaMobaPowerRulesR7619.Kind.Tree:return new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.treebeardRockWarhead,"RohanTreeBeardRockFromThinAirWarhead",Actor);
            case BradazaMobaPowerRulesR7619.Kind.Frost:return new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.nativeArea,"Bradaza:PowerFrost:Area",Actor);
            case BradazaMobaPowerRulesR7619.Kind.Dragon:return new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.needleSwitch,"Bradaza:PowerDragon:Fireball",Actor);
            case BradazaMobaPowerRulesR7619.Kind.Dead:return new BradazaSourceAttackR76212(BradazaSourceDamageKindR76212.oathbreakerSword,"OathbreakerSword",Actor);
            // For army units a basic or passive default attack becomes a melee swing, and the id
            // falls back when there is no profile.
            default:BradazaSourceCombatR76212.EnsureActor(Actor);var p=Actor.SourceProfileR76212;BradazaSourceDamageKindR76212 kind=p?.defaultAttack??BradazaSourceDamageKindR76212.meleeSwing;if(kind==BradazaSourceDamageKindR76212.basic||kind==BradazaSourceDamageKindR76212.passive)kind=BradazaSourceDamageKindR76212.meleeSwing;return new BradazaSourceAttackR76212(kind,p!=null?p.id+":basic":"Bradaza:PowerArmy:Basic",Actor);
        }
    }
    void Hit(Combatant a, float amount, bool slow,BradazaSourceAttackR76212 sourceAttack) {
        if (!Ready || retired || Remaining <= 0 || !Actor.IsAlive || a == null || !a.IsAlive) return;
        // Structures take half damage.
        BradazaMobaUnitR765 u = a.GetComponent<BradazaMobaUnitR765>(); if (u != null && u.IsStructure) amount *= .5f;
        var before = a.CurrentHealth; var kind = Flying || NativeLugorid ? BradazaDamageKind.MagicAoe : Power.Kind == BradazaMobaPowerRulesR7619.Kind.Frost ? BradazaDamageKind.Aoe : Power.Kind == BradazaMobaPowerRulesR7619.Kind.Dead ? BradazaDamageKind.Ailment : BradazaDamageKind.Physical;
        a.ApplyDamage(new DamageInfo(gameObject, amount, a.AimPoint, kind,sourceAttack));
        // Only real health loss counts toward Hits and DamageDone; the slow goes only to surviving
        // non-structures, and only when slow is set.
        float done = Mathf.Max(0, before - a.CurrentHealth); if (done > 0) { Hits++; DamageDone += done; if (slow && a.IsAlive && (u == null || !u.IsStructure)) a.ApplySlow(.25f, 2); }
    }
    void Move(Vector3 goal) {
        if (Actor.MoveSpeed <= 0) { Locomotion(false); return; }
        Vector3 next = goal;
        if (!Flying) {
            if (Time.time >= pathAt || Flat(goal, destination) > 2f) {
                // Paths refresh every 0.8 s, staggered by ticket id (Id % 5 = 3 gives 0.89 s), or
                // at once when the goal moves more than 2 m.
                pathAt = Time.time + .8f + (Ticket.Id % 5) * .03f; destination = goal; routeIndex = 0;
                if (!Manager.Practice.Navigation.Route(transform.position, goal, route)) { Locomotion(false); return; }
            }
            while (routeIndex < route.Count && Flat(transform.position, Manager.Practice.Navigation.Point(route[routeIndex])) < .65f) routeIndex++;
            if (routeIndex < route.Count) next = Manager.Practice.Navigation.Point(route[routeIndex]);
        }
        // The unit stops when under about 0.17 m from its next point.
        Vector3 delta = next - transform.position; delta.y = 0; if (delta.sqrMagnitude < .03f) { Locomotion(false); return; }
        // The step is capped at the remaining distance so the unit never overshoots.
        Face(next); Locomotion(true); Vector3 stepDelta = delta.normalized * Mathf.Min(delta.magnitude, Actor.MoveSpeed * Time.deltaTime);
        if (Flying) {
            Vector3 sampleR43A9 = transform.position + stepDelta;
            // A flyer moves only if the new spot is inside the map (margin -2) and has a floor;
            // its height eases toward that floor at 14 units per second.
            if (Manager.Practice.Match.Map.Contains(sampleR43A9, -2) && Manager.Practice.Match.SampleFloor(sampleR43A9, out Vector3 hoverFloor)) transform.position = new Vector3(sampleR43A9.x, Mathf.MoveTowards(transform.position.y, hoverFloor.y + .06f, Time.deltaTime * 14f), sampleR43A9.z);
        } else motor.Move(stepDelta);
    }
    void Face(Vector3 point) { point -= transform.position; point.y = 0; if (point.sqrMagnitude > .01f) transform.rotation = Quaternion.LookRotation(point); }
    void Locomotion(bool moving) { if (NativeLugorid) lugAnimations.Locomotion(moving); else visual.Locomotion(moving); Status = moving ? "İlerliyor" : "Alanı koruyor"; }
    /// <summary>
    /// On the ground gravity stays at -2 to keep the controller pressed down; in the air it falls
    /// 25 per second squared, capped at -30.
    /// </summary>
    void Gravity() { if (motor == null || !motor.enabled) return; gravity = motor.isGrounded ? -2 : Mathf.Max(-30, gravity - 25 * Time.deltaTime); motor.Move(Vector3.up * gravity * Time.deltaTime); }
    /// <summary>Çağrı hazır ve maç sürerken hasarı olduğu gibi geçirir; aksi halde hasar almaz.</summary>
    public float ModifyIncomingDamage(DamageInfo hit) { return Ready && Manager != null && Manager.Practice.Live ? hit.Amount : 0; }
    void Died(Combatant actor, DamageInfo hit) { Retire(); }
    /// <summary>Zaman, ölüm veya maçtan çekilme her zaman küçük fiziksel ve UI temsilini temizler.</summary>
    public void Retire() {
        // Flags are set first so Update and later Hit calls stop; coroutines and projectiles are
        // cleared and the manager is told before the object is deactivated and destroyed.
        if (retired) return; retired = true; Ready = false; StopAllCoroutines(); lugEffects?.EndAction(); foreach (GameObject missile in missiles) if (missile != null) Destroy(missile); missiles.Clear(); Manager?.UnitRemoved(this); gameObject.SetActive(false); Destroy(gameObject);
    }
    /// <summary>
    /// The manager is notified here only if Retire never ran, so it is not told twice; the runtime
    /// stats object is destroyed with the unit.
    /// </summary>
    void OnDestroy() { if (Actor != null) Actor.Died -= Died; if (!retired) Manager?.UnitRemoved(this); if (stats != null) Destroy(stats); }
    /// <summary>
    /// Distance on the ground plane, ignoring height.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }
}
}
