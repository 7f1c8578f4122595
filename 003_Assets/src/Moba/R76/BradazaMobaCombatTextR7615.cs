/*
 * Shows numbers for real damage events in a pool of 48 screen-overlay Text labels. Initialize
 * registers this instance as FloatingDamageText's screen feedback owner and subscribes Damaged to
 * Combatant.EffectiveDamageR36. Damaged filters hits to those involving the player or the selected
 * target and places a label. LateUpdate then floats, fades and retires each active label. Shutdown
 * unsubscribes and hides everything; it also runs on disable and destroy, and when the match
 * closes or exploring ends.
 */
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Moba.R76
{
    /// <summary>R76.15 gerçek hasar sayılarını ekranda gösterir.</summary>
    [DisallowMultipleComponent]
    public sealed class BradazaMobaCombatTextR7615 : MonoBehaviour
    {
        /// <summary>
        /// One pooled label; anchor is the world point it tracks, priority marks hits to or from
        /// the player, and side is its fixed horizontal offset in pixels.
        /// </summary>
        sealed class Popup { public Text label; public RectTransform rect; public Vector3 anchor; public Combatant victim; public Color color; public float born, side; public bool active, priority; }
        const int Capacity = 48;
        const float Lifetime = 1.05f;
        readonly Popup[] popups = new Popup[Capacity];
        BradazaMobaMatchR765 match;
        PlayerCombatController playerCombat;
        Canvas canvas;
        Camera gameCamera;
        bool subscribed;
        /// <summary>
        /// Counter that cycles new popups through five horizontal offsets.
        /// </summary>
        int serial;

        public void Initialize(BradazaMobaMatchR765 owner)
        {
            // Shutdown first, so a second call cannot subscribe Damaged twice.
            Shutdown();
            match = owner;
            if (match == null || match.Player == null) return;
            playerCombat = match.Player.GetComponent<PlayerCombatController>();
            gameCamera = Camera.main;
            // The canvas and all 48 labels are built once and reused across later Initialize
            // calls.
            if (canvas == null) Build();
            canvas.enabled = true;
            FloatingDamageText.ScreenFeedbackOwnerR7615 = this;
            Combatant.EffectiveDamageR36 += Damaged;
            subscribed = true;
        }

        void Build()
        {
            GameObject root = new GameObject("R7615_Gercek_Hasar_Sayilari", typeof(RectTransform), typeof(Canvas));
            root.transform.SetParent(transform, false);
            canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 220;
            Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            for (int i = 0; i < popups.Length; i++)
            {
                GameObject item = new GameObject("Vurus_" + i, typeof(RectTransform), typeof(Text), typeof(Outline));
                RectTransform rect = item.GetComponent<RectTransform>();
                rect.SetParent(root.transform, false);
                rect.anchorMin = rect.anchorMax = Vector2.zero;
                rect.pivot = new Vector2(.5f, .5f);
                rect.sizeDelta = new Vector2(140f, 44f);
                Text text = item.GetComponent<Text>();
                text.font = font;
                text.fontStyle = FontStyle.Bold;
                text.alignment = TextAnchor.MiddleCenter;
                text.raycastTarget = false;
                text.supportRichText = false;
                text.horizontalOverflow = HorizontalWrapMode.Overflow;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                Outline outline = item.GetComponent<Outline>();
                outline.effectColor = new Color(0, 0, 0, 0.95f);
                outline.effectDistance = new Vector2(1f, -1f);
                outline.useGraphicAlpha = true;
                item.SetActive(false);
                popups[i] = new Popup { label = text, rect = rect };
            }
        }

        void Damaged(Combatant victim, GameObject source, float amount)
        {
            // Drops hits outside a running, exploring match, non-positive or non-finite amounts,
            // victims in another scene or outside the map, and victims the vision rules hide.
            if (!subscribed || match == null || !match.Running || match.Player == null || victim == null || !BradazaMobaTravelR76.IsExploringR76 ||
                match.Map == null || amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount) || victim.gameObject.scene != match.gameObject.scene ||
                !match.Map.Contains(victim.transform.position, 0f) || !BradazaVisionRulesR762.CanRenderActor(victim)) return;
            Combatant ownerCombatant = source != null ? source.GetComponentInParent<Combatant>() : null;
            BradazaHeroSummonR31 summon = source != null ? source.GetComponentInParent<BradazaHeroSummonR31>() : null;
            // Summon damage counts as the player's when the summon's owner is the player.
            bool victimPlayer = victim == match.Player, fromPlayer = ownerCombatant == match.Player || (summon != null && summon.OwnerR768 == match.Player);
            bool selected = playerCombat != null && playerCombat.SelectedTarget != null && playerCombat.SelectedTarget.Combatant == victim;
            if (!victimPlayer && !fromPlayer && !selected) return;
            Vector3 world = victim.AimPoint + Vector3.up * .35f;
            if (gameCamera == null) gameCamera = Camera.main;
            if (gameCamera == null) return;
            Vector3 screenPoint = gameCamera.WorldToScreenPoint(world);
            // Hits behind the camera or off screen make no popup.
            if (screenPoint.z <= 0f || screenPoint.x < 0f || screenPoint.y < 0f || screenPoint.x > Screen.width || screenPoint.y > Screen.height) return;
            Popup selectedPopup = null;
            // Takes the first free label; with none free it reuses the oldest, but a non-priority
            // hit may not evict a priority label. If all 48 are priority, a non-priority hit is
            // dropped.
            foreach (Popup item in popups)
            {
                if (!item.active) { selectedPopup = item; break; }
                if (item.priority && !victimPlayer && !fromPlayer) continue;
                if (selectedPopup == null || item.born < selectedPopup.born) selectedPopup = item;
            }
            if (selectedPopup == null) return;
            selectedPopup.anchor = world;
            selectedPopup.victim = victim;
            selectedPopup.born = Time.time;
            selectedPopup.priority = victimPlayer || fromPlayer;
            selectedPopup.color = victimPlayer ? new Color(1f, .27f, .22f) : (fromPlayer ? new Color(1f, .88f, .35f) : new Color(.85f, .9f, 1f));
            // The amount is rounded and shown as at least 1, so 0.3 damage reads -1.
            selectedPopup.label.text = "-" + Mathf.Max(1, Mathf.RoundToInt(amount));
            // serial mod 5 gives offsets of -22, -11, 0, 11 and 22 pixels, spreading rapid hits on
            // one target.
            selectedPopup.side = ((serial++ % 5) - 2) * 11f;
            selectedPopup.active = true;
            // Size scales with screen height over 900, clamped to 0.85..1.15: at a height of 1080
            // the scale clamps to 1.15, so priority text is 28 and other text 23.
            selectedPopup.label.fontSize = Mathf.RoundToInt(Mathf.Clamp(Screen.height / 900f, .85f, 1.15f) * (selectedPopup.priority ? 24f : 20f));
            selectedPopup.label.color = selectedPopup.color;
            selectedPopup.rect.anchoredPosition = new Vector2(screenPoint.x + selectedPopup.side, screenPoint.y + 16f);
            selectedPopup.label.gameObject.SetActive(true);
        }

        void LateUpdate()
        {
            if (!subscribed) return;
            if (match == null || match.State == BradazaMobaMatchR765.Phase.Closed || !BradazaMobaTravelR76.IsExploringR76)
            { Shutdown(); return; }
            if (gameCamera == null) gameCamera = Camera.main;
            foreach (Popup popup in popups)
            {
                if (!popup.active) continue;
                float age = Time.time - popup.born;
                // Labels retire when expired or when their point stops being renderable; a live
                // victim that turns hidden also hides its label, while a dead victim only needs
                // its point visible.
                if (age >= Lifetime || gameCamera == null || !BradazaVisionRulesR762.CanRenderPoint(popup.anchor) || (popup.victim != null && popup.victim.IsAlive && !BradazaVisionRulesR762.CanRenderActor(popup.victim))) { Hide(popup); continue; }
                Vector3 screenPoint = gameCamera.WorldToScreenPoint(popup.anchor);
                if (screenPoint.z <= 0f || screenPoint.x < 0f || screenPoint.x > Screen.width || screenPoint.y < 0f || screenPoint.y > Screen.height) { Hide(popup); continue; }
                float progress = Mathf.Clamp01(age / Lifetime);
                // Over its life a label rises 42 pixels and its side offset widens by 30%.
                popup.rect.anchoredPosition = new Vector2(screenPoint.x + popup.side * (1f + .3f * progress), screenPoint.y + 16f + 42f * progress);
                Color color = popup.color;
                // Alpha stays full for the first 45% of the life, then falls linearly to zero at
                // the end.
                color.a = 1f - Mathf.Clamp01((progress - .45f) / .55f);
                popup.label.color = color;
                // Starts at 116% scale and shrinks to normal by one sixth of the life, about 0.175
                // s.
                float punch = 1f + .16f * Mathf.Clamp01(1f - progress * 6f);
                popup.rect.localScale = Vector3.one * punch;
            }
        }

        static void Hide(Popup popup)
        {
            popup.active = false;
            popup.victim = null;
            if (popup.label != null) popup.label.gameObject.SetActive(false);
        }

        public void Shutdown()
        {
            // Unsubscribes only if subscribed, so repeated calls are harmless.
            if (subscribed) Combatant.EffectiveDamageR36 -= Damaged;
            subscribed = false;
            // The owner slot is cleared only if it still points here, leaving any newer owner in
            // place.
            if (FloatingDamageText.ScreenFeedbackOwnerR7615 == this) FloatingDamageText.ScreenFeedbackOwnerR7615 = null;
            if (canvas != null) canvas.enabled = false;
            foreach (Popup popup in popups) if (popup != null && popup.active) Hide(popup);
        }

        void OnDisable() { Shutdown(); }
        void OnDestroy() { Shutdown(); }
    }
}
