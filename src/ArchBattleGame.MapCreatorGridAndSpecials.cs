/*
 * Draws the map creator's tile grid and the character library popup with Unity's immediate-mode
 * GUI, reading all tile data from the shared `model`. `DrawMapCreatorGrid` lays out cells and
 * hands each one to `DrawMapCreatorCell`. That method stacks layers in a fixed order: background,
 * special-tile signal, button, outline, code label, boost badge, unit, objective marker and
 * selection outline, so later layers paint over earlier ones. Special tiles go through a set of
 * switch-based lookups for texture, short code, title, summary, description and accent colour. The
 * accent colour also drives the animated signal and the glyph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Scans the grid row by row, then column by column, so positions come back in reading
        /// order. For example, objectives at (1,0) and (0,2) are returned as (0,2), (1,0). A map
        /// with no objectives gives an empty list.
        /// </summary>
        private List<GridPos> CreatorObjectivePositions()
        {
            List<GridPos> positions = new List<GridPos>();
            for (int row = 0; row < model.Rows; row++)
                for (int column = 0; column < model.Columns; column++)
                    if (model.IsMissionObjective(row, column))
                        positions.Add(new GridPos(row, column));
            return positions;
        }

        private void DrawCreatorSettingStepper(float y, string label, string value, string hint)
        {
            GUI.Label(new Rect(285f, y, 250f, 32f), label, popupLabelStyle);
            GUI.Button(new Rect(550f, y, 42f, 32f), "−", difficultyButtonStyle);
            GUI.Label(new Rect(600f, y, 285f, 32f), value, difficultySelectedStyle);
            GUI.Button(new Rect(895f, y, 42f, 32f), "+", difficultyButtonStyle);
            GUI.Label(new Rect(550f, y + 34f, 387f, 24f), hint, controlHintStyle);
        }

        /// <summary>
        /// Dims the whole design area, then lists allied characters followed by enemy characters in
        /// one combined sequence. `creatorCharacterSelection` is compared against that combined
        /// index, not the per-side index.
        /// </summary>
        private void DrawCreatorCharacterLibraryPopup()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, .68f));
            DrawSignalWindowFrame(new Rect(250f, 82f, 780f, 568f), new Color32(4, 18, 30, 255));
            GUI.Label(new Rect(285f, 100f, 710f, 44f), Localization.T("CHARAKTER-BIBLIOTHEK", "CHARACTER LIBRARY"), popupTitleStyle);
            GUI.Label(new Rect(285f, 142f, 710f, 25f), Localization.T("Doppelklick fügt die Referenz an der Cursorposition ein", "Double-click inserts the reference at the cursor"), controlHintStyle);
            int alliedCount = CharacterCount(false);
            int enemyCount = CharacterCount(true);
            int total = alliedCount + enemyCount;
            for (int globalIndex = 0; globalIndex < total; globalIndex++)
            {
                // Entries fill columns of eight from top to bottom. For example, combined index 10
                // lands in column 1, row 2, at x = 285 + 355 = 640 and y = 180 + 86 = 266.
                int column = globalIndex / 8, row = globalIndex % 8;
                // Indices at or past the allied count belong to the enemy list. With 6 allies,
                // combined index 10 becomes enemy index 4.
                bool enemy = globalIndex >= alliedCount;
                int index = enemy ? globalIndex - alliedCount : globalIndex;
                string name = CharacterName(enemy, index);
                string side = enemy ? Localization.T("GEGNER", "ENEMY") : Localization.T("ALLIANZ", "ALLIANCE");
                Rect rect = new Rect(285f + column * 355f, 180f + row * 43f, 340f, 36f);
                DrawMapCreatorToolButton(rect, side + " · " + name, creatorCharacterSelection == globalIndex);
            }
            GUI.Button(new Rect(775f, 590f, 220f, 40f), Localization.T("SCHLIESSEN", "CLOSE"), difficultyButtonStyle);
        }

        private void DrawMapCreatorGrid(Rect area)
        {
            Vector2 origin;
            float tile, gap, width, height;
            // The layout helper returns the grid origin in the same coordinates as `area`, plus
            // the tile size and the gap between tiles.
            GetMapCreatorLayout(area, out origin, out tile, out gap, out width, out height);
            GUI.BeginGroup(area);
            // `GUI.BeginGroup` makes later rects relative to `area`, so the origin is shifted into
            // group space. Without this shift, every cell would be offset by the area's position a
            // second time.
            origin -= area.position;
            for (int row = 0; row < model.Rows; row++)
            for (int column = 0; column < model.Columns; column++)
            {
                // Each cell steps by tile plus gap. With tile 40 and gap 2, column 3 starts at
                // origin.x + 126.
                Rect rect = new Rect(origin.x + column * (tile + gap), origin.y + row * (tile + gap), tile, tile);
                DrawMapCreatorCell(rect, row, column);
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// Paints one cell in layers, and the order matters because each draw covers the ones
        /// before it.
        /// </summary>
        private void DrawMapCreatorCell(Rect rect, int row, int column)
        {
            TerrainType terrain = model.Terrain[row, column];
            SpecialTileType special = model.Specials[row, column];
            Texture2D texture = TerrainTileTexture(row, column);
            // The connected road look is used only when the cell has no special and no per-tile
            // texture. A stronghold counts as road only when a neighbouring cell has a road.
            bool road = special == SpecialTileType.None && texture == null && (terrain == TerrainType.Road || (terrain == TerrainType.Stronghold && HasAdjacentRoad(row, column)));
            // Background priority: special tile, then per-tile texture, then connected road, then
            // the terrain's shared texture, then a flat terrain colour.
            if (special != SpecialTileType.None) DrawSpecialTileBackground(rect, special, new GridPos(row, column));
            else if (texture != null) DrawTerrainTileTexture(rect, texture);
            else if (road) DrawConnectedRoad(rect, row, column);
            else if (terrainTextures.TryGetValue(terrain, out Texture2D backing) && backing != null) GUI.DrawTexture(rect, backing, ScaleMode.StretchToFill);
            else DrawSolidRect(rect, TerrainColor(terrain));
            DrawSpecialTileSignal(rect, special, new GridPos(row, column));
            // The button is drawn over the background, using `cellStyle`, before the outline and
            // badges.
            GUI.Button(rect, GUIContent.none, cellStyle);
            DrawCellOutline(rect, new Color(1f, 1f, 1f, .14f), 1f);
            // The top-left code prefers the objective code, then the special tile's code, then the
            // terrain code.
            string label = model.IsMissionObjective(row, column) ? ArchBattleModel.ObjectiveCode(model.GetSpecialSettings(row, column)) : special != SpecialTileType.None ? SpecialTileCode(special) : TerrainCode(terrain);
            // Labels are skipped on cells narrower than 24 and when the code is empty, for example
            // `SpecialTileCode` of `None`.
            if (label.Length > 0 && rect.width >= 24f) GUI.Label(new Rect(rect.x + 2f, rect.y + 1f, rect.width - 4f, 16f), label, badgeStyle);
            BoostType boost = model.Boosts[row, column];
            if (boost != BoostType.None && rect.width >= 24f) GUI.Label(new Rect(rect.xMax - 19f, rect.y + 1f, 18f, 16f), BoostCode(boost), boostBadgeStyle);
            UnitState unit = model.Board[row, column];
            if (unit != null)
            {
                Texture2D sprite = TextureFor(unit);
                // The unit area is inset 8% from the left, 84% wide, and 12% from the top, 72%
                // tall. A 50-unit cell gives x+4, y+6, 42 by 36.
                Rect inner = new Rect(rect.x + rect.width * .08f, rect.y + rect.height * .12f, rect.width * .84f, rect.height * .72f);
                if (sprite != null) GUI.DrawTexture(inner, ArmyColorTextureFor(unit, sprite), ScaleMode.ScaleToFit);
                else GUI.Label(inner, unit.IsOfficer ? "OFF" : UnitRules.Code(unit.Type), boostBadgeStyle);
                // The owner outline is cyan for Player 1 and orange for anyone else. Its thickness
                // is 4% of the cell width, at least 1.
                DrawCellOutline(rect, unit.Owner == Player.P1 ? Cyan : Orange, Mathf.Max(1f, rect.width * .04f));
            }
            // The objective marker is drawn after the unit, so units never hide it.
            if (model.IsMissionObjective(row, column)) DrawCreatorMissionMarker(rect, ArchBattleModel.ObjectiveCode(model.GetSpecialSettings(row, column)), StoryObjectiveKindFor(model.GetSpecialSettings(row, column).ObjectiveType));
            // The selection outline is drawn last and thicker, at least 2, so it stays visible
            // over every other layer.
            if (mapCreatorHasSelectedTile && mapCreatorSelectedTile.Row == row && mapCreatorSelectedTile.Col == column) DrawCellOutline(rect, Orange, Mathf.Max(2f, rect.width * .06f));
        }

        /// <summary>
        /// Draws an inset coloured frame for every objective. The code chip is added only on cells
        /// at least 28 wide.
        /// </summary>
        private void DrawCreatorMissionMarker(Rect rect, string code, StoryObjectiveKind kind)
        {
            Color color = StoryMarkerColor(kind);
            float width = Mathf.Max(1f, rect.width * .035f);
            DrawCellOutline(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f), color, width);
            if (rect.width < 28f) return;
            // Chip size is clamped. On a 50-unit cell, the width 21 rises to 22 and the height 14
            // rises to 16, and the chip sits 3 units inside the bottom-right corner.
            float chipWidth = Mathf.Clamp(rect.width * .42f, 22f, 34f), chipHeight = Mathf.Clamp(rect.height * .28f, 16f, 22f);
            Rect chip = new Rect(rect.xMax - chipWidth - 3f, rect.yMax - chipHeight - 3f, chipWidth, chipHeight);
            DrawChamferedFrame(chip, new Color32(3, 17, 28, 245), color, 1f, 3f);
            GUI.Label(chip, code, boostBadgeStyle);
        }

        /// <summary>
        /// Several special types share one of three story textures. Any unlisted type, including
        /// `None`, gets null.
        /// </summary>
        private Texture2D TextureForSpecial(SpecialTileType special)
        {
            switch (special)
            {
                case SpecialTileType.LandingZone: return storyLandingTexture;
                case SpecialTileType.ArcObjective:
                case SpecialTileType.VictoryGoal:
                case SpecialTileType.JumpGate: return storyArcTexture;
                case SpecialTileType.Industrial:
                case SpecialTileType.SupplyCrate:
                case SpecialTileType.Recruitment:
                case SpecialTileType.Factory:
                case SpecialTileType.Hospital: return storyIndustrialTexture;
                default: return null;
            }
        }

        private void DrawSpecialTileBackground(Rect rect, SpecialTileType special, GridPos? position = null)
        {
            // Falls back from the type's texture to the industrial texture, then the plain
            // texture, then a flat dark fill. This keeps the background drawn even when textures
            // are not loaded.
            Texture2D texture = TextureForSpecial(special) ?? storyIndustrialTexture ?? storyPlainTexture;
            if (texture != null) GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill);
            else DrawSolidRect(rect, new Color32(7, 27, 38, 255));
            // A jump gate open to both factions gets cyan and orange halves. It returns early, so
            // the single accent tint below is not applied on top.
            if (special == SpecialTileType.JumpGate && position.HasValue && model.GetSpecialSettings(position.Value.Row, position.Value.Col).Access == SpecialFactionAccess.Both)
            {
                Rect inner = new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f);
                DrawSolidRect(new Rect(inner.x, inner.y, inner.width * .5f, inner.height), new Color(Cyan.r, Cyan.g, Cyan.b, .28f));
                DrawSolidRect(new Rect(inner.center.x, inner.y, inner.width * .5f, inner.height), new Color(Orange.r, Orange.g, Orange.b, .28f));
                return;
            }
            Color accent = SpecialTileAccent(special, position);
            // The accent is laid over the tile at 10% opacity. `Color.clear`, the result for
            // unlisted types, has zero alpha and is skipped.
            if (accent.a > 0f) DrawSolidRect(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f), new Color(accent.r, accent.g, accent.b, .10f));
        }

        /// <summary>
        /// Returns the short badge codes shown on cells. An empty string makes `DrawMapCreatorCell`
        /// show no special label.
        /// </summary>
        private static string SpecialTileCode(SpecialTileType special)
        {
            switch (special)
            {
                case SpecialTileType.Industrial: return "IN";
                case SpecialTileType.LandingZone: return "LZ";
                case SpecialTileType.ArcObjective: return "X";
                case SpecialTileType.VictoryGoal: return "G";
                case SpecialTileType.JumpGate: return "JG";
                case SpecialTileType.SupplyCrate: return "NS";
                case SpecialTileType.Recruitment: return "R";
                case SpecialTileType.Factory: return "F";
                case SpecialTileType.Hospital: return "MED";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns localized display titles. The jump gate title is the same in both languages.
        /// </summary>
        private static string SpecialTileTitle(SpecialTileType special)
        {
            switch (special)
            {
                case SpecialTileType.Industrial: return Localization.T("Industrieboden", "Industrial floor");
                case SpecialTileType.LandingZone: return Localization.T("Landungszone", "Landing zone");
                case SpecialTileType.ArcObjective: return Localization.T("Arc-Ziel", "Arc objective");
                case SpecialTileType.VictoryGoal: return Localization.T("Siegesziel", "Victory goal");
                case SpecialTileType.JumpGate: return "Jumpgate";
                case SpecialTileType.SupplyCrate: return Localization.T("Nachschub", "Supply cache");
                case SpecialTileType.Recruitment: return Localization.T("Rekrutierung", "Recruitment");
                case SpecialTileType.Factory: return Localization.T("Fabrik", "Factory");
                case SpecialTileType.Hospital: return Localization.T("Lazarett", "Hospital");
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns a one-line localized summary of what the tile does in play, not its title.
        /// </summary>
        private static string SpecialTileName(SpecialTileType special)
        {
            switch (special)
            {
                case SpecialTileType.VictoryGoal: return Localization.T("Einheit auf dieses Feld bewegen, um zu gewinnen", "Move a unit onto this tile to win");
                case SpecialTileType.JumpGate: return Localization.T("Teleportiert zum freien Gate desselben Kanals", "Teleports to an open gate on the same channel");
                case SpecialTileType.SupplyCrate: return Localization.T("Erzeugt konfigurierten Einheiten-Nachschub", "Spawns configured unit reinforcements");
                case SpecialTileType.Recruitment: return Localization.T("Erzeugt Verstärkungen im eingestellten Takt", "Spawns reinforcements at the configured interval");
                case SpecialTileType.Factory: return Localization.T("Besitzer wählt die Produktion direkt im Spiel", "Owner chooses production directly in game");
                case SpecialTileType.Hospital: return Localization.T("Heilt stationierte Einheiten jede Runde", "Heals stationed units every round");
                case SpecialTileType.LandingZone: return Localization.T("Erzeugt Landungswellen im eingestellten Takt", "Spawns landing waves at the configured interval");
                case SpecialTileType.ArcObjective: return Localization.T("Story- und Missionsziel", "Story and mission objective");
                case SpecialTileType.Industrial: return Localization.T("Dekoratives Missionsgelände", "Decorative mission terrain");
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns the longer uppercase rule text for each special type, or an empty string for
        /// unlisted types.
        /// </summary>
        private static string SpecialTileDescription(SpecialTileType special)
        {
            switch (special)
            {
                case SpecialTileType.VictoryGoal: return Localization.T("DIE ERSTE EINHEIT, DIE DAS ZIEL ERREICHT, GEWINNT DAS GEFECHT.", "THE FIRST UNIT TO REACH THE GOAL WINS THE BATTLE.");
                case SpecialTileType.JumpGate: return Localization.T("TELEPORTIERT ERLAUBTE EINHEITEN ZUM ERSTEN FREIEN GATE MIT DEMSELBEN KANAL.", "TELEPORTS ALLOWED UNITS TO THE FIRST OPEN GATE ON THE SAME CHANNEL.");
                case SpecialTileType.SupplyCrate: return Localization.T("ERZEUGT BEIM BETRETEN ODER BEI DIREKTER ANNÄHERUNG EINE KONFIGURIERTE EINHEIT UND VERBRAUCHT EINE NUTZUNG.", "SPAWNS A CONFIGURED UNIT ON ENTRY OR DIRECT APPROACH AND CONSUMES ONE USE.");
                case SpecialTileType.Recruitment: return Localization.T("ERZEUGT DIE GEWÄHLTE VERSTÄRKUNG, SOBALD DER TAKT ERREICHT UND DAS FELD FREI IST.", "SPAWNS THE SELECTED REINFORCEMENT WHEN ITS INTERVAL IS REACHED AND THE TILE IS OPEN.");
                case SpecialTileType.Factory: return Localization.T("ANKLICKEN, EINHEIT BESTELLEN UND DIE EIGENEN PRODUKTIONSZÜGE ABWARTEN. DAS FELD MUSS ZUR FERTIGSTELLUNG FREI SEIN.", "CLICK, ORDER A UNIT AND WAIT THE REQUIRED OWN PRODUCTION TURNS. THE TILE MUST BE OPEN ON COMPLETION.");
                case SpecialTileType.Hospital: return Localization.T("HEILT EINE ERLAUBTE EINHEIT ZU BEGINN JEDER VOLLEN RUNDE BIS ZU IHREN MAXIMALEN HP.", "HEALS AN ALLOWED UNIT AT THE START OF EACH FULL ROUND UP TO ITS MAXIMUM HP.");
                case SpecialTileType.LandingZone: return Localization.T("ERZEUGT DIE GEWÄHLTE LANDEEINHEIT, SOBALD DER TAKT ERREICHT UND DAS FELD FREI IST.", "SPAWNS THE SELECTED LANDING UNIT WHEN ITS INTERVAL IS REACHED AND THE TILE IS OPEN.");
                case SpecialTileType.ArcObjective: return Localization.T("HERVORGEHOBENER STORYPUNKT FÜR ENTDECKUNG, INTERAKTION ODER COUNTDOWN.", "HIGHLIGHTED STORY POINT FOR DISCOVERY, INTERACTION OR COUNTDOWN.");
                case SpecialTileType.Industrial: return Localization.T("BEGEHBARES INDUSTRIEGELÄNDE FÜR BASEN UND KOMPLEXE.", "PASSABLE INDUSTRIAL TERRAIN FOR BASES AND COMPLEXES.");
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Adds the animated overlay for a special tile, choosing one path by state and type.
        /// </summary>
        private void DrawSpecialTileSignal(Rect rect, SpecialTileType special, GridPos position)
        {
            // A special with no remaining uses is darkened, outlined in grey and marked "OFF" on
            // cells at least 36 wide. It then returns, so no animation runs.
            if (special != SpecialTileType.None && model.RemainingSpecialUses(position.Row, position.Col) == 0)
            {
                DrawSolidRect(rect, new Color(0f, 0f, 0f, .58f));
                DrawCellOutline(rect, new Color32(105, 112, 118, 255), Mathf.Max(1f, rect.width * .035f));
                if (rect.width >= 36f) GUI.Label(rect, "OFF", boostBadgeStyle);
                return;
            }
            // Landing zones and arc objectives have their own signal drawers and skip the generic
            // ring, trace and glyph.
            if (special == SpecialTileType.LandingZone) { DrawLandingZoneSignal(rect, position); return; }
            if (special == SpecialTileType.ArcObjective) { DrawArcSignal(rect); return; }
            bool split = special == SpecialTileType.JumpGate && model.GetSpecialSettings(position.Row, position.Col).Access == SpecialFactionAccess.Both;
            Color color = SpecialTileAccent(special, position);
            // Types without an accent colour get no generic signal.
            if (color.a <= 0f) return;
            // Phase loops over 0 to 1 at 1.25 cycles per second for jump gates and 0.72 otherwise.
            // It uses unscaled time, so the signal keeps cycling when the game's time scale
            // changes. The (row + col) × 0.07 offset puts neighbouring tiles out of step.
            float phase = Mathf.Repeat(Time.unscaledTime * (special == SpecialTileType.JumpGate ? 1.25f : .72f) + (position.Row + position.Col) * .07f, 1f);
            // The ring radius grows from 18% to 40% of the cell width. On a 50-unit cell at phase
            // 0.5, it is 14.5.
            float size = Mathf.Lerp(rect.width * .18f, rect.width * .40f, phase);
            // Twenty 2-unit dots form the ring. Their alpha falls from 0.72 to 0 as the ring
            // expands, so it fades out while growing.
            for (int point = 0; point < 20; point++)
            {
                float angle = point / 20f * Mathf.PI * 2f;
                Vector2 dot = rect.center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * size;
                // On a gate open to both factions, dots left of the centre are cyan and the rest
                // are orange, to match the split background.
                Color pointColor = split ? dot.x < rect.center.x ? Cyan : Orange : color;
                DrawSolidRect(new Rect(Mathf.Round(dot.x - 1f), Mathf.Round(dot.y - 1f), 2f, 2f), new Color(pointColor.r, pointColor.g, pointColor.b, (1f - phase) * .72f));
            }
            // The trace frame is inset 12% on each side and uses 55% opacity.
            Rect trace = new Rect(rect.x + rect.width * .12f, rect.y + rect.height * .12f, rect.width * .76f, rect.height * .76f);
            float width = Mathf.Max(1f, rect.width * .025f);
            if (split) DrawFactionSplitOutline(trace, width, .55f);
            else DrawCellOutline(trace, new Color(color.r, color.g, color.b, .55f), width);
            DrawSpecialTileGlyph(rect, special, color);
        }

        /// <summary>
        /// Draws a rectangle outline whose top and bottom edges are split at the centre: cyan on
        /// the left half, orange on the right. The whole left edge is cyan and the whole right edge
        /// is orange.
        /// </summary>
        private static void DrawFactionSplitOutline(Rect rect, float width, float alpha)
        {
            Color left = new Color(Cyan.r, Cyan.g, Cyan.b, alpha), right = new Color(Orange.r, Orange.g, Orange.b, alpha);
            float halfWidth = rect.width * .5f;
            DrawSolidRect(new Rect(rect.x, rect.y, halfWidth, width), left);
            DrawSolidRect(new Rect(rect.center.x, rect.y, halfWidth, width), right);
            DrawSolidRect(new Rect(rect.x, rect.yMax - width, halfWidth, width), left);
            DrawSolidRect(new Rect(rect.center.x, rect.yMax - width, halfWidth, width), right);
            DrawSolidRect(new Rect(rect.x, rect.y, width, rect.height), left);
            DrawSolidRect(new Rect(rect.xMax - width, rect.y, width, rect.height), right);
        }

        /// <summary>
        /// For factories and jump gates with a known position, faction access sets the colour: cyan
        /// for Player 1, orange for Player 2. A factory with any other access gets yellow, while a
        /// jump gate falls through to purple. Unlisted types return `Color.clear`, which callers
        /// detect through its zero alpha.
        /// </summary>
        private Color SpecialTileAccent(SpecialTileType special, GridPos? position = null)
        {
            if (position.HasValue && (special == SpecialTileType.Factory || special == SpecialTileType.JumpGate))
            {
                SpecialFactionAccess access = model.GetSpecialSettings(position.Value.Row, position.Value.Col).Access;
                if (access == SpecialFactionAccess.Player1) return Cyan;
                if (access == SpecialFactionAccess.Player2) return Orange;
                if (special == SpecialTileType.Factory) return new Color32(255, 211, 70, 255);
            }
            switch (special)
            {
                case SpecialTileType.Industrial: return new Color32(72, 145, 176, 255);
                case SpecialTileType.LandingZone: return new Color32(255, 92, 42, 255);
                case SpecialTileType.ArcObjective: return new Color32(37, 221, 255, 255);
                case SpecialTileType.VictoryGoal: return new Color32(116, 255, 86, 255);
                case SpecialTileType.JumpGate: return new Color32(181, 91, 255, 255);
                case SpecialTileType.SupplyCrate: return new Color32(255, 211, 70, 255);
                case SpecialTileType.Recruitment: return new Color32(44, 224, 255, 255);
                case SpecialTileType.Factory: return new Color32(255, 211, 70, 255);
                case SpecialTileType.Hospital: return new Color32(90, 255, 155, 255);
                default: return Color.clear;
            }
        }

        /// <summary>
        /// Draws a small block-built icon, scaled from a unit of 5.5% of the cell width with a
        /// minimum of 2. A 50-unit cell gives 2.75. Only hospital, supply cache, factory,
        /// recruitment and victory goal draw anything here.
        /// </summary>
        private static void DrawSpecialTileGlyph(Rect rect, SpecialTileType special, Color color)
        {
            float unit = Mathf.Max(2f, rect.width * .055f);
            Color glyph = new Color(color.r, color.g, color.b, .82f);
            Vector2 c = rect.center;
            if (special == SpecialTileType.Hospital)
            {
                // The hospital cross is two bars, each 2 units by 6 units, crossing at the centre.
                DrawSolidRect(new Rect(c.x - unit, c.y - unit * 3f, unit * 2f, unit * 6f), glyph);
                DrawSolidRect(new Rect(c.x - unit * 3f, c.y - unit, unit * 6f, unit * 2f), glyph);
            }
            else if (special == SpecialTileType.SupplyCrate)
            {
                // The supply crate is an outlined box with one vertical and one horizontal strap
                // through its centre.
                Rect inner = new Rect(c.x - unit * 3.2f, c.y - unit * 2.4f, unit * 6.4f, unit * 4.8f);
                DrawCellOutline(inner, glyph, unit);
                DrawSolidRect(new Rect(c.x - unit * .55f, inner.y, unit * 1.1f, inner.height), glyph);
                DrawSolidRect(new Rect(inner.x, c.y - unit * .45f, inner.width, unit * .9f), glyph);
            }
            else if (special == SpecialTileType.Factory)
            {
                DrawSolidRect(new Rect(c.x - unit * 3.2f, c.y - unit * .5f, unit * 6.4f, unit * 3f), glyph);
                DrawSolidRect(new Rect(c.x + unit * 1.2f, c.y - unit * 3.4f, unit * 1.5f, unit * 3f), glyph);
                DrawSolidRect(new Rect(c.x - unit * 2.5f, c.y - unit * 1.8f, unit * 1.6f, unit * 1.4f), glyph);
            }
            else if (special == SpecialTileType.Recruitment)
            {
                // Recruitment shows three stacked bars that narrow from 6 to 4 to 2 units.
                DrawSolidRect(new Rect(c.x - unit * 3f, c.y - unit * 2.4f, unit * 6f, unit), glyph);
                DrawSolidRect(new Rect(c.x - unit * 2f, c.y - unit * .5f, unit * 4f, unit), glyph);
                DrawSolidRect(new Rect(c.x - unit, c.y + unit * 1.4f, unit * 2f, unit), glyph);
            }
            else if (special == SpecialTileType.VictoryGoal)
            {
                // The victory goal shows two nested square frames around a small filled centre
                // square.
                Rect outer = new Rect(c.x - unit * 3.4f, c.y - unit * 3.4f, unit * 6.8f, unit * 6.8f);
                Rect ring = new Rect(c.x - unit * 1.9f, c.y - unit * 1.9f, unit * 3.8f, unit * 3.8f);
                DrawCellOutline(outer, glyph, Mathf.Max(1f, unit * .7f));
                DrawCellOutline(ring, glyph, Mathf.Max(1f, unit * .6f));
                DrawSolidRect(new Rect(c.x - unit * 0.65f, c.y - unit * 0.65f, unit * 1.3f, unit * 1.3f), glyph);
            }
        }

        /// <summary>
        /// Draws a chamfered orange frame behind the button when its tool is selected, and switches
        /// to the selected style. Returns whether the button was clicked this frame.
        /// </summary>
        private bool DrawMapCreatorToolButton(Rect rect, string label, bool selectedTool)
        {
            if (selectedTool) DrawChamferedFrame(rect, new Color32(18, 52, 68, 255), Orange, 2f, 5f);
            return GUI.Button(rect, label, selectedTool ? difficultySelectedStyle : difficultyButtonStyle);
        }
    }
}
