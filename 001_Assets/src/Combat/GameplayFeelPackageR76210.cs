/*
 * Holds two hit-reaction components. BradazaImpactMotionR76210.Launch first filters out a victim
 * for any of these: invalid or non-finite input, a boss loot source, shockwave resistance, a
 * policy veto, a disabled controller, a dynamic rigidbody, or a motion still active or cooling
 * down. Launch then adds the component if needed and calls Begin, which measures the body, finds
 * the floor, clamps the parameters and notifies presentation components. LateUpdate advances the
 * flight in fixed substeps through Step, which eases along the ground with support probes and
 * capsule casts and lifts on a ceiling-capped parabola. Land then waits out a hit-stop, and Finish
 * tears everything down. BradazaInfernoRetaliationR09 ignites attackers of its owner until its
 * timer runs out.
 */
using System;
using System.Collections.Generic;
using Bradaza.Player;
using UnityEngine;
namespace Bradaza.Combat
{
    // A short knockback lift applied to a combatant that was hit. The victim
    // is pushed along the ground in a clipped arc and lands again.
    [DefaultExecutionOrder(200)]
    [DisallowMultipleComponent]
    public sealed class BradazaImpactMotionR76210 : MonoBehaviour
    {
        // Presentation components on the actor may implement
        // IBradazaImpactPresentationR76210:
        //   void BeginImpactR76210(Vector3 direction,float seconds,float lift)
        //   float LandImpactR76210() // returns the hit-stop duration
        //   void EndImpactR76210(bool interrupted)
        public static event Action<Combatant> PreparePresentationR76210;
        /// <summary>
        /// Launch invokes each subscriber separately, so any single subscriber returning true
        /// vetoes the launch.
        /// </summary>
        public static event Func<Combatant, bool> ResistancePolicyR76210;
        /// <summary>
        /// Runs at subsystem registration, so static subscribers and the failed-policy set are
        /// cleared when play starts, even if statics survive between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetPresentationHook()
        {
            PreparePresentationR76210 = null;
            ResistancePolicyR76210 = null;
            failedResistancePolicies.Clear();
        }

        const float Skin=0.035f; // Capsule casts stop slightly before contacts.
        /// <summary>
        /// The same cap limits both the lift height and the hit-stop a presentation may request.
        /// </summary>
        const float MaxRecovery=2.5f;
        /// <summary>
        /// Cooldown after a landing or finish before the same victim can be launched again.
        /// </summary>
        const float RepeatGrace=0.12f;
        /// <summary>
        /// The largest height difference from the reference height that still counts as floor; it
        /// also sets how high floor rays start.
        /// </summary>
        const float MaxStep=0.55f;
        Combatant actor; CharacterController controller; Rigidbody rigidBody;
        GameObject originalVisual; Vector3 direction,lastPosition,capsuleOffset;
        float radius,capsuleHeight,bottomOffset,rootFloorOffset,groundY;
        float distance,lift,duration,elapsed,flightDeadline,recoveryUntil,nextAllowedAt;
        /// <summary>
        /// ceilingLift is the highest lift still allowed after a ceiling was met. groundNormalY is
        /// the lowest normal y that counts as walkable ground.
        /// </summary>
        float ceilingLift,groundNormalY;
        /// <summary>
        /// finishing stops Finish from running again while it is already tearing down.
        /// </summary>
        bool active,landed,blockedHorizontal,finishing;
        /// <summary>
        /// These two lists run in parallel: entry i in both is the same component, and the
        /// MonoBehaviour is kept so a destroyed component can be detected and skipped.
        /// </summary>
        readonly List<MonoBehaviour> presentationOwners=new List<MonoBehaviour>();
        readonly List<IBradazaImpactPresentationR76210> presentations=
            new List<IBradazaImpactPresentationR76210>();

        public bool Active => active && isActiveAndEnabled;
        public bool Airborne => Active && !landed;
        /// <summary>
        /// A zero duration reports full progress, avoiding division by zero.
        /// </summary>
        public float Progress => duration>0f ? Mathf.Clamp01(elapsed/duration) : 1f;
        public Vector3 Direction => direction;

        public static bool IsActive(Combatant candidate)
        {
            if(candidate==null)return false;
            var motion=candidate.GetComponent<BradazaImpactMotionR76210>();
            return motion!=null&&motion.Active;
        }

        /// <summary>
        /// Returns true only if a new flight actually began. damageDone only gates the launch: it
        /// must be finite and positive.
        /// </summary>
        public static bool Launch(Combatant victim,Vector3 origin,float damageDone,
            float distance=3f,float height=1f,float flightSeconds=0.65f,
            Vector3 pushDirection=default)
        {
            if(victim==null||!victim.IsAlive||!victim.isActiveAndEnabled||
               !Finite(damageDone)||damageDone<=0f||!Finite(origin)||
               !Finite(pushDirection)||!Finite(distance)||distance<=0f||
               !Finite(height)||!Finite(flightSeconds))return false;
            // Bosses and shockwave-resistant combatants are never launched.
            // Other systems may veto by returning true from ResistancePolicyR76210.
            var loot=victim.GetComponent<Bradaza.Loot.R36.BradazaLootDropSourceR36>();
            if(loot!=null&&loot.Boss)return false;
            foreach(var behaviour in victim.GetComponents<MonoBehaviour>())
            {
                if(behaviour is IShockwaveResistance resistance&&resistance.ResistsShockwave)
                    return false;
            }
            if(ResistancePolicyR76210!=null)
            {
                foreach(var policy in ResistancePolicyR76210.GetInvocationList())
                {
                    // A policy that throws also vetoes the launch.
                    try{if(((Func<Combatant,bool>)policy).Invoke(victim))return false;}
                    catch(Exception ex)
                    {
                        // A throwing policy is logged only the first time, but it still vetoes
                        // every launch.
                        if(failedResistancePolicies.Add(policy))Debug.LogException(ex,victim);
                        return false;
                    }
                }
            }
            var cc=victim.GetComponent<CharacterController>();
            // A disabled CharacterController rejects the launch.
            if(cc!=null&&!cc.enabled)return false;
            var rb=victim.GetComponent<Rigidbody>();
            // A non-kinematic rigidbody with no CharacterController is physics-driven, so it is
            // left alone.
            if(cc==null&&rb!=null&&!rb.isKinematic)return false;
            var motion=victim.GetComponent<BradazaImpactMotionR76210>();
            // Refuses a victim already in flight or still inside its cooldown.
            if(motion!=null&&(motion.Active||Time.time<motion.nextAllowedAt))return false;
            if(motion==null)motion=victim.gameObject.AddComponent<BradazaImpactMotionR76210>();
            // Begin can still fail when no floor is found under the victim.
            return motion.Begin(victim,cc,rb,origin,distance,height,flightSeconds,pushDirection);
        }

        bool Begin(Combatant victim,CharacterController cc,Rigidbody rb,Vector3 origin,
            float metres,float height,float seconds,Vector3 axis)
        {
            actor=victim;controller=cc;rigidBody=rb;
            // The direction is chosen in order: the push direction, then away from the origin,
            // then the victim's facing, then world forward. Each stage is flattened and used only
            // if it has non-zero length.
            direction=axis;direction.y=0f;
            if(direction.sqrMagnitude<0.0001f)
            {
                direction=transform.position-origin;direction.y=0f;
            }
            if(direction.sqrMagnitude<0.0001f)direction=transform.forward;
            direction.y=0f;
            if(direction.sqrMagnitude<0.0001f)direction=Vector3.forward;
            direction.Normalize();MeasureBody();
            // The launch aborts unless ground lies within MaxStep of the feet. In that case
            // references are dropped and the component is disabled, so nothing moves.
            if(!TryFloor(transform.position,transform.position.y+bottomOffset,out float floor))
            {
                actor=null;controller=null;rigidBody=null;enabled=false;return false;
            }
            // rootFloorOffset keeps the pivot's height above the floor. A root at y 0.9 over a
            // floor at 0 stays 0.9 above whatever floor is tracked during the flight.
            groundY=floor;rootFloorOffset=transform.position.y-floor;
            distance=Mathf.Clamp(metres,0.1f,6f);
            var air=victim.GetComponent<BradazaAirBodyR37>();
            // A combatant whose air body is active gets no lift; any other lift is clamped to
            // 0..2.5.
            lift=air!=null&&air.ActiveR37?0f:Mathf.Clamp(height,0f,MaxRecovery);
            // The flight time is clamped to 0.25..1.2, so a request of 2 seconds lasts 1.2.
            duration=Mathf.Clamp(seconds,0.25f,1.2f);
            // The deadline allows 0.15 seconds of slack; after it, LateUpdate forces a landing.
            flightDeadline=Time.time+duration+0.15f;elapsed=0f;recoveryUntil=0f;
            ceilingLift=lift;
            active=true;landed=blockedHorizontal=false;enabled=true;
            originalVisual=actor.VisualRoot;lastPosition=transform.position;
            // This provisional cooldown is replaced later by Land and by Finish.
            nextAllowedAt=Time.time+duration+RepeatGrace;
            // This subscription is removed in Finish.
            actor.Died+=OnDeath;
            actor.GetComponent<PlayerMotor>()?.CancelDestination();
            actor.GetComponent<PlayerCombatController>()?.CancelAttackOrderR3115();
            // Prepare handlers run before the scan below, so presentation components they add to
            // the actor are picked up.
            if(PreparePresentationR76210!=null)
            {
                foreach(var prepare in PreparePresentationR76210.GetInvocationList())
                {
                    try{((Action<Combatant>)prepare).Invoke(actor);}
                    catch(Exception ex){Debug.LogException(ex,this);}
                }
            }
            presentationOwners.Clear();presentations.Clear();
            // The true argument includes components on inactive children.
            foreach(var behaviour in actor.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if(!(behaviour is IBradazaImpactPresentationR76210 presentation))continue;
                presentationOwners.Add(behaviour);presentations.Add(presentation);
            }
            for(int i=0;i<presentations.Count;i++)
            {
                // Unity's null check skips presentation components destroyed since the scan.
                if(presentationOwners[i]!=null)
                {
                    try
                    {
                        presentations[i].BeginImpactR76210(direction,duration,lift);
                    }
                    catch(Exception ex)
                    {
                        Debug.LogException(ex,presentationOwners[i]);
                    }
                }
            }
            return true;
        }

        void MeasureBody()
        {
            capsuleOffset=Vector3.zero;
            // The walkable threshold is the cosine of the slope limit, capped at 50 degrees. A
            // 45-degree limit gives about 0.707; with no controller, 42 degrees gives about 0.743.
            groundNormalY=Mathf.Cos((controller!=null?
                Mathf.Min(50f,controller.slopeLimit):42f)*Mathf.Deg2Rad);
            if(controller!=null)
            {
                var scale=transform.lossyScale;
                // The controller's radius is scaled by the larger horizontal scale and kept at
                // least 0.12.
                radius=Mathf.Max(0.12f,controller.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z)));
                capsuleHeight=Mathf.Max(radius*2f,controller.height*Mathf.Abs(scale.y));
                Vector3 capsuleCenter=transform.TransformPoint(controller.center);
                capsuleOffset=capsuleCenter-transform.position;capsuleOffset.y=0f;
                // bottomOffset is the feet height relative to the root. A centre at 1 with height
                // 2 over a root at 0 gives 0.
                bottomOffset=capsuleCenter.y-capsuleHeight*0.5f-transform.position.y;return;
            }
            // Fallback order: the actor's own solid collider, then the first enabled non-trigger
            // child collider that belongs to this actor, then a radius estimate.
            Collider collider=actor.GetComponent<Collider>();
            if(collider==null||!collider.enabled||collider.isTrigger)
            {
                foreach(var candidate in actor.GetComponentsInChildren<Collider>())
                {
                    if(!candidate.enabled||candidate.isTrigger)continue;
                    // Colliders that belong to a nested, different combatant are skipped.
                    if(candidate.GetComponentInParent<Combatant>()!=actor)continue;
                    collider=candidate;break;
                }
            }
            if(collider!=null&&collider.enabled&&!collider.isTrigger)
            {
                var bounds=collider.bounds;
                if(bounds.size.sqrMagnitude>0.001f)
                {
                    radius=Mathf.Max(0.12f,Mathf.Max(bounds.extents.x,bounds.extents.z));
                    capsuleHeight=Mathf.Max(radius*2f,bounds.size.y);
                    capsuleOffset=bounds.center-transform.position;capsuleOffset.y=0f;
                    bottomOffset=bounds.min.y-transform.position.y;return;
                }
            }
            var radiusProvider=actor.GetComponent<ICombatBodyRadius>();
            radius=Mathf.Clamp(radiusProvider!=null?radiusProvider.CombatBodyRadius:0.35f,0.12f,3f);
            // The height is estimated from the aim point above the root, clamped to 1.3..6, with
            // feet assumed at the root.
            capsuleHeight=Mathf.Max(radius*2f,Mathf.Clamp(actor.AimPoint.y-transform.position.y,1.3f,6f));
            bottomOffset=0f;
        }

        void LateUpdate()
        {
            if(!active)return;
            // Ends with settling if the actor dies, is disabled, swaps its visual root, or loses
            // its controller mid-flight.
            if(actor==null||!actor.IsAlive||!actor.isActiveAndEnabled||
               actor.VisualRoot!=originalVisual||(controller!=null&&!controller.enabled))
            {
                Finish(true,true);return;
            }
            // A jump of more than 2 metres in one frame (squared 4) is treated as a teleport; the
            // flight ends without snapping to the floor.
            if((transform.position-lastPosition).sqrMagnitude>4f)
            {
                Finish(true,false);return;
            }
            // A paused game, with zero deltaTime, leaves the flight untouched.
            if(Time.deltaTime<=0f)return;
            if(landed)
            {
                // After landing, the body stays put until the hit-stop ends; only then does Finish
                // run.
                if(Time.time>=recoveryUntil){Finish(false,false);return;}
                lastPosition=transform.position;return;
            }
            if(Time.time>=flightDeadline)
            {
                elapsed=duration;blockedHorizontal=true;
                // Past the deadline, the body is dropped straight to the tracked floor height,
                // still clipped against obstacles.
                Move(ClipMotion(Vector3.up*(groundY+rootFloorOffset-transform.position.y),false));
                Land();lastPosition=transform.position;return;
            }
            // The frame time is capped at 0.1 seconds and split into substeps of at most 1/60. For
            // example, 0.05 seconds runs three steps.
            float remaining=Mathf.Min(Time.deltaTime,0.1f);
            while(remaining>0.00001f&&!landed)
            {
                float step=Mathf.Min(remaining,1f/60f);
                Step(step);remaining-=step;
            }
            lastPosition=transform.position;
        }

        void Step(float delta)
        {
            // a and b are the progress values before and after this substep.
            float a=Progress;elapsed=Mathf.Min(duration,elapsed+delta);float b=Progress;
            // With the ease-out curve and a distance of 3, going from progress 0 to 0.5 covers 3 x
            // 0.75 = 2.25 metres.
            float forwardDelta=distance*(Ease(b)-Ease(a));
            if(!blockedHorizontal&&forwardDelta>0.00001f)
            {
                // Horizontal travel is split into pieces of at most 0.15 metres so floor support
                // is checked along the way.
                int steps=Mathf.Max(1,Mathf.CeilToInt(forwardDelta/0.15f));
                float step=forwardDelta/steps;
                for(int i=0;i<steps&&!blockedHorizontal;i++)
                {
                    Vector3 desired=transform.position+direction*step;
                    if(Supported(desired,out _))
                    {
                        Vector3 motion=ClipMotion(direction*step,true);
                        // A clipped move shorter than requested means something is in the way;
                        // horizontal travel stops for the rest of the flight.
                        if(motion.sqrMagnitude+0.000001f<step*step)blockedHorizontal=true;
                        Move(motion);
                        // groundY follows the floor under the new position, but only within
                        // MaxStep of the old value.
                        if(TryFloor(transform.position,groundY,out float refreshedFloor))
                            groundY=refreshedFloor;
                    }
                    else blockedHorizontal=true;
                }
            }
            // Parabolic lift over the flight, capped by any ceiling met on
            // the way up.
            float desiredLift=Mathf.Min(ceilingLift,4f*lift*b*(1f-b));
            // Lift is measured from the floor plus rootFloorOffset, so the pivot returns to its
            // standing height when the lift reaches 0.
            float desiredY=groundY+rootFloorOffset+desiredLift;
            Vector3 verticalMotion=Vector3.up*(desiredY-transform.position.y);
            Vector3 verticalClip=ClipMotion(verticalMotion,false);
            // If a ceiling cuts the upward move, ceilingLift drops to the height actually reached,
            // so later substeps do not push upward again.
            if(verticalMotion.y>0.00001f&&verticalClip.y<verticalMotion.y-0.0001f)
                ceilingLift=Mathf.Max(0f,transform.position.y+verticalClip.y-
                    groundY-rootFloorOffset);
            Move(verticalClip);
            // Landing sets landed, which also ends the substep loop in LateUpdate.
            if(elapsed>=duration)Land();
        }

        bool Supported(Vector3 position,out float floor)
        {
            if(!TryFloor(position,groundY,out floor))return false;
            // Besides the target point, the floor is probed 0.82 radius ahead and 0.72 radius to
            // each side. All four probes must find ground.
            Vector3 side=new Vector3(-direction.z,0f,direction.x)*radius*0.72f;
            return TryFloor(position+direction*radius*0.82f,groundY,out _)&&
                TryFloor(position+side,groundY,out _)&&TryFloor(position-side,groundY,out _);
        }

        bool TryFloor(Vector3 point,float referenceY,out float floor)
        {
            floor=referenceY;
            // The ray starts MaxStep plus 0.2 above the reference height and is 1.5 long, so it
            // spans 0.75 above to 0.75 below it.
            Vector3 origin=new Vector3(point.x,referenceY+MaxStep+0.2f,point.z);
            float best=float.PositiveInfinity;
            foreach(var hit in Physics.RaycastAll(origin,Vector3.down,1.5f,
                Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))
            {
                // Hits on any combatant are ignored, so other bodies never count as floor.
                if(hit.collider==null||hit.collider.GetComponentInParent<Combatant>()!=null)
                    continue;
                // Steep surfaces and hits more than MaxStep from the reference are rejected. Among
                // the rest, the nearest hit, which is the highest, wins.
                if(hit.normal.y<groundNormalY||Mathf.Abs(hit.point.y-referenceY)>MaxStep||
                    hit.distance>=best)continue;
                best=hit.distance;floor=hit.point.y;
            }
            // When nothing qualifies, floor stays at referenceY and the method returns false.
            return !float.IsPositiveInfinity(best);
        }

        Vector3 ClipMotion(Vector3 motion,bool horizontal)
        {
            float magnitude=motion.magnitude;
            if(magnitude<0.000001f)return Vector3.zero;
            float feetY=transform.position.y+bottomOffset;
            // Horizontal casts start from the floor-based feet height rather than the current arc
            // height, so obstacles are tested at ground level.
            if(horizontal)feetY=groundY+rootFloorOffset+bottomOffset;
            Vector3 start=new Vector3(transform.position.x+capsuleOffset.x,
                feetY+radius+Skin,
                transform.position.z+capsuleOffset.z);
            // The capsule's top sphere centre sits just under the body's full height.
            Vector3 end=start+Vector3.up*Mathf.Max(0f,capsuleHeight-radius*2f-0.07f);
            float allowed=magnitude;
            foreach(var hit in Physics.CapsuleCastAll(start,end,Mathf.Max(0.05f,radius-Skin),
                motion/magnitude,magnitude+Skin,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore))
            {
                // The body's own colliders do not block it.
                if(hit.collider==null||hit.collider.transform.IsChildOf(transform))continue;
                // Walkable surfaces do not limit the move.
                if(hit.normal.y>=groundNormalY)continue;
                allowed=Mathf.Min(allowed,Mathf.Max(0f,hit.distance-Skin));
            }
            // For a 0.15 move blocked by a hit at 0.1, the allowed distance is 0.1 - 0.035 =
            // 0.065.
            return motion*(allowed/magnitude);
        }

        void Move(Vector3 offset)
        {
            if(offset.sqrMagnitude<0.00000001f)return;
            // Movement goes through the CharacterController when one is usable. A kinematic
            // rigidbody has its position synced to the transform. Otherwise the transform is moved
            // directly.
            if(controller!=null&&controller.enabled&&gameObject.activeInHierarchy)
                controller.Move(offset);
            else if(rigidBody!=null&&rigidBody.isKinematic&&gameObject.activeInHierarchy)
            {
                transform.position+=offset;rigidBody.position=transform.position;
            }
            else transform.position+=offset;
        }

        void Land()
        {
            landed=true;
            // The default hit-stop is 0.15. A presentation can raise it up to MaxRecovery but
            // never lower it.
            float requestedHitStop=0.15f;
            for(int i=0;i<presentations.Count;i++)
            {
                if(presentationOwners[i]!=null)
                {
                    try
                    {
                        float requested=presentations[i].LandImpactR76210();
                        if(Finite(requested))
                            requestedHitStop=Mathf.Max(requestedHitStop,
                                Mathf.Clamp(requested,0f,MaxRecovery));
                    }
                    catch(Exception ex)
                    {
                        Debug.LogException(ex,presentationOwners[i]);
                    }
                }
            }
            recoveryUntil=Time.time+requestedHitStop;
            // The cooldown runs from the end of the hit-stop.
            nextAllowedAt=recoveryUntil+RepeatGrace;
        }

        void Finish(bool interrupted,bool settle)
        {
            // Setting enabled to false below triggers OnDisable while finishing is still true, so
            // that nested call returns at once.
            if(!active||finishing)return;
            finishing=true;
            if(actor!=null)actor.Died-=OnDeath;
            // Settling is skipped after a teleport-sized jump.
            if(settle&&(transform.position-lastPosition).sqrMagnitude<=4f)
            {
                if(TryFloor(transform.position,groundY,out float floor))
                    Move(ClipMotion(Vector3.up*(floor+rootFloorOffset-transform.position.y),false));
            }
            // This overrides the cooldown set by Land with one measured from now.
            active=false;landed=false;nextAllowedAt=Time.time+RepeatGrace;
            for(int i=0;i<presentations.Count;i++)
            {
                if(presentationOwners[i]!=null)
                {
                    try{presentations[i].EndImpactR76210(interrupted);}
                    catch(Exception ex){Debug.LogException(ex,presentationOwners[i]);}
                }
            }
            presentationOwners.Clear();presentations.Clear();
            actor=null;controller=null;rigidBody=null;originalVisual=null;
            enabled=false;finishing=false;
        }

        /// <summary>
        /// Death, disabling or destruction each end the flight as interrupted; only destruction
        /// skips settling to the floor.
        /// </summary>
        void OnDeath(Combatant victim,DamageInfo hit) { Finish(true,true); }
        void OnDisable() { Finish(true,true); }
        void OnDestroy() { Finish(true,false); }
        /// <summary>
        /// This ease-out curve gives 0 at progress 0, 0.75 at 0.5, and 1 at 1.
        /// </summary>
        static float Ease(float progress) { return progress*(2f-progress); }
        /// <summary>
        /// Static across all instances and emptied at subsystem registration.
        /// </summary>
        static readonly HashSet<Delegate> failedResistancePolicies=new HashSet<Delegate>();
        static bool Finite(float value) { return !float.IsNaN(value)&&!float.IsInfinity(value); }
        static bool Finite(Vector3 value) { return Finite(value.x)&&Finite(value.y)&&Finite(value.z); }
    }

    // While active, any combatant that damages the owner is ignited with the
    // owner's attack power. The source attack is kept so the burn is credited
    // to it.
    [DisallowMultipleComponent][RequireComponent(typeof(Combatant))]
    public sealed class BradazaInfernoRetaliationR09 : MonoBehaviour
    {
        /// <summary>
        /// An endsAt of 0 leaves retaliation off.
        /// </summary>
        Combatant owner;float endsAt;float attackPower;
        BradazaSourceAttackR76212 sourceAttackR76212;
        /// <summary>
        /// Each call replaces the timer, power and source attack; it does not extend an earlier
        /// activation.
        /// </summary>
        public void Activate(float duration,float power,BradazaSourceAttackR76212 sourceAttack=default)
        {
            endsAt=Time.time+duration;attackPower=power;
            sourceAttackR76212=sourceAttack;
        }
        public void Cancel()
        {
            endsAt=0f;sourceAttackR76212=default;
        }
        private void Awake()
        {
            owner=GetComponent<Combatant>();
        }
        private void OnEnable()
        {
            if(owner==null)owner=GetComponent<Combatant>();
            // OnDisable removes these handlers, so each enable adds them only once.
            owner.Damaged+=OnDamaged;owner.Died+=OnDied;
        }
        void OnDamaged(Bradaza.Combat.Combatant victim,DamageInfo damage)
        {
            // Ignores hits once the timer has expired, hits while the owner is dead, non-positive
            // damage, damage dealt during a burn tick, and hits with no source object.
            if(Time.time>=endsAt||!owner.IsAlive||damage.Amount<=0f||
               BradazaBurnStatusR09.IsApplyingTick||damage.Source==null)return;
            // The attacker is the combatant above the damage source; self-hits and dead attackers
            // are ignored.
            Combatant source=damage.Source.GetComponentInParent<Combatant>();
            if(source==null||source==owner||!source.IsAlive)return;
            // The attacker is ignited with the stored attack power and the stored source attack,
            // with this object passed as the burn's origin.
            BradazaBurnStatusR09.Ignite(source,gameObject,attackPower,BradazaFireHitR09.Armor,
                sourceAttackR76212);
        }
        void OnDied(Bradaza.Combat.Combatant victim,DamageInfo hit)
        {
            Cancel();
        }
        void OnDisable()
        {
            if(owner!=null){owner.Damaged-=OnDamaged;owner.Died-=OnDied;}
            // Disabling also ends any running retaliation, so re-enabling does not resume it.
            Cancel();
        }
    }
}
