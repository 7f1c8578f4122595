/*
 * Shows a short-lived world-space damage number. Spawn builds a new object with a red label and a
 * darker shadow label reading "-N" near the anchor, and LateUpdate then drifts it, matches the
 * main camera's rotation, fades it and destroys it. Spawn returns null and creates nothing while
 * ScreenFeedbackOwnerR7615 is set, when the anchor fails the vision rule, or when amount is zero
 * or less. Each instance owns its own GameObject and removes itself, and nothing tracks live
 * instances.
 */
using UnityEngine;

namespace Bradaza.Combat
{
    public sealed class FloatingDamageText : MonoBehaviour
    {
        public static Object ScreenFeedbackOwnerR7615 { get; set; }

        /// <summary>
        /// Runs at the start of each play session, so a value left from an earlier session cannot
        /// keep suppressing spawns when static fields survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetFeedbackR7615()
        {
            ScreenFeedbackOwnerR7615 = null;
        }

        private const float Lifetime = 0.9f;
        private const float FadeStartsAt = 0.28f;

        private static readonly Color DamageColor = new(1f, 0.06f, 0.025f, 1f);
        private static readonly Color ShadowColor = new(0.08f, 0.005f, 0.005f, 0.82f);

        private TextMesh damageLabel;
        private TextMesh shadowLabel;
        private Camera facingCamera;
        private Vector3 driftVelocity;
        private float age;

        /// <summary>
        /// Empty until Initialize has created the label.
        /// </summary>
        public string DisplayText => damageLabel == null ? string.Empty : damageLabel.text;

        public static FloatingDamageText Spawn(float amount, Vector3 anchor)
        {
            if (ScreenFeedbackOwnerR7615 != null)
                return null;
            if (!BradazaVisionRulesR762.CanRenderPoint(anchor))
                return null;
            if (amount <= 0f)
                return null;
            GameObject gameObject = new GameObject("FloatingDamageText");
            FloatingDamageText spawned = gameObject.AddComponent<FloatingDamageText>();
            spawned.Initialize(amount, anchor);
            return spawned;
        }

        private void Initialize(float amount, Vector3 anchor)
        {
            facingCamera = Camera.main;

            // Offset within ±0.46 sideways, ±0.18 in depth and 0.12 to 0.52 upward, so numbers
            // from repeated hits do not land exactly on top of each other.
            Vector2 horizontal = Random.insideUnitCircle;
            transform.position = anchor + new Vector3(
                horizontal.x * 0.46f,
                Random.Range(0.12f, 0.52f),
                horizontal.y * 0.18f);

            Vector3 cameraRight = facingCamera != null ? facingCamera.transform.right : Vector3.right;
            driftVelocity = Vector3.up * Random.Range(0.72f, 0.92f)
                + cameraRight * Random.Range(-0.12f, 0.12f);

            // Rounded and raised to at least 1, so 0.3 damage still shows "-1" and 12.6 shows
            // "-13".
            string label = string.Format("-{0}", Mathf.Max(1, Mathf.RoundToInt(amount)));

            Font labelFont = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            damageLabel = CreateLabel(gameObject, label, labelFont, DamageColor, 301);

            GameObject shadow = new GameObject("Shadow");
            shadow.transform.SetParent(transform, false);
            // Once FaceCamera runs, local +z points away from the camera, so the shadow sits
            // slightly behind, below and to the right of the main text.
            shadow.transform.localPosition = new Vector3(0.025f, -0.025f, 0.012f);
            shadowLabel = CreateLabel(shadow, label, labelFont, ShadowColor, 300);

            FaceCamera();
        }

        private static TextMesh CreateLabel(
            GameObject target,
            string text,
            Font font,
            Color color,
            int sortingOrder)
        {
            TextMesh label = target.AddComponent<TextMesh>();
            label.text = text;
            label.font = font;
            label.fontSize = 72;
            label.characterSize = 0.045f;
            label.fontStyle = FontStyle.Bold;
            label.alignment = TextAlignment.Center;
            label.anchor = TextAnchor.MiddleCenter;
            label.color = color;
            label.richText = false;

            // TextMesh needs a MeshRenderer, which Unity adds alongside it, so this lookup finds
            // one.
            MeshRenderer renderer = target.GetComponent<MeshRenderer>();
            if (font != null)
                renderer.sharedMaterial = font.material;

            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // The main label uses 301 and the shadow 300, so the shadow draws underneath.
            renderer.sortingOrder = sortingOrder;
            return label;
        }

        private void LateUpdate()
        {
            // Leaving the visible area ends the label at once instead of letting it finish its
            // fade.
            if (!BradazaVisionRulesR762.CanRenderPoint(transform.position))
            {
                Destroy(gameObject);
                return;
            }
            age += Time.deltaTime;
            transform.position += driftVelocity * Time.deltaTime;
            FaceCamera();

            float fadeDuration = Lifetime - FadeStartsAt;
            // Fully opaque until 0.28 s, then fades linearly over 0.62 s. At age 0.59 alpha is
            // 0.5, which gives 0.5 on the label and 0.41 on the shadow.
            float alpha = 1f - Mathf.Clamp01((age - FadeStartsAt) / fadeDuration);
            SetAlpha(damageLabel, DamageColor.a * alpha);
            SetAlpha(shadowLabel, ShadowColor.a * alpha);

            if (age >= Lifetime)
                Destroy(gameObject);
        }

        private void FaceCamera()
        {
            if (facingCamera == null)
                facingCamera = Camera.main;
            if (facingCamera != null)
                transform.rotation = facingCamera.transform.rotation;
        }

        private static void SetAlpha(TextMesh label, float alpha)
        {
            if (label == null)
                return;
            Color color = label.color;
            color.a = alpha;
            label.color = color;
        }
    }
}
