/*
 * Turns a status kind string into an art key, a resource path and a beneficial or harmful flag,
 * and formats an end time as remaining-time text. The lookups match exact strings.
 */
using System;
using UnityEngine;

namespace Bradaza.Combat.R40
{
    public static class BradazaStatusPresentationR76219
    {
        /// <summary>
        /// Any kind not listed, including "dot", falls back to "status_dot". "mixed" reuses the
        /// buff art.
        /// </summary>
        public static string Art(string kind)
        {
            switch(kind)
            {
                case "lugorid": return "buff_lugorid";
                case "burn": return "status_burn";
                case "freeze": return "status_freeze";
                case "root": return "status_root";
                case "stun": return "status_stun";
                case "slow": return "status_slow";
                case "weak": return "status_weak";
                case "fear": return "status_fear";
                case "silence": return "status_silence";
                case "buff": return "status_buff";
                case "attack": return "buff_attack";
                case "defense": return "buff_defense";
                case "move_speed": return "buff_speed";
                case "attack_speed": return "buff_attack_speed";
                case "stealth": return "buff_stealth";
                case "guard": return "buff_guard";
                case "leech": return "buff_leech";
                case "reveal": return "status_reveal";
                case "mixed": return "status_buff";
                default: return "status_dot";
            }
        }
        public static bool Beneficial(string kind) { return kind == "buff" || kind == "lugorid" || kind == "attack" || kind == "defense" || kind == "move_speed" || kind == "attack_speed" || kind == "stealth" || kind == "guard" || kind == "leech"; }
        /// <summary>
        /// Kinds in neither list, such as "mixed" or an unknown string, make both this method and
        /// Beneficial return false.
        /// </summary>
        public static bool Harmful(string kind) { return kind == "burn" || kind == "freeze" || kind == "root" || kind == "stun" || kind == "slow" || kind == "weak" || kind == "fear" || kind == "silence" || kind == "dot" || kind == "reveal"; }
        /// <summary>
        /// Buff kinds and "reveal" load from one folder, and every other kind loads from the other.
        /// For example, "guard" gives "BradazaStatusR76221/buff_guard" and "burn" gives
        /// "BradazaMobaUiR76219/status_burn".
        /// </summary>
        public static string ResourcePath(string kind) { return (kind=="attack"||kind=="defense"||kind=="move_speed"||kind=="attack_speed"||kind=="stealth"||kind=="guard"||kind=="leech"||kind=="reveal"?"BradazaStatusR76221/":"BradazaMobaUiR76219/") + Art(kind); }
        /// <summary>
        /// A NaN end is never active, and an end equal to now already counts as finished.
        /// </summary>
        public static bool Active(float end, float now, bool alive) { return alive && !float.IsNaN(end) && end > now; }
        public static string Countdown(float end, float now) { return Countdown(end, now, false); }
        /// <summary>
        /// The expiry check comes first, so an expired maintained effect still shows "0 sn". With
        /// end 10.2 and now 7.5, 2.7 seconds remain, which reads "3 sn".
        /// </summary>
        public static string Countdown(float end, float now, bool maintained)
        {
            if(!Active(end,now,true)) return "0 sn";
            if(maintained) return "Etkin";
            if(float.IsPositiveInfinity(end)) return "∞";
            // A just-started 3-second effect must not read as 2. Ceil the
            // remaining time rather than truncating it.
            return Math.Ceiling((double)end - now).ToString("0") + " sn";
        }
    }
}
