/*
 * Raises flying units to a common cruise height. A single persistent instance is created after the
 * first scene loads. Every 0.3 seconds of unscaled time it lifts the mounted eagle's target
 * altitude, dragon-lord hover and rest heights, and older dragon models, mostly by writing other
 * components' private fields through reflection. Red dragon visual roots are pushed up on every
 * LateUpdate. The eagle and each older dragon are adjusted once per instance, dragon lords
 * whenever a height is below 10.9, and failures are logged once per key through Report.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Bradaza.Bosses.R45;
using Bradaza.CameraSystem;
using Bradaza.Combat;
using Bradaza.Enemies;
using Bradaza.EagleMount.R57;
using Bradaza.Heroes.R31;
using UnityEngine;

namespace Bradaza.Flight.R68
{
    [DefaultExecutionOrder(3000)]
    public sealed class BradazaFlightAltitudeR68 : MonoBehaviour
    {
        private const float EagleHeight = 11f;
        private const float DragonHeight = 11f;
        private const float RedDragonRise = 3.2f;
        private const float OldDragonRise = 2.7f;
        private static readonly BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
        private static readonly FieldInfo EagleDestination = typeof(BradazaEagleMountR57).GetField("desiredAltitude", PrivateInstance);
        private static readonly FieldInfo EagleGround = typeof(BradazaEagleMountR57).GetField("groundFallback", PrivateInstance);
        private static readonly FieldInfo DragonRest = typeof(BradazaHeroPlayerR31).GetField("dragonRestLocalR33", PrivateInstance);
        private static readonly FieldInfo DragonSerializedHeight = typeof(BradazaDragonLordVisualR33).GetField("hoverHeight", PrivateInstance);
        private float nextScan;
        /// <summary>
        /// Older dragon visuals already raised; membership is what stops the 2.7 rise from being
        /// applied twice, and destroyed entries are pruned at each scan.
        /// </summary>
        private readonly HashSet<DragonVisualBase> adjustedOldDragons = new();
        private readonly HashSet<string> reported = new();
        private BradazaKizilEjderhaR45[] redDragons = Array.Empty<BradazaKizilEjderhaR45>();
        /// <summary>
        /// The eagle object last adjusted, so its altitude and body binding are applied once per
        /// appearance rather than on every scan.
        /// </summary>
        private GameObject activeEagle;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            if (FindAnyObjectByType<BradazaFlightAltitudeR68>() != null) return;
            GameObject owner = new("Bradaza R68 - Ucus Yukseklikleri");
            DontDestroyOnLoad(owner);
            owner.AddComponent<BradazaFlightAltitudeR68>();
        }

        private void LateUpdate()
        {
            // Scans use unscaled time so they keep running while the game is paused; example: a
            // scan at 5.0 s schedules the next one at 5.3 s.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.3f;
                AdjustEagle(); AdjustDragonLords(); AdjustOlderDragons();
                redDragons = FindObjectsByType<BradazaKizilEjderhaR45>();
            }
            foreach (BradazaKizilEjderhaR45 dragon in redDragons)
            {
                if (dragon == null || !dragon.isActiveAndEnabled) continue;
                Combatant actor = dragon.GetComponent<Combatant>();
                if (actor == null || !actor.IsAlive || actor.VisualRoot == null) continue;
                // The 3.2 rise is added to the current local position on every frame, not once per
                // dragon; dead actors and ones without a visual root are skipped.
                actor.VisualRoot.transform.localPosition += Vector3.up * RedDragonRise;
            }
        }

        private void AdjustEagle()
        {
            GameObject aerial = GameObject.Find("R57_GokKartali_Aktif");
            if (aerial == null) { activeEagle = null; return; }
            if (aerial == activeEagle) return;
            BradazaEagleMountR57 mount = aerial.GetComponentInParent<BradazaEagleMountR57>();
            if (mount == null || !mount.IsMounted) return;
            if (EagleDestination == null || EagleGround == null)
            {
                Report("kartal", "R57 ucus hedefi/zemin alani bulunamadi");
                return;
            }
            try
            {
                float requested = (float)EagleDestination.GetValue(mount);
                float ground = (float)EagleGround.GetValue(mount);
                // Only ever raises the target: with requested 6, ground 2 and CruiseRootHeightR77
                // 11, the new value is max(6, 13) = 13, while a requested 15 stays 15.
                EagleDestination.SetValue(mount, Mathf.Max(requested, ground + mount.CruiseRootHeightR77));
                // Set only after the write succeeds, so a failure is retried on every scan.
                activeEagle = aerial;
                Combatant actor = mount.GetComponent<Combatant>();
                Transform aim = actor != null && actor.VisualRoot != null ? actor.VisualRoot.transform.Find("AimPoint") : null;
                BradazaAirBodyR37 body = mount.GetComponent<BradazaAirBodyR37>();
                if (body != null && aim != null)
                {
                    Transform spine = FindBone(aerial.transform, "B_SPINE01");
                    // The spine bone is the anchor when present, otherwise the eagle's root;
                    // binding needs both an air body and an AimPoint under the visual root.
                    body.BindR37(spine != null ? spine : aerial.transform, aim, 11f);
                }
            }
            catch (Exception ex) { Report("kartal", "R57 yuksekligi uygulanamadi: " + ex.Message); }
        }

        private void AdjustDragonLords()
        {
            BradazaHeroPlayerR31[] heroes = FindObjectsByType<BradazaHeroPlayerR31>();
            foreach (BradazaHeroPlayerR31 hero in heroes)
            {
                if (hero == null || hero.Card == null || hero.OwnsDragonCruiseR76209) continue;
                if (hero.Card.id != "DRAGON_LORD" && hero.Card.id != "ICE_DRAGON") continue;
                if (hero.Actor == null || !hero.Actor.IsAlive || hero.Actor.VisualRoot == null) continue;
                BradazaDragonLordVisualR33 visual = hero.Actor.VisualRoot.GetComponentInChildren<BradazaDragonLordVisualR33>(true);
                if (visual == null || visual.ModelRoot == null) continue;
                if (DragonRest == null) { Report("dragonlord", "R33 dragonRestLocalR33 alani bulunamadi"); continue; }
                try
                {
                    // The 10.9 threshold leaves heights already at 11 alone and never lowers a
                    // greater value; the serialized hover height is optional and skipped if its
                    // field is missing.
                    if (DragonSerializedHeight != null && visual.HoverHeight < 10.9f) DragonSerializedHeight.SetValue(visual, DragonHeight);
                    Vector3 rest = (Vector3)DragonRest.GetValue(hero);
                    if (rest.y < 10.9f)
                    {
                        rest.y = DragonHeight;
                        DragonRest.SetValue(hero, rest);
                        // While the hero is casting, only the stored rest position changes and the
                        // model is not moved now.
                        if (!hero.CastingR31) visual.ModelRoot.localPosition = rest;
                    }
                    BradazaAirBodyR37 body = hero.GetComponent<BradazaAirBodyR37>();
                    if (body != null && body.ActiveR37 && body.CameraHeightR38 < 10.9f)
                    {
                        Transform aim = hero.Actor.VisualRoot.transform.Find("AimPoint");
                        if (aim != null)
                        {
                            Transform chest = visual.FindBone("B_CHEST");
                            body.BindR37(chest != null ? chest : visual.ModelRoot, aim, 11f);
                        }
                    }
                }
                catch (Exception ex) { Report("dragonlord", "R33 yuksekligi uygulanamadi: " + ex.Message); }
            }
        }

        private void AdjustOlderDragons()
        {
            adjustedOldDragons.RemoveWhere(item => item == null);
            DragonVisualBase[] visuals = FindObjectsByType<DragonVisualBase>();
            foreach (DragonVisualBase visual in visuals)
            {
                // Add returns false for a visual already in the set, so each one is raised at most
                // once, even when its field is missing or the write throws.
                if (visual == null || visual.Mouth == null || !adjustedOldDragons.Add(visual)) continue;
                FieldInfo baseField = visual.GetType().GetField("baseLocalPosition", PrivateInstance);
                if (baseField == null) { Report(visual.GetType().Name, "ejderha modelinin yukseklik alani bulunamadi"); continue; }
                try
                {
                    Vector3 baseValue = (Vector3)baseField.GetValue(visual);
                    // Both the stored base position and the live local position rise by 2.7,
                    // keeping the two consistent; example: a base y of 0.5 becomes 3.2.
                    baseField.SetValue(visual, baseValue + Vector3.up * OldDragonRise);
                    visual.transform.localPosition += Vector3.up * OldDragonRise;
                }
                catch (Exception ex) { Report(visual.GetType().Name, ex.Message); }
            }
        }

        private static Transform FindBone(Transform root, string name)
        {
            Transform[] items = root.GetComponentsInChildren<Transform>(true);
            foreach (Transform item in items) if (item.name == name) return item;
            return null;
        }

        /// <summary>
        /// Warnings are keyed rather than per message, so the first issue under a key suppresses
        /// all later ones under the same key.
        /// </summary>
        private void Report(string key, string issue) { if (reported.Add(key)) Debug.LogWarning("[BRADAZA R68] " + issue, this); }
    }
}
