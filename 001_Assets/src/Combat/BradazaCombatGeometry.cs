/*
 * Supplies shared combat distance helpers and two short-lived effects on combatants. The distance
 * helpers measure from a point to a combatant's body edge, subtracting an optional body radius.
 * BradazaDisplacement is added to a victim on demand. Push sets its velocity and a 0.45 s window,
 * and LateUpdate then moves the CharacterController while slowing it down. BradazaElectricShockR41
 * creates its own GameObject that owns a dynamic ribbon mesh, a material and a point light. It
 * redraws three jittering ribbons from the origin toward the victim and destroys itself when its
 * lifetime ends or the caster is gone.
 */
using UnityEngine;

namespace Bradaza.Combat
{
    public static class BradazaCombatGeometry
    {
        /// <summary>
        /// Height is zeroed before measuring, then the body radius is subtracted (0 when there is
        /// no ICombatBodyRadius). The result is clamped at 0, so a point inside the radius reads as
        /// touching. Example: a flat gap of 3 with radius 0.5 gives 2.5.
        /// </summary>
        public static float FlatDistanceToBody(Vector3 point,Combatant target)
        {
            Vector3 gap=target.transform.position-point; gap.y=0;
            ICombatBodyRadius body=target.GetComponent<ICombatBodyRadius>();
            return Mathf.Max(0,gap.magnitude-(body!=null?body.CombatBodyRadius:0));
        }
        /// <summary>
        /// Combines the radius-adjusted flat distance with the vertical offset to the target's
        /// pivot as a 3D length. Example: flat 3 and height 4 give 5.
        /// </summary>
        public static float MeleeDistance(Vector3 point,Combatant target)
        {
            float flat=FlatDistanceToBody(point,target), height=target.transform.position.y-point.y;
            return Mathf.Sqrt(flat*flat+height*height);
        }
    }

    /// <summary>
    /// One component is reused per victim, so a new Push overwrites the velocity and restarts the
    /// timer instead of stacking.
    /// </summary>
    public sealed class BradazaDisplacement:MonoBehaviour
    {
        Vector3 velocity; float remaining; CharacterController controller; Combatant actor;
        /// <summary>
        /// Pushes away from origin, or toward it when pull is true, and adds an upward speed. It is
        /// ignored for null or dead victims, victims under impact motion, shockwave-resistant
        /// victims, and victims without an enabled CharacterController.
        /// </summary>
        public static void Push(Combatant victim,Vector3 origin,float speed,float up,bool pull=false)
        {
            if (victim==null || !victim.IsAlive || BradazaImpactMotionR76210.IsActive(victim)) return;
            IShockwaveResistance resistance=victim.GetComponent<IShockwaveResistance>();
            if (resistance!=null && resistance.ResistsShockwave) return;
            CharacterController body=victim.GetComponent<CharacterController>(); if(body==null||!body.enabled) return;
            // Direction is flattened to the ground plane; a victim standing on the origin is
            // pushed along its own forward.
            Vector3 direction=victim.transform.position-origin; direction.y=0; if(direction.sqrMagnitude<0.001f) direction=victim.transform.forward;
            BradazaDisplacement motion=victim.GetComponent<BradazaDisplacement>(); if(motion==null) motion=victim.gameObject.AddComponent<BradazaDisplacement>();
            motion.controller=body;motion.actor=victim;
            // Example: speed 8 and up 2 give 8 units/s outward plus 2 up. Pull flips only the
            // horizontal part.
            motion.velocity=direction.normalized*speed*(pull?-1:1)+Vector3.up*up;
            motion.remaining=.45f;
        }
        void LateUpdate()
        {
            // Impact motion takes precedence and ends the push immediately. The push also stops
            // for good if the actor or its controller goes away mid-push.
            if(remaining<=0)return;
            if(BradazaImpactMotionR76210.IsActive(actor)){remaining=0;return;}
            remaining-=Time.deltaTime;
            if(actor==null||!actor.IsAlive||controller==null||!controller.enabled){remaining=0;return;}
            controller.Move(velocity*Time.deltaTime);
            // Speed decays at 22 units/s², so a purely horizontal 8 units/s push stops after about
            // 0.36 s, inside the 0.45 s window.
            velocity=Vector3.MoveTowards(velocity,Vector3.zero,22f*Time.deltaTime);
        }
    }

    public sealed class BradazaElectricShockR41:MonoBehaviour
    {
        /// <summary>
        /// Each ribbon is a strip of 13 cross-sections with two vertices each. That gives 26
        /// vertices and 12 quads (72 indices) per ribbon, or 78 vertices and 216 indices for all
        /// three.
        /// </summary>
        const int Points=13, Ribbons=3;
        Combatant caster,victim; Vector3 originPoint; Mesh mesh; Material material; Light flash;
        readonly Vector3[] vertices=new Vector3[(Points*2)*Ribbons];
        readonly Vector2[] uvs=new Vector2[(Points*2)*Ribbons];
        readonly Color[] colors=new Color[(Points*2)*Ribbons];
        readonly int[] triangles=new int[((Points-1)*2*3)*Ribbons];
        Color tint; Vector3 lastEnd; float began,lifetime,nextFlicker;
        /// <summary>
        /// Does nothing without a caster. The new object is placed at origin because ribbon
        /// vertices are stored relative to its position.
        /// </summary>
        public static void Play(Combatant caster,Combatant victim,Vector3 origin,Vector3 impact,float seconds=.36f)
        {
            if(caster==null)return;
            GameObject bolt=new GameObject("R41 Ates Buyucusu Elektrik Soku");
            bolt.transform.position=origin;
            bolt.AddComponent<BradazaElectricShockR41>().Begin(caster,victim,origin,impact,seconds);
        }
        void Begin(Combatant owner,Combatant target,Vector3 origin,Vector3 impact,float seconds)
        {
            caster=owner; victim=target; originPoint=origin; lastEnd=impact;
            // Lifetime is clamped to 0.2–1.2 s, so the default 0.36 s stays as is while 5 s
            // becomes 1.2 s.
            tint=new Color(.4f,.78f,1f,1); lifetime=Mathf.Clamp(seconds,.2f,1.2f); began=Time.time;
            Shader shader=Resources.Load<Shader>("BradazaCombatR41/ShockR41");
            // Falls back to a built-in sprite shader. If that is also absent, the object destroys
            // itself before allocating the mesh or material.
            if(shader==null||!shader.isSupported)shader=Shader.Find("Sprites/Default");
            if(shader==null){Destroy(gameObject);return;}
            material=new Material(shader){name="R41 Lightning (runtime)"};
            Texture2D texture=Resources.Load<Texture2D>("BradazaCombatR41/LightningBolt");
            material.mainTexture=texture!=null?texture:Texture2D.whiteTexture;
            mesh=new Mesh{name="R41 Lightning Ribbons"}; mesh.MarkDynamic();
            MeshFilter filter=gameObject.AddComponent<MeshFilter>(); filter.sharedMesh=mesh;
            MeshRenderer renderer=gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial=material;
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false; renderer.sortingOrder=30;
            // The light is parented without keeping world position; Update then moves it to the
            // bolt's end point every frame.
            GameObject lightObject=new GameObject("Impact Flash",typeof(Light)); lightObject.transform.SetParent(transform,false);
            flash=lightObject.GetComponent<Light>(); flash.type=LightType.Point; flash.color=tint; flash.range=5; flash.shadows=LightShadows.None;
            Draw();
        }
        void Update()
        {
            // The victim dying does not end the effect: the bolt stays pinned to the last known
            // end point until lifetime runs out.
            if(caster==null || !caster.IsAlive || Time.time-began>=lifetime){Destroy(gameObject);return;}
            // Redraws about 28 times per second, so the flicker rate does not depend on frame
            // rate.
            if(Time.time>=nextFlicker){nextFlicker=Time.time+.035f;Draw();}
            // Light intensity falls linearly from 3 to 0 over the lifetime.
            if(flash!=null){flash.transform.position=lastEnd;flash.intensity=3*(1-Mathf.Clamp01((Time.time-began)/lifetime));}
        }
        void Draw()
        {
            if(mesh==null)return;
            Vector3 start=originPoint;
            if(victim!=null && victim.IsAlive)lastEnd=victim.AimPoint;
            // Below about 0.22 units of length, the caster's forward is used only to orient the
            // side axis; the ribbons still span start to lastEnd.
            Vector3 delta=lastEnd-start; if(delta.sqrMagnitude<.05f)delta=caster.transform.forward;
            Camera main=Camera.main;
            // The side axis is perpendicular to both the bolt and the camera view, so the ribbons
            // face the camera. The fallbacks cover a bolt parallel to the view or to the up axis.
            Vector3 side=Vector3.Cross(delta.normalized,main!=null?main.transform.forward:Vector3.up);
            if(side.sqrMagnitude<.01f)side=Vector3.Cross(delta.normalized,Vector3.up);
            if(side.sqrMagnitude<.01f)side=Vector3.right;
            side.Normalize();
            // Alpha follows 1 − t², staying bright early and dropping fast near the end. At half
            // the lifetime it is 0.75.
            float age=1-Mathf.Pow(Mathf.Clamp01((Time.time-began)/lifetime),2);
            // Branch offset is 18% of the bolt length, capped at 1.2. Example: 4 units gives 0.72,
            // and 10 units gives 1.2.
            float reach=Mathf.Min(1.2f,delta.magnitude*.18f);
            Ribbon(0,start,lastEnd,side,.22f,.23f,0,age);
            // The two branches run from 43%→70% and 68%→90% along the bolt. They bend to opposite
            // sides and slightly upward, and are thinner and fainter than the main ribbon 0.
            Ribbon(1,Vector3.Lerp(start,lastEnd,.43f),Vector3.Lerp(start,lastEnd,.7f)+side*reach+Vector3.up*.18f,side,.075f,.095f,1.4f,age*.75f);
            Ribbon(2,Vector3.Lerp(start,lastEnd,.68f),Vector3.Lerp(start,lastEnd,.9f)-side*reach+Vector3.up*.12f,side,.06f,.08f,3.1f,age*.7f);
            // Clearing drops the old triangles first, and vertices are assigned before the
            // triangles that index them.
            mesh.Clear(false);mesh.vertices=vertices;mesh.uv=uvs;mesh.colors=colors;mesh.triangles=triangles;mesh.RecalculateBounds();
        }
        void Ribbon(int ribbon,Vector3 start,Vector3 end,Vector3 side,float width,float amplitude,float seed,float alpha)
        {
            int first=ribbon*Points*2;
            for(int p=0;p<Points;p++)
            {
                // The envelope sin(πt) is 0 at both ends and 1 in the middle. It pins the wiggle
                // to the endpoints and narrows the width to 65% at the tips.
                float time=p/(float)(Points-1); float envelope=Mathf.Sin(time*Mathf.PI);
                // Two sine waves with different spatial and time frequencies sum to within ±1.
                // Each ribbon's seed shifts its phase so the ribbons move out of step.
                float swirl=Mathf.Sin(time*31+Time.time*39+seed)*.65f+Mathf.Sin(time*71-Time.time*28+seed*3)*.35f;
                Vector3 center=Vector3.Lerp(start,end,time)+side*(swirl*amplitude*envelope);
                float halfWidth=width*(.65f+.35f*envelope);
                // The object is created unrotated and unscaled, so subtracting its position turns
                // world points into mesh-local ones.
                vertices[first+p*2]=center-side*halfWidth-transform.position;
                vertices[first+p*2+1]=center+side*halfWidth-transform.position;
                uvs[first+p*2]=new Vector2(0,time);uvs[first+p*2+1]=new Vector2(1,time);
                // The main ribbon is blended 60% toward white and the branches 25%.
                Color c=Color.Lerp(tint,Color.white,ribbon==0?.6f:.25f);c.a=alpha;colors[first+p*2]=c;colors[first+p*2+1]=c;
            }
            int firstTri=ribbon*(Points-1)*6;
            for(int p=0;p<Points-1;p++)
            {
                // Each quad joins cross-section i,i+1 to i+2,i+3 with two triangles of matching
                // winding.
                int i=first+p*2,t=firstTri+p*6;
                triangles[t]=i;triangles[t+1]=i+1;triangles[t+2]=i+2;
                triangles[t+3]=i+2;triangles[t+4]=i+1;triangles[t+5]=i+3;
            }
        }
        /// <summary>
        /// The runtime mesh and material are not owned by the GameObject, so they are released here
        /// explicitly.
        /// </summary>
        void OnDestroy()
        {
            if(mesh!=null)Destroy(mesh);
            if(material!=null)Destroy(material);
        }
    }
}
