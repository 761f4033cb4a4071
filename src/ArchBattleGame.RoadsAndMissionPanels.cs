/*
 * Builds and caches the road tile textures for the board, and draws the animated hazard markers
 * and the mission side panels. A four-bit connection mask (1 left, 2 right, 4 up, 8 down) selects
 * a tile. Authored images from Resources/Terrain are preferred: some are first remapped from
 * per-image bounds to shared target bounds through a material, and most are then rotated. A
 * procedurally painted 64×64 tile is used when no image loads. Results are kept in dictionaries
 * keyed by mask, so each texture is built once and reused. The panel methods issue IMGUI calls and
 * read the shared model, the mission state and the status text.
 */
using Unity.Netcode;
using Unity.Services.Authentication;
using UnityEngine;
using System;
using System.Linq;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Returns the cached tile for a mask. On a miss it tries the authored image first and
        /// paints a procedural tile only when that yields null, storing either result under the
        /// same key so later calls skip both steps. The authored switch covers every mask 0–15, so
        /// for those the painted path runs only when the resource fails to load; for other values
        /// the bit tests below read just the low four bits.
        /// </summary>
        private Texture2D GetRoadTileTexture(int connectionMask)
        {
            if (roadTileTextures.TryGetValue(connectionMask, out Texture2D cached))
                return cached;
            cached = GetAuthoredRoadTileTexture(connectionMask);
            if (cached != null)
            {
                roadTileTextures[connectionMask] = cached;
                return cached;
            }

            // Texture y grows upward, so the up arm covers rows above roadMax and the down arm
            // covers rows below roadMin.
            var left = (connectionMask & 1) != 0;
            var right = (connectionMask & 2) != 0;
            var up = (connectionMask & 4) != 0;
            var down = (connectionMask & 8) != 0;
            var horizontal = left || right;
            var vertical = up || down;
            var texture = new Texture2D(64, 64) { name = $"Connected Road {connectionMask}", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
            cached = texture;
            Color road = new Color32(20, 23, 25, 255);
            Color roadAlt = new Color32(29, 33, 35, 255);
            Color tarmac = new Color32(35, 38, 40, 255);
            Color dust = new Color32(47, 50, 52, 255);
            Color grit = new Color32(61, 61, 57, 255);
            Color wear = new Color32(91, 88, 80, 255);
            Color gold = new Color32(211, 143, 43, 255);
            // The road body spans pixels 17–46 inclusive on both axes, a 30-pixel square in the
            // middle of the 64-pixel tile, and each arm extends that band to the tile edge.
            const int roadMin = 17, roadMax = 46;
            for (var y = 0; y < 64; y++)
            {
                for (var x = 0; x < 64; x++)
                {
                    var isRoad = IsRoadTilePixel(x, y, roadMin, roadMax, left, right, up, down);
                    // Integer products wrap silently and are xor-mixed into a per-pixel value;
                    // only its low bits are used, giving a fixed speckle that differs between
                    // masks. macroNoise divides the coordinates by 4 first, so its speckles are
                    // 4×4 pixel blocks.
                    var noise = x * 73856093 ^ y * 19349663 ^ connectionMask * 83492791;
                    var macroNoise = (x / 4) * 19349663 ^ (y / 4) * 83492791 ^ (connectionMask * 73856093);
                    // Road pixels get a slight tarmac-to-dust tint from the low four noise bits,
                    // at most 15/60 of the way. Off-road pixels form an 8×8 checkerboard of two
                    // dark shades.
                    var color = isRoad
                        ? Color.Lerp(tarmac, dust, (noise & 15) / 60f)
                        : (((x / 8 + y / 8) & 1) == 0 ? road : roadAlt);
                    // About one road block in 32 is mixed toward grit, and about one off-road
                    // pixel in 32 is darkened.
                    if (isRoad && (macroNoise & 31) == 0) color = Color.Lerp(color, grit, 0.24f);
                    if (!isRoad && ((noise & 31) == 0)) color = Color.Lerp(color, Color.black, 0.16f);
                    // A road pixel with any non-road neighbour takes the lighter edge colour.
                    // Neighbours outside the tile count as road where an arm leaves that side,
                    // because the arm test only checks x < roadMin or x > roadMax. The edge line
                    // therefore stops at open sides and meets the next tile cleanly.
                    if (isRoad && (!IsRoadTilePixel(x - 1, y, roadMin, roadMax, left, right, up, down)
                                   || !IsRoadTilePixel(x + 1, y, roadMin, roadMax, left, right, up, down)
                                   || !IsRoadTilePixel(x, y - 1, roadMin, roadMax, left, right, up, down)
                                   || !IsRoadTilePixel(x, y + 1, roadMin, roadMax, left, right, up, down)))
                        color = wear;
                    // On tiles whose arms all run one way, straight dashes cover every arm and the
                    // centre square too. When both directions are present, dashes stay on the arms
                    // and the centre is left to the corner arc or unmarked. Example: for mask 0x3
                    // the pixel (5, 31) is road and horizontalSegment holds; y is 31 and 5 & 15 =
                    // 5 < 8, so it is painted gold.
                    var horizontalSegment = horizontal && !vertical || left && x < roadMin || right && x > roadMax;
                    var verticalSegment = vertical && !horizontal || up && y > roadMax || down && y < roadMin;
                    // Dashes are two pixels thick on rows or columns 31–32 and run 8 pixels on, 8
                    // off along the lane.
                    var horizontalCenterLane = horizontalSegment && (y == 31 || y == 32) && (x & 15) < 8;
                    var verticalCenterLane = verticalSegment && (x == 31 || x == 32) && (y & 15) < 8;
                    var cornerLane = IsCornerLanePixel(x, y, roadMin, roadMax, left, right, up, down);
                    if (horizontalCenterLane || verticalCenterLane || cornerLane) color = gold;
                    texture.SetPixel(x, y, color);
                }
            }
            // Apply uploads the pixels without mipmaps and drops the CPU-side copy, so SetPixel or
            // GetPixel can no longer be used on this texture afterwards.
            texture.Apply(false, true);
            roadTileTextures[connectionMask] = texture;
            return texture;
        }

        /// <summary>
        /// Maps each of the 16 masks to an image name and a rotation index for
        /// GetRotatedTerrainTileTexture. The single-arm cases show the pattern: index 0 for the
        /// down arm, then 1 left, 2 up and 3 right. Returns null for values outside 0–15 or when
        /// the image is missing, which sends the caller to the painted fallback. Nothing is cached
        /// here; GetRoadTileTexture stores the result.
        /// </summary>
        private Texture2D GetAuthoredRoadTileTexture(int connectionMask)
        {
            (string Name, int Rotation) source;
            switch (connectionMask)
            {
                case 0x0: source = ("normal-street8", 0); break;
                case 0x8: source = ("normal-street7", 0); break;
                case 0x1: source = ("normal-street7", 1); break;
                case 0x4: source = ("normal-street7", 2); break;
                case 0x2: source = ("normal-street7", 3); break;
                case 0xC: source = ("normal-street1", 0); break;
                case 0x3: source = ("normal-street2", 0); break;
                case 0xA: source = ("normal-street9", 0); break;
                case 0x9: source = ("normal-street9", 1); break;
                case 0x5: source = ("normal-street9", 2); break;
                case 0x6: source = ("normal-street9", 3); break;
                case 0xE: source = ("normal-street10", 0); break;
                case 0xB: source = ("normal-street10", 1); break;
                case 0xD: source = ("normal-street10", 2); break;
                case 0x7: source = ("normal-street10", 3); break;
                case 0xF: source = ("normal-street5", 0); break;
                default: return null;
            }

            var source2D = Resources.Load<Texture2D>("Terrain/" + source.Name);
            if (source2D == null) return null;
            // Normalization runs before rotation, so one cached normalized copy serves every
            // rotation of the same image. The filter and wrap modes are set on whatever texture
            // comes back, which is the loaded asset itself for names without bounds.
            source2D = NormalizeRoadTileTexture(source2D, source.Name);
            source2D.filterMode = FilterMode.Bilinear;
            source2D.wrapMode = TextureWrapMode.Repeat;
            return source.Rotation == 0 ? source2D : GetRotatedTerrainTileTexture(source2D, source.Rotation);
        }

        /// <summary>
        /// Uses the same lookup as the plain road set but with its own cache and image set.
        /// bigstreet3 and bigstreet7 appear only at indices 0 and 2, for the two T-junctions each
        /// covers. When the mask is outside 0–15 or the image fails to load, the plain road tile is
        /// returned instead and is not stored here, so the load is tried again on the next call.
        /// </summary>
        private Texture2D GetCyberstreetTileTexture(int connectionMask)
        {
            if (cyberstreetTileTextures.TryGetValue(connectionMask, out var cached))
                return cached;
            (string Name, int Rotation) source;
            switch (connectionMask)
            {
                case 0x0: source = ("bigstreet6", 0); break;
                case 0x8: source = ("bigstreet5", 0); break;
                case 0x1: source = ("bigstreet5", 1); break;
                case 0x4: source = ("bigstreet5", 2); break;
                case 0x2: source = ("bigstreet5", 3); break;
                case 0xC: source = ("bigstreet1", 0); break;
                case 0x3: source = ("bigstreet1", 1); break;
                case 0xA: source = ("bigstreet4", 0); break;
                case 0x9: source = ("bigstreet4", 1); break;
                case 0x5: source = ("bigstreet4", 2); break;
                case 0x6: source = ("bigstreet4", 3); break;
                case 0xB: source = ("bigstreet3", 0); break;
                case 0x7: source = ("bigstreet3", 2); break;
                case 0xE: source = ("bigstreet7", 0); break;
                case 0xD: source = ("bigstreet7", 2); break;
                case 0xF: source = ("bigstreet2", 0); break;
                default: return GetRoadTileTexture(connectionMask);
            }

            var source2D = Resources.Load<Texture2D>("Terrain/" + source.Name);
            if (source2D == null) return GetRoadTileTexture(connectionMask);
            source2D = NormalizeRoadTileTexture(source2D, source.Name);
            source2D.filterMode = FilterMode.Bilinear;
            source2D.wrapMode = TextureWrapMode.Repeat;
            cached = source.Rotation == 0 ? source2D : GetRotatedTerrainTileTexture(source2D, source.Rotation);
            cyberstreetTileTextures[connectionMask] = cached;
            return cached;
        }

        /// <summary>
        /// Only six named images have source bounds; any other name returns the input unchanged.
        /// Those six are drawn through terrainRoadNormalizationMaterial into a 256×256 render
        /// target, which maps the source bounds onto one of two shared target bound sets. The
        /// target is then read back into a new texture, cached by name and target set. The output
        /// is always 256×256, whatever the source size.
        /// </summary>
        private Texture2D NormalizeRoadTileTexture(Texture2D source, string resourceName)
        {
            Vector4 sourceBounds;
            if (resourceName == "normal-street9")
                sourceBounds = new Vector4(0.320f, 0.686f, 0.320f, 0.773f);
            else if (resourceName == "normal-street10")
                sourceBounds = new Vector4(0.213f, 0.558f, 0.328f, 0.667f);
            else if (resourceName == "normal-street5")
                sourceBounds = new Vector4(0.420f, 0.580f, 0.420f, 0.580f);
            else if (resourceName == "bigstreet4")
                sourceBounds = new Vector4(0.325f, 0.557f, 0.514f, 0.764f);
            else if (resourceName == "bigstreet3")
                sourceBounds = new Vector4(0.315f, 0.681f, 0.589f, 0.797f);
            else if (resourceName == "bigstreet7")
                sourceBounds = new Vector4(0.254f, 0.805f, 0.426f, 0.574f);
            else
                return source;

            const float tileSize = 256f;
            var isBigStreet = resourceName.StartsWith("bigstreet", StringComparison.Ordinal);
            var targetBounds = isBigStreet
                ? new Vector4(0.299f, 0.699f, 0.299f, 0.699f)
                : new Vector4(0.255f, 0.75f, 0.254f, 0.765f);
            // The key text is a hand-written copy of the chosen target vector. If those vector
            // values change, this string has to change with them, or an earlier cached texture is
            // returned.
            var targetBoundsKey = isBigStreet ? ".299,.699,.299,.699" : ".255,.75,.254,.765";
            var key = resourceName + ":normalized:" + targetBoundsKey;

            if (normalizedRoadTileTextures.TryGetValue(key, out var cachedNormalized))
                return cachedNormalized;
            // Without the material the raw image is returned and nothing is cached, so a later
            // call made once the material is set still normalizes.
            if (terrainRoadNormalizationMaterial == null) return source;

            var previousRenderTexture = RenderTexture.active;
            var target = RenderTexture.GetTemporary((int)tileSize, (int)tileSize, 0, RenderTextureFormat.ARGB32);
            try
            {
                terrainRoadNormalizationMaterial.SetVector("_SourceRoadBounds", sourceBounds);
                terrainRoadNormalizationMaterial.SetVector("_TargetRoadBounds", targetBounds);
                // Lane topology 1 is sent for normal-street10, 2 for normal-street5 and 0 for the
                // rest; how it is used is left to the material's shader.
                terrainRoadNormalizationMaterial.SetFloat("_LaneTopology",
                    resourceName == "normal-street10" ? 1f : resourceName == "normal-street5" ? 2f : 0f);
                Graphics.Blit(source, target, terrainRoadNormalizationMaterial);

                // ReadPixels copies from whichever RenderTexture is active, so the blit target
                // must be made active first. The finally block restores the caller's active target
                // and returns the temporary one to the pool, even if reading throws.
                RenderTexture.active = target;
                var normalized = new Texture2D((int)tileSize, (int)tileSize, TextureFormat.RGBA32, false)
                {
                    name = source.name + "-normalized",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Repeat
                };
                normalized.ReadPixels(new Rect(0, 0, tileSize, tileSize), 0, 0);
                normalized.Apply(false, true);
                // Add cannot clash here because the same key was checked earlier in this call.
                normalizedRoadTileTextures.Add(key, normalized);
                return normalized;
            }
            finally
            {
                RenderTexture.active = previousRenderTexture;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        /// <summary>
        /// A pixel is road if it lies in the centre square or in an arm band running from the
        /// square to the edge on a connected side. Coordinates outside 0–63 are accepted, which the
        /// edge test in GetRoadTileTexture relies on.
        /// </summary>
        private static bool IsRoadTilePixel(int x, int y, int roadMin, int roadMax, bool left, bool right, bool up, bool down)
        {
            var horizontal = y >= roadMin && y <= roadMax && (left && x < roadMin || right && x > roadMax);
            var vertical = x >= roadMin && x <= roadMax && (up && y > roadMax || down && y < roadMin);
            var main = x >= roadMin && x <= roadMax && y >= roadMin && y <= roadMax;
            return main || horizontal || vertical;
        }

        /// <summary>
        /// Only tiles with exactly one horizontal and one vertical arm get an arc. Its centre is
        /// the corner of the centre square that lies between the two arms, and pixels within 1.15
        /// of radius 14.5, i.e. (46 − 17) / 2, are marked. Example: mask 0x9 (left, down) is
        /// centred at (17, 17), so the arc runs from about (31.5, 17) to (17, 31.5), joining the
        /// two straight lane lines.
        /// </summary>
        private static bool IsCornerLanePixel(int x, int y, int roadMin, int roadMax, bool left, bool right, bool up, bool down)
        {
            var horizontals = (left ? 1 : 0) + (right ? 1 : 0);
            var verticals = (up ? 1 : 0) + (down ? 1 : 0);
            if (horizontals + verticals != 2 || horizontals == 0 || verticals == 0) return false;
            var cx = left ? roadMin : roadMax;
            var cy = up ? roadMax : roadMin;
            var insideHorizontally = left ? x >= cx : x <= cx;
            var insideVertically = up ? y <= cy : y >= cy;
            if (!insideHorizontally || !insideVertically) return false;
            var radius = (roadMax - roadMin) * 0.5f;
            var distance = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
            // Keep the medial radius rather than filling a bounding-box square.
            return Mathf.Abs(distance - radius) <= 1.15f;
        }

        /// <summary>
        /// Draws a comet of 24 dots on a circle of radius 0.31 × width. A bright head sweeps
        /// clockwise from the top once every 1/1.35 s, about 0.74 s. Dots the head passed within
        /// the last 0.32 of a turn fade from 0.95 to 0.12 alpha, and the rest stay at 0.08.
        /// Unscaled time keeps it moving while Time.timeScale is 0.
        /// </summary>
        private static void DrawArcSignal(Rect rect)
        {
            const int segments = 24;
            var phase = Mathf.Repeat(Time.unscaledTime * 1.35f, 1f);
            var radius = rect.width * 0.31f;
            var size = Mathf.Max(2f, rect.width * 0.045f);
            Color blue = new Color32(37, 221, 255, 255);
            for (var i = 0; i < segments; i++)
            {
                var t = i / (float)segments;
                var age = Mathf.Repeat(phase - t, 1f);
                var alpha = age < 0.32f ? Mathf.Lerp(0.95f, 0.12f, age / 0.32f) : 0.08f;
                var angle = t * Mathf.PI * 2f - Mathf.PI * 0.5f;
                var p = rect.center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                DrawSolidRect(new Rect(Mathf.Round(p.x - size * 0.5f), Mathf.Round(p.y - size * 0.5f), size, size),
                    new Color(blue.r, blue.g, blue.b, alpha));
            }

            // A slow second ring keeps the visual action contained to this square.
            var expand = Mathf.Repeat(Time.unscaledTime * 0.8f, 1f);
            // The 12 dots of the outer ring grow from 0.18 to 0.38 of the width over 1.25 s, while
            // their alpha drops linearly from 0.42 to 0.
            var ringRadius = Mathf.Lerp(rect.width * 0.18f, rect.width * 0.38f, expand);
            for (var i = 0; i < segments; i += 2)
            {
                var angle = i / (float)segments * Mathf.PI * 2f;
                var p = rect.center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ringRadius;
                DrawSolidRect(new Rect(Mathf.Round(p.x - 1f), Mathf.Round(p.y - 1f), 2f, 2f),
                    new Color(blue.r, blue.g, blue.b, (1f - expand) * 0.42f));
            }
        }

        private static void DrawLandingZoneSignal(Rect rect, GridPos position)
        {
            const int segments = 20;
            // The phase offset comes from the grid position, so neighbouring hazard squares pulse
            // out of step. For row 2, col 5 it is (14 + 15) × 0.071 = 2.059, wrapped to 0.059.
            var seed = Mathf.Repeat((position.Row * 7 + position.Col * 3) * 0.071f, 1f);
            var phase = Mathf.Repeat(Time.unscaledTime * 0.72f + seed, 1f);
            var radius = rect.width * 0.34f;
            var size = Mathf.Max(2f, rect.width * 0.042f);
            Color amber = new Color32(255, 139, 35, 255);
            Color red = new Color32(255, 54, 42, 255);
            for (var i = 0; i < segments; i++)
            {
                var t = i / (float)segments;
                var distance = 1f;
                // three wrapped rings; still local to the hazard square
                for (var band = 0; band < 3; band++)
                {
                    // Shifting by 0.5 inside Repeat, subtracting 0.5 and taking the absolute value
                    // gives the wrapped distance from this dot to a band's position on the ring,
                    // between 0 and 0.5. The three bands sit a third of a turn apart.
                    var age = Mathf.Abs(Mathf.Repeat(t - phase - band / 3f + 0.5f, 1f) - 0.5f);
                    distance = Mathf.Min(distance, age);
                }
                // Glow reaches zero once the nearest band is 1 / 14.4 of a turn away, about 0.069
                // or 1.4 dots. Each band therefore lights roughly three dots, which turn red, grow
                // more opaque and swell to up to 1.27 × size.
                var glow = Mathf.Clamp01(1f - distance * segments * 0.72f);
                var angle = t * Mathf.PI * 2f - Mathf.PI * 0.5f;
                var p = rect.center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
                var color = Color.Lerp(amber, red, glow);
                color.a = 0.12f + glow * 0.83f;
                var s = size * (0.72f + glow * 0.55f);
                DrawSolidRect(new Rect(Mathf.Round(p.x - s * 0.5f), Mathf.Round(p.y - s * 0.5f), s, s), color);
            }
            var expand = Mathf.Repeat(Time.unscaledTime * 0.9f + seed, 1f);
            // The inner ring shrinks from 0.35 to 0.16 of the width each cycle. The sine raises
            // its alpha to 0.48 halfway and back to 0 at the end, so the jump back to full size
            // cannot be seen.
            var ringRadius = Mathf.Lerp(rect.width * 0.35f, rect.width * 0.16f, expand);
            var alpha = Mathf.Sin(expand * Mathf.PI) * 0.48f;
            for (var i = 0; i < segments; i += 2)
            {
                var angle = i / (float)segments * Mathf.PI * 2f;
                var p = rect.center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ringRadius;
                DrawSolidRect(new Rect(Mathf.Round(p.x - 1f), Mathf.Round(p.y - 1f), 2f, 2f),
                    new Color(amber.r, amber.g, amber.b, alpha));
            }
        }

        /// <summary>
        /// Cells off the board count as unconnected, and strongholds count the same as roads.
        /// </summary>
        private bool IsRoadConnection(int row, int col)
        {
            var position = new GridPos(row, col);
            if (!model.IsInside(position)) return false;
            var terrain = model.Terrain[row, col];
            return terrain == TerrainType.Road || terrain == TerrainType.Stronghold;
        }

        /// <summary>
        /// The Arc colour matches the blue of DrawArcSignal, and unknown kinds share the Rescue
        /// purple.
        /// </summary>
        private static Color StoryMarkerColor(StoryObjectiveKind kind)
        {
            switch (kind)
            {
                case StoryObjectiveKind.Hold: return Cyan;
                case StoryObjectiveKind.Priority: return new Color32(255, 211, 70, 255);
                case StoryObjectiveKind.Rescue: return new Color32(190, 110, 255, 255);
                case StoryObjectiveKind.Retreat: return new Color32(70, 255, 110, 255);
                case StoryObjectiveKind.Landing: return new Color32(255, 65, 65, 255);
                case StoryObjectiveKind.Arc: return new Color32(37, 221, 255, 255);
                default: return new Color32(190, 110, 255, 255);
            }
        }


        /// <summary>
        /// The four strips lie inside rect, so the outline never enlarges the cell. Each corner is
        /// covered by two strips, which doubles it up when the colour is translucent.
        /// </summary>
        private static void DrawCellOutline(Rect rect, Color color, float width)
        {
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, width), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, 0);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - width, rect.width, width), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, 0);
            GUI.DrawTexture(new Rect(rect.x, rect.y, width, rect.height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, 0);
            GUI.DrawTexture(new Rect(rect.xMax - width, rect.y, width, rect.height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, 0);
        }

        /// <summary>
        /// When a board cell is selected, the panel shows a card for it plus a status box, and
        /// returns before the objectives are drawn. The Arc tile takes precedence over any unit on
        /// it, then a unit, then terrain. With nothing selected, the objectives view fills the
        /// space.
        /// </summary>
        private void DrawChapterOneBoardPanel()
        {
            var panel = new Rect(616f, 6f, 650f, 665f);
            DrawBoardPanelFrame(panel);
            DrawBoardTopActions();

            var roundBand = new Rect(620f, 68f, 642f, 42f);
            DrawChamferedFrame(roundBand, new Color32(6, 25, 39, 255), new Color32(29, 66, 87, 255), 3f, 8f);
            // Once the Arc is discovered, the round band shows the withdrawal countdown instead of
            // the unknown-signal note. The round number is padded to two digits, so 7 becomes 07.
            var arcText = chapterOneMission.ArcDiscovered
                ? Localization.T($" · ABZUG IN {chapterOneMission.WithdrawalTurns}", $" · WITHDRAWAL IN {chapterOneMission.WithdrawalTurns}")
                : Localization.T(" · ARC-SIGNAL UNBEKANNT", " · ARC SIGNAL UNKNOWN");
            GUI.Label(roundBand, $"{Localization.T("RUNDE", "ROUND")} {model.Round:00}{arcText}", boardRoundStyle);

            if (TryGetBoardDetail(out var detailPosition, out var detailUnit))
            {
                if (chapterOneMission.IsArcTile(detailPosition))
                    DrawArcInfoCard(118f);
                else if (detailUnit != null)
                    DrawUnitInfoCard(detailUnit, detailPosition, 118f);
                else
                    DrawTerrainInfoCard(detailPosition, 118f);
                var missionBriefing = Localization.T(chapterOneMission.StatusGerman, chapterOneMission.StatusEnglish);
                // The transient status is shown above the briefing only when it holds text and
                // differs from the briefing, so the briefing never appears twice.
                var message = string.IsNullOrWhiteSpace(status) || status == missionBriefing ? missionBriefing : $"{status}\n\n{missionBriefing}";
                DrawBoardStatusPanel(new Rect(BoardExtent, 364f, 642f, 286f), Localization.T("AKTUELLER HINWEIS · MISSIONSLAGE", "CURRENT GUIDANCE · MISSION STATUS"), message, Cyan, true);
                return;
            }

            DrawChapterOneObjectives();
        }

        private void DrawChapterOneObjectives()
        {
            var objectivesFrame = new Rect(620f, 118f, 642f, 532f);
            DrawChamferedFrame(objectivesFrame, new Color32(3, 20, 32, 255), new Color32(23, 64, 86, 255), 3f, 10f);
            GUI.Label(new Rect(638f, 132f, 602f, 36f), Localization.T("MISSIONSZIELE", "MISSION OBJECTIVES"), boardUnitNameStyle);
            // The objectives text is built from activeStoryMission, while the reinforcement line
            // and the status come from chapterOneMission.
            var missionObjectives = BuildFieldMissionObjectiveText(Player.P1, activeStoryMission);
            GUI.Label(new Rect(638f, 180f, 602f, 112f), missionObjectives, storyObjectiveStyle);
            // Each reinforcement shows a check mark once its secured flag is set, and a dash until
            // then.
            var reinforcements = Localization.T(
                $"VERSTÄRKUNG: P1 Infanterie {(chapterOneMission.SupplySecured ? "✓" : "–")} · P2 Artillerie {(chapterOneMission.ArtillerySecured ? "✓" : "–")} · P3 Panzer {(chapterOneMission.RefinerySecured ? "✓" : "–")}",
                $"REINFORCEMENTS: P1 Infantry {(chapterOneMission.SupplySecured ? "✓" : "–")} · P2 Artillery {(chapterOneMission.ArtillerySecured ? "✓" : "–")} · P3 Tank {(chapterOneMission.RefinerySecured ? "✓" : "–")}");
            GUI.Label(new Rect(638f, 304f, 602f, 48f), reinforcements, controlHintStyle);
            DrawBoardStatusPanel(new Rect(632f, 362f, 618f, 274f), Localization.T("MISSIONSLAGE", "MISSION STATUS"), Localization.T(chapterOneMission.StatusGerman, chapterOneMission.StatusEnglish), Cyan, true);
        }

        /// <summary>
        /// Lays out the panel like the chapter-one version for any mission definition, without the
        /// Arc card or the reinforcement line. The title falls back to the mission name when the
        /// localized one is blank.
        /// </summary>
        private void DrawStoryMissionBoardPanel(MissionDefinition mission)
        {
            var panel = new Rect(616f, 6f, 650f, 665f);
            DrawBoardPanelFrame(panel);
            DrawBoardTopActions();

            var title = Localization.Current == GameLanguage.German ? mission.TitleGerman : mission.TitleEnglish;
            if (string.IsNullOrWhiteSpace(title)) title = mission.Name;
            var topBar = new Rect(620f, 68f, 642f, 42f);
            DrawChamferedFrame(topBar, new Color32(6, 25, 39, 255), new Color32(29, 66, 87, 255), 3f, 8f);
            GUI.Label(new Rect(632f, 70f, 210f, 38f), $"{Localization.T("RUNDE", "ROUND")} {model.Round:00}", boardRoundStyle);
            GUI.Label(new Rect(850f, 76f, 400f, 28f), $"{Localization.T("MISSION", "MISSION")} {mission.Mission} · {title.ToUpperInvariant()}", controlHintStyle);

            var missionStatus = Localization.Current == GameLanguage.German ? mission.StatusGerman : mission.StatusEnglish;
            if (TryGetBoardDetail(out var detailPosition, out var detailUnit))
            {
                if (detailUnit != null)
                    DrawUnitInfoCard(detailUnit, detailPosition, 118f);
                else
                    DrawTerrainInfoCard(detailPosition, 118f);
                var message = string.IsNullOrWhiteSpace(status) || status == missionStatus ? missionStatus : $"{status}\n\n{missionStatus}";
                DrawBoardStatusPanel(new Rect(BoardExtent, 364f, 642f, 286f), Localization.T("AKTUELLER HINWEIS · MISSIONSLAGE", "CURRENT GUIDANCE · MISSION STATUS"), message, Cyan, true);
                return;
            }

            var objectivesFrame = new Rect(BoardExtent, 118f, 642f, 532f);
            DrawChamferedFrame(objectivesFrame, new Color32(3, 20, 32, 255), new Color32(23, 64, 86, 255), 3f, 10f);
            GUI.Label(new Rect(638f, 132f, 602f, 36f), Localization.T("MISSIONSZIELE", "MISSION OBJECTIVES"), boardUnitNameStyle);
            var missionObjectives = BuildFieldMissionObjectiveText(Player.P1, mission);
            // The objectives fall back from the generated text to the mission's objective text,
            // then to its briefing, and finally to an empty string. Semicolons become line breaks,
            // with "; " replaced first so no new line starts with a space.
            if (string.IsNullOrWhiteSpace(missionObjectives)) missionObjectives = Localization.Current == GameLanguage.German ? mission.ObjectivesGerman : mission.ObjectivesEnglish;
            if (string.IsNullOrWhiteSpace(missionObjectives)) missionObjectives = Localization.Current == GameLanguage.German ? mission.BriefingGerman : mission.BriefingEnglish;
            missionObjectives = (missionObjectives ?? string.Empty).Replace("; ", "\n").Replace(";", "\n");
            // The height of the objectives block is measured from the text and held between 60 and
            // 218. The status box starts 14 pixels below it and ends at 636: with 218 it starts at
            // 408 and is 228 tall, and with 60 it starts at 250 and is 386 tall.
            var objectiveHeight = Mathf.Clamp(storyObjectiveStyle.CalcHeight(new GUIContent(missionObjectives), 602f), 60f, 218f);
            GUI.Label(new Rect(638f, 176f, 602f, objectiveHeight), missionObjectives, storyObjectiveStyle);
            var statusTop = 190f + objectiveHeight;
            DrawBoardStatusPanel(new Rect(632f, statusTop, 618f, 636f - statusTop), Localization.T("MISSIONSLAGE", "MISSION STATUS"), missionStatus, Cyan, true);
        }

    }
}
