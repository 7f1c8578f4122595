/*
 * Drives a commander's Animator from movement, weapon, action, rage and death calls, and picks the
 * visual prefab for dragon heroes. Movement and actions share one timer: PlayAction cross-fades
 * into a numbered state and sets actionUntil, and Update returns to the sword or bow movement
 * state once that time passes, unless the commander is dead. For example, a 1 s clip given a
 * duration of 0.5 s plays at ActionSpeed 2, and for index 0 movement resumes 0.58 s later. Rage
 * swaps each child renderer's shared materials for tinted copies that are built on first use. The
 * static dragon helper maps hero ids to a variant name, loads a matching Resources prefab, and
 * falls back to the hero's own VisualPrefab.
 */
using Bradaza.Combat;
using UnityEngine;
namespace Bradaza.Player { [DisallowMultipleComponent][RequireComponent(typeof(Animator))] public sealed class BradazaCommanderAnimationsR10:MonoBehaviour{[SerializeField]Transform arrowPoint;[SerializeField]AnimationClip[] actionClips;Animator animator;Combatant actor;Renderer[] renderers;Material[][] normalMaterials,rageMaterials;static readonly string[] States={"BowAttack","SwordAttackA","SwordAttackB","Pin","Rage","DrawSword","DrawBow","RageAttack"};bool sword,dead,red;float actionUntil;public Vector3 ArrowPoint=>arrowPoint!=null?arrowPoint.position:transform.position+Vector3.up*1.3f;void Awake(){animator=GetComponent<Animator>();actor=GetComponentInParent<Combatant>();renderers=GetComponentsInChildren<Renderer>(true);}void Update(){if(animator==null)return;animator.speed=actor!=null&&actor.IsFrozen?0:1;if(actionUntil>0&&Time.time>=actionUntil&&!dead){actionUntil=0;Movement();}}public void SetMovement(Vector3 velocity,float maxSpeed){if(animator==null||dead)return;velocity.y=0;float signed=velocity.magnitude/Mathf.Max(.1f,maxSpeed);animator.SetFloat("SignedSpeed",Mathf.Clamp01(signed),.08f,Time.deltaTime);animator.SetFloat("MovementSpeed",signed<.03f?1:Mathf.Clamp(signed,.1f,1.5f));}public void SetSword(bool value){sword=value;if(actionUntil<=Time.time&&!dead)Movement();}public void PlayAction(int index,float duration){ if(animator==null||dead||index<0||index>=States.Length||actionClips==null||actionClips[index]==null)return;duration=Mathf.Max(.05f,duration);animator.SetFloat("ActionSpeed",actionClips[index].length/duration);animator.CrossFadeInFixedTime("Base Layer."+States[index],.045f,0,0);actionUntil=Time.time+duration+(index==0?.08f:0);}void Movement(){ if(animator!=null&&animator.isActiveAndEnabled)animator.CrossFadeInFixedTime("Base Layer."+(sword?"SwordMovement":"BowMovement"),.1f,0); }public void SetRage(bool value){ if(red==value)return;if(value)PrepareRageMaterials();red=value;if(renderers==null||normalMaterials==null)return;for(int index=0;index<renderers.Length;index++)if(renderers[index]!=null)renderers[index].sharedMaterials=value?rageMaterials[index]:normalMaterials[index]; }
/// <summary>
/// Copies of each shared material are built once and cached next to the originals, indexed by
/// renderer and then by slot, so later SetRage calls swap arrays without allocating again; null
/// renderers and null slots stay null. Each copy gets a fixed tint that keeps the source alpha,
/// plus white-textured emission where the shader has it. OnDestroy restores the originals before
/// destroying the copies created here. SetDead clears any pending action, resets the weapon to bow
/// on revival, and plays the death state for the current weapon from its start; if the Animator is
/// unusable, it only updates the flags.
/// </summary>
void PrepareRageMaterials(){ if(rageMaterials!=null)return; if(renderers==null)renderers=GetComponentsInChildren<Renderer>(true); normalMaterials=new Material[renderers.Length][]; rageMaterials=new Material[renderers.Length][]; for(int rendererIndex=0;rendererIndex<renderers.Length;rendererIndex++){ if(renderers[rendererIndex]==null)continue; normalMaterials[rendererIndex]=renderers[rendererIndex].sharedMaterials; rageMaterials[rendererIndex]=new Material[normalMaterials[rendererIndex].Length]; for(int materialIndex=0;materialIndex<normalMaterials[rendererIndex].Length;materialIndex++){ Material source=normalMaterials[rendererIndex][materialIndex]; if(source==null)continue; Material material=new Material(source){name=source.name+"_Rage_Runtime_R14"}; if(material.HasProperty("_BaseColor"))material.SetColor("_BaseColor",new Color(1,.08f,.04f,source.GetColor("_BaseColor").a)); if(material.HasProperty("_Color"))material.SetColor("_Color",new Color(1,.08f,.04f,source.GetColor("_Color").a)); if(material.HasProperty("_EmissionColor")){material.EnableKeyword("_EMISSION");material.SetColor("_EmissionColor",new Color(.85f,.015f,.005f));if(material.HasProperty("_EmissionMap"))material.SetTexture("_EmissionMap",Texture2D.whiteTexture);} rageMaterials[rendererIndex][materialIndex]=material; } } } void OnDisable(){SetRage(false);} void OnDestroy(){SetRage(false);if(rageMaterials==null)return;foreach(Material[] row in rageMaterials)if(row!=null)foreach(Material material in row)if(material!=null)Destroy(material);}  public void CancelAction(){actionUntil=0;if(!dead)Movement();}public void SetDead(bool value){dead=value;actionUntil=0;if(!value)sword=false;SetRage(false);if(animator==null)animator=GetComponent<Animator>();if(animator==null||!animator.isActiveAndEnabled||animator.runtimeAnimatorController==null)return;animator.speed=1;if(value)animator.Play("Base Layer."+(sword?"SwordDeath":"BowDeath"),0,0);else Movement();}public void Configure(Transform point,AnimationClip[] clips){arrowPoint=point;actionClips=clips;} }
public static class BradazaDragonAppearanceR7620
{
    /// <summary>
    /// Name given by CreateVisual to the native model it instantiates inside the wrapper root.
    /// </summary>
    public const string ModelRootName="R7620_SourceModel";

    public static string Variant(string id)
    {
        // Accepts both the prefixed and the unprefixed id for each dragon; any other id, including
        // null, yields null, and callers read that as no dragon variant.
        return id=="R31_NATIVE_FIRE_DRAGON"||id=="NATIVE_FIRE_DRAGON" ? "Red" :
            id=="R31_NATIVE_ICE_DRAGON"||id=="NATIVE_ICE_DRAGON" ? "Blue" :
            id=="R31_VENOM_DRAGON"||id=="VENOM_DRAGON" ? "Black" : null;
    }

    public static GameObject Resolve(HeroDefinition hero)
    {
        if (hero==null)return null;
        string variant=Variant(hero.HeroId);
        if(variant!=null)
        {
            GameObject native=Resources.Load<GameObject>("BradazaNativeDragonsR7620/"+variant);
            if(native)return native;
        }
        return hero.VisualPrefab;
    }

    public static GameObject CreateVisual(HeroDefinition hero,Transform parent)
    {
        GameObject source=Resolve(hero);
        // Non-dragon heroes, and dragons whose resolved prefab has no child named Baza, are
        // instantiated directly; native models are instead placed under a new empty root, and that
        // root is returned.
        if(Variant(hero.HeroId)==null || !IsNativeVisual(source))return UnityEngine.Object.Instantiate(source,parent);
        GameObject root=new GameObject("R7620_DragonVisual");
        root.transform.SetParent(parent,false);
        GameObject model=UnityEngine.Object.Instantiate(source,root.transform,false);
        model.name=ModelRootName;
        return root;
    }

    public static bool IsNativeVisual(GameObject visual)
    {
        if(visual==null)return false;
        // The search includes inactive objects and the root itself.
        Transform[] children=visual.GetComponentsInChildren<Transform>(true);
        for(int index=0;index<children.Length;index++)
            if(children[index].name=="Baza")
                return true;
        return false;
    }
}
}
