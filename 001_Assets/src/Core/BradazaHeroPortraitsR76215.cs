/*
 * Turns a hero id into a portrait sprite loaded from `Resources`. It strips an optional "R31_"
 * prefix and accepts only ids in a fixed set. Each result is cached per id, misses included.
 * `Clear` destroys the cached sprites at the start of a play session.
 */
namespace Bradaza.Core
{
    public static class BradazaHeroPortraitsR76215
    {
        static readonly System.Collections.Generic.HashSet<string> Included = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal){"K09","K10","K11","K12","K15","K16","K18","K22","K23","K28","K30","K37","K51","Eirwen","Azhar","Gorvakh"};
        static readonly System.Collections.Generic.Dictionary<string, UnityEngine.Sprite> Cache = new System.Collections.Generic.Dictionary<string, UnityEngine.Sprite>(System.StringComparer.Ordinal);
        public static UnityEngine.Sprite Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // For example, "R31_K09" becomes "K09" before the set lookup.
            if (id.StartsWith("R31_", System.StringComparison.Ordinal)) id = id.Substring(4);
            if (!Included.Contains(id)) return null;
            UnityEngine.Sprite cached;
            if (Cache.TryGetValue(id, out cached)) return cached;
            var texture = UnityEngine.Resources.Load<UnityEngine.Texture2D>("BradazaHeroPortraitsR76215/" + id);
            // A missing texture is cached as null, so later calls skip the `Resources` load.
            if (texture == null) { Cache[id] = null; return null; }
            // Covers the whole texture with a centre pivot at 100 pixels per unit.
            var sprite = UnityEngine.Sprite.Create(texture, new UnityEngine.Rect(0,0,texture.width,texture.height), new UnityEngine.Vector2(.5f,.5f), 100f, 0, UnityEngine.SpriteMeshType.FullRect);
            sprite.name = id + "_Portrait_R76215";
            // Hidden sprites are not saved or unloaded with scenes, which is why `Clear` destroys
            // them explicitly.
            sprite.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            Cache[id] = sprite;
            return sprite;
        }
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Clear()
        {
            foreach (var image in Cache.Values) if (image != null) UnityEngine.Object.Destroy(image);
            Cache.Clear();
        }
    }
}
