/*
 * Swaps a character's visible model between its original child under the visual root and cached
 * form instances, and resizes the CharacterController, aim point and world health bar to each
 * form's definition. A form is entered only when its capsule fits at the current position. Its
 * modifiers go into the character's effect table under one shared key, so each switch replaces the
 * last. Timed forms fall back in Update to the skill profile's default form or the original model,
 * and the return is retried every half second while it is blocked.
 */
using System.Collections.Generic;
using Bradaza.Combat;
using UnityEngine;

namespace Bradaza.Characters.R27
{
    [DisallowMultipleComponent]
    public sealed class BradazaCharacterFormsR30 : MonoBehaviour
    {
        private readonly Dictionary<string, GameObject> instances = new Dictionary<string, GameObject>();
        private Combatant actor;
        private BradazaCharacterSkillsR29 skills;
        private BradazaCharacterNpcR27 brain;
        private BradazaCharacterAnimationsR27 originalDriver;
        private GameObject originalModel;
        private GameObject currentModel;
        private CharacterController motor;
        private Vector3 originalCenter, aimPosition, barPosition;
        private float originalHeight, originalRadius, originalStep, expires = float.PositiveInfinity;
        private Transform aim, bar;
        private string activeId = "";
        public string ActiveId => activeId;

        private void Awake()
        {
            actor = GetComponent<Combatant>(); skills = GetComponent<BradazaCharacterSkillsR29>(); brain = GetComponent<BradazaCharacterNpcR27>();
            motor = GetComponent<CharacterController>(); originalDriver = GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            // The original model is the child of the visual root whose subtree holds the animation
            // driver; if the driver sits elsewhere, originalModel stays null and CanUse refuses
            // every form.
            if (originalDriver != null && actor.VisualRoot != null)
            {
                var root = originalDriver.transform; while (root.parent != null && root.parent != actor.VisualRoot.transform) root = root.parent;
                if (root.parent == actor.VisualRoot.transform) originalModel = root.gameObject;
            }
            currentModel = originalModel;
            // The original controller shape and the aim and bar positions are saved so ResetForm
            // can restore them exactly.
            if (motor != null) { originalHeight = motor.height; originalRadius = motor.radius; originalCenter = motor.center; originalStep = motor.stepOffset; }
            aim = transform.Find("AimPoint"); bar = transform.Find("WorldHealthBar"); if (aim != null) aimPosition = aim.localPosition; if (bar != null) barPosition = bar.localPosition;
        }

        public bool CanUse(GameObject prefab)
        {
            if (actor == null || originalModel == null || prefab == null) return false;
            var driver = prefab.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            // A form needs an animation driver with a definition and at least one clip; without a
            // controller no space check is made.
            if (driver == null || driver.Definition == null || driver.Clips == null || driver.Clips.Length == 0) return false;
            if (motor == null) return true;
            // The capsule runs from r + 0.12 above the feet up to the form height minus r, and
            // never lower than the bottom: radius 0.5 and height 2 give centres at 0.62 and 1.5.
            // Any collider on another object except terrain blocks the form, and triggers are
            // ignored.
            var definition = driver.Definition; var r = definition.controllerRadius; var bottom = transform.position + Vector3.up * (r + 0.12f);
            var top = transform.position + Vector3.up * Mathf.Max(r + 0.12f, definition.controllerHeight - r);
            foreach (var hit in Physics.OverlapCapsule(bottom, top, r, ~0, QueryTriggerInteraction.Ignore))
                if (!hit.transform.IsChildOf(transform) && !(hit is TerrainCollider)) return false;
            return true;
        }

        public bool Switch(string id, GameObject prefab, BradazaSkillModifiersR29 modifiers, float duration = 0f)
        {
            if (string.IsNullOrEmpty(id)) return ResetForm();
            if (!CanUse(prefab)) return false;
            // Forms are instanced once per id and reused; an instance that was destroyed is
            // created again.
            if (!instances.TryGetValue(id, out var model) || model == null)
            {
                model = Instantiate(prefab, actor.VisualRoot.transform); model.name = "R30_Form_" + id; instances[id] = model;
            }
            if (currentModel != null) currentModel.SetActive(false);
            model.SetActive(true); currentModel = model; activeId = id;
            // A zero or negative duration keeps the form until it is switched or reset.
            expires = duration > 0 ? Time.time + duration : float.PositiveInfinity;
            var driver = model.GetComponentInChildren<BradazaCharacterAnimationsR27>(true);
            ApplyDriver(driver);
            var definition = driver.Definition;
            if (motor != null)
            {
                // Step offset is set to zero before resizing, so the in-between shape is never
                // checked against the old step. It is then capped at 18% of the new height: a
                // height of 2 allows at most 0.36.
                motor.stepOffset = 0; motor.height = definition.controllerHeight; motor.radius = definition.controllerRadius;
                motor.center = Vector3.up * definition.controllerCenterY; motor.stepOffset = Mathf.Min(originalStep, definition.controllerHeight * 0.18f);
            }
            if (aim != null) aim.localPosition = Vector3.up * definition.aimHeight;
            if (bar != null) bar.localPosition = Vector3.up * definition.healthBarHeight;
            // The key and group are the same every time, so a new form's modifiers replace the
            // previous ones; -1 makes them permanent.
            BradazaCharacterEffectsR29.Ensure(actor).Apply("formR30", "formR30", modifiers ?? new BradazaSkillModifiersR29(), -1);
            return true;
        }

        public bool ResetForm()
        {
            // Returning also needs free space for the original shape; if that fails, nothing
            // changes.
            if (originalModel == null || !CanUse(originalModel)) return false;
            if (currentModel != null) currentModel.SetActive(false);
            originalModel.SetActive(true); currentModel = originalModel; activeId = ""; expires = float.PositiveInfinity;
            if (motor != null) { motor.stepOffset = 0; motor.height = originalHeight; motor.radius = originalRadius; motor.center = originalCenter; motor.stepOffset = originalStep; }
            if (aim != null) aim.localPosition = aimPosition; if (bar != null) bar.localPosition = barPosition;
            BradazaCharacterEffectsR29.Ensure(actor).Remove("formR30"); ApplyDriver(originalDriver); return true;
        }

        public bool ReturnToDefault()
        {
            var profile = skills != null ? skills.Profile : null;
            // The default form is applied with empty modifiers and no expiry.
            if (profile != null && profile.defaultFormPrefab != null)
                return Switch(profile.defaultFormId, profile.defaultFormPrefab, new BradazaSkillModifiersR29(), -1);
            return ResetForm();
        }

        public bool CanReturnToDefault()
        {
            var profile = skills != null ? skills.Profile : null;
            // Checks the same target that ReturnToDefault would pick.
            return CanUse(profile != null && profile.defaultFormPrefab != null ? profile.defaultFormPrefab : originalModel);
        }

        private void ApplyDriver(BradazaCharacterAnimationsR27 driver)
        {
            // Points the NPC brain and the skill runner at the new driver, and rebinds damage
            // feedback to the current model's renderers, inactive ones included.
            brain?.SetAnimationsR30(driver); skills?.SetAnimationsR30(driver); var feedback = GetComponent<DamageFeedback>();
            if (feedback != null && currentModel != null) feedback.Configure(currentModel.GetComponentsInChildren<Renderer>(true)); driver?.Idle();
        }

        private void Update()
        {
            // Permanent forms never get past this check, because Time.time stays below infinity.
            if (actor == null || !actor.IsAlive || Time.time < expires) return;
            BradazaCharacterEffectsR29.Ensure(actor).Remove("formR30");
            // The form's modifiers are already removed at this point; if the return is blocked, it
            // is tried again half a second later.
            if (!ReturnToDefault()) expires = Time.time + 0.5f;
        }
    }
}
