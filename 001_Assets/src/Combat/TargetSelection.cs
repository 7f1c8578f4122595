/*
 * Tracks whether this object's combatant is the selected target and shows that with a ring child
 * that is created on first selection. Any assigned indicator object is only ever switched off,
 * never shown. Selection is forced off when vision rules hide the combatant, when it is missing or
 * dead, and when its Died event fires.
 */
using UnityEngine;

namespace Bradaza.Combat
{
    public sealed class Targetable : MonoBehaviour
    {
        [SerializeField] private GameObject selectionIndicator;
        /// <summary>
        /// Created by SetSelected the first time selection turns on, then reused by later calls.
        /// </summary>
        private BradazaTargetRingR3115 fallbackRing;

        public Combatant Combatant { get; private set; }
        public bool IsSelected { get; private set; }

        private void Awake()
        {
            Combatant = GetComponent<Combatant>();
            if (Combatant != null)
            {
                // Removed again in OnDestroy, so the combatant's event keeps no handler for a
                // destroyed component.
                Combatant.Died += HandleDied;
            }
            // Sets the indicator's starting state to inactive.
            SetSelected(false);
        }

        private void OnDestroy()
        {
            if (Combatant != null)
            {
                Combatant.Died -= HandleDied;
            }
        }

        public void SetSelected(bool selected)
        {
            // For example, SetSelected(true) on a live combatant that CanRenderActor rejects
            // leaves IsSelected false and hides the ring.
            selected = selected && BradazaVisionRulesR762.CanRenderActor(Combatant);
            IsSelected = selected
                && Combatant != null
                && Combatant.IsAlive;

            // R3.11.5: Eski screen-space indikatör hiçbir zaman açılmaz.
            if (selectionIndicator != null
                && selectionIndicator != gameObject
                && !transform.IsChildOf(selectionIndicator.transform))
            {
                selectionIndicator.SetActive(false);
            }

            if (IsSelected)
            {
                if (fallbackRing == null)
                {
                    var ringObject = new GameObject("R3117 Secili Hedef");
                    ringObject.transform.SetParent(transform, false);
                    fallbackRing = ringObject.AddComponent<BradazaTargetRingR3115>();
                }

                fallbackRing.Show(Combatant, new Color(1f, 0.25f, 0.08f));
            }
            else if (fallbackRing != null)
            {
                fallbackRing.Hide();
            }
        }

        private void HandleDied(Combatant _, DamageInfo __)
        {
            SetSelected(false);
        }

        public void Configure(GameObject indicator)
        {
            // Skips this object and its ancestors, because deactivating them would also disable
            // this component.
            if (selectionIndicator != null
                && selectionIndicator != indicator
                && selectionIndicator != gameObject
                && !transform.IsChildOf(selectionIndicator.transform))
            {
                selectionIndicator.SetActive(false);
            }
            selectionIndicator = indicator;
            // Re-checks the current selection, which turns it off if the combatant has died or can
            // no longer be rendered.
            SetSelected(IsSelected);
        }
    }
}
