/*
 * Uses child LineRenderers that share one runtime material: a dark outline, a tinted ring and four
 * arrows. Show sets the target and tint, builds the renderers on first use and draws at once.
 * LateUpdate resizes the ring every frame to keep a minimum on-screen size. It re-samples the
 * ground under the ring at most every 0.06 seconds and shifts the cached points by the actor's
 * movement in between.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Bradaza.Combat
{
    /// <summary>
    /// Seçili karakterin etrafında zemine oturan, köşe okları olan bir
    /// hedef halkası çizer.
    /// </summary>
    public sealed class BradazaTargetRingR3115:MonoBehaviour
    {
        /// <summary>
        /// The arrows read points[i*16], which lines up with their quarter-turn angles only while
        /// this value is 64.
        /// </summary>
        private const int Segments=64;
        private LineRenderer ring,outline;
        private readonly LineRenderer[] brackets=new LineRenderer[4];
        private readonly Vector3[] points=new Vector3[Segments];
        /// <summary>
        /// Fixed buffer for non-allocating raycasts. When it fills, GroundPoint falls back to an
        /// allocating cast.
        /// </summary>
        private readonly RaycastHit[] groundHits=new RaycastHit[24];
        private Material material;
        private Combatant actor;
        private Color color;
        /// <summary>
        /// A cachedRadius below zero forces a ground re-sample on the next LateUpdate.
        /// </summary>
        private float nextGroundRefresh,cachedRadius=-1f;
        private Vector3 cachedCenter;

        public void Show(Combatant target,Color tint)
        {
            // A new target forces an immediate re-sample instead of reusing ground points from the
            // previous actor.
            if(actor!=target){nextGroundRefresh=0f;cachedRadius=-1f;}
            actor=target;color=tint;color.a=1f;
            // If no shader or material can be found, Build fails and ring stays null, so a later
            // Show tries again.
            if(ring==null&&!Build())return;
            // Calling LateUpdate directly places the ring in this frame instead of the next one.
            gameObject.SetActive(target!=null);LateUpdate();
        }

        /// <summary>
        /// Tries the material sources in order: a resource shader, then a copy of a resource
        /// material, then the built-in Sprites/Default shader.
        /// </summary>
        private bool Build()
        {
            var urpShader=Resources.Load<Shader>("Targeting/BradazaTargetRingR3117");
            var legacyMaterial=Resources.Load<Material>("Targeting/LandingMarker");
            if(urpShader!=null)material=new Material(urpShader);
            else if(legacyMaterial!=null)material=new Material(legacyMaterial);
            else
            {
                urpShader=Shader.Find("Sprites/Default");
                if(urpShader==null)return false;
                material=new Material(urpShader);
            }
            material.name="Bradaza_TargetRing_R3117_Runtime";
            if(material.HasProperty("_Color"))material.SetColor("_Color",Color.white);
            // Sorting orders 0, 1 and 2 draw the outline beneath the ring, with the arrows on top.
            outline=CreateLine("Koyu Kontur",Segments,true,0);
            ring=CreateLine("Hedef Halkasi",Segments,true,1);
            for(int i=0;i<brackets.Length;i++)
                brackets[i]=CreateLine("Hedef Oku "+i,3,false,2);
            return true;
        }

        private LineRenderer CreateLine(string label,int count,bool loop,int order)
        {
            var holder=new GameObject(label,typeof(LineRenderer));
            holder.transform.SetParent(transform,false);
            var line=holder.GetComponent<LineRenderer>();
            line.sharedMaterial=material;line.useWorldSpace=true;
            line.loop=loop;line.positionCount=count;
            line.sortingOrder=order;line.numCornerVertices=3;
            line.numCapVertices=3;
            line.shadowCastingMode=ShadowCastingMode.Off;
            line.receiveShadows=false;return line;
        }

        private void LateUpdate()
        {
            if(ring==null)return;
            // Hidden while the actor is dead, inactive or not renderable under vision rules. Only
            // the renderers are disabled, so the ring returns when the actor becomes visible
            // again.
            bool show=actor!=null&&actor.IsAlive&&actor.gameObject.activeInHierarchy&&
                      BradazaVisionRulesR762.CanRenderActor(actor);
            ring.enabled=outline.enabled=show;
            foreach(var bracket in brackets)
                if(bracket!=null)bracket.enabled=show;
            if(!show)return;
            Vector3 center=actor.transform.position;
            // World size of one screen pixel at the actor's depth, defaulting to 0.025 when there
            // is no usable main camera. Example: a perspective camera with a 60 degree field of
            // view, 1080 pixels tall, 20 units away gives 2*20*tan30/1080, about 0.0214.
            float pixelWorldSize=0.025f;var camera=Camera.main;
            if(camera!=null&&camera.pixelHeight>0)
            {
                float viewDistance=Mathf.Max(.1f,Vector3.Dot(center-
                                   camera.transform.position,camera.transform.forward));
                pixelWorldSize=camera.orthographic
                    ?2f*camera.orthographicSize/camera.pixelHeight
                    :2f*viewDistance*Mathf.Tan(camera.fieldOfView*.5f*
                                               Mathf.Deg2Rad)/camera.pixelHeight;
            }
            // Body radius plus 0.25, at least 0.7, and at least 22 screen pixels, so the ring
            // stays visible when zoomed out.
            float radius=Mathf.Max(Mathf.Max(.7f,
                                  BradazaTargetingR3115.BodyRadius(actor)+.25f),
                                  pixelWorldSize*22f);
            // About 3 pixels, kept within 0.075..0.35 world units. The outline is about 2 pixels
            // wider, so it shows as a dark border.
            float width=Mathf.Clamp(pixelWorldSize*3f,.075f,.35f);
            ring.widthMultiplier=width;
            outline.widthMultiplier=width+
                                    Mathf.Clamp(pixelWorldSize*2f,.04f,.18f);
            ring.startColor=ring.endColor=color;
            outline.startColor=outline.endColor=
                                new Color(.025f,.018f,.012f,1f);
            // Limits raycasting all 64 points to once per 0.06 unscaled seconds, so sampling
            // continues while game time is paused. A changed radius takes effect only at the next
            // sample.
            if(Time.unscaledTime>=nextGroundRefresh||cachedRadius<0f)
            {
                nextGroundRefresh=Time.unscaledTime+.06f;cachedCenter=center;
                cachedRadius=radius;
                for(int i=0;i<Segments;i++)
                {float angle=i*Mathf.PI*2f/Segments;
                    Vector3 candidate=center+new Vector3(Mathf.Cos(angle),0f,
                        Mathf.Sin(angle))*radius;
                    points[i]=GroundPoint(candidate,center.y);}
            }
            // Between samples the cached points move with the actor's displacement. Ground height
            // catches up only at the next sample.
            Vector3 actorOffset=center-cachedCenter;
            for(int i=0;i<Segments;i++)
            {
                Vector3 point=points[i]+actorOffset;
                outline.SetPosition(i,point);
                // Raising the ring 0.012 above the outline keeps it drawn over the border on the
                // same surface.
                ring.SetPosition(i,point+Vector3.up*.012f);
            }
            for(int i=0;i<brackets.Length;i++)
            {
                float angle=i*Mathf.PI*.5f;
                Vector3 radial=new Vector3(Mathf.Cos(angle),0f,Mathf.Sin(angle));
                Vector3 tangent=new Vector3(-radial.z,0f,radial.x);
                // Each tip sits on the ring point at its quarter angle, pushed outward by 0.8 of
                // the width and raised 0.03. The two arms spread outward and sideways, forming a V
                // that points at the ring.
                Vector3 tip=points[i*16]+actorOffset+radial*(width*.8f)+
                            Vector3.up*.03f;
                float arm=Mathf.Max(.18f,pixelWorldSize*7f);
                var bracket=brackets[i];
                bracket.widthMultiplier=Mathf.Max(.045f,width*.6f);
                bracket.startColor=bracket.endColor=new Color(1f,.96f,.82f,1f);
                bracket.SetPosition(0,tip+radial*arm+
                                    tangent*(arm*.65f));
                bracket.SetPosition(1,tip);
                bracket.SetPosition(2,tip+radial*arm-
                                    tangent*(arm*.65f));
            }
        }

        /// <summary>
        /// Casts down from 1.5 above the actor's height over 7 units, excluding layer 2 and trigger
        /// colliders.
        /// </summary>
        private Vector3 GroundPoint(Vector3 point,float actorHeight)
        {
            var ray=new Ray(new Vector3(point.x,actorHeight+1.5f,point.z),
                            Vector3.down);
            int count=Physics.RaycastNonAlloc(ray,groundHits,7f,
                                              ~(1<<2),QueryTriggerInteraction.Ignore);
            RaycastHit[] hits=groundHits;
            // RaycastNonAlloc results are unordered, so a full buffer may have dropped the nearest
            // hit. The cast is therefore repeated with RaycastAll.
            if(count==groundHits.Length)
            {
                hits=Physics.RaycastAll(ray,7f,~(1<<2),
                                         QueryTriggerInteraction.Ignore);
                count=hits.Length;
            }
            float bestDistance=float.PositiveInfinity;
            for(int i=0;i<count;i++)
            {
                var hit=hits[i];
                // Skips combatant colliders and surfaces whose normal y is below 0.45 (steeper
                // than about 63 degrees), keeping the nearest remaining hit.
                if(hit.collider==null||
                   hit.collider.GetComponentInParent<Combatant>()!=null||
                   hit.normal.y<.45f||hit.distance>=bestDistance)continue;
                bestDistance=hit.distance;point.y=hit.point.y;
            }
            // With no usable hit the point keeps the actor's height. Either way it is lifted 0.11
            // so the line does not clip into the ground.
            point.y+=.11f;return point;
        }

        /// <summary>
        /// Clearing actor means the next Show always counts as a new target and re-samples the
        /// ground.
        /// </summary>
        public void Hide()
        {actor=null;gameObject.SetActive(false);}
        /// <summary>
        /// The material was created here with new Material, so it is destroyed explicitly. The
        /// child renderers only reference it.
        /// </summary>
        private void OnDestroy(){if(material!=null)Destroy(material);}
    }
}
