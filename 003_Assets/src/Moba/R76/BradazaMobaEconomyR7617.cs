/*
 * Runs an eight-seat practice match economy: gold and XP, item purchase and sale, bot shopping,
 * kill and objective rewards. Per-hero state lives in Rules at index side*4+slot. This component
 * gates each trade, and after every change Apply pushes the hero's level and summed item stats
 * onto the actor. Initialize must run first to bind the UI and add the fortifications and shop.
 * Begin then starts the match once, and Update ticks the rules and lets bots build and shop every
 * 0.6 s. Finish, CancelPreparationR7617 and Shutdown end it; only Shutdown sets the closed flag,
 * which blocks any later Begin.
 */
#nullable disable
using System.Collections.Generic;
using Bradaza.Combat;
using Bradaza.Core;
using Bradaza.Heroes.R31;
using Bradaza.Player;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    [DisallowMultipleComponent]
    public sealed class BradazaMobaEconomyR7617 : MonoBehaviour
    {
        public BradazaMobaPracticeR768 Practice { get; private set; }
        public BradazaMobaEconomyRulesR7617 Rules { get; } = new BradazaMobaEconomyRulesR7617();
        public bool Started { get; private set; }
        public string Notice { get; private set; } = "Minyon kes · XP kazan · Üste ekipman al";
        /// <summary>
        /// Gives -1 when there is no practice or match, or when the player's seat is not found.
        /// </summary>
        public int PlayerIndex => Practice != null && Practice.Match != null ? Index(Practice.Find(Practice.Match.Player)) : -1;
        public BradazaMobaEconomyRulesR7617.Hero Player => Rules.Get(PlayerIndex);
        public BradazaMobaFortificationsR76217 Fortifications { get; private set; }
        public bool ShopOpenR7619 => shop != null && shop.IsOpen;
        public bool PowerModalR7619 => powerModal;

        /// <summary>
        /// Build lists are in priority order; NextBotItem picks the first entry the hero does not
        /// yet own.
        /// </summary>
        private static readonly string[] CasterBuild = { "focus", "boots", "runestaff", "talisman", "vanguard", "ironamulet" };
        private static readonly string[] ArcherBuild = { "blade", "swiftboots", "hunterbow", "windquiver", "longbow", "vanguard" };
        private static readonly string[] MeleeBuild = { "blade", "swiftboots", "waraxe", "duelist", "vanguard", "bastion" };

        /// <summary>
        /// Side 1, slot 2 gives 1*4+2 = 6; sides 0–1 and slots 0–3 cover indices 0–7, and a null
        /// seat gives -1.
        /// </summary>
        public static int Index(BradazaMobaPracticeR768.Seat seat)
        {
            return seat == null ? -1 : seat.side * 4 + seat.slot;
        }

        public void Initialize(BradazaMobaPracticeR768 owner)
        {
            Practice = owner;
            // World labels show only where the HUD layout allows them and while the practice HUD
            // panels are closed; with no practice, only the layout check applies.
            BradazaMatchUiR7617.Bind(this, point =>
                BradazaMobaHudLayoutR7614.WorldLabelVisibleR7617(point) &&
                (Practice == null || Practice.GetComponent<BradazaMobaPracticeHudR768>()?.PanelsOpenR7617 != true));
            Fortifications = gameObject.AddComponent<BradazaMobaFortificationsR76217>();
            Fortifications.Initialize(this);
            shop = gameObject.AddComponent<BradazaMobaShopR7617>();
            shop.Initialize(this);
        }

        public void Begin()
        {
            // Runs once per start, never after Shutdown, and only with exactly eight seats.
            if (Started || closed || Practice == null || Practice.Seats.Count != 8) return;
            Started = true;
            startedAt = Time.time;
            Rules.Begin();
            rewarded.Clear();
            playerProgress = Practice.Match.Player.GetComponent<HeroProgression>();
            foreach (var seat in Practice.Seats)
            {
                // Bonuses are zeroed before Apply, and health is restored after Apply, so the
                // refill follows the new level and item stats.
                seat.actor.SetMatchEquipmentR7617(true, 0f, 0f, 0f, 0f, 0f, 0f);
                Apply(seat);
                seat.actor.RestoreFullHealth();
            }
            Fortifications.Begin();
            SetNotice("Maç başladı · 400 altın · P: 20 eşya ve üs savunması");
        }

        private void Update()
        {
            if (closed || !Started || Practice == null || !Practice.Live || !Rules.Running) return;
            // Rules get the seconds elapsed since Begin on every frame; only bot shopping is
            // throttled below.
            Rules.Tick(Time.time - startedAt);
            if (Time.time < nextBots) return;
            nextBots = Time.time + 0.6f;
            foreach (var seat in Practice.Seats)
                if (seat.bot != null && CanTrade(seat))
                {
                    Fortifications.TryBot(seat);
                    BuyForBot(seat);
                }
        }

        public bool CanTrade(BradazaMobaPracticeR768.Seat seat) { return TradeBlockReasonR76182(seat) == null; }

        /// <summary>
        /// Checks run in order and the first failure is returned as the message; null means trading
        /// is allowed. Example: last damaged 1.2 s ago, 3 - 1.2 = 1.8, rounded up to a 2-second
        /// wait.
        /// </summary>
        public string TradeBlockReasonR76182(BradazaMobaPracticeR768.Seat seat)
        {
            if (!Started || !Rules.Running || Practice == null || !Practice.Live || seat?.actor == null)
                return "Alışveriş için antrenmanı başlat.";
            if (!seat.actor.IsAlive)
                return "Yeniden doğduğunda alışveriş yapabilirsin.";
            if (!InShopAreaR76182(seat))
                return "Kendi üs alanına dön. Mağazadaki ÜSSE DÖN düğmesini kullanabilirsin.";
            if (!seat.actor.CanAct)
                return "Sersemletme veya kontrol etkisinin bitmesini bekle.";
            float quietSeconds = Time.time - seat.actor.LastDamagedAtR29;
            if (quietSeconds < 3f)
                return "Alışveriş için son hasardan sonra " + Mathf.CeilToInt(3f - quietSeconds) + " sn bekle.";
            var abilities = seat.actor.GetComponent<AbilityController>();
            var hero = seat.actor.GetComponent<BradazaHeroPlayerR31>();
            if ((abilities != null && (abilities.IsCasting || abilities.IsTargeting)) ||
                (hero != null && hero.RecoveringR768))
                return "Yetenek veya saldırı hareketinin bitmesini bekle.";
            // Any enemy within 12 units of the actor blocks trading.
            if (Practice.EnemyCount(seat.actor, seat.actor.transform.position, 12f) != 0)
                return "Yakında düşman var; alışveriş için çatışmadan çık.";
            return null;
        }

        /// <summary>
        /// The shop area is the union of three zones: within 16 units of the side's base point,
        /// within 10 of any own spawn (blue spawns for side 0), or within a living own core's
        /// combat radius plus 12.
        /// </summary>
        public bool InShopAreaR76182(BradazaMobaPracticeR768.Seat seat)
        {
            if (Practice?.Match == null || seat?.actor == null) return false;
            var position = seat.actor.transform.position;
            if (BradazaHeroWorldR31.Distance(position, Practice.BasePoint(seat.side)) <= 16f) return true;
            var spawns = seat.side == 0 ? Practice.Match.Map.blueSpawns : Practice.Match.Map.redSpawns;
            if (spawns != null)
                foreach (var spawn in spawns)
                    if (spawn != null && BradazaHeroWorldR31.Distance(position, spawn.position) <= 10f) return true;
            foreach (var structure in Practice.Match.StructuresR768)
                if (structure != null && structure.IsCore && structure.Side == seat.side &&
                    structure.Actor != null && structure.Actor.IsAlive &&
                    BradazaHeroWorldR31.Distance(position, structure.transform.position) <= structure.CombatBodyRadius + 12f)
                    return true;
            return false;
        }

        /// <summary>
        /// Order: catalog range, a started player, not already owned, a free slot out of six,
        /// enough gold, then the player's trade checks. Example: price 900 with 750 gold reports
        /// 150 missing.
        /// </summary>
        public string PurchaseBlockReasonR76182(int item)
        {
            if (item < 0 || item >= BradazaMobaEconomyRulesR7617.Catalog.Length)
                return "Eşya bulunamadı.";
            var hero = Player;
            if (hero == null) return "Antrenman başlamadı.";
            if (hero.Owns(item)) return "Bu eşyaya zaten sahipsin.";
            if (hero.ItemCount >= 6) return "6 eşya yuvan dolu. Önce bir eşya sat.";
            int missing = BradazaMobaEconomyRulesR7617.Catalog[item].Price - hero.Gold;
            if (missing > 0) return "Bu eşya için " + missing + " altın daha gerekli.";
            return TradeBlockReasonR76182(Practice.Find(Practice.Match.Player));
        }

        public bool Buy(int item)
        {
            string blocked = PurchaseBlockReasonR76182(item);
            if (blocked != null)
            {
                SetNotice(blocked);
                return false;
            }
            var seat = Practice != null ? Practice.Find(Practice.Match.Player) : null;
            string reason;
            // Rules.Buy gets the trade check again and writes its own reason, which becomes the
            // notice on failure.
            bool sold = Rules.Buy(Index(seat), item, CanTrade(seat), out reason);
            if (sold)
            {
                Apply(seat);
                SetNotice(BradazaMobaEconomyRulesR7617.Catalog[item].Name + " alındı. " + BradazaMobaEconomyRulesR7617.CapNote(Player, -1));
            }
            else
                SetNotice(reason);
            return sold;
        }

        public bool Sell(int slot)
        {
            var seat = Practice != null ? Practice.Find(Practice.Match.Player) : null;
            string blocked = TradeBlockReasonR76182(seat);
            if (blocked != null)
            {
                SetNotice(blocked);
                return false;
            }
            string reason;
            bool sold = Rules.Sell(Index(seat), slot, CanTrade(seat), out reason);
            if (sold)
            {
                Apply(seat);
                // Apply after a sale drops the sold item's stats from the actor.
                SetNotice("Eşya satıldı · Bedelin %70'i geri alındı.");
            }
            else
                SetNotice(reason);
            return sold;
        }

        /// <summary>
        /// A bot heads to the shop when fortifications need building, or when it has at least 850
        /// gold, a free slot and enough gold for its next build item.
        /// </summary>
        public bool BotNeedsShop(BradazaMobaHeroBotR768 bot)
        {
            var hero = bot != null ? Rules.Get(bot.Side * 4 + bot.Slot) : null;
            if (!Started || !Rules.Running || hero == null) return false;
            if (Fortifications != null && Fortifications.BotNeedsBuild(bot)) return true;
            if (hero.Gold < 850 || hero.ItemCount >= 6) return false;
            int item = NextBotItem(bot, hero);
            return item >= 0 && hero.Gold >= BradazaMobaEconomyRulesR7617.Catalog[item].Price;
        }

        private void BuyForBot(BradazaMobaPracticeR768.Seat seat)
        {
            var hero = Rules.Get(Index(seat));
            // At most six purchases per call; the loop stops at the first slot with no build item
            // or the first refused buy, and stats are reapplied after each purchase.
            for (int buys = 0; buys < 6; buys++)
            {
                int item = NextBotItem(seat.bot, hero);
                string ignored;
                if (item < 0 || !Rules.Buy(Index(seat), item, CanTrade(seat), out ignored)) break;
                Apply(seat);
            }
        }

        public void ShopBotAtBaseR7617(BradazaMobaHeroBotR768 bot)
        {
            var seat = bot != null ? Practice.Find(bot.Actor) : null;
            if (seat != null && CanTrade(seat))
            {
                Fortifications.TryBot(seat);
                BuyForBot(seat);
            }
        }

        private static int NextBotItem(BradazaMobaHeroBotR768 bot, BradazaMobaEconomyRulesR7617.Hero hero)
        {
            if (bot == null || hero == null || hero.ItemCount >= 6) return -1;
            var card = bot.Card;
            bool bow = card != null && BradazaHeroCombatTuningR7616.IsBow(card.id);
            // Ranged heroes that are not bow users get the caster list, bow users the archer list,
            // and all others, including a null card, the melee list.
            var build = card != null && card.ranged && !bow ? CasterBuild : bow ? ArcherBuild : MeleeBuild;
            foreach (string id in build)
            {
                int item = BradazaMobaEconomyRulesR7617.FindItem(id);
                if (item >= 0 && !hero.Owns(item)) return item;
            }
            return -1;
        }

        public void Defeated(Combatant target, DamageInfo hit)
        {
            if (!Started || !Rules.Running || !Practice.Live || target == null || !Practice.InMatch(target)) return;
            // Rewards are keyed by the combatant's death sequence: a repeated report of the same
            // death pays nothing, while a later death with a new sequence pays again.
            if (rewarded.TryGetValue(target, out int reward) && reward == target.DeathSequenceR32) return;
            rewarded[target] = target.DeathSequenceR32;
            var killer = Practice.SourceSeatR7617(hit.Source);
            var seat = Practice.Find(target);
            var unit = target.GetComponent<BradazaMobaUnitR765>();
            // The rewarded side is the opposite of the dead hero's or unit's side; anything else
            // gives -1 and returns, as does a probe unit.
            int enemy = seat != null ? 1 - seat.side : unit != null ? 1 - unit.Side : -1;
            if (enemy < 0 || unit != null && unit.Probe) return;
            if (seat != null)
            {
                // Hero kill: 200 gold to an enemy-side killer, 80 to each enemy-side assister, and
                // an XP pool of 220 + 30 per level; a level 5 hero gives 370.
                if (killer != null && killer.side == enemy) Grant(killer, 200, 0);
                Practice.AssistsR7617(target, killer, assists);
                foreach (var helper in assists)
                    if (helper.side == enemy) Grant(helper, 80, 0);
                ShareExperience(target.transform.position, enemy, 220 + target.HeroLevel * 30);
            }
            else if (unit != null && unit.IsStructure)
            {
                // A structure pays every seat on the rewarding side 150 gold if inner, otherwise
                // 100, plus 120 XP each.
                foreach (var team in Practice.Seats)
                    if (team.side == enemy)
                        Grant(team, unit.Inner ? 150 : 100, 120);
            }
            else if (unit != null)
            {
                // Minions pay the killer 90 gold for a giant, 30 for ranged, 25 otherwise; the
                // shared XP pools are 200, 50 and 70.
                if (killer != null && killer.side == enemy)
                    Grant(killer, unit.IsGiant ? 90 : unit.RangedR7617 ? 30 : 25, 0);
                ShareExperience(target.transform.position, enemy, unit.IsGiant ? 200 : unit.RangedR7617 ? 50 : 70);
            }
        }

        private void ShareExperience(Vector3 point, int side, int pool)
        {
            // Only living heroes of the given side within 36 units of the point share the pool,
            // and the reused list is cleared on each call.
            recipients.Clear();
            foreach (var seat in Practice.Seats)
                if (seat.side == side && seat.actor != null && seat.actor.IsAlive &&
                    BradazaHeroWorldR31.Distance(seat.actor.transform.position, point) <= 36f)
                    recipients.Add(seat);
            int share = BradazaMobaEconomyRulesR7617.SharedExperience(pool, recipients.Count);
            foreach (var seat in recipients)
                Grant(seat, 0, share);
        }

        public bool TryObjectiveRewardR76213(BradazaMobaObjectiveRulesR7611 ledger,
            int side, int life, out BradazaMobaObjectiveRulesR7611.Receipt paid)
        {
            paid = null;
            if (!Started || Practice == null || !Practice.Live || side < 0 || side > 1) return false;

            // Each slot of the side sets one bit; a slot outside 0–3, or a repeated slot, returns
            // false at once.
            int present = 0;
            foreach (var seat in Practice.Seats)
            {
                if (seat == null || seat.side != side) continue;
                if (seat.slot < 0 || seat.slot > 3 || (present & (1 << seat.slot)) != 0) return false;
                present |= 1 << seat.slot;
            }
            // All four slots must be filled exactly once before the one-time
            // reservation is touched; otherwise a missing or duplicated seat
            // would discard the claim.
            if (present != 15 || !ledger.TryPay(life, side, Time.time, Rules, out paid))
                return false;

            // Every seat of the paid side gets its stats reapplied after the ledger pays into
            // Rules.
            foreach (var seat in Practice.Seats)
                if (seat != null && seat.side == side) Apply(seat);
            return true;
        }

        private void Grant(BradazaMobaPracticeR768.Seat seat, int gold, int xp)
        {
            var hero = Rules.Get(Index(seat));
            if (hero == null) return;
            int beforeLevel = hero.Level;
            Rules.Grant(Index(seat), gold, xp);
            Apply(seat);
            // Bots get no notices; a player level-up takes precedence over the gold or XP notice.
            if (seat.bot != null) return;
            // The level is read before and after the grant, so a gain of several levels still
            // produces one notice naming the final level.
            if (hero.Level > beforeLevel)
            {
                SetNotice("Seviye " + hero.Level + " · Can ve saldırı arttı; yetenek kilitlerini kontrol et.");
                GameSignals.RaiseMessage("Maç seviyesi " + hero.Level + " oldu.");
            }
            else if (gold > 0)
                SetNotice("+" + gold + " altın" + (xp > 0 ? " · +" + xp + " XP" : ""));
            else if (xp > 0)
                SetNotice("+" + xp + " XP");
        }

        private void Apply(BradazaMobaPracticeR768.Seat seat)
        {
            var hero = Rules.Get(Index(seat));
            if (seat?.actor == null || hero == null) return;
            // The player's level goes through its progression component, bots through
            // SetHeroLevel; a player with no progression component gets only the item stats.
            if (seat.bot == null && playerProgress != null)
                playerProgress.SetMatchProgressR7617(hero.Level, hero.Experience, BradazaMobaEconomyRulesR7617.RequiredExperience(hero.Level));
            else if (seat.bot != null && seat.bot.Card?.hero != null)
                seat.actor.SetHeroLevel(seat.bot.Card.hero.HeroId, hero.Level);
            // All six stats are summed from scratch over the owned items each call, so repeated
            // calls never stack bonuses.
            float attack = 0f, armor = 0f, health = 0f, speed = 0f, rate = 0f, magic = 0f;
            for (int i = 0; i < hero.ItemCount; i++)
            {
                var item = BradazaMobaEconomyRulesR7617.Catalog[hero.ItemAt(i)];
                attack += item.Attack; armor += item.Armor; health += item.Health;
                speed += item.Speed; rate += item.AttackRate; magic += item.Magic;
            }
            seat.actor.SetMatchEquipmentR7617(true, attack, armor, health, speed, rate, magic);
            seat.actor.GetComponent<AbilityController>()?.NotifyR31();
        }

        /// <summary>
        /// Null or empty text is ignored and the previous notice stays.
        /// </summary>
        public void SetNotice(string value) { if (!string.IsNullOrEmpty(value)) Notice = value; }

        public void SetShopModal(bool open)
        {
            shopModal = open;
            // The UI modal state is the OR of both flags, so closing one panel keeps the modal
            // while the other is open.
            BradazaMatchUiR7617.SetModal(this, shopModal || powerModal);
        }

        public void SetPowerModalR7619(bool open)
        {
            powerModal = open;
            BradazaMatchUiR7617.SetModal(this, shopModal || powerModal);
        }

        public void Finish()
        {
            // Stops the rules and closes the shop and fortifications but keeps Started, equipment
            // and progression in place.
            Rules.Finish();
            shop?.SetOpen(false);
            Fortifications?.End();
        }
        /// <summary>Abandon preparation without awarding/reporting a result.</summary>
        public void CancelPreparationR7617()
        {
            // Unlike Shutdown, this leaves the closed flag unset, so Begin can start a new match
            // afterwards.
            Rules.Finish();
            shop?.SetOpen(false);
            Fortifications?.End();
            if (Practice != null)
                foreach (var seat in Practice.Seats)
                    if (seat.actor != null)
                        seat.actor.SetMatchEquipmentR7617(false, 0f, 0f, 0f, 0f, 0f, 0f);
            if (playerProgress != null) playerProgress.EndMatchProgressR7617();
            playerProgress = null;
            Started = false;
            rewarded.Clear();
        }

        public void Shutdown()
        {
            // The closed flag makes teardown run once and permanently blocks Begin and Update.
            if (closed) return;
            closed = true;
            Rules.Finish();
            shop?.Shutdown();
            Fortifications?.End();
            if (Practice != null)
                foreach (var seat in Practice.Seats)
                    if (seat.actor != null) seat.actor.SetMatchEquipmentR7617(false, 0f, 0f, 0f, 0f, 0f, 0f);
            if (playerProgress != null) playerProgress.EndMatchProgressR7617();
            BradazaMatchUiR7617.Release(this);
            Started = false;
            rewarded.Clear();
        }

        /// <summary>
        /// Disabling and then destroying calls Shutdown twice; the second call returns at once.
        /// </summary>
        private void OnDisable() { Shutdown(); }
        private void OnDestroy() { Shutdown(); }
        private BradazaMobaShopR7617 shop;
        private HeroProgression playerProgress;
        private float startedAt;
        private float nextBots;
        private bool closed;
        private bool shopModal;
        private bool powerModal;
        /// <summary>
        /// Maps each rewarded combatant to the death sequence that was last paid.
        /// </summary>
        private readonly Dictionary<Combatant, int> rewarded = new Dictionary<Combatant, int>();
        private readonly List<BradazaMobaPracticeR768.Seat> recipients = new List<BradazaMobaPracticeR768.Seat>();
        private readonly List<BradazaMobaPracticeR768.Seat> assists = new List<BradazaMobaPracticeR768.Seat>();
    }
}
