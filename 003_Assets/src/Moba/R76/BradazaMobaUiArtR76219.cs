using System.Collections.Generic;
using UnityEngine;

namespace Bradaza.Moba.R76
{
    // R76.2.19 MOBA UI glyphs: sprites under Resources "BradazaMobaUiR76219/<name>" (same folder as
    // BradazaStatusPresentationR76219.ResourcePath), cached; a missing sprite stays null.
    public static class BradazaMobaUiArtR76219
    {
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        /// <summary>
        /// Clears the cache at subsystem registration so entries from an earlier run aren't reused.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void ResetCache() { cache.Clear(); }
        public static Sprite Load(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // A missing sprite is cached as null too, so Resources isn't searched again for that
            // name.
            if (!cache.TryGetValue(name, out var sprite)) { sprite = Resources.Load<Sprite>("BradazaMobaUiR76219/" + name); cache[name] = sprite; }
            return sprite;
        }
        // Power call icon: "call_tree", "call_army", "call_frost", "call_lugorid", "call_dragon", "call_dead".
        public static Sprite Call(BradazaMobaPowerRulesR7619.Kind kind) { return Load("call_" + kind.ToString().ToLowerInvariant()); }
    }
}
