// Stand-in for the Unity engine's Camera: no rendering; the projection math (perspective or orthographic, from the transform) is real.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }
    [System.Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public enum MonoOrStereoscopicEye { Left, Right, Mono }
        /// <summary>
        /// Nothing in this class invokes these delegates, because the stub does no rendering. Unity
        /// calls onPreCull before each camera culls and onPostRender after each camera renders.
        /// </summary>
        public static CameraCallback onPreCull, onPostRender;
        static Camera cachedMain; static int cachedFrame = -1;
        // The first enabled camera tagged MainCamera, as Unity answers (looked up once a frame).
        public static Camera main
        {
            get
            {
                if (cachedFrame == Time.frameCount && cachedMain != null && cachedMain.isActiveAndEnabled && cachedMain.CompareTag("MainCamera")) return cachedMain;
                cachedFrame = Time.frameCount; cachedMain = null;
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID)) if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) { cachedMain = c; break; }
                return cachedMain;
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public CameraType cameraType { get; set; } = CameraType.Game;
        public DepthTextureMode depthTextureMode { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public Rect pixelRect { get { var r = rect; return new Rect(r.x * Screen.width, r.y * Screen.height, r.width * Screen.width, r.height * Screen.height); } set => rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height); }
        public int pixelHeight => Mathf.RoundToInt(pixelRect.height);
        float aspect => pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f;

        // Camera space: x right, y up, z forward along the transform (scale ignored, as Unity's view matrix does).
        Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;
        float HalfHeightAt(float z) => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var p = ToCamera(position); float z = orthographic ? 1f : p.z; float hh = HalfHeightAt(z), hw = hh * aspect;
            if (!orthographic && Mathf.Abs(p.z) < 1e-6f) return new Vector3(0.5f, 0.5f, p.z);
            float sx = orthographic ? p.x / hw : p.x / (Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * aspect * p.z), sy = orthographic ? p.y / hh : p.y / (Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * p.z);
            return new Vector3(sx * 0.5f + 0.5f, sy * 0.5f + 0.5f, p.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) { var v = WorldToViewportPoint(position); var r = pixelRect; return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z); }
        public Ray ScreenPointToRay(Vector3 pos) => ScreenPointToRay(pos, MonoOrStereoscopicEye.Mono);
        // The ray starts on the near plane, as Unity's does.
        public Ray ScreenPointToRay(Vector3 pos, MonoOrStereoscopicEye eye)
        {
            var r = pixelRect; float nx = (pos.x - r.x) / r.width * 2f - 1f, ny = (pos.y - r.y) / r.height * 2f - 1f;
            if (orthographic) return new Ray(ToWorld(new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane)), transform.rotation * Vector3.forward);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); var local = new Vector3(nx * t * aspect, ny * t, 1f) * nearClipPlane;
            return new Ray(ToWorld(local), transform.rotation * local.normalized);
        }
    }
}
