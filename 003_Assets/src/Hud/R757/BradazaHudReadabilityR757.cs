/*
 * Attaches itself to every PrototypeHud in each loaded scene and turns its MessageLog into a fixed
 * bottom-left panel whose LogText scrolls inside a clipping viewport. Static load hooks run
 * Install for scenes already present and for each later load, and Install adds or reuses the
 * component and calls Bind. Bind hides the QuestPanel, moves the log text under a viewport, styles
 * it and wires a ScrollRect once. After that, LateUpdate reruns UpdateLayout when the text, screen
 * size, canvas scale or compact mode changes, keeping the view on the newest lines unless the user
 * has scrolled up.
 */
using Bradaza.Combat;
using Bradaza.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Bradaza.Hud.R757
{
    /// <summary>
    /// Restyles the prototype HUD's message log into a fixed-size, scrollable panel so long
    /// messages stay inside the log. The message text itself is left untouched.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(3100)]
    public sealed class BradazaHudReadabilityR757 : MonoBehaviour
    {
        private const string ViewportName="R757_LogViewport";
        private RectTransform panel, viewport, content;
        private Text title, log;
        private GameObject quest;
        private Canvas canvas;
        private ScrollRect scroll;
        /// <summary>
        /// bound guards the one-time restyle in Bind, warned limits the missing-reference warning
        /// to one per component, and layoutDirty forces a full resize on the next LateUpdate.
        /// </summary>
        private bool bound, warned, layoutDirty=true;
        private string previousText;
        /// <summary>
        /// Until the first layout, the -1 start cannot match a CanvasScale result, which is at
        /// least 0.01.
        /// </summary>
        private float previousScale=-1f;
        private int previousWidth, previousHeight;
        /// <summary>
        /// Holds BradazaVisionRulesR762.Active from the last LateUpdate and selects the smaller
        /// panel size and the fixed title.
        /// </summary>
        private bool compactMatch;
        /// <summary>
        /// Captured in the first successful Bind and restored whenever compact mode is off.
        /// </summary>
        private string originalTitle;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSubscription()
        {
            // Runs before any scene loads and removes a handler that may remain on the static
            // event from an earlier run, so it is not attached twice.
            SceneManager.sceneLoaded-=SceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Subscribe()
        {
            // Removing before adding keeps a single subscription even if this hook runs again.
            SceneManager.sceneLoaded-=SceneLoaded;
            SceneManager.sceneLoaded+=SceneLoaded;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallLoaded()
        {
            // Covers scenes present before the handler could see them; if sceneLoaded also fires
            // for a scene, the GetComponent reuse and the bound flag reduce the second pass to
            // hiding the quest panel and marking the layout dirty.
            for(int index=0;index<SceneManager.sceneCount;index++) Install(SceneManager.GetSceneAt(index));
        }

        private static void SceneLoaded(Scene scene,LoadSceneMode mode)
        {
            Install(scene);
        }

        private static void Install(Scene scene)
        {
            // The search spans all loaded scenes and includes inactive HUDs, so the scene check
            // limits the work to the given scene; on an active HUD AddComponent already triggers
            // OnEnable and Bind, and the explicit call also covers inactive ones.
            PrototypeHud[] huds=FindObjectsByType<PrototypeHud>(FindObjectsInactive.Include);
            for(int index=0;index<huds.Length;index++)
            {
                PrototypeHud hud=huds[index];
                if(hud==null||hud.gameObject.scene!=scene) continue;
                BradazaHudReadabilityR757 helper=hud.GetComponent<BradazaHudReadabilityR757>();
                if(helper==null) helper=hud.gameObject.AddComponent<BradazaHudReadabilityR757>();
                helper.Bind();
            }
        }

        private void OnEnable()
        {
            Bind();
        }

        private void OnRectTransformDimensionsChange()
        {
            layoutDirty=true;
        }

        private void Bind()
        {
            // The quest panel is hidden on every Bind, before the bound check; alpha 0 and
            // disabled raycasts keep it invisible and unclickable if something reactivates it
            // before LateUpdate turns it off again.
            Transform questTransform = transform.Find("QuestPanel");
            if(questTransform!=null)
            {
                quest=questTransform.gameObject;
                CanvasGroup questGroup=quest.GetComponent<CanvasGroup>();
                if(questGroup==null) questGroup=quest.AddComponent<CanvasGroup>();
                questGroup.alpha=0f;
                questGroup.interactable=questGroup.blocksRaycasts=false;
                quest.SetActive(false);
            }
            // After the first success, Bind only requests a full relayout.
            if(bound) { layoutDirty=true; return; }
            panel = transform.Find("MessageLog") as RectTransform;
            Transform titleTransform = panel!=null ? panel.Find("LogTitle") : null;
            Transform textTransform = panel!=null ? panel.Find("LogText") : null;
            // A viewport from an earlier bind on this hierarchy may already hold LogText, so it is
            // looked up there too.
            if(textTransform==null && panel!=null) textTransform=panel.Find(ViewportName+"/LogText");
            title = titleTransform!=null ? titleTransform.GetComponent<Text>() : null;
            log = textTransform!=null ? textTransform.GetComponent<Text>() : null;
            canvas = GetComponentInParent<Canvas>();
            // A missing reference aborts before any restyling; bound stays false, so a later
            // OnEnable or Install retries.
            if(panel==null||title==null||log==null||canvas==null)
            {
                if(!warned)
                {
                    warned=true;
                    Debug.LogWarning("[BRADAZA R75.7] GENEL paneli düzenlenemedi: MessageLog, LogTitle, LogText veya Canvas bağlantısı eksik.",this);
                }
                return;
            }
            // Move the log text into a clipping scroll viewport; the same LogText component keeps
            // receiving the messages.
            viewport = panel.Find(ViewportName) as RectTransform;
            if(viewport==null)
            {
                GameObject viewportObject=new GameObject(ViewportName,typeof(RectTransform),typeof(Image),typeof(RectMask2D));
                viewportObject.layer=panel.gameObject.layer;
                viewport=viewportObject.GetComponent<RectTransform>();
                viewport.SetParent(panel,false);
            }
            Image viewportImage=viewport.GetComponent<Image>();
            if(viewportImage==null) viewportImage=viewport.gameObject.AddComponent<Image>();
            // The nearly transparent image makes the viewport a raycast target, so the ScrollRect
            // receives wheel and drag input over the whole log area.
            viewportImage.color=new Color(0f,0f,0f,0.01f);
            viewportImage.raycastTarget=true;
            if(viewport.GetComponent<RectMask2D>()==null) viewport.gameObject.AddComponent<RectMask2D>();
            content=log.rectTransform;
            content.SetParent(viewport,false);
            // Top-stretch anchors with a top pivot make the width follow the viewport while
            // UpdateLayout sets the height, and a positive anchoredPosition.y scrolls the text
            // upward.
            content.anchorMin=new Vector2(0f,1f);
            content.anchorMax=Vector2.one;
            content.pivot=new Vector2(.5f,1f);
            content.anchoredPosition=Vector2.zero;
            content.sizeDelta=Vector2.zero;
            log.resizeTextForBestFit=false;
            log.fontStyle=FontStyle.Normal;
            log.color=new Color(.97f,.96f,.91f,1f);
            log.lineSpacing=1.18f;
            log.alignment=TextAnchor.UpperLeft;
            log.horizontalOverflow=HorizontalWrapMode.Wrap;
            // Vertical overflow lets preferredHeight report the full wrapped height that
            // UpdateLayout sizes the content to.
            log.verticalOverflow=VerticalWrapMode.Overflow;
            log.raycastTarget=false;
            title.resizeTextForBestFit=false;
            originalTitle=title.text;
            title.fontStyle=FontStyle.Bold;
            title.alignment=TextAnchor.MiddleLeft;
            title.raycastTarget=false;
            Image backing=panel.GetComponent<Image>();
            // The backing and border stop catching raycasts so pointer input reaches the viewport.
            if(backing!=null) { backing.color=new Color(.025f,.022f,.018f,.96f); backing.raycastTarget=false; }
            Transform border=panel.Find("Border");
            if(border!=null)
            {
                Graphic[] graphics=border.GetComponentsInChildren<Graphic>(true);
                for(int index=0;index<graphics.Length;index++) graphics[index].raycastTarget=false;
            }
            scroll = panel.GetComponent<ScrollRect>();
            if(scroll==null) scroll=panel.gameObject.AddComponent<ScrollRect>();
            scroll.content=content;
            scroll.viewport=viewport;
            scroll.horizontal=false;
            scroll.vertical=true;
            scroll.movementType=ScrollRect.MovementType.Clamped;
            scroll.inertia=true;
            scroll.scrollSensitivity=36f;
            bound=true;
            UpdateLayout(true);
        }

        private void LateUpdate()
        {
            // Re-hidden every frame in case other code reactivates it.
            if(quest!=null&&quest.activeSelf) quest.SetActive(false);
            if(!bound||log==null||canvas==null) return;
            bool previousCompact=compactMatch;
            compactMatch=BradazaVisionRulesR762.Active;
            if(compactMatch!=previousCompact) layoutDirty=true;
            title.text=compactMatch ? "MAÇ GÜNLÜĞÜ" : originalTitle;
            float scaleFactor=CanvasScale();
            // A full resize runs on the dirty flag, a screen-size change or a canvas-scale change;
            // a text change alone only recomputes the content height and scroll position.
            bool resize=layoutDirty||Screen.width!=previousWidth||Screen.height!=previousHeight||!Mathf.Approximately(scaleFactor,previousScale);
            if(resize||previousText!=log.text) UpdateLayout(resize);
        }

        private void UpdateLayout(bool resize)
        {
            // currentOverflow is how far the content can scroll, and currentY is how far it is
            // scrolled up. Example: content 500 and viewport 284 give overflow 216, so y 215
            // counts as at the bottom and follows, while y 100 stays at 100. A first layout, with
            // previousText null, or content that fits also follows.
            float currentOverflow=Mathf.Max(0f,content.rect.height-viewport.rect.height);
            float currentY=Mathf.Max(0f,content.anchoredPosition.y);
            // Stay pinned to the newest entries when already there; otherwise keep the user's
            // scroll position.
            bool follow=previousText==null||currentOverflow<=1f||currentY>=currentOverflow-2f;
            float scaleFactor=CanvasScale();
            if(resize)
            {
                // Pinned to the bottom-left corner with a 24-unit margin: 380 by 220 in compact
                // mode, 485 by 360 otherwise.
                panel.anchorMin=panel.anchorMax=panel.pivot=Vector2.zero;
                panel.anchoredPosition=new Vector2(24f,24f);
                panel.sizeDelta=compactMatch ? new Vector2(380f,220f) : new Vector2(485f,360f);
                RectTransform titleRect=title.rectTransform;
                titleRect.anchorMin=new Vector2(0f,1f);
                titleRect.anchorMax=Vector2.one;
                titleRect.pivot=new Vector2(.5f,1f);
                titleRect.anchoredPosition=new Vector2(0f,-12f);
                titleRect.sizeDelta=new Vector2(-32f,38f);
                viewport.anchorMin=Vector2.zero;
                viewport.anchorMax=Vector2.one;
                // The insets leave 60 units at the top for the title, so the visible log is 144
                // high in compact mode and 284 otherwise.
                viewport.offsetMin=new Vector2(16f,16f);
                viewport.offsetMax=new Vector2(-16f,-60f);
                // Scale the font sizes with the canvas, within fixed bounds.
                log.fontSize=Mathf.Clamp(Mathf.CeilToInt(12f/scaleFactor),24,30);
                // Dividing by the canvas scale keeps the on-screen size steady within the bounds;
                // example: scale 0.45 gives ceil(26.7) = 27 for the log, while scale 1 gives 12,
                // raised to the floor of 24.
                title.fontSize=Mathf.Clamp(Mathf.CeilToInt(13f/scaleFactor),26,34);
            }
            // The content is at least as tall as the viewport, plus 4 units of padding; example:
            // preferredHeight 310.2 gives 315, and with a 284 viewport the overflow is 31.
            float contentHeight=Mathf.Max(viewport.rect.height,Mathf.Ceil(log.preferredHeight)+4f);
            content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,contentHeight);
            float overflow=Mathf.Max(0f,contentHeight-viewport.rect.height);
            // Following pins the content to its full overflow, the newest lines; otherwise the old
            // position is clamped so shrunken content leaves no blank gap.
            content.anchoredPosition=new Vector2(0f,follow ? overflow : Mathf.Clamp(currentY,0f,overflow));
            // Stopping the scroll velocity keeps inertia from carrying the view away from the
            // position just set.
            if(follow||resize) scroll.StopMovement();
            previousText=log.text;
            previousScale=scaleFactor;
            previousWidth=Screen.width;
            previousHeight=Screen.height;
            layoutDirty=false;
        }

        private float CanvasScale()
        {
            Canvas root = canvas.rootCanvas;
            // The 0.01 floor keeps the font-size division finite.
            return Mathf.Max(.01f,root!=null ? root.scaleFactor : canvas.scaleFactor);
        }
    }
}
