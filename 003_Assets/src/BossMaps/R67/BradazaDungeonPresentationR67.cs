/*
 * A persistent controller waits for the spider arena to appear in any scene, restyles it once, and
 * hides the quest panel while the arena exists. Install creates one instance after scene load.
 * LateUpdate polls every 0.25 s of unscaled time for the arena and the panel, and calls
 * PrepareArena when the arena is first found. It restores the panel once the arena is gone.
 * PrepareArena hides one named renderer and swaps each web-lock gate's line grid for procedural
 * silk threads that share one material.
 */
using Bradaza.Characters.R27;
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.BossMaps.R67
{
    /// <summary>
    /// LateUpdate runs after components with a lower execution order, so a panel shown again
    /// earlier in the frame is hidden again.
    /// </summary>
    [DefaultExecutionOrder(2500)]
    public sealed class BradazaDungeonPresentationR67 : MonoBehaviour
    {
        const string ArenaName = "R64_Orumcek_Ini_Arazisi";
        Transform arena;
        GameObject questPanel;
        Material silk;
        float nextScan;
        bool restoreQuest;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            // Guards against an existing instance, so only one controller is ever created.
            if (FindAnyObjectByType<BradazaDungeonPresentationR67>() != null) return;
            var go = new GameObject("Bradaza R67 - Magara ve Kartal Kadraji");
            DontDestroyOnLoad(go); go.AddComponent<BradazaDungeonPresentationR67>();
        }

        void LateUpdate()
        {
            // Unscaled time keeps the scan going while time scale is zero. GameObject.Find only
            // sees active objects, so an inactive arena or panel is not picked up.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + .25f;
                if (arena == null)
                {
                    var found = GameObject.Find(ArenaName);
                    // PrepareArena runs once per arena found. If the arena is destroyed, the
                    // reference reads as null, and a later arena is found and prepared again.
                    if (found != null) { arena = found.transform; PrepareArena(); }
                }
                if (arena != null && questPanel == null) questPanel = GameObject.Find("QuestPanel");
            }
            if (arena != null)
            {
                // Hide the quest panel while the arena exists and restore it
                // once the arena is gone.
                if (questPanel != null && questPanel.activeSelf)
                {
                    questPanel.SetActive(false);
                    restoreQuest = true;
                }
            }
            else if (restoreQuest)
            {
                // Dropping the cached panel makes the next arena look it up afresh.
                if (questPanel != null) questPanel.SetActive(true);
                restoreQuest = false;
                questPanel = null;
            }
        }

        void PrepareArena()
        {
            if (arena == null) return;
            foreach (var renderer in arena.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer != null && renderer.name == "Kirik ust kemer") renderer.enabled = false;
            // Every web lock parent in the arena gets its grid replaced by a
            // procedural web.
            foreach (var lockParent in arena.GetComponentsInChildren<Transform>(true))
                if (lockParent != null && lockParent.name.StartsWith("R66_Ag_Kilidi_"))
                    ReplaceGridWithWeb(lockParent);
        }

        void ReplaceGridWithWeb(Transform gate)
        {
            // The old grid's line strips are turned off; the web threads
            // added here are visuals only.
            foreach (var strip in gate.GetComponentsInChildren<LineRenderer>(true))
                if (strip != null) strip.enabled = false;
            // The old strips stay disabled even when no shader is found, leaving the gate with no
            // web at all.
            var material = Silk();
            if (material == null) return;
            const int spokes = 12;
            const int rings = 5;
            const int ringPoints = 64;
            // Spokes lie in the gate's local YZ plane, running from a hub 11 up out to an ellipse
            // that reaches 12.1 in Z and 10.3 in Y.
            for (int spoke = 0; spoke < spokes; spoke++)
            {
                float angle = spoke * Mathf.PI * 2f / spokes;
                var line = Thread(gate, "R67_Ipek_Kolu", material, 2, .048f, false);
                line.SetPosition(0, new Vector3(0f, 11f, 0f));
                line.SetPosition(1, new Vector3(0f,
                    11f + Mathf.Sin(angle) * 10.3f,
                    Mathf.Cos(angle) * 12.1f));
            }
            for (int ring = 1; ring <= rings; ring++)
            {
                var arc = Thread(gate, "R67_Ipek_Halkasi", material, ringPoints,
                    ring == rings ? .065f : .040f, true);
                // Rings scale that ellipse from 0.2 to 1.0; ring 3, at 0.6, reaches 7.26 in Z and
                // 6.18 in Y. The outer ring is thicker, laceNoise shifts the radius by up to 3%,
                // and X gets a slight wobble.
                float ratio = ring / (float)rings;
                for (int point = 0; point < ringPoints; point++)
                {
                    float angle = point * Mathf.PI * 2f / ringPoints;
                    float laceNoise = 1f + .03f * Mathf.Sin(angle * 7f + ring * 2f);
                    arc.SetPosition(point, new Vector3(
                        .020f * Mathf.Sin(angle * 3f),
                        11f + Mathf.Sin(angle) * 10.3f * ratio * laceNoise,
                        Mathf.Cos(angle) * 12.1f * ratio * laceNoise));
                }
            }
        }

        Material Silk()
        {
            if (silk != null) return silk;
            // Sprites/Default is tried first here. If no shader is found at all, null is returned
            // and no threads are built.
            Shader shader = Shader.Find("Sprites/Default") ??
                Shader.Find("Universal Render Pipeline/Unlit") ??
                Shader.Find("Unlit/Color");
            if (shader == null) return null;
            silk = new Material(shader) { name = "R67_Mat_Orumcek_Ipegi" };
            silk.color = new Color(.55f, .58f, .54f, .85f);
            return silk;
        }

        static LineRenderer Thread(Transform parent, string name, Material material,
            int count, float width, bool loop)
        {
            var go = new GameObject(name); go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            // Local-space points make the threads move and scale with the gate's transform.
            line.useWorldSpace = false; line.positionCount = count; line.loop = loop;
            line.widthMultiplier = width; line.sharedMaterial = material;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }

        void OnDestroy()
        {
            // A panel still hidden at teardown is shown again before the shared material is freed.
            if (restoreQuest && questPanel != null) questPanel.SetActive(true);
            if (silk != null) Destroy(silk);
        }
    }
}
