/*
 * Gathers four combat runtime helpers that share static state. BradazaAreaR40 maps a skill id and
 * slot to an area shape, tests points against a breath cone and builds flat outline vertices.
 * BradazaImpactR40 holds one registered reaction callback and fires it only for small grounded
 * targets. BradazaStatusArtR40 lazily loads status sprites from a JSON index and card assets and
 * caches every result. BradazaStatusHudR40 boots itself after scene load, re-finds the player once
 * a second and draws that player's active status entries as a centred icon grid with countdowns
 * and a hover tooltip; its static caches and callback are cleared at subsystem registration so
 * each play session starts empty.
 */
using System;
using System.Collections.Generic;
// using Bradaza.Environment; (no such namespace; declaring it would hide System.Environment in Bradaza.*)
using Bradaza.Player;
using Bradaza.Progression;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Bradaza.Combat.R40
{
    /// <summary>
    /// A default value means no area, because Exists needs both a kind other than None and a
    /// positive radius.
    /// </summary>
    public struct BradazaAreaSpecR40
    {
        public BradazaAreaKindR40 kind;
        public float radius, length;
        public bool self;
        public bool Exists => kind != BradazaAreaKindR40.None && radius > 0f;
        public bool Directional => kind == BradazaAreaKindR40.Sector || kind == BradazaAreaKindR40.Breath;
    }

    public static class BradazaAreaR40
    {
        /// <summary>
        /// Length defaults to 0; among the shapes in this file only the Breath outline reads it.
        /// </summary>
        static BradazaAreaSpecR40 Shape(BradazaAreaKindR40 k, float radius, bool self = false, float length = 0f) =>
            new BradazaAreaSpecR40 { kind = k, radius = radius, self = self, length = length };

        /// <summary>
        /// Checks run in order and the first match wins, so a later line never overrides an earlier
        /// one for the same id and slot; range is never read. Examples: "K11" slot 2 gives a radius
        /// 3 circle that is not self-centred, and an unlisted id with ground true and
        /// authoredRadius 2.5 falls through to a radius 2.5 circle.
        /// </summary>
        public static BradazaAreaSpecR40 Skill(string id, int slot, float authoredRadius, float range, bool ground)
        {
            // Exceptional enemy geometry first, without disturbing existing
            // player geometry.
            if (id == "DRAGON_LORD")
            {
                // Slot 1 clamps the radius to at least 1, so authoredRadius 0.4 becomes 1. Slot 2
                // is unclamped, so a zero radius yields a spec whose Exists is false. Every other
                // slot returns default, meaning no area, and never reaches the fallback.
                if (slot == 1) return Shape(BradazaAreaKindR40.Circle, Mathf.Max(1f, authoredRadius));
                if (slot == 2) return Shape(BradazaAreaKindR40.Circle, authoredRadius, true);
                if (slot == 4) return Shape(BradazaAreaKindR40.Circle, authoredRadius);
                return default;
            }
            // Slot 0 becomes a self-centred sector and slot 4 a self-centred circle, both using
            // the authored radius.
            if (id == "K09" && (slot == 0 || slot == 4))
                return Shape(slot == 0 ? BradazaAreaKindR40.Sector : BradazaAreaKindR40.Circle, authoredRadius, true);
            if (id == "K18" && slot == 0) return Shape(BradazaAreaKindR40.Circle, Mathf.Max(1f, authoredRadius));

            // From here down the radii are fixed and authoredRadius is ignored.
            if ((id == "K37" || id == "K15") && slot == 0) return Shape(BradazaAreaKindR40.Sector, 3f, true);
            if (id == "K10" && slot == 1) return Shape(BradazaAreaKindR40.Sector, 5f, true);
            if (id == "K28" && slot == 0) return Shape(BradazaAreaKindR40.Sector, 3f, true);

            if ((id == "K37" || id == "K15") && slot == 2) return Shape(BradazaAreaKindR40.Circle, 4f, true);
            if (id == "K51" && slot == 1) return Shape(BradazaAreaKindR40.Circle, 4f, true);
            if ((id == "K28" || id == "K18") && slot == 1) return Shape(BradazaAreaKindR40.Circle, 5f, true);
            if (id == "K28" && slot == 2) return Shape(BradazaAreaKindR40.Circle, 4f, true);
            if (id == "K11" && slot == 1) return Shape(BradazaAreaKindR40.Circle, 6f, true);
            if (id == "K11" && slot == 2) return Shape(BradazaAreaKindR40.Circle, 3f);
            if (id == "K18" && slot == 2) return Shape(BradazaAreaKindR40.Circle, 8f);
            if (id == "K18" && slot == 4) return Shape(BradazaAreaKindR40.Circle, 5f, true);
            if ((id == "K10" || id == "K12" || id == "K22") && slot == 4) return Shape(BradazaAreaKindR40.Circle, 4f);
            if (id == "K30" && slot == 2) return Shape(BradazaAreaKindR40.Circle, 1.2f);

            // Only ground skills with a positive authored radius get the fallback circle; anything
            // else returns default.
            return ground && authoredRadius > 0f ? Shape(BradazaAreaKindR40.Circle, authoredRadius) : default;
        }

        /// <summary>
        /// Both vectors are flattened to XZ, so height never matters. The point must lie between 0
        /// and length along forward, and the allowed half-width grows linearly from 0.8 at the
        /// origin to max(1, farWidth) at the far end. Example: length 10, farWidth 3, a point 5
        /// ahead and 1.5 to the side gives halfWidth lerp(0.8, 3, 0.5) = 1.9, and 2.25 &lt;= 3.61,
        /// so it is inside. A length of zero or less always fails.
        /// </summary>
        public static bool BreathContains(Vector3 origin, Vector3 forward, Vector3 point, float length, float farWidth)
        {
            forward.y = 0; forward.Normalize();
            Vector3 rel = point - origin; rel.y = 0;
            float along = Vector3.Dot(rel, forward);
            if (along < 0 || along > length || length <= 0) return false;
            float halfWidth = Mathf.Lerp(0.8f, Mathf.Max(1f, farWidth), along / length);
            return (rel - forward * along).sqrMagnitude <= halfWidth * halfWidth;
        }

        /// <summary>
        /// Returns local XZ points with +z forward, where the angle is measured from +z and sin
        /// feeds x. A sector is the apex at the origin plus 25 arc points from -60 to +60 degrees,
        /// 5 degrees apart, for 26 vertices. A circle, or any other non-Breath kind, is 64 points
        /// 5.625 degrees apart, and the first point is not repeated at the end.
        /// </summary>
        public static Vector3[] Outline(BradazaAreaSpecR40 s)
        {
            // For Breath, radius acts as the far half-width: a quad running from ±0.8 at the
            // origin to ±radius at z = length.
            if (s.kind == BradazaAreaKindR40.Breath)
                return new[] { new Vector3(-.8f,0,0), new Vector3(-s.radius,0,s.length), new Vector3(s.radius,0,s.length), new Vector3(.8f,0,0) };
            int steps = s.kind == BradazaAreaKindR40.Sector ? 25 : 64;
            int add = s.kind == BradazaAreaKindR40.Sector ? 1 : 0;
            var p = new Vector3[steps + add];
            if (add == 1) p[0] = Vector3.zero;
            for (int i = 0; i < steps; i++)
            {
                float deg = s.kind == BradazaAreaKindR40.Sector ? Mathf.Lerp(-60f, 60f, i / (float)(steps - 1))
                    : 360f * i / steps;
                float rad = deg * Mathf.Deg2Rad;
                p[i + add] = new Vector3(Mathf.Sin(rad) * s.radius, 0f, Mathf.Cos(rad) * s.radius);
            }
            return p;
        }
    }

    /// <summary>Neutral receiver port. Creature scripts implement this only in their own facet.</summary>
    public static class BradazaImpactR40
    {
        /// <summary>
        /// Only one reaction is held; Register replaces any earlier one.
        /// </summary>
        static Action<Combatant, Vector3, float> reaction;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Reset() => reaction = null;
        public static void Register(Action<Combatant, Vector3, float> sourceReaction) => reaction = sourceReaction;

        /// <summary>True for small, grounded receivers with an enabled character controller; never airborne R37 bodies or shockwave-resistant targets.</summary>
        public static bool SmallGroundTarget(Combatant target)
        {
            // A missing target or visual root counts as not small.
            if (target == null || target.VisualRoot == null) return false;
            // Explicit air/immunity states are definitive. In particular an
            // R37 body may be both small and visibly elevated while descending;
            // terrain heuristics must not override it.
            var air = target.GetComponent<BradazaAirBodyR37>();
            if (air != null && air.ActiveR37) return false;
            var resistance = target.GetComponent<IShockwaveResistance>();
            if (resistance != null && resistance.ResistsShockwave) return false;
            var controller = target.GetComponent<CharacterController>();
            // An enabled CharacterController is required because its size is the only measure
            // used.
            if (controller == null || !controller.enabled) return false;
            Vector3 scale = controller.transform.lossyScale;
            // Sizes are compared in world units. Example: height 2, radius 0.5 and a uniform scale
            // of 1.5 give 3 <= 3.2 and 0.75 <= 1.35, so the target counts as small.
            return controller.height * Mathf.Abs(scale.y) <= 3.2f
                && controller.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z)) <= 1.35f;
        }

        /// <summary>Compatibility convenience for trusted callers that already know a shockwave exists.</summary>
        public static bool Throw(Combatant target, Vector3 origin, float damageDone, float metres = 1.5f)
        {
            // Returns false with no registered reaction, with zero or negative damage, or for a
            // target that is not small. damageDone only gates the call and is not passed on.
            // Distance is clamped to 0.3–2, so the default 1.5 passes unchanged and 5 becomes 2.
            if (reaction == null || damageDone <= 0f || !SmallGroundTarget(target)) return false;
            reaction.Invoke(target, origin, Mathf.Clamp(metres, .3f, 2f));
            return true;
        }
    }

    /// <summary>
    /// Maps a status command to a card resource path and an index into that card's abilities.
    /// </summary>
    [Serializable]
    public sealed class BradazaStatusIconEntryR40 { public string command, resource; public int slot; }
    [Serializable]
    public sealed class BradazaStatusIconIndexR40 { public BradazaStatusIconEntryR40[] entries = Array.Empty<BradazaStatusIconEntryR40>(); }

    /// <summary>Turns a modeller's authored card asset into a live runtime status glyph.</summary>
    public static class BradazaStatusArtR40
    {
        /// <summary>
        /// Null results are cached too, so a missing command is looked up only once. Reset destroys
        /// these sprites because Load builds them with Sprite.Create. kindCache only holds
        /// references returned by Resources.Load, so Reset clears it without destroying anything.
        /// </summary>
        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
        /// <summary>Named semantic fallbacks; real ability icons are preferred when an asset is available.</summary>
        static readonly Dictionary<string, Sprite> kindCache = new Dictionary<string, Sprite>();
        static BradazaStatusIconIndexR40 index; static bool loaded;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] static void Reset()
        {
            foreach (Sprite sprite in cache.Values) if (sprite != null) UnityEngine.Object.Destroy(sprite);
            cache.Clear(); kindCache.Clear(); index = null; loaded = false;
        }

        /// <summary>R76.2.19: small authored semantic glyph for a bounded CIS/status,
        /// used whenever an exact existing model skill image is not available.</summary>
        public static Sprite LoadKindR76219(string kind)
        {
            string path = BradazaStatusPresentationR76219.ResourcePath(kind);
            // Keyed by resource path, and a null load result is also cached.
            if (!kindCache.TryGetValue(path, out Sprite sprite))
            {
                sprite = Resources.Load<Sprite>(path);
                kindCache[path] = sprite;
            }
            return sprite;
        }

        public static Sprite Load(string command)
        {
            if (string.IsNullOrEmpty(command)) return null;
            if (cache.TryGetValue(command, out Sprite existing)) return existing;
            if (!loaded)
            {
                // The flag is set before loading, so a missing asset is not retried and index
                // stays null for the rest of the session.
                loaded = true;
                TextAsset asset = Resources.Load<TextAsset>("BradazaHeroRoomR40/StatusIcons");
                index = asset != null ? JsonUtility.FromJson<BradazaStatusIconIndexR40>(asset.text) : null;
            }
            // Takes the first entry whose command matches.
            var entry = index?.entries != null ? Array.Find(index.entries, e => e.command == command) : null;
            Sprite sprite = null;
            if (entry != null)
            {
                var card = Resources.Load<Bradaza.HeroRoom.R40.BradazaHeroRoomCardR40>(entry.resource);
                // An out-of-range slot yields no icon instead of an index error.
                var icon = card != null && entry.slot >= 0 && entry.slot < card.abilities.Length ? card.abilities[entry.slot].icon : null;
                if (icon?.texture != null)
                {
                    Rect uv = icon.uv; Texture2D texture = icon.texture;
                    // Normalised UV is converted to a pixel rect with a centred pivot. Example: uv
                    // (0.5, 0, 0.25, 0.25) on a 512 texture gives the rect (256, 0, 128, 128).
                    sprite = Sprite.Create(texture, new Rect(uv.x * texture.width, uv.y * texture.height, uv.width * texture.width, uv.height * texture.height), new Vector2(.5f, .5f));
                }
            }
            cache[command] = sprite;
            return sprite;
        }
    }

    /// <summary>R40.17 modernized bottom effect row: exact rarity lanes, fast hover countdown, and the same icon/rarity art.</summary>
    public sealed class BradazaStatusHudR40 : MonoBehaviour
    {
        /// <summary>
        /// player is refreshed by Update; visible is cleared and reused on each GUI pass.
        /// </summary>
        Combatant player; float nextFind; GUIStyle caption, tip; readonly List<BradazaStatusListR40.Entry> visible = new List<BradazaStatusListR40.Entry>();
        /// <summary>R76.14: optional screen-safe lift so bounded adventure effects
        /// remain clear of the condensed profile strip/resource area.</summary>
        public float BottomOffsetPixelsR7614 { get; set; }
        /// <summary>R76.2.19: optional owned reward/adventure choice modal. While it
        /// is visible the status row is suppressed instead of competing with the card
        /// or being drawn above a player's background control input.</summary>
        public UnityEngine.Object ModalOwnerR76219 { get; set; }
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Creates one persistent host after the first scene load unless one already exists.
            if (FindAnyObjectByType<BradazaStatusHudR40>() != null) return;
            var root = new GameObject("R40_EtkiGosterimi");
            DontDestroyOnLoad(root);
            root.AddComponent<BradazaStatusHudR40>();
        }
        void Update()
        {
            // Uses unscaled time, so the lookup still runs while the game is paused.
            if (Time.unscaledTime < nextFind) return; nextFind = Time.unscaledTime + 1f;
            var roster = FindAnyObjectByType<HeroRosterController>();
            player = roster != null ? roster.GetComponent<Combatant>() : null;
        }
        void OnGUI()
        {
            // The row is hidden with no live player, inside the hero room, or while a modal owner
            // is set.
            if (player == null || !player.IsAlive || Bradaza.HeroRoom.R40.BradazaHeroRoomFlowR40.InRoom || ModalOwnerR76219 != null) return;
            var list = player.GetComponent<BradazaStatusListR40>(); if (list == null || list.Entries.Count == 0) return;
            visible.Clear();
            // "lugorid" entries move to the front, and each one is inserted at index 0, so later
            // ones end up ahead of earlier ones.
            foreach (var e in list.Entries) if (BradazaStatusPresentationR76219.Active(e.end, Time.time, e.alive == null || e.alive())) { if (e.kind == "lugorid") visible.Insert(0, e); else visible.Add(e); }
            if (visible.Count == 0) return;
            EnsureStyles(); var oldMatrix = GUI.matrix; var oldColor = GUI.color;
            // Scales against a 900-pixel height, clamped to 0.65–1.15; vw and vh are the virtual
            // size after that scale. Example: 1080 rows gives 1.2, which clamps to 1.15, so a
            // 1920-wide screen is about 1669.6 virtual units wide.
            float s = Mathf.Clamp(Screen.height / 900f, .65f, 1.15f);
            float vw = Screen.width / s, vh = Screen.height / s;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1)); GUI.color = Color.white;
            try
            {
                // Each cell is 49 units wide (a 44 icon plus a 5 gap), with 1 to 8 columns and at
                // most 12 icons shown. Example: vw 1669 fits floor(1653 / 49) = 33 columns, capped
                // to 8, so 12 icons take 2 rows.
                int columnsFit = Mathf.Min(8, Mathf.Max(1, Mathf.FloorToInt((vw - 16f) / 49f)));
                int shown = Mathf.Min(12, visible.Count);
                int rows = (shown + columnsFit - 1) / columnsFit;
                // An offset in screen pixels is divided by s to get virtual units; without one the
                // row sits 126 units up. Rows stack downward from top, so the last row's top edge
                // lands on bottom.
                float bottom = vh - (BottomOffsetPixelsR7614 > 0f ? BottomOffsetPixelsR7614 / s : 126f);
                float top = Mathf.Max(4f, bottom - (rows - 1) * 50f);
                BradazaStatusListR40.Entry hovered = null;
                for (int i = 0; i < shown; i++)
                {
                    var e = visible[i]; int row = i / columnsFit; int count = Mathf.Min(columnsFit, shown - row * columnsFit);
                    // Each row is centred on its own icon count. Example: 4 icons with vw 1000
                    // start at (1000 - 196 + 5) / 2 = 404.5.
                    var r = new Rect((vw - count * 49f + 5f) * .5f + (i % columnsFit) * 49f, top + row * 50f, 44f, 44f);
                    GUI.color = Frame(e.kind); GUI.DrawTexture(r, Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    // Fallback order is the entry's own icon, then the indexed card icon, then the
                    // kind glyph sprite, and finally a text glyph.
                    Sprite sprite = e.icon != null ? e.icon : BradazaStatusArtR40.Load(e.iconKey);
                    if (sprite == null) sprite = BradazaStatusArtR40.LoadKindR76219(e.kind);
                    if (sprite != null)
                    {
                        Texture2D texture = sprite.texture; Rect u = sprite.textureRect;
                        // The sprite's pixel rect is converted to normalised texture coordinates
                        // so atlas sprites draw correctly.
                        GUI.DrawTextureWithTexCoords(new Rect(r.x + 2, r.y + 2, 40, 40), texture, new Rect(u.x / texture.width, u.y / texture.height, u.width / texture.width, u.height / texture.height));
                    }
                    else GUI.Label(new Rect(r.x, r.y, 44, 25), Glyph(e.kind), caption);
                    GUI.color = new Color(0, 0, 0, .82f); GUI.DrawTexture(new Rect(r.x + 2, r.y + 26, 40, 16), Texture2D.whiteTexture);
                    GUI.color = Color.white; GUI.Label(new Rect(r.x, r.y + 26, 44, 16), BradazaStatusPresentationR76219.Countdown(e.end, Time.time, e.maintainedR76221), caption);
                    if (r.Contains(Event.current.mousePosition)) hovered = e;
                }
                // Entries beyond 12 are not drawn; a "+N" label next to the first row counts them
                // instead.
                if (visible.Count > shown) GUI.Label(new Rect(vw * .5f + Mathf.Min(columnsFit, shown) * 24.5f + 2f, top, 38f, 24f), "+" + (visible.Count - shown), caption);
                if (hovered != null)
                {
                    // Maintained effects and infinite ends get fixed texts; otherwise the
                    // remaining seconds show with one decimal, floored at 0.
                    string remaining = hovered.maintainedR76221 ? "Alan / aura etkisi: kaynak sürdükçe yenilenir." : float.IsPositiveInfinity(hovered.end) ? "Sürekli etki / koşul sürdükçe." : Mathf.Max(0, hovered.end - Time.time).ToString("0.0") + " saniye kaldı.";
                    string text = hovered.title + "\n" + remaining + (string.IsNullOrEmpty(hovered.detail) ? "" : "\n" + hovered.detail) + (string.IsNullOrEmpty(hovered.source) ? "" : "\nKaynak: " + hovered.source);
                    float width = Mathf.Min(320f, vw - 16f); float height = Mathf.Min(vh - 16f, tip.CalcHeight(new GUIContent(text), width));
                    // Keeps the tooltip at least 8 units inside the view and above the first row
                    // where it fits.
                    float x = Mathf.Clamp(Event.current.mousePosition.x - width * .5f, 8f, Mathf.Max(8f, vw - width - 8f));
                    float y = Mathf.Clamp(top - height - 8f, 8f, Mathf.Max(8f, vh - height - 8f));
                    GUI.Box(new Rect(x, y, width, height), text, tip);
                }
            }
            finally { GUI.color = oldColor; GUI.matrix = oldMatrix; }
        }
        /// <summary>
        /// Styles are built lazily because GUI.skin is only usable inside OnGUI.
        /// </summary>
        void EnsureStyles()
        {
            if (caption != null) return;
            caption = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, richText = false }; caption.normal.textColor = Color.white;
            tip = new GUIStyle(GUI.skin.box) { fontSize = 14, wordWrap = true, alignment = TextAnchor.UpperLeft, padding = new RectOffset(12,12,10,10), richText = false }; tip.normal.textColor = Color.white;
        }
        /// <summary>
        /// Checks run in priority order, so "lugorid" and beneficial kinds take their colours
        /// before freeze, burn or harmful; any kind matching none of them gets grey.
        /// </summary>
        static Color Frame(string kind) => kind == "lugorid" ? new Color(1f,.72f,.22f) : BradazaStatusPresentationR76219.Beneficial(kind) ? new Color(.25f,.86f,.45f) : kind=="freeze" ? new Color(.25f,.78f,1f) : kind=="burn" ? new Color(1f,.36f,.14f) : BradazaStatusPresentationR76219.Harmful(kind) ? new Color(.83f,.25f,.39f) : new Color(.55f,.63f,.67f);
        /// <summary>
        /// Text shown only when no sprite exists; unknown kinds get "ETK".
        /// </summary>
        static string Glyph(string kind) => kind=="burn"?"YAK":kind=="root"?"KİL":kind=="freeze"?"DON":kind=="stun"?"SER":kind=="fear"?"KOR":kind=="slow"?"YAV":kind=="silence"?"SUS":kind=="lugorid"?"ALEV":"ETK";
    }
}
