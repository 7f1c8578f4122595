/*
 * Keeps a dragon hero controllable and frames the camera on flying bodies through two persistent
 * components, each created once after the first scene loads. The input recovery component
 * refreshes the tagged player's components every 0.5 seconds. For a living dragon-card hero it
 * forces an eagle dismount, rebinds an inactive air body, and re-enables the character controller,
 * motor and combat controller. It then watches for move input that the motor ignores while private
 * busy or casting flags stay set, and after a grace period clears them by reflection. The camera
 * component blends the camera's private look offset toward an active air body and writes the saved
 * offset back otherwise.
 */
using System;
using System.Reflection;
using Bradaza.CameraSystem;
using Bradaza.Core;
using Bradaza.Combat;
using Bradaza.EagleMount.R57;
using Bradaza.Heroes.R31;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Flight.R69
{
    [DefaultExecutionOrder(100)]
    public sealed class BradazaDragonInputRecoveryR69 : MonoBehaviour
    {
        /// <summary>
        /// Private members are resolved once; any of them can be null, and each use checks before
        /// reading, writing or invoking.
        /// </summary>
        private const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly FieldInfo BusyField = typeof(BradazaHeroPlayerR31).GetField("dragonBusyR33", PrivateInstance);
        private static readonly FieldInfo CastingField = typeof(BradazaHeroPlayerR31).GetField("casting", PrivateInstance);
        private static readonly FieldInfo TokenField = typeof(BradazaHeroPlayerR31).GetField("dragonAttackTokenR33", PrivateInstance);
        private static readonly FieldInfo ChannelField = typeof(BradazaHeroPlayerR31).GetField("channelUntil", PrivateInstance);
        private static readonly MethodInfo RecoverMethod = typeof(BradazaHeroPlayerR31).GetMethod("DragonRecoverImmediateR33", PrivateInstance);
        private static readonly MethodInfo RebindMethod = typeof(BradazaHeroPlayerR31).GetMethod("DragonBindR33", PrivateInstance);
        private static readonly MethodInfo DismountMethod = typeof(BradazaEagleMountR57).GetMethod("Finish", PrivateInstance);
        private BradazaHeroPlayerR31 hero;
        private PlayerMotor motor;
        private PlayerInputReader input;
        private PlayerCombatController combat;
        private CharacterController characterController;
        private BradazaEagleMountR57 mount;
        private float nextLookup, nextRebind;
        /// <summary>
        /// Unscaled time at which the current block was first seen, or -1 when no block is being
        /// timed.
        /// </summary>
        private float blockedFrom = -1f;
        /// <summary>
        /// Shared by every warning in this component, so only the first failure of any kind is
        /// logged.
        /// </summary>
        private bool reported;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (FindAnyObjectByType<BradazaDragonInputRecoveryR69>() != null) return;
            GameObject owner = new("Bradaza R69 - Ejderha Hareket Kilidi");
            DontDestroyOnLoad(owner);
            owner.AddComponent<BradazaDragonInputRecoveryR69>();
        }

        private void Update()
        {
            // While no hero is cached the lookup runs every frame; otherwise it repeats every 0.5
            // seconds.
            if (Time.unscaledTime >= nextLookup || hero == null)
            {
                nextLookup = Time.unscaledTime + .5f;
                GameObject go = GameObject.FindGameObjectWithTag("Player");
                hero = go != null ? go.GetComponent<BradazaHeroPlayerR31>() : null;
                motor = go != null ? go.GetComponent<PlayerMotor>() : null;
                input = go != null ? go.GetComponent<PlayerInputReader>() : null;
                combat = go != null ? go.GetComponent<PlayerCombatController>() : null;
                characterController = go != null ? go.GetComponent<CharacterController>() : null;
                mount = go != null ? go.GetComponent<BradazaEagleMountR57>() : null;
            }
            bool dragon = hero != null && hero.Card != null && (hero.Card.id == "DRAGON_LORD" || hero.Card.id == "ICE_DRAGON");
            // Paused time, an open hero selection screen or suppressed pointer input reset the
            // timer, so a block has to be continuous to count.
            if (!dragon || hero.Actor == null || !hero.Actor.IsAlive || Time.timeScale <= 0f || HeroSelectionScreen.ActiveScreen != null || BradazaPointerUtility.InputSuppressed)
            {
                blockedFrom = -1f; return;
            }
            if (mount != null && mount.IsMounted)
            {
                if (DismountMethod == null) return;
                // Finish is invoked with true; if the mount still reports mounted afterwards, the
                // rest of this frame is skipped and the call is repeated next frame.
                try { DismountMethod.Invoke(mount, new object[] { true }); }
                catch (Exception ex) { if (!reported) { reported = true; Debug.LogWarning("[BRADAZA R69] Kartaldan gecis temizlenemedi: " + ex.Message, this); } return; }
                if (mount.IsMounted) return;
            }
            BradazaAirBodyR37 body = hero.GetComponent<BradazaAirBodyR37>();
            if (body == null || !body.ActiveR37)
            {
                // Rebinding is tried at most once per second, and only when a dragon-lord visual
                // exists under the actor's visual root.
                if (RebindMethod != null && Time.unscaledTime >= nextRebind && hero.Actor.VisualRoot != null && hero.Actor.VisualRoot.GetComponentInChildren<BradazaDragonLordVisualR33>(true) != null)
                {
                    nextRebind = Time.unscaledTime + 1f;
                    try { RebindMethod.Invoke(hero, null); }
                    catch (Exception ex) { if (!reported) { reported = true; Debug.LogWarning("[BRADAZA R69] Ejderha ucusu yeniden baglanamadi: " + ex.Message, this); } }
                }
            }
            if (characterController != null && !characterController.enabled) characterController.enabled = true;
            if (motor != null && !motor.enabled) motor.enabled = true;
            if (combat != null && !combat.enabled) combat.enabled = true;
            // A block only counts while the actor can act, the move input has a magnitude of at
            // least 0.2 (0.04 squared) and the motor is not moving; any other case resets the
            // timer.
            if (!hero.Actor.CanAct || motor == null || input == null || input.Move.sqrMagnitude < .04f || motor.IsMoving)
            {
                blockedFrom = -1f; return;
            }
            if (BusyField == null || CastingField == null || TokenField == null || ChannelField == null || RecoverMethod == null)
            {
                if (!reported) { reported = true; Debug.LogWarning("[BRADAZA R69] Ejderha hareket durumu degismis; kilit denetimi uygulanamadi.", this); }
                return;
            }
            bool busy = (bool)BusyField.GetValue(hero);
            bool casting = (bool)CastingField.GetValue(hero);
            if (!busy && !casting) { blockedFrom = -1f; return; }
            if (blockedFrom < 0f) blockedFrom = Time.unscaledTime;
            // Casting gets 12 seconds, busy alone 3.5; example: busy since 10.0 s is cleared at
            // 13.5 s, while a cast seen from 10.0 s is cleared at 22.0 s.
            float grace = casting ? 12f : 3.5f;
            if (Time.unscaledTime - blockedFrom < grace) return;
            try
            {
                // Order of clearing: bump the attack token, recover busy through the hero's own
                // method, drop casting, zero channelUntil; a field of another type throws into the
                // catch.
                TokenField.SetValue(hero, (int)TokenField.GetValue(hero) + 1);
                if (busy) RecoverMethod.Invoke(hero, null);
                if (casting) CastingField.SetValue(hero, false);
                ChannelField.SetValue(hero, 0f);
                blockedFrom = -1f;
                Debug.Log("[BRADAZA R69] Yarida kalan ejderha hamlesinin WASD kilidi temizlendi.", hero);
            }
            catch (Exception ex) { blockedFrom = Time.unscaledTime; if (!reported) { reported = true; Debug.LogWarning("[BRADAZA R69] Ejderha kilidi temizlenemedi: " + ex.Message, this); } }
        }
    }

    [DefaultExecutionOrder(-25)]
    public sealed class BradazaFlightCameraFramingR69 : MonoBehaviour
    {
        private const BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly FieldInfo TargetField = typeof(IsometricCameraController).GetField("target", PrivateInstance);
        private static readonly FieldInfo OffsetField = typeof(IsometricCameraController).GetField("lookOffset", PrivateInstance);
        private static readonly FieldInfo YawField = typeof(IsometricCameraController).GetField("yaw", PrivateInstance);
        private static readonly FieldInfo ReferenceYawField = typeof(IsometricCameraController).GetField("focusReferenceYaw", PrivateInstance);
        private IsometricCameraController controller;
        private Vector3 normalOffset;
        private bool changed;
        private float nextSearch;
        private bool reported;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (FindAnyObjectByType<BradazaFlightCameraFramingR69>() != null) return;
            GameObject owner = new("Bradaza R69 - Ucus Kamerasi");
            DontDestroyOnLoad(owner);
            owner.AddComponent<BradazaFlightCameraFramingR69>();
        }

        private void LateUpdate()
        {
            if (TargetField == null || OffsetField == null || YawField == null || ReferenceYawField == null)
            {
                if (!reported) { reported = true; Debug.LogWarning("[BRADAZA R69] Kamera alanlari degismis; ucus kadraji uygulanamadi.", this); }
                return;
            }
            if (controller == null && Time.unscaledTime >= nextSearch)
            {
                nextSearch = Time.unscaledTime + .5f;
                controller = FindAnyObjectByType<IsometricCameraController>();
                if (controller != null) normalOffset = (Vector3)OffsetField.GetValue(controller);
            }
            if (controller == null) { changed = false; return; }
            Transform target = TargetField.GetValue(controller) as Transform;
            BradazaAirBodyR37 body = target != null ? target.GetComponent<BradazaAirBodyR37>() : null;
            // Falls back to the saved offset when the controller is disabled or its target has no
            // active air body.
            if (!controller.isActiveAndEnabled || body == null || !body.ActiveR37) { Restore(); return; }
            float absolute = (float)YawField.GetValue(controller);
            float reference = (float)ReferenceYawField.GetValue(controller);
            // Yaw difference between the controller's current and reference yaw; example: 135 and
            // 45 give a 90 degree rotation, whose inverse turns the world-space delta back by 90
            // degrees.
            Quaternion relativeYaw = Quaternion.Euler(0f, absolute - reference, 0f);
            Vector3 focus = body.BodyPointR37 - Vector3.up * 0.8f;
            // The delta runs from the target to a point 0.8 below the body point, lowered by half
            // the camera height; example: body y 12, target y 0, camera height 11 give 11.2 - 5.5
            // = 5.7.
            Vector3 projected = Quaternion.Inverse(relativeYaw) * (focus - target.position - Vector3.up * (body.CameraHeightR38 * .5f));
            Vector3 current = (Vector3)OffsetField.GetValue(controller);
            // Frame-rate independent smoothing with the step capped at 0.1 s: at 60 fps the blend
            // is about 0.21, and a long hitch moves at most about 0.75 of the way.
            float blend = 1f - Mathf.Exp(-14f * Mathf.Min(Time.unscaledDeltaTime, .1f));
            OffsetField.SetValue(controller, Vector3.Lerp(current, projected, blend));
            changed = true;
        }

        private void Restore() { if (changed && controller != null && OffsetField != null) OffsetField.SetValue(controller, normalOffset); changed = false; }
        private void OnDestroy() { Restore(); }

    }
}
