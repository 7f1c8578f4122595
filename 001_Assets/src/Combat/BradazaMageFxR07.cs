/*
 * Builds ice-mage visuals from assets loaded through Resources: a meteor or shard projectile, a
 * freeze cage sized to a target's collider, and a one-particle glow flash parented to a cast
 * point. Projectile and Freeze each pass their fresh instance to UseIceMaterial, which swaps the
 * shared material on every skinned mesh when that material asset is found. A missing prefab,
 * material or target makes a method return null or false, or simply do nothing, instead of
 * throwing. Spawned projectiles and flashes are given a timed Destroy, so callers need not clean
 * them up.
 */
using UnityEngine;

namespace Bradaza.Combat
{
    public static class BradazaMageFxR07
    {
        public static GameObject Projectile(bool meteor,Color color)
        {
            var prefab=Resources.Load<GameObject>("BradazaIceMageR07/"+
                (meteor?"Meteor":"Shard"));
            // Returns null when the prefab asset is not found, so callers must check the result
            // before using it.
            if(prefab==null)return null;
            var projectile=UnityEngine.Object.Instantiate(prefab);
            // Passing false selects the IceMesh material rather than the Freeze one.
            UseIceMaterial(projectile,false);
            projectile.name=meteor?"Bradaza_IceMeteor_R07":"Bradaza_IceShard_R07";
            if(meteor)projectile.transform.localScale=Vector3.one*1.6f;
            BradazaElementFx.AttachFrostProjectile(projectile,color);
            // The 30-second timed Destroy caps the projectile's lifetime even if nothing else ever
            // removes it.
            UnityEngine.Object.Destroy(projectile,30f);
            return projectile;
        }

        public static bool Freeze(Transform owner,float duration)
        {
            var prefab=Resources.Load<GameObject>("BradazaIceMageR07/Freeze");
            if(prefab==null||owner==null)return false;
            var collider=owner.GetComponent<Collider>();
            // The cage height follows the collider's world height clamped to 1.2..4.5, so a
            // 6-unit-tall collider gives 4.5; an owner without a collider gets 1.8.
            float height=collider!=null?Mathf.Clamp(collider.bounds.size.y,1.2f,4.5f):1.8f;
            // The cage spawns half its height above the owner's pivot, so a pivot at the feet puts
            // the cage centred on the body.
            var cage=UnityEngine.Object.Instantiate(prefab,
                owner.position+Vector3.up*height*0.5f,Quaternion.identity);
            UseIceMaterial(cage,true);
            // The cage is a little narrower than it is tall: a height of 1.8 gives a scale of
            // about 1.53 x 1.8 x 1.53.
            cage.transform.localScale=new Vector3(height*0.85f,height,height*0.85f);
            // Owner, duration and height go to the freeze visual component; whatever happens to
            // the cage afterwards depends on that component.
            cage.AddComponent<BradazaIceFreezeVisualR07>().Configure(owner,duration,height);
            return true;
        }

        /// <summary>
        /// Only SkinnedMeshRenderers are changed, including those on inactive children because of
        /// the true argument; other renderer types keep their materials.
        /// </summary>
        static void UseIceMaterial(GameObject root,bool freeze)
        {
            var material=Resources.Load<Material>("BradazaBalanceR11/"+
                (freeze?"Freeze":"IceMesh"));
            if(material==null)return;
            foreach(var mesh in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                mesh.sharedMaterial=material;
        }

        // A short, self-cleaning particle accent for the cast animation point.
        public static void CastFlash(Transform tip,float duration)
        {
            if(tip==null)return;
            var material=BradazaElementFx.GetMaterial("Glow");
            if(material==null)return;
            var flash=new GameObject("Staff_Cast_R07");
            // The object stays inactive while the particle system is configured and is only
            // activated and played at the end.
            flash.SetActive(false);
            flash.transform.SetParent(tip,false);
            var particle=flash.AddComponent<ParticleSystem>();
            var main=particle.main;
            main.playOnAwake=false;main.loop=false;
            // Tiny or negative durations are raised to minimums: a duration of 0 gives a system
            // duration of 0.05 and a particle lifetime of 0.1.
            main.duration=Mathf.Max(0.05f,duration);
            main.startLifetime=Mathf.Max(0.1f,duration);
            main.startSpeed=0f;main.startSize=0.42f;
            main.startColor=new Color(0.45f,0.85f,1f,0.85f);
            main.maxParticles=2;
            main.simulationSpace=ParticleSystemSimulationSpace.Local;
            main.scalingMode=ParticleSystemScalingMode.Shape;
            var emission=particle.emission;
            emission.rateOverTime=0f;
            // With no rate-based emission, this single burst at time 0 is the only particle
            // emitted.
            emission.SetBursts(new[]{new ParticleSystem.Burst(0f,1)});
            var shape=particle.shape;shape.enabled=false;
            var size=particle.sizeOverLifetime;size.enabled=true;
            // The particle grows from a quarter of its start size to full size over its lifetime.
            size.size=new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f,.25f,1f,1f));
            var color=particle.colorOverLifetime;color.enabled=true;
            var gradient=new Gradient();
            // The colour stays white while alpha fades from 0.9 to 0; the start colour supplies
            // the blue tint.
            gradient.SetKeys(new[]{new GradientColorKey(Color.white,0f),
                new GradientColorKey(Color.white,1f)},new[]{
                new GradientAlphaKey(0.9f,0f),new GradientAlphaKey(0,1f)});
            color.color=new ParticleSystem.MinMaxGradient(gradient);
            var renderer=particle.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial=material;
            renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            flash.SetActive(true);particle.Play();
            // The object is destroyed 0.2 seconds after the requested duration, giving the last
            // particle time to fade.
            UnityEngine.Object.Destroy(flash,duration+0.2f);
        }
    }
}
