/*
 * Draws screen-space health bars above up to twelve on-screen actors each late frame, for the
 * player object this component sits on. It ranks the selected target first, the hovered enemy
 * second and other actors by distance. Start builds one canvas holding a feedback line and a
 * selected-target info block. LateUpdate then hides every cached bar, gathers and sorts
 * candidates, and redraws the chosen ones. Bars are cached per Combatant and purged once their
 * actor is destroyed. While a bar is drawn, the actor's own WorldHealthBar canvases are switched
 * off. HideAll restores them to their recorded state.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Moba.R76;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Heroes.R31
{
    /// <summary>
    /// Execution order 120 runs this component's callbacks after scripts with a lower order value
    /// in the same phase.
    /// </summary>
    [DefaultExecutionOrder(120)]
    public sealed class BradazaTargetPanelR31 : MonoBehaviour
    {
        /// <summary>
        /// Caps both the number of bars drawn per frame and the number of upward shifts Draw tries
        /// when labels overlap.
        /// </summary>
        const int MaxBars = 12;
        Combatant player;
        PlayerCombatController combat;
        GameObject ui;
        Canvas canvas;
        Text feedback;
        BradazaSelectedTargetInfoR7610 selectedInfo;
        readonly List<Combatant> candidates = new List<Combatant>();
        /// <summary>
        /// Screen rects of labels already placed this frame; cleared before drawing so Draw can
        /// stack overlapping labels.
        /// </summary>
        private readonly List<Rect> placedLabelsR7630 = new List<Rect>(MaxBars);
        /// <summary>
        /// Keys are Unity objects, so a destroyed actor compares equal to null here and is purged
        /// at the end of LateUpdate.
        /// </summary>
        readonly Dictionary<Combatant, HealthView> views = new Dictionary<Combatant, HealthView>();
        /// <summary>
        /// Scratch list reused every frame, because the dictionary cannot be modified while it is
        /// enumerated.
        /// </summary>
        readonly List<Combatant> expired = new List<Combatant>();
        Combatant hovered;
        /// <summary>
        /// Unscaled time of the next hover pick, so picking runs at most every 0.08 s even when the
        /// game is paused or slowed.
        /// </summary>
        float nextHover;

        private void Start()
        {
            player = GetComponent<Combatant>();
            combat = GetComponent<PlayerCombatController>();
            ui = new GameObject("R3115 Hedef Can Barlari", typeof(RectTransform));
            canvas = BradazaHeroUiR31.Canvas(ui, 130);
            GraphicRaycaster raycaster = ui.GetComponent<GraphicRaycaster>();
            // With the raycaster off, the bars and feedback text do not take pointer events from
            // this canvas.
            if (raycaster != null) raycaster.enabled = false;
            feedback = BradazaHeroUiR31.Text(ui.transform, "", Vector2.zero, new Vector2(620f, 44f), 16, TextAnchor.MiddleCenter);
            feedback.rectTransform.anchorMin = feedback.rectTransform.anchorMax = new Vector2(0.5f, 0f);
            feedback.rectTransform.anchoredPosition = new Vector2(0f, 102f);
            AddShadow(feedback);
            selectedInfo = new BradazaSelectedTargetInfoR7610(ui.transform);
        }

        private void LateUpdate()
        {
            if (canvas == null) return;
            // Hidden while the player is missing or dead, or while a hero selection screen is
            // open.
            bool show = isActiveAndEnabled && player != null && player.IsAlive && HeroSelectionScreen.ActiveScreen == null;
            canvas.enabled = show;
            if (!show)
            {
                // Hiding before returning also hands each actor's own health bar canvases back to
                // their recorded state.
                HideAll();
                selectedInfo?.Hide();
                return;
            }

            Camera camera = Camera.main;
            if (camera == null)
            {
                HideAll();
                selectedInfo?.Hide();
                return;
            }
            // Scale follows screen height around 900 px: 1080 px gives 1.2, which clamps to 1.1,
            // and 600 px gives 0.67, which clamps to 0.8.
            float uiScale = Mathf.Clamp(Screen.height / 900f, 0.8f, 1.1f);
            var scaler = canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
            scaler.scaleFactor = uiScale; canvas.scaleFactor = uiScale;
            // Pixel offsets are divided by uiScale because the canvas scale factor multiplies
            // local units back into pixels.
            feedback.rectTransform.anchoredPosition = BradazaMobaHudLayoutR7614.Active
                ? new Vector2((BradazaMobaHudLayoutR7614.CenterX - Screen.width * 0.5f) / uiScale, (BradazaMobaHudLayoutR7614.StatusTopPixels + 26f) / uiScale)
                : new Vector2(0f, 102f);
            feedback.text = combat != null ? combat.FeedbackR3115 : string.Empty;
            feedback.gameObject.SetActive(!string.IsNullOrEmpty(feedback.text));

            Combatant selected = combat != null ? combat.SelectedTarget?.Combatant : null;
            if (Time.unscaledTime >= nextHover)
            {
                nextHover = Time.unscaledTime + 0.08f;
                Vector2 mouse = default;
                // No pointer, or a pointer over UI, clears the hover instead of picking through
                // the interface.
                hovered = BradazaPointerUtility.TryGetPointer(out mouse) && !BradazaPointerUtility.IsOverUi(mouse)
                    ? BradazaTargetingR3115.Pick(mouse, player, TargetingLayer.Enemy) : null;
            }
            // Every bar is hidden first; Draw reactivates only the ones chosen this frame, so
            // actors that drop out vanish.
            HideAll();
            candidates.Clear();
            // Selected and hovered actors go in first and skip the 20-unit range check applied to
            // the rest.
            AddCandidate(selected, camera);
            AddCandidate(hovered, camera);
            foreach (Combatant actor in BradazaHeroWorldR31.Actors)
            {
                if (actor != null && actor != selected && actor != hovered &&
                    BradazaHeroWorldR31.Distance(player.transform.position, actor.transform.position) <= 20f)
                    AddCandidate(actor, camera);
            }
            // Selected scores -2 and hovered -1, so both sort ahead of every squared distance,
            // which is never negative. Actors 3 and 5 units away score 9 and 25.
            candidates.Sort((a, b) => Priority(a, selected).CompareTo(Priority(b, selected)));
            // Candidates past the twelfth get no Draw call and stay hidden from HideAll.
            int count = Mathf.Min(MaxBars, candidates.Count);
            placedLabelsR7630.Clear();
            for (int i = 0; i < count; i++) Draw(candidates[i], candidates[i] == selected, camera);
            expired.Clear();
            foreach (KeyValuePair<Combatant, HealthView> pair in views)
                if (pair.Key == null) expired.Add(pair.Key);
            foreach (Combatant gone in expired)
            {
                HealthView view = views[gone];
                // Destroying the view root also removes its bar, texts and outlines.
                if (view.root != null) Destroy(view.root.gameObject);
                views.Remove(gone);
            }
            selectedInfo?.Draw(selected, player);
        }

        private float Priority(Combatant actor, Combatant selected)
        {
            // When the selected and hovered actors are the same, the selected rank wins.
            if (actor == selected) return -2f;
            if (actor == hovered) return -1f;
            return (actor.transform.position - player.transform.position).sqrMagnitude;
        }

        private void AddCandidate(Combatant actor, Camera camera)
        {
            // Rejects null actors, the player itself, actors the targeting rules hide, and
            // duplicates.
            if (actor == null || actor == player || !BradazaTargetingR3115.VisibleActor(actor, player) || candidates.Contains(actor)) return;
            // Actors that draw their own overhead bar are left to it.
            if (actor.GetComponent<IBradazaOverheadHealthBarR767>() is IBradazaOverheadHealthBarR767 bar && bar.HasCustomOverheadHealthBar) return;
            Vector3 viewport = camera.WorldToViewportPoint(actor.AimPoint);
            // z at or below zero means behind the camera; x or y outside 0..1 means off screen.
            if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f || viewport.y < 0f || viewport.y > 1f) return;
            candidates.Add(actor);
        }

        /// <summary>
        /// Builds a 124x34 root holding a dark background with a horizontally filled bar, a value
        /// line below and a name line above. It also snapshots the actor's WorldHealthBar canvases
        /// and their enabled flags, which HideAll later restores.
        /// </summary>
        private HealthView CreateView(Combatant actor)
        {
            GameObject go = new GameObject("Can_" + BradazaUnityObjectKeyR3845.BradazaObjectKeyR3845(actor), typeof(RectTransform));
            RectTransform root = go.GetComponent<RectTransform>();
            root.SetParent(ui.transform, false);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(124f, 34f);
            Image back = BradazaHeroUiR31.Image(BradazaHeroUiR31.Image(root, "Can Zemin", new Vector2(.5f,.5f), Vector2.zero, new Vector2(104f,8f), new Color(0.025f,.035f,.025f,.95f)).transform, "Can", new Vector2(.5f,.5f), Vector2.zero, new Vector2(100f,4f), Color.green, BradazaHeroUiR31.Square);
            back.type = Image.Type.Filled; back.fillMethod = Image.FillMethod.Horizontal;
            Text val = BradazaHeroUiR31.Text(root, "", new Vector2(0, -13), new Vector2(124, 18), 13, TextAnchor.MiddleCenter);
            Text nm = BradazaHeroUiR31.Text(root, "", new Vector2(0, 15), new Vector2(180, 20), 13, TextAnchor.MiddleCenter);
            AddShadow(val); AddShadow(nm);
            // Inactive children are included, so bars that are currently hidden are still
            // captured.
            WorldHealthBar[] old = actor.GetComponentsInChildren<WorldHealthBar>(true);
            var oldCanvases = new List<Canvas>();
            foreach (WorldHealthBar bar in old) { Canvas item = bar.GetComponent<Canvas>(); if (item != null) oldCanvases.Add(item); }
            var view = new HealthView { root = root, fill = back, value = val, name = nm, oldCanvases = oldCanvases.ToArray(), oldEnabled = new bool[oldCanvases.Count] };
            for (int i = 0; i < oldCanvases.Count; i++) view.oldEnabled[i] = oldCanvases[i].enabled;
            views.Add(actor, view);
            return view;
        }

        private void Draw(Combatant actor, bool selected, Camera camera)
        {
            if (!views.TryGetValue(actor, out HealthView v)) v = CreateView(actor);
            // A missing or inactive head is searched for again at most every 0.5 s, not every
            // frame.
            if ((v.head == null || !v.head.gameObject.activeInHierarchy) && Time.unscaledTime >= v.nextHeadLookup)
            {
                v.head = null; v.nextHeadLookup = Time.unscaledTime + 0.5f;
                Transform root = actor.VisualRoot != null ? actor.VisualRoot.transform : actor.transform;
                foreach (Transform part in root.GetComponentsInChildren<Transform>(false))
                {
                    // Matching ignores case and accepts "HEAD", "BAT_HEAD", "B_HEAD" or any name
                    // ending in ":HEAD".
                    string n = part.name.ToUpperInvariant();
                    if (n == "HEAD" || n == "BAT_HEAD" || n == "B_HEAD" || n.EndsWith(":HEAD")) { v.head = part; break; }
                }
            }
            // Anchor order is head plus 0.62, else the top of the CharacterController bounds plus
            // 0.48, else AimPoint plus 0.72.
            Vector3 world = actor.AimPoint + Vector3.up * 0.72f;
            if (v.head != null) world = v.head.position + Vector3.up * 0.62f;
            else { CharacterController cc = actor.GetComponent<CharacterController>(); if (cc != null) world = new Vector3(cc.bounds.center.x, cc.bounds.max.y + 0.48f, cc.bounds.center.z); }
            Vector3 point = camera.WorldToScreenPoint(world);
            // A rejected point leaves the view hidden and records no rect, so it blocks no other
            // label.
            if (point.z <= 0f || !camera.pixelRect.Contains(new Vector2(point.x, point.y)) || !BradazaMatchUiR7617.CanDrawWorldLabel(point)) return;
            var labelRect = new Rect(point.x - 92f, point.y - 18f, 184f, 36f);
            // Two actors at the same screen point: the second rect overlaps the first, shifts up
            // 36 px and is placed above it. After twelve shifts it is placed even if it still
            // overlaps.
            for (int attempt = 0; attempt < MaxBars; attempt++)
            {
                bool overlap = false;
                foreach (Rect other in placedLabelsR7630) if (labelRect.Overlaps(other)) { overlap = true; break; }
                if (!overlap) break;
                point.y += 36f; labelRect.y += 36f;
            }
            placedLabelsR7630.Add(labelRect);
            // Converts the screen point into the canvas root's local space, passing no camera.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(ui.transform as RectTransform, point, null, out Vector2 local);
            v.root.anchoredPosition = local; v.root.gameObject.SetActive(true);
            // Bar size follows the aim height above the feet, minimum 0.25. A height of 1.4 gives
            // InverseLerp 0.5, so the scale is 0.81.
            float height = Mathf.Max(.25f, actor.AimPoint.y - actor.transform.position.y);
            v.root.localScale = Vector3.one * Mathf.Lerp(.62f, 1f, Mathf.InverseLerp(.8f, 2f, height));
            v.fill.fillAmount = Mathf.Clamp01(actor.HealthNormalized);
            v.fill.color = BradazaStatRulesR11.HealthColor(actor.HealthNormalized);
            // Rounding up shows 0.3 remaining health as 1, not 0.
            v.value.text = Mathf.CeilToInt(actor.CurrentHealth) + " / " + Mathf.CeilToInt(actor.MaxHealth);
            // The name line shows only on the selected target, and only when it has stats.
            v.name.text = selected && actor.Stats != null ? "HEDEF · " + actor.Stats.DisplayName : string.Empty;
            v.name.color = new Color(1f, .86f, .38f); v.name.fontStyle = FontStyle.Bold;
            // Re-disabled on every draw, since HideAll re-enables these canvases at the start of
            // each frame.
            foreach (Canvas oldCanvas in v.oldCanvases) if (oldCanvas != null) oldCanvas.enabled = false;
        }

        private static void AddShadow(Text text) { Outline o = text.gameObject.AddComponent<Outline>(); o.effectColor = new Color(0f,0f,0f,.95f); o.effectDistance = new Vector2(1f,-1f); }

        private void HideAll()
        {
            // A destroyed or dead actor keeps its own canvases off even if they were on when the
            // view was created.
            foreach (KeyValuePair<Combatant, HealthView> pair in views)
            {
                HealthView view = pair.Value;
                if (view.root != null) view.root.gameObject.SetActive(false);
                for (int i = 0; i < view.oldCanvases.Length; i++)
                    if (view.oldCanvases[i] != null) view.oldCanvases[i].enabled = view.oldEnabled[i] && pair.Key != null && pair.Key.IsAlive;
            }
        }

        private void OnDisable() { HideAll(); selectedInfo?.Hide(); if (canvas != null) canvas.enabled = false; }

        /// <summary>
        /// Destroying the ui root takes every view root with it, since each is parented under it.
        /// </summary>
        private void OnDestroy() { HideAll(); if (ui != null) Destroy(ui); }

        /// <summary>
        /// head and nextHeadLookup throttle the head search; oldCanvases and oldEnabled are
        /// parallel arrays of equal length.
        /// </summary>
        private sealed class HealthView
        {
            public RectTransform root; public Image fill; public Text value, name; public Transform head; public float nextHeadLookup; public Canvas[] oldCanvases; public bool[] oldEnabled;
        }
    }
}
