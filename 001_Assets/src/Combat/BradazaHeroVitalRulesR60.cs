/*
 * Maps hero ids to a per-level health increment and derives max health from the 1000 starting
 * value for a clamped level.
 */
using UnityEngine;

namespace Bradaza.Combat {
/// <summary>R60 hero vitals. Each hero is 1000 HP at level 1, and every later level adds that hero's configured increment.</summary>
public static class BradazaHeroVitalRulesR60 {
    public const float StartingHealth=1000f;

    public static bool TryHealthPerLevel(string heroId,out float increment){
        switch(heroId){
            case "Dorn": increment=500f; return true;
            case "R31_K18": case "R31_K28": increment=450f; return true;
            case "R31_K15": case "R31_K16": case "R31_K37": case "R31_K51": case "R31_DRAGON_LORD": case "R31_NATIVE_FIRE_DRAGON": case "R31_NATIVE_ICE_DRAGON": case "R31_ICE_DRAGON": increment=400f; return true;
            case "R31_VENOM_DRAGON": case "Gorvakh": case "R31_K11": case "R31_K23": case "R31_K30": increment=350f; return true;
            case "Eirwen": case "Azhar": case "R31_K09": case "R31_K10": case "R31_K12": case "R31_K22": increment=300f; return true;
            // Unknown ids report false with a zero increment, and TryMaxHealth then reports false
            // with zero health.
            default: increment=0f; return false;
        }
    }

    public static bool TryMaxHealth(string heroId,int level,out float maxHealth){
        if(!TryHealthPerLevel(heroId,out var perLevel)){maxHealth=0f;return false;}
        // The level is clamped to 1 through 10. Example: Gorvakh at level 5 gets 1000 + 4 × 350 =
        // 2400, and at level 12 is capped at 4150.
        maxHealth=StartingHealth+(Mathf.Clamp(level,1,10)-1)*perLevel;return true;
    }
}
}
