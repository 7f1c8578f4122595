/*
 * Spawns and runs a temporary summoned creature for three summon skills: the frost summon walks on
 * a CharacterController and strikes in melee, and the two dragon summons fly at a visual offset
 * and throw fireballs. Create validates the skill, a config loaded from Resources and its
 * animation clips, checks that the spawn point is free, builds the body inactive and activates it
 * once it is configured. Each Update retires the creature on expiry or owner loss, re-reads the
 * owner's selected target every 0.2 seconds, moves toward a commanded point, that target or the
 * owner, and schedules a hit that resolves later. Damage is credited to the owner's GameObject.
 */
using System.Collections;
using System.Collections.Generic;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using Bradaza.Loot.R36;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Loot.R55
{
    public sealed class BradazaLootCreatureR55 : MonoBehaviour, IBradazaCharacterFactionR29, IBradazaAirAttackR37
    {
        /// <summary>
        /// pending is the victim of an attack in progress, resolved at hitAt; lastSelection is the
        /// owner's selection last seen, used to notice a new pick.
        /// </summary>
        private Combatant owner, actor, target, pending, lastSelection;
        private PlayerCombatController ownerCombat;
        private BradazaCharacterAnimationsR27 animationDriver;
        private CharacterController controller;
        private ProceduralCombatVfx vfx;
        private ActorStats stats;
        private Vector3 destination;
        /// <summary>
        /// commanded means moving to a GoTo point, followOnly keeps the creature with its owner
        /// until the owner picks a new valid target, and retired stops all further work.
        /// </summary>
        private bool flying, commanded, followOnly, retired;
        /// <summary>
        /// Absolute Time.time deadlines for lifetime end, next target refresh, attack cooldown, hit
        /// moment and flight-loop restart; vertical is the ground creature's falling speed.
        /// </summary>
        private float expires, nextThink, nextAttack, hitAt, vertical, resumeFlight;
        private string flightClip;
        private Color element;
        /// <summary>
        /// Falls back to team 1 once the owner is gone.
        /// </summary>
        public int Team => owner != null ? owner.CharacterTeamR29 : 1;
        public bool BasicCanHitAirR37 => flying;
        public static bool Supports(string id) => id == "skill_summon_frost" || id == "skill_summon_red_dragon" || id == "skill_summon_flame_dragon";
        public static BradazaLootCreatureR55 Create(Combatant summoner, Vector3 point, string skillId, float life, out string reason)
        {
            reason = null;
            // reason is null only when a creature is returned; every failure returns null with a
            // message.
            if (summoner == null || !summoner.IsAlive || !Supports(skillId)) { reason = "Çağrı kullanılamıyor."; return null; }
            string sourceId = skillId == "skill_summon_frost" ? "K04" : skillId == "skill_summon_red_dragon" ? "K03" : "K06";
            // Only the frost summon is grounded.
            bool flight = sourceId != "K04";
            BradazaLootCreatureConfigR55 config = Resources.Load<BradazaLootCreatureConfigR55>("BradazaLootR55/" + skillId);
            // A config whose sourceId does not match the skill's is treated as missing.
            GameObject prefab = config != null && config.sourceId == sourceId ? config.modelPrefab : null;
            BradazaCharacterAnimationsR27 animationSource = prefab != null ? prefab.GetComponentInChildren<BradazaCharacterAnimationsR27>(true) : null;
            BradazaCharacterDefinitionR27 definition = animationSource != null ? animationSource.Definition : null;
            // Fails unless the definition has a playable first attack clip and, for flyers, a walk
            // clip, which later serves as the flight loop.
            if (definition == null || string.IsNullOrEmpty(definition.attackClipA) || !animationSource.HasClipR30(definition.attackClipA) || (flight && (string.IsNullOrEmpty(definition.walkClip) || !animationSource.HasClipR30(definition.walkClip)))) { reason = sourceId + " çağrı modeli/animasyonu bağlı değil. Bradaza > R55 Efsanevi Çağrılar > 0 kontrolünü çalıştır."; return null; }
            float targetHeight = flight ? 3.5f : 2.4f;
            // Models are only shrunk, never enlarged: a 7-unit controller height on a flyer gives
            // scale 0.5 and body height 3.5, while a 2-unit ground model gives 1.2, capped to 1.
            float scale = Mathf.Min(1f, targetHeight / Mathf.Max(1f, definition.controllerHeight));
            float bodyHeight = Mathf.Max(1f, definition.controllerHeight * scale), bodyRadius = Mathf.Max(0.3f, definition.controllerRadius * scale);
            // A 0.75 sphere one unit above the point, ignoring triggers; only colliders belonging
            // to a Combatant other than the summoner block the spawn.
            Collider[] occupants = Physics.OverlapSphere(point + Vector3.up, 0.75f, ~0, QueryTriggerInteraction.Ignore);
            for (int index = 0; index < occupants.Length; index++)
            {
                Combatant blocking = occupants[index].GetComponentInParent<Combatant>();
                if (blocking != null && blocking != summoner) { reason = "Çağrı için boş bir zemin seç."; return null; }
            }
            GameObject root = new GameObject("R55 " + config.displayName);
            // The root stays inactive while components are added, so their Awake and OnEnable run
            // only after configuration, when it is activated.
            root.SetActive(false); root.transform.position = point + Vector3.up * 0.06f;
            BradazaLootCreatureR55 entity = root.AddComponent<BradazaLootCreatureR55>();
            entity.owner = summoner; entity.ownerCombat = summoner.GetComponent<PlayerCombatController>(); entity.flying = flight;
            // Tints fireballs and impacts, which only flyers use.
            entity.element = sourceId == "K06" ? new Color(1f, .56f, .09f) : flight ? new Color(1f, .32f, .07f) : new Color(.23f, .79f, 1f);
            entity.flightClip = definition.walkClip;
            // Flyers float 3.8 units above the root, and their collider, aim point and health bar
            // are raised by the same offset.
            float visualOffset = flight ? 3.8f : 0f;
            Collider bodyCollider;
            if (flight)
            {
                SphereCollider flightBody = root.AddComponent<SphereCollider>(); flightBody.center = Vector3.up * (visualOffset + bodyHeight * .45f); flightBody.radius = Mathf.Max(.7f, bodyRadius); bodyCollider = flightBody;
                entity.vfx = root.AddComponent<ProceduralCombatVfx>();
            }
            else { entity.controller = root.AddComponent<CharacterController>(); entity.controller.height = bodyHeight; entity.controller.radius = bodyRadius; entity.controller.center = Vector3.up * bodyHeight * .5f; entity.controller.stepOffset = Mathf.Min(.3f, bodyHeight * .2f); entity.controller.slopeLimit = 45f; bodyCollider = entity.controller; }
            entity.actor = root.AddComponent<Combatant>();
            GameObject visual = Instantiate(prefab, root.transform); visual.name = "Visual"; visual.transform.localPosition = Vector3.up * visualOffset; visual.transform.localScale *= scale;
            entity.animationDriver = visual.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            // Model colliders are disabled so only the body collider passed to Configure
            // represents the creature.
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            Transform aim = new GameObject("AimPoint").transform; aim.SetParent(root.transform, false); aim.localPosition = Vector3.up * (visualOffset + bodyHeight * .72f);
            // Stats derive from the summoner: 60% health, 50% damage and 80% speed with a floor of
            // 2, so 500 health, 40 damage and speed 5 give 300, 20 and 4. Flyers get range 17 and
            // a 3.2-second interval, while ground creatures use the scaled model range and
            // cooldown with floors.
            entity.stats = ActorStats.CreateRuntime(config.displayName, summoner.MaxHealth * .6f, summoner.AttackDamage * .5f, Mathf.Max(2f, summoner.BaseMoveSpeed * .8f), flight ? 17f : Mathf.Max(1.6f, definition.attackRange * scale), flight ? 3.2f : Mathf.Max(1f, definition.attackCooldown));
            entity.actor.Configure(entity.stats, aim, visual, new[] { bodyCollider }, -1f, 0f);
            root.AddComponent<Targetable>(); root.AddComponent<BradazaLootSummonOwnerR36>().Owner = summoner;
            if (flight) root.AddComponent<BradazaAirBodyR37>().BindR37(visual.transform, aim, visualOffset);
            // Life is at least one second.
            entity.expires = Time.time + Mathf.Max(1f, life); root.SetActive(true); entity.MakeHealthBar(visualOffset + bodyHeight + .35f); return entity;
        }
        private Combatant OwnerSelection() { return ownerCombat != null && ownerCombat.SelectedTarget != null ? ownerCombat.SelectedTarget.Combatant : null; }
        /// <summary>
        /// Ground creatures ignore targets whose aim point differs by 3 units or more in height;
        /// flyers accept any height.
        /// </summary>
        private bool Valid(Combatant other) { return other != null && other.IsAlive && !other.IsHiddenR29 && Combatant.AreEnemiesR29(actor, other) && (flying || Mathf.Abs(other.AimPoint.y - actor.AimPoint.y) < 3f); }
        /// <summary>
        /// Ground creatures return to idle; a flyer keeps its current clip until Update resumes the
        /// flight loop.
        /// </summary>
        private void CancelAttack() { pending = null; if (animationDriver != null && !flying) animationDriver.Idle(); }
        /// <summary>
        /// Rejects non-finite points and points more than 20 units from the owner; success clears
        /// the target and any pending hit.
        /// </summary>
        public bool GoTo(Vector3 point) { if (retired || owner == null || !owner.IsAlive || !Finite(point.x) || !Finite(point.y) || !Finite(point.z) || BradazaHeroWorldR31.Distance(owner.transform.position, point) > 20f) return false; commanded = true; followOnly = false; destination = point; target = null; CancelAttack(); return true; }
        /// <summary>
        /// Records the current selection as seen, so only picking a different valid target ends
        /// follow mode.
        /// </summary>
        public void Follow() { commanded = false; followOnly = true; target = null; lastSelection = OwnerSelection(); CancelAttack(); }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private void Update()
        {
            if (retired) return;
            // Owner death, the creature's own death or expiry ends it.
            if (owner == null || !owner.IsAlive || actor == null || !actor.IsAlive || Time.time >= expires) { Retire(); return; }
            if (!actor.CanAct) { CancelAttack(); Gravity(); return; }
            Combatant selection = OwnerSelection(); if (selection != lastSelection) { lastSelection = selection; if (followOnly && Valid(selection)) followOnly = false; }
            // Five times a second the target becomes the owner's selection, and only while neither
            // commanded nor following and within 20 units of the owner. A changed target cancels a
            // pending hit, and straying beyond 24 units from the owner forces Follow, which also
            // ends a GoTo.
            if (Time.time >= nextThink){ nextThink = Time.time + .2f; target = (!commanded && !followOnly && Valid(selection) && BradazaHeroWorldR31.Distance(owner.transform.position,selection.transform.position)<=20f) ? selection : null; if (pending != target) CancelAttack(); if (BradazaHeroWorldR31.Distance(owner.transform.position, transform.position) > 24f) Follow(); }
            // The hit is re-checked when it lands: the victim must still be valid, within range
            // plus 0.5 and in sight. The melee hit deals Other damage at once, while a flyer
            // launches a fireball instead.
            if (pending != null && Time.time >= hitAt) { Combatant victim = pending; pending = null; if (Valid(victim) && BradazaHeroWorldR31.Distance(transform.position,victim.transform.position)<=actor.AttackRange+.5f && BradazaHeroWorldR31.LineOfSight(actor,victim)) { if (flying) StartCoroutine(Fireball(victim)); else victim.ApplyDamage(new DamageInfo(owner.gameObject,actor.AttackDamage,victim.AimPoint,BradazaDamageKind.Other)); } }
            // Goal priority is command point, then target, then owner, on the horizontal plane
            // only; stop distances are 0.4, attack range (12 for flyers, inside their 17 range)
            // and 2.8.
            Vector3 goal = commanded ? destination : target != null ? target.transform.position : owner.transform.position; Vector3 toward = goal - transform.position; toward.y = 0f; float desired = commanded ? .4f : target != null ? (flying ? 12f : actor.AttackRange) : 2.8f;
            if (toward.sqrMagnitude > .02f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(toward), Time.deltaTime * 8f);
            // The creature does not move while a hit is pending, so it stands through its attack.
            if (toward.magnitude > desired && pending == null) { if (flying) transform.position += toward.normalized*actor.MoveSpeed*Time.deltaTime; else { controller.Move(toward.normalized*actor.MoveSpeed*Time.deltaTime); animationDriver.Run(); } }
            else if (!commanded && !followOnly && target != null && target==selection && pending==null && toward.magnitude <= actor.AttackRange && Time.time>=nextAttack && BradazaHeroWorldR31.LineOfSight(actor,target))
            {
                // Reached only while the target is still the owner's current selection. Flyers
                // land their hit after 0.38 seconds; ground creatures after a clamped fraction of
                // the interval, so interval 1.5 with hit fraction 0.4 lands at 0.6 seconds.
                nextAttack = Time.time+actor.AttackInterval; hitAt = Time.time + (flying ? .38f : actor.AttackInterval * Mathf.Clamp(animationDriver.Definition.attackHitNormalized, .05f, .95f)); pending = target;
                animationDriver.Play(animationDriver.Definition.attackClipA, flying ? .9f : actor.AttackInterval, true);
                // Resume the flight loop once the attack clip has had time to play.
                if (flying) resumeFlight=Time.time+.9f;
            }
            else if (!flying && pending==null && Time.time>=nextAttack) animationDriver.Idle();
            // Restarts the walk clip as the flight loop after an attack, once the driver is ready.
            if (flying && Time.time>=resumeFlight && animationDriver.ReadyR314 && animationDriver.CurrentClip != flightClip) animationDriver.TryPlayR314(flightClip, 0f, false);
            Gravity();
        }
        private IEnumerator Fireball(Combatant victim)
        {
            // Without a VFX component or an orb there is no projectile and no damage.
            if (vfx == null || victim == null) yield break; GameObject orb = vfx.CreateFireOrb(element); if (orb == null) yield break;
            // The orb lerps for 0.55 seconds from the launch point toward the victim's current aim
            // point, so it tracks movement. It is removed if either side dies or the creature
            // retires.
            Vector3 from = actor.AimPoint; for (float e=0f;e<.55f;e+=Time.deltaTime) { if (retired || actor == null || !actor.IsAlive || victim == null || !victim.IsAlive) { Destroy(orb); yield break; } orb.transform.position=Vector3.Lerp(from,victim.AimPoint,Mathf.Clamp01(e/.55f)); yield return null; }
            // Damage is re-checked on arrival and dealt as Magic.
            Destroy(orb); if (!retired && Valid(victim) && BradazaHeroWorldR31.LineOfSight(actor,victim)) { vfx.PlayImpact(victim.AimPoint,element,1.2f); victim.ApplyDamage(new DamageInfo(owner.gameObject,actor.AttackDamage,victim.AimPoint,BradazaDamageKind.Magic)); }
        }
        private void Gravity()
        {
            if (flying || controller == null || !controller.enabled) return;
            // A small constant downward speed on the ground keeps the controller pressed down, and
            // in the air the fall speed grows by 28 units per second each second.
            vertical = controller.isGrounded ? -2f : vertical - 28f*Time.deltaTime;
            controller.Move(Vector3.up*vertical*Time.deltaTime);
        }
        private void MakeHealthBar(float height)
        {
            // The world-space canvas at 0.008 scale turns the 110 by 10 bar into 0.88 by 0.08
            // world units.
            GameObject rootObject = new GameObject("Summon Health", typeof(RectTransform), typeof(Canvas)); rootObject.transform.SetParent(transform,false); rootObject.transform.localPosition=Vector3.up*height; rootObject.transform.localScale=Vector3.one*.008f; Canvas canvas=rootObject.GetComponent<Canvas>(); canvas.renderMode=RenderMode.WorldSpace; rootObject.GetComponent<RectTransform>().sizeDelta=new Vector2(110f,10f);
            GameObject back=new GameObject("Back",typeof(RectTransform),typeof(Image)); back.transform.SetParent(rootObject.transform,false); back.GetComponent<RectTransform>().sizeDelta=new Vector2(110f,10f); back.GetComponent<Image>().color=new Color(.03f,.05f,.05f,.9f); back.GetComponent<Image>().raycastTarget=false;
            // The left pivot at -53, half the 106 fill width, lines the fill's left edge up with
            // the bar's inner left edge.
            GameObject fillObject=new GameObject("Fill",typeof(RectTransform),typeof(Image)); fillObject.transform.SetParent(rootObject.transform,false); RectTransform fill=fillObject.GetComponent<RectTransform>(); fill.sizeDelta=new Vector2(106f,6f); fill.pivot=new Vector2(0f,.5f); fill.anchoredPosition=new Vector2(-53f,0f);
            rootObject.AddComponent<WorldHealthBar>().Configure(actor,canvas,fillObject.GetComponent<Image>(),null);
        }
        /// <summary>
        /// Deactivating first stops Update and the fireball coroutines at once, since Destroy
        /// completes later in the frame.
        /// </summary>
        public void Retire() { if (retired) return; retired=true; gameObject.SetActive(false); Destroy(gameObject); }
        /// <summary>
        /// The runtime stats object is made per creature in Create, so it is destroyed with the
        /// creature.
        /// </summary>
        private void OnDestroy() { if (stats != null) Destroy(stats); }
    }
}
