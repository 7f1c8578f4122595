/*
 * Installs one persistent component before the first scene loads and, on its first Update,
 * rewrites entries in the native FX binding registry for the K51 and K09 skill ids. Each binding
 * is looked up by id, and its events are copied into a list that is filtered or tuned. New events
 * are appended only when the named system reports support and no matching event for that phase
 * exists, and the list is then written back as a new array. Some system and event objects are
 * edited in place. Finally it checks the bindings, textures and shader it depends on, and logs
 * either a warning or a success line.
 */
using Bradaza.Characters.R27;
using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Visual.R596
{
    /// <summary>
    /// R59.6: binds the R28 Lanetli Kral cast to native Morgul bolt textures
    /// and upgrades the Gezgin Buyucu secondary/ultimate bindings.
    /// </summary>
    [DefaultExecutionOrder(1200)]
    public sealed class BradazaKingWandererVisualsR596 : MonoBehaviour
    {
        /// <summary>
        /// Set on the first Update so PatchSourceEffects runs exactly once per instance; every
        /// later frame returns at once.
        /// </summary>
        bool sourceChecked;

        /// <summary>
        /// Runs before the first scene loads. The lookup skips creating a second host when one
        /// already exists, and DontDestroyOnLoad keeps the host across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            if (FindAnyObjectByType<BradazaKingWandererVisualsR596>() != null) { return; }
            GameObject go = new GameObject("Bradaza R59.6 - Lanetli Kral ve Gezgin FX");
            DontDestroyOnLoad(go);
            go.AddComponent<BradazaKingWandererVisualsR596>();
        }

        void Update()
        {
            if (sourceChecked) { return; }
            sourceChecked = true;
            PatchSourceEffects();
        }

        static void PatchSourceEffects()
        {
            // Each block below does nothing when its binding lookup yields null.
            BradazaFxBindingR316 witehand = BradazaNativeFxR316.Find("hero:K51_1");
            if (witehand != null)
            {
                // The cast is turned into a moving bolt aimed at the target.
                witehand.projectile = true;
                witehand.projectileSpeed = 24f;
                witehand.projectileArc = 0f;
                witehand.launchBone = "AimPoint";

                // Rebuilding into a fresh list drops null entries. Kept events are the same
                // objects, so the width change below edits them directly.
                List<BradazaFxEventR316> events = new List<BradazaFxEventR316>();
                if (witehand.events != null)
                {
                    foreach (BradazaFxEventR316 ev in witehand.events)
                    {
                        if (ev == null) { continue; }
                        if (ev.kind == "trail" && ev.texture == "morgulsorceryfx")
                        {
                            ev.trailWidth = 1.5f;
                        }
                        events.Add(ev);
                    }
                }
                // An existing beam event is reused through a case-insensitive name match. A new
                // one is added only when none exists and the system reports supported, so a rerun
                // does not duplicate it. The ?? false treats an unknown system as unsupported.
                BradazaFxEventR316 beam = FindSystemEvent(events, "witchkingLightRays");
                if (beam == null && (BradazaNativeFxR316.System("witchkingLightRays")?.supported ?? false))
                {
                    beam = new BradazaFxEventR316 { system = "witchkingLightRays", phase = 1, anchor = 0 };
                    events.Add(beam);
                }
                if (beam != null)
                {
                    // The beam is attached to the sword bone, follows it every frame
                    // and is stretched to the target's aim point.
                    beam.bone = "B_SWORD";
                    beam.targetBone = "AimPoint";
                    beam.follow = true;
                    beam.trackEndpoints = true;
                    beam.endOnOwner = false;
                    beam.localEnd = false;
                    beam.offset = new float[] { 0f, 0f, 0f };
                    beam.stretchModelToTarget = true;
                    beam.modelStart = -53.101f;
                    beam.modelEnd = 244.224f;
                    beam.modelWidth = 0.018f;
                    beam.emissionSeconds = 1.0f;
                    beam.emissionMultiplier = 1.8f;
                    beam.brightness = 1.65f;
                }
                // With a non-null kind, HasEvent matches on kind and texture at phase 3 only, so a
                // trail with the same texture at another phase does not count and a phase-3 one is
                // still added.
                if (!HasEvent(events, "trail", "morgulsorceryfx", 3))
                {
                    events.Add(new BradazaFxEventR316 { kind = "trail", texture = "morgulsorceryfx", phase = 3, trailLength = 19f, trailWidth = 1.5f, tintColor = new float[] { .46f, .83f, .6f } });
                }
                // A null kind makes HasEvent compare the system name instead of kind and texture.
                if ((BradazaNativeFxR316.System("MorgulStormFlashes")?.supported ?? false) && !HasEvent(events, null, "MorgulStormFlashes", 2))
                {
                    events.Add(new BradazaFxEventR316 { system = "MorgulStormFlashes", phase = 2, anchor = 1, particleScale = .03f, emissionSeconds = .12f });
                }
                witehand.events = events.ToArray();
                // Raises a zero or negative layer count to 1 and leaves larger values alone; for
                // example 0 becomes 1 and 3 stays 3.
                witehand.renderableLayers = Mathf.Max(1, witehand.renderableLayers);
            }

            BradazaFxBindingR316 banner = BradazaNativeFxR316.Find("hero:K51_2");
            if (banner != null && (BradazaNativeFxR316.System("WitchkingSchattenWave")?.supported ?? false))
            {
                // Unlike the other blocks, this copy keeps any null entries of the original array.
                List<BradazaFxEventR316> events = banner.events == null ? new List<BradazaFxEventR316>() : new List<BradazaFxEventR316>(banner.events);
                if (!HasEvent(events, null, "WitchkingSchattenWave", 1))
                {
                    events.Add(new BradazaFxEventR316 { system = "WitchkingSchattenWave", phase = 1, anchor = 0, particleScale = .11f, emissionSeconds = .25f });
                }
                banner.events = events.ToArray();
                banner.renderableLayers = Mathf.Max(1, banner.renderableLayers);
            }

            BradazaFxBindingR316 vision = BradazaNativeFxR316.Find("hero:K51_3");
            if (vision != null && (BradazaNativeFxR316.System("MorgulStormFlashes")?.supported ?? false))
            {
                // The storm flashes are shown, while the trigger glow and flaming
                // sword effects are removed.
                List<BradazaFxEventR316> events = new List<BradazaFxEventR316>();
                if (vision.events != null)
                {
                    foreach (BradazaFxEventR316 ev in vision.events)
                    {
                        // Filters out the two named systems and nulls while keeping every other
                        // event in its original order.
                        if (ev == null || ev.system == "HotWKTriggerGlow" || ev.system == "HotWKFlamingSword") { continue; }
                        events.Add(ev);
                    }
                }
                if (!HasEvent(events, null, "MorgulStormFlashes", 2))
                {
                    events.Add(new BradazaFxEventR316 { system = "MorgulStormFlashes", phase = 2, anchor = 1, particleScale = .025f, emissionSeconds = .10f });
                }
                vision.events = events.ToArray();
                vision.renderableLayers = Mathf.Max(1, vision.renderableLayers);
            }

            BradazaFxBindingR316 finalStrike = BradazaNativeFxR316.Find("hero:K51_5");
            if (finalStrike != null && (BradazaNativeFxR316.System("MorgulFlareGlow")?.supported ?? false))
            {
                List<BradazaFxEventR316> events = new List<BradazaFxEventR316>();
                if (finalStrike.events != null)
                {
                    foreach (BradazaFxEventR316 ev in finalStrike.events)
                    {
                        // The three replaced systems are dropped before the sword-bone glow is
                        // appended.
                        if (ev == null || ev.system == "WKFinalLight" || ev.system == "WKFinalShockWave" || ev.system == "WKDust") { continue; }
                        events.Add(ev);
                    }
                }
                if (!HasEvent(events, null, "MorgulFlareGlow", 1))
                {
                    events.Add(new BradazaFxEventR316 { system = "MorgulFlareGlow", phase = 1, anchor = 0, bone = "B_SWORD", particleScale = .040f, emissionSeconds = .75f, follow = true });
                }
                finalStrike.events = events.ToArray();
                finalStrike.renderableLayers = Mathf.Max(1, finalStrike.renderableLayers);
            }

            BradazaFxBindingR316 boundRain = BradazaNativeFxR316.Find("hero:K09_2");
            if (boundRain?.events != null)
            {
                // The lightning beams run from the sword bone directly to the live
                // target aim point, tracked in world space without an end offset.
                foreach (BradazaFxEventR316 ev in boundRain.events)
                {
                    // Only phase-1 events with a non-empty system name are retargeted.
                    if (ev == null || ev.phase != 1 || string.IsNullOrEmpty(ev.system)) { continue; }
                    // Strips the six-character "R3111_" prefix before matching, so
                    // "R3111_LightningStrike2" is tested as "LightningStrike2". The support check
                    // below still uses the full, unstripped name.
                    string publicName = ev.system.StartsWith("R3111_", System.StringComparison.Ordinal)
                        ? ev.system.Substring(6)
                        : ev.system;
                    if (!publicName.StartsWith("LightningStrike", System.StringComparison.Ordinal)) { continue; }
                    // Comparing with != true also skips events whose system lookup returns null.
                    if (BradazaNativeFxR316.System(ev.system)?.supported != true) { continue; }
                    ev.anchor = 0;
                    ev.bone = "B_SWORDBONE";
                    ev.targetBone = "AimPoint";
                    ev.follow = true;
                    ev.trackEndpoints = true;
                    ev.endOnOwner = false;
                    ev.localEnd = false;
                    ev.endOffset = null;
                    ev.endOffsetScale = 0f;
                    ev.offset = new float[] { 0f, 0f, 0f };
                    ev.emissionSeconds = .26f;
                    ev.emissionMultiplier = .36f;
                    ev.maxBeamAmplitude = .45f;
                    ev.beamWidthPixels = 14f;
                    ev.brightness = 1.85f;
                }
            }
            // The texture is swapped only when the asset actually loads from Resources, so a
            // missing file leaves the system's current texture.
            BradazaFxSystemR316 boundFlash = BradazaNativeFxR316.System("R3111_LightningCharge");
            if (boundFlash != null && Resources.Load<Texture2D>("BradazaNativeFxR316/Textures/exgandalfmlight") != null)
            {
                boundFlash.texture = "exgandalfmlight";
            }

            BradazaFxBindingR316 boundBlast = BradazaNativeFxR316.Find("hero:K09_1");
            if (boundBlast?.events != null)
            {
                foreach (BradazaFxEventR316 ev in boundBlast.events)
                {
                    if (ev == null || ev.system != "GandalfWaveBlastWave") { continue; }
                    ev.opacity = 1.0f;
                    ev.brightness = 1.9f;
                }
            }
            BradazaFxBindingR316 boundFinish = BradazaNativeFxR316.Find("hero:K09_5");
            BradazaFxSystemR316 finalLight = BradazaNativeFxR316.System("R3111_GandalfBlastFinalLight");
            // All three conditions must hold; otherwise neither the system texture nor the event
            // brightness changes.
            if (boundFinish?.events != null && finalLight != null && Resources.Load<Texture2D>("BradazaNativeFxR316/Textures/exgandalfmlight") != null)
            {
                finalLight.texture = "exgandalfmlight";
                foreach (BradazaFxEventR316 ev in boundFinish.events)
                {
                    if (ev != null && ev.system == "R3111_GandalfBlastFinalLight")
                    {
                        ev.brightness = 2.0f;
                        ev.opacity = 1.0f;
                    }
                }
            }

            // Diagnostic only: any missing binding, texture or unsupported shader produces a
            // single warning, and the changes already made stay in place.
            bool beamPresent = Resources.Load<Texture2D>("BradazaNativeFxR316/Textures/exlightningbolt04") != null;
            bool flashPresent = Resources.Load<Texture2D>("BradazaNativeFxR316/Textures/exgandalfmlight") != null;
            Shader srcShader = Resources.Load<Shader>("BradazaNativeFxR316/SourceAdditive");
            if (witehand == null || boundRain == null || boundFinish == null || !beamPresent || !flashPresent || srcShader == null || !srcShader.isSupported)
            {
                Debug.LogWarning("[BRADAZA R59.6] Kaynak FX eksik: K51/K09 binding, exlightningbolt04, exgandalfmlight veya SourceAdditive. R31.6/R41.6 efekt dosyalarini kontrol et.");
            }
            else
            {
                Debug.Log("[BRADAZA R59.6] Lanetli Kral hedef mermisi ve Gezgin Buyucu kaynak yildirim/isik dokulari baglandi.");
            }
        }

        /// <summary>
        /// Scans for an event at the given phase. A null kind compares source against the system
        /// name; otherwise both kind and texture must equal the given values. All comparisons
        /// ignore case, and null events are skipped.
        /// </summary>
        static bool HasEvent(List<BradazaFxEventR316> events, string kind, string source, int phase)
        {
            foreach (BradazaFxEventR316 ev in events)
            {
                if (ev == null || ev.phase != phase) { continue; }
                if (kind == null ? string.Equals(ev.system, source, System.StringComparison.OrdinalIgnoreCase) : string.Equals(ev.kind, kind, System.StringComparison.OrdinalIgnoreCase) && string.Equals(ev.texture, source, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first non-null event whose system matches case-insensitively, or null when
        /// none does; the list itself is not changed.
        /// </summary>
        static BradazaFxEventR316 FindSystemEvent(List<BradazaFxEventR316> events, string system)
        {
            foreach (BradazaFxEventR316 ev in events)
            {
                if (ev != null && string.Equals(ev.system, system, System.StringComparison.OrdinalIgnoreCase)) { return ev; }
            }
            return null;
        }
    }
}
