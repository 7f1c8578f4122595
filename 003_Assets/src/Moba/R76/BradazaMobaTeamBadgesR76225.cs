/*
 * Shows a single persistent overlay that replaces the practice tab's match text. The overlay has
 * team icons, the two kill counts, the match clock and tower counts, all read from the practice
 * component every 0.2 s of unscaled time. EnsureInstalled runs after scene load and keeps one
 * scene instance, creating it if none exists. Awake marks that instance DontDestroyOnLoad. Bind
 * locates the original text by hierarchy path, loads two sprites from Resources and builds the
 * overlay under the same bar. Refresh then copies the original text's layout into the overlay and
 * hides the original text while the overlay shows. The original's enabled flag is captured in
 * originalEnabled and restored whenever the overlay hides, is released or the component is
 * disabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Moba.R76
{
    // Gerçek Skor/Süre/Kule üçlüsünü okuyan tek Canvas görünümü. Asla kendi skor sahibi değildir.
    [DisallowMultipleComponent]
    public sealed class BradazaMobaTeamBadgesR76225 : MonoBehaviour
    {
        /// <summary>
        /// Also used to find and remove an overlay left under the bar by an earlier Bind.
        /// </summary>
        private const string ViewName = "R76225_TakimIkonlari";
        private static BradazaMobaTeamBadgesR76225 instance;
        [SerializeField] private BradazaMobaPracticeR768 practice;
        [SerializeField] private Text original;
        [SerializeField] private bool originalEnabled;
        [SerializeField] private RectTransform view;
        [SerializeField] private Text blueScore, redScore, clock, towers;
        private Sprite blueIcon, redIcon;
        private float nextScan;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => instance = null;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot() => EnsureInstalled();

        public static void EnsureInstalled()
        {
            if (!Application.isPlaying) return;
            if (instance == null)
                foreach (BradazaMobaTeamBadgesR76225 candidate in Resources.FindObjectsOfTypeAll<BradazaMobaTeamBadgesR76225>())
                    if (candidate != null && candidate.gameObject.scene.IsValid())
                    {
                        if (instance == null) instance = candidate;
                        else { candidate.enabled = false; Destroy(candidate); }
                    }
            if (instance == null) instance = new GameObject("BradazaMobaTeamBadgesR76225").AddComponent<BradazaMobaTeamBadgesR76225>();
            // Forces the instance active and refreshes immediately instead of waiting for the next
            // scan.
            instance.gameObject.SetActive(true); instance.enabled = true; instance.nextScan = 0f; instance.Refresh();
        }

        private void Awake()
        {
            // Only the duplicate component is destroyed; its GameObject stays.
            if (instance != null && instance != this) { Destroy(this); return; }
            instance = this;
            Object.DontDestroyOnLoad(gameObject);
        }
        private void LateUpdate()
        {
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + .2f; Refresh();
        }

        private void Refresh()
        {
            // Any lost reference triggers a rebind. If Bind fails, the next scan 0.2 s later
            // retries.
            if (original == null || view == null || blueScore == null || redScore == null || clock == null || towers == null)
                if (!Bind()) return;
            bool show = practice != null && practice.isActiveAndEnabled && practice.Match != null &&
                        original.gameObject.activeInHierarchy && (practice.Live || practice.Finished);
            view.gameObject.SetActive(show);
            // While the overlay shows, the original text is disabled; when hidden, the original
            // gets back its captured state.
            original.enabled = !show && originalEnabled;
            if (!show) return;
            // The layout is copied on every refresh so the overlay follows the original if that
            // text moves or resizes.
            RectTransform source = original.rectTransform;
            view.anchorMin = source.anchorMin; view.anchorMax = source.anchorMax;
            view.pivot = source.pivot; view.anchoredPosition = source.anchoredPosition;
            view.sizeDelta = source.sizeDelta;
            blueScore.text = practice.Kills(0).ToString();
            redScore.text = practice.Kills(1).ToString();
            clock.text = BradazaMobaPracticeRulesR768.Clock(practice.Match.Elapsed);
            towers.text = "Kule " + practice.Towers(0) + ":" + practice.Towers(1);
        }

        private bool Bind()   // Çalışma anında runtime AssetBundle yüklenmez; yalnızca kurulum sprite'ları.
        {
            // Restores the original text and destroys any previous overlay, so a failed bind
            // leaves every reference null for the next retry.
            ReleaseView();
            GameObject tab = GameObject.Find("R768_4v4_Antrenman");
            RectTransform bar = tab != null ? tab.transform.Find("Mac") as RectTransform : null;
            Transform originalText = bar != null ? bar.Find("Text") : null;
            Text resolvedOriginal = originalText != null ? originalText.GetComponent<Text>() : null;
            BradazaMobaPracticeR768 resolvedPractice = tab != null ? tab.GetComponentInParent<BradazaMobaPracticeR768>() : null;
            if (resolvedOriginal == null || resolvedPractice == null) return false;
            if (blueIcon == null) blueIcon = Resources.Load<Sprite>("BradazaMobaR76225/team_blue");
            if (redIcon == null) redIcon = Resources.Load<Sprite>("BradazaMobaR76225/team_red");
            if (blueIcon == null || redIcon == null) return false;
            practice = resolvedPractice;
            original = resolvedOriginal;
            originalEnabled = resolvedOriginal.enabled;
            Transform previous = bar.Find(ViewName);
            // A leftover overlay means the original may currently be disabled by Refresh, so the
            // restore value is forced to true. The leftover is deactivated at once because Destroy
            // only takes effect at the end of the frame.
            if (previous != null)
            { originalEnabled = true; previous.gameObject.SetActive(false); Destroy(previous.gameObject); }
            // The layout is a 510×42 bar centred on the original: icons at x −230 and −86, scores
            // at −191 and −125 around a separator at −158, the clock at 0 and the towers at 125.
            view = Rect(ViewName, bar, Vector2.zero, new Vector2(510f, 42f));
            Color blue = new Color(0.28f,0.76f,1f), red = new Color(1f,0.36f,0.29f);
            Icon("MaviTakim", -230f, blueIcon);
            blueScore = Label("MaviSkor", -191f, 42f, 24, blue);
            Label("Ayirici", -158f, 18f, 21, Color.white).text = "—";
            redScore = Label("KirmiziSkor", -125f, 42f, 24, red);
            Icon("KirmiziTakim", -86f, redIcon);
            clock = Label("MacSuresi", 0f, 110f, 21, new Color(.91f,.94f,.96f));
            towers = Label("Kuleler", 125f, 140f, 20, new Color(.8f,.86f,.88f));
            // Starts hidden; Refresh decides visibility on each scan.
            view.gameObject.SetActive(false);
            return true;
        }
        /// <summary>
        /// Pivot and anchors are centred, so each position is an offset from the parent's centre.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        { RectTransform r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>(); r.SetParent(parent,false); r.pivot=r.anchorMin=r.anchorMax=new Vector2(.5f,.5f); r.anchoredPosition=position; r.sizeDelta=size; return r; }
        private void Icon(string name, float x, Sprite sprite)
        { Image i = Rect(name, view, new Vector2(x,0f), new Vector2(36f,36f)).gameObject.AddComponent<Image>(); i.sprite=sprite; i.color=Color.white; i.preserveAspect=true; i.raycastTarget=false; }
        /// <summary>
        /// Uses the original text's font, or the built-in LegacyRuntime.ttf when it has none. Best
        /// fit shrinks text from fontSize down to 14. Raycasts and rich text are off.
        /// </summary>
        private Text Label(string name, float x, float width, int fontSize, Color color)
        { Text t = Rect(name, view, new Vector2(x,0f), new Vector2(width,38f)).gameObject.AddComponent<Text>(); t.font=original.font != null ? original.font : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); t.fontSize=fontSize; t.alignment=TextAnchor.MiddleCenter; t.color=color; t.raycastTarget=false; t.supportRichText=false; t.resizeTextForBestFit=true; t.resizeTextMinSize=14; t.resizeTextMaxSize=fontSize; t.horizontalOverflow=HorizontalWrapMode.Wrap; t.verticalOverflow=VerticalWrapMode.Truncate; return t; }
        private void ReleaseView()
        {
            if (original!=null) original.enabled=originalEnabled;
            if (view!=null) { view.gameObject.SetActive(false); Destroy(view.gameObject); }
            original=null; view=null; practice=null; blueScore=redScore=clock=towers=null;
        }
        /// <summary>
        /// Only hides and restores here; references are kept so re-enabling can show the overlay
        /// again without rebinding.
        /// </summary>
        private void OnDisable() { if (original!=null) original.enabled=originalEnabled; if (view!=null) view.gameObject.SetActive(false); }
        /// <summary>
        /// The static is cleared only when it points at this instance.
        /// </summary>
        private void OnDestroy() { ReleaseView(); if (instance==this) instance=null; }
    }
}
