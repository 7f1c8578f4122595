/*
 * Keeps a world-space bar in step with one Combatant: while enabled it subscribes to health, death
 * and respawn events, redraws fill and colour on each, and turns the bar to face the main camera
 * every LateUpdate. The canvas shows only when the target is alive, renderable under the vision
 * rules and has no custom overhead bar. Configure swaps the target and parts at runtime.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Combat
{
    /// <summary>World-space health UI that can be attached to a player or enemy.</summary>
    public sealed class WorldHealthBar : MonoBehaviour
    {
        [SerializeField] private Combatant target;
        [SerializeField] private Image fill;
        [SerializeField] private Canvas canvas;
        [SerializeField] private Text valueText;

        /// <summary>
        /// Records which combatant the handlers are attached to, so Unbind detaches from it even
        /// after target has changed.
        /// </summary>
        private Combatant subscribed;

        private void Awake()
        {
            if (canvas == null)
            {
                canvas = GetComponent<Canvas>();
            }
        }

        private void OnEnable()
        {
            Bind();
        }

        private void Start()
        {
            if (target != null)
            {
                Refresh(target);
            }
        }

        private void OnDisable()
        {
            Unbind();
        }

        private void Bind()
        {
            // Unbinding first keeps repeated Bind calls from stacking duplicate handlers.
            Unbind();
            // Configure on an inactive object leaves it unsubscribed until OnEnable binds it.
            if (target == null || !isActiveAndEnabled)
            {
                return;
            }
            subscribed = target;
            subscribed.HealthChanged += Refresh;
            subscribed.Died += OnDied;
            subscribed.Respawned += Refresh;
            Refresh(target);
        }

        private void Unbind()
        {
            if (subscribed == null)
            {
                return;
            }
            subscribed.HealthChanged -= Refresh;
            subscribed.Died -= OnDied;
            subscribed.Respawned -= Refresh;
            subscribed = null;
        }

        private void LateUpdate()
        {
            // Visibility is re-evaluated each frame only while the vision rules ask for a
            // presentation refresh.
            if (BradazaVisionRulesR762.RefreshPresentation && canvas != null && target != null)
            {
                // A model's named custom UI is authoritative: suppress only the
                // generic component and never hide other readability CISs.
                canvas.enabled = target.IsAlive && BradazaVisionRulesR762.CanRenderActor(target)
                    && target.GetComponent<IBradazaOverheadHealthBarR767>()?.HasCustomOverheadHealthBar != true;
            }
            Camera cam = Camera.main;
            if (cam != null)
            {
                transform.rotation = cam.transform.rotation;
            }
        }

        private void Refresh(Combatant combatant)
        {
            if (canvas != null)
            {
                canvas.enabled = combatant.IsAlive && BradazaVisionRulesR762.CanRenderActor(combatant)
                    && combatant.GetComponent<IBradazaOverheadHealthBarR767>()?.HasCustomOverheadHealthBar != true;
            }
            if (fill != null)
            {
                float normalized = Mathf.Clamp01(combatant.HealthNormalized);
                // A Filled image with a sprite uses fillAmount; any other image is shrunk on X
                // instead. Example: at 0.25 health a radial bar gets fillAmount 0.25, while a
                // plain bar keeps 1 and gets scale.x 0.25.
                bool radial = fill.type == Image.Type.Filled && fill.sprite != null;
                fill.fillAmount = radial ? normalized : 1f;
                var scale = fill.rectTransform.localScale;
                scale.x = radial ? 1f : normalized;
                fill.rectTransform.localScale = scale;
                fill.color = BradazaStatRulesR11.HealthColor(normalized);
                fill.raycastTarget = false;
            }
            if (valueText != null)
            {
                // R3.11.5: Sağlık barı kendi çizgisinde kalır; sayı taşarak üstünden geçmez.
                valueText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Hides the bar on death; a Respawned event runs Refresh, which shows it again.
        /// </summary>
        private void OnDied(Combatant _, DamageInfo __)
        {
            if (canvas != null)
            {
                canvas.enabled = false;
            }
        }

        public void Configure(Combatant healthTarget, Canvas worldCanvas, Image fillImage, Text healthValueText = null)
        {
            // Detaches from the old target before replacing references, then rebinds and refreshes
            // at once.
            Unbind();
            target = healthTarget;
            canvas = worldCanvas;
            fill = fillImage;
            valueText = healthValueText;
            Bind();
        }
    }
}
