/*
 * Gives visual feedback when the Combatant on the same object takes damage. While enabled it
 * listens to Damaged. Each hit that the vision rule allows tints every assigned renderer with
 * flashColor for flashDuration seconds, then removes the tint. A hit during a running flash stops
 * it and starts a fresh one, so rapid hits keep the tint on instead of stacking coroutines.
 * Objects not tagged Player also spawn a floating damage number at the combatant's aim point.
 */
using System.Collections;
using UnityEngine;

namespace Bradaza.Combat
{
    [RequireComponent(typeof(Combatant))]
    public sealed class DamageFeedback : MonoBehaviour
    {
        [SerializeField] private Renderer[] renderers;
        [SerializeField] private Color flashColor = new(1f, 0.25f, 0.12f, 1f);
        [SerializeField] private float flashDuration = 0.12f;
        [SerializeField] private bool showFloatingDamageText = true;

        private Combatant combatant;
        /// <summary>
        /// One block is reused for every renderer and every flash, so hits allocate no new blocks
        /// here.
        /// </summary>
        private MaterialPropertyBlock propertyBlock;
        private Coroutine flashRoutine;
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        private void Awake()
        {
            combatant = GetComponent<Combatant>();
            propertyBlock = new MaterialPropertyBlock();
        }

        private void OnEnable()
        {
            if (combatant != null)
                combatant.Damaged += OnDamaged;
        }

        private void OnDisable()
        {
            if (combatant != null)
                combatant.Damaged -= OnDamaged;
        }

        private void OnDamaged(Combatant damagedCombatant, DamageInfo damage)
        {
            if (!BradazaVisionRulesR762.CanRenderActor(damagedCombatant))
                return;

            // Flash sets flashRoutine back to null when it finishes, so it is non-null only while
            // a tint is showing.
            if (flashRoutine != null)
                StopCoroutine(flashRoutine);

            flashRoutine = StartCoroutine(Flash());
            if (showFloatingDamageText && !CompareTag("Player"))
                FloatingDamageText.Spawn(damage.Amount, damagedCombatant.AimPoint);
        }

        private IEnumerator Flash()
        {
            SetFlashColor(flashColor);
            yield return new WaitForSeconds(flashDuration);
            ClearFlashColor();
            flashRoutine = null;
        }

        private void SetFlashColor(Color color)
        {
            if (renderers == null)
                return;

            foreach (Renderer renderer in renderers)
            {
                if (renderer == null)
                    continue;

                // Reading the renderer's current block first keeps any other overrides it carries,
                // so only the colour is replaced.
                renderer.GetPropertyBlock(propertyBlock);
                propertyBlock.SetColor(BaseColor, color);
                renderer.SetPropertyBlock(propertyBlock);
            }
        }

        private void ClearFlashColor()
        {
            if (renderers == null)
                return;

            // Passing null drops every per-renderer override, not just the flash colour, and the
            // renderers fall back to their material values.
            foreach (Renderer renderer in renderers)
                if (renderer != null)
                    renderer.SetPropertyBlock(null);
        }

        public void Configure(Renderer[] visualRenderers)
        {
            renderers = visualRenderers;
        }
    }
}
