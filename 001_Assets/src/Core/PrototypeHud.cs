/*
 * Drives a heads-up display for one player combatant, binding health, level, experience, ability
 * slots, a quest counter, a short message log and the selected target's health to UI Text and
 * Image references. Awake finds the player's combat controller and calls two Ensure helpers.
 * OnEnable and OnDisable add and remove the same subscriptions to static GameSignals events and to
 * player and progression events, so each handler runs only while the component is enabled. Start
 * posts intro lines and calls RefreshAll once. After that, each event handler redraws its own
 * section, and Update redraws the abilities and the target label every frame. Radial cooldown
 * overlays are created lazily for each ability icon and cached in a dictionary that OnDestroy
 * empties.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Player;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.Core
{
    public sealed class PrototypeHud : MonoBehaviour
    {
        /// <summary>
        /// These references can also be assigned at runtime through Configure, and most uses check
        /// them for null, so UI pieces may be left unassigned.
        /// </summary>
        [SerializeField] private Combatant player;
        [SerializeField] private HeroProgression progression;
        [SerializeField] private AbilityController abilityController;

        [SerializeField] private Image healthFill;
        [SerializeField] private Image experienceFill;
        [SerializeField] private Text healthText;
        [SerializeField] private Text heroNameText;
        [SerializeField] private Text portraitRuneText;
        [SerializeField] private Text levelText;
        [SerializeField] private Text experienceText;
        [SerializeField] private Text questText;
        [SerializeField] private Text messageLog;
        [SerializeField] private Text targetText;
        /// <summary>
        /// The three ability arrays share their slot index with AbilityController.Abilities, and a
        /// slot past an array's length is skipped for that array only.
        /// </summary>
        [SerializeField] private Text[] abilityNames;
        [SerializeField] private Text[] abilityLocks;
        [SerializeField] private Image[] abilityFrames;
        /// <summary>
        /// When set, enemy kills are ignored and the quest panel shows fixed training text instead
        /// of the kill counter.
        /// </summary>
        [SerializeField] private bool goblinQuestRetired;

        private PlayerCombatController playerCombat;
        /// <summary>
        /// Visible log lines, oldest first; AddMessage trims the queue to five entries, or three in
        /// practice mode.
        /// </summary>
        private readonly Queue<string> messages = new Queue<string>();
        /// <summary>
        /// Maps each ability frame Image to its radial overlay so each overlay is found or built
        /// once and reused.
        /// </summary>
        private readonly Dictionary<Image, Image> cooldownShadows = new Dictionary<Image, Image>();
        /// <summary>
        /// Counts kills from GameSignals.EnemyDefeated; it keeps rising past QuestTarget, while the
        /// quest label clamps it.
        /// </summary>
        private int defeatedEnemies;
        private const int QuestTarget = 3;
        /// <summary>
        /// A runtime sprite made from Texture2D.whiteTexture, shared by every overlay and destroyed
        /// in OnDestroy.
        /// </summary>
        private Sprite cooldownWhiteSprite;

        private void Awake()
        {
            // Find with a plain name searches only direct children, so only an immediate child
            // called Controls is hidden.
            Transform oldControls = transform.Find("Controls");
            if (oldControls != null)
                oldControls.gameObject.SetActive(false);

            if (player != null)
            {
                // playerCombat is resolved only here, so Update shows no target label if the
                // player has no PlayerCombatController at this point.
                playerCombat = player.GetComponent<PlayerCombatController>();
                BradazaCombatHudR11.Ensure(this, player, progression, abilityController);
                Progression.BradazaGoldHudR32.Ensure(this, player);
            }
        }

        private void OnEnable()
        {
            // Handlers are removed in OnDisable through the same fields, so the player and
            // progression references must stay the same while the HUD is enabled.
            GameSignals.MessageRaised += AddMessage;
            GameSignals.EnemyDefeated += OnEnemyDefeated;
            if (player != null)
            {
                player.HealthChanged += RefreshPlayer;
                player.Died += OnPlayerDied;
                player.Respawned += OnPlayerRespawned;
            }

            if (progression != null)
                progression.Changed += RefreshProgression;
        }

        private void Start()
        {
            // Intro lines go through AddMessage, so practice-mode filtering and the line cap apply
            // to them too.
            AddMessage("Demir Sinir karakoluna girdin.");
            AddMessage("WASD ile hareket et, yaratiklara sol tikla saldir.");
            AddMessage("1-5 yetenekler. F10 tum yetenekleri test icin acar.");
            AddMessage("F6 ile Dorn, Eirwen, Azhar ve Gorvakh arasinda gecis yap.");
            RefreshAll();
        }

        private void OnDisable()
        {
            // Overlays are only hidden here, not destroyed, so the cached ones are reused when the
            // HUD is enabled again.
            HideCooldownShadows();
            GameSignals.MessageRaised -= AddMessage;
            GameSignals.EnemyDefeated -= OnEnemyDefeated;

            if (player != null)
            {
                player.HealthChanged -= RefreshPlayer;
                player.Died -= OnPlayerDied;
                player.Respawned -= OnPlayerRespawned;
            }

            if (progression != null)
                progression.Changed -= RefreshProgression;
        }

        private void Update()
        {
            // Cooldowns have no change event, so abilities are redrawn every frame; the selected
            // target is also read by polling.
            RefreshAbilities();
            if (targetText == null || playerCombat == null)
                return;

            Targetable target = playerCombat.SelectedTarget;
            // A dead target hides the label even while it is still selected.
            if (target != null && target.Combatant != null && target.Combatant.IsAlive)
            {
                Combatant combatant = target.Combatant;
                // The "0" format rounds health to whole numbers, e.g. 37.6 shows as 38.
                targetText.text = $"HEDEF  {combatant.Stats.DisplayName}  {combatant.CurrentHealth:0}/{combatant.MaxHealth:0}";
                targetText.gameObject.SetActive(true);
            }
            else
            {
                targetText.gameObject.SetActive(false);
            }
        }

        private void RefreshAll()
        {
            // The serialized player is passed because this method also serves as the HealthChanged
            // handler, which supplies the combatant itself.
            RefreshPlayer(player);
            RefreshProgression();
            RefreshAbilities();
            RefreshQuest();
        }

        private void RefreshPlayer(Combatant combatant)
        {
            if (combatant == null) return;
            if (healthFill != null) healthFill.fillAmount = combatant.HealthNormalized;
            if (healthText != null) healthText.text = $"{combatant.CurrentHealth:0} / {combatant.MaxHealth:0}";

            // Falls back to a fixed name when Stats is missing; the portrait rune is the name's
            // first letter in upper case.
            string heroName = combatant.Stats != null ? combatant.Stats.DisplayName : "Kahraman";
            if (heroNameText != null) heroNameText.text = heroName.ToUpperInvariant();
            // An empty name yields a fixed letter, so Substring is never called on a zero-length
            // string.
            if (portraitRuneText != null)
                portraitRuneText.text = string.IsNullOrEmpty(heroName) ? "A" : heroName.Substring(0, 1).ToUpperInvariant();
        }

        private void RefreshProgression()
        {
            if (progression == null) return;
            if (levelText != null) levelText.text = progression.Level.ToString();
            if (experienceFill != null) experienceFill.fillAmount = progression.ExperienceNormalized;
            // At level 10 or higher, a fixed label replaces the "current / required experience"
            // text.
            if (experienceText != null)
                experienceText.text = progression.Level >= 10
                    ? "AZAMI SEVIYE"
                    : $"DP {progression.Experience} / {progression.ExperienceForNextLevel}";
            // A level change can unlock abilities, so the slots are redrawn right away instead of
            // waiting for the next Update.
            RefreshAbilities();
        }

        private void RefreshAbilities()
        {
            // Without either reference, the slot labels keep their last state and only the
            // overlays are hidden.
            if (abilityController == null || progression == null)
            {
                HideCooldownShadows();
                return;
            }

            AbilityDefinition[] abilities = abilityController.Abilities;
            for (int i = 0; i < abilities.Length; i++)
            {
                AbilityDefinition ability = abilities[i];

                // A slot counts as unlocked only when it holds an ability and player.HeroLevel,
                // not progression.Level, reaches the helper's required level; for example,
                // HeroLevel 3 against a requirement of 4 stays locked.
                int requiredLevel = BradazaMatchAbilityProgressionR77.RequiredLevel(player, ability, i);
                bool unlocked = ability != null && player != null && player.HeroLevel >= requiredLevel;
                // Locked slots report zero remaining time, so they get neither a countdown nor an
                // overlay.
                float remaining = unlocked ? abilityController.GetRemainingCooldown(i) : 0f;
                // Passive abilities are never shown as sealed; the seal check applies only to
                // unlocked active slots.
                bool isSealed = unlocked && !abilityController.IsPassiveAbility(i) && BradazaAbilitySealR76220.IsActive(player);

                if (abilityNames != null && i < abilityNames.Length && abilityNames[i] != null)
                {
                    abilityNames[i].text = ability != null ? ability.DisplayName : "-";
                    abilityNames[i].color = unlocked ? Color.white : new Color(0.55f, 0.55f, 0.55f);
                }

                if (abilityLocks != null && i < abilityLocks.Length && abilityLocks[i] != null)
                {
                    // Label priority: a locked slot shows its required level, or nothing if the
                    // slot is empty. Otherwise it shows the seal text, then the remaining time
                    // with one decimal (e.g. 1.96 shows as 2.0), and finally the controller's
                    // ready label.
                    abilityLocks[i].text = !unlocked
                        ? (ability != null ? $"SV {requiredLevel}" : "")
                        : (isSealed ? "MÜHÜRLÜ" : (remaining > 0f ? $"{remaining:0.0}" : abilityController.AbilityReadyLabel(i)));
                    // The colour ignores the seal: red-brown when locked, grey while time remains,
                    // amber when ready.
                    abilityLocks[i].color = !unlocked
                        ? new Color(0.75f, 0.25f, 0.2f)
                        : (remaining > 0f ? new Color(0.72f, 0.72f, 0.72f) : new Color(1f, 0.72f, 0.18f));
                }

                if (abilityFrames != null && i < abilityFrames.Length && abilityFrames[i] != null)
                {
                    abilityFrames[i].enabled = ability != null;
                    if (ability == null) abilityFrames[i].sprite = null;
                    // The sprite is assigned only when it differs, and an ability with no icon
                    // keeps whatever sprite the frame already had.
                    if (ability != null && ability.Icon != null && abilityFrames[i].sprite != ability.Icon)
                        abilityFrames[i].sprite = ability.Icon;
                    // The sealed tint takes precedence over the unlocked or locked tint.
                    abilityFrames[i].color = isSealed
                        ? new Color(0.34f, 0.16f, 0.12f, 0.92f)
                        : (unlocked ? Color.white : new Color(0.11f, 0.11f, 0.11f, 0.88f));
                    UpdateCooldownShadow(
                        abilityFrames[i],
                        ability,
                        remaining,
                        unlocked);
                }
            }
        }

        private void UpdateCooldownShadow(
            Image icon,
            AbilityDefinition definition,
            float remaining,
            bool unlocked)
        {
            // The cache is checked first; a missing entry, or one whose Image has been destroyed
            // and so compares equal to null, triggers a rebuild.
            if (!cooldownShadows.TryGetValue(icon, out Image shadow)
                || shadow == null)
            {
                // Existing generated visuals from the previous milestone may
                // not have the R06 object, so create it defensively only.
                if (cooldownWhiteSprite == null)
                {
                    Texture2D whiteTexture = Texture2D.whiteTexture;
                    cooldownWhiteSprite = Sprite.Create(
                        whiteTexture,
                        new Rect(0, 0, whiteTexture.width, whiteTexture.height),
                        new Vector2(0.5f, 0.5f),
                        100f);
                    cooldownWhiteSprite.name = "Bradaza_CooldownWhite_Runtime";
                }
                // A child with this exact name is reused before a new overlay is created.
                Transform existing = icon.transform.Find("CooldownShadow_R06");
                if (existing != null)
                    shadow = existing.GetComponent<Image>();

                if (shadow == null)
                {
                    // The new overlay takes the icon's layer so both sit on the same layer.
                    GameObject overlay = new GameObject(
                        "CooldownShadow_R06",
                        typeof(RectTransform),
                        typeof(CanvasRenderer),
                        typeof(Image))
                    {
                        layer = icon.gameObject.layer
                    };
                    overlay.transform.SetParent(icon.transform, false);
                    shadow = overlay.GetComponent<Image>();
                }

                // As the first child it draws before the icon's other children. The fill sweeps
                // counter-clockwise from the top in 80% black, and because it is not a raycast
                // target, clicks pass through to the slot.
                shadow.transform.SetAsFirstSibling();
                shadow.sprite = cooldownWhiteSprite;
                shadow.type = Image.Type.Filled;
                shadow.fillMethod = Image.FillMethod.Radial360;
                shadow.fillOrigin = (int)Image.Origin360.Top;
                shadow.fillClockwise = false;
                shadow.color = new Color(0f, 0f, 0f, 0.8f);
                shadow.raycastTarget = false;
                shadow.preserveAspect = false;
                cooldownShadows[icon] = shadow;
            }

            // The overlay matches the area the icon actually draws, not its full rect, so it does
            // not cover empty space around a preserve-aspect sprite.
            Rect iconRect = icon.GetPixelAdjustedRect();
            Sprite iconSprite =
                icon.overrideSprite != null ? icon.overrideSprite : icon.sprite;
            if (icon.preserveAspect
                && iconSprite != null
                && iconRect.width > 0f
                && iconRect.height > 0f
                && iconSprite.rect.height > 0f)
            {
                float spriteAspect =
                    iconSprite.rect.width / iconSprite.rect.height;
                float rectAspect = iconRect.width / iconRect.height;
                Vector2 pivot = icon.rectTransform.pivot;

                // The sprite is fitted to the limiting side. For example, a 200x100 sprite (aspect
                // 2) in a 100x100 rect gets height 50, and with pivot y 0.5 its y moves up by 25.
                if (spriteAspect > rectAspect)
                {
                    float fittedHeight = iconRect.width / spriteAspect;
                    iconRect.y += (iconRect.height - fittedHeight) * pivot.y;
                    iconRect.height = fittedHeight;
                }
                else
                {
                    float fittedWidth = iconRect.height * spriteAspect;
                    iconRect.x += (iconRect.width - fittedWidth) * pivot.x;
                    iconRect.width = fittedWidth;
                }
            }

            RectTransform overlayRect = shadow.rectTransform;
            overlayRect.pivot = new Vector2(0.5f, 0.5f);
            overlayRect.anchorMin = overlayRect.anchorMax = new Vector2(0.5f, 0.5f);
            // The overlay is anchored at the icon's centre, so its offset is the fitted rect's
            // centre minus the icon rect's centre.
            overlayRect.anchoredPosition =
                iconRect.center - icon.rectTransform.rect.center;
            overlayRect.sizeDelta = iconRect.size;

            float cooldown = definition != null ? definition.Cooldown : 0f;
            // Fill is the remaining time over the full cooldown, clamped to 0..1; for example, 3
            // seconds left of 12 gives 0.25. A zero or missing cooldown gives no fill.
            shadow.fillAmount = unlocked && cooldown > 0f
                ? Mathf.Clamp01(remaining / cooldown)
                : 0f;
            // The overlay shows only while the icon is visible, the slot is unlocked and time
            // remains.
            shadow.enabled = icon.enabled && unlocked && remaining > 0f
                             && shadow.fillAmount > 0f;
        }

        private void HideCooldownShadows()
        {
            foreach (Image shadow in cooldownShadows.Values)
            {
                if (shadow != null)
                    shadow.enabled = false;
            }
        }

        private void OnDestroy()
        {
            // Overlays are destroyed with the HUD, then the cache is cleared and the runtime
            // sprite released.
            foreach (Image shadow in cooldownShadows.Values)
            {
                if (shadow != null)
                    Destroy(shadow.gameObject);
            }

            cooldownShadows.Clear();
            if (cooldownWhiteSprite != null)
                Destroy(cooldownWhiteSprite);
        }

        private void RefreshQuest()
        {
            if (questText != null)
            {
                // The retired text picks one of two control hints depending on IsCommander.
                if (goblinQuestRetired)
                {
                    questText.text = "ANTRENMAN ALANI\nYeni dusmanlar daha sonra eklenecek.\n" +
                        (abilityController != null && abilityController.IsCommander
                            ? "4: yay / kilic  |  Sol tik: saldir"
                            : "1-5: yetenekler  |  Sag tik: yuru");
                    return;
                }

                // The count is clamped, so five kills still show 3 / 3.
                questText.text = "SINIR GUVENLIGI\nKarakol yakinindaki goblinleri yen\n" +
                    $"{Mathf.Min(defeatedEnemies, QuestTarget)} / {QuestTarget}";
            }
        }

        private void AddMessage(string message)
        {
            // In practice mode, messages are dropped if they start with either target prefix, or
            // if they contain a hyphen and end in " can".
            bool practiceMode = BradazaLocalPracticeR765.Contains(player);
            if (practiceMode && !string.IsNullOrEmpty(message))
            {
                // Controlled practice must not spam routine target/combat
                // notifications. Critical information below is still shown.
                if (message.StartsWith("Hedef:", System.StringComparison.OrdinalIgnoreCase)
                    || message.StartsWith("Hedef seçildi", System.StringComparison.OrdinalIgnoreCase)
                    || (message.Contains("-") && message.EndsWith(" can", System.StringComparison.OrdinalIgnoreCase)))
                {
                    return;
                }
            }
            // Null, empty or whitespace-only messages are never logged.
            if (string.IsNullOrWhiteSpace(message))
                return;

            messages.Enqueue("- " + message);
            while (messages.Count > (practiceMode ? 3 : 5)) messages.Dequeue();
            if (messageLog != null) messageLog.text = string.Join("\n", messages);
        }

        private void OnEnemyDefeated()
        {
            if (goblinQuestRetired) return;
            defeatedEnemies++;
            RefreshQuest();
            // The check uses equality rather than >=, so the completion message appears once, on
            // the kill that reaches the target.
            if (defeatedEnemies == QuestTarget)
                AddMessage("Gorev tamamlandi: Sinir Guvenligi");
        }

        private void OnPlayerDied(Combatant _, DamageInfo __)
        {
            // The practice message is used only when the player has a component implementing the
            // interface and BradazaLocalPracticeR765.Contains reports the player; RespawnSeconds
            // is rounded up, e.g. 2.1 shows 3.
            Bradaza.Combat.IBradazaPracticeRespawnR768 practice =
                player != null ? player.GetComponent<Bradaza.Combat.IBradazaPracticeRespawnR768>() : null;
            if (practice != null && BradazaLocalPracticeR765.Contains(player))
            {
                AddMessage($"Düştün. {Mathf.CeilToInt(practice.RespawnSeconds)} saniye sonra kendi üssünde doğacaksın.");
                return;
            }
            AddMessage($"{(player?.Stats?.DisplayName ?? "Kahraman")} dustu. 3 saniye sonra karakolda yeniden dogacak.");
        }
        /// <summary>
        /// The null-conditional chain prints the fallback name when the player or its stats are
        /// missing.
        /// </summary>
        private void OnPlayerRespawned(Combatant _) => AddMessage($"{(player?.Stats?.DisplayName ?? "Kahraman")} yeniden savasa hazir.");

        /// <summary>
        /// Assigns every reference in one call but neither resubscribes events nor redraws;
        /// OnEnable and Start use whichever references are set when they run.
        /// </summary>
        public void Configure(Combatant playerCombatant, HeroProgression heroProgression, AbilityController abilities,
            Image hpFill, Image xpFill, Text hpLabel, Text heroNameLabel, Text portraitRuneLabel, Text heroLevel, Text xpLabel, Text questLabel, Text logLabel, Text selectedTargetLabel,
            Text[] skillNames, Text[] skillLocks, Image[] skillFrames)
        {
            player = playerCombatant; progression = heroProgression; abilityController = abilities;
            healthFill = hpFill; experienceFill = xpFill; healthText = hpLabel; heroNameText = heroNameLabel;
            portraitRuneText = portraitRuneLabel;
            levelText = heroLevel; experienceText = xpLabel; questText = questLabel; messageLog = logLabel;
            targetText = selectedTargetLabel; abilityNames = skillNames; abilityLocks = skillLocks; abilityFrames = skillFrames;
        }
    }
}
