/*
 * Decides the hero level at which each of five ability slots unlocks. Actors under match rules,
 * meaning match stats are active or a local-practice marker is present, use the fixed table. Other
 * actors use the authored UnlockLevel, clamped to 1..10. Slots outside 0..4 return int.MaxValue,
 * so no level can unlock them.
 */
using UnityEngine;

namespace Bradaza.Combat
{
    // Ability slot unlock levels. Actors under match rules (match stats or
    // local practice) use fixed thresholds; others use their authored levels.
    public static class BradazaMatchAbilityProgressionR77
    {
        public const int SlotCount=5;
        /// <summary>
        /// Indexed by slot number; the table has one entry per SlotCount slot.
        /// </summary>
        static readonly int[] MatchUnlockLevels=new[]{1,3,5,7,10};
        public static bool UsesMatchRules(Combatant actor)
        {
            return actor!=null&&
                   (actor.MatchStatsActiveR7617||
                    BradazaLocalPracticeR765.Contains(actor));
        }
        public static int MatchRequiredLevel(int slot)
        {
            return slot>=0&&slot<MatchUnlockLevels.Length?
                MatchUnlockLevels[slot]:int.MaxValue;
        }
        public static int RequiredLevel(Combatant actor,AbilityDefinition authored,int slot)
        {
            if(slot<0||slot>=SlotCount)return int.MaxValue;
            if(UsesMatchRules(actor))return MatchUnlockLevels[slot];
            // An authored level of 15 becomes 10, and 0 becomes 1; a null definition falls back to
            // the match table.
            return authored!=null?Mathf.Clamp(authored.UnlockLevel,1,10):
                MatchUnlockLevels[slot];
        }
        public static bool IsUnlocked(Combatant actor,AbilityDefinition authored,int slot)
        {
            // A null actor is never unlocked.
            return actor!=null&&actor.HeroLevel>=RequiredLevel(actor,authored,slot);
        }
        public static bool IsUnlockedAtMatchLevel(int heroLevel,int slot)
        {
            // For example, hero level 4 on slot 2 needs 5, so the slot stays locked.
            return heroLevel>=MatchRequiredLevel(slot);
        }
    }
}
