/*
 * Builds every immediate-mode GUI style and procedural texture the game draws with, loads the
 * terrain tile catalog from Resources, and draws the main menu. EnsureStyles creates all shared
 * GUIStyle fields in one pass on first use, and fills terrainTextures with generated fallback
 * tiles. LoadTerrainTileCatalog fills terrainTileTextures (name to texture) and terrainTileOptions
 * (the sorted list a picker can show). TerrainTileTexture then reads tile names and quarter-turn
 * counts from the model, and caches rotated copies made on the GPU. DrawMenu layers the backdrop,
 * buttons and overlays using the styles built earlier.
 */
using System;
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Builds all shared GUIStyle fields on first call. It reads GUI.skin, which Unity only
        /// allows inside OnGUI, so it must run from there.
        /// </summary>
        private void EnsureStyles()
        {
            // titleStyle is the first style assigned, so a non-null value means the whole set, and
            // the terrain fallback pass at the end, already ran.
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 56, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            titleStyle.normal.textColor = Cyan;
            // The GUIStyle copy constructor copies the properties, so later edits to titleStyle do
            // not carry over to styles derived from it.
            brandTitleStyle = new GUIStyle(titleStyle) { fontSize = 54 };
            brandTitleStyle.normal.textColor = new Color32(255, 166, 38, 255);
            // Same font and size as the brand title, only darker; DrawBrandTitle draws it offset
            // underneath to make a drop shadow.
            brandShadowStyle = new GUIStyle(brandTitleStyle);
            brandShadowStyle.normal.textColor = new Color32(65, 16, 3, 255);
            victoryTitleStyle = new GUIStyle(titleStyle) { fontSize = 40, wordWrap = false, clipping = TextClipping.Clip };
            subtitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter };
            subtitleStyle.normal.textColor = new Color(0.75f, 0.86f, 0.94f);
            labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            labelStyle.normal.textColor = Color.white;
            popupTitleStyle = new GUIStyle(subtitleStyle) { fontSize = 25, fontStyle = FontStyle.Bold };
            popupTitleStyle.normal.textColor = new Color32(255, 238, 188, 255);
            popupLabelStyle = new GUIStyle(labelStyle) { fontSize = 18, fontStyle = FontStyle.Bold, wordWrap = false, alignment = TextAnchor.MiddleLeft };
            popupLabelStyle.normal.textColor = new Color32(255, 238, 188, 255);
            popupChoiceStyle = new GUIStyle(subtitleStyle) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            popupActionStyle = new GUIStyle(subtitleStyle) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            popupActionStyle.normal.textColor = new Color32(255, 238, 188, 255);
            storyBodyStyle = new GUIStyle(labelStyle) { fontSize = 18, richText = true, wordWrap = true, alignment = TextAnchor.UpperLeft };
            storyBodyStyle.normal.textColor = new Color32(225, 235, 240, 255);
            boardButtonLabelStyle = new GUIStyle(subtitleStyle) { fontSize = 23, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            boardButtonLabelStyle.normal.textColor = new Color32(255, 235, 185, 255);
            boardHeaderStyle = new GUIStyle(subtitleStyle) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            boardRoundStyle = new GUIStyle(subtitleStyle) { fontSize = 23, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            boardRoundStyle.normal.textColor = new Color32(255, 235, 185, 255);
            boardUnitNameStyle = new GUIStyle(subtitleStyle) { fontSize = 27, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            boardDescriptionStyle = new GUIStyle(labelStyle) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft, wordWrap = true };
            boardDescriptionStyle.normal.textColor = new Color32(255, 235, 185, 255);
            storyObjectiveStyle = new GUIStyle(labelStyle) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft, wordWrap = true };
            storyObjectiveStyle.normal.textColor = new Color32(225, 235, 240, 255);
            boardStatLabelStyle = new GUIStyle(labelStyle) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            boardStatLabelStyle.normal.textColor = new Color32(255, 235, 185, 255);
            boardStatValueStyle = new GUIStyle(boardStatLabelStyle) { alignment = TextAnchor.MiddleLeft };
            smallStyle = new GUIStyle(labelStyle) { fontSize = 16 };
            controlHintStyle = new GUIStyle(smallStyle) { fontSize = 14, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            controlHintStyle.normal.textColor = new Color32(213, 232, 244, 255);
            versionStyle = new GUIStyle(smallStyle) { fontSize = 14, alignment = TextAnchor.LowerRight, wordWrap = false };
            versionStyle.normal.textColor = new Color32(169, 213, 238, 210);
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 21, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            buttonStyle.normal.textColor = new Color32(255, 241, 194, 255);
            buttonStyle.hover.textColor = Color.white;
            buttonStyle.active.textColor = Color.white;
            // Each button state gets its own framed texture: a dark fill with a coloured two-pixel
            // rim that changes on hover and press.
            buttonStyle.normal.background = MakeFramedTexture(new Color32(5, 33, 55, 255), new Color32(24, 91, 139, 255));
            buttonStyle.hover.background = MakeFramedTexture(new Color32(10, 49, 76, 255), new Color32(255, 158, 35, 255));
            buttonStyle.active.background = MakeFramedTexture(new Color32(20, 75, 99, 255), new Color32(255, 207, 86, 255));
            // The border tells GUI to keep the outer pixels unscaled when stretching, so the frame
            // stays thin on wide buttons.
            buttonStyle.border = new RectOffset(3, 3, 3, 3);
            joinCodeInputStyle = new GUIStyle(GUI.skin.textField) { fontSize = 22, alignment = TextAnchor.MiddleCenter };
            joinCodeInputStyle.normal.textColor = Color.white;
            joinCodeInputStyle.hover.textColor = Color.white;
            joinCodeInputStyle.active.textColor = Color.white;
            joinCodeInputStyle.focused.textColor = Color.white;
            rankingTitleStyle = new GUIStyle(popupTitleStyle) { fontSize = 31, alignment = TextAnchor.MiddleLeft };
            rankingHeaderStyle = new GUIStyle(controlHintStyle) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            rankingHeaderStyle.normal.textColor = new Color32(169, 213, 238, 255);
            rankingRowStyle = new GUIStyle(smallStyle) { fontSize = 16, alignment = TextAnchor.MiddleLeft, wordWrap = false };
            rankingMutedStyle = new GUIStyle(rankingRowStyle);
            rankingMutedStyle.normal.textColor = new Color32(132, 158, 174, 255);
            rankingInputStyle = new GUIStyle(joinCodeInputStyle) { fontSize = 17, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 4, 4) };
            victoryRestartButtonStyle = new GUIStyle(buttonStyle) { fontSize = 16 };
            difficultyButtonStyle = new GUIStyle(buttonStyle) { fontSize = 14 };
            // Copies the difficulty button's font and layout but clears every background, so it
            // reads as plain text in the same row.
            difficultyLabelStyle = new GUIStyle(difficultyButtonStyle);
            difficultyLabelStyle.normal.background = MakeTexture(Color.clear);
            difficultyLabelStyle.hover.background = MakeTexture(Color.clear);
            difficultyLabelStyle.active.background = MakeTexture(Color.clear);
            difficultySelectedStyle = new GUIStyle(difficultyButtonStyle);
            difficultySelectedStyle.normal.background = MakeFramedTexture(new Color32(22, 61, 83, 255), new Color32(255, 166, 38, 255));
            difficultySelectedStyle.normal.textColor = Color.white;
            soundOnSelectedStyle = new GUIStyle(buttonStyle) { fontSize = 18 };
            soundOnSelectedStyle.normal.background = MakeFramedTexture(new Color32(7, 54, 80, 255), new Color32(35, 212, 255, 255));
            soundOffSelectedStyle = new GUIStyle(buttonStyle) { fontSize = 18 };
            soundOffSelectedStyle.normal.background = MakeFramedTexture(new Color32(54, 31, 18, 255), new Color32(255, 151, 35, 255));
            // Board cells are invisible buttons that show a faint cyan tint on hover (alpha 0.13)
            // and a stronger one when pressed (0.22).
            cellStyle = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(4, 4, 4, 4) };
            cellStyle.normal.background = MakeTexture(Color.clear);
            cellStyle.hover.background = MakeTexture(new Color(0.15f, 0.82f, 1f, 0.13f));
            cellStyle.active.background = MakeTexture(new Color(0.15f, 0.82f, 1f, 0.22f));
            badgeStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperLeft };
            badgeStyle.normal.textColor = Color.white;
            boostBadgeStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false };
            boostBadgeStyle.normal.textColor = new Color32(255, 242, 202, 255);
            // Transparent clickable areas placed over the painted menu backdrop, with a light glow
            // on hover and press.
            menuHotspotStyle = new GUIStyle(GUI.skin.button);
            menuHotspotStyle.normal.background = MakeTexture(Color.clear);
            menuHotspotStyle.hover.background = MakeTexture(new Color(0.2f, 0.9f, 1f, 0.18f));
            menuHotspotStyle.active.background = MakeTexture(new Color(0.2f, 0.9f, 1f, 0.32f));
            // Fills in only the terrain types that have no texture yet or whose texture has been
            // destroyed; existing entries are kept.
            foreach (TerrainType type in Enum.GetValues(typeof(TerrainType)))
            {
                Texture2D texture;
                if (!terrainTextures.TryGetValue(type, out texture) || texture == null)
                {
                    terrainTextures[type] = MakeTerrainTexture(type);
                }
            }
        }
        /// <summary>
        /// One-pixel texture of a single colour, stretched by GUI to fill any rect.
        /// </summary>
        private static Texture2D MakeTexture(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }
        /// <summary>
        /// Round white sprite whose alpha falls from about 0.89 at the centre to 0 at the edge,
        /// made for soft menu particles.
        /// </summary>
        private static Texture2D MakeSoftParticleTexture()
        {
            const int size = 24;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Menu Particle", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres are mapped to the range -1..1. For x = 0: (0.5 / 24) * 2 - 1 ≈
                    // -0.958; for x = 12: ≈ 0.042.
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    // Alpha is 1 minus the distance from the centre, clamped. Pixel (12,12) lies
                    // 0.059 away, so alpha is 0.941, then squared to 0.886 below. Corner pixels
                    // lie more than 1 away and get 0.
                    float alpha = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha * alpha));
                }
            }

            // No mipmaps are built, and the pixel data stays readable.
            texture.Apply(false, false);
            return texture;
        }

        /// <summary>
        /// Returns the player-vs-player popup button style, built once from the loaded button
        /// image. It needs buttonStyle from EnsureStyles.
        /// </summary>
        private GUIStyle GetPvpPopupButtonStyle()
        {
            if (pvpPopupButtonStyle != null) return pvpPopupButtonStyle;
            if (pvpPopupButtonTexture == null) pvpPopupButtonTexture = LoadPixelUiTexture("UI/player-vs-player-button");
            // If the image cannot be loaded, the plain button style is returned and nothing is
            // cached. The next call tries the load again.
            if (pvpPopupButtonTexture == null) return buttonStyle;

            pvpPopupButtonStyle = new GUIStyle(buttonStyle) { fontSize = 18 };
            pvpPopupButtonStyle.normal.background = pvpPopupButtonTexture;
            pvpPopupButtonStyle.hover.background = pvpPopupButtonTexture;
            pvpPopupButtonStyle.active.background = pvpPopupButtonTexture;
            pvpPopupButtonStyle.focused.background = pvpPopupButtonTexture;
            // Large nine-slice borders keep the image's corners unscaled while the middle
            // stretches to the button size.
            pvpPopupButtonStyle.border = new RectOffset(14, 14, 12, 12);
            return pvpPopupButtonStyle;
        }
        /// <summary>
        /// 32×16 texture with a two-pixel border colour around the fill. For example, x = 1 or x =
        /// 30 are frame pixels and x = 2..29 are fill.
        /// </summary>
        private static Texture2D MakeFramedTexture(Color fill, Color border)
        {
            Texture2D texture = new Texture2D(32, 16);
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    bool isFrame = x < 2 || x >= 30 || y < 2 || y >= 14;
                    texture.SetPixel(x, y, isFrame ? border : fill);
                }
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Rebuilds both catalogs from scratch, so calling it again does not add duplicates.
        /// </summary>
        private void LoadTerrainTileCatalog()
        {
            terrainTileTextures.Clear();
            terrainTileOptions.Clear();
            Texture2D[] textures = Resources.LoadAll<Texture2D>("Terrain");
            // Sorting by name before de-duplication means that when two textures share a name, the
            // first in ordinal case-insensitive order is kept.
            Array.Sort(textures, (Texture2D left, Texture2D right) => string.Compare(left.name, right.name, StringComparison.OrdinalIgnoreCase));
            for (int i = 0; i < textures.Length; i++)
            {
                if (textures[i] == null || terrainTileTextures.ContainsKey(textures[i].name)) continue;
                // Point filtering keeps pixel-art tiles sharp when scaled; clamping stops edge
                // bleeding when drawn.
                textures[i].filterMode = FilterMode.Point;
                textures[i].wrapMode = TextureWrapMode.Clamp;
                terrainTileTextures.Add(textures[i].name, textures[i]);
                TerrainType terrain = TerrainTypeForTile(textures[i].name);
                // Road-like textures remain in terrainTileTextures for lookup but are not offered
                // as separate options; the two fixed road entries below stand in for them.
                if (terrain != TerrainType.Road)
                {
                    terrainTileOptions.Add(new TerrainTileOption
                    {
                        ResourceName = textures[i].name,
                        Label = TerrainTileLabel(textures[i].name),
                        Terrain = terrain,
                        Group = TerrainGroupForTile(textures[i].name),
                        Texture = textures[i]
                    });
                }
            }

            // Plain road entry with an empty resource name. TerrainTileTexture returns null for an
            // empty name, so no tile image is drawn for it.
            terrainTileOptions.Add(new TerrainTileOption
            {
                ResourceName = string.Empty,
                Label = "ROAD",
                Terrain = TerrainType.Road,
                Group = TerrainDropdownGroup.General
            });
            terrainTileOptions.Add(new TerrainTileOption
            {
                ResourceName = CyberstreetTerrainTile,
                Label = "CYBERSTREET",
                Terrain = TerrainType.Road,
                Group = TerrainDropdownGroup.General
            });
            // Final order is group first, then keyword priority, then label, as set in
            // CompareTerrainTileOptions.
            terrainTileOptions.Sort(CompareTerrainTileOptions);
        }

        /// <summary>
        /// Classifies a tile by substrings of its lower-cased name. City keywords are checked
        /// first, so a name such as "cyber-water" goes to City, not Elements.
        /// </summary>
        private static TerrainDropdownGroup TerrainGroupForTile(string resourceName)
        {
            string value = resourceName.ToLowerInvariant();
            if (value.Contains("cyber") || value.Contains("city") || value.Contains("ecumenopolis") || value.Contains("powerplant")) return TerrainDropdownGroup.City;
            if (value.Contains("ice") || value.Contains("lava") || value.Contains("snow") || value.Contains("volcano") || value.Contains("water")) return TerrainDropdownGroup.Elements;
            return TerrainDropdownGroup.General;
        }

        /// <summary>
        /// The first matching keyword wins. "forest-road" becomes Road because road/street is
        /// tested before forest. Names with no keyword become None.
        /// </summary>
        private static TerrainType TerrainTypeForTile(string resourceName)
        {
            string value = resourceName.ToLowerInvariant();
            if (value.Contains("road") || value.Contains("street")) return TerrainType.Road;
            if (value.Contains("forest")) return TerrainType.Forest;
            if (value.Contains("hill")) return TerrainType.Hill;
            if (value.Contains("swamp")) return TerrainType.Swamp;
            if (value.Contains("water")) return TerrainType.Water;
            return TerrainType.None;
        }

        /// <summary>
        /// Turns a resource name into a menu label, e.g. "dark_swamp-2" becomes "DARK SWAMP 2".
        /// </summary>
        private static string TerrainTileLabel(string resourceName)
        {
            return resourceName.Replace('-', ' ').Replace('_', ' ').ToUpperInvariant();
        }

        /// <summary>
        /// Comparison for List.Sort. Groups follow the enum's numeric order; ties fall back to
        /// priority, then to case-insensitive label order.
        /// </summary>
        private static int CompareTerrainTileOptions(TerrainTileOption left, TerrainTileOption right)
        {
            int groupComparison = left.Group.CompareTo(right.Group);
            if (groupComparison != 0) return groupComparison;
            int priorityComparison = TerrainTilePriority(left.ResourceName).CompareTo(TerrainTilePriority(right.ResourceName));
            if (priorityComparison != 0) return priorityComparison;
            return string.Compare(left.Label, right.Label, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lower numbers sort earlier within a group. "plain" is checked first, so "plain-road"
        /// gets 0, not 1.
        /// </summary>
        private static int TerrainTilePriority(string resourceName)
        {
            string value = resourceName.ToLowerInvariant();
            if (value.Contains("plain")) return 0;
            // The empty resource name of the fixed ROAD option gets the same rank as road tiles,
            // which places it directly after plain tiles.
            if (value.Length == 0 || value.Contains("road")) return 1;
            if (value.Contains("street")) return 2;
            if (value.Contains("forest")) return 3;
            if (value.Contains("hill")) return 4;
            if (value.Contains("swamp")) return 5;
            if (value.Contains("gravel")) return 6;
            if (value.Contains("scrapyard")) return 7;
            return 8;
        }

        /// <summary>
        /// Returns the texture for one board cell, or null when the cell has no tile name or the
        /// name is not in the catalog.
        /// </summary>
        private Texture2D TerrainTileTexture(int row, int column)
        {
            string resourceName = model.TerrainTiles[row, column];
            Texture2D source;
            if (string.IsNullOrEmpty(resourceName) || !terrainTileTextures.TryGetValue(resourceName, out source)) return null;

            // Brings any stored rotation into 0..3 quarter turns, including negative values.
            // Example: -1 gives ((-1 % 4) + 4) % 4 = 3, and 5 gives 1.
            int rotation = ((model.TerrainTileRotations[row, column] % 4) + 4) % 4;
            return rotation == 0 ? source : GetRotatedTerrainTileTexture(source, rotation);
        }

        /// <summary>
        /// Returns a cached copy of the source turned by the given quarter turns. The copy is
        /// rendered once on the GPU through terrainRotationMaterial.
        /// </summary>
        private Texture2D GetRotatedTerrainTileTexture(Texture2D source, int rotation)
        {
            // The cache key uses the texture name and rotation, so each tile name has at most
            // three rotated copies (1, 2 and 3 turns).
            string key = source.name + ":" + rotation;
            Texture2D rotated;
            if (rotatedTerrainTileTextures.TryGetValue(key, out rotated)) return rotated;
            // Without the rotation material the tile is drawn unrotated. Nothing is cached in that
            // case, so a material assigned later still takes effect.
            if (terrainRotationMaterial == null) return source;

            // The output is square and clamped to 128..256 pixels. A 64-pixel tile renders at 128,
            // and a 512-pixel tile at 256.
            int size = Mathf.Clamp(Mathf.Max(source.width, source.height), 128, 256);
            RenderTexture previous = RenderTexture.active;
            RenderTexture target = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
            try
            {
                terrainRotationMaterial.SetFloat("_QuarterTurns", rotation);
                Graphics.Blit(source, target, terrainRotationMaterial);
                // ReadPixels copies from the active render texture, so the target must be made
                // active before the read.
                RenderTexture.active = target;
                rotated = new Texture2D(size, size, TextureFormat.RGBA32, false)
                {
                    name = source.name + "-rotated-" + rotation,
                    filterMode = source.filterMode,
                    wrapMode = source.wrapMode
                };

                rotated.ReadPixels(new Rect(0f, 0f, size, size), 0, 0);
                // Apply with makeNoLongerReadable set uploads the pixels and frees the CPU-side
                // copy. The cached texture cannot be read back afterwards.
                rotated.Apply(false, true);
                rotatedTerrainTileTextures.Add(key, rotated);
                return rotated;
            }
            finally
            {
                // Runs even if the blit or the read throws: it restores the caller's render target
                // and returns the temporary texture to Unity's pool.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        private static void DrawTerrainTileTexture(Rect rect, Texture2D texture)
        {
            // Stretches the tile to the full rect and alpha-blends it, so transparent tile pixels
            // show what is drawn beneath.
            GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
        }

        /// <summary>
        /// Generates a 64×64 pixel-art fallback tile for a terrain type: a base colour with
        /// per-pixel noise and a per-type pattern.
        /// </summary>
        private static Texture2D MakeTerrainTexture(TerrainType type)
        {
            Texture2D texture = new Texture2D(64, 64);
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Point;
            Color baseColor = TerrainColor(type);
            // dark and bright are the two ends of the noise range: the base colour pulled 43%
            // toward near-black and 18% toward a pale teal.
            Color dark = Color.Lerp(baseColor, new Color(0.015f, 0.025f, 0.04f), 0.43f);
            Color bright = Color.Lerp(baseColor, new Color(0.35f, 0.58f, 0.65f), 0.18f);

            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Mixes x, y and the terrain type into one integer. Each type gets its own
                    // noise pattern, and it is the same on every run.
                    int hash = x * 73856093 ^ y * 19349663 ^ ((int)type * 83492791);
                    // The low four bits give 16 noise levels. Level 0 gives the lerp factor 0.28
                    // and level 15 gives 0.28 + 0.24 = 0.52.
                    float noise = (hash & 15) / 15f;
                    Color color = Color.Lerp(dark, bright, 0.28f + noise * 0.24f);

                    if (type == TerrainType.Road)
                    {
                        // The road surface covers x = 18..46, the band where |x - 32| < 15.
                        if (Mathf.Abs(x - 32) < 15) color = Color.Lerp(dark, new Color(0.19f, 0.21f, 0.23f), 0.45f);
                        // Centre line at x = 31..33, painted only where y / 8 is even: y 0–7
                        // painted, 8–15 gap, and so on, giving 8-pixel dashes.
                        if (Mathf.Abs(x - 32) < 2 && (y / 8) % 2 == 0) color = new Color(0.74f, 0.49f, 0.15f);
                        // Kerb lines just outside the surface band; they override the centre-line
                        // rule, though the two never overlap.
                        if (x == 17 || x == 47) color = new Color(0.29f, 0.34f, 0.36f);
                    }
                    else if (type == TerrainType.Forest)
                    {
                        // Three diamond-shaped tree clumps, each made from the Manhattan distance
                        // to a centre point. The (x + y) % 5 test adds diagonal highlight streaks.
                        int trees = Mathf.Abs(x - 18) + Mathf.Abs(y - 22);
                        int trees2 = Mathf.Abs(x - 43) + Mathf.Abs(y - 18);
                        int trees3 = Mathf.Abs(x - 34) + Mathf.Abs(y - 44);
                        if (trees < 14 || trees2 < 13 || trees3 < 15) color = ((x + y) % 5 == 0) ? new Color(0.12f, 0.44f, 0.33f) : new Color(0.045f, 0.27f, 0.22f);
                    }
                    else if (type == TerrainType.Hill)
                    {
                        // Two sloped ridge lines, y = x/2 + 13 and y = 52 - x/3, with integer
                        // division. Each has a bright crest and a wider darker shoulder.
                        int ridge = Mathf.Abs(y - (x / 2 + 13));
                        int ridge2 = Mathf.Abs(y - (52 - x / 3));
                        if (ridge < 3 || ridge2 < 2) color = new Color(0.39f, 0.31f, 0.51f);
                        else if (ridge < 8 || ridge2 < 7) color = new Color(0.25f, 0.22f, 0.36f);
                    }
                    else if (type == TerrainType.Swamp)
                    {
                        // Horizontal water streaks two pixels thick that shift 4 rows every 7
                        // columns. This gives a staggered, broken-line look.
                        if ((y + (x / 7 % 2) * 4) % 17 < 2) color = new Color(0.08f, 0.38f, 0.4f);
                        // About one pixel in 64 gets a lighter speckle, chosen from the same hash
                        // as the noise.
                        if ((hash & 63) == 0) color = new Color(0.25f, 0.52f, 0.42f);
                    }
                    else if (type == TerrainType.Stronghold)
                    {
                        // Inner square at x, y = 13..50, crossed by a five-pixel cross (30..34),
                        // with a cyan point at each of the four inner corners.
                        if (x > 12 && x < 51 && y > 12 && y < 51) color = new Color(0.24f, 0.2f, 0.32f);
                        if (Mathf.Abs(x - 32) < 3 || Mathf.Abs(y - 32) < 3) color = new Color(0.56f, 0.29f, 0.12f);
                        if ((x == 16 || x == 47) && (y == 16 || y == 47)) color = Cyan;
                    }
                    else
                    {
                        // Every other type gets a faint centre grid line and four corner dots.
                        if (x == 31 || y == 31) color = Color.Lerp(color, new Color(0.08f, 0.13f, 0.17f), 0.55f);
                        if ((x == 7 || x == 56) && (y == 7 || y == 56)) color = new Color(0.13f, 0.34f, 0.42f);
                    }

                    // Unity texture rows start at the bottom. So the left and bottom two-pixel
                    // edges get a cyan highlight and the right and top edges are darkened 62%,
                    // which gives a bevelled look.
                    if (x < 2 || y < 2) color = Color.Lerp(color, Cyan, 0.28f);
                    if (x >= 62 || y >= 62) color = Color.Lerp(color, Color.black, 0.62f);
                    texture.SetPixel(x, y, color);
                }
            }

            // The texture stays readable with no mipmaps, like the other generated textures.
            texture.Apply(false, false);
            return texture;
        }
        /// <summary>
        /// Draws the brand text twice: a dark copy shifted 3 right and 4 down first, then the main
        /// colour on top.
        /// </summary>
        private void DrawBrandTitle(Rect rect, TextAnchor alignment)
        {
            // This sets alignment on the shared styles, and the change stays in effect for any
            // later use of those styles.
            brandTitleStyle.alignment = alignment;
            brandShadowStyle.alignment = alignment;
            GUI.Label(new Rect(rect.x + 3f, rect.y + 4f, rect.width, rect.height), "ArcBattle", brandShadowStyle);
            GUI.Label(rect, "ArcBattle", brandTitleStyle);
        }

        /// <summary>
        /// Draws the main menu. Later calls paint over earlier ones, so the order below sets the
        /// layering.
        /// </summary>
        private void DrawMenu()
        {
            Texture2D background = UseLandscapeMenu ? menuLandscapeBackdrop : menuBackdrop;
            // With no backdrop image loaded for the current orientation, the plain fallback menu
            // is drawn instead and none of the graphic layers run.
            if (background == null)
            {
                DrawFallbackMenu();
                return;
            }

            // Every graphic layer is positioned relative to this rect, so the overlays line up
            // with the painted backdrop.
            Rect graphic = GraphicMenuRect();
            GUI.DrawTexture(graphic, background, ScaleMode.StretchToFill, true);
            DrawLandscapeMainMenuButtonBackgrounds(graphic);
            DrawMenuBeamParticles(graphic);
            DrawGraphicMenuHotspots(graphic);
            DrawGraphicMenuLabels(graphic);
            DrawDifficultySelector(graphic);
            DrawDevelopmentLink(graphic);
            // The language selector and community link appear only in the landscape layout.
            if (UseLandscapeMenu)
            {
                DrawLanguageSelector(graphic);
                DrawDiscordLink(graphic);
            }
            DrawStoryMenuArea();
            DrawAdminMenuEntry();
            DrawBuildMenuVisibilityToggles();
            DrawOnlineMenuEntry();
            DrawExitMenuEntry();
            DrawKickstarterCredits(graphic);
            DrawBuildVersion(graphic);
        }
    }
}
