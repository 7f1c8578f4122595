/*
 * Makes an object pulse in size around the scale it had at Awake, using unscaled time so the pulse
 * continues when Time.timeScale is 0. With the defaults, the scale swings ±8% at 4.5 rad/s.
 * OnDisable restores the base scale, and OnEnable recaptures it only if it is still zero.
 */
using UnityEngine;

namespace Bradaza.Combat
{
    [DisallowMultipleComponent]
    public sealed class TargetSelectionIndicator : MonoBehaviour
    {
        [SerializeField] private float pulseAmount = 0.08f;
        [SerializeField] private float pulseSpeed = 4.5f;

        private Vector3 baseScale;

        private void Awake()
        {
            baseScale = transform.localScale;
        }

        private void OnEnable()
        {
            if (baseScale == Vector3.zero)
            {
                baseScale = transform.localScale;
            }
        }

        private void Update()
        {
            float scale = 1f + Mathf.Sin(Time.unscaledTime * pulseSpeed) * pulseAmount;
            transform.localScale = baseScale * scale;
        }

        private void OnDisable()
        {
            if (baseScale != Vector3.zero)
            {
                transform.localScale = baseScale;
            }
        }
    }
}
