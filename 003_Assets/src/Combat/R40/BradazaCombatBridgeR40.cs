/*
 * Hooks the source knockback kick into the impact system before the first scene loads. It also
 * turns a skill modifier set into a timed entry in a target's status list, with a label, a
 * category and detail text.
 */
using Bradaza.Characters.R27;
using UnityEngine;

namespace Bradaza.Combat.R40
{
    public static class BradazaCombatBridgeR40
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Connect() => BradazaImpactR40.Register(BradazaSourceKnockbackR316.Kick);
    }

    public static class BradazaStatusEffectsR40
    {
        /// <summary>
        /// The label comes from the first matching effect in a fixed priority order: silence, then
        /// slow, then weaker damage, and so on. A modifier with none of the listed effects instead
        /// removes the entry stored under the same key.
        /// </summary>
        public static void Modifier(Combatant target, string key, BradazaSkillModifiersR29 m, float seconds)
        {
            if (target == null || m == null) return;
            string label = m.silence ? "Yeteneklerin susturuldu"
                : m.speed < 1f ? "Hareket hızı azaldı"
                : m.damage < 1f ? "Saldırı azaldı"
                : m.armor < 1f || m.armorFlat < 0f ? "Zırh azaldı"
                : m.incoming > 1f ? "Alınan hasar arttı"
                : m.attackRate < 1f ? "Saldırı hızı azaldı"
                : m.health < 1f ? "Azami can azaldı"
                : m.magicIncoming > 1f ? "Alınan büyü hasarı arttı"
                : m.rangedIncoming > 1f ? "Alınan menzilli hasar arttı"
                : m.revealed ? "Görünür oldun" : null;
            if (label == null) { BradazaStatusListR40.Remove(target, "modifier:" + key); return; }
            string cat = m.silence ? "silence" : m.speed < 1f ? "slow" : m.damage < 1f ? "weak" : "debuff";
            var values = new System.Collections.Generic.List<string>();
            // Details show the reduction as a percentage, so speed 0.7 becomes 30. Magic, ranged
            // and reveal effects get a label but no detail, so the detail text can be empty.
            if (m.speed < 1f) values.Add("Hız -%" + ((1f - m.speed) * 100f).ToString("0"));
            if (m.damage < 1f) values.Add("Saldırı -%" + ((1f - m.damage) * 100f).ToString("0"));
            if (m.armor < 1f) values.Add("Zırh -%" + ((1f - m.armor) * 100f).ToString("0"));
            if (m.armorFlat < 0f) values.Add("Zırh " + m.armorFlat.ToString("0.#"));
            if (m.attackRate < 1f) values.Add("Saldırı hızı -%" + ((1f - m.attackRate) * 100f).ToString("0"));
            if (m.health < 1f) values.Add("Azami can -%" + ((1f - m.health) * 100f).ToString("0"));
            if (m.incoming > 1f) values.Add("Alınan hasar +%" + ((m.incoming - 1f) * 100f).ToString("0"));
            // A negative duration never expires; any other duration expires at game time plus
            // seconds.
            BradazaStatusListR40.Ensure(target).Put("modifier:" + key, cat, label, string.Join(" · ", values.ToArray()), seconds < 0f ? float.PositiveInfinity : Time.time + seconds, null, BradazaStatusSourceR40.Current);
        }
    }
}
