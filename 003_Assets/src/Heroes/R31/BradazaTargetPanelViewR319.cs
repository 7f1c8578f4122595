/*
 * Builds a compact target panel entirely in code in its constructor. It has a top-left-pivoted
 * frame, a circular portrait with fallback initials, level, title, a filled health bar with text,
 * a stats line, a close button, a page label with previous and next buttons, and five skill slots.
 * Each slot has a masked icon, a radial cooldown shade, a label, a key text, a tooltip and a
 * button. The parts are exposed as public fields for a caller to fill. The setter methods handle
 * portrait fallback, slot visibility, name shortening and shade state. Slot arrays share indices 0
 * to 4.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Heroes.R31
{
    public sealed class BradazaTargetPanelViewR319
    {
        /// <summary>
        /// Width and Height also size the root image, so callers can lay out around the panel.
        /// </summary>
        public const float Width = 332f;
        public const float Height = 178f;
        public Image Root;
        public Image Portrait;
        public Image Health;
        public Text Title;
        public Text Level;
        public Text HealthText;
        public Text Stats;
        public Text PageLabel;
        public Button Previous;
        public Button Next;
        public Button Close;
        public BradazaTooltipR31 PortraitTip;
        /// <summary>
        /// Shown in place of the portrait when no sprite is set.
        /// </summary>
        private readonly Text portraitFallback;
        public readonly Image[] Icons = new Image[5];
        public readonly Image[] Shades = new Image[5];
        public readonly Text[] Labels = new Text[5];
        public readonly Text[] Keys = new Text[5];
        public readonly BradazaTooltipR31[] Tips = new BradazaTooltipR31[5];
        public readonly Button[] Buttons = new Button[5];
        private readonly GameObject[] slots = new GameObject[5];
        private readonly Text[] initials = new Text[5];

        public BradazaTargetPanelViewR319(Transform parent)
        {
            Root = BradazaHeroUiR31.Image(parent, "Kompakt Hedef", new Vector2(0, 1),
                Vector2.zero, new Vector2(Width, Height), new Color(0.025f, 0.04f, 0.05f, 0.93f), null, true);
            // A top-left pivot makes the panel extend right and down from its anchored position.
            Root.rectTransform.pivot = new Vector2(0, 1);
            Outline outline = Root.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.27f, 0.37f, 0.4f, 0.9f);
            outline.effectDistance = new Vector2(1, -1);
            Image frame = BradazaHeroUiR31.Image(Root.transform, "Portre Cercevesi", new Vector2(0.5f, 0.5f),
                new Vector2(-120, 43), Vector2.one * 76, new Color(0.3f, 0.42f, 0.45f), BradazaHeroUiR31.Circle);
            Portrait = BradazaHeroUiR31.PortraitCircle(frame.transform, Vector2.zero, 70);
            // The portrait's parent is made a raycast target so it can take pointer hits for the
            // tooltip attached to it.
            Transform portraitButtonHost = Portrait.transform.parent;
            portraitButtonHost.GetComponent<Image>().raycastTarget = true;
            PortraitTip = portraitButtonHost.gameObject.AddComponent<BradazaTooltipR31>();
            portraitFallback = BradazaHeroUiR31.Text(portraitButtonHost, "?", Vector2.zero,
                Vector2.one * 66, 26, TextAnchor.MiddleCenter);
            Level = BradazaHeroUiR31.Text(Root.transform, "1", new Vector2(-120, -3), new Vector2(72, 20), 14, TextAnchor.MiddleCenter);

            Title = BradazaHeroUiR31.Text(Root.transform, "", new Vector2(27, 66), new Vector2(202, 24), 19, TextAnchor.MiddleLeft);
            Title.fontStyle = FontStyle.Bold;
            // Best fit shrinks long titles down to size 15 instead of letting them overflow.
            Title.resizeTextForBestFit = true;
            Title.resizeTextMinSize = 15;
            Title.resizeTextMaxSize = 19;
            Image healthBack = BradazaHeroUiR31.Image(Root.transform, "Can Arka", new Vector2(0.5f, 0.5f),
                new Vector2(35, 38), new Vector2(218, 20), new Color(0.06f, 0.08f, 0.09f));
            Health = BradazaHeroUiR31.Image(healthBack.transform, "Can", new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(214, 16), Color.green, BradazaHeroUiR31.Square);
            Health.type = Image.Type.Filled;
            Health.fillMethod = Image.FillMethod.Horizontal;
            HealthText = BradazaHeroUiR31.Text(healthBack.transform, "", Vector2.zero,
                new Vector2(212, 20), 14, TextAnchor.MiddleCenter);
            Shadow shadow = HealthText.gameObject.AddComponent<Shadow>();
            shadow.effectColor = Color.black; shadow.effectDistance = new Vector2(1, -1);
            Stats = BradazaHeroUiR31.Text(Root.transform, "", new Vector2(35, 15), new Vector2(218, 22), 14, TextAnchor.MiddleLeft);

            // The button is created with an empty action.
            Close = BradazaHeroUiR31.Button(Root.transform, "×", new Vector2(151, 73),
                new Vector2(22, 22), () => { });

            for (int i = 0; i < 5; i++)
            {
                // Slots sit 61 units apart at -122, -61, 0, 61 and 122, centered on the panel.
                float x = -122f + i * 61f;
                Image border = BradazaHeroUiR31.Image(Root.transform, "Yetenek_" + i.ToString(),
                    new Vector2(0.5f, 0.5f), new Vector2(x, -41), Vector2.one * 48,
                    new Color(0.3f, 0.4f, 0.43f), BradazaHeroUiR31.Circle);
                slots[i] = border.gameObject;
                Image mask = BradazaHeroUiR31.Image(border.transform, "Maske", new Vector2(0.5f, 0.5f),
                    Vector2.zero, Vector2.one * 44, Color.white, BradazaHeroUiR31.Circle);
                // The hidden mask graphic clips the icon to a circle without drawing the white
                // circle itself.
                mask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                Icons[i] = BradazaHeroUiR31.Image(mask.transform, "Icon", new Vector2(0.5f, 0.5f),
                    Vector2.zero, Vector2.one * 44, Color.white, null, true);
                Icons[i].preserveAspect = true;
                initials[i] = BradazaHeroUiR31.Text(Icons[i].transform, "", Vector2.zero,
                    Vector2.one * 42, 15, TextAnchor.MiddleCenter);
                Shades[i] = BradazaHeroUiR31.Image(Icons[i].transform, "Bekleme", new Vector2(0.5f, 0.5f),
                    Vector2.zero, Vector2.one * 44, new Color(0, 0, 0, 0.8f), BradazaHeroUiR31.Circle);
                // A radial shade starting at the top and unwinding counterclockwise; fill 1 covers
                // the whole icon.
                Shades[i].type = Image.Type.Filled;
                Shades[i].fillMethod = Image.FillMethod.Radial360;
                Shades[i].fillOrigin = 2;
                Shades[i].fillClockwise = false;
                Labels[i] = BradazaHeroUiR31.Text(Icons[i].transform, "", Vector2.zero, new Vector2(44, 24), 14, TextAnchor.MiddleCenter);
                Labels[i].fontStyle = FontStyle.Bold;
                Keys[i] = BradazaHeroUiR31.Text(border.transform, "", new Vector2(0, -32), new Vector2(59, 18), 12, TextAnchor.MiddleCenter);
                Tips[i] = Icons[i].gameObject.AddComponent<BradazaTooltipR31>();
                // The button uses the icon as its target graphic for state tinting.
                Buttons[i] = Icons[i].gameObject.AddComponent<Button>();
                Buttons[i].targetGraphic = Icons[i];
            }
            PageLabel = BradazaHeroUiR31.Text(Root.transform, "", new Vector2(35, -6), new Vector2(116, 18), 12, TextAnchor.MiddleCenter);
            Previous = BradazaHeroUiR31.Button(Root.transform, "‹", new Vector2(-35, -5), new Vector2(20, 18), () => { });
            Next = BradazaHeroUiR31.Button(Root.transform, "›", new Vector2(105, -5), new Vector2(20, 18), () => { });
        }

        public void SetPortrait(Sprite sprite, string displayName)
        {
            Portrait.sprite = sprite;
            // With no sprite, the portrait turns dark and the initials text shows instead.
            Portrait.color = sprite != null ? Color.white : new Color(0.08f, 0.14f, 0.18f);
            portraitFallback.gameObject.SetActive(sprite == null);
            portraitFallback.text = Initials(displayName);
        }

        public void SetVisible(int slot, bool visible) => slots[slot].SetActive(visible);

        public void SetSkillName(int slot, string name)
        {
            // Null or empty gives "". Names over 10 characters keep 9 plus an ellipsis, so
            // "Lightning Strike" becomes "Lightning…".
            Keys[slot].text = string.IsNullOrEmpty(name) ? "" : name.Length > 10 ? name.Substring(0, 9) + "…" : name;
            initials[slot].text = Initials(name);
        }

        public void SetSkillState(int slot, bool passive, bool unlocked, bool available,
            float remaining, float cooldown)
        {
            // Locked slots are fully shaded; passive or unavailable ones are clear. Otherwise the
            // shade is remaining over cooldown, with cooldown floored at 0.01 so zero never
            // divides: 3 of 12 gives 0.25.
            Shades[slot].fillAmount = !unlocked ? 1 : passive || !available
                ? 0 : Mathf.Clamp01(remaining / Mathf.Max(0.01f, cooldown));
            // Initials appear only for a ready, active skill that has no icon sprite.
            initials[slot].gameObject.SetActive(Icons[slot].sprite == null &&
                remaining <= 0.05f && available && !passive);
            // Every call leaves the skill button non-interactable.
            Buttons[slot].interactable = false;
        }

        public static string Cooldown(float remaining)
        {
            int seconds = Mathf.CeilToInt(remaining);
            // Under a minute shows whole seconds rounded up, so 4.2 shows "5". Longer times use
            // minutes and seconds, so 75.1 rounds to 76 and shows "1:16".
            return seconds < 60 ? seconds.ToString() : (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        private static string Initials(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "?";
            string[] parts = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Takes the first letters of the first two space-separated words, uppercased: "ice
            // bolt" gives "IB". Blank or null input gives "?".
            return (parts[0].Substring(0, 1) + (parts.Length > 1 ? parts[1].Substring(0, 1) : "")).ToUpperInvariant();
        }
    }
}
