/*
 * Mirrors a jungle damage buff onto the local player's status list and keeps the status HUD's
 * modal owner in step with the shop, power menu and practice panels. Nothing happens until
 * Initialize supplies an economy. After that, Update clears everything whenever the economy or its
 * practice is not running. HUD lookups are retried once a second, and the status entry is rebuilt
 * every 0.1 s of unscaled time. The entry is stored under a fixed key together with the IsLive
 * delegate, so the status list can ask whether it still applies. Clear removes the entry and
 * releases modal ownership, and it runs on re-initialize, shutdown, disable and destroy.
 */
using System;
using Bradaza.Combat;
using Bradaza.Combat.R40;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    // Mühür, ana yapının genel statü bileşenine eklenir.
    [DisallowMultipleComponent]
    public sealed class BradazaMobaStatusBridgeR76219 : MonoBehaviour
    {
        /// <summary>
        /// The single key under which this component adds and removes its entry in a combatant's
        /// status list.
        /// </summary>
        private const string Key = "moba:lugorid:R76219";
        private BradazaMobaEconomyR7617 economy;
        private BradazaMobaPracticeHudR768 practiceHud;
        private BradazaMobaPowerHudR7619 powerHud;
        private Combatant actor; private BradazaStatusHudR40 hud; private BradazaStatusSourceR40.Info source;
        private Func<bool> isLive; private float nextRefresh, nextFind;

        public void Initialize(BradazaMobaEconomyR7617 owner)
        { Clear(); economy = owner; enabled = true; nextRefresh = nextFind = 0f; isLive = IsLive;
            source = new BradazaStatusSourceR40.Info { icon = BradazaMobaUiArtR76219.Load("buff_lugorid"), title = "Lugorid", command = "moba_lugorid_seal" };
            practiceHud = owner?.Practice?.GetComponent<BradazaMobaPracticeHudR768>(); }

        private void Update()
        {
            if (economy == null || !economy.Started || economy.Practice == null || !economy.Practice.Live)
            { Clear(); return; }
            if (Time.unscaledTime >= nextFind)
            { nextFind = Time.unscaledTime + 1f; if (hud == null) hud = FindAnyObjectByType<BradazaStatusHudR40>();
              if (practiceHud == null) practiceHud = economy.Practice.GetComponent<BradazaMobaPracticeHudR768>();
              if (powerHud == null) powerHud = economy.GetComponent<BradazaMobaPowerHudR7619>(); }
            // Ownership is released only when this component still holds it, so a modal owner set
            // elsewhere is left alone.
            if (hud != null) { if (economy.ShopOpenR7619 || (powerHud?.MenuOpenR76219 ?? false) || (practiceHud?.PanelsOpenR7617 ?? false)) hud.ModalOwnerR76219 = this; else if (hud.ModalOwnerR76219 == this) hud.ModalOwnerR76219 = null; }
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + .1f;
            Combatant now = economy.Practice.Match?.Player;
            // When the match player changes, the old actor's entry is removed before tracking
            // switches.
            if (now != actor) { BradazaStatusListR40.Remove(actor, Key); actor = now; }
            int player = economy.PlayerIndex; BradazaMobaJungleR7611 jungle = economy.Practice.Jungle;
            if (actor == null || !actor.IsAlive || player < 0 || jungle == null)
            { BradazaStatusListR40.Remove(actor, Key); return; }
            // player / 4 is integer division: indices 0–3 query BuffRemaining(0) and 4–7 query
            // BuffRemaining(1).
            var value = BradazaMobaBuffReadoutR76218.Calculate(actor.AttackDamage, jungle.DamageScale(actor.gameObject), jungle.BuffRemaining(player / 4));
            if (!value.Active) { BradazaStatusListR40.Remove(actor, Key); return; }
            // A multiplier of 1.25 gives "%25". Expiry uses scaled Time.time, while the throttles
            // use unscaled time.
            BradazaStatusListR40.Ensure(actor).Put(Key, "lugorid", "Alev Mührü", "%" + ((value.Multiplier-1f)*100f).ToString("0") + " verilen hasar.\nDüz saldırı ve yeteneklere uygulanır.", Time.time + value.Seconds, isLive, source);
        }

        private bool IsLive()
        {
            // this == null catches a destroyed component. Unlike Update, this also requires the
            // actor to still be the match player, and the 1.0001 threshold treats a damage scale
            // of 1 as no buff.
            if (this == null || !isActiveAndEnabled || economy == null || !economy.Started ||
                economy.Practice == null || !economy.Practice.Live || actor == null ||
                !actor.IsAlive || economy.Practice.Match?.Player != actor || economy.PlayerIndex < 0) return false;
            BradazaMobaJungleR7611 jungle = economy.Practice.Jungle;
            return jungle != null && jungle.BuffRemaining(economy.PlayerIndex / 4) > 0f && jungle.DamageScale(actor.gameObject) > 1.0001f;
        }
        private void Clear()
        { BradazaStatusListR40.Remove(actor, Key); actor = null; if (hud != null && hud.ModalOwnerR76219 == this) hud.ModalOwnerR76219 = null; }
        public void Shutdown()
        { Clear(); economy = null; enabled = false; }
        private void OnDisable() => Clear();
        private void OnDestroy() => Clear();
    }
}
