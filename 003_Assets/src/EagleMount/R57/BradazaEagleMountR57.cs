/*
 * Lets the player mount and fly an eagle prefab loaded from Resources while the current hero's id
 * is "R31_K11". Update builds a mount button in the skill panel, forces a dismount if the hero
 * changes or dies, and sends B or a button click to ToggleMountR58. That either starts BeginMount
 * or sets landing. BeginMount records the motor, combat and stance enabled flags and the renderer
 * visibility, turns them off, spawns the prefab and works out the cruise height from the seat
 * bone. Fly then moves the CharacterController each frame toward desiredAltitude, and Finish
 * restores everything that was recorded.
 */
using System.Collections.Generic;
using Bradaza.Audio.R76228;
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Flight.R70;
using Bradaza.Heroes.R31;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Bradaza.EagleMount.R57 {
    [DisallowMultipleComponent]
    [RequireComponent(typeof(HeroRosterController))]
    [RequireComponent(typeof(Combatant))]
    [RequireComponent(typeof(CharacterController))]
    public sealed class BradazaEagleMountR57:MonoBehaviour{
        /// <summary>
        /// Used as both the id and the source of the silence effect applied in BeginMount and
        /// removed in Finish.
        /// </summary>
        const string EffectKey="R57_EagleFlight";
        /// <summary>
        /// Target height of the rider's seat above the ground; the root height is derived from it
        /// by subtracting the seat offset.
        /// </summary>
        const float CruiseHeight=11f;
        const float FlySpeed=8f;
        const float ClimbSpeed=5f;
        const float DescentSpeed=7f;
        /// <summary>
        /// Upper bound for desiredAltitude, measured from the ground directly below.
        /// </summary>
        const float MaximumAboveGround=24f;
        /// <summary>
        /// Added to the portrait's anchored position to place the mount button.
        /// </summary>
        static readonly Vector2 MountButtonPortraitOffset=new Vector2(-31f,76f);

        HeroRosterController roster;
        Combatant actor;
        CharacterController controller;
        PlayerInputReader input;
        PlayerMotor motor;
        PlayerCombatController combat;
        BradazaHeroPlayerR31 hero;
        BradazaCombatStanceR20 stance;
        BradazaCharacterEffectsR29 effects;
        BradazaAirBodyR37 air;
        GameObject mount;
        Animator animator;
        Transform aim;
        Vector3 aimRest;
        /// <summary>
        /// Parallel lists: entry i of onFootVisibility is the original forceRenderingOff value of
        /// renderer i.
        /// </summary>
        readonly List<Renderer> onFootRenderers=new List<Renderer>();
        readonly List<bool> onFootVisibility=new List<bool>();
        /// <summary>
        /// The three *Enabled flags are snapshots taken in BeginMount and written back in Finish.
        /// </summary>
        bool active,landing,motorEnabled,combatEnabled,stanceEnabled;
        bool destinationSet;
        Vector3 destination;
        /// <summary>
        /// Returned by GroundHeight when no ray hits. It holds the current y until the first
        /// raycast replaces it.
        /// </summary>
        float groundFallback;
        float desiredAltitude;
        float cruiseSeatOffset;
        /// <summary>
        /// Finish sets this back to CruiseHeight.
        /// </summary>
        float cruiseRootHeight=CruiseHeight;
        /// <summary>
        /// Measured in scaled Time.time, while the button and audio timers use unscaledTime.
        /// </summary>
        float attackAnimationUntil;
        string mountedAttackClipR77;
        string animationState;
        Button mountButton;
        BradazaTooltipR31 mountTip;
        RectTransform mountButtonRect;
        RectTransform portraitRect;
        RectTransform fifthSkillRect;
        float nextButtonLookup;
        float nextWingAudio;
        bool takeoffAudioPending,landingAudioPlayed;
        public bool IsMounted=>active;
        public string MountedAttackClipR77=>mountedAttackClipR77;
        public float CruisePlaneHeightR77=>CruiseHeight;
        public float CruiseRootHeightR77=>cruiseRootHeight;
        /// <summary>
        /// Only roster, actor and controller are required components; the other lookups may be null
        /// and are null-checked later.
        /// </summary>
        void Awake(){
            roster=GetComponent<HeroRosterController>();actor=GetComponent<Combatant>();controller=GetComponent<CharacterController>();
            input=GetComponent<PlayerInputReader>();motor=GetComponent<PlayerMotor>();combat=GetComponent<PlayerCombatController>();hero=GetComponent<BradazaHeroPlayerR31>();
        }
        void OnEnable(){if(roster!=null)roster.HeroChanged+=HeroChanged;}
        /// <summary>
        /// A forced Finish restores the hidden renderers and the disabled components. The button is
        /// destroyed so that re-enabling rebuilds it.
        /// </summary>
        void OnDisable(){if(roster!=null)roster.HeroChanged-=HeroChanged;if(active)Finish(true);if(mountButton!=null)Destroy(mountButton.gameObject);mountButton=null;mountButtonRect=portraitRect=fifthSkillRect=null;}
        void HeroChanged(HeroDefinition ignored){if(active)Finish(true);}

        void Update(){
            UpdateMountButton();
            // Placed before the pause check, so a hero change or death dismounts even while paused
            // or while input is suppressed.
            if(active&&(roster==null||roster.CurrentHero==null||roster.CurrentHero.HeroId!="R31_K11"||actor==null||!actor.IsAlive)){Finish(true);return;}
            var keyboard=Keyboard.current;
            // While paused, suppressed or on the selection screen, Fly is skipped, so the eagle
            // holds its position.
            if(Time.timeScale<=0||BradazaPointerUtility.InputSuppressed||HeroSelectionScreen.ActiveScreen!=null)return;
            if(keyboard!=null&&keyboard.bKey.wasPressedThisFrame)ToggleMountR58();
            if(active&&keyboard!=null)Fly(keyboard);
        }

        /// <summary>
        /// Also the button's click listener, so it repeats the input guards. While mounted it only
        /// sets landing; Fly completes the dismount once the ground is reached. landingAudioPlayed
        /// stops repeated presses from replaying the landing sound.
        /// </summary>
        public void ToggleMountR58(){
            if(Time.timeScale<=0||BradazaPointerUtility.InputSuppressed||HeroSelectionScreen.ActiveScreen!=null)return;
            if(active){landing=true;destinationSet=false;if(!landingAudioPlayed){landingAudioPlayed=true;PlayEagleAudioR76228("landing",0.72f);}GameSignals.RaiseMessage("Kartal inişe geçiyor.");}
            else BeginMount();
        }
        void UpdateMountButton(){
            // The search runs at most every 0.5 unscaled seconds until the button exists. It needs
            // the named panel and SkillRim_0.
            if(mountButton==null&&Time.unscaledTime>=nextButtonLookup){
                nextButtonLookup=Time.unscaledTime+.5f;
                var panel=GameObject.Find("R31 Oyuncu Yetenek Paneli");var root=panel!=null?panel.transform.Find("Portre ve Yetenekler"):null;
                var skill=root!=null?root.Find("SkillRim_0") as RectTransform:null;
                portraitRect=root!=null?root.Find("PortraitMask") as RectTransform:null;
                // Position B from SkillRim_4's actual rect, not the fifth child in the hierarchy.
                fifthSkillRect=root!=null?root.Find("SkillRim_4") as RectTransform:null;
                if(root!=null&&skill!=null){
                    var icon=Resources.Load<Sprite>("BradazaEagleR57/MountIcon");
                    var button=new GameObject("Gok Kartali Binek Dugmesi",typeof(RectTransform),typeof(CanvasRenderer),typeof(Image),typeof(Button));
                    mountButtonRect=button.GetComponent<RectTransform>();mountButtonRect.SetParent(root,false);
                    mountButtonRect.anchorMin=mountButtonRect.anchorMax=new Vector2(.5f,.5f);
                    // Without a portrait, the button is placed at SkillRim_0 offset by (-54, 44).
                    mountButtonRect.anchoredPosition=portraitRect!=null?portraitRect.anchoredPosition+MountButtonPortraitOffset:skill.anchoredPosition+new Vector2(-54,44);mountButtonRect.sizeDelta=new Vector2(36,36);
                    // If the icon is missing, a dark-tinted circle sprite is used instead.
                    var image=button.GetComponent<Image>();image.sprite=icon!=null?icon:BradazaHeroUiR31.Circle;image.color=icon!=null?Color.white:new Color(.06f,.12f,.15f,.96f);
                    image.preserveAspect=true;
                    image.raycastTarget=true;mountButton=button.GetComponent<Button>();mountButton.targetGraphic=image;mountButton.onClick.AddListener(ToggleMountR58);
                    mountTip=button.AddComponent<BradazaTooltipR31>();
                    // Use a readable, outlined key label.
                    var key=BradazaHeroUiR31.Text(button.transform,"B",new Vector2(10,-10),new Vector2(16,16),12,TextAnchor.MiddleCenter);key.name="B Tus Etiketi";key.fontStyle=FontStyle.Bold;key.color=Color.white;
                    var tag=key.gameObject.AddComponent<Outline>();tag.effectColor=new Color(0,0,0,.95f);tag.effectDistance=new Vector2(1,-1);
                }
            }
            if(mountButton==null)return;
            // Keep the circular mount icon's visual center on the priest portrait after layout settles.
            if(mountButtonRect!=null&&portraitRect!=null)mountButtonRect.anchoredPosition=portraitRect.anchoredPosition+MountButtonPortraitOffset;
            bool ready=roster!=null&&roster.CurrentHero!=null&&roster.CurrentHero.HeroId=="R31_K11"&&HeroSelectionScreen.ActiveScreen==null;
            // The button is hidden for other heroes and on the selection screen.
            mountButton.gameObject.SetActive(ready);if(!ready)return;
            // The button is disabled during landing, so a second click cannot interrupt the
            // descent.
            mountButton.interactable=actor!=null&&actor.IsAlive&&!landing;
            if(mountTip!=null)mountTip.Content=active?"Gök Kartalı · B veya tık: in":"Gök Kartalı · B veya tık: bin\nWASD uçuş · Space yüksel · Ctrl alçal";
        }

        void BeginMount(){
            // Mounting is refused unless the hero, card id, casting and targeting states and an
            // enabled CharacterController all allow it.
            if(roster==null||roster.CurrentHero==null||roster.CurrentHero.HeroId!="R31_K11"||actor==null||!actor.CanAct||hero==null||hero.Card==null||hero.Card.id!="K11"||hero.CastingR31||hero.TargetingR31||controller==null||!controller.enabled)return;
            var prefab=Resources.Load<GameObject>("BradazaEagleR57/Eagle");
            if(prefab==null){
                // Do not leave a silent non-working action button when the optional asset is absent.
                GameSignals.RaiseMessage("Kartal bineği kurulmamış: Bradaza > R57 Gok Kartali > 1.");
                Debug.LogWarning("[BRADAZA R57] Kartal prefabı yok. Önce kurulum menüsünü çalıştır.");
                return;
            }
            // The snapshot is taken before anything is changed, so Finish restores the original
            // states.
            motorEnabled=motor!=null&&motor.enabled;combatEnabled=combat!=null&&combat.enabled;stance=FindAnyObjectByType<BradazaCombatStanceR20>();stanceEnabled=stance!=null&&stance.enabled;
            // active is set before the try block because Finish returns early when it is false.
            // This lets the catch undo a partial setup.
            groundFallback=transform.position.y;active=true;
            try{
                if(motor!=null){motor.CancelDestination();motor.enabled=false;}
                if(combat!=null)combat.CancelAttackOrderR3115();if(stance!=null)stance.enabled=false;
                // Remove the priest silhouette by hiding it, while keeping him as the control owner.
                onFootRenderers.Clear();onFootVisibility.Clear();
                // Each renderer's original flag is stored before it is forced off.
                if(actor.VisualRoot!=null)foreach(var renderer in actor.VisualRoot.GetComponentsInChildren<Renderer>(true)){onFootRenderers.Add(renderer);onFootVisibility.Add(renderer.forceRenderingOff);renderer.forceRenderingOff=true;}
                mount=Instantiate(prefab,transform);mount.name="R57_GokKartali_Aktif";mount.transform.SetLocalPositionAndRotation(Vector3.zero,Quaternion.identity);
                animator=mount.GetComponentInChildren<Animator>(true);
                // Tries the expected bone path first, then searches every child for B_SPINE01.
                var seat=mount.transform.Find("AnimatedModel/ROOTTRANSFORM");seat=seat!=null?seat.Find("B_SPINE01"):null;
                if(seat==null)foreach(var bone in mount.GetComponentsInChildren<Transform>(true))if(bone.name=="B_SPINE01"){seat=bone;break;}
                aim=actor.VisualRoot!=null?actor.VisualRoot.transform.Find("AimPoint"):null;
                // Keep the body at a grounded flying height and account for the priest's seat offset.
                cruiseSeatOffset=seat!=null?Mathf.Max(0f,seat.position.y-transform.position.y):0f;
                // A seat 1.5 above the root gives 11 − 1.5 = 9.5. A seat 10 above gives 1, which
                // is clamped up to 2.2.
                cruiseRootHeight=Mathf.Clamp(CruiseHeight-cruiseSeatOffset,2.2f,CruiseHeight);
                // The air body is bound only when an AimPoint exists, and aimRest is recorded only
                // in that case.
                if(aim!=null){aimRest=aim.localPosition;
                air=GetComponent<BradazaAirBodyR37>();if(air==null)air=gameObject.AddComponent<BradazaAirBodyR37>();air.BindR37(seat!=null?seat:mount.transform,aim,CruiseHeight);}
                effects=BradazaCharacterEffectsR29.Ensure(actor);if(effects!=null)effects.Apply(EffectKey,EffectKey,new BradazaSkillModifiersR29{silence=true},-1f);
                groundFallback=GroundHeight(transform.position);
                // With ground at 3 and a root height of 9.5, the starting target is 12.5.
                desiredAltitude=groundFallback+cruiseRootHeight;
                landing=destinationSet=false;SetAnimation("Hover");takeoffAudioPending=true;landingAudioPlayed=false;nextWingAudio=Time.unscaledTime+1.8f;
                PlayEagleAudioR76228("mount",.78f);
                GameSignals.RaiseMessage("Gök Kartalı: WASD uçuş, Space yüksel, Ctrl alçal, B in.");
            }catch(System.Exception error){Debug.LogException(error);Finish(true);GameSignals.RaiseMessage("Kartal bineği açılamadı; Console'daki hataya bak.");}
        }

        void Fly(Keyboard keyboard){
            // A missing or disabled controller forces a dismount, because movement depends on it.
            if(controller==null||!controller.enabled){Finish(true);return;}
            float localGround=GroundHeight(transform.position);bool ascentNeedsClearance=false;
            // While landing, the target sits just above the ground and the clamp below is skipped.
            if(landing)desiredAltitude=localGround+.05f;
            else{
                // Space takes priority over Ctrl when both are held.
                float verticalInput=keyboard.spaceKey.isPressed?1:(keyboard.leftCtrlKey.isPressed||keyboard.rightCtrlKey.isPressed?-1:0);
                // At 50 fps, holding Space adds 5 × 0.02 = 0.1 to the target per frame.
                if(verticalInput!=0f)desiredAltitude+=verticalInput*ClimbSpeed*Time.deltaTime;
                // Rising resolves the moving canopy ceiling above; lowering intentionally ignores it.
                if(verticalInput>=0f){
                    float canopyTop=BradazaFlightClearanceR70.CanopyTop(transform,20f,false);
                    // Clearance above the canopy, reduced by the rider's seat offset.
                    float minimumClearance=3f-cruiseSeatOffset;
                    // Keep the raised body above the foliage during ascent.
                    if(!float.IsNegativeInfinity(canopyTop)&&desiredAltitude<canopyTop+minimumClearance)desiredAltitude=canopyTop+minimumClearance;
                    // With the canopy top at 15 and a seat offset of 1.5, the target is raised to
                    // at least 16.5. Fast climbing stays on while y is below 16.0.
                    ascentNeedsClearance=!float.IsNegativeInfinity(canopyTop)&&transform.position.y<canopyTop+2.5f-cruiseSeatOffset;
                }
                // Applied after the canopy floor, so a canopy higher than ground + 24 is still
                // capped. With ground at 3, the range is [5.2, 27].
                desiredAltitude=Mathf.Clamp(desiredAltitude,localGround+2.2f,localGround+MaximumAboveGround);
            }
            // Right click sets a flight destination unless the combat layer consumes it.
            if(!landing&&input!=null&&input.SecondaryPressed&&(combat==null||!combat.ConsumesSecondaryR3115)){if(!BradazaPointerUtility.IsOverUi(BradazaPointerUtility.SecondaryPosition)&&GroundPick(BradazaPointerUtility.SecondaryPosition,out var point)){destination=point;destinationSet=true;}}
            // Any move input cancels a pending destination.
            Vector2 movement=input!=null?input.Move:Vector2.zero;if(movement.sqrMagnitude>.01f)destinationSet=false;
            var camera=Camera.main;Vector3 forward=camera!=null?camera.transform.forward:Vector3.forward,right=camera!=null?camera.transform.right:Vector3.right;
            // The camera axes are flattened and normalized, so WASD moves horizontally relative to
            // the view at a magnitude of at most 1.
            forward.y=right.y=0;forward.Normalize();right.Normalize();Vector3 direction=Vector3.ClampMagnitude(forward*movement.y+right*movement.x,1f);
            if(landing)direction=Vector3.zero;
            // The destination counts as reached within 0.35 horizontal units.
            if(!landing&&destinationSet&&direction.sqrMagnitude<.01f){Vector3 to=destination-transform.position;to.y=0;if(to.magnitude<.35f)destinationSet=false;else direction=to.normalized;}
            if(!actor.CanAct)direction=Vector3.zero;
            // Turns toward the travel direction at a rate of 8 × deltaTime per frame.
            if(direction.sqrMagnitude>.001f)transform.rotation=Quaternion.Slerp(transform.rotation,Quaternion.LookRotation(direction,Vector3.up),8*Time.deltaTime);
            // Descend immediately, but rise faster only while the foliage still needs to be cleared.
            float verticalStep=Mathf.Clamp(desiredAltitude-transform.position.y,-DescentSpeed*Time.deltaTime,(ascentNeedsClearance?8f:ClimbSpeed)*Time.deltaTime);
            Vector3 motion=direction*FlySpeed*Time.deltaTime+Vector3.up*verticalStep;
            controller.Move(motion);
            // Coordinated R77 wing cadence: takeoff first, then periodic wing accents while airborne.
            if(!landing&&(direction.sqrMagnitude>.01f||Mathf.Abs(verticalStep)>.02f)){if(takeoffAudioPending){takeoffAudioPending=false;nextWingAudio=Time.unscaledTime+1.8f;PlayEagleAudioR76228("takeoff",.82f);}else if(Time.unscaledTime>=nextWingAudio){nextWingAudio=Time.unscaledTime+1.8f;PlayEagleAudioR76228("wing",.58f);}}
            // True while Ctrl (lowering) is held, which selects Dive below.
            bool climbing=keyboard.leftCtrlKey.isPressed||keyboard.rightCtrlKey.isPressed;
            if(Time.time<attackAnimationUntil)SetAnimation("Attack");
            else SetAnimation(landing||climbing?"Dive":direction.sqrMagnitude>.01f?movement.y<-.2f?"Back":"Fly":"Hover");
            // desiredAltitude is ground + 0.05, so the 0.18 tolerance ends landing even if
            // isGrounded never becomes true.
            if(landing&&(controller.isGrounded||transform.position.y<=localGround+.18f))Finish(false);
        }

        /// <summary>
        /// Returns false unless the eagle is mounted, not landing and has an animator, plus a clip
        /// named R57_ATKB and a layer-0 Attack state. The attack lasts min(clip length, interval)
        /// clamped to [0.45, 1.25]. A 0.9 clip with interval 2 lasts 0.9; a 0.3 clip with interval
        /// 0.2 lasts 0.45.
        /// </summary>
        public bool PlayMountedBasicR77(float interval)
        {
            if (!active || landing || animator == null)
                return false;

            AnimationClip clip = null;
            // This local shadows the CharacterController field.
            var controller = animator.runtimeAnimatorController;
            if (controller != null)
                foreach (var candidate in controller.animationClips)
                    if (candidate != null && string.Equals(candidate.name, "R57_ATKB", System.StringComparison.Ordinal)) { clip = candidate; break; }

            int attack = Animator.StringToHash("Base Layer.Attack");
            if (clip == null || !animator.HasState(0, attack))
            {
                Debug.LogError("[BRADAZA R77] Kartal pençe saldırısı için R57_ATKB/Attack durumu eksik.", this);
                return false;
            }

            mountedAttackClipR77 = clip.name;
            attackAnimationUntil = Time.time + Mathf.Clamp(Mathf.Min(clip.length, interval), .45f, 1.25f);
            // Clearing the cached state makes SetAnimation cross-fade again even if Attack is
            // already playing.
            animationState = null;
            SetAnimation("Attack");
            return true;
        }

        /// <summary>
        /// While mounted, hiding is reapplied after every Update, so any change made earlier in the
        /// frame is overridden before rendering.
        /// </summary>
        void LateUpdate(){if(!active)return;foreach(var renderer in onFootRenderers)if(renderer!=null)renderer.forceRenderingOff=true;}
        /// <summary>
        /// A cross-fade happens only when the requested state differs from the last one.
        /// </summary>
        void SetAnimation(string state){if(animationState==state||animator==null)return;animationState=state;animator.CrossFade(state,.15f);}
        /// <summary>
        /// Audio exceptions are logged rather than thrown, so flight and mounting continue.
        /// </summary>
        void PlayEagleAudioR76228(string action,float volume){try{var point=mount!=null?mount.transform.position:transform.position;BradazaAudioR76228.Creature(gameObject,"eagle",action,point,volume);}catch(System.Exception error){Debug.LogException(error,this);}}

        /// <summary>
        /// Returns the nearest hit within 500 units on a surface with normal.y ≥ 0.55, skipping the
        /// rider and combatants.
        /// </summary>
        bool GroundPick(Vector2 pointer,out Vector3 point){point=Vector3.zero;var camera=Camera.main;if(camera==null)return false;float best=float.PositiveInfinity;foreach(var hit in Physics.RaycastAll(camera.ScreenPointToRay(pointer),500f,~0,QueryTriggerInteraction.Ignore)){
                    // Ignore the priest and other combatants when picking the ground.
                    if(hit.collider.transform.IsChildOf(transform)||hit.collider.GetComponentInParent<Combatant>()!=null||hit.normal.y<.55f||hit.distance>=best)continue;
                    best=hit.distance;point=hit.point;}return !float.IsPositiveInfinity(best);}

        float GroundHeight(Vector3 location){
            float best=float.PositiveInfinity;
            // Ignore the priest and enemies: otherwise he becomes ground while mounted.
            foreach(var hit in Physics.RaycastAll(location+Vector3.up*25f,Vector3.down,90f,~0,QueryTriggerInteraction.Ignore)){
                if(hit.collider.transform.IsChildOf(transform)||hit.collider.GetComponentInParent<Combatant>()!=null||hit.normal.y<.55f)continue;
                // Keeps the lowest qualifying hit y among all surfaces hit.
                best=Mathf.Min(best,hit.point.y);
            }
            return float.IsPositiveInfinity(best)?groundFallback:best;
        }
        /// <summary>
        /// force skips the dismount sound and message and snaps to the ground. It is used for hero
        /// change, death, disable and errors.
        /// </summary>
        void Finish(bool force){
            if(!active)return;active=false;landing=destinationSet=false;if(!force)PlayEagleAudioR76228("dismount",.72f);
            if (air != null) air.ClearR37();
            if(aim!=null)aim.localPosition=aimRest;
            if(effects!=null)effects.Remove(EffectKey);
            // Each renderer's recorded visibility is restored, skipping renderers destroyed in the
            // meantime.
            for(int i=0;i<onFootRenderers.Count;i++)if(onFootRenderers[i]!=null)onFootRenderers[i].forceRenderingOff=onFootVisibility[i];onFootRenderers.Clear();onFootVisibility.Clear();
            // Mount-specific state is reset so the next BeginMount starts fresh.
            if(mount!=null)Destroy(mount);mount=null;animator=null;aim=null;animationState=null;attackAnimationUntil=0;mountedAttackClipR77=null;cruiseRootHeight=CruiseHeight;cruiseSeatOffset=0f;takeoffAudioPending=landingAudioPlayed=false;nextWingAudio=0f;
            // If unmounting is forced while the mount is clearly above the terrain (for example a game restart),
            // snap to the ground instead of leaving the player hovering. Normal landing already reaches the ground.
            if(force&&controller!=null&&controller.enabled){
                float hit=GroundHeight(transform.position);
                if(transform.position.y>hit+.15f){
                    // The CharacterController is disabled around the direct position write so the
                    // controller does not override it.
                    controller.enabled=false;transform.position=new Vector3(transform.position.x,hit+.1f,transform.position.z);controller.enabled=true;
                }
            }
            // The flags recorded in BeginMount are written back, rather than simply enabling the
            // components.
            if(motor!=null)motor.enabled=motorEnabled;if(combat!=null)combat.enabled=combatEnabled;if(stance!=null)stance.enabled=stanceEnabled;
            // Do not announce intentional disposal while a restart or scene change is in progress.
            if(!force)GameSignals.RaiseMessage("Kartaldan indin.");
        }
    }
}
