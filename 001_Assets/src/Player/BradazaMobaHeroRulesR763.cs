/*
 * Holds static state for locking one roster to its current hero while a map owner is active. Lock
 * records the owner, the roster and the hero id, and ends any pending selection; Release clears
 * the lock only for that same owner. While the lock holds, CanSwitch lets that roster pick only
 * the locked hero, and Restricted reports whether a selection or a lock is in effect.
 */
using UnityEngine;

namespace Bradaza.Player
{
    public static class BradazaMobaHeroRulesR763
    {
        private static Object owner;
        private static HeroRosterController lockedRoster;
        private static string lockedHeroId;

        public static bool SelectionRequested{get;private set;}
        public static bool Active=>owner!=null;
        public static bool Restricted=>SelectionRequested || Active;

        /// <summary>
        /// Runs before scenes load, so the static fields start empty each play session even when
        /// domain reloading is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            owner=null;lockedRoster=null;lockedHeroId=null;SelectionRequested=false;
        }

        public static bool IsDragon(HeroDefinition hero)
        {
            if(hero==null)return false;
            string id=hero.HeroId ?? string.Empty;
            // Matching is by case-insensitive substring, so an id such as ICE_DRAGON_B counts.
            return id.IndexOf("DRAGON",System.StringComparison.OrdinalIgnoreCase)>=0 ||
                id.IndexOf("DRAKHOR",System.StringComparison.OrdinalIgnoreCase)>=0 ||
                id.IndexOf("AYAZHOR",System.StringComparison.OrdinalIgnoreCase)>=0;
        }

        public static bool Allowed(HeroDefinition hero)
        {
            if(hero==null)return false;
            return true;
        }

        public static void BeginSelection(){SelectionRequested=true;}
        public static void CancelSelection(){SelectionRequested=false;}

        public static bool IsLocked(HeroRosterController roster)
        {
            return Active && lockedRoster==roster;
        }

        public static bool CanSwitch(HeroRosterController roster,HeroDefinition hero)
        {
            if(!Allowed(hero))return false;
            return !IsLocked(roster) || hero.HeroId==lockedHeroId;
        }

        public static bool Lock(Object mapOwner,HeroRosterController roster)
        {
            // A second owner cannot take over an active lock, but the same owner may lock again
            // and replace the roster and hero.
            if(mapOwner==null || roster==null || roster.CurrentHero==null || (Active && owner!=mapOwner))
                return false;
            owner=mapOwner;lockedRoster=roster;lockedHeroId=roster.CurrentHero.HeroId;
            SelectionRequested=false;return true;
        }

        public static void Release(Object mapOwner)
        {
            if(owner!=mapOwner)return;
            owner=null;lockedRoster=null;lockedHeroId=null;
        }
    }
}
