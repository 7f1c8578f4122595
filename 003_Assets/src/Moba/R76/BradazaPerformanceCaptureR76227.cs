/*
 * Records per-frame performance during a live match and saves it as a CSV and JSON report. F12 or
 * the panel button starts a capture, which runs a 10-second warm-up and then records for up to 60
 * seconds. Each recorded frame writes frame time, FrameTimingManager CPU/GPU times and
 * ProfilerRecorder counters into parallel arrays at index count. Update drives the capture,
 * BeginCapture snapshots the environment into a Report and starts the recorders, and StopCapture
 * averages the samples, disposes the recorders and writes both files. A capture ends early when
 * focus is lost, the match stops, the buffer fills, the component is disabled or the user stops
 * it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using Unity.Profiling;
using Debug = UnityEngine.Debug;

namespace Bradaza.Moba.R76
{
    /// <summary>
    /// Only one instance is tracked through the static field; EnsureInstalled reuses a component
    /// already placed in a scene before creating its own host.
    /// </summary>
    public sealed class BradazaPerformanceCaptureR76227 : MonoBehaviour
    {
        /// <summary>
        /// Serialized with JsonUtility, so only public fields reach the JSON; each mean pairs with
        /// a sample count showing how many frames contributed to it.
        /// </summary>
        [System.Serializable]
        public sealed class Report
        {
            public string schema = "BradazaPerformanceR76227.v1";
            public string cpuGpuNote = "FrameTimingManager CPU değeri saf işlem yükü değildir; ana iş parçacığı, render, GPU, sürücü ve beklemeyi kapsayabilir. CSV CPU/GPU gecikmeli örnektir. ProfilerRecorder sayaçları ayrı sütunlardadır. -1: ölçüm yok.";
            public string utc;
            public string label;
            public string scenario;
            public string buildGuid;
            public string unity;
            public string platform;
            public string os;
            public string cpu;
            public string gpu;
            public string graphicsApi;
            public string quality; public string scene; public string[] roster; public int rosterSeed;
            public int width; public int height; public int processorCount; public int systemMemoryMB; public int graphicsMemoryMB; public int targetFrameRate; public int vSyncCount;
            public bool editor; public bool development; public bool jungleInstalled; public bool completed; public bool focused; public string stopReason;
            public Vector3 cameraPosition; public Vector3 cameraEuler; public Vector3 playerPosition; public float cameraFov;
            /// <summary>
            /// These hold the planned warm-up and recording lengths, not the measured duration; an
            /// early stop leaves them unchanged.
            /// </summary>
            public float matchSecondsAtStart; public float warmupSeconds=WarmupSeconds; public float targetSeconds=RecordSeconds;
            public long peakUnityAllocatedBytes; public long peakProcessWorkingSetBytes;
            public int cpuSamples; public int gpuSamples; public int mainThreadSamples; public int renderThreadSamples; public int gcSamples; public int drawCallSamples; public int batchSamples;
            /// <summary>
            /// A mean stays at -1 when no frame gave a valid value for it, as the note string
            /// states.
            /// </summary>
            public double cpuMeanMs=-1; public double gpuMeanMs=-1; public double mainThreadMeanMs=-1; public double renderThreadMeanMs=-1;
            public double gcAllocatedMeanBytes=-1; public double gcAllocatedPeakBytes=-1;
            public double drawCallsMean=-1; public double batchesMean=-1; public double unattributedWaitEstimateMeanMs=-1;
            public BradazaFrameStatsR76227 frames;
        }

        /// <summary>
        /// At the full 60 seconds, 120000 samples fill only if the average rate exceeds 2000 FPS;
        /// reaching the limit stops the capture early.
        /// </summary>
        private const int Capacity = 120000; private const float WarmupSeconds = 10f, RecordSeconds = 60f;
        private static BradazaPerformanceCaptureR76227 instance;
        /// <summary>
        /// Parallel arrays allocated once with the component, so the per-frame writes allocate
        /// nothing; index i in every array belongs to the same frame.
        /// </summary>
        private readonly float[] frameMs=new float[Capacity],cpuMs=new float[Capacity],gpuMs=new float[Capacity],mainThreadMs=new float[Capacity],renderThreadMs=new float[Capacity],gcAllocatedBytes=new float[Capacity],drawCalls=new float[Capacity],batches=new float[Capacity];
        /// <summary>
        /// One-element buffer, because only the latest frame timing is requested.
        /// </summary>
        private readonly FrameTiming[] timings=new FrameTiming[1];
        /// <summary>
        /// Indexed by the same scenario value as caseLabels, so both arrays must keep the same
        /// order and length.
        /// </summary>
        private readonly string[] cases={"Us","Orman","Koridor_Savasi","Boss_8_Kahraman"};
        private readonly string[] caseLabels={"Üs","Orman","Koridor","8 kahraman/boss"};
        private readonly string[] variantLabels={"A: Önce","B: Sonra"};
        /// <summary>
        /// recordAt marks the end of warm-up and until marks the end of recording, both in unscaled
        /// time. A peakWorkingSetBytes of -1 means the process working set was never read.
        /// </summary>
        private bool visible,recording; private int scenario,variant,count; private float recordAt,until,nextMemory,hudAt,hudTime; private int hudFrames; private ulong lastTimestamp; private string line="F12: ölçüm başlat",notice="",outputDirectory; private long peakUnityBytes,peakWorkingSetBytes=-1;
        private BradazaMobaPracticeR768 match;
        private Report report;
        private ProfilerRecorder mainThreadRecorder,renderThreadRecorder,gcRecorder,drawCallsRecorder,batchesRecorder;
        /// <summary>
        /// Clears the static before scenes load, so a play session that skips domain reload does
        /// not keep a destroyed instance.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] private static void ResetStatic()=>instance=null;
        /// <summary>
        /// Searches every loaded scene, including inactive children, for an existing component;
        /// only when none is found does it create a persistent host that survives scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)] public static void EnsureInstalled(){if(instance!=null)return;for(int scene=0;scene<SceneManager.sceneCount;scene++){var loaded=SceneManager.GetSceneAt(scene);if(!loaded.isLoaded)continue;foreach(var root in loaded.GetRootGameObjects()){var found=root.GetComponentInChildren<BradazaPerformanceCaptureR76227>(true);if(found!=null){instance=found;return;}}}var host=new GameObject("Bradaza_Performance_R76227");instance=host.AddComponent<BradazaPerformanceCaptureR76227>();DontDestroyOnLoad(host);}
        private void Awake()=>outputDirectory=Path.Combine(Application.persistentDataPath,"PerformanceR76227");
        private void Update()
        {
            var keyboard=Keyboard.current;
            if(keyboard!=null&&keyboard.f11Key.wasPressedThisFrame)visible=!visible;
            if(keyboard!=null&&keyboard.f12Key.wasPressedThisFrame){if(recording)StopCapture(false,"Kullanıcı erken durdurdu");else BeginCapture();}
            // The FPS counter runs only while the panel is shown or a capture is active.
            if(!visible&&!recording)return;
            hudTime+=Time.unscaledDeltaTime;hudFrames++;
            // FPS is averaged over windows of about half a second. For example, 30 frames in 0.5 s
            // gives 60 FPS and 16.7 ms. The countdown shows the remaining warm-up, then the
            // remaining recording, rounded up.
            if(Time.unscaledTime>=hudAt){float fps=hudTime>0f?hudFrames/hudTime:0f;line=fps.ToString("F0")+" FPS · "+(fps>0f?(1000f/fps).ToString("F1"):"—")+" ms"+(recording?(Time.unscaledTime<recordAt?" · Isınma ":" · Kayıt ")+Mathf.CeilToInt(Mathf.Max(0f,(Time.unscaledTime<recordAt?recordAt:until)-Time.unscaledTime)).ToString()+" sn":" · F12: kayıt");hudTime=0;hudFrames=0;hudAt=Time.unscaledTime+.5f;}
            if(!recording)return;
            // Focus and match checks also run during warm-up, so a capture can end before any
            // sample is stored.
            if(!Application.isFocused){StopCapture(false,"Oyun odağı kayboldu");return;}
            if(match==null||!match.Live){StopCapture(false,"Maç kapandı veya durdu");return;}
            // Warm-up frames are not stored.
            if(Time.unscaledTime<recordAt)return;
            if(count>=Capacity){StopCapture(false,"Örnek kapasitesi doldu");return;}
            // CPU and GPU default to -1 and are overwritten only when FrameTimingManager reports a
            // new frame.
            frameMs[count]=Time.unscaledDeltaTime*1000f;cpuMs[count]=gpuMs[count]=-1f;
            mainThreadMs[count]=RecorderMilliseconds(mainThreadRecorder);renderThreadMs[count]=RecorderMilliseconds(renderThreadRecorder);gcAllocatedBytes[count]=RecorderValue(gcRecorder);drawCalls[count]=RecorderValue(drawCallsRecorder);batches[count]=RecorderValue(batchesRecorder);
            FrameTimingManager.CaptureFrameTimings();
            // The present timestamp identifies a frame; if it matches the previous one, no new
            // timing arrived and this sample keeps -1 instead of repeating old values.
            if(FrameTimingManager.GetLatestTimings(1,timings)>0&&timings[0].cpuTimePresentCalled!=lastTimestamp)
            {
                lastTimestamp=timings[0].cpuTimePresentCalled;
                // Zero or infinite times count as missing, so they stay -1.
                if(timings[0].cpuFrameTime>0&&!double.IsInfinity(timings[0].cpuFrameTime))cpuMs[count]=(float)timings[0].cpuFrameTime;
                if(timings[0].gpuFrameTime>0&&!double.IsInfinity(timings[0].gpuFrameTime))gpuMs[count]=(float)timings[0].gpuFrameTime;
            }
            count++;
            // Memory peaks are sampled at most once per second; nextMemory is reset to 0 at start,
            // so the first recorded frame takes a reading.
            if(Time.unscaledTime>=nextMemory)
            {
                nextMemory=Time.unscaledTime+1f;peakUnityBytes=Math.Max(peakUnityBytes,Profiler.GetTotalAllocatedMemoryLong());
                // A failed process query is ignored, and the working-set peak keeps its last
                // value, or -1.
                try{using(var process=Process.GetCurrentProcess())peakWorkingSetBytes=Math.Max(peakWorkingSetBytes,process.WorkingSet64);}catch(Exception){}
            }
            // Reaching the end time is the only path that marks a report completed.
            if(Time.unscaledTime>=until)StopCapture(true,"60 saniyelik kayıt tamamlandı");
        }
        public void BeginCapture()
        {
            // The panel is forced visible so the notice shows even when no live match is found.
            if(recording)return;match=FindMatch();visible=true;
            if(match==null||!match.Live){notice="Önce Hızlı Maç antrenmanını başlat.";return;}
            var cam=Camera.main;
            // Snapshots the device, build, settings and match state at start. jungleInstalled is
            // true only if the jungle component exists and reports SourcesReady. Camera fields
            // fall back to zero when there is no main camera.
            report=new Report{utc=DateTime.UtcNow.ToString("o"),label=variant==0?"A_Once":"B_Sonra",scenario=cases[scenario],buildGuid=Application.buildGUID,unity=Application.unityVersion,platform=Application.platform.ToString(),os=SystemInfo.operatingSystem,cpu=SystemInfo.processorType,gpu=SystemInfo.graphicsDeviceName,graphicsApi=SystemInfo.graphicsDeviceType.ToString(),processorCount=SystemInfo.processorCount,systemMemoryMB=SystemInfo.systemMemorySize,graphicsMemoryMB=SystemInfo.graphicsMemorySize,width=Screen.width,height=Screen.height,targetFrameRate=Application.targetFrameRate,vSyncCount=QualitySettings.vSyncCount,quality=QualitySettings.names[QualitySettings.GetQualityLevel()],scene=match.gameObject.scene.name,editor=Application.isEditor,development=Debug.isDebugBuild,jungleInstalled=match.GetComponent<BradazaMobaJungleExpansionR76227>()?.SourcesReady==true,rosterSeed=match.RosterSeedR76208,roster=match.RosterIdsR76208,focused=Application.isFocused,matchSecondsAtStart=match.Match.Elapsed,playerPosition=match.Match.Player.transform.position,cameraPosition=cam==null?Vector3.zero:cam.transform.position,cameraEuler=cam==null?Vector3.zero:cam.transform.eulerAngles,cameraFov=cam==null?0:cam.fieldOfView};
            // Resets all per-capture accumulators, so each report covers only its own samples.
            count=0;peakUnityBytes=0;peakWorkingSetBytes=-1;lastTimestamp=0;nextMemory=0;
            StartRecorders();
            // For example, starting at unscaled time 100 gives warm-up until 110 and recording
            // until 170.
            recordAt=Time.unscaledTime+WarmupSeconds;until=recordAt+RecordSeconds;recording=true;notice="10 sn ısınma + 60 sn ölçüm. Aynı rota, zoom ve savaş koşullarını kullan.";
        }
        public void StopCapture(bool completed,string reason)
        {
            // The recording guard makes StopCapture run once per capture even when several stop
            // triggers fire in the same frame. focused stays true only if focus held at both start
            // and stop.
            if(!recording)return;recording=false;report.completed=completed;report.stopReason=reason;report.focused&=Application.isFocused;
            // Frame statistics are computed from frame times only; the other columns are averaged
            // below.
            report.frames=BradazaFrameStatsR76227.Calculate(frameMs,count);report.peakUnityAllocatedBytes=peakUnityBytes;report.peakProcessWorkingSetBytes=peakWorkingSetBytes;
            double cpu=0,gpu=0,mainThread=0,renderThread=0,gc=0,calls=0,batchCount=0,total=0;float gcPeak=0;
            for(int i=0;i<count;i++)
            {
                total+=frameMs[i];
                // CPU and GPU need a positive value, but the recorder columns accept zero, since
                // zero draw calls or zero GC bytes is a real reading.
                if(cpuMs[i]>0){cpu+=cpuMs[i];report.cpuSamples++;}
                if(gpuMs[i]>0){gpu+=gpuMs[i];report.gpuSamples++;}
                if(mainThreadMs[i]>=0){mainThread+=mainThreadMs[i];report.mainThreadSamples++;}
                if(renderThreadMs[i]>=0){renderThread+=renderThreadMs[i];report.renderThreadSamples++;}
                if(gcAllocatedBytes[i]>=0){gc+=gcAllocatedBytes[i];gcPeak=Mathf.Max(gcPeak,gcAllocatedBytes[i]);report.gcSamples++;}
                if(drawCalls[i]>=0){calls+=drawCalls[i];report.drawCallSamples++;}
                if(batches[i]>=0){batchCount+=batches[i];report.batchSamples++;}
            }
            if(report.cpuSamples>0)report.cpuMeanMs=cpu/report.cpuSamples;if(report.gpuSamples>0)report.gpuMeanMs=gpu/report.gpuSamples;
            if(report.mainThreadSamples>0)report.mainThreadMeanMs=mainThread/report.mainThreadSamples;if(report.renderThreadSamples>0)report.renderThreadMeanMs=renderThread/report.renderThreadSamples;
            if(report.gcSamples>0){report.gcAllocatedMeanBytes=gc/report.gcSamples;report.gcAllocatedPeakBytes=gcPeak;}
            if(report.drawCallSamples>0)report.drawCallsMean=calls/report.drawCallSamples;if(report.batchSamples>0)report.batchesMean=batchCount/report.batchSamples;
            // Subtracts the largest of the main-thread, render-thread and GPU means from the mean
            // frame time, clamped at zero. For example, a 20 ms frame with 12, 9 and 15 ms gives 5
            // ms. A missing mean of -1 never wins the Max, because the main-thread mean is at
            // least 0 here.
            if(count>0&&report.mainThreadMeanMs>=0)
            {
                double repeat=Math.Max(report.mainThreadMeanMs,report.renderThreadMeanMs);
                if(report.gpuMeanMs>=0)repeat=Math.Max(repeat,report.gpuMeanMs);
                report.unattributedWaitEstimateMeanMs=Math.Max(0,total/count-repeat);
            }
            // Recorders are released before the files are written, so a write failure does not
            // leave them running.
            DisposeRecorders();
            // The millisecond timestamp separates repeated captures with the same variant and
            // scenario.
            string stem=report.label+"_"+report.scenario+"_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
            try
            {
                Directory.CreateDirectory(outputDirectory);
                string jsonPath=Path.Combine(outputDirectory,stem+".json");
                var csv=new StringBuilder("sample,frame_ms,latest_cpu_ms,latest_gpu_ms,main_thread_ms,render_thread_ms,gc_allocated_bytes,draw_calls,batches\n");
                // One row per stored sample; missing values are written as -1.
                for(int i=0;i<count;i++)csv.Append(i).Append(',').Append(Number(frameMs[i])).Append(',').Append(Number(cpuMs[i])).Append(',').Append(Number(gpuMs[i])).Append(',').Append(Number(mainThreadMs[i])).Append(',').Append(Number(renderThreadMs[i])).Append(',').Append(Number(gcAllocatedBytes[i])).Append(',').Append(Number(drawCalls[i])).Append(',').Append(Number(batches[i])).Append('\n');
                // The CSV is written first; if that throws, the JSON is not written and the catch
                // reports the error.
                File.WriteAllText(Path.Combine(outputDirectory,stem+".csv"),csv.ToString(),Encoding.UTF8);File.WriteAllText(jsonPath,JsonUtility.ToJson(report,true),Encoding.UTF8);
                notice=(completed?"Kaydedildi":"Eksik kayıt")+": ort. "+report.frames.averageFps.ToString("F1")+" / %1 düşük "+report.frames.onePercentLowFps.ToString("F1")+" FPS. Konum Console'da.";
                Debug.Log("[BRADAZA FPS R76.20.27] "+notice+"\n"+jsonPath);
            }
            catch(Exception ex){notice="FPS raporu kaydedilemedi: "+ex.Message;Debug.LogError(notice);}
        }
        /// <summary>
        /// The invariant culture keeps a dot as the decimal separator whatever the system locale
        /// is, so the CSV commas stay unambiguous. Values keep at most three decimals.
        /// </summary>
        private static string Number(float value)=>value.ToString("0.###",CultureInfo.InvariantCulture);
        private void StartRecorders()
        {
            // Disposing first means a restart never leaves an earlier recorder running.
            DisposeRecorders();
            mainThreadRecorder=StartRecorder(ProfilerCategory.Internal,"Main Thread");
            renderThreadRecorder=StartRecorder(ProfilerCategory.Internal,"Render Thread");
            gcRecorder=StartRecorder(ProfilerCategory.Memory,"GC Allocated In Frame");
            drawCallsRecorder=StartRecorder(ProfilerCategory.Render,"Draw Calls Count");
            batchesRecorder=StartRecorder(ProfilerCategory.Render,"Batches Count");
        }
        private static ProfilerRecorder StartRecorder(ProfilerCategory category,string name)
        {
            // Capacity 1 with SumAllSamplesInFrame makes LastValue the total for the last frame.
            // If creation fails, the default recorder is invalid, so its column records -1.
            try{return ProfilerRecorder.StartNew(category,name,1,ProfilerRecorderOptions.WrapAroundWhenCapacityReached|ProfilerRecorderOptions.SumAllSamplesInFrame);}
            catch(Exception){return default;}
        }
        /// <summary>
        /// Converts nanoseconds to milliseconds: 16,600,000 ns becomes 16.6 ms.
        /// </summary>
        private static float RecorderMilliseconds(ProfilerRecorder recorder)=>recorder.Valid&&recorder.Count>0?(float)(recorder.LastValue*1e-6):-1f;
        private static float RecorderValue(ProfilerRecorder recorder)=>recorder.Valid&&recorder.Count>0?recorder.LastValue:-1f;
        private void DisposeRecorders()
        {
            if(mainThreadRecorder.Valid)mainThreadRecorder.Dispose();if(renderThreadRecorder.Valid)renderThreadRecorder.Dispose();if(gcRecorder.Valid)gcRecorder.Dispose();if(drawCallsRecorder.Valid)drawCallsRecorder.Dispose();if(batchesRecorder.Valid)batchesRecorder.Dispose();
            // Resetting to an empty recorder makes Valid false, so a second dispose call skips
            // them.
            mainThreadRecorder=renderThreadRecorder=gcRecorder=drawCallsRecorder=batchesRecorder=new ProfilerRecorder();
        }
        private static BradazaMobaPracticeR768 FindMatch()
        {
            // Returns the first live practice component found in loaded scenes, searching active
            // children only; null means no capture can start.
            for(int sceneIndex=0;sceneIndex<SceneManager.sceneCount;sceneIndex++){var scene=SceneManager.GetSceneAt(sceneIndex);if(!scene.isLoaded)continue;foreach(var root in scene.GetRootGameObjects())foreach(var practice in root.GetComponentsInChildren<BradazaMobaPracticeR768>())if(practice.Live)return practice;}
            return null;
        }
        private void OnGUI()
        {
            // The panel is at most 480 wide and centred; on a 400-pixel screen it is 380 wide at x
            // 10.
            if(!visible)return;var rect=new Rect((Screen.width-Mathf.Min(480,Screen.width-20))*.5f,38,Mathf.Min(480,Screen.width-20),126);GUI.Box(rect,"FPS ölçümü · F11: gizle");GUI.Label(new Rect(rect.x+10,rect.y+22,rect.width-20,22),line);
            // The scenario and variant grids are disabled during a capture, so the report label
            // and scenario cannot change mid-capture; the earlier GUI.enabled state is restored
            // afterwards.
            bool wasEnabled=GUI.enabled;GUI.enabled=!recording;scenario=GUI.SelectionGrid(new Rect(rect.x+10,rect.y+47,rect.width-20,24),scenario,caseLabels,4);variant=GUI.SelectionGrid(new Rect(rect.x+10,rect.y+74,160,22),variant,variantLabels,2);GUI.enabled=wasEnabled;
            // The button mirrors F12: it stops an active capture as incomplete or starts a new
            // one.
            if(GUI.Button(new Rect(rect.x+rect.width-145,rect.y+74,135,22),recording?"Durdur · F12":"Başlat · F12"))
            {
                Bradaza.Core.BradazaPointerUtility.SuppressClicks();
                if(recording)StopCapture(false,"Kullanıcı erken durdurdu");else BeginCapture();
            }
            GUI.Label(new Rect(rect.x+10,rect.y+100,rect.width-20,22),notice);
            // Called whenever the pointer is over the panel, in addition to button presses.
            if(rect.Contains(Event.current.mousePosition))Bradaza.Core.BradazaPointerUtility.SuppressClicks();
        }
        /// <summary>
        /// Losing focus saves the partial report at once, without waiting for the next Update
        /// check.
        /// </summary>
        private void OnApplicationFocus(bool focused){if(!focused&&recording)StopCapture(false,"Oyun odağı kayboldu");}
        /// <summary>
        /// Disabling or destroying the component still writes an incomplete report instead of
        /// dropping the samples.
        /// </summary>
        private void OnDisable(){if(recording)StopCapture(false,"Ölçüm bileşeni kapandı");}
    }
}
