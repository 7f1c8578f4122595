/*
 * Builds a round screen-space radar of a large world and moves a player arrow across it. Start
 * finds the player and world center, fills a flat placeholder texture, builds the overlay canvas
 * with its masked viewport, and starts a coroutine that paints terrain tiles into the texture a
 * few at a time. LateUpdate retries a missing player once per second and repositions the arrow
 * every frame. mapHalfSpan is set once in BuildTerrainTexture and read by both the painter and the
 * marker, so both map the same square of world space onto the texture and the viewport. OnDestroy
 * destroys every generated texture and sprite and the canvas.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace Bradaza.World
{
    /// <summary>
    /// An execution order of 300 runs this after components with the default order of 0. LateUpdate
    /// therefore reads the player's transform after their updates.
    /// </summary>
    [DefaultExecutionOrder(300), DisallowMultipleComponent]
    public sealed class BradazaWorldMinimapR24 : MonoBehaviour
    {
        private const float UiSize = 278f;
        /// <summary>
        /// The viewport is 20 px narrower than the 278 px frame, which leaves a 10 px rim on each
        /// side for the border ring.
        /// </summary>
        private const float ViewportSize = 258f;
        private const int TextureSize = 512;

        [SerializeField] private Transform player;
        [SerializeField] private Transform worldCenter;
        [SerializeField] private float worldSize = 4000f;
        [SerializeField] private float playableRadius = 1850f;

        /// <summary>
        /// Inputs are clamped: size is at least 500, and radius is between 100 and half the size.
        /// For example, (300, 400) gives worldSize 500 and playableRadius 250. Only the fields
        /// change, so the call must come before Start to affect the texture span.
        /// </summary>
        public void Configure(Transform target, Transform center, float size, float radius)
        {
            player = target;
            worldCenter = center;
            worldSize = Mathf.Max(500f, size);
            playableRadius = Mathf.Clamp(radius, 100f, worldSize * .5f);
        }

        private Texture2D mapTexture;
        private GameObject canvasObject;
        private RectTransform playerMarker;
        private Texture2D circleTexture, ringTexture, arrowTexture;
        private Sprite circleSprite, ringSprite, arrowSprite;
        /// <summary>
        /// Half the side, in meters, of the square of world covered by the texture and viewport. It
        /// is 0 until BuildTerrainTexture runs.
        /// </summary>
        private float mapHalfSpan;
        private float nextReferenceLookup;

        private void Start()
        {
            ResolveReferences();
            BuildTerrainTexture();
            BuildInterface();
            StartCoroutine(BuildTerrainAtlas());
        }

        private void LateUpdate()
        {
            // While the player is missing, lookups are throttled to once per second of unscaled
            // time.
            if (player == null && Time.unscaledTime >= nextReferenceLookup)
            {
                nextReferenceLookup = Time.unscaledTime + 1f;
                ResolveReferences();
            }

            UpdatePlayerMarker();
        }

        private void ResolveReferences()
        {
            // A found BradazaLargeWorldR23 replaces the size and radius with its own values, and
            // these are not clamped the way Configure clamps them.
            if (worldCenter == null)
            {
                BradazaLargeWorldR23 world = FindAnyObjectByType<BradazaLargeWorldR23>();
                if (world != null)
                {
                    worldCenter = world.transform;
                    worldSize = world.worldSize;
                    playableRadius = world.playableRadius;
                }
            }

            if (player == null)
            {
                // Looks the player up by object name first, with PlayerMotor as the fallback.
                GameObject byName = GameObject.Find("Bradaza_Player");
                if (byName != null) player = byName.transform;
            }

            if (player == null)
            {
                Player.PlayerMotor motor = FindAnyObjectByType<Player.PlayerMotor>();
                if (motor != null) player = motor.transform;
            }
        }

        private void BuildTerrainTexture()
        {
            // With worldSize 4000 and radius 1850, this gives max(2000, 1961) = 2000, so the
            // texture covers 4000 m and each of its 512 pixels spans 7.8125 m.
            mapHalfSpan = Mathf.Max(worldSize * .5f, playableRadius * 1.06f);
            mapTexture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
            {
                name = "Bradaza_TerrainRadar_R25", filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color32[] pixels = new Color32[TextureSize * TextureSize];
            // The flat color stays wherever no terrain tile gets painted.
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(38, 47, 35, 255);
            mapTexture.SetPixels32(pixels); mapTexture.Apply(false);
        }

        private void BuildInterface()
        {
            circleTexture = BuildCircleTexture(256, false);
            ringTexture = BuildCircleTexture(256, true);
            arrowTexture = BuildArrowTexture(48);
            circleSprite = SpriteFrom(circleTexture); ringSprite = SpriteFrom(ringTexture); arrowSprite = SpriteFrom(arrowTexture);

            canvasObject = new GameObject("Bradaza_Round_World_Radar_R24", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            // Sorting order 820 draws the radar above overlay canvases with a lower order.
            Canvas canvas = canvasObject.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 820;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // A match value of 0.5 blends width-based and height-based scaling against the
            // 1920x1080 reference.
            scaler.referenceResolution = new Vector2(1920f, 1080f); scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight; scaler.matchWidthOrHeight = .5f;

            RectTransform root = NewRect("Radar", canvasObject.transform);
            // Anchored and pivoted at the top-left corner, 26 px in from the left and 25 px down
            // from the top.
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0f, 1f); root.anchoredPosition = new Vector2(26f, -25f); root.sizeDelta = new Vector2(UiSize, UiSize);
            Image iron = root.gameObject.AddComponent<Image>(); iron.sprite = circleSprite; iron.color = new Color(.012f, .014f, .012f, .92f); iron.raycastTarget = false;

            RectTransform viewport = NewRect("CircularViewport", root);
            viewport.anchorMin = viewport.anchorMax = viewport.pivot = new Vector2(.5f, .5f); viewport.anchoredPosition = Vector2.zero; viewport.sizeDelta = new Vector2(ViewportSize, ViewportSize);
            Image viewportImage = viewport.gameObject.AddComponent<Image>(); viewportImage.sprite = circleSprite; viewportImage.color = Color.white; viewportImage.raycastTarget = false;
            // The mask clips the map and the arrow to the circle sprite's disc, while
            // showMaskGraphic hides the white disc itself.
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            // Stretching the map to the viewport makes the whole texture fill the 258 px circle's
            // bounds, which is the same span UpdatePlayerMarker uses.
            RectTransform map = NewRect("WorldMap", viewport); Stretch(map);
            RawImage image = map.gameObject.AddComponent<RawImage>(); image.texture = mapTexture; image.color = Color.white; image.raycastTarget = false;
            RectTransform shade = NewRect("RadarShade", viewport); Stretch(shade);
            Image shadeImage = shade.gameObject.AddComponent<Image>(); shadeImage.sprite = circleSprite; shadeImage.color = new Color(.02f, .06f, .025f, .10f); shadeImage.raycastTarget = false;

            // The arrow is a child of the viewport, so it is clipped by the mask and shares the
            // map's center.
            playerMarker = NewRect("PlayerArrow", viewport);
            playerMarker.anchorMin = playerMarker.anchorMax = playerMarker.pivot = new Vector2(.5f, .5f); playerMarker.sizeDelta = new Vector2(18f, 23f);
            Image arrow = playerMarker.gameObject.AddComponent<Image>(); arrow.sprite = arrowSprite; arrow.color = new Color(1f, .72f, .12f, 1f); arrow.raycastTarget = false;

            // The border is added after the viewport under root, so it draws on top of the map and
            // the arrow.
            RectTransform border = NewRect("ForgedBorder", root); Stretch(border);
            Image forged = border.gameObject.AddComponent<Image>(); forged.sprite = ringSprite; forged.color = new Color(.82f, .58f, .20f, 1f); forged.raycastTarget = false;

            RectTransform north = NewRect("NorthMark", root);
            north.anchorMin = north.anchorMax = north.pivot = new Vector2(.5f, 1f); north.anchoredPosition = new Vector2(0f, -2f); north.sizeDelta = new Vector2(10f, 23f);
            Image pin = north.gameObject.AddComponent<Image>(); pin.color = new Color(.92f, .17f, .08f, 1f); pin.raycastTarget = false;

            UpdatePlayerMarker();
        }

        private IEnumerator BuildTerrainAtlas()
        {
            yield return null;
            Transform center = worldCenter != null ? worldCenter : transform;
            // Only active terrains under the center are used. Without a world center, the scan
            // uses this object's own children.
            Terrain[] terrains = center.GetComponentsInChildren<Terrain>(false);
            Color32[] pixels = mapTexture.GetPixels32();
            Vector3 c = center.position;
            // The world X and Z of texture pixel (0, 0); rows follow world Z and columns follow
            // world X.
            float mapMinX = c.x - mapHalfSpan, mapMinZ = c.z - mapHalfSpan;
            float metersPerPixel = mapHalfSpan * 2f / TextureSize;
            int loadedTiles = 0;
            for (int tileIndex = 0; tileIndex < terrains.Length; tileIndex++)
            {
                Terrain terrain = terrains[tileIndex];
                TerrainData data = terrain.terrainData;
                if (data == null || data.size.x <= 0f || data.size.z <= 0f) continue;
                Vector3 origin = terrain.transform.position;
                // A pixel belongs to the tile when its center falls inside the tile. Subtracting
                // 0.5 before CeilToInt picks the first such pixel. For example, at 7.8125 m/px an
                // edge 1000 m past mapMin gives 128 − 0.5, which rounds up to 128. The bounds are
                // clamped to the texture, and x1/y1 are exclusive.
                int x0 = Mathf.Clamp(Mathf.CeilToInt((origin.x - mapMinX) / metersPerPixel - .5f), 0, TextureSize);
                int y0 = Mathf.Clamp(Mathf.CeilToInt((origin.z - mapMinZ) / metersPerPixel - .5f), 0, TextureSize);
                int x1 = Mathf.Clamp(Mathf.CeilToInt((origin.x + data.size.x - mapMinX) / metersPerPixel - .5f), 0, TextureSize);
                int y1 = Mathf.Clamp(Mathf.CeilToInt((origin.z + data.size.z - mapMinZ) / metersPerPixel - .5f), 0, TextureSize);
                int hSize = data.heightmapResolution;
                // The whole heightmap is read once per tile and then sampled per pixel.
                float[,] heights = data.GetHeights(0, 0, hSize, hSize);
                float[,,] alpha = data.alphamapLayers > 0 ? data.GetAlphamaps(0, 0, data.alphamapWidth, data.alphamapHeight) : null;
                Color[] colors = LayerPalette(data.terrainLayers);
                // One heightmap cell in normalized tile units; a resolution of 513 gives 1/512.
                float gridStep = 1f / Mathf.Max(1, hSize - 1);
                for (int row = y0; row < y1; row++)
                {
                    // The normalized position of this pixel's center inside the tile, clamped to
                    // 0..1.
                    float v = Mathf.Clamp01((mapMinZ + (row + .5f) * metersPerPixel - origin.z) / data.size.z);
                    for (int col = x0; col < x1; col++)
                    {
                        float u = Mathf.Clamp01((mapMinX + (col + .5f) * metersPerPixel - origin.x) / data.size.x);
                        Color pixel = new Color(.30f, .41f, .19f);
                        if (alpha != null && colors.Length > 0)
                        {
                            // Starts from black and adds each layer's palette color weighted by
                            // its splat weight at the nearest alphamap cell.
                            pixel = Color.black;
                            int ax = Mathf.Clamp(Mathf.FloorToInt(u * data.alphamapWidth), 0, data.alphamapWidth - 1);
                            int ay = Mathf.Clamp(Mathf.FloorToInt(v * data.alphamapHeight), 0, data.alphamapHeight - 1);
                            // Uses only as many layers as both the palette and the alphamap
                            // provide.
                            int layerCount = Mathf.Min(colors.Length, alpha.GetLength(2));
                            for (int layer = 0; layer < layerCount; layer++) pixel += colors[layer] * alpha[ay, ax, layer];
                        }
                        float y = origin.y + SampleHeight(heights, u, v) * data.size.y;
                        // Central differences one cell either side give slopes in meters of rise
                        // per meter along X and Z.
                        float dhdx = (SampleHeight(heights, u + gridStep, v) - SampleHeight(heights, u - gridStep, v)) * data.size.y / (2f * data.size.x * gridStep);
                        float dhdz = (SampleHeight(heights, u, v + gridStep) - SampleHeight(heights, u, v - gridStep)) * data.size.y / (2f * data.size.z * gridStep);
                        // Hill shading: a flat spot gives 0.95, slopes rising toward +X darken,
                        // and slopes rising toward +Z brighten. For example, dhdx 0.5 gives 0.95 −
                        // 0.35 = 0.6, which clamps to 0.65.
                        float relief = Mathf.Clamp(.95f - dhdx * .7f + dhdz * .55f, .65f, 1.25f);
                        pixel *= relief;
                        // Ground more than 6.4 m below the center's height is painted as water,
                        // which replaces the layer color and the shading.
                        if (y < c.y - 6.4f) pixel = new Color(.12f, .38f, .48f);
                        // Alpha is forced to 1 before the Color is stored into the Color32 buffer.
                        pixel.a = 1f; pixels[row * TextureSize + col] = pixel;
                    }
                }
                loadedTiles++;
                // Every fourth tile, the progress so far is uploaded and the coroutine yields a
                // frame, which spreads the painting over several frames.
                if ((tileIndex + 1) % 4 == 0) { mapTexture.SetPixels32(pixels); mapTexture.Apply(false); yield return null; }
            }
            mapTexture.SetPixels32(pixels); mapTexture.Apply(false);
            // Warns when no tile with valid data was painted.
            if (loadedTiles == 0) Debug.LogWarning("[BRADAZA R25] Radar arazi verisi bulamadi. R25 zemin kontrolunu calistir.", this);
        }

        /// <summary>
        /// Bilinear sample of a heights array indexed [row, column], with u and v clamped to 0..1.
        /// On a 3x3 array, u 0.25 lands at x 0.5, halfway between columns 0 and 1.
        /// </summary>
        private static float SampleHeight(float[,] heights, float u, float v)
        {
            int w = heights.GetLength(1), h = heights.GetLength(0);
            float x = Mathf.Clamp01(u) * (w - 1), y = Mathf.Clamp01(v) * (h - 1);
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y), x1 = Mathf.Min(x0 + 1, w - 1), y1 = Mathf.Min(y0 + 1, h - 1);
            return Mathf.Lerp(Mathf.Lerp(heights[y0, x0], heights[y0, x1], x - x0), Mathf.Lerp(heights[y1, x0], heights[y1, x1], x - x0), y - y0);
        }

        /// <summary>
        /// Chooses a map color from each layer's lowercased name by the first keyword found, in the
        /// order dark, dirt, highland, rock, otherwise a default green. Null layers get the
        /// default, and a name containing both "dark" and "rock" takes the dark color.
        /// </summary>
        private static Color[] LayerPalette(TerrainLayer[] layers)
        {
            Color[] colors = new Color[layers.Length];
            for (int i = 0; i < layers.Length; i++)
            {
                string n = layers[i] != null ? layers[i].name.ToLowerInvariant() : string.Empty;
                colors[i] = n.Contains("dark") ? new Color(.14f, .27f, .13f) :
                            n.Contains("dirt") ? new Color(.53f, .42f, .27f) :
                            n.Contains("highland") ? new Color(.68f, .69f, .63f) :
                            n.Contains("rock") ? new Color(.43f, .43f, .37f) : new Color(.34f, .46f, .22f);
            }
            return colors;
        }

        /// <summary>
        /// Scales the player's XZ offset from the center into viewport pixels. With mapHalfSpan
        /// 2000, the scale is 258/4000 = 0.0645 px per meter, so 1000 m east is 64.5 px right.
        /// Offsets beyond 119 px are pinned to that radius, which keeps the arrow inside the disc.
        /// </summary>
        private void UpdatePlayerMarker()
        {
            if (playerMarker == null) return;
            playerMarker.gameObject.SetActive(player != null);
            if (player == null) return;
            Vector3 c = worldCenter != null ? worldCenter.position : transform.position;
            Vector3 d = player.position - c;
            float pixelsPerMeter = ViewportSize / Mathf.Max(1f, mapHalfSpan * 2f);
            Vector2 marker = new Vector2(d.x, d.z) * pixelsPerMeter;
            float edge = ViewportSize * .5f - 10f;
            if (marker.magnitude > edge) marker = marker.normalized * edge;
            playerMarker.anchoredPosition = marker;
            // Negating the yaw turns a compass heading into a UI rotation: yaw 90 (facing +X)
            // rotates the upward-pointing arrow clockwise to point right.
            playerMarker.localEulerAngles = new Vector3(0f, 0f, -player.eulerAngles.y);
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            // Parents with worldPositionStays false, so the new rect keeps local defaults under
            // the canvas.
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rect = go.GetComponent<RectTransform>(); rect.SetParent(parent, false); return rect;
        }
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.pivot = new Vector2(.5f, .5f); rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
        }
        /// <summary>
        /// The pivot is at the center, at 100 pixels per unit.
        /// </summary>
        private static Sprite SpriteFrom(Texture2D texture) { return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100); }
        /// <summary>
        /// Pixels within 0.485·size of the center are opaque white; for a ring, they must also be
        /// at least 0.425·size out. For 256 px, these radii are about 124.2 and 108.8. Apply(false,
        /// true) uploads the pixels and drops the CPU copy.
        /// </summary>
        private static Texture2D BuildCircleTexture(int size, bool ringOnly)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = ringOnly ? "Bradaza_RadarRing_R24" : "Bradaza_RadarCircle_R24", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[size * size]; float center = (size - 1) * .5f, outer = size * .485f, inner = size * .425f;
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    float dx = x - center, dy = y - center, d = Mathf.Sqrt(dx * dx + dy * dy); byte a = d <= outer && (!ringOnly || d >= inner) ? (byte)255 : (byte)0;
                    px[y * size + x] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(px); tex.Apply(false, true); return tex;
        }
        /// <summary>
        /// Maps pixels to −1..1 with v increasing upward. The shaft is |u| ≤ 0.15 for v from −0.78
        /// to 0.18. The head is a triangle that narrows from half-width about 0.57 at v −0.08
        /// toward a point, cut at v 0.88, so the arrow points to the top of the texture.
        /// </summary>
        private static Texture2D BuildArrowTexture(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Bradaza_PlayerArrow_R24", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++) for (int x = 0; x < size; x++)
                {
                    float v = y / (float)(size - 1) * 2f - 1f, u = x / (float)(size - 1) * 2f - 1f;
                    bool body = v >= -.78f && v <= .18f && Mathf.Abs(u) <= .15f;
                    bool head = v >= -.08f && v <= .88f && Mathf.Abs(u) <= (.9f - v) * .58f;
                    px[y * size + x] = new Color32(255, 255, 255, body || head ? (byte)255 : (byte)0);
                }
            tex.SetPixels32(px); tex.Apply(false, true); return tex;
        }
        /// <summary>
        /// The canvas is destroyed along with the runtime-created textures and sprites, which are
        /// not assets and are not released automatically with the component.
        /// </summary>
        private void OnDestroy()
        {
            if (canvasObject != null) Destroy(canvasObject);
            if (mapTexture != null) Destroy(mapTexture);
            if (circleSprite != null) Destroy(circleSprite);
            if (ringSprite != null) Destroy(ringSprite);
            if (arrowSprite != null) Destroy(arrowSprite);
            if (circleTexture != null) Destroy(circleTexture);
            if (ringTexture != null) Destroy(ringTexture);
            if (arrowTexture != null) Destroy(arrowTexture);
        }
    }
}
