/*
 * Draws a short-lived beam of three additive shaft meshes from the owner's staff anchor, or its
 * aim point, to the target's aim point, with a point light at the target that fades out. Play
 * checks the loaded bank and spawns one object. Begin builds the shafts, their materials and the
 * light. Update re-aims the beam each frame until time runs out or either combatant is gone or
 * dead. OnDestroy then frees the light and the materials.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Heroes.R31
{
    /// <summary>
    /// R77: Solmir's Istari visual.
    /// Stretches the three native shafts from the source bank from the staff to the target, with an impact light.
    /// </summary>
    internal sealed class BradazaSolmirIstariR77 : MonoBehaviour
    {
        Bradaza.Combat.Combatant owner;Bradaza.Combat.Combatant target;Transform staff;
        Material[] materials;Light impactLight;float began,until;

        public static void Play(Bradaza.Combat.Combatant owner, Bradaza.Combat.Combatant target, float seconds)
        {
            if (owner==null||target==null) return;
            var bank=Resources.Load<BradazaWizardSourceBankR76211>("BradazaWizardR76211/SourceBank");
            // Any missing shader, mesh or texture ends the call without creating anything, so
            // later code can index all three slots without checks.
            if (bank==null||bank.additiveShader==null||!bank.additiveShader.isSupported||bank.istariMeshes==null||bank.istariTextures==null||bank.istariMeshes.Length<3||bank.istariTextures.Length<3)return;
            for(int i=0;i<3;i++)if(bank.istariMeshes[i]==null||bank.istariTextures[i]==null)return;
            var go=new GameObject("Bradaza_Solmir_IstariLight_R77");
            go.AddComponent<BradazaSolmirIstariR77>().Begin(owner,target,seconds,bank);
        }

        void Begin(Bradaza.Combat.Combatant source, Bradaza.Combat.Combatant victim, float seconds, BradazaWizardSourceBankR76211 bank)
        {
            // The duration is clamped to between 0.3 and 2 seconds, so a request of 5 seconds
            // lasts 2.
            owner=source;target=victim;began=Time.time;until=began+Mathf.Clamp(seconds,.30f,2.0f);
            Transform root=source.VisualRoot!=null?source.VisualRoot.transform:source.transform;
            // Anchors are tried in this order, and the first name found wins.
            staff=FindAnchor(root,"STAFFFX")??FindAnchor(root,"STAFF_LIGHT")??FindAnchor(root,"STAFF");
            materials=new Material[3];
            for(int i=0;i<3;i++){var go=new GameObject("Native_Istari_Shaft_"+i);go.transform.SetParent(transform,false);go.AddComponent<MeshFilter>().sharedMesh=bank.istariMeshes[i];materials[i]=new Material(bank.additiveShader){name="Solmir_Istari_Source_"+i,mainTexture=bank.istariTextures[i]};var r=go.AddComponent<MeshRenderer>();r.sharedMaterial=materials[i];r.shadowCastingMode=ShadowCastingMode.Off;r.receiveShadows=false;}
            // The light is a separate root object, so the beam's stretched scale never touches it,
            // and it must be destroyed explicitly.
            impactLight=new GameObject("Istari Impact Light",typeof(Light)).GetComponent<Light>();impactLight.type=LightType.Point;impactLight.color=new Color(.82f,.9f,1);impactLight.range=4.2f;impactLight.intensity=3.2f;impactLight.shadows=LightShadows.None;
            UpdateRay();
        }

        /// <summary>
        /// The search is case-insensitive, includes inactive children, and returns the first match
        /// in hierarchy order.
        /// </summary>
        static Transform FindAnchor(Transform root,string name){foreach(var t in root.GetComponentsInChildren<Transform>(true))if(string.Equals(t.name,name,System.StringComparison.OrdinalIgnoreCase))return t;return null;}

        void Update(){if(owner==null||target==null||!owner.IsAlive||!target.IsAlive||Time.time>=until){Destroy(gameObject);return;}UpdateRay();}

        void UpdateRay()
        {
            Vector3 from=staff!=null?staff.position:owner.AimPoint; Vector3 to=target.AimPoint; Vector3 d=to-from; float length=Mathf.Max(.05f,d.magnitude);
            transform.position=from;
            // When the ends nearly coincide, the previous rotation is kept so LookRotation never
            // gets a zero vector.
            if(d.sqrMagnitude>.0001f)transform.rotation=Quaternion.LookRotation(d.normalized,Vector3.up);
            // Width scales with length, clamped between 1 and 3. A length of 10 gives 1.2, and a
            // length of 5 gives 0.6, which is raised to 1.
            float radius=Mathf.Clamp(length*.12f,1f,3f);transform.localScale=new Vector3(radius,radius,length);
            // Intensity falls linearly from 3.2 to 0, so it is 1.6 halfway through the lifetime.
            if(impactLight!=null){impactLight.transform.position=to;impactLight.intensity=3.2f*Mathf.Clamp01((until-Time.time)/Mathf.Max(.01f,until-began));}
        }

        /// <summary>
        /// Each material was created per instance with new Material, so it is destroyed here along
        /// with the light.
        /// </summary>
        void OnDestroy(){if(impactLight!=null)Destroy(impactLight.gameObject);if(materials!=null)foreach(var m in materials)if(m!=null)Destroy(m);}
    }
}
