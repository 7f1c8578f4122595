/*
 * Builds short-lived dragon element effects out of meshes, materials and particle systems that are
 * loaded once from Resources and shared by every instance. The public factories call Create, which
 * asks Ready and so triggers the one-time Load, then add mesh parts through Part and emitters
 * through Particles. Each instance then runs on its own in LateUpdate, where it follows its
 * target, animates according to its mode and destroys itself when its time runs out. ResetCache
 * clears the shared cache at subsystem registration, so a new play session loads everything again.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Heroes.R31
{
    public sealed class BradazaDragonElementsFxR76206:MonoBehaviour
    {
        const string Root="BradazaDragonElementsR76206/";
        /// <summary>
        /// Keyed by the texture name, so Part and Particles must pass one of the names created in
        /// Load.
        /// </summary>
        static readonly Dictionary<string,Material> Materials=new();
        [Serializable]sealed class Geometry{public float[] positions,normals,uv;public int[] triangles;}
        static Mesh crystal,rock,disc;
        static bool attempted,ready;
        static string missing;
        public static string Missing{get{return missing??"";}}
        /// <summary>
        /// Load runs at most once per reset, and a failure leaves this false until ResetCache runs.
        /// </summary>
        public static bool Ready{get{Load();return ready;}}
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCache()
        {
            foreach(var material in Materials.Values) if(material!=null) Destroy(material);
            Materials.Clear();if(crystal!=null)Destroy(crystal);if(rock!=null)Destroy(rock);if(disc!=null)Destroy(disc);
            crystal=rock=disc=null;attempted=ready=false;missing=null;
        }
        static void Load()
        {
            // The flag is set before any loading, so a failed attempt is not retried and callers
            // keep getting null effects.
            if(attempted) return;attempted=true;
            try{
                crystal=ReadMesh("CrystalShard");rock=ReadMesh("VolcanicRock");
                string[] names={"Crystal","Lava","Smoke","FireImpact","SnowWave","SnowPrint","SnowFlake"};
                foreach(var n in names)
                {
                    var texture=Resources.Load<Texture2D>(Root+n);
                    var shader=Resources.Load<Shader>("BradazaDragonElementsR76206/ElementSurface");
                    // The message names the resource that is absent, either the texture or the
                    // shared shader, and the catch below stores it in missing.
                    if(texture==null||shader==null) throw new InvalidOperationException(Root+((texture==null)?n:"ElementSurface"));
                    var m=new Material(shader){name="R76206_"+n,mainTexture=texture,hideFlags=HideFlags.HideAndDontSave};
                    // Only SnowFlake and FireImpact use luminance alpha, only Crystal and Lava use
                    // surface lighting, and SnowWave alone gets a gain of 3.
                    m.SetFloat("_LuminanceAlpha",n=="SnowFlake"||n=="FireImpact"?1f:0f);
                    m.SetFloat("_SurfaceLight",n=="Crystal"||n=="Lava"?1f:0f);
                    m.SetFloat("_Gain",n=="SnowWave"?3f:1f);
                    Materials.Add(n,m);
                }
                disc=Disc();ready=true;
            }
            catch(Exception e){missing=e.Message;Debug.LogError("[BRADAZA R76.20.6] Ejderha efekt kaynağı yüklenemedi: "+missing);}
        }
        static Mesh ReadMesh(string name)
        {
            var asset=Resources.Load<TextAsset>(Root+name);if(asset==null) throw new InvalidOperationException(Root+name+".json");
            var g=JsonUtility.FromJson<Geometry>(asset.text);
            // Needs at least three vertices, three floats per vertex for positions and normals,
            // two uv floats per vertex and whole triangles. For example, 12 positions give 4
            // vertices, so uv must hold exactly 8 values.
            if(g==null||g.positions==null||g.positions.Length<9||g.positions.Length%3!=0||g.normals==null||g.normals.Length!=g.positions.Length||g.uv==null||g.uv.Length!=g.positions.Length/3*2||g.triangles==null||g.triangles.Length%3!=0)
                throw new InvalidOperationException(name+": geometri/UV verisi eksik.");
            int vc=g.positions.Length/3;var v=new Vector3[vc];var n=new Vector3[vc];var u=new Vector2[vc];var c=new Color[vc];
            for(int i=0;i<vc;i++)
            {
                v[i]=new Vector3(g.positions[i*3],g.positions[i*3+1],g.positions[i*3+2]);
                n[i]=new Vector3(g.normals[i*3],g.normals[i*3+1],g.normals[i*3+2]);
                u[i]=new Vector2(g.uv[i*2],g.uv[i*2+1]);c[i]=Color.white;
            }
            // Each index is checked against the vertex count before the mesh is built, so bad data
            // throws here and is reported through Load.
            foreach(int t in g.triangles)if(t<0||t>=vc)throw new InvalidOperationException(name+": üçgen indeksi geçersiz.");
            var mesh=new Mesh{name="R76206_"+name,hideFlags=HideFlags.HideAndDontSave,vertices=v,normals=n,uv=u,colors=c,triangles=g.triangles};mesh.RecalculateBounds();return mesh;
        }
        static Mesh Disc()
        {
            // One centre vertex plus 40 rim vertices, and 40 triangles of 3 indices each.
            var v=new Vector3[41];var u=new Vector2[41];var c=new Color[41];var t=new int[120];u[0]=new Vector2(.5f,.5f);c[0]=Color.white;
            for(int i=0;i<40;i++)
            {
                // The rim lies on a unit circle in the XZ plane. The centre has vertex alpha 1 and
                // the rim has 0, so the vertex colour fades toward the edge.
                float a=i*Mathf.PI*2/40;v[i+1]=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a));u[i+1]=new Vector2(v[i+1].x*.5f+.5f,v[i+1].z*.5f+.5f);c[i+1]=new Color(1,1,1,0);
                // The rim index wraps, so for i=39 the triangle is 0, 1, 40 and closes the fan.
                t[i*3]=0;t[i*3+1]=(i+1)%40+1;t[i*3+2]=i+1;
            }
            var m=new Mesh{name="R76206_TexturedFootprint",hideFlags=HideFlags.HideAndDontSave,vertices=v,uv=u,colors=c,triangles=t};m.RecalculateNormals();m.RecalculateBounds();return m;
        }
        /// <summary>
        /// Kept parallel to sizes, so index i in both lists refers to the same part, in the order
        /// Part was called.
        /// </summary>
        readonly List<Transform> pieces=new List<Transform>();
        readonly List<Vector3> sizes=new List<Vector3>();
        Transform follow;float started,seconds;int mode;
        static BradazaDragonElementsFxR76206 Create(string label,Vector3 point,float duration,int style=0)
        {
            // Returns null when resources failed to load, and every factory passes that on. The
            // style selects the animation in Animate: 1 for Bloom and 2 for Armour.
            if(!Ready)return null;var o=new GameObject("R76206_"+label);o.transform.position=point;var e=o.AddComponent<BradazaDragonElementsFxR76206>();e.started=Time.time;e.seconds=duration;e.mode=style;return e;
        }
        Transform Part(string name,Mesh mesh,string texture,Vector3 position,Quaternion rotation,Vector3 size)
        {
            var go=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));go.transform.SetParent(transform,false);
            go.transform.localPosition=position;go.transform.localRotation=rotation;go.transform.localScale=size;
            go.GetComponent<MeshFilter>().sharedMesh=mesh;var r=go.GetComponent<MeshRenderer>();r.sharedMaterial=Materials[texture];r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;
            pieces.Add(go.transform);sizes.Add(size);return go.transform;
        }
        public static GameObject Projectile(Vector3 point,bool ice,float size=1,float lifetime=3)
        {
            var e=Create(ice?"KristalMizrak":"KorKayasi",point,lifetime);if(e==null)return null;
            // The ice shard is pushed back by one size and turned 90 degrees about X. The rock
            // stays at the origin unrotated.
            e.Part("KaynakModel",ice?crystal:rock,ice?"Crystal":"Lava",ice?(Vector3.back*size):Vector3.zero,ice?Quaternion.Euler(90,0,0):Quaternion.identity,Vector3.one*size);
            e.Particles(ice?"SnowFlake":"Smoke",ice?new Color(.65f,.9f,1):new Color(.30f,.22f,.17f),lifetime,.45f,ice?18:12,0,.10f,.30f,ice?.22f:.50f);
            return e.gameObject;
        }
        public static GameObject Bloom(Vector3 point,float radius,float duration=1.1f)
        {
            var e=Create("KristalYukselisi",point,duration,1);if(e==null)return null;
            e.Part("KarIzi",disc,"SnowPrint",Vector3.up*.06f,Quaternion.identity,new Vector3(radius,1,radius));
            for(int i=0;i<14;i++)
            {
                // Stepping by about 2.4 radians and taking the square root of the index spreads
                // the 14 crystals evenly over the disc. Crystal 0 sits at about 0.17 of the radius
                // and crystal 13 at about 0.88, with heights from 1.25 to 2.30.
                float a=i*2.399963f,r=radius*Mathf.Sqrt((i+.5f)/14)*.9f,s=1.25f+(i%4)*.35f;
                e.Part("EXCHRYSTAL_"+i,crystal,"Crystal",new Vector3(Mathf.Cos(a)*r,-.15f,Mathf.Sin(a)*r),Quaternion.Euler((i%3-1)*12,i*71,(i%5-2)*6),new Vector3(s*.9f,s,s*.9f));
            }
            // Animate is called at once so the crystals start almost flat, at 0.04 of their
            // height, before the first rendered frame.
            e.Particles("SnowFlake",new Color(.7f,.9f,1),.12f,.8f,0,30,radius,2,.22f);e.Animate();return e.gameObject;
        }
        public static GameObject SnowWave(Vector3 point,Vector3 direction,float radius)
        {
            var e=Create("KarDalgasi",point,3.5f);if(e==null)return null;
            // Near-zero directions keep the default rotation, because LookRotation needs a usable
            // vector.
            if(direction.sqrMagnitude>.001f)e.transform.rotation=Quaternion.LookRotation(direction);
            e.Part("KarDalgaDokusu",disc,"SnowWave",Vector3.up*.12f,Quaternion.identity,new Vector3(radius,1,1.8f));
            e.Particles("SnowPrint",new Color(.65f,.85f,1),3.2f,.55f,28,0,radius*.75f,1,1.3f);
            e.Particles("SnowFlake",new Color(.7f,.95f,1),3.2f,.6f,32,0,radius*.75f,1,.25f);return e.gameObject;
        }
        public static GameObject Armour(Transform body,float duration)
        {
            if(body==null)return null;var e=Create("BuzZirhi",body.position,duration,2);if(e==null)return null;e.follow=body;
            // Eight crystals are placed 45 degrees apart on a ring of radius 2, each turned to
            // match its angle.
            for(int i=0;i<8;i++){float a=i*Mathf.PI/4;e.Part("KoruyucuKristal_"+i,crystal,"Crystal",new Vector3(Mathf.Cos(a)*2,-.5f,Mathf.Sin(a)*2),Quaternion.Euler(0,-i*45,15),Vector3.one*1.25f);}return e.gameObject;
        }
        public static GameObject Burn(Vector3 point,float radius,float duration)
        {
            var e=Create("VolkanikZemin",point,duration);if(e==null)return null;
            e.Part("LavDokusu",disc,"Lava",Vector3.up*.07f,Quaternion.identity,new Vector3(radius,1,radius));
            e.Particles("Smoke",new Color(.25f,.20f,.16f,.70f),duration,.9f,18,0,radius*.8f,.7f,1.2f);
            var flame=BradazaNativeDragonFxR7620.Field(point,"Red",radius,duration,false);
            // Reparenting keeps the flame where it is in the world and makes it be destroyed
            // together with this effect.
            if(flame!=null)flame.transform.SetParent(e.transform,true);
            return e.gameObject;
        }
        public static GameObject Impact(Vector3 point,bool ice,float radius)
        {
            var e=Create(ice?"BuzKirilmasi":"LavCarpmasi",point,1.3f);if(e==null)return null;
            // Rate is 0, so all output comes from the burst. Fire particles are at least 1.5 in
            // size and grow with the radius.
            e.Particles(ice?"SnowFlake":"FireImpact",ice?new Color(.6f,.9f,1):new Color(1,.5f,.12f),.08f,.85f,0,ice?32:16,radius*.2f,3,ice?.3f:Mathf.Max(1.5f,radius));return e.gameObject;
        }
        void Particles(string texture,Color color,float duration,float lifetime,float rate,int burst,float radius,float speed,float size)
        {
            // Rotating -90 degrees about X points the cone's emission axis along the parent's up.
            var go=new GameObject(texture);go.transform.SetParent(transform,false);go.transform.localRotation=Quaternion.Euler(-90,0,0);
            // The system is stopped and cleared first, because Unity rejects changes to
            // main.duration while a system is playing.
            var p=go.AddComponent<ParticleSystem>();p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            // World simulation leaves emitted particles in place when a followed parent moves. At
            // most 100 particles live at a time.
            var main=p.main;main.playOnAwake=false;main.loop=false;main.duration=Mathf.Max(.1f,duration);main.startLifetime=lifetime;main.startSpeed=speed;main.startSize=size;main.startColor=color;main.startRotation=new ParticleSystem.MinMaxCurve(0,Mathf.PI*2);main.simulationSpace=ParticleSystemSimulationSpace.World;main.maxParticles=100;
            var shape=p.shape;shape.shapeType=ParticleSystemShapeType.Cone;shape.radius=radius;shape.angle=35;
            var emission=p.emission;emission.rateOverTime=rate;if(burst>0)emission.SetBursts(new[]{new ParticleSystem.Burst(0,(short)burst)});
            // Alpha runs from 0.85 to 0.7 at mid-life and then reaches 0, so particles fade out
            // instead of popping.
            var fade=p.colorOverLifetime;fade.enabled=true;var g=new Gradient();g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(.85f,0),new GradientAlphaKey(.7f,.5f),new GradientAlphaKey(0,1)});fade.color=g;
            var r=p.GetComponent<ParticleSystemRenderer>();r.sharedMaterial=Materials[texture];r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;p.Play(true);
        }
        void Animate()
        {
            float age=Time.time-started;if(mode==1){
                // The height grows from 0.04 to 1 over the first 0.25 s and shrinks to 0 over the
                // last 0.22 s. At age 0.125 s it is 0.52.
                float a=Mathf.SmoothStep(.04f,1,age/.25f)*Mathf.Clamp01((seconds-age)/.22f);
                // The loop starts at 1 to skip the first part, which in Bloom is the ground disc,
                // so only the crystals grow.
                for(int i=1;i<pieces.Count;i++)if(pieces[i]!=null)pieces[i].localScale=new Vector3(sizes[i].x,sizes[i].y*a,sizes[i].z);
            }else if(mode==2){transform.localRotation=Quaternion.Euler(0,age*38,0);}
        }
        /// <summary>
        /// Runs after other updates so the effect snaps to the followed transform's final position
        /// each frame. Armour also ends as soon as its body is destroyed.
        /// </summary>
        void LateUpdate(){if(Time.time-started>=seconds||(mode==2&&follow==null)){Destroy(gameObject);return;}if(follow!=null)transform.position=follow.position;Animate();}
    }
}
