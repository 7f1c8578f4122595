using UnityEngine;

namespace Bradaza.Combat {
/// <summary>Pure R11 stat normalization and health-bar boundaries.</summary>
public static class BradazaStatRulesR11 {
    /// <summary>Value at the clamped level; fractional results are kept instead of rounded.</summary>
    public static float AtLevel(float baseValue,float increment,int level){return baseValue+Mathf.Max(0f,increment)*(Mathf.Clamp(level,1,10)-1);}

    /// <summary>Fraction, not absolute HP, is preserved across a max-health change.</summary>
    public static float PreserveHealthRatio(float current,float oldMax,float newMax){return Mathf.Clamp01(current/Mathf.Max(1f,oldMax))*Mathf.Max(1f,newMax);}

    public static Color HealthColor(float fraction){
        fraction=Mathf.Clamp01(fraction);
        var red=new Color(.94f,.12f,.08f);var orange=new Color(1f,.48f,.06f);var yellow=new Color(1f,.86f,.12f);var green=new Color(.24f,.87f,.28f);
        // At or below 25% the bar is solid red; each further quarter blends toward the next color.
        // For example, 0.375 sits halfway between red and orange.
        if(fraction<=.25f)return red;if(fraction<=.5f)return Color.Lerp(red,orange,(fraction-.25f)*4f);
        if(fraction<=.75f)return Color.Lerp(orange,yellow,(fraction-.5f)*4f);return Color.Lerp(yellow,green,(fraction-.75f)*4f);
    }

    /// <summary>An explicit kind wins; otherwise the source's ability decides between ice, flame and hero damage.</summary>
    public static BradazaDamageKind ResolveKind(DamageInfo damage){
        if(damage.Kind!=BradazaDamageKind.Default)return damage.Kind;
        var ability=damage.Source!=null?damage.Source.GetComponent<AbilityController>():null;
        // Frost is checked before fire, so a source flagged as both counts as ice.
        if(ability!=null&&ability.IsFrostMage)return BradazaDamageKind.Ice;
        if(ability!=null&&ability.IsFireMage)return BradazaDamageKind.Flame;
        // A source without an AbilityController keeps Default; any other ability source counts as
        // hero damage.
        return ability==null?BradazaDamageKind.Default:BradazaDamageKind.Hero;
    }
}
}
