/*
 * Shrinks the active eagle mount and, on the target health bar canvas, hides the text on bars of
 * small NPCs and lifts those bars. One persistent instance is created after the first scene load
 * and does all its work in LateUpdate on unscaled-time timers. The mount and the bar root are
 * looked up every 0.25 s until found, and the set of small NPC keys is rebuilt every 0.4 s. Bars
 * are matched to NPCs by the integer after "Can_" in their names.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Visual.R595
{
    // R59.5: kartal binegini kucultur; kucuk NPC can barlarinda sayilari gizler ve barlari yukari tasir.
    // Bu script 900 sirasinda calisir.
    [DefaultExecutionOrder(900)]
    public sealed class BradazaEagleSmallNpcVisualsR595 : MonoBehaviour
    {
        /// <summary>
        /// Scale factor applied to the eagle prefab's own local scale, not to whatever scale the
        /// live mount has.
        /// </summary>
        const float MountSize = 0.68f;
        const float SmallNpcHeight = 3f;
        const float OrdinaryNpcHealth = 800f;
        const float BarRise = 12f;
        const string MountName = "R57_GokKartali_Aktif";
        const string BarsName = "R3115 Hedef Can Barlari";
        readonly HashSet<int> smallNpcIds = new HashSet<int>();
        readonly Dictionary<RectTransform, BarLabels> barLabels = new Dictionary<RectTransform, BarLabels>();
        Transform mount;
        Vector3 reducedMountScale;
        float nextMountLookup;
        float nextNpcScan;
        float nextBarsLookup;
        GameObject barsRoot;
        Canvas barsCanvas;
        bool reportedBars;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (FindAnyObjectByType<BradazaEagleSmallNpcVisualsR595>()) return;
            var go = new GameObject("Bradaza R59.5 - Kartal ve Kucuk NPC Gorselleri");
            DontDestroyOnLoad(go);
            go.AddComponent<BradazaEagleSmallNpcVisualsR595>();
        }

        void LateUpdate()
        {
            if (!mount && Time.unscaledTime >= nextMountLookup)
            {
                nextMountLookup = Time.unscaledTime + 0.25f;
                if (GameObject.Find(MountName) is GameObject found)
                {
                    mount = found.transform;
                    var eagle = Resources.Load<GameObject>("BradazaEagleR57/Eagle");
                    // If the prefab cannot be loaded, the base is Vector3.one, so the mount ends
                    // up at a uniform 0.68.
                    var originalScale = eagle ? eagle.transform.localScale : Vector3.one;
                    reducedMountScale = originalScale * MountSize;
                }
            }
            // Reapplied in every frame where the scale differs, so a change made elsewhere is
            // overwritten.
            if (mount && mount.localScale != reducedMountScale) mount.localScale = reducedMountScale;

            if (Time.unscaledTime >= nextNpcScan)
            {
                nextNpcScan = Time.unscaledTime + 0.4f;
                // The set is rebuilt from scratch, so NPCs that died or were removed drop out on
                // the next scan.
                smallNpcIds.Clear();
                foreach (var actor in FindObjectsByType<Bradaza.Combat.Combatant>())
                    if (IsSmallNpc(actor)) smallNpcIds.Add(UnityEngine.BradazaUnityObjectKeyR3845.BradazaObjectKeyR3845(actor));
            }

            if (!barsRoot && Time.unscaledTime >= nextBarsLookup)
            {
                nextBarsLookup = Time.unscaledTime + 0.25f;
                barsRoot = GameObject.Find(BarsName);
                barsCanvas = barsRoot ? barsRoot.GetComponent<Canvas>() : null;
                // Cached labels belong to the previous root's children, so they are dropped
                // whenever a lookup runs.
                barLabels.Clear();
                if (barsCanvas && !reportedBars)
                {
                    Debug.Log("[BRADAZA R59.6] Kucuk NPC can barlari: sayilar gizli, barlar yukarida.");
                    reportedBars = true;
                }
            }
            if (!barsRoot || !barsCanvas || !barsCanvas.isActiveAndEnabled) return;
            var rootTransform = barsRoot.transform;
            for (int index = 0; index < rootTransform.childCount; index++)
            {
                var child = rootTransform.GetChild(index);
                // Only active children named Can_ followed by an integer are handled. For example,
                // Can_42 yields id 42, which is compared with the keys collected above.
                if (!child.gameObject.activeSelf || !child.name.StartsWith("Can_",System.StringComparison.Ordinal) || !int.TryParse(child.name.Substring(4), out int id)) continue;
                var rect = child as RectTransform;
                if (!rect) continue;
                if (!barLabels.TryGetValue(rect, out var labels))
                {
                    var texts = rect.GetComponentsInChildren<Text>(true);
                    labels = new BarLabels { text = texts, originalEnabled = new bool[texts.Length] };
                    barLabels.Add(rect, labels);
                }
                bool small = smallNpcIds.Contains(id);
                if (small && !labels.hidden)
                {
                    // Each label's enabled flag is saved before it is disabled, so the restore
                    // branch returns it to its earlier state rather than forcing it on.
                    for (int i = 0; i < labels.text.Length; i++) if (labels.text[i]) { labels.originalEnabled[i] = labels.text[i].enabled; labels.text[i].enabled = false; }
                    labels.hidden = true;
                }
                else if (!small && labels.hidden)
                {
                    for (int i = 0; i < labels.text.Length; i++) if (labels.text[i]) labels.text[i].enabled = labels.originalEnabled[i];
                    labels.hidden = false;
                }
                // The offset is added on every LateUpdate in which the bar's NPC is small, not set
                // once.
                if (small) rect.anchoredPosition += new Vector2(0, BarRise);
            }
        }

        static bool IsSmallNpc(Bradaza.Combat.Combatant actor)
        {
            if (!actor || !actor.IsAlive) return false;
            if (actor.name == "YanabilirAgac_Egitim_R11") return true;
            var controller = actor.GetComponent<CharacterController>();
            if (!controller || !controller.enabled) return false;
            // When the bounds height is under 0.1, the controller height times the absolute world
            // Y scale is used. For example, height 2 at scale 1.5 gives 3, which does not exceed
            // SmallNpcHeight.
            float visualHeight = controller.bounds.size.y >= 0.1f ? controller.bounds.size.y : controller.height * Mathf.Abs(actor.transform.lossyScale.y);
            // An actor is excluded here only if it is both taller than 3 and above 800 max health.
            // A 4-tall NPC with 500 health still goes on to the component check.
            if (visualHeight > SmallNpcHeight && actor.MaxHealth > OrdinaryNpcHealth) return false;
            foreach (var component in actor.GetComponents<MonoBehaviour>())
            {
                if (!component) continue;
                string name = component.GetType().Name;
                if (name == "BradazaCharacterNpcR27" || name == "BradazaWorldCreatureNpcR22") return true;
            }
            return false;
        }

        sealed class BarLabels { public Text[] text; public bool[] originalEnabled; public bool hidden; }
    }
}
