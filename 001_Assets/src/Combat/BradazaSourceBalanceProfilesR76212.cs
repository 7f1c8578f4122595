/*
 * Holds per-source balance data. A profile has health and attack that scale with level, an armor
 * table of incoming-damage multipliers keyed by damage kind, and optional multipliers tied to an
 * attack key plus an origin object name. ValidR76212 checks a profile and reports the first
 * problem it finds in a Turkish reason string. The lookup methods only read the arrays and always
 * return a usable number. When a match is missing, they fall back step by step to 1.
 */
using System;
using UnityEngine;

namespace Bradaza.Combat
{
    /// <summary>
    /// One multiplier for hits that carry a given attack key from a given origin object name. A
    /// taken value of 1 leaves damage unchanged.
    /// </summary>
    [Serializable]public sealed class BradazaSourceAttackScalarR76212
    {
        public string attackKey,originObject;
        public float taken=1f;
    }

    /// <summary>
    /// Zırh ve saldırı türü katsayılarını taşıyan, resim/ses/animasyon/efekt
    /// dosya yolu taşımayan denge profili.
    /// Saldırı katsayısı yalnız nesne adı ve saldırı anahtarı aynıysa
    /// uygulanır; hiçbir nesne adına sabitlenmiş genel fallback yoktur.
    /// </summary>
    [Serializable]public sealed class BradazaSourceProfileR76212
    {
        public string id,sourceObject,armorName,label;
        /// <summary>
        /// To validate, baseHealth must stay at least 1. The per-level values add linearly from
        /// level 2 onward.
        /// </summary>
        public float baseHealth=1f,healthPerLevel,baseAttack,attackPerLevel;
        public BradazaSourceDamageKindR76212 defaultAttack=
            BradazaSourceDamageKindR76212.Default;
        public BradazaSourceArmorEntryR76212[] armor=Array.Empty<
            BradazaSourceArmorEntryR76212>();
        public BradazaSourceAttackScalarR76212[] attackScalars=Array.Empty<
            BradazaSourceAttackScalarR76212>();

        /// <summary>
        /// Returns false with a reason at the first rule that fails, checked in this order: id,
        /// finite and non-negative stats, defaultAttack range, armor table, attack scalars. A null
        /// attackScalars array passes, but a null armor array does not.
        /// </summary>
        public bool ValidR76212(out string reason)
        {
            reason=null;
            if(string.IsNullOrEmpty(id))
            {reason="Kaynak denge profili kimliği eksik.";return false;}
            if(!BradazaSourceCombatR76212.Finite(baseHealth)||baseHealth<1f||
               !BradazaSourceCombatR76212.Finite(healthPerLevel)||healthPerLevel<0f||
               !BradazaSourceCombatR76212.Finite(baseAttack)||baseAttack<0f||
               !BradazaSourceCombatR76212.Finite(attackPerLevel)||
               attackPerLevel<0f)
            {
                reason="Kaynak denge profilinde geçersiz can veya saldırı: "+id;
                return false;
            }
            // Compares the underlying integer, so only values 1 through 19 are accepted.
            if((int)defaultAttack<=0||(int)defaultAttack>19)
            {
                reason="Kaynak denge profilinde geçersiz saldırı türü: "+id;
                return false;
            }
            var kinds=new System.Collections.Generic.HashSet<
                BradazaSourceDamageKindR76212>();
            bool defaultArmor=false;
            if(armor==null){reason="Kaynak zırh tablosu eksik: "+id;return false;}
            for(int i=0;i<armor.Length;i++)
            {
                BradazaSourceArmorEntryR76212 e=armor[i];
                if(e==null||(int)e.kind<=0||
                   (int)e.kind>19||
                   !BradazaSourceCombatR76212.Finite(e.taken)||e.taken<0f)
                {
                    reason="Kaynak zırh tablosunda geçersiz katsayı: "+id;
                    return false;
                }
                // Scans only earlier entries, which have already passed the null check above, so
                // armor[j] is never null here.
                for(int j=0;j<i;j++)
                    if(armor[j].kind==e.kind)
                    {
                        reason="Kaynak zırh tablosunda yinelenen tür: "+id+"/"+
                               e.kind;
                        return false;
                    }
                // Only an explicit Default entry satisfies this requirement. Factor uses it as the
                // last table fallback.
                defaultArmor|=e.kind==BradazaSourceDamageKindR76212.Default;
            }
            if(!defaultArmor)
            {reason="Kaynak zırh tablosunda DEFAULT eksik: "+id;return false;}
            if(attackScalars!=null)
                for(int i=0;i<attackScalars.Length;i++)
                {
                    var scalar=attackScalars[i];
                    if(scalar==null||string.IsNullOrWhiteSpace(scalar.attackKey)||
                       string.IsNullOrWhiteSpace(scalar.originObject)||
                       !BradazaSourceCombatR76212.Finite(scalar.taken)||
                       scalar.taken<0f)
                    {
                        reason="Kaynak silah/hedef katsayısı geçersiz: "+id;
                        return false;
                    }
                    // The duplicate key is the exact, case-sensitive pair of attack key and origin
                    // name. The same key with a different origin is allowed.
                    for(int j=0;j<i;j++)
                        if(string.Equals(attackScalars[j].attackKey,
                                         scalar.attackKey,StringComparison.Ordinal)&&
                           string.Equals(attackScalars[j].originObject,
                                         scalar.originObject,StringComparison.Ordinal))
                        {
                            reason="Kaynak silah/hedef katsayısı yinelenmiş: "+id+
                                   "/"+scalar.attackKey;
                            return false;
                        }
                }
            return true;
        }

        /// <summary>
        /// Level 1 or lower gives base health, and the bonus stops after nine levels. Example: base
        /// 100 with 20 per level gives 160 at level 4 (100+3*20) and 280 at level 15 (100+9*20).
        /// </summary>
        public float HealthAtLevel(int level)
        {return baseHealth+Mathf.Clamp(level-1,0,9)*healthPerLevel;}

        public float AttackAtLevel(int level)
        {return baseAttack+Mathf.Clamp(level-1,0,9)*attackPerLevel;}

        /// <summary>
        /// Tries the exact kind first, then Magic for Ice only, then Default, then 1. Example: with
        /// only Default 0.8 and Magic 1.5 in the table, Ice gives 1.5 and Flame gives 0.8.
        /// </summary>
        public float Factor(BradazaSourceDamageKindR76212 kind)
        {
            if(TryFactor(kind,out float value))return value;
            if(kind==BradazaSourceDamageKindR76212.Ice&&
               TryFactor(BradazaSourceDamageKindR76212.Magic,out value))
                return value;
            return TryFactor(BradazaSourceDamageKindR76212.Default,out value)
                       ?value:1f;
        }

        /// <summary>
        /// A missing key, missing origin or missing table gives the neutral 1. Otherwise the first
        /// entry with an exact ordinal match on both strings and a finite, non-negative taken value
        /// wins.
        /// </summary>
        public float TargetAttackFactor(string attackKey,string originObject)
        {
            if(string.IsNullOrEmpty(attackKey)||string.IsNullOrEmpty(originObject)||
               attackScalars==null)return 1f;
            foreach(var scalar in attackScalars)
                if(scalar!=null&&
                   string.Equals(scalar.attackKey,attackKey,StringComparison.Ordinal)&&
                   string.Equals(scalar.originObject,originObject,
                                 StringComparison.Ordinal)&&
                   BradazaSourceCombatR76212.Finite(scalar.taken)&&scalar.taken>=0f)
                    return scalar.taken;
            return 1f;
        }

        /// <summary>
        /// Skips null, non-finite or negative entries even on a profile that was never validated,
        /// and returns the first match. On a miss it sets value to 1 and returns false.
        /// </summary>
        private bool TryFactor(BradazaSourceDamageKindR76212 kind,
            out float value)
        {
            if(armor!=null)
                foreach(var entry in armor)
                    if(entry!=null&&entry.kind==kind&&
                       BradazaSourceCombatR76212.Finite(entry.taken)&&entry.taken>=0f)
                    {value=entry.taken;return true;}
            value=1f;return false;
        }
    }
}
