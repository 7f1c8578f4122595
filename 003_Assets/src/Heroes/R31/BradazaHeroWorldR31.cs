/*
 * Shared world queries and status effects for hero abilities: a periodically refreshed combatant
 * list, flat distance, team and target classification, ground and teleport checks, and
 * crowd-control wrappers. Actors rescans the scene at most once every 0.3 seconds of game time and
 * otherwise returns the cached array, which Reset empties at subsystem registration. Boss is the
 * check that several calls depend on: Ordinary rejects bosses, Slow caps their slow, and Root,
 * Stun and Fear skip them. SafeTeleport uses Ground to confirm there is floor along the whole
 * path.
 */
using Bradaza.Characters.R27;
using Bradaza.Combat;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Heroes.R31
{
    public static class BradazaHeroWorldR31
    {
        static Combatant[] actors = System.Array.Empty<Combatant>();
        static float nextScan;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset(){actors=System.Array.Empty<Combatant>();nextScan=0;}
        /// <summary>
        /// Callers get the same array until the next scan, so its entries can already be dead or
        /// destroyed; the 0.3-second window trades freshness for fewer scene searches.
        /// </summary>
        public static Combatant[] Actors { get { if (Time.time >= nextScan) { actors = UnityEngine.Object.FindObjectsByType<Combatant>(); nextScan = Time.time + .30f; } return actors; } }
        /// <summary>
        /// Both arguments are copies, so zeroing y only drops height from the measure: (0,5,0) and
        /// (3,0,4) are 5 apart.
        /// </summary>
        public static float Distance(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }
        public static bool Enemy(Combatant a, Combatant b) { return b != null && b.IsAlive && Combatant.AreEnemiesR29(a, b); }
        public static bool Ally(Combatant a, Combatant b) { return a != null && b != null && b.IsAlive && a.CharacterTeamR29==b.CharacterTeamR29; }
        public static bool Ordinary(Combatant actor)
        {
            var skills=actor!=null?actor.GetComponent<BradazaCharacterSkillsR29>():null;
            // True only for a non-player, non-summoned unit whose profile marks it ordinary and
            // that is not a boss, elite, commander candidate, damage-modified unit or hero summon;
            // a missing skills component or profile makes it false.
            return actor!=null&&!actor.GetComponent<PlayerMotor>()&&skills!=null&&skills.Profile!=null&&skills.Profile.ordinaryUnit&&!skills.IsSummonedR30&&actor.GetComponent<IIncomingDamageModifier>()==null&&!Boss(actor)&&actor.GetComponent<BradazaControlPolicyR31>()?.elite!=true&&!skills.Profile.commanderCandidate&&actor.GetComponent<BradazaHeroSummonR31>()==null;
        }
        public static bool Boss(Combatant actor)
        {
            if(actor==null)return false;
            // A damage modifier marks a boss before anything else is checked, and a control
            // policy's flag then overrides the NPC id list.
            if(actor.GetComponent<IIncomingDamageModifier>()!=null)return true;
            var policy=actor.GetComponent<BradazaControlPolicyR31>();
            if(policy!=null)return policy.boss;
            var npc=actor.GetComponent<BradazaCharacterNpcR27>();
            return npc!=null&&npc.CharacterId is "K01" or "K02" or "K03" or "K04" or "K05" or "K06" or "E03" or "K55";
        }
        public static bool LineOfSight(Combatant a, Combatant b) { return BradazaTargetingR3115.LineOfSight(a, b); }
        public static Combatant Pick(Vector2 point, Combatant exclude=null) { return BradazaTargetingR3115.Pick(point,exclude,-5); }
        public static bool Ground(Ray ray, Transform self, out RaycastHit surface)
        {
            surface=default;float best=float.PositiveInfinity;
            // Keeps the nearest hit that belongs neither to self nor to any combatant, so
            // characters never count as ground.
            foreach(var h in Physics.RaycastAll(ray,500,~0,QueryTriggerInteraction.Ignore))
            {
                var c=h.collider;
                if(c.transform.IsChildOf(self)||c.GetComponentInParent<Combatant>()!=null||h.distance>=best)continue;
                surface=h;best=h.distance;
            }
            // Fails when nothing qualified or when the nearest surface is steeper than 45 degrees.
            return !float.IsPositiveInfinity(best)&&Vector3.Angle(surface.normal,Vector3.up)<=45;
        }
        public static bool SafeTeleport(Combatant actor,Vector3 destination,float range)
        {
            var controller=actor.GetComponent<CharacterController>();
            // The extra 0.02 keeps a destination at exactly the maximum range from being rejected
            // because of float error.
            if(controller==null||actor.IsRooted||Distance(actor.transform.position,destination)>range+.02f)return false;
            if(Mathf.Abs(destination.y-actor.transform.position.y)>1.25f)return false;
            Vector3 origin=actor.transform.position+controller.center,target=destination+controller.center;
            // The capsule is 0.02 thinner than the controller (at least 0.08) so that surfaces it
            // is only touching do not count; half is the offset from the centre to each end
            // sphere.
            float radius=Mathf.Max(.08f,controller.radius-.02f),half=Mathf.Max(0,controller.height*.5f-controller.radius);
            foreach(var collider in Physics.OverlapCapsule(target+Vector3.up*half,target-Vector3.up*half,radius,~0,QueryTriggerInteraction.Ignore))
                if(!collider.transform.IsChildOf(actor.transform))return false;
            Vector3 delta=target-origin;
            // Sweeps along the straight path, and any collider that is not part of the actor
            // blocks the teleport.
            foreach(var hit in Physics.CapsuleCastAll(origin+Vector3.up*half,origin-Vector3.up*half,radius,delta.normalized,delta.magnitude,~0,QueryTriggerInteraction.Ignore))
                if(!hit.collider.transform.IsChildOf(actor.transform))return false;
            // Ground is sampled at least every 0.5 units and at no fewer than three points: a
            // 2.3-unit move gives steps=5, so six points are checked at fractions 0, 0.2 and so on
            // up to 1.
            int steps=Mathf.Max(2,Mathf.CeilToInt(Distance(actor.transform.position,destination)/.5f));
            for(int i=0;i<=steps;i++)
            {
                Vector3 pathPoint=Vector3.Lerp(actor.transform.position,destination,i/(float)steps);
                // Each probe starts 1.2 units above the path point, and the ground it finds must
                // lie within 1.2 units of that point's height.
                if(!Ground(new Ray(pathPoint+Vector3.up*1.2f,Vector3.down),actor.transform,out var surface)||Mathf.Abs(surface.point.y-pathPoint.y)>1.2f)return false;
            }
            return true;
        }
        /// <summary>
        /// A boss's slow amount is capped at 0.15, while the other effects below are skipped for
        /// bosses entirely.
        /// </summary>
        public static void Slow(Combatant target,float amount,float seconds) { target.ApplySlow(Boss(target)?Mathf.Min(.15f,amount):amount,seconds); }
        public static void Root(Combatant target,float seconds) { if(!Boss(target)) target.ApplyRoot(seconds); }
        public static void Stun(Combatant target,float seconds) { if(!Boss(target)) target.ApplyStun(seconds); }
        public static void Fear(Combatant target,Vector3 origin,float seconds) { if(!Boss(target)) target.ApplyFear(origin,seconds); }
    }
}
