/*
 * A bounded-memory A* pathfinder runs over a walkable grid with per-cell elevation and
 * per-direction blocked edges, using stamp arrays and a binary heap that it reuses across
 * searches. StepAllowed applies the movement rules, and Find applies them to each neighbour it
 * expands. A settings MonoBehaviour only forwards its profile and frame-rate calls to the PC
 * graphics settings. A singleton ping badge refreshes four times a second. It draws an overlay
 * showing round-trip latency from bound online delegates, or a local-mode text when nothing is
 * bound.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Moba.R76 {
    // Grid with 8-neighbour A* and a binary heap. Memory is bounded by the grid size.
    public sealed class BradazaMobaPathGridR768 {
        /// <summary>
        /// Open marks walkable cells, BlockedEdges holds one bit per direction index into Dx/Dz,
        /// and Elevation is compared against the rise limit; all are indexed row-major.
        /// </summary>
        public readonly int Width, Height; public readonly bool[] Open; public readonly byte[] BlockedEdges; public readonly float[] Elevation;
        /// <summary>
        /// Both sides must be at least 2 and the cell count at most 1,000,000, and rise is floored
        /// at 0.01. The heap gets four slots per cell because a cell can be pushed again whenever
        /// its cost improves.
        /// </summary>
        public BradazaMobaPathGridR768(int width, int height, float rise) { if(width<2||height<2||(long)width*height>1000000L)throw new ArgumentOutOfRangeException(); Width=width; Height=height; maximumRise=Math.Max(.01f,rise); int count=width*height; Open=new bool[count]; BlockedEdges=new byte[count]; Elevation=new float[count]; costs=new float[count]; parents=new int[count]; visited=new int[count]; closed=new int[count]; heap=new int[count*4]; heapCost=new float[heap.Length]; }
        /// <summary>
        /// Row-major: with Width 10, cell (3,2) is index 23.
        /// </summary>
        public int Index(int x,int z){return z*Width+x;} public bool Inside(int x,int z){return x>=0&&z>=0&&x<Width&&z<Height;}
        /// <summary>
        /// Scans the (2*radius+1)² square and keeps the open cell with the smallest squared offset.
        /// On ties the first one scanned wins, and it returns -1 when no open cell is in range.
        /// </summary>
        public int Nearest(int x,int z,int radius=4){ int best=-1; int distance=int.MaxValue; for(int k=-radius;k<=radius;k++)for(int j=-radius;j<=radius;j++){int a=x+j,b=z+k,d=j*j+k*k; if(d<distance&&Inside(a,b)&&Open[Index(a,b)]){best=Index(a,b);distance=d;}} return best; }
        /// <summary>
        /// Records the block in both directions. With Width 10, from 5 to 6 gives dx=1 and sets bit
        /// 0 on cell 5 and bit 2 on cell 6. Cells that are not neighbours match no direction and
        /// change nothing.
        /// </summary>
        public void BlockEdge(int from,int to){ if(from<0||to<0||from>=Open.Length||to>=Open.Length)return;int dx=to%Width-from%Width,dz=to/Width-from/Width;for(int k=0;k<8;k++){if(Dx[k]==dx&&Dz[k]==dz)BlockedEdges[from]|=(byte)(1<<k);if(Dx[k]==-dx&&Dz[k]==-dz)BlockedEdges[to]|=(byte)(1<<k);}}
        /// <summary>
        /// The allowed rise is scaled by √2 on diagonals, so rise 0.5 allows 0.707. A diagonal also
        /// needs both orthogonal corner steps to be allowed and within the plain rise, which stops
        /// paths cutting corners.
        /// </summary>
        public bool StepAllowed(int from,int to){ if(from<0||to<0||from>=Open.Length||to>=Open.Length||!Open[from]||!Open[to])return false; int dx=Math.Abs(from%Width-to%Width),dz=Math.Abs(from/Width-to/Width);if(dx>1||dz>1||dx+dz==0)return false;for(int k=0;k<8;k++)if(Dx[k]==(to%Width-from%Width)&&Dz[k]==(to/Width-from/Width)&&(BlockedEdges[from]&(1<<k))!=0)return false; float allowed=maximumRise*(dx+dz==2?1.414214f:1f); if(Math.Abs(Elevation[from]-Elevation[to])>allowed)return false; if(dx+dz==2){int a=Index(from%Width,to/Width),b=Index(to%Width,from/Width);if(!StepAllowed(from,a)||!StepAllowed(from,b)||Math.Abs(Elevation[from]-Elevation[a])>maximumRise||Math.Abs(Elevation[from]-Elevation[b])>maximumRise)return false;} return true; }
        /// <summary>
        /// Stale heap entries are skipped by the closed check instead of being removed. The search
        /// stops after budget expansions and returns false, with Expanded holding the count. On
        /// success it walks the parent links back from goal and reverses them. A full heap aborts
        /// with an empty output.
        /// </summary>
        public bool Find(int start,int goal,List<int> output,int budget=12000){ output.Clear(); Expanded=0; heapSize=0; if(start<0||goal<0||start>=Open.Length||goal>=Open.Length||!Open[start]||!Open[goal])return false; int epoch=++stamp; if(epoch==int.MaxValue){Array.Clear(visited,0,visited.Length);Array.Clear(closed,0,closed.Length);stamp=1;} visited[start]=stamp;parents[start]=-1;costs[start]=0;Push(start,Heuristic(start,goal)); while(heapSize>0&&Expanded<budget){int node=Pop();if(closed[node]==stamp)continue;closed[node]=stamp;Expanded++;if(node==goal){int cursor=goal;while(cursor>=0){output.Add(cursor);cursor=parents[cursor];}output.Reverse();return true;} int x=node%Width,z=node/Width;for(int k=0;k<8;k++){int nx=x+Dx[k],nz=z+Dz[k];if(!Inside(nx,nz))continue;int next=Index(nx,nz);if(closed[next]==stamp||!StepAllowed(node,next))continue;float next_cost=costs[node]+(k<4?1f:1.414214f);if(visited[next]==stamp&&next_cost>=costs[next])continue;visited[next]=stamp;parents[next]=node;costs[next]=next_cost;if(!Push(next,next_cost+Heuristic(next,goal))){output.Clear();return false;}}}return false; }
        // Octile distance is admissible for eight-neighbour grid and concentrates search over the actual route.
        private float Heuristic(int a,int b){int dx=Math.Abs(a%Width-b%Width),dz=Math.Abs(a/Width-b/Width);return Math.Max(dx,dz)+(1.414214f-1f)*Math.Min(dx,dz);}
        /// <summary>
        /// Sifts a hole up from the end until the parent's cost is not greater. It returns false
        /// when all heap slots are used.
        /// </summary>
        private bool Push(int node,float value){if(heapSize==heap.Length)return false;int child=heapSize++;while(child>0){int parent=(child-1)/2;if(heapCost[parent]<=value)break;heap[child]=heap[parent];heapCost[child]=heapCost[parent];child=parent;}heap[child]=node;heapCost[child]=value;return true;}
        /// <summary>
        /// Callers must ensure heapSize &gt; 0. It moves the last entry into the root and sifts it
        /// down toward the cheaper child.
        /// </summary>
        private int Pop(){int result=heap[0];int node=heap[--heapSize];float value=heapCost[heapSize];if(heapSize==0)return result;int parent=0;while(parent*2+1<heapSize){int child=parent*2+1;if(child+1<heapSize&&heapCost[child+1]<heapCost[child])child++;if(heapCost[child]>=value)break;heap[parent]=heap[child];heapCost[parent]=heapCost[child];parent=child;}heap[parent]=node;heapCost[parent]=value;return result;}
        /// <summary>
        /// The visited and closed arrays store the search stamp rather than booleans, so each Find
        /// starts fresh without clearing them until the stamp reaches int.MaxValue.
        /// </summary>
        public int Expanded{get;private set;} private readonly float[] costs;private readonly int[] parents,visited,closed,heap;private readonly float[] heapCost;private int stamp,heapSize;private readonly float maximumRise;
        /// <summary>
        /// Indices 0–3 are orthogonal and 4–7 diagonal, and Find relies on k&lt;4 to use cost 1
        /// instead of 1.414214.
        /// </summary>
        private static readonly int[] Dx={1,0,-1,0,1,-1,-1,1},Dz={0,1,0,-1,1,1,-1,-1};
    }

    // Legacy entry points forwarding to the PC graphics settings.
    public sealed class BradazaMobaPerformanceSettingsR76228:MonoBehaviour { public static string ProfileLabel=>Bradaza.PC.BradazaPcGraphicsSettingsR7630.ProfileLabel; public static string FpsLabel=>Bradaza.PC.BradazaPcGraphicsSettingsR7630.FpsLabel; public static bool LowProfile=>ProfileLabel=="DÜŞÜK" || ProfileLabel=="ÇOK DÜŞÜK"; [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)] static void Boot(){Bradaza.PC.BradazaPcGraphicsSettingsR7630.EnsureInstalled();} public static void CycleProfile(){Bradaza.PC.BradazaPcGraphicsSettingsR7630.CycleLegacyProfile();} public static void CycleFps(){Bradaza.PC.BradazaPcGraphicsSettingsR7630.CycleLegacyFps();} }

    // Round-trip latency badge shown during practice matches or exploration.
    [DisallowMultipleComponent]
    public sealed class BradazaMobaPingR76223:MonoBehaviour {
        /// <summary>
        /// These names are used to find existing child objects again before creating new ones.
        /// </summary>
        const string CanvasName="PingCanvasR76224",BadgeName="AgDurumuR76224";
        /// <summary>
        /// These statics live outside any instance, so bindings made before the badge exists still
        /// apply.
        /// </summary>
        static BradazaMobaPingR76223 instance; static Func<bool> readConnected,readClosed; static Func<double> readPing; static bool onlineRequested;
        /// <summary>
        /// Setting nextScan to 0 forces a refresh on the next Update. The reflection overload
        /// accepts only public, non-indexed instance properties of exactly bool or double. A
        /// missing one yields a null delegate, and SetStatus then shows the no-connection text.
        /// </summary>
        [SerializeField] Canvas overlay;[SerializeField] RectTransform badge;[SerializeField] UnityEngine.UI.Text label;float nextScan;int screenWidth,screenHeight;GUIStyle tip; public static void BindOnline(Func<bool> connected,Func<bool> closed,Func<double> pingMilliseconds){readConnected=connected;readClosed=closed;readPing=pingMilliseconds;onlineRequested=true;if(instance!=null)instance.nextScan=0;} public static void BindOnline(object connection){ BindOnline(Reader<bool>(connection,"Connected"),Reader<bool>(connection,"IsClosed"),Reader<double>(connection,"PingMilliseconds")); } static Func<T> Reader<T>(object source,string propertyName){ if(source==null) return null; System.Reflection.PropertyInfo property=source.GetType().GetProperty(propertyName,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public); if(property==null || property.PropertyType!=typeof(T) || property.GetIndexParameters().Length!=0) return null; System.Reflection.MethodInfo getter=property.GetGetMethod(); return getter==null?null:(Func<T>)Delegate.CreateDelegate(typeof(Func<T>),source,getter); } public static void UseLocal(){readConnected=null;readClosed=null;readPing=null;onlineRequested=false;if(instance!=null)instance.nextScan=0;}
        /// <summary>
        /// Clears the statics before any scene loads, so bindings from an earlier play session are
        /// not reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetStatics(){instance=null;readConnected=null;readClosed=null;readPing=null;onlineRequested=false;}
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] static void Boot(){EnsureInstalled();}
        // Destroyed scene components may still be visible in Resources.FindObjectsOfTypeAll; promote only a live scene instance.
        public static void EnsureInstalled(){if(!Application.isPlaying)return;if(instance==null){foreach(BradazaMobaPingR76223 candidate in Resources.FindObjectsOfTypeAll<BradazaMobaPingR76223>()){ if(candidate==null)continue; if(!candidate.gameObject.scene.IsValid())continue; if(instance==null)instance=candidate; else{candidate.enabled=false; if(candidate.overlay!=null)candidate.overlay.enabled=false; Destroy(candidate);} }} if(instance==null)instance=new GameObject("BradazaMobaPingR76223").AddComponent<BradazaMobaPingR76223>(); instance.gameObject.SetActive(true); instance.enabled=true; instance.nextScan=0; instance.Refresh();}
        /// <summary>
        /// A second instance destroys only its component and leaves its GameObject in place. Update
        /// reruns Refresh every 0.25 s of unscaled time, or at once when the screen size changes.
        /// </summary>
        void Awake(){if(instance!=null&&instance!=this){Destroy(this);return;}instance=this; DontDestroyOnLoad(gameObject);}void Update(){if(Time.unscaledTime<nextScan&&screenWidth==Screen.width&&screenHeight==Screen.height)return;nextScan=Time.unscaledTime+.25f;Refresh();}
        void Refresh(){
            // The badge is shown only while this named object exists or exploration is active.
            var roster=GameObject.Find("R768_4v4_Antrenman");
            bool visible = BradazaMobaTravelR76.IsExploringR76 || roster!=null;
            if(!visible){ if(overlay!=null)overlay.enabled=false; return; }
            // Remove the duplicate legacy HUD.
            Transform legacy=roster==null?null:roster.transform.Find("Mac/AgDurumuR76223");
            if(legacy!=null){legacy.gameObject.SetActive(false);Destroy(legacy.gameObject);}
            // The order matters, because Layout and SetStatus dereference the badge and label that
            // EnsureView guarantees.
            EnsureView(); overlay.enabled=true; Layout(); SetStatus();
        }
        // Kept on a sorted overlay canvas.
        void EnsureView(){
            // Reuses a child canvas found by name, or creates one, so repeated calls never stack
            // canvases.
            if(overlay==null){Transform root=transform.Find(CanvasName);if(root==null){GameObject o=new GameObject(CanvasName,typeof(RectTransform),typeof(Canvas));o.transform.SetParent(transform,false);root=o.transform;}overlay=root.GetComponent<Canvas>();if(overlay==null)overlay=root.gameObject.AddComponent<Canvas>();}
            overlay.gameObject.SetActive(true);overlay.renderMode=RenderMode.ScreenSpaceOverlay;overlay.sortingOrder=900;
            if(badge==null){badge=overlay.transform.Find(BadgeName) as RectTransform;if(badge==null){var go=new GameObject(BadgeName,typeof(RectTransform),typeof(UnityEngine.UI.Image));badge=go.GetComponent<RectTransform>();badge.SetParent(overlay.transform,false);}}
            badge.gameObject.SetActive(true);var image=badge.GetComponent<UnityEngine.UI.Image>();if(image==null)image=badge.gameObject.AddComponent<UnityEngine.UI.Image>();image.color=new Color(.025f,.06f,.07f,.94f);image.raycastTarget=false;
            if(label==null){label=badge.GetComponentInChildren<UnityEngine.UI.Text>(true);if(label==null){var go=new GameObject("Ping",typeof(RectTransform),typeof(UnityEngine.UI.Text));go.transform.SetParent(badge,false);label=go.GetComponent<UnityEngine.UI.Text>();}}
            // The label stretches over the badge with 4 px side insets and uses the built-in
            // runtime font.
            label.gameObject.SetActive(true);label.font=Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");label.alignment=TextAnchor.MiddleCenter;label.raycastTarget=false;label.horizontalOverflow=HorizontalWrapMode.Overflow;label.verticalOverflow=VerticalWrapMode.Truncate;var r=label.rectTransform;r.anchorMin=Vector2.zero;r.anchorMax=Vector2.one;r.offsetMin=new Vector2(4,0);r.offsetMax=new Vector2(-4,0);
        }
        void Layout(){
            screenWidth=Screen.width;screenHeight=Screen.height;
            // Scale from a 1920x1080 reference, with minimum sizes so the text stays legible.
            float scale=Mathf.Sqrt(Mathf.Max(1,screenWidth)/1920f*Mathf.Max(1,screenHeight)/1080f);
            // At 1280x720 the scale is 0.667, so the width is max(148, 146.7) = 148, capped at the
            // screen width minus 16.
            float width=Mathf.Min(Mathf.Max(148f,220f*scale),Mathf.Max(1,screenWidth-16));
            float height=Mathf.Min(Mathf.Max(22f,28f*scale),Mathf.Max(1,screenHeight-16));
            // Place right of the screen centre; centre it lower down when it does not fit there.
            float x=screenWidth*.5f+90f*scale+8f,top=65f*scale; if(x+width>screenWidth-8){x=(screenWidth-width)*.5f;top=Mathf.Max(52f,108f*scale);} x=Mathf.Clamp(x,0,Mathf.Max(0,screenWidth-width));top=Mathf.Clamp(top,0,Mathf.Max(0,screenHeight-height));
            // The badge is anchored and pivoted at top-left, so x counts from the left and top
            // counts downward. At 1920x1080 it sits at (1058, 65) with size 220x28 and font size
            // 20.
            badge.anchorMin=badge.anchorMax=new Vector2(0,1);badge.pivot=new Vector2(0,1);badge.anchoredPosition=new Vector2(x,-top);badge.sizeDelta=new Vector2(width,height);label.fontSize=Mathf.Clamp(Mathf.RoundToInt(20f*scale),12,26);
        }
        void SetStatus(){
            // No online session means there is no RTT to show.
            if(!onlineRequested){label.text="PING -- ms · Yerel";label.color=new Color(.72f,.84f,.88f);return;}
            // The defaults make an absent or failing binding read as closed.
            bool connected=false,closed=true;double ping=-1;
            // Closed is read first, and Connected and ping are read only when the earlier checks
            // pass. Any exception falls back to disconnected.
            if(readConnected!=null&&readClosed!=null&&readPing!=null){try{closed=readClosed();connected=!closed&&readConnected();if(connected)ping=readPing();}catch(Exception){connected=false;closed=true;}}
            // Connecting gets its own text so it is not mistaken for a latency reading.
            if(!connected){label.text=closed?"PING · Bağlantı yok":"PING · Bağlanıyor";label.color=new Color(1,.45f,.35f);return;}
            // Treat non-finite values as not yet measured.
            if(double.IsNaN(ping)||double.IsInfinity(ping))ping=-1;
            // Values under 1 ms show "<1", and others are rounded with invariant culture. Green
            // covers up to 60 ms, amber up to 120 ms, and red anything above.
            label.text=ping<0?"PING · Ölçülüyor":"PING "+(ping<1?"<1":Math.Round(ping).ToString(System.Globalization.CultureInfo.InvariantCulture))+" ms";label.color=ping<0?Color.gray:ping<=60?new Color(.4f,1,.65f):ping<=120?new Color(1,.78f,.25f):new Color(1,.35f,.3f);
        }
        // Tooltip explaining the reading while the pointer is over the badge.
        void OnGUI(){
            if(overlay==null||!overlay.enabled||badge==null||!badge.gameObject.activeInHierarchy)return;
            // IMGUI measures y from the top, so it is flipped to the bottom-origin screen space
            // that RectTransformUtility expects. A null camera fits the overlay canvas.
            Vector2 point=new Vector2(Event.current.mousePosition.x,Screen.height-Event.current.mousePosition.y);
            if(!RectTransformUtility.RectangleContainsScreenPoint(badge,point,null))return;
            if(tip==null)tip=new GUIStyle(GUI.skin.box){fontSize=12,wordWrap=true};
            // The 300x48 box sits 22 px below the pointer, and its x is clamped so it stays 6 px
            // inside the screen edges.
            GUI.Box(new Rect(Mathf.Clamp(Event.current.mousePosition.x-150,6,Mathf.Max(6,Screen.width-306)),Event.current.mousePosition.y+22,300,48),
                onlineRequested?"Sunucuya gidiş-dönüş süresi (RTT).\nYeşil ≤60 ms · Sarı ≤120 ms · Kırmızı >120 ms":"Yerel bot antrenmanı: sunucu bağlantısı yok.\n-- ms: ölçüm yok; sıfır gecikme anlamına gelmez.",tip);
        }
        /// <summary>
        /// Releases the singleton slot so EnsureInstalled can promote or create another instance,
        /// and removes the canvas this component built.
        /// </summary>
        void OnDestroy(){if(instance==this)instance=null;if(overlay!=null)Destroy(overlay.gameObject);}
    }
}
