/*
 * Turns a skill modifier set into a View with kind, title, multi-line detail text and a maintained
 * flag. Visible rejects null sets, base, passive and summon keys, and sets where nothing differs
 * from neutral (multipliers 1, additives 0, flags false). Describe appends one line per changed
 * value through Factor and Additive, which also raise positive and negative flags. Kind then
 * classifies the effect from those flags and the modifiers, and Title maps the kind to a heading
 * unless a source title or the match-finished key supplies one. All user-facing text is Turkish.
 */
using System;
using System.Text;
using Bradaza.Combat;

namespace Bradaza.Characters.R27
{
    /// <summary>
    /// NPC-side readable explanation for buffs and debuffs, built from the stat multipliers
    /// of a skill modifier set.
    /// </summary>
    public static class BradazaCharacterEffectStatusR76221
    {
        /// <summary>
        /// Kind is one of the Kind() keys; Detail holds newline-separated lines; Maintained marks
        /// keys in the fixed list checked in Describe.
        /// </summary>
        public sealed class View
        {
            public string Kind;
            public string Title;
            public string Detail;
            public bool Maintained;
        }

        /// <summary>
        /// Tolerance for treating a float as equal to its neutral value.
        /// </summary>
        const float Epsilon = 0.0001f;
        static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
        /// <summary>
        /// NaN or infinity never counts as different, so such values add no line and cannot make an
        /// effect visible.
        /// </summary>
        static bool Different(float value, float normal = 1f) =>
            Finite(value) && Math.Abs(value - normal) > Epsilon;
        /// <summary>
        /// Returns the part after the last colon: "skill:leadership" gives "leadership", a key
        /// without a colon is returned whole, and null gives "".
        /// </summary>
        static string Leaf(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            int i = key.LastIndexOf(':');
            return i < 0 ? key : key.Substring(i + 1);
        }
        public static bool Visible(string key, BradazaSkillModifiersR29 m, bool revealed)
        {
            string leaf = Leaf(key);
            if (m == null || leaf == "base" || leaf == "passive" || leaf == "summon") return false;
            // Hidden and disguised make the effect visible only while not revealed.
            return Different(m.damage) || Different(m.speed) || Different(m.armor)
                || Different(m.attackRate) || Different(m.health) || Different(m.experience)
                || Different(m.incoming) || Different(m.magicIncoming) || Different(m.rangedIncoming)
                || Different(m.armorFlat, 0f) || Different(m.lifeSteal, 0f) || Different(m.bounty, 0f)
                || Different(m.poison, 0f) || m.silence || m.revealed || m.invulnerable
                || m.fearImmune || m.retainStealth || m.mirrorOnHit
                || (!revealed && (m.hidden || m.disguised));
        }
        public static View Describe(string key, string group, BradazaSkillModifiersR29 m,
            bool revealed, string sourceTitle)
        {
            if (!Visible(key, m, revealed)) return null;
            var text = new StringBuilder();
            bool positive = false, negative = false;
            Factor(text, "Saldırı hasarı", m.damage, false, ref positive, ref negative);
            Factor(text, "Zırh", m.armor, false, ref positive, ref negative);
            Additive(text, "Ek zırh", m.armorFlat, false, ref positive, ref negative);
            Factor(text, "Hareket hızı", m.speed, false, ref positive, ref negative);
            Factor(text, "Saldırı hızı", m.attackRate, false, ref positive, ref negative);
            Factor(text, "Azami can", m.health, false, ref positive, ref negative);
            Factor(text, "Deneyim kazanımı", m.experience, false, ref positive, ref negative);
            // Inverse: less incoming damage is good, so a drop counts as positive.
            Factor(text, "Alınan hasar", m.incoming, true, ref positive, ref negative);
            Factor(text, "Alınan büyü / buz hasarı", m.magicIncoming, true, ref positive, ref negative);
            Factor(text, "Alınan menzilli hasar", m.rangedIncoming, true, ref positive, ref negative);
            // Life steal is shown as a percentage: 0.15 becomes "+%15".
            Additive(text, "Can çalma", m.lifeSteal, true, ref positive, ref negative);
            // Poison is shown as its raw per-second value.
            Additive(text, "Vuruşa ek zehir / sn", m.poison, false, ref positive, ref negative);
            // Bounty is printed as a raw number, and its sign alone decides the flags.
            if (Different(m.bounty, 0f))
            {
                Line(text, "Ganimet çarpanı: " + Number(m.bounty));
                positive |= m.bounty > 0f; negative |= m.bounty < 0f;
            }
            if (m.hidden && !revealed) { Line(text, "Görünmezlik etkin."); positive = true; }
            if (m.disguised && !revealed) { Line(text, "Kılık değiştirme etkin."); positive = true; }
            // When revealed, stealth only adds a note and raises no flag.
            if (revealed && (m.hidden || m.disguised)) Line(text, "Gizlenme, açığa çıkarma etkisiyle bastırılıyor.");
            if (m.silence) { Line(text, "Aktif yetenek kullanımı engellenir."); negative = true; }
            if (m.revealed) { Line(text, "Gizlenme ve kılık değiştirme bastırılır."); negative = true; }
            if (m.invulnerable) { Line(text, "Hasar bağışıklığı etkin."); positive = true; }
            if (m.fearImmune) { Line(text, "Korku bağışıklığı etkin."); positive = true; }
            if (m.retainStealth) { Line(text, "Kaynağın gizlenmeyi koruma özelliği etkin."); positive = true; }
            if (m.mirrorOnHit) { Line(text, "Vuruşta kopya oluşturma özelliği etkin."); positive = true; }

            string kind = Kind(m, revealed, positive, negative);
            string rawLeaf = Leaf(key);
            // Keys that count as maintained, compared by their leaf.
            bool maintained = rawLeaf == "leadership" || rawLeaf == "dread" || rawLeaf == "sanctuary"
                || rawLeaf == "reveal" || rawLeaf == "treeR30" || rawLeaf == "revealR30" || rawLeaf == "relicSenseR30";
            Line(text, "Kaynak değerleri gösterilir; toplam stat sınırları geçerlidir.");
            if (!string.IsNullOrEmpty(group)) Line(text, "Aynı gruptaki etkiler toplanmaz; güçlü olanlar uygulanır.");
            // Title priority: the match-finished key first, then a non-empty source title, then
            // the kind's default heading.
            return new View { Kind = kind, Title = key == "R768_MatchFinished" ? "Maç sonu koruması"
                : !string.IsNullOrEmpty(sourceTitle) ? sourceTitle : Title(kind),
                Detail = text.ToString(), Maintained = maintained };
        }
        static string Kind(BradazaSkillModifiersR29 m, bool revealed, bool positive, bool negative)
        {
            // Order matters. Mixed wins over everything, then silence and reveal. Any other
            // negative becomes slow when speed drops, else weak: speed 0.7 alone gives "slow",
            // armour 0.8 alone gives "weak".
            if (positive && negative) return "mixed";
            if (m.silence) return "silence";
            if (m.revealed) return "reveal";
            if (negative) return Different(m.speed) && m.speed < 1f ? "slow" : "weak";
            if (m.invulnerable) return "guard";
            if (!revealed && (m.hidden || m.disguised)) return "stealth";
            if (m.lifeSteal > Epsilon) return "leech";
            // The 1.0001 and 0.9999 bounds repeat Epsilon so near-neutral values do not change the
            // kind.
            if (m.damage > 1.0001f) return "attack";
            if (m.armor > 1.0001f || m.armorFlat > Epsilon || m.incoming < 0.9999f || m.magicIncoming < 0.9999f || m.rangedIncoming < 0.9999f) return "defense";
            if (m.attackRate > 1.0001f) return "attack_speed";
            if (m.speed > 1.0001f) return "move_speed";
            // A positive-only set matching none of the above, such as health 1.2 alone, falls back
            // to "buff".
            return "buff";
        }
        static string Title(string kind)
        {
            switch (kind)
            {
                case "attack": return "Saldırı güçlendirmesi";
                case "defense": return "Savunma güçlendirmesi";
                case "attack_speed": return "Saldırı hızı";
                case "move_speed": return "Hareket hızı";
                case "stealth": return "Gizlenme";
                case "guard": return "Hasar bağışıklığı";
                case "leech": return "Can çalma";
                case "reveal": return "Açığa çıkarıldın";
                case "silence": return "Yetenek kilidi";
                case "slow": return "Yavaşlatma";
                case "weak": return "Zayıflatma";
                case "mixed": return "Karma etki";
                default: return "Güçlendirme";
            }
        }
        /// <summary>
        /// Invariant culture with at most one decimal: 12.5 gives "12.5", 12.0 gives "12".
        /// </summary>
        static string Number(float value) => value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// A newline is inserted only between lines, never before the first.
        /// </summary>
        static void Line(StringBuilder text, string value) { if (text.Length > 0) text.Append('\n'); text.Append(value); }
        static void Factor(StringBuilder text, string title, float value, bool inverse, ref bool positive, ref bool negative)
        {
            if (!Different(value)) return;
            // A multiplier of 1.25 gives 25, shown as "+%25". For incoming damage, 0.8 gives -20,
            // shown as "−%20" and counted as good.
            float percent = (value - 1f) * 100f;
            Line(text, title + ": " + (percent >= 0f ? "+%" : "−%") + Number(Math.Abs(percent)));
            bool good = inverse ? percent < 0f : percent > 0f;
            // Values equal to neutral return early, so each line printed raises exactly one of the
            // two flags.
            positive |= good; negative |= !good;
        }
        static void Additive(StringBuilder text, string title, float value, bool percent, ref bool positive, ref bool negative)
        {
            if (!Different(value, 0f)) return;
            // The sign is printed separately from the absolute value, using a typographic minus
            // for negatives.
            Line(text, title + ": " + (value >= 0f ? "+" : "−") + (percent ? "%" : "") + Number(Math.Abs(value) * (percent ? 100f : 1f)));
            positive |= value > 0f; negative |= value < 0f;
        }
    }
}
