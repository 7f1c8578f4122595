/*
 * Draws a temporary red ring on the ground around a rooted combatant. Show either extends the end
 * time of a ring already on the actor or creates a child object that builds a 64-point world-space
 * LineRenderer sized from the actor's body radius. Each point is dropped onto the nearest
 * non-combatant surface below it, and the points are rebuilt only when the actor moves. Update
 * destroys the object once the target is gone, dead, unrooted or out of time, and OnDestroy frees
 * the runtime material copy.
 */
using UnityEngine;

namespace Bradaza.Combat {
/// <summary>Temporary red ground ring shown around a rooted combatant.</summary>
public sealed class BradazaCommanderPinFxR10 : MonoBehaviour {
    /// <summary>
    /// Reused buffer for every ground ray; hits beyond 24 are ignored.
    /// </summary>
    readonly RaycastHit[] groundHits=new RaycastHit[24];
    Combatant target;float until,radius;
    LineRenderer ring;
    Material ownedMaterial;
    Vector3 lastPosition;

    public static void Show(Combatant actor,float duration) {
        if(actor==null||duration<=0f||!actor.IsAlive)return;
        var existing=actor.GetComponentInChildren<BradazaCommanderPinFxR10>();
        // Max keeps a shorter later pin from cutting an existing ring short.
        if(existing!=null){existing.until=Mathf.Max(existing.until,Time.time+duration);return;}
        var fx=new GameObject("Gorvakh_PinRing_R10");
        fx.transform.SetParent(actor.transform,false);
        var component=fx.AddComponent<BradazaCommanderPinFxR10>();
        component.target=actor;component.until=Time.time+duration;
        component.BuildRing();
    }

    void BuildRing() {
        var size=target.GetComponent<ICombatBodyRadius>();
        var cc=target.GetComponent<CharacterController>();
        // The radius comes from ICombatBodyRadius if present, otherwise from the
        // CharacterController radius scaled by the larger horizontal scale, otherwise 0.5.
        var actorRadius=size!=null?size.CombatBodyRadius:cc!=null?cc.radius*Mathf.Max(Mathf.Abs(target.transform.lossyScale.x),Mathf.Abs(target.transform.lossyScale.z)):.5f;
        // Adds a 0.35 margin with a 0.75 floor. Example: a body radius of 1 gives a ring of 1.35,
        // and a radius of 0.2 gives 0.75.
        radius=Mathf.Max(.75f,actorRadius+.35f);
        var preferred=Resources.Load<Material>("BradazaCommanderR10/PinRing")??Resources.Load<Material>("Targeting/LandingMarker");
        var shader=preferred==null?Shader.Find("Sprites/Default"):null;
        // With neither a material nor a fallback shader, the object is destroyed and no ring is
        // built. Update's ring null check then skips the geometry refresh.
        if(preferred==null&&shader==null){Destroy(gameObject);return;}
        // A private copy, so the property changes below never touch the loaded asset.
        ownedMaterial=preferred!=null?new Material(preferred):new Material(shader);
        ownedMaterial.name="Commander_PinRed_Runtime_R14";
        // Color and texture are set to white under both common property names, so only the line's
        // own red shows.
        if(ownedMaterial.HasProperty("_Color"))ownedMaterial.SetColor("_Color",Color.white);
        if(ownedMaterial.HasProperty("_BaseColor"))ownedMaterial.SetColor("_BaseColor",Color.white);
        if(ownedMaterial.HasProperty("_MainTex"))ownedMaterial.SetTexture("_MainTex",Texture2D.whiteTexture);
        if(ownedMaterial.HasProperty("_BaseMap"))ownedMaterial.SetTexture("_BaseMap",Texture2D.whiteTexture);
        // World-space vertices keep the ring independent of the actor's scale and tilt.
        ring=gameObject.AddComponent<LineRenderer>();ring.useWorldSpace=true;ring.loop=true;ring.positionCount=64;
        ring.widthMultiplier=.11f;ring.sharedMaterial=ownedMaterial;
        // The ring color is a fixed red.
        ring.startColor=ring.endColor=new Color(1f,.025f,.015f,1f);
        ring.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;ring.receiveShadows=false;
        ring.sortingOrder=75;
        RefreshGeometry();
    }

    void RefreshGeometry()
    {
        lastPosition=target.transform.position;
        for(var i=0;i<ring.positionCount;i++)
        {
            var angle=i*Mathf.PI*2f/ring.positionCount;
            var position=lastPosition+new Vector3(Mathf.Cos(angle)*radius,0f,Mathf.Sin(angle)*radius);
            // Each ray starts 6 units above the ring point and reaches 12 units, which finds
            // ground up to 6 units above or below. It tests all layers and ignores triggers.
            var count=Physics.RaycastNonAlloc(position+Vector3.up*6f,Vector3.down,groundHits,12f,~0,QueryTriggerInteraction.Ignore);
            var best=float.PositiveInfinity;
            for(var j=0;j<count;j++)
            {
                var hit=groundHits[j];
                // Skips hits on any combatant and keeps the closest remaining hit. With no valid
                // hit, the point keeps the actor's height.
                if(hit.collider==null||hit.collider.GetComponentInParent<Combatant>()!=null||hit.distance>=best)continue;
                best=hit.distance;position.y=hit.point.y;
            }
            // Raised 0.12 so the line sits above the surface.
            ring.SetPosition(i,position+Vector3.up*.12f);
        }
    }

    void Update() {
        if(target==null||!target.IsAlive||!target.IsRooted||Time.time>=until){Destroy(gameObject);return;}
        // A squared threshold of 0.0001 means the ring is rebuilt after about 0.01 units of
        // movement.
        if(ring!=null&&(target.transform.position-lastPosition).sqrMagnitude>.0001f)RefreshGeometry();
    }

    void OnDestroy()
    {
        if(ownedMaterial!=null)Destroy(ownedMaterial);
    }
}
}
