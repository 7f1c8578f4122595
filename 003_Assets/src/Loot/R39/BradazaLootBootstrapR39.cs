/*
 * After each scene load, one persistent object is created, unless one already exists, and every
 * half second of unscaled time it finds the hero roster and ensures the loot runtime once
 * InWorldR40 holds. It also adds the loot skill component to the roster's object and, in local
 * test mode, marks boss actors as boss drop sources.
 */
using Bradaza.Loot.R36;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Loot.R39 {
    public sealed class BradazaLootBootstrapR39 : MonoBehaviour {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void StartRuntime() {
            if (FindAnyObjectByType<BradazaLootBootstrapR39>() != null) return;
            var go = new GameObject("R39 Loot Ability Binding");
            DontDestroyOnLoad(go);
            go.AddComponent<BradazaLootBootstrapR39>();
        }
        float nextScan; HeroRosterController roster;
        void Update() {
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + .5f;
            if (!roster) roster = FindAnyObjectByType<HeroRosterController>();
            if (roster && BradazaLootRuntimeR36.InWorldR40) BradazaLootRuntimeR36.Ensure();
            if (roster && !roster.GetComponent<BradazaLootSkillR39>()) roster.gameObject.AddComponent<BradazaLootSkillR39>();
            if (BradazaLootRuntimeR36.Instance && BradazaLootRuntimeR36.Instance.IsLocalTest) {
                // Player motors, summoned actors and actors that already drop loot are skipped, so
                // each boss gets at most one drop source.
                foreach (var enemy in Heroes.R31.BradazaHeroWorldR31.Actors) if (enemy && !enemy.GetComponent<PlayerMotor>() && !enemy.GetComponent<BradazaLootSummonOwnerR36>() && !enemy.GetComponent<BradazaLootDropSourceR36>() && Heroes.R31.BradazaHeroWorldR31.Boss(enemy)) enemy.gameObject.AddComponent<BradazaLootDropSourceR36>().Boss = true;
            }
        }
    }
}
