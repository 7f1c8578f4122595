/*
 * Runs one computer-controlled hero in a MOBA practice match. Create assembles the whole
 * GameObject from a visual template and a catalog card: character controller, presentation model,
 * Combatant, vision source, and either a BradazaHeroPlayerR31 or, for the "Gorvakh" card, legacy
 * commander components. Prepare must then succeed before the bot simulates. Each Update checks
 * that the bot is alive and active, then handles impact, crowd control and recall channelling, and
 * calls Think at a difficulty-based interval to choose a goal, a target and an action. Navigate
 * and MoveToward then walk the controller along node paths from Practice.Navigation. Combatant
 * events reset recall and path state, and OnDestroy frees the per-bot card and stats copies.
 */
using System;
using System.Collections.Generic;
using Bradaza.Core;
using Bradaza.Combat;
using Bradaza.Heroes.R31;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// One bot per GameObject. Through its interfaces it exposes its team, its command counters, an
    /// overhead health-bar anchor and a body radius.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaHeroBotR768 : MonoBehaviour, IBradazaCharacterFactionR29, IBradazaHeroCommandSourceR768, IBradazaOverheadHealthBarR767, ICombatBodyRadius {
        public BradazaMobaPracticeR768 Practice { get; private set; }
        /// <summary>
        /// Per-bot Instantiate copy of the catalog card, changed in Create (summon prefab, title)
        /// and destroyed in OnDestroy, so the shared asset stays untouched.
        /// </summary>
        BradazaHeroCardR31 runtimeCard;
        /// <summary>
        /// Per-bot copy of the catalog stats given to Combatant.Configure, destroyed in OnDestroy.
        /// </summary>
        ActorStats runtimeStats;
        BradazaMobaHeroVisualR768 visual;
        /// <summary>
        /// Head bone and renderers filled by CacheOverheadAnchorR7630 and read by
        /// OverheadAnchorR7630.
        /// </summary>
        Transform overheadHeadR7630;
        Renderer[] overheadRenderersR7630 = Array.Empty<Renderer>();
        /// <summary>
        /// These legacy fields are set only for the "Gorvakh" card; in that case Hero stays null.
        /// </summary>
        AbilityController legacyAbilitiesR76220;
        BradazaCommanderR10 legacyCommanderR76220;
        BradazaCommanderAnimationsR10 legacyVisualR76220;
        HeroProgression legacyProgressionR76220;
        HumanoidAnimationDriver legacyDriverR76220;
        Animator legacyAnimatorR76220;
        public Combatant Actor { get; private set; }
        public BradazaHeroPlayerR31 Hero { get; private set; }
        CharacterController body;
        /// <summary>
        /// Lane whose waypoints Advance walks.
        /// </summary>
        BradazaMobaLaneR76 route;
        /// <summary>
        /// Current target; kept across thinks while Practice.CanSeeEnemy passes within
        /// RetentionRangeR7616.
        /// </summary>
        Combatant enemy;
        /// <summary>
        /// goal is where Update walks to; lastGoal is the goal the current path was planned for,
        /// and a drift of more than 2 forces a replan.
        /// </summary>
        Vector3 goal, lastGoal;
        /// <summary>
        /// Node indices into Practice.Navigation; pathIndex is the next node to reach.
        /// </summary>
        readonly List<int> path = new List<int>(256);
        /// <summary>
        /// Skill slots 0-4 the template allows, copied in Create; a missing or short template array
        /// leaves a slot off.
        /// </summary>
        readonly bool[] allowedSkills = new bool[5];
        int pathIndex, laneIndex;
        /// <summary>
        /// nextThink and nextPath are Time.time deadlines; vertical is the falling speed kept by
        /// Gravity.
        /// </summary>
        float nextThink, nextPath, vertical;
        /// <summary>
        /// recallAt is the time the recall finishes, or 0 when no recall runs; recallHealth and
        /// recallPosition are snapshots used to cancel it.
        /// </summary>
        float recallAt, recallHealth;
        /// <summary>
        /// Grows while MoveToward cannot advance; past .8 s Navigate replans.
        /// </summary>
        float stuckSeconds;
        Vector3 recallPosition;
        readonly List<Combatant> nearby = new List<Combatant>();
        /// <summary>
        /// ready is set by Prepare. faulted is set when Think throws and keeps SimulationActive
        /// false from then on. retreating stays set until Think's recovery test passes or the bot
        /// respawns.
        /// </summary>
        bool ready, faulted, retreating;
        /// <summary>
        /// Lets Update clear the path once on entering impact motion and reset its timers once on
        /// leaving it.
        /// </summary>
        bool wasImpactedR76210;
        public string ActionLabel { get; private set; } = "Hazırlanıyor";
        public int Side { get; private set; }
        public int Slot { get; private set; }
        public string Lane { get; private set; }
        /// <summary>
        /// Uses the match's mapping when one exists, otherwise Side+1, so side 0 gives team 1.
        /// </summary>
        public int Team => Practice != null && Practice.Match != null ? Practice.Match.Team(Side) : Side+1;
        public bool SimulationActive => ready && !faulted && !networkControlledR76226 && Practice != null && Practice.Live;
        public bool IsMoving { get; private set; }
        public float CombatBodyRadius => IsDragonR76208 ? 1.35f : .38f;
        /// <summary>
        /// Slot order TrySkill tries; slot 3 is never tried there.
        /// </summary>
        static readonly int[] SkillOrder = {4,2,0,1};
        public BradazaHeroCardR31 Card => runtimeCard;
        public float RespawnAt { get; private set; }
        public bool Ready => ready && !faulted;
        public int BasicCommandsAccepted { get; private set; }
        public readonly int[] AbilityCommandsAccepted = new int[5];
        /// <summary>
        /// Returns a copy, so callers cannot change allowedSkills.
        /// </summary>
        public bool[] PreparedSkills => (bool[])allowedSkills.Clone();
        public bool HasCustomOverheadHealthBar => true;
        /// <summary>
        /// Prefers the active head bone. Otherwise it takes the highest enabled, active renderer
        /// top above the aim point. Example: aim y 1.8 and renderer max y 2.6 give 2.6+.34 = 2.94
        /// for a non-dragon.
        /// </summary>
        public Vector3 OverheadAnchorR7630
        {
            get
            {
                if (overheadHeadR7630 != null && overheadHeadR7630.gameObject.activeInHierarchy)
                    return overheadHeadR7630.position + Vector3.up*(IsDragonR76208 ? .58f : .46f);
                Vector3 anchor = Actor != null ? Actor.AimPoint : transform.position+Vector3.up*1.8f;
                float top = anchor.y;
                foreach (Renderer renderer in overheadRenderersR7630)
                    if (renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
                        top = Mathf.Max(top,renderer.bounds.max.y);
                anchor.y = top + (IsDragonR76208 ? .42f : .34f);
                return anchor;
            }
        }
        public float MetresWalked { get; private set; }
        /// <summary>
        /// Checks the legacy Animator first, then the dragon's reported clip, then the wizard FX
        /// phase, then the visual driver's clip.
        /// </summary>
        public string CurrentAnimation
        {
            get
            {
                if(IsLegacyCommanderR76220)return LegacyAnimationR76220();
                if(IsDragonR76208)return Hero?.BotDragonAnimationR76208;
                string phase=BradazaWizardSourceFxR76211.CurrentPhaseR76217(Actor);
                if(!string.IsNullOrEmpty(phase))return phase;
                return visual!=null&&visual.driver!=null?visual.driver.CurrentClip:null;
            }
        }
        /// <summary>
        /// The legacy commander path is chosen only by this card id.
        /// </summary>
        bool IsLegacyCommanderR76220 => runtimeCard!=null&&runtimeCard.id=="Gorvakh";
        bool IsDragonR76208 => BradazaMobaDragonBotBodyR76208.IsDragon(runtimeCard);
        /// <summary>
        /// Range for basic attacks; 0 when no hero component exists.
        /// </summary>
        float BasicRangeR76220 => IsLegacyCommanderR76220 && legacyCommanderR76220!=null
            ? legacyCommanderR76220.BasicRangeR7616 : Hero!=null ? Hero.BasicRangeR31 : 0f;
        bool RecoveringR76220
        {
            get
            {
                if(!IsLegacyCommanderR76220)return Hero!=null&&Hero.RecoveringR768;
                return legacyAbilitiesR76220!=null&&legacyAbilitiesR76220.IsCasting;
            }
        }
        bool SwordR76220
        {
            get
            {
                if(!IsLegacyCommanderR76220)return Hero!=null&&Hero.Sword;
                return legacyCommanderR76220!=null&&legacyCommanderR76220.SwordEquipped;
            }
        }
        /// <summary>
        /// Returns infinity when the component is missing, so callers treat the slot as still on
        /// cooldown.
        /// </summary>
        float RemainingR76220(int slot)
        {
            if(!IsLegacyCommanderR76220)return Hero!=null?Hero.RemainingR31(slot):float.PositiveInfinity;
            return legacyAbilitiesR76220!=null?legacyAbilitiesR76220.GetRemainingCooldown(slot):float.PositiveInfinity;
        }
        /// <summary>
        /// Acquisition is at least 26 and retention at least 5 more. Example: basic range 4 gives
        /// 26 and 31; basic range 25 gives 28 and 33. A target picked at the edge is therefore not
        /// dropped on the next think.
        /// </summary>
        float AcquisitionRangeR7616 => Mathf.Max(26f, BasicRangeR76220 + 3f);
        float RetentionRangeR7616 => Mathf.Max(30f, AcquisitionRangeR7616 + 5f);

        /// <summary>
        /// Throws InvalidOperationException on a bad template or card; on any failure after the
        /// GameObject exists, it is destroyed and the exception rethrown.
        /// </summary>
        public static BradazaMobaHeroBotR768 Create(BradazaMobaPracticeR768 owner, GameObject template, BradazaMobaLaneR76 lane, int slot, Vector3 spawn, int level) {
            BradazaMobaHeroVisualR768 baseVisual = template != null ? template.GetComponent<BradazaMobaHeroVisualR768>() : null;
            if (baseVisual == null || baseVisual.card == null || lane == null) throw new InvalidOperationException("Bot modeli/kartı/koridoru eksik.");
            string actorName = "R768_Bot_" + lane.team + "_" + baseVisual.card.id;
            GameObject go = new GameObject(actorName);
            // The object stays inactive while components are added, so their Awake/OnEnable run
            // only at SetActive(true) below, after the bot's fields are set.
            go.SetActive(false);
            go.transform.SetParent(owner.transform, false);
            go.transform.position = spawn;
            // Team 0 faces 45 degrees; any other team faces 225.
            go.transform.rotation = Quaternion.Euler(0, lane.team==0 ? 45:225, 0);
            try {
                BradazaMobaHeroBotR768 bot = go.AddComponent<BradazaMobaHeroBotR768>();
                bot.Practice = owner; bot.Side = lane.team; bot.Slot = slot; bot.Lane = lane.laneId; bot.route = lane;
                // Prefers the catalog entry for the card id and falls back to the template's own
                // card.
                BradazaHeroCardR31 catalogCard = BradazaHeroCatalogR31.Instance?.Find(baseVisual.card.id) ?? baseVisual.card;
                if(catalogCard.hero == null || catalogCard.hero.Stats == null)throw new InvalidOperationException("Kahramanın gerçek istatistik kaynağı eksik: " + baseVisual.card.id);
                bot.runtimeCard = UnityEngine.Object.Instantiate(catalogCard);
                bot.runtimeCard.hideFlags = HideFlags.DontSave;
                if (baseVisual.preparedSummon != null) bot.runtimeCard.summonPrefab = baseVisual.preparedSummon;
                if (!string.IsNullOrEmpty(catalogCard.hero.DisplayName)) bot.runtimeCard.title = catalogCard.hero.DisplayName;
                for(int i=0;i<5;i++)bot.allowedSkills[i]=baseVisual.skillEnabled!=null&&i<baseVisual.skillEnabled.Length&&baseVisual.skillEnabled[i];
                bot.body = go.AddComponent<CharacterController>();
                bot.body.height=baseVisual.height; bot.body.radius=baseVisual.radius;
                // Places the capsule so its bottom sits .02 above the pivot.
                bot.body.center=Vector3.up*(baseVisual.height*.5f+.02f);
                bot.body.skinWidth=.04f; bot.body.stepOffset=.3f; bot.body.slopeLimit=42;
                GameObject visual = new GameObject("R769_HeroPresentation");
                Transform visualRoot = visual.transform;
                visualRoot.SetParent(go.transform,false);
                visualRoot.localScale=Vector3.one*(bot.IsDragonR76208?1.18f:1.5f);
                // Dragons get a generated body; all other cards clone the template under the
                // scaled root.
                GameObject model = bot.IsDragonR76208
                    ? BradazaMobaDragonBotBodyR76208.CreateVisual(catalogCard,visualRoot)
                    : UnityEngine.Object.Instantiate(template,visualRoot,false);
                bot.visual=model.GetComponent<BradazaMobaHeroVisualR768>();
                bot.CacheOverheadAnchorR7630(model.transform);
                // A dragon reuses a model child named "AimPoint" if present. A new Aim under the
                // unscaled root uses aimHeight*1.5, the same factor as the presentation scale.
                Transform aim = bot.IsDragonR76208
                    ? model.transform.Find("AimPoint") : null;
                if(aim==null)
                {
                    aim=new GameObject(bot.IsDragonR76208?"AimPoint":"Aim").transform;
                    aim.SetParent(bot.IsDragonR76208?model.transform:go.transform,false);
                }
                aim.localPosition=Vector3.up*(bot.IsDragonR76208?1.6f:baseVisual.aimHeight*1.5f);
                bot.runtimeStats = UnityEngine.Object.Instantiate(catalogCard.hero.Stats);
                bot.runtimeStats.hideFlags = HideFlags.DontSave;
                bot.Actor=go.AddComponent<Combatant>();
                Collider dragonBody=bot.IsDragonR76208
                    ? BradazaMobaDragonBotBodyR76208.Attach(bot.Actor) : null;
                // A dragon gets both its body collider and the controller; others get the
                // controller alone.
                bot.Actor.Configure(bot.runtimeStats,aim,model,dragonBody!=null?new Collider[]{bot.body,dragonBody}:new Collider[]{bot.body},12f,2.5f);
                go.AddComponent<Targetable>();
                go.AddComponent<BradazaLocalPracticeR765>();
                BradazaMobaVisionSourceR762 vision=go.AddComponent<BradazaMobaVisionSourceR762>();
                vision.owner=bot.Actor; vision.radius=34f;
                // Legacy components are added while inactive; their Configure calls wait until
                // after activation below.
                if(bot.IsLegacyCommanderR76220)
                {
                    bot.legacyAnimatorR76220=model.GetComponentInChildren<Animator>(true);
                    bot.legacyDriverR76220=go.AddComponent<HumanoidAnimationDriver>();
                    bot.legacyAbilitiesR76220=go.AddComponent<AbilityController>();
                    bot.legacyProgressionR76220=go.GetComponent<HeroProgression>();
                    DisableLegacyPlayerInputR762251(go);
                }
                else bot.Hero=go.AddComponent<BradazaHeroPlayerR31>();
                // Unsubscribed in OnDestroy.
                bot.Actor.Died += bot.OnDied;
                bot.Actor.Respawned += bot.OnRespawn;
                bot.Actor.Damaged += bot.OnDamaged;
                go.SetActive(true);
                if(bot.IsLegacyCommanderR76220)
                {
                    bot.legacyDriverR76220.Configure(bot.legacyAnimatorR76220);
                    bot.legacyAbilitiesR76220.Configure(catalogCard.hero.Abilities);
                    // Level is clamped to 1..10, e.g. 14 becomes 10 and 0 becomes 1.
                    bot.legacyProgressionR76220.SetLevel(Mathf.Clamp(level,1,10));
                    bot.legacyCommanderR76220=go.GetComponent<BradazaCommanderR10>();
                    bot.legacyVisualR76220=model.GetComponentInChildren<BradazaCommanderAnimationsR10>(true);
                }
                bot.Actor.SetHeroLevel(catalogCard.hero.HeroId,Mathf.Clamp(level,1,10));
                // Prepare registers the hero again.
                BradazaMobaSourceBalanceR76212.RegisterHero(owner.Match,bot.Actor,catalogCard.id);
                bot.Actor.RestoreFullHealth();
                // Staggers the first think by .15 s per slot and team, e.g. slot 2 on team 1 waits
                // .45 s, so bots do not all think in the same frame.
                bot.nextThink = Time.time + .15f * (slot + lane.team);
                return bot;
            } catch {
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
                throw;
            }
        }
        /// <summary>
        /// Picks the first transform whose upper-cased name is HEAD, BAT_HEAD or B_HEAD, or ends
        /// with ":HEAD", e.g. "Rig:Head". Renderers include inactive ones; OverheadAnchorR7630
        /// filters them when read.
        /// </summary>
        void CacheOverheadAnchorR7630(Transform model)
        {
            overheadHeadR7630=null;
            overheadRenderersR7630=model!=null?model.GetComponentsInChildren<Renderer>(true):Array.Empty<Renderer>();
            if(model==null)return;
            foreach(Transform probe in model.GetComponentsInChildren<Transform>(true))
            {
                string name=probe.name.ToUpperInvariant();
                if(name=="HEAD"||name=="BAT_HEAD"||name=="B_HEAD"||name.EndsWith(":HEAD",StringComparison.Ordinal))
                {
                    overheadHeadR7630=probe;break;
                }
            }
        }

        /// <summary>
        /// Looks only on the root object; the motor's destination is cancelled before the motor is
        /// disabled.
        /// </summary>
        static void DisableLegacyPlayerInputR762251(GameObject root)
        {
            PlayerInputReader input=root.GetComponent<PlayerInputReader>();
            if(input!=null)input.enabled=false;
            PlayerMotor motor=root.GetComponent<PlayerMotor>();
            if(motor!=null)
            {
                motor.CancelDestination();
                motor.enabled=false;
            }
        }

        /// <summary>
        /// Returns true at once when already ready. On failure it returns false with a reason and
        /// leaves ready unset, so it can be called again. The legacy path needs all its components,
        /// an active commander and at least 5 abilities with slot 4 defined. Other cards need the
        /// visual (skipped for dragons), the hero's bot setup, and each allowed skill to report
        /// ready.
        /// </summary>
        public bool Prepare(out string reason) {
            reason=null;
            if(ready)return true;
            if(visual==null){reason="Bot görseli yok.";return false;}
            if(IsLegacyCommanderR76220)
            {
                if(legacyAbilitiesR76220==null||legacyCommanderR76220==null||!legacyCommanderR76220.IsActive||legacyVisualR76220==null||legacyAnimatorR76220==null){reason="Gorvakh bot komutan/Animator bağlantısı eksik.";return false;}
                AbilityDefinition[] abilities=legacyAbilitiesR76220.Abilities;
                if(abilities==null||abilities.Length<5||abilities[4]==null){reason="Gorvakh bot Yetenek Mührü tanımı eksik.";return false;}
            }
            else
            {
                if(!IsDragonR76208&&!visual.Prepare(out reason))return false;
                if(!Hero.ConfigureBotR768(runtimeCard,out reason))return false;
            }
            BradazaMobaSourceBalanceR76212.RegisterHero(Practice.Match,Actor,runtimeCard.id);
            if(!IsLegacyCommanderR76220)
                for(int i=0;i<5;i++) if(allowedSkills[i]&&!Hero.BotSkillReadyR768(i,out reason))return false;
            // The goal is set to the current spot so the bot stands still until its first think.
            ready=true;goal=transform.position;ActionLabel="Hazır";
            return true;
        }

        void Update() {
            // Reset every frame; only a MoveToward step that really moves sets it again, and
            // LateUpdate reads it.
            IsMoving = false;
            if(Actor==null||!Actor.IsAlive||!SimulationActive)return;
            // Keeps the legacy progression level in step with the Combatant's hero level.
            if(IsLegacyCommanderR76220&&legacyProgressionR76220!=null&&legacyProgressionR76220.Level!=Actor.HeroLevel)
                legacyProgressionR76220.SetLevel(Actor.HeroLevel);

            // During impact motion the bot cancels any recall and returns before any movement of
            // its own.
            if(BradazaImpactMotionR76210.IsActive(Actor)){
                recallAt=0;vertical=0;
                if(!wasImpactedR76210){path.Clear();wasImpactedR76210=true;}
                ActionLabel="Savruluyor";return;
            }
            // On leaving impact, the zeroed timers make it replan and think this same frame.
            if(wasImpactedR76210){wasImpactedR76210=false;vertical=0;nextPath=nextThink=0;stuckSeconds=0;}
            // When the bot cannot act, recall is cancelled. A frightened bot walks toward a point
            // 3 m along FearDirection; otherwise it only falls.
            if(!Actor.CanAct){
                recallAt=0;
                if(Actor.IsFrightened){MoveToward(transform.position+Actor.FearDirection*3);return;}
                Gravity();return;
            }
            // Recall cancels if health drops more than .01 below the snapshot, the bot moves more
            // than .25, or it starts recovering. When it completes, the bot warps to its spawn;
            // otherwise the label counts down with a ceiling, e.g. 3.2 s left shows 4.
            if(recallAt>0){
                if(Actor.CurrentHealth<recallHealth-.01f||Flat(transform.position,recallPosition)>.25f||RecoveringR76220) { recallAt=0;nextThink=0; }
                else if(Time.time>=recallAt){recallAt=0;Vector3 p; if(Practice.TrySpawn(Side,Slot,out p))Warp(p);path.Clear();nextPath=nextThink=0;}
                else{ActionLabel="Üsse dönüş "+Mathf.CeilToInt(recallAt-Time.time);Gravity();return;}
            }
            // If Think throws, the bot is marked faulted, its combat is stopped and Practice is
            // told. Because SimulationActive needs !faulted, the bot stays idle afterwards.
            if(Time.time>=nextThink) {
                nextThink=Time.time+BradazaMobaPracticeRulesR768.ThinkSeconds(Practice.Difficulty);
                try{Think();}catch(Exception exception){faulted=true;Hero?.StopBotCombatR768();Practice.BotFailed(this,exception.Message);return;}
            }
            // A basic attack is tried every frame, not only on think ticks, when the bot stands at
            // its goal with a visible target in range and line of sight and is neither retreating
            // nor recalling.
            if(!retreating&&recallAt<=0&&enemy!=null&&Actor.CanAct&&Flat(transform.position,goal)<=.55f
                &&Practice.CanSeeEnemy(Actor,enemy,RetentionRangeR7616)
                &&BradazaCombatGeometry.FlatDistanceToBody(transform.position,enemy)<=BasicRangeR76220
                &&BradazaMobaMatchR765.LineOfSight(Actor,enemy)
                &&TryBasicR76220(enemy)){BasicCommandsAccepted++;}
            if(RecoveringR76220) {Gravity();return;}
            // Walks only when the goal is more than .55 away, the same tolerance used for standing
            // still.
            if(Flat(transform.position,goal)>.55f)Navigate();else Gravity();
        }
        /// <summary>
        /// Steps in priority order: base shopping, gathering nearby units, the retreat check, tower
        /// danger, healing, a shop recall, jungle objectives, fighting a target, then lane advance.
        /// Each step that acts returns early.
        /// </summary>
        void Think(){
            Practice.Economy?.ShopBotAtBaseR7617(this);
            Practice.Nearby(Actor,AcquisitionRangeR7616,nearby);
            int enemies=0,allies=1;
            // allies starts at 1 to count the bot itself; only heroes are counted.
            foreach(Combatant c in nearby)if(Practice.IsHero(c)){if(Combatant.AreEnemiesR29(Actor,c))enemies++;else allies++;}
            if(enemy!=null&&!Practice.CanSeeEnemy(Actor,enemy,RetentionRangeR7616))enemy=null;
            bool exposed=Practice.ExposedToTower(Actor);
            // Once set, retreating stays set until health is at least 92%, no tower threatens and
            // enemies do not outnumber allies.
            if(BradazaMobaPracticeRulesR768.ShouldRetreat(Actor.HealthNormalized,allies,enemies,false,Practice.Difficulty))retreating=true;
            if(retreating){
                if(Actor.HealthNormalized>=.92f&&!exposed&&enemies<=allies){retreating=false;}
                else{
                    ActionLabel="Üsse çekiliyor";goal=Practice.BasePoint(Side);
                    if(TryHealing()||(enemies>0&&TryMobility(goal)))return;
                    // Within 7 of the base point the bot holds its place instead of walking on.
                    if(Flat(transform.position,goal)<7)
                    {
                        ActionLabel="Üste iyileşiyor";
                        goal=transform.position;
                        return;
                    }
                    // Starts a 5 s recall only when no enemy heroes are near, no tower threatens,
                    // and the bot was not hit in the last 5 s.
                    if(enemies==0&&!exposed&&Time.time-Actor.LastDamagedAtR29>5f&&!RecoveringR76220){
                        recallAt=Time.time+5;recallHealth=Actor.CurrentHealth;recallPosition=transform.position;goal=transform.position;return;
                    }
                    return;
                }
            }
            // Waits 23 from the threatening tower, on the line from the tower through the bot. If
            // the bot stands on the tower's centre, it uses the direction to its own base.
            if(exposed)
            {
                BradazaMobaUnitR765 tower=Practice.DangerTower(Actor);
                if(tower!=null)
                {
                    Vector3 away=transform.position-tower.transform.position;away.y=0;
                    if(away.sqrMagnitude<.01f)away=Practice.BasePoint(Side)-transform.position;
                    goal=tower.transform.position+away.normalized*23;
                    ActionLabel="Minyon dalgasını bekliyor";return;
                }
            }
            if(TryHealing())return;
            // A shop recall also drops the target and needs the bot to be more than 8 from its
            // base point.
            if(enemies==0&&!RecoveringR76220&&Time.time-Actor.LastDamagedAtR29>5f
                &&Practice.Economy!=null&&Practice.Economy.BotNeedsShop(this)
                &&Flat(transform.position,Practice.BasePoint(Side))>8)
            {
                enemy=null;goal=transform.position;ActionLabel="Alışveriş için üsse dönüyor";
                recallAt=Time.time+5;recallHealth=Actor.CurrentHealth;recallPosition=transform.position;return;
            }
            // Jungle objectives are taken only when no enemy heroes are near and the current
            // target is not a hero. A returned monster becomes the target; without one the bot
            // walks to the objective point.
            if(enemies==0&&(enemy==null||!Practice.IsHero(enemy))
                &&Practice.Jungle!=null&&Practice.Jungle.TryBotObjective(this,out Vector3 objective,out Combatant jungleMonster))
            {
                enemy=jungleMonster;
                if(enemy==null){goal=objective;ActionLabel="Lugorid kampına gidiyor";return;}
            }
            if(enemy==null)enemy=Practice.ChooseEnemy(Actor,AcquisitionRangeR7616);
            if(enemy!=null){
                float range=BradazaCombatGeometry.FlatDistanceToBody(transform.position,enemy);
                // Melee cards use a mobility skill to close a gap of 5 to 14 while above 55%
                // health.
                if(!runtimeCard.ranged&&range>5&&range<14&&Actor.HealthNormalized>.55f&&TryMobility(enemy.transform.position)){ActionLabel="Güvenli yaklaşma";return;}
                if(TrySkill(enemy)){goal=transform.position;ActionLabel="Yetenek kullanıyor";return;}
                if(range<=BasicRangeR76220&&BradazaMobaMatchR765.LineOfSight(Actor,enemy)){goal=transform.position;ActionLabel="Savaşıyor";if(TryBasicR76220(enemy))BasicCommandsAccepted++;}
                else{
                    // The approach point lies on the enemy-to-bot line at max(1.2, range×factor)
                    // plus the enemy's body radius. Example: ranged without sword, range 6, radius
                    // .38 gives 5.4+.38 = 5.78.
                    Vector3 away=transform.position-enemy.transform.position;away.y=0;
                    float preferred=Mathf.Max(1.2f,BasicRangeR76220*(runtimeCard.ranged&&!SwordR76220?.9f:.72f))
                        +BradazaTargetingR3115.BodyRadius(enemy);
                    goal=enemy.transform.position+away.normalized*preferred;ActionLabel="Hedefe yaklaşıyor";
                }
                return;
            }
            ActionLabel="Koridorda ilerliyor";Advance();
        }
        /// <summary>
        /// Only K16 slot 1 and SHELOB slot 2 are used, and only if that skill is a Teleport. The
        /// jump is min(.8×range, gap−2.5), rejected below 3; e.g. range 10 and a 9 m gap give 6.5.
        /// The landing must be inside the map, have a floor and lie outside enemy tower cover. On
        /// success the path is cleared so it is replanned.
        /// </summary>
        bool TryMobility(Vector3 toward){
            int slot=runtimeCard!=null&&runtimeCard.id=="K16"?1:runtimeCard!=null&&runtimeCard.id=="SHELOB"?2:-1;
            if(slot<0||Hero==null||!allowedSkills[slot]||Hero.RecoveringR768||Hero.RemainingR31(slot)>0||Actor.IsRooted)return false;
            HeroSkillR31 skill=runtimeCard.skills!=null&&slot<runtimeCard.skills.Length?runtimeCard.skills[slot]:null;
            if(skill==null||skill.target!=HeroTargetR31.Teleport)return false;
            Vector3 direction=toward-transform.position;direction.y=0;
            float distance=Mathf.Min(skill.range*.8f,Mathf.Max(0,direction.magnitude-2.5f));
            if(distance<3)return false;
            Vector3 destination=transform.position+direction.normalized*distance,safe;
            if(!Practice.Match.Map.Contains(destination,-2)||!Practice.Match.SampleFloor(destination,out safe)
                ||Practice.EnemyTowerCovers(Actor,safe))return false;
            if(!Hero.TryBotCastR768(slot,null,safe+Vector3.up*.06f))return false;
            AbilityCommandsAccepted[slot]++;path.Clear();nextPath=0;
            return true;
        }
        /// <summary>
        /// For K11, K18 and K28, slot 1 is cast at the bot's own position when its health is below
        /// 70%, or when a non-enemy within 5 is below 55%.
        /// </summary>
        bool TryHealing(){
            string card = runtimeCard.id;
            bool shieldHealer=card=="K11"||card=="K18"||card=="K28";
            if(!allowedSkills[1]||!shieldHealer)return false;
            bool needed=Actor.HealthNormalized<.7f;
            foreach(Combatant c in nearby)
                if(!Combatant.AreEnemiesR29(Actor,c)&&c.HealthNormalized<.55f
                    &&Flat(transform.position,c.transform.position)<=5f){needed=true;break;}
            if(!needed||!Hero.TryBotCastR768(1,null,transform.position))return false;
            AbilityCommandsAccepted[1]++;return true;
        }
        /// <summary>
        /// Teleport skills never pass the cast test here; TryMobility handles them. Slot 4 against
        /// a target that is neither a hero nor a Lugorid needs at least 2 enemies in its radius.
        /// Self-area skills need the target within their radius. Per-card distance caps apply, and
        /// K30 slot 1 depends on the sword state. The healers' slot 1 is left for TryHealing.
        /// </summary>
        bool TrySkill(Combatant victim){
            if(IsLegacyCommanderR76220)return TryLegacyCommanderSkillR76220(victim);
            if(Hero.RecoveringR768)return false;
            foreach(int slot in SkillOrder){
                if(!allowedSkills[slot]||Hero.RemainingR31(slot)>0)continue;
                HeroSkillR31 skill=runtimeCard.skills[slot];
                string card = runtimeCard.id;
                if(skill==null||skill.passive||
                    (slot==1&&(card=="K11"||card=="K18"||card=="K28"))||(card=="K10"&&slot==2)){continue;}
                float distance=Flat(transform.position,victim.transform.position);
                if(card=="K30"&&slot==1&&(Hero.Sword?distance<6:distance>3))continue;
                if(!(skill.target==HeroTargetR31.Teleport) &&
                    !(slot==4 && (!Practice.IsHero(victim)&&victim.GetComponent<BradazaMobaLugoridR7611>()==null)
                        && Practice.EnemyCount(Actor,victim.transform.position,Mathf.Max(3,skill.radius))<2) &&
                    !(skill.target==HeroTargetR31.None&&skill.radius>0&&distance>skill.radius) &&
                    !(((card=="K37"||card=="K28"||card=="K18"||card=="K15")&&slot==0&&distance>3)
                        ||(card=="K10"&&slot==1&&distance>5)
                        ||(card=="K37"&&slot==2&&distance>4)||(card=="K15"&&slot==2&&distance>4))){
                    Vector3 p=victim.transform.position;
                    // Ground skills aim at Practice's best area point; self-centred skills with no
                    // radius aim at the bot's own position.
                    if(skill.target==HeroTargetR31.Ground)p=Practice.BestAreaPoint(Actor,victim,Mathf.Max(1,skill.radius));
                    if(skill.target==HeroTargetR31.None&&skill.radius<=0)p=transform.position;
                    if(Hero.TryBotCastR768(slot,(IsDragonR76208||skill.target==HeroTargetR31.Enemy)?victim:null,p)){AbilityCommandsAccepted[slot]++;return true;}
                }
            }
            return false;
        }
        bool TryBasicR76220(Combatant victim)
        {
            if(!IsLegacyCommanderR76220)return Hero!=null&&Hero.TryBasicR31(victim);
            return legacyCommanderR76220!=null&&legacyCommanderR76220.TryBasic(victim);
        }
        /// <summary>
        /// Tries slots 4, 0, 1, 3 and never slot 2. Slot 4 is used only on heroes within cast range
        /// and slot 1 only within 4. Slot 3 needs the target within 3 without a sword or beyond 8
        /// with one.
        /// </summary>
        bool TryLegacyCommanderSkillR76220(Combatant victim)
        {
            if(legacyAbilitiesR76220==null||legacyCommanderR76220==null||RecoveringR76220||victim==null||!victim.IsAlive)return false;
            float distance=BradazaCombatGeometry.FlatDistanceToBody(transform.position,victim);
            foreach(int slot in new[]{4,0,1,3})
            {
                if(!allowedSkills[slot]||RemainingR76220(slot)>0)continue;
                if(slot==4&&(!Practice.IsHero(victim)||distance>legacyAbilitiesR76220.CastRangeR7616(4)))continue;
                if(slot==0&&distance>legacyAbilitiesR76220.CastRangeR7616(0))continue;
                if(slot==1&&distance>4)continue;
                if(slot==3&&!(distance<3&&!SwordR76220||distance>8&&SwordR76220))continue;
                if(legacyAbilitiesR76220.TryBotCastR76220(slot,victim))
                {
                    AbilityCommandsAccepted[slot]++;
                    return true;
                }
            }
            return false;
        }
        string LegacyAnimationR76220()
        {
            if(legacyAnimatorR76220==null||!legacyAnimatorR76220.isActiveAndEnabled)return null;
            AnimatorClipInfo[] currentClips=legacyAnimatorR76220.GetCurrentAnimatorClipInfo(0);
            if(currentClips!=null&&currentClips.Length>0&&currentClips[0].clip!=null)return currentClips[0].clip.name;
            // When no clip is available, this returns the state's short-name hash as a decimal
            // string.
            return legacyAnimatorR76220.GetCurrentAnimatorStateInfo(0).shortNameHash.ToString();
        }
        /// <summary>
        /// Runs after Update, so the legacy visual receives this frame's IsMoving; the .1 floor
        /// keeps the speed argument positive.
        /// </summary>
        void LateUpdate()
        {
            if(!IsLegacyCommanderR76220||legacyVisualR76220==null||Actor==null)return;
            legacyVisualR76220.SetMovement(IsMoving?transform.forward*Actor.MoveSpeed:Vector3.zero,Mathf.Max(.1f,Actor.MoveSpeed));
        }
        /// <summary>
        /// Targets the waypoint two past the nearest one, capped at the last. Example: 10
        /// waypoints, nearest 8, target 9. Within 4 of the final waypoint the goal becomes the
        /// enemy core.
        /// </summary>
        void Advance(){
            if(route==null||route.waypoints.Length==0){goal=transform.position;return;}
            int nearest=laneIndex;float best=float.PositiveInfinity;
            for(int i=0;i<route.waypoints.Length;i++){float d=Flat(transform.position,route.waypoints[i].position);if(d<best){best=d;nearest=i;}}
            laneIndex=Mathf.Min(route.waypoints.Length-1,nearest+2);
            goal=route.waypoints[laneIndex].position;
            Combatant core=Practice.Match.EnemyCore(Side);
            if(laneIndex==route.waypoints.Length-1&&best<4&&core!=null)goal=core.transform.position;
        }
        /// <summary>
        /// Replans at most every .9 s, and only when there is no path, the goal drifted more than
        /// 2, the path ran out, or the bot is stuck. The first node is skipped when already within
        /// 1.55 of it.
        /// </summary>
        void Navigate(){
            if(Time.time>=nextPath&&(path.Count==0||Flat(goal,lastGoal)>2||pathIndex>=path.Count||stuckSeconds>.8f)){
                nextPath=Time.time+.9f;lastGoal=goal;pathIndex=0;
                Practice.Navigation.Route(transform.position,goal,path);
                if(path.Count>1&&Flat(transform.position,Practice.Navigation.Point(path[0]))<1.55f)pathIndex=1;
            }
            if(path.Count==0){ActionLabel="Yol aranıyor";Gravity();return;}
            while(pathIndex<path.Count&&Flat(transform.position,Practice.Navigation.Point(path[pathIndex]))<.65f)pathIndex++;
            // At the end of the path the bot walks straight to the goal if it is within 3.5;
            // otherwise it clears the path so it replans next frame.
            if(pathIndex>=path.Count){
                if(Flat(transform.position,goal)<=3.5f)MoveToward(goal);
                else{path.Clear();nextPath=0;Gravity();}
                return;
            }
            MoveToward(Practice.Navigation.Point(path[pathIndex]));
        }
        /// <summary>
        /// Adds a push away from each living candidate within 1.05, scaled by 1.05−d and clamped to
        /// .45. Example: a unit .55 away pushes .5, clamped to .45. The step is .82 of move speed,
        /// with deltaTime capped at .1.
        /// </summary>
        void MoveToward(Vector3 destination){
            if(body==null||!body.enabled||Actor.MoveSpeed<=.01f){Gravity();return;}
            Vector3 toward=destination-transform.position;toward.y=0;
            if(toward.sqrMagnitude<.03f){Gravity();return;}
            Vector3 separation=Vector3.zero;
            foreach(Combatant other in Practice.Match.CandidatesR768){
                if(other==null||other==Actor||!other.IsAlive)continue;
                Vector3 offset=transform.position-other.transform.position;offset.y=0;
                float distance=offset.magnitude;
                if(distance>.01f&&distance<1.05f)separation+=offset/distance*(1.05f-distance);
            }
            Vector3 direction=(toward.normalized+Vector3.ClampMagnitude(separation,.45f)).normalized;
            Vector3 next=transform.position+direction*Actor.MoveSpeed*.82f*Mathf.Min(Time.deltaTime,.1f),floor;
            // A step off the map, without floor, or with a height change over .8 is refused and
            // counted as stuck time.
            if(!Practice.Match.Map.Contains(next,-2)||!Practice.Match.SampleFloor(next,out floor)
                ||Mathf.Abs(floor.y-transform.position.y)>.8f){stuckSeconds+=Time.deltaTime;Gravity();return;}
            transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(direction),480*Time.deltaTime);
            Vector3 previous=transform.position;
            body.Move(direction*Actor.MoveSpeed*.82f*Mathf.Min(Time.deltaTime,.1f));Gravity();
            float movement=Flat(previous,transform.position);IsMoving=movement>.001f;MetresWalked+=movement;
            // A real move below .008 still counts as stuck, so Navigate replans once the total
            // passes .8 s.
            stuckSeconds=movement<.008f?stuckSeconds+Time.deltaTime:0;
        }
        /// <summary>
        /// Grounded bodies get -2 to keep contact; otherwise the fall speed grows by 28 per second,
        /// capped at 28.
        /// </summary>
        void Gravity(){if(body==null||!body.enabled)return;vertical=body.isGrounded?-2:Mathf.Max(-28,vertical-28*Time.deltaTime);body.Move(Vector3.up*vertical*Mathf.Min(Time.deltaTime,.1f));}
        /// <summary>
        /// The controller is disabled while the position is set, so the teleport takes effect, then
        /// its previous enabled state is restored.
        /// </summary>
        void Warp(Vector3 p){bool on=body.enabled;body.enabled=false;transform.position=p;body.enabled=on;vertical=0;}
        static float Flat(Vector3 a,Vector3 b){return BradazaHeroWorldR31.Distance(a,b);}
        /// <summary>
        /// Any damage cancels a running recall and forces a think this frame.
        /// </summary>
        void OnDamaged(Combatant actor,DamageInfo hit){if(recallAt>0){recallAt=0;nextThink=0;}}
        /// <summary>
        /// Records a respawn time 12 s ahead and drops the target, recall and path.
        /// </summary>
        void OnDied(Combatant actor,DamageInfo hit){enemy=null;IsMoving=false;recallAt=0;path.Clear();RespawnAt=Time.time+12;ActionLabel="Yeniden doğuyor";}
        void OnRespawn(Combatant actor){
            // Respawn clears the retreat and restarts lane progress from waypoint 0, with an
            // immediate think.
            retreating=false;path.Clear();laneIndex=0;nextThink=nextPath=recallAt=0;goal=transform.position;
            Practice?.ClearContributionsR768(actor);
        }
        /// <summary>
        /// Stands the bot still and stops hero combat; it does not touch ready or faulted.
        /// </summary>
        public void StopFight(){IsMoving=false;recallAt=0;goal=transform.position;path.Clear();Hero?.StopBotCombatR768();ActionLabel="Maç bitti";}
        bool networkControlledR76226;
        /// <summary>
        /// While network controlled, SimulationActive is false, so Update returns early.
        /// </summary>
        public void SetNetworkControlledR76226(bool value){networkControlledR76226=value;if(value){StopFight();ActionLabel="Çevrimiçi sunucu";}}
        /// <summary>
        /// Unsubscribes from the Combatant events and destroys the per-bot card and stats copies
        /// made in Create.
        /// </summary>
        void OnDestroy(){
            if(Actor!=null){Actor.Died-=OnDied;Actor.Respawned-=OnRespawn;Actor.Damaged-=OnDamaged;}
            if(runtimeCard!=null)UnityEngine.Object.Destroy(runtimeCard);
            if(runtimeStats!=null)UnityEngine.Object.Destroy(runtimeStats);
        }
    }
}
