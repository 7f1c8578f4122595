/*
 * Adds a slim experience bar to the player's portrait panel. It finds the hero's progression data
 * and the portrait UI by polling, then builds or reuses the bar under the portrait. It redraws the
 * bar only when level, experience or the next-level requirement changes. The static match flag and
 * point can switch it to a larger vertical layout beside the portrait. `Bind` sets the references
 * that `ApplyLayout` and `Refresh` depend on, so they do nothing until a bind succeeds.
 * `OnDestroy` puts the health element back where it was.
 */
using Bradaza.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Core
{
    /// <summary>
    /// Portredeki dar deneyim cubugu.
    /// </summary>
    [DefaultExecutionOrder(20010)]
    public sealed class BradazaExperienceBarR48 : MonoBehaviour
    {
        const float TrackWidth = 52f;

        /// <summary>
        /// Shared by every instance and written only through `SetMobaPresentationR76207`.
        /// `ApplyLayout` reads it each frame, so a change takes effect on the next `Update` without
        /// rebinding.
        /// </summary>
        static bool matchLayoutR76207;
        static Vector2 matchPointR76207;

        HeroProgression progression;
        HeroRosterController roster;
        RectTransform portraitMask;
        RectTransform healthBack;
        RectTransform bar;
        RectTransform track;
        RectTransform fill;
        Vector2 originalHealthPosition;
        Text levelText;
        Text xpDetails;
        bool mobaLayout;
        bool layoutReady;
        /// <summary>
        /// -1 marks a cached value as unknown, so the next change check in `Update` differs and
        /// triggers `Refresh`.
        /// </summary>
        int lastLevel = -1;
        int lastExperience = -1;
        int lastRequired = -1;
        /// <summary>
        /// Unscaled time before which `Update` will not try to bind again.
        /// </summary>
        float nextBind;

        public static void SetMobaPresentationR76207(bool active, Vector2 point)
        {
            matchLayoutR76207 = active;
            matchPointR76207 = point;
        }

        /// <summary>
        /// Runs before each play session, so static layout state from an earlier session is cleared
        /// when domain reload is disabled.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetPresentationR76207()
        {
            matchLayoutR76207 = false;
            matchPointR76207 = Vector2.zero;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Creates at most one persistent host after the first scene load. `DontDestroyOnLoad`
            // keeps it alive across scene changes, and it rebinds by itself.
            if (FindAnyObjectByType<BradazaExperienceBarR48>() != null)
                return;
            var go = new GameObject("Bradaza_DeneyimCubugu_R48");
            DontDestroyOnLoad(go);
            go.AddComponent<BradazaExperienceBarR48>();
        }

        void Update()
        {
            // While any reference is missing, it retries `Bind` at most every 0.5 unscaled
            // seconds, so retries continue even when the time scale is 0.
            if (progression == null || portraitMask == null || bar == null)
            {
                if (Time.unscaledTime < nextBind) return;
                nextBind = Time.unscaledTime + 0.5f;
                Bind();
            }
            if (progression == null || bar == null)
                return;

            ApplyLayout(matchLayoutR76207);

            // The bar is shown only when the progression object is active in the hierarchy and its
            // scene has exactly that name. If a roster exists, it must also have a current hero.
            // Otherwise the bar is hidden and left alone.
            bool improving = progression.gameObject.activeInHierarchy &&
                             progression.gameObject.scene.name == "Bradaza_LargeWorld_R26_AcikDunya 1" &&
                             (roster == null || roster.CurrentHero != null);
            if (bar.gameObject.activeSelf != improving)
                bar.gameObject.SetActive(improving);
            if (!improving)
                return;

            if (lastLevel != progression.Level || lastExperience != progression.Experience ||
                lastRequired != progression.ExperienceForNextLevel)
                Refresh();
        }

        /// <summary>
        /// Finds the motor through the roster controller, then the progression data on the motor,
        /// then the portrait mask and health back inside the named panel. It returns without
        /// changes unless all three are found.
        /// </summary>
        void Bind()
        {
            var found = FindAnyObjectByType<HeroRosterController>();
            var motor = found != null ? found.GetComponent<PlayerMotor>() : null;
            var found_progression = motor != null ? motor.GetComponent<HeroProgression>() : null;
            var panel = GameObject.Find("R31 Oyuncu Yetenek Paneli");
            var found_portrait_mask = panel != null
                ? panel.transform.Find("Portre ve Yetenekler/PortraitMask") as RectTransform : null;
            var found_health_back = found_portrait_mask != null
                ? found_portrait_mask.Find("HealthValueBack") as RectTransform : null;
            if (found_progression == null || found_portrait_mask == null || found_health_back == null)
                return;

            // Rebuilds only when the portrait or health objects are new instances, for example
            // after a scene change, or when no bar exists yet.
            if (portraitMask != found_portrait_mask || healthBack != found_health_back || bar == null)
            {
                // Puts the previously bound health element back before switching to the new one.
                RestoreHealth();
                if (bar != null)
                    Destroy(bar.gameObject);
                portraitMask = found_portrait_mask;
                healthBack = found_health_back;
                originalHealthPosition = found_health_back.anchoredPosition;
                // Keeps x and moves the health element to y = -52 (minus `TrackWidth`), making
                // room for the bar.
                found_health_back.anchoredPosition = new Vector2(originalHealthPosition.x, -TrackWidth);
                // A bar already under this mask is reused. It is rebuilt if any of its track,
                // fill, level text or experience text children is missing.
                bar = portraitMask.Find("PortraitXP_R49") as RectTransform;
                if (bar == null)
                    Build();
                else
                {
                    track = bar.Find("Track") as RectTransform;
                    fill = bar.Find("Track/Fill") as RectTransform;
                    var reparented_level = bar.Find("Level");
                    levelText = reparented_level != null ? reparented_level.GetComponent<Text>() : null;
                    var reparented_xp = bar.Find("Experience");
                    xpDetails = reparented_xp != null ? reparented_xp.GetComponent<Text>() : null;
                    if (track == null || fill == null || levelText == null || xpDetails == null)
                    {
                        Destroy(bar.gameObject);
                        Build();
                    }
                }
                // Forces `ApplyLayout` to position the new or reused bar again.
                layoutReady = false;
            }
            progression = found_progression;
            roster = motor.GetComponent<HeroRosterController>();
            // Removes an `ExperienceBar_R48` child of `PrototypeHud` if one exists, so only this
            // bar remains.
            var old = FindAnyObjectByType<PrototypeHud>();
            var detached = old != null ? old.transform.Find("ExperienceBar_R48") : null;
            if (detached != null) Destroy(detached.gameObject);
            lastLevel = lastExperience = lastRequired = -1;
            ApplyLayout(matchLayoutR76207);
            Refresh();
        }

        void Build()
        {
            // Builds the compact layout. The experience text starts hidden and is shown only in
            // the match layout.
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            bar = NewRect("PortraitXP_R49", portraitMask, typeof(Image));
            Center(bar, 0f, -74f, 92f, 14f);
            var backImage = bar.GetComponent<Image>();
            backImage.color = new Color(.025f, .019f, .017f, .93f);
            backImage.raycastTarget = false;

            var level = NewRect("Level", bar, typeof(Text));
            Center(level, -27f, 0f, 31f, 14f);
            levelText = level.GetComponent<Text>();
            levelText.font = font;
            levelText.fontSize = 13;
            levelText.fontStyle = FontStyle.Bold;
            levelText.alignment = TextAnchor.MiddleCenter;
            levelText.color = new Color(1f, .88f, .57f);
            levelText.raycastTarget = false;
            levelText.horizontalOverflow = HorizontalWrapMode.Overflow;

            track = NewRect("Track", bar, typeof(Image));
            Center(track, 18f, 0f, TrackWidth, 7f);
            track.GetComponent<Image>().color = new Color(.13f, .11f, .09f, 1f);
            track.GetComponent<Image>().raycastTarget = false;

            // Anchored and pivoted at the track's left middle with zero width, so setting the
            // width in `Refresh` fills from left to right.
            fill = NewRect("Fill", track, typeof(Image));
            fill.anchorMin = new Vector2(0f, .5f);
            fill.anchorMax = new Vector2(0f, .5f);
            fill.pivot = new Vector2(0f, .5f);
            fill.anchoredPosition = Vector2.zero;
            fill.sizeDelta = new Vector2(0f, 7f);
            fill.GetComponent<Image>().color = new Color(.96f, .73f, .28f);
            fill.GetComponent<Image>().raycastTarget = false;

            var xpRect = NewRect("Experience", bar, typeof(Text));
            xpDetails = xpRect.GetComponent<Text>();
            xpDetails.font = font;
            xpDetails.fontSize = 17;
            xpDetails.resizeTextForBestFit = true;
            xpDetails.resizeTextMinSize = 13;
            xpDetails.resizeTextMaxSize = 17;
            xpDetails.alignment = TextAnchor.MiddleCenter;
            xpDetails.color = new Color(.88f, .91f, .94f);
            xpDetails.raycastTarget = false;
            xpDetails.horizontalOverflow = HorizontalWrapMode.Wrap;
            xpDetails.verticalOverflow = VerticalWrapMode.Truncate;
            xpRect.gameObject.SetActive(false);
        }

        /// <summary>
        /// Changes parents and sizes only when the layout is first applied or the match flag flips.
        /// The match position is written on every call.
        /// </summary>
        void ApplyLayout(bool inMatch)
        {
            if (bar == null || portraitMask == null || track == null || fill == null || xpDetails == null)
                return;
            if (!layoutReady || mobaLayout != inMatch)
            {
                layoutReady = true;
                mobaLayout = inMatch;
                // The match layout moves the bar up to the mask's parent. The compact layout keeps
                // it inside the mask. Passing `false` keeps the local layout values set below.
                bar.SetParent(inMatch ? portraitMask.parent : portraitMask, false);
                bar.localScale = Vector3.one;
                // The bar takes UI raycasts only in the match layout.
                bar.GetComponent<Image>().raycastTarget = inMatch;
                if (inMatch)
                {
                    Center(bar, 0f, 0f, 116f, 126f);
                    Center(levelText.rectTransform, -10f, 32f, 86f, 28f);
                    levelText.fontSize = 22;
                    Center(xpDetails.rectTransform, -10f, -16f, 86f, TrackWidth);
                    Center(track, 50f, 0f, 8f, 110f);
                    // In the match layout the fill is anchored at the bottom centre, so its height
                    // grows upward inside the 110-high track.
                    fill.anchorMin = fill.anchorMax = fill.pivot = new Vector2(.5f, 0f);
                }
                else
                {
                    Center(bar, 0f, -74f, 92f, 14f);
                    Center(levelText.rectTransform, -27f, 0f, 31f, 14f);
                    levelText.fontSize = 13;
                    Center(track, 18f, 0f, TrackWidth, 7f);
                    fill.anchorMin = fill.anchorMax = fill.pivot = new Vector2(0f, .5f);
                }
                fill.anchoredPosition = Vector2.zero;
                xpDetails.gameObject.SetActive(inMatch);
                // Invalidates the cached level so the next `Update` calls `Refresh`, which resizes
                // the fill for the new orientation.
                lastLevel = -1;
            }
            if (mobaLayout)
                bar.anchoredPosition = matchPointR76207;
        }

        /// <summary>
        /// Caches the three progression values so `Update` can spot changes. It shows the level and
        /// scales the fill by the clamped normalized experience.
        /// </summary>
        void Refresh()
        {
            if (progression == null || fill == null || levelText == null)
                return;
            lastLevel = progression.Level;
            lastExperience = progression.Experience;
            lastRequired = progression.ExperienceForNextLevel;
            levelText.text = "SV " + lastLevel;
            // Level 10 and above is drawn as full, whatever the normalized value. For example, at
            // 0.5 the compact fill is 26 x 7 and the match fill is 8 x 55.
            float normalized = lastLevel >= 10 ? 1f : progression.ExperienceNormalized;
            fill.sizeDelta = mobaLayout
                ? new Vector2(8f, 110f * Mathf.Clamp01(normalized))
                : new Vector2(TrackWidth * Mathf.Clamp01(normalized), 7f);
            if (xpDetails != null)
                xpDetails.text = lastLevel >= 10 ? "XP\nMAKS." : "XP\n" + lastExperience + " / " + lastRequired;
        }

        static RectTransform NewRect(string name, Transform parent, System.Type graphic)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), graphic);
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Centre anchors and pivot make x and y offsets from the parent's centre, and the size
        /// delta equal to the actual size.
        /// </summary>
        static void Center(RectTransform rect, float x, float y, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        void RestoreHealth()
        {
            if (healthBack != null)
                healthBack.anchoredPosition = originalHealthPosition;
        }

        /// <summary>
        /// The bar may live under the panel, not under this object, so it has to be destroyed
        /// explicitly.
        /// </summary>
        void OnDestroy()
        {
            RestoreHealth();
            if (bar != null)
                Destroy(bar.gameObject);
        }
    }
}
