/*
 * Makes a burning ent-type combatant walk away from the fire source on its own. React creates or
 * reuses the component, stores the flee direction and binds a native pose driver. While running,
 * LateUpdate pins the flame to the pose's fire bone. After an intro it walks the
 * CharacterController along the flee direction, turning when Floor finds no ground ahead or a side
 * collision stalls the move, and samples the pose. Release clears the state and runs when the
 * actor dies or is gone, or when the component is disabled or destroyed.
 */
using System;
using UnityEngine;
namespace Bradaza.Combat
{
    [DefaultExecutionOrder(6500),DisallowMultipleComponent]
    public sealed class BradazaEntFireMotionR76213:MonoBehaviour
    {
        const float Intro=.68f,Fade=.16f;Combatant actor;CharacterController motor;BradazaEntNativePoseR76213 pose;GameObject fire;Transform chargeFrom,spine;Vector3 away;float poseAge,turnAt,gravity,phase;bool running,warned;readonly RaycastHit[] floorHits=new RaycastHit[24];
        public static bool Controls(Combatant a){return a!=null&&a.EntFireR76213!=null&&a.EntFireR76213.running&&!BradazaImpactMotionR76210.IsActive(a);}
        /// <summary>
        /// True when the motion is already running or the source profile matches the listed ids or
        /// source object. Otherwise a cached answer is reused while the visual root and source
        /// version are unchanged and the retry time has not passed. A fresh check is cached 10 s
        /// when true and 3 s when false.
        /// </summary>
        internal static bool IsEnt(Combatant a){if(a==null)return false;if(a.EntFireR76213!=null&&a.EntFireR76213.running)return true;
 var p=a.SourceProfileR76212;if(p!=null){if(p.id=="unit_power_tree"||p.id=="unit_summon_tree"||string.Equals(p.sourceObject,"RohanTreeBerd",StringComparison.OrdinalIgnoreCase))return true;}
 if(a.EntSourceVersionR76213==a.SourceBalanceVersionR76212&&a.EntVisualR76213==a.VisualRoot&&Time.unscaledTime<a.EntRetryR76213)return a.EntKnownR76213;
 var n=a.GetComponent<global::Bradaza.Enemies.BradazaWorldCreatureNpcR22>();Transform root;bool native;a.EntKnownR76213=(n!=null&&n.Kind==global::Bradaza.Enemies.BradazaWorldCreatureKindR22.ForestGuardian)||BradazaEntNativePoseR76213.FindRig(a,out root,out native);a.EntVisualR76213=a.VisualRoot;a.EntSourceVersionR76213=a.SourceBalanceVersionR76212;a.EntRetryR76213=Time.unscaledTime+(a.EntKnownR76213?10f:3f);return a.EntKnownR76213;}
        /// <summary>
        /// Calling again while running only swaps the flame object.
        /// </summary>
        internal static void React(Combatant a,GameObject source,GameObject flame){var m=a.EntFireR76213;if(m==null){m=a.GetComponent<BradazaEntFireMotionR76213>();if(m==null)m=a.gameObject.AddComponent<BradazaEntFireMotionR76213>();a.EntFireR76213=m;}m.fire=flame;if(m.running)return;
 m.actor=a;m.motor=a.GetComponent<CharacterController>();m.chargeFrom=source!=null?source.transform:null;m.poseAge=0f;m.turnAt=0f;m.gravity=0f;m.phase=0f;m.spine=null;
 // The direction is flattened, and falls back to the actor's forward if there is no source or it
 // stands on the actor.
 m.away=m.chargeFrom!=null?a.transform.position-m.chargeFrom.position:a.transform.forward;m.away.y=0f;m.away=m.away.sqrMagnitude>.001f?m.away.normalized:a.transform.forward;m.running=true;m.enabled=true;string why;
 if(BradazaEntNativePoseR76213.TryBind(a,out m.pose,out why))m.spine=m.pose.FireBone;
 else if(!m.warned){m.warned=true;Debug.LogWarning("[BRADAZA R76.20.14] Ent yanma hareketi bu görünür iskelete bağlanamadı: "+why,a);}}
        /// <summary>
        /// Rejects points outside an active arena when the actor is inside it. It casts down from
        /// just above step height and accepts non-combatant ground with normal.y at least .59, at
        /// most step+.06 above the feet and less than .85 below.
        /// </summary>
        bool Floor(Vector3 p,float step){if(BradazaArenaScopeR76213.Active(gameObject.scene)&&BradazaArenaScopeR76213.InArena(gameObject.scene,transform.position)&&!BradazaArenaScopeR76213.InArena(gameObject.scene,p))return false;float feet=motor.bounds.min.y;int n=Physics.RaycastNonAlloc(new Vector3(p.x,feet+step+.2f,p.z),Vector3.down,floorHits,step+1.25f,Physics.DefaultRaycastLayers,QueryTriggerInteraction.Ignore);
 for(int i=0;i<n;i++){RaycastHit h=floorHits[i];if(h.collider==null||h.collider.GetComponentInParent<Combatant>()!=null||h.normal.y<.59f)continue;if(h.point.y-feet<=step+.06f&&feet-h.point.y<.85f)return true;}return false;}
        void LateUpdate(){if(!running||actor==null||!actor.IsAlive){Release();return;}if(fire!=null&&spine!=null)fire.transform.position=spine.position;if(BradazaImpactMotionR76210.IsActive(actor))return;
 // poseAge grows while walking, creeps only up to Intro while otherwise held, and stops entirely
 // while frozen.
 float dt=Time.deltaTime;if(dt<=0f)return;bool walk=!actor.IsFrozen&&!actor.IsStunned&&!actor.IsRooted&&!actor.IsFrightened;if(!actor.IsFrozen&&(walk||poseAge<Intro))poseAge=walk?poseAge+dt:Mathf.Min(Intro,poseAge+dt);float age=poseAge;
 // The step is capped at speed 5 and dt .085; speed 3 at dt .02 gives .06. The floor check runs at
 // most every .18 s and turns 105 degrees if the way is blocked.
 if(motor!=null&&motor.enabled&&motor.gameObject.activeInHierarchy){Vector3 plan=Vector3.zero;if(walk&&age>=Intro&&actor.MoveSpeed>.01f){float step=Mathf.Min(5f,actor.MoveSpeed)*Mathf.Min(dt,.085f);float probe=Mathf.Max(step+.2f,motor.bounds.extents.x+.22f);float stepUp=Mathf.Clamp(motor.stepOffset+.12f,.24f,.7f);if(Time.time>=turnAt){if(!Floor(transform.position+away*probe,stepUp))away=Quaternion.Euler(0f,105f,0f)*away;turnAt=Time.time+.18f;}
 if(Floor(transform.position+away*probe,stepUp)){plan=away*step;transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(away),dt*320f);}}
 // Gravity resets to -2 when grounded, otherwise it grows by 24 per second down to -25. A side hit
 // that covers less than 40% of the plan turns 86 degrees.
 gravity=motor.isGrounded&&gravity<0?-2f:Mathf.Max(-25f,gravity-24f*dt);Vector3 before=transform.position;CollisionFlags hit=motor.Move(plan+Vector3.up*(gravity*Mathf.Min(.085f,dt)));Vector3 moved=transform.position-before;moved.y=0f;if(plan.sqrMagnitude>.00001f&&(hit&CollisionFlags.Sides)!=0&&moved.magnitude<plan.magnitude*.4f){away=Quaternion.Euler(0f,86f,0f)*away;turnAt=Time.time+.3f;}if(walk&&age>=Intro)phase+=Mathf.Min(dt,moved.magnitude/Mathf.Max(1f,actor.MoveSpeed)*1.4f);}
 if(pose!=null&&!actor.IsFrozen)pose.Sample(age,phase,Intro,Fade);}
        /// <summary>
        /// Does nothing unless running, so the repeated calls from LateUpdate, OnDisable and
        /// OnDestroy are harmless.
        /// </summary>
        internal void Release(){if(!running)return;running=false;pose?.Release();pose=null;fire=null;spine=null;chargeFrom=null;enabled=false;}
        void OnDisable(){if(running)Release();}
        void OnDestroy(){Release();if(actor!=null&&actor.EntFireR76213==this)actor.EntFireR76213=null;}
    }
}
