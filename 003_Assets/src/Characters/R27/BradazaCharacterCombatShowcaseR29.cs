/*
 * In Awake, each usable entry gets its own copy of the source definition with aggression, vision
 * and leash overridden, and its NPC brain is reconfigured with that copy. Every 0.35 s of unscaled
 * time, RefreshActivation finds the player, falling back to any PlayerMotor in the scene. It then
 * activates or deactivates NPCs by horizontal distance, with a 5 m band between the two
 * thresholds. OnDisable brings back NPCs this component hid. OnDestroy hands each brain its source
 * definition again before destroying the copy. OnGUI draws titles over nearby living, unhidden
 * NPCs.
 */
using System;
using UnityEngine;
using Bradaza.Combat;
using Bradaza.Player;

namespace Bradaza.Characters.R27
{
    /// <summary>
    /// Combat preview.  Every entry gets an independent aggressive runtime definition copy,
    /// is hidden or woken by distance to the player and is restored and cleaned up on exit.
    /// </summary>
    [DefaultExecutionOrder(-250)]
    [DisallowMultipleComponent]
    public sealed class BradazaCharacterCombatShowcaseR29 : MonoBehaviour
    {
        [Serializable]
        public sealed class Entry
        {
            public GameObject npc;
            public BradazaCharacterDefinitionR27 sourceDefinition;
            public string title;
            public float labelHeight;

            /// <summary>
            /// Filled only in Awake; entries handed in later through Configure get no runtime copy
            /// or cached components.
            /// </summary>
            [NonSerialized] internal BradazaCharacterDefinitionR27 runtimeDefinition;
            [NonSerialized] internal BradazaCharacterNpcR27 brain;
            [NonSerialized] internal BradazaCharacterAnimationsR27 animations;
            [NonSerialized] internal Combatant actor;
            /// <summary>
            /// Set only when this component deactivated the NPC, so OnDisable reactivates only NPCs
            /// it hid itself.
            /// </summary>
            [NonSerialized] internal bool hiddenByDistance;
        }

        [SerializeField] private Transform player;
        [SerializeField] private GameObject originalPreview;
        /// <summary>
        /// Stored and exposed here only; nothing in this class toggles the original preview.
        /// </summary>
        [SerializeField] private bool originalPreviewWasActive = true;
        [SerializeField] private Entry[] entries = new Entry[0];
        [Header("Combat preview - metres")]
        [SerializeField][Min(1f)] private float aggressionDistance = 7f;
        [SerializeField][Min(1f)] private float returnDistance = 18f;
        [SerializeField][Min(1f)] private float activeDistance = 55f;
        [SerializeField][Min(1f)] private float nameDistance = 30f;
        private float nextRefresh;
        private Camera viewCamera;
        private GUIStyle nameStyle;

        public GameObject OriginalPreview => originalPreview;
        public bool OriginalPreviewWasActive => originalPreviewWasActive;
        public Entry[] Entries => entries;

        public void Configure(Transform target, GameObject preview, bool previewWasActive, Entry[] values)
        {
            player = target;
            originalPreview = preview;
            originalPreviewWasActive = previewWasActive;
            // A null array becomes empty so the loops never need a null check on entries.
            entries = values ?? new Entry[0];
        }

        private void Awake()
        {
            foreach (Entry entry in entries)
            {
                if (entry == null || entry.npc == null || entry.sourceDefinition == null) continue;
                entry.brain = entry.npc.GetComponent<BradazaCharacterNpcR27>();
                entry.animations = entry.npc.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
                entry.actor = entry.npc.GetComponent<Combatant>();
                // Entries without a brain or animations keep no runtime copy, so OnDestroy skips
                // them.
                if (entry.brain == null || entry.animations == null) continue;
                entry.runtimeDefinition = Instantiate(entry.sourceDefinition);
                entry.runtimeDefinition.name = entry.sourceDefinition.name + " (R29 Play)";
                // The copy is kept out of the hierarchy and never saved, so OnDestroy must destroy
                // it explicitly.
                entry.runtimeDefinition.hideFlags = HideFlags.HideAndDontSave;
                entry.runtimeDefinition.aggressive = true;
                entry.runtimeDefinition.visionRange = Mathf.Max(1f, aggressionDistance);
                // Leash is at least vision plus 5 m. With the defaults, vision is 7 and leash is
                // max(18, 12) = 18.
                entry.runtimeDefinition.leashRange = Mathf.Max(returnDistance, entry.runtimeDefinition.visionRange + 5f);
                entry.brain.Configure(entry.runtimeDefinition, entry.animations);
            }
        }

        private void Start()
        {
            RefreshActivation();
            // Logs the entry count and the aggression distance to the console.
            Debug.Log("[BRADAZA R29] " + entries.Length + " savas NPC'si hazir. Yaklasik "
                + aggressionDistance.ToString() + " metreye yaklasinca oyuncuya saldirirlar. R29 profilindeki hazir skiller otomatik kullanilir. 10 numarali menude durum listesi var.", this);
        }

        private void Update()
        {
            // Uses unscaled time so activation keeps updating while the time scale is zero.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.35f;
            RefreshActivation();
        }

        private void RefreshActivation()
        {
            if (player == null || !player.gameObject.activeInHierarchy)
            {
                PlayerMotor motor = FindAnyObjectByType<PlayerMotor>(); player = motor != null ? motor.transform : null;
            }
            if (player == null) return;
            // With defaults 7, 18 and 55: max(18, 12) + 7 + 10 = 35, so the wake radius is max(55,
            // 35) = 55.
            float wake = Mathf.Max(activeDistance, Mathf.Max(returnDistance, aggressionDistance + 5f) + aggressionDistance + 10f);
            foreach (Entry entry in entries)
            {
                if (entry == null || entry.npc == null) continue;
                Vector3 delta = entry.npc.transform.position - player.position; delta.y = 0f;
                // Hidden NPCs wake within the wake radius (55 m by default), while visible ones
                // hide only beyond it plus 5 m (60 m), so an NPC near the border does not flicker.
                // Only living NPCs with a Combatant are hidden; dead or actor-less ones stay as
                // they are.
                bool shouldBeActive = delta.sqrMagnitude <= (entry.hiddenByDistance ? wake * wake : (wake + 5f) * (wake + 5f));
                if (shouldBeActive && entry.hiddenByDistance) { entry.hiddenByDistance = false; entry.npc.SetActive(true); }
                else if (!shouldBeActive && entry.npc.activeSelf && entry.actor != null && entry.actor.IsAlive) { entry.hiddenByDistance = true; entry.npc.SetActive(false); }
            }
        }
        /// <summary>
        /// Reactivates hidden NPCs so disabling the showcase leaves none of them stuck inactive.
        /// </summary>
        private void OnDisable()
        {
            foreach (Entry entry in entries)
                if (entry != null && entry.hiddenByDistance && entry.npc != null)
                { entry.hiddenByDistance = false; entry.npc.SetActive(true); }
        }

        private void OnDestroy()
        {
            foreach (Entry entry in entries)
            {
                if (entry == null || entry.runtimeDefinition == null) continue;
                // The brain gets its source definition before the copy is destroyed, so it never
                // keeps a reference to a destroyed object.
                if (entry.brain != null && entry.sourceDefinition != null)
                    entry.brain.Configure(entry.sourceDefinition, entry.animations);
                Destroy(entry.runtimeDefinition);
                entry.runtimeDefinition = null;
            }
        }

        private void OnGUI()
        {
            if (player == null) return;
            if (viewCamera == null || !viewCamera.isActiveAndEnabled) viewCamera = Camera.main;
            if (viewCamera == null) return;
            if (nameStyle == null)
            {
                // Built lazily here because GUI.skin can only be read inside OnGUI.
                nameStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, clipping = TextClipping.Clip };
            }
            // Font size follows screen height. At 1080 px, 1080 / 65 ≈ 16.6 rounds to 17, clamped
            // to 12–18.
            nameStyle.fontSize = Mathf.Clamp(Mathf.RoundToInt(Screen.height / 65f), 12, 18);
            Color previous = GUI.color;
            foreach (Entry entry in entries)
            {
                if (entry == null || entry.npc == null || !entry.npc.activeInHierarchy || entry.actor == null || !entry.actor.IsAlive
                    || BradazaCharacterSkillsR29.IsHidden(entry.actor)) continue;
                Vector3 localDelta = entry.npc.transform.position - player.position; localDelta.y = 0f;
                if (localDelta.sqrMagnitude > nameDistance * nameDistance) continue;
                Vector3 screen = viewCamera.WorldToScreenPoint(entry.npc.transform.position + Vector3.up * entry.labelHeight);
                // Skips points behind the camera (z ≤ 0) or outside the screen.
                if (screen.z <= 0f || screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height) continue;
                // GUI y runs downward while screen y runs upward, hence the flip. The 260 px box
                // is centred on x and its bottom edge sits on the projected point.
                Rect rect = new Rect(screen.x - 130f, Screen.height - screen.y - 26f, 260f, 26f);
                // Black copy offset by 1 px acts as a drop shadow under the gold title.
                GUI.color = Color.black; GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), entry.title, nameStyle);
                GUI.color = new Color(1f, 0.85f, 0.40f); GUI.Label(rect, entry.title, nameStyle);
            }
            // Restores the caller's GUI colour after all labels.
            GUI.color = previous;
        }
    }
}
