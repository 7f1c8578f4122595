/*
 * Decides which heroes a room lists and whether the local player may equip a chosen loot item on a
 * hero. The hero lists come from the room index, filtered either by a cloud profile's records or
 * by a set of owned ids, unless catalog mode shows every hero. Matches, Equipped and ActionBlock
 * build on each other. ActionBlock returns a Turkish message explaining what blocks the action, or
 * an empty string when it is allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bradaza.Account;
using Bradaza.Loot.R36;

namespace Bradaza.HeroRoom.R40
{
    /// <summary>
    /// R40/R41 sahipliği öncesinde tek kaynaklı, geçici kahraman-oda uyumluluğu.
    /// Normal oyuncu envanterindeki sahiplik ve hesap akışını değiştirmez.
    /// </summary>
    public static class BradazaHeroRoomRulesR406
    {
        /// <summary>
        /// A hero counts as recorded if any non-null profile entry has this id or it is the last
        /// used hero. A null profile or empty id gives false.
        /// </summary>
        public static bool HasRecord(BradazaCloudProfileR33 profile, string heroId)
        {
            return profile != null && !string.IsNullOrEmpty(heroId) &&
                (profile.heroes != null && profile.heroes.Any(h => h != null && h.heroId == heroId) ||
                 profile.lastHeroId == heroId);
        }

        public static RoomHeroR40[] Heroes(RoomIndexR40 index,
                                           BradazaCloudProfileR33 profile, bool catalog)
        {
            // Duplicate ids keep their first occurrence in index order. For ids [a, a, b], a
            // profile holding only b and catalog false, the result is [b].
            return (index != null && index.heroes != null ? index.heroes : new RoomHeroR40[0])
                   .Where(h => h != null && !string.IsNullOrEmpty(h.id))
                   .GroupBy(h => h.id).Select(g => g.First())
                   .Where(h => catalog || HasRecord(profile, h.id)).ToArray();
        }

        public static RoomHeroR40[] Heroes(RoomIndexR40 index, string[] ownedHeroIds, bool catalog)
        {
            // The comparison is ordinal, so "Hero" and "hero" are different ids, and a null list
            // means nothing is owned.
            var owned = new HashSet<string>(ownedHeroIds ?? new string[0], StringComparer.Ordinal);
            return (index != null && index.heroes != null ? index.heroes : new RoomHeroR40[0])
                   .Where(h => h != null && !string.IsNullOrEmpty(h.id))
                   .GroupBy(h => h.id).Select(g => g.First())
                   .Where(h => catalog || owned.Contains(h.id)).ToArray();
        }
        /// <summary>
        /// Passes only when the view's own member, found through selfId, is assigned this hero, not
        /// just any member.
        /// </summary>
        public static bool Matches(LootViewR36 view, string heroId)
        {
            return view != null && view.members != null && !string.IsNullOrEmpty(view.selfId) &&
                   view.members.Any(m => m != null && m.playerId == view.selfId && m.heroId == heroId);
        }

        public static LootOwnedR36[] Items(LootViewR36 view, string kind, string rarity)
        {
            if (view == null || view.inventory == null) return new LootOwnedR36[0];
            // Kind "all" keeps everything, "skill" keeps only skill-slot items, and any other
            // value keeps non-skill items. Legendary ranks 2, rare 1 and any other rarity 0, so
            // rare "Axe", common "bow" and legendary "Zed" sort as Zed, Axe, bow.
            return view.inventory.Where(i => i != null && i.item != null &&
                !string.IsNullOrEmpty(i.instanceId))
                .Where(i => kind == "all" || (kind == "skill" ? i.item.slot == "skill" : i.item.slot != "skill"))
                .Where(i => rarity == "all" || i.item.rarity == rarity)
                .OrderByDescending(i => i.item.rarity == "legendary" ? 2 :
                    (i.item.rarity == "rare" ? 1 : 0))
                .ThenBy(i => i.item.name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.instanceId).ToArray();
        }

        public static LootOwnedR36 Equipped(LootViewR36 view, string heroId, string slot)
        {
            if (!Matches(view, heroId) || view.equipment == null || view.inventory == null)
                return null;
            var equipped = view.equipment.FirstOrDefault(e => e != null &&
                e.heroId == heroId && e.slot == slot);
            if (equipped == null) return null;
            // The inventory entry must match instance, account and slot, so an equipment row whose
            // item sits in another slot yields null.
            return view.inventory.FirstOrDefault(i => i != null && i.item != null &&
                i.instanceId == equipped.instanceId &&
                i.accountId == equipped.accountId && i.item.slot == slot);
        }

        public static string ActionBlock(LootViewR36 view, string heroId, LootOwnedR36 owned,
                                         bool connected, bool busy, bool localTest,
                                         bool preview, string role,
                                         bool accountSkillRuntimeReady = false)
        {
            // The checks run in a fixed order and the first one that fails supplies the message,
            // so preview outranks a missing connection.
            if (preview) return "Bu kahraman katalog önizlemesinde.";
            if (!connected || view == null) return "Çanta bağlantısı henüz hazır değil.";
            if (!Matches(view, heroId)) return "Bu kahramanın hazırlık oturumu bekleniyor.";
            if (busy) return "İşlem tamamlanıyor…";
            if (!view.canChangeLoadout) return "Hazırlık oturumu eşya değişimine kapalı.";
            // The selected item must still be in the inventory with the same instance, account and
            // item id, which rejects stale selections.
            if (owned == null || owned.item == null || view.inventory == null ||
                !view.inventory.Any(i => i != null && i.instanceId == owned.instanceId &&
                                         i.accountId == owned.accountId && i.item != null &&
                                         i.item.id == owned.item.id))
                return "Önce çantandan bir eşya seç.";
            if (!new[] { "weapon", "body", "feet", "skill" }.Contains(owned.item.slot))
                return "Bu eşya için uygun yuva yok.";
            if (owned.item.slot == "skill" && !localTest && !accountSkillRuntimeReady)
                return "Canlı yetenek takma bağlantısı henüz hazır değil.";
            var current = Equipped(view, heroId, owned.item.slot);
            var member = new LootMemberR36 { heroId = heroId, role = role };
            // The class check is skipped when this exact instance is already equipped in that
            // slot.
            if (!(current != null && current.instanceId == owned.instanceId) &&
                !LootCatalogR36.CanUse(owned.item, member))
                return "Bu eşya seçili kahramanın sınıfına uygun değil.";
            return "";
        }

        public static string Slot(string slot)
        {
            // Any unrecognised slot, including null, falls through to "Yetenek".
            return slot == "weapon" ? "Silah" : (slot == "body" ? "Zırh" :
                (slot == "feet" ? "Ayakkabı" : "Yetenek"));
        }
    }
}
