/*
 * After the scene loads, this rewrites the phase-1 lightning events of the "hero:K09_2" binding so
 * each beam runs from the sword bone to the target's aim point, with fixed emission, amplitude,
 * width and brightness. Nothing changes unless the binding exists, has events, uses the expected
 * animation id, and the LightningStrike system is supported. Each matching event object is edited
 * in place.
 */
using System;
using Bradaza.Characters.R27;
using UnityEngine;

namespace Bradaza.Heroes.R31 {
    internal static class BradazaGandalfSwordLightningR416 {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void AttachSourceLightning() {
            var binding = BradazaNativeFxR316.Find("hero:K09_2");
            // The animation id is compared exactly and case-sensitively, so a binding that points
            // at any other clip is left untouched.
            if (binding == null || binding.events == null
                || !string.Equals(binding.animationId, "GUGANDALFG_SPE3_5d9ae996",
                                  StringComparison.Ordinal)
                || BradazaNativeFxR316.System("LightningStrike")?.supported != true) {
                return;
            }
            foreach (var evt in binding.events) {
                if (evt == null || evt.phase != 1
                    || string.IsNullOrEmpty(evt.system)) {
                    continue;
                }
                // A leading "R3111_" is removed, so "R3111_LightningStrike" becomes
                // "LightningStrike". Names without the prefix are kept as they are.
                string nativeName = evt.system.StartsWith("R3111_", StringComparison.Ordinal)
                    ? evt.system.Substring("R3111_".Length) : evt.system;
                // An event is skipped if its stripped name does not start with LightningStrike or
                // that exact system is not supported. Events before phase 1 or without a system
                // are skipped earlier.
                if (!nativeName.StartsWith("LightningStrike", StringComparison.Ordinal)
                    || BradazaNativeFxR316.System(nativeName)?.supported != true) {
                    continue;
                }
                // Strike from the sword bone to the target's aim point.
                evt.system = nativeName; evt.anchor = 0;
                evt.bone = "B_SWORDBONE"; evt.targetBone = "AimPoint";
                // A zero offset together with follow keeps the start on the moving bone.
                evt.offset = new float[] {0, 0, 0}; evt.follow = true;
                // Tracking the endpoints with the end off the owner lets the beam's far end follow
                // the target's AimPoint rather than the caster.
                evt.trackEndpoints = true; evt.endOnOwner = false;
                evt.localEnd = false;
                evt.endOffset = null;
                evt.endOffsetScale = 0;
                evt.emissionSeconds = .24f;
                evt.emissionMultiplier = .18f;
                evt.maxBeamAmplitude = .55f;
                evt.beamWidthPixels = 12;
                evt.brightness = 1.5f;
            }
        }
    }
}
