/*
 * Builds and drives fire particles and glowing lines for one enemy. Initialize lazily creates
 * mane, sword and breath particle systems plus a whip trace and an attack telegraph line once both
 * materials are set. Public calls switch these on and off during actions, and LateUpdate makes the
 * whip follow its bones. CopyToR7611 re-points the setup onto a duplicated visual hierarchy.
 * Disabling stops everything and destroys pending impact bursts.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Bradaza.Enemies{public sealed class LungorthinVfx:MonoBehaviour{
[SerializeField] Transform hand,jaw,mane,sword;
[SerializeField] Material fireMaterial,glowMaterial;
[SerializeField] Renderer swordRenderer;
[SerializeField] Transform[] whipBones;
/// <summary>
/// transient holds detached impact roots so StopAllEffects can destroy them before their timed
/// destruction.
/// </summary>
ParticleSystem maneFire,swordFire,breath;LineRenderer whip,telegraph;bool initialized;readonly List<GameObject> transient=new List<GameObject>();
public void Configure(Transform h,Transform j,Transform m,Transform s,Renderer swordSkin,Transform[] originalWhipBones,Material fire,Material glow){hand=h;jaw=j;mane=m;sword=s;swordRenderer=swordSkin;whipBones=originalWhipBones;fireMaterial=fire;glowMaterial=glow;}
/// <summary>
/// Fails with a reason unless both materials have supported shaders and the fire texture is at
/// least 16 pixels on each side. Each anchor is then mapped by sibling path into copiedVisual, and
/// the destination is configured only if all of them resolve and there are at least two whip bones.
/// </summary>
public bool CopyToR7611(LungorthinVfx destination,Transform originalVisual,Transform copiedVisual,out string reason){
 reason=null;
 if(destination==null||fireMaterial==null||glowMaterial==null||fireMaterial.shader==null||glowMaterial.shader==null||!fireMaterial.shader.isSupported||!glowMaterial.shader.isSupported){reason="Lugorid ateş/ışıma materyali veya shader'ı eksik/uyumsuz.";return false;}
 var fireTexture=fireMaterial.HasProperty("_BaseMap")?fireMaterial.GetTexture("_BaseMap"):null;
 if(fireTexture==null&&fireMaterial.HasProperty("_MainTex"))fireTexture=fireMaterial.GetTexture("_MainTex");
 if(fireTexture==null||fireTexture.width<16||fireTexture.height<16){reason="Lugorid ateş atlası eksik veya varsayılan boş doku (_BaseMap/_MainTex).";return false;}
 var h=LungorthinRigMapR7611.Remap(hand,originalVisual,copiedVisual);var j=LungorthinRigMapR7611.Remap(jaw,originalVisual,copiedVisual);var m=LungorthinRigMapR7611.Remap(mane,originalVisual,copiedVisual);var s=LungorthinRigMapR7611.Remap(sword,originalVisual,copiedVisual);
 var sw=swordRenderer!=null?LungorthinRigMapR7611.Remap(swordRenderer.transform,originalVisual,copiedVisual):null;
 var rig=new Transform[whipBones!=null?whipBones.Length:0];for(int i=0;i<rig.Length;i++){rig[i]=LungorthinRigMapR7611.Remap(whipBones[i],originalVisual,copiedVisual);if(rig[i]==null){reason="Lugorid kırbaç kemiği eksik: "+i;return false;}}
 if(h==null||j==null||m==null||s==null||sw==null||rig.Length<2){reason="Lugorid el/ağız/yele/kılıç/kırbaç görsel bağlantısı eksik.";return false;}
 destination.Configure(h,j,m,s,sw.GetComponent<Renderer>(),rig,fireMaterial,glowMaterial);return true;
}
void Start(){Initialize();}
public bool ValidateR7611(out string reason){Initialize();bool ok=initialized&&maneFire!=null&&swordFire!=null&&breath!=null&&whip!=null&&whip.positionCount>=2&&telegraph!=null;reason=ok?null:"Lugorid özgün ateş/kırbaç efektleri hazırlanamadı.";return ok;}
/// <summary>
/// The flag is set only after the material check, so a call before materials are configured returns
/// early and a later call still builds everything.
/// </summary>
void Initialize(){if(initialized||fireMaterial==null||glowMaterial==null)return;initialized=true;
 maneFire=Particles("Mane_Fire",mane,0.9f,1.5f,1.8f,24f);swordFire=Particles("Sword_Fire",sword,0.65f,0.9f,1.2f,20f);
 var swordShape=swordFire.shape;swordShape.shapeType=ParticleSystemShapeType.Box;swordShape.scale=new Vector3(0.25f,0.25f,3f);breath=Particles("Breath_Fire",jaw,0.55f,2.2f,40f,160f);
 var shape=breath.shape;shape.shapeType=ParticleSystemShapeType.Cone;shape.angle=40f;shape.radius=0.2f;breath.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
 // One whip point per bone, filled in by LateUpdate; both lines stay hidden until Whip or
 // Telegraph enables them.
 whip=Line("Original_Whip_Flame_Trace",0.08f);whip.positionCount=whipBones!=null?whipBones.Length:0;whip.enabled=false;telegraph=Line("Attack_Telegraph",0.07f);telegraph.enabled=false;maneFire.Play();swordFire.Play();}
ParticleSystem Particles(string label,Transform anchor,float lifetime,float size,float speed,float rate){
 // Built inactive so the system is configured before it activates; without an anchor it attaches
 // to this object.
 var go=new GameObject(label);go.SetActive(false);go.transform.SetParent(anchor!=null?anchor:transform,false);var p=go.AddComponent<ParticleSystem>();
 // World simulation space leaves particles behind a moving anchor; lifetime and size vary randomly
 // from 70 and 55 percent of the given values up to those values.
 var main=p.main;main.playOnAwake=false;main.loop=true;main.duration=1f;main.startLifetime=new ParticleSystem.MinMaxCurve(lifetime*0.7f,lifetime);main.startSize=new ParticleSystem.MinMaxCurve(size*0.55f,size);main.startSpeed=speed;main.startColor=Color.white;main.maxParticles=180;main.simulationSpace=ParticleSystemSimulationSpace.World;
 var emission=p.emission;emission.rateOverTime=rate;var shape=p.shape;shape.shapeType=ParticleSystemShapeType.Sphere;shape.radius=0.4f;
 var sheet=p.textureSheetAnimation;sheet.enabled=true;sheet.numTilesX=4;sheet.numTilesY=4;sheet.frameOverTime=new ParticleSystem.MinMaxCurve(1f,AnimationCurve.Linear(0,0,1,1));
 // Alpha rises to 0.9 by 12 percent of life and then fades to 0, while colour shifts from white to
 // orange.
 var color=p.colorOverLifetime;color.enabled=true;var g=new Gradient();g.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(new Color(1f,0.55f,0.2f),1f)},new[]{new GradientAlphaKey(0f,0f),new GradientAlphaKey(0.9f,0.12f),new GradientAlphaKey(0f,1f)});color.color=g;
 var r=p.GetComponent<ParticleSystemRenderer>();r.sharedMaterial=fireMaterial;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);go.SetActive(true);return p;
}
LineRenderer Line(string label,float width){
 var go=new GameObject(label);go.transform.SetParent(transform,false);var l=go.AddComponent<LineRenderer>();l.sharedMaterial=glowMaterial;l.useWorldSpace=true;l.widthMultiplier=width;l.numCapVertices=3;l.numCornerVertices=2;l.startColor=new Color(1f,0.55f,0.08f,0.9f);l.endColor=new Color(1f,0.15f,0.01f,0.6f);l.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.receiveShadows=false;return l;
}
/// <summary>
/// Raises mane emission from 24 to 65 per second and start size from 1.5 to 2.7; false restores the
/// values Initialize set.
/// </summary>
public void Ignite(bool enabled){Initialize();if(maneFire==null)return;var e=maneFire.emission;e.rateOverTime=enabled?65f:24f;var m=maneFire.main;m.startSize=enabled?2.7f:1.5f;}
public void Breath(bool enabled,Vector3 direction){Initialize();if(breath==null)return;if(enabled){breath.transform.rotation=Quaternion.LookRotation(direction.normalized,Vector3.up);if(!breath.isPlaying)breath.Play();}else breath.Stop(true,ParticleSystemStopBehavior.StopEmitting);}
public void Whip(Vector3 end,float actionFraction){Initialize();if(whip==null||whipBones==null||whipBones.Length<2)return;whip.enabled=true;}
/// <summary>
/// An arc of 359 or more draws a closed 49-point circle; otherwise 51 points outline a sector that
/// starts and ends at the center. Example arc 90: samples run from -45 to +45 degrees about forward
/// in 1.875-degree steps, all 0.09 above the center height.
/// </summary>
public void Telegraph(Vector3 center,Vector3 forward,float radius,float arc=360f){Initialize();if(telegraph==null)return;telegraph.enabled=true;bool full=arc>=359f;int sampleCount=48;telegraph.positionCount=full?sampleCount+1:sampleCount+3;int index=full?0:1;if(!full)telegraph.SetPosition(0,center+Vector3.up*0.09f);for(int i=0;i<=sampleCount;i++){Vector3 d=Quaternion.AngleAxis(-arc*0.5f+i/(float)sampleCount*arc,Vector3.up)*forward;Vector3 p=center+d*radius;telegraph.SetPosition(i+index,new Vector3(p.x,center.y+0.09f,p.z));}if(!full)telegraph.SetPosition(sampleCount+2,center+Vector3.up*0.09f);}
/// <summary>
/// The unparented root keeps the burst at the impact point, and zero rate leaves only the
/// 32-particle burst. Example radius 4: size 1.4, speed 6, shape radius 1.4. Duration can change
/// here because Particles returns the system stopped.
/// </summary>
public void Burst(Vector3 point,float radius){Initialize();if(fireMaterial==null)return;var root=new GameObject("Lungorthin_Impact");root.transform.position=point+Vector3.up*0.2f;var p=Particles("Burst",root.transform,0.8f,Mathf.Max(0.8f,radius*0.35f),radius*1.5f,0f);var main=p.main;main.loop=false;main.duration=0.1f;p.emission.SetBursts(new[]{new ParticleSystem.Burst(0f,(short)32)});var shape=p.shape;shape.radius=radius*0.35f;p.Play();transient.RemoveAll(x=>x==null);transient.Add(root);Destroy(root,1.5f);}
public void EndAction(){if(whip!=null)whip.enabled=false;if(telegraph!=null)telegraph.enabled=false;if(breath!=null)breath.Stop(true,ParticleSystemStopBehavior.StopEmitting);}
/// <summary>
/// Runs after animation so the whip tracks the bones' final pose; sword flames emit only while the
/// sword renderer is enabled.
/// </summary>
void LateUpdate(){if(whip!=null&&whip.enabled&&whipBones!=null)for(int i=0;i<whipBones.Length;i++)whip.SetPosition(i,whipBones[i].position);if(swordFire!=null){var e=swordFire.emission;e.enabled=swordRenderer!=null&&swordRenderer.enabled;}}
public void StopAllEffects(){EndAction();foreach(var p in new[]{maneFire,swordFire,breath}){if(p!=null)p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);}foreach(var g in transient)if(g!=null)Destroy(g);transient.Clear();}
/// <summary>
/// Pauses only playing systems and resumes only paused ones, so stopped breath stays stopped.
/// </summary>
public void SetPaused(bool paused){foreach(var p in new[]{maneFire,swordFire,breath}){if(p==null)continue;if(paused&&p.isPlaying)p.Pause();else if(!paused&&p.isPaused)p.Play();}}
void OnDisable(){StopAllEffects();}
/// <summary>
/// Resumes only mane and sword fire; breath waits for Breath(true). Before setup, Start builds
/// everything instead.
/// </summary>
void OnEnable(){if(!initialized)return;if(maneFire!=null)maneFire.Play();if(swordFire!=null)swordFire.Play();}
}}
