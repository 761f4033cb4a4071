/*
 * Runs the map creator screen: it handles mouse clicks and keyboard input, and it draws the
 * screen's frame. Clicks on the right-hand panel are tested against fixed screen rectangles, in a
 * separate routine for each of the map, mission and story tabs. A click sets tool, brush or
 * text-field state, or changes the mission numbering; painting on the grid later reads the tool
 * and brush fields. Hit-testing, zooming and pan clamping all get the grid's position from
 * GetMapCreatorLayout, which uses the model's rows and columns, mapCreatorZoom and mapCreatorPan,
 * so clicks line up with what is drawn. Dragging paints each cell once by remembering the last
 * painted cell index, and popups are drawn after the main panel, at most one per frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ArchBattle
{

    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Each test returns on its first match, so the order decides which of two overlapping
        /// rectangles wins. The terrain dropdown is tested first because its option list starts at
        /// y 264 and can cover the special palette below it, which starts at y 307.
        /// </summary>
        private void UpdateMapCreatorMapTabInput(Vector2 point)
        {
            if (HandleTerrainDropdownInput(point)) return;
            // In admin quick-match test mode, this rectangle spans 920 to 1178 and takes in all
            // four resize buttons, so any click there does nothing and the map size stays fixed.
            if (creatingAdminQuickMatchTest && new Rect(920f, 164f, 258f, 32f).Contains(point)) return;

            // The four buttons, from left to right, remove a row, add a row, remove a column and
            // add a column; ResizeCreatorMap receives the new size.
            if (new Rect(920f, 164f, 34f, 32f).Contains(point))
            { ResizeCreatorMap(model.Rows - 1, model.Columns); return; }
            if (new Rect(1008f, 164f, 34f, 32f).Contains(point))
            { ResizeCreatorMap(model.Rows + 1, model.Columns); return; }
            if (new Rect(1056f, 164f, 34f, 32f).Contains(point))
            { ResizeCreatorMap(model.Rows, model.Columns - 1); return; }
            if (new Rect(1144f, 164f, 34f, 32f).Contains(point))
            { ResizeCreatorMap(model.Rows, model.Columns + 1); return; }

            // Toggles the owner between P1 and P2.
            if (new Rect(828f, 510f, 112f, 34f).Contains(point))
            { mapCreatorOwner = mapCreatorOwner == Player.P1 ? Player.P2 : Player.P1; return; }
            if (new Rect(944f, 510f, 92f, 34f).Contains(point))
            { mapCreatorTool = MapCreatorTool.Select; mapCreatorMessage = Localization.T("Tile markieren und mit R drehen", "Select a tile and press R to rotate"); return; }
            if (new Rect(1040f, 510f, 100f, 34f).Contains(point))
            { mapCreatorTool = MapCreatorTool.SpecialConfig; mapCreatorMessage = Localization.T("Special-Feld zum Einstellen anklicken", "Click a special tile to configure it"); return; }
            if (new Rect(1144f, 510f, 106f, 34f).Contains(point))
            { mapCreatorTool = MapCreatorTool.Erase; return; }
            // Zoom changes in steps of 0.25 around (407, 388), the center of the grid viewport (24
            // + 766/2, 80 + 616/2), so that point of the map stays where it is.
            if (new Rect(828f, 552f, 34f, 30f).Contains(point))
            { SetMapCreatorZoom(mapCreatorZoom - 0.25f, new Vector2(407f, 388f)); return; }
            if (new Rect(964f, 552f, 34f, 30f).Contains(point))
            { SetMapCreatorZoom(mapCreatorZoom + 0.25f, new Vector2(407f, 388f)); return; }
            if (new Rect(1008f, 552f, 242f, 30f).Contains(point))
            { ResetMapCreatorView(); return; }

            // Palette slot 0 selects Stronghold terrain, and the tile resource name is cleared so
            // no specific tile graphic stays chosen. Slot 1 selects the LandingZone special.
            if (SpecialPaletteRect(0).Contains(point))
            { mapCreatorTool = MapCreatorTool.Terrain; mapCreatorTerrain = TerrainType.Stronghold; mapCreatorTerrainTile = string.Empty; PlayUi(); return; }
            if (SpecialPaletteRect(1).Contains(point))
            { mapCreatorTool = MapCreatorTool.Special; mapCreatorSpecial = SpecialTileType.LandingZone; PlayUi(); return; }
            // The order of this array matches palette slots 2 to 9. For example, ArcObjective is
            // index 2, which is row 0, column 2, at x 828 + 2*84 = 996, y 307.
            SpecialTileType[] specials = { SpecialTileType.ArcObjective, SpecialTileType.VictoryGoal, SpecialTileType.Industrial, SpecialTileType.JumpGate, SpecialTileType.SupplyCrate, SpecialTileType.Recruitment, SpecialTileType.Factory, SpecialTileType.Hospital };
            for (int i = 0; i < specials.Length; i++)
            {
                if (SpecialPaletteRect(i + 2).Contains(point))
                { mapCreatorTool = MapCreatorTool.Special; mapCreatorSpecial = specials[i]; PlayUi(); return; }
            }

            // The four boost buttons sit in one row at y 389 with a spacing of 104, so None is at
            // x 828 and Speed is at x 1140.
            BoostType[] boosts = { BoostType.None, BoostType.Attack, BoostType.Defence, BoostType.Speed };
            for (int i = 0; i < boosts.Length; i++)
            {
                if (new Rect(828 + i * 104, 389f, 98f, 26f).Contains(point))
                { mapCreatorTool = MapCreatorTool.Boost; mapCreatorBoost = boosts[i]; PlayUi(); return; }
            }

            // The units are laid out four to a row with a spacing of 104 and 29. Soldier, index 6,
            // lands at (1036, 471), and the officer library button below fills the free eighth
            // slot at (1140, 471). Choosing a unit clears the officer id so the plain unit type is
            // placed.
            UnitType[] units = { UnitType.Mech, UnitType.Tank, UnitType.Scout, UnitType.Artillery, UnitType.HQ, UnitType.Aircraft, UnitType.Soldier };
            for (int i = 0; i < units.Length; i++)
            {
                if (new Rect(828 + i % 4 * 104, 442 + i / 4 * 29, 98f, 26f).Contains(point))
                { mapCreatorTool = MapCreatorTool.Unit; mapCreatorUnit = units[i]; mapCreatorOfficerId = string.Empty; PlayUi(); return; }
            }
            // Opening the officer library ends any drag in progress and forgets the last painted
            // cell, so painting does not carry on behind the popup.
            if (new Rect(1140f, 471f, 98f, 26f).Contains(point))
            { creatorOfficerLibraryOpen = true; mapCreatorPainting = false; mapCreatorLastPaintedCell = -1; PlayUi(); return; }
        }

        /// <summary>
        /// Five slots per row, 84 apart horizontally and 29 apart vertically. For example, index 7
        /// is row 1, column 2, at (996, 336).
        /// </summary>
        private static Rect SpecialPaletteRect(int index)
        {
            return new Rect(828 + index % 5 * 84, 307 + index / 5 * 29, 80f, 26f);
        }

        /// <summary>
        /// Rotates the selected tile's terrain graphic by a quarter turn. A tile must first be
        /// selected with the Select tool and must still lie inside the model after any resize.
        /// </summary>
        private void RotateSelectedCreatorTile()
        {
            if (!mapCreatorHasSelectedTile || !model.IsInside(mapCreatorSelectedTile))
            {
                mapCreatorMessage = Localization.T("Zuerst im SELECT-Modus ein Tile markieren", "Select a tile first");
                PlayUi();
                return;
            }
            int row = mapCreatorSelectedTile.Row;
            int column = mapCreatorSelectedTile.Col;
            // A cell with no tile resource name, or one that IsCyberstreetTile reports as a
            // street, is not rotated; the message explains that road networks orient themselves.
            if (string.IsNullOrEmpty(model.TerrainTiles[row, column]) || IsCyberstreetTile(row, column))
            {
                mapCreatorMessage = Localization.T("Automatische Straßennetze werden selbst ausgerichtet", "Automatic road networks orient themselves");
                PlayUi();
                return;
            }
            // Rotation counts quarter turns from 0 to 3 and wraps around, so 3 becomes 0 and the
            // angle cycles through 0, 90, 180 and 270 degrees.
            model.TerrainTileRotations[row, column] = (model.TerrainTileRotations[row, column] + 1) % 4;
            int degrees = model.TerrainTileRotations[row, column] * 90;
            // Row and column are shown 1-based, so cell [0,0] appears as 1/1.
            mapCreatorMessage = Localization.T($"Tile {row + 1}/{column + 1}: {degrees}°", $"Tile {row + 1}/{column + 1}: {degrees}°");
            PlayUi();
        }

        /// <summary>
        /// Returns true when the click belongs to the dropdown and must not reach the rest of the
        /// map tab. This happens on any group button, and on any click at all while a list is open.
        /// </summary>
        private bool HandleTerrainDropdownInput(Vector2 point)
        {
            TerrainDropdownGroup[] groups = { TerrainDropdownGroup.General, TerrainDropdownGroup.City, TerrainDropdownGroup.Elements };
            for (int i = 0; i < groups.Length; i++)
            {
                if (TerrainDropdownButtonRect(i).Contains(point))
                {
                    // Clicking the button of the group that is already open closes it; clicking
                    // any other group button switches the list to that group.
                    mapCreatorTerrainDropdown = mapCreatorTerrainDropdown == groups[i] ? TerrainDropdownGroup.None : groups[i];
                    // Ends any drag in progress so the click that opened the menu is not treated
                    // as a paint stroke.
                    mapCreatorPainting = false;
                    mapCreatorLastPaintedCell = -1;
                    PlayUi();
                    return true;
                }
            }
            if (mapCreatorTerrainDropdown == TerrainDropdownGroup.None) return false;

            // The options keep the order of terrainTileOptions, so option i belongs to
            // TerrainDropdownOptionRect(i).
            List<TerrainTileOption> options = TerrainOptions(mapCreatorTerrainDropdown);
            for (int i = 0; i < options.Count; i++)
            {
                if (TerrainDropdownOptionRect(i).Contains(point))
                {
                    TerrainTileOption option = options[i];
                    mapCreatorTool = MapCreatorTool.Terrain;
                    mapCreatorTerrain = option.Terrain;
                    mapCreatorTerrainTile = option.ResourceName;
                    mapCreatorTerrainDropdown = TerrainDropdownGroup.None;
                    mapCreatorMessage = Localization.T("Tile " + option.Label + " ausgewählt", "Tile " + option.Label + " selected");
                    PlayUi();
                    return true;
                }
            }
            // A click that misses every option only closes the list and is still consumed, so a
            // click outside an open dropdown never paints or presses a palette button.
            mapCreatorTerrainDropdown = TerrainDropdownGroup.None;
            return true;
        }

        /// <summary>
        /// Three group buttons, 140 apart, on the row at y 226.
        /// </summary>
        private static Rect TerrainDropdownButtonRect(int index)
        {
            return new Rect(828 + index * 140, 226f, 132f, 26f);
        }

        private static Rect TerrainDropdownOptionRect(int index)
        {
            // Two columns, 204 apart, with rows 31 apart. For example, index 3 is at (1040, 295).
            return new Rect(836 + index % 2 * 204, 264 + index / 2 * 31, 196f, 27f);
        }

        private List<TerrainTileOption> TerrainOptions(TerrainDropdownGroup group)
        {
            List<TerrainTileOption> options = new List<TerrainTileOption>();
            foreach (TerrainTileOption option in terrainTileOptions)
            {
                if (option.Group == group) options.Add(option);
            }
            return options;
        }

        /// <summary>
        /// Returns true when the view changed this frame. Keys are ignored while a creator text
        /// field is active, so typing W, A, S or D does not pan the map, and also when no keyboard
        /// is present.
        /// </summary>
        private bool UpdateMapCreatorViewportInput()
        {
            Rect area = new Rect(24f, 80f, 766f, 616f);
            Keyboard keyboard = Keyboard.current;
            if (creatorTextField != CreatorTextField.None || keyboard == null) return false;

            if (keyboard.pageUpKey.wasPressedThisFrame)
            { SetMapCreatorZoom(mapCreatorZoom + 0.25f, area.center); return true; }
            if (keyboard.pageDownKey.wasPressedThisFrame)
            { SetMapCreatorZoom(mapCreatorZoom - 0.25f, area.center); return true; }

            bool tapped = keyboard.leftArrowKey.wasPressedThisFrame || keyboard.aKey.wasPressedThisFrame
                || keyboard.rightArrowKey.wasPressedThisFrame || keyboard.dKey.wasPressedThisFrame
                || keyboard.upArrowKey.wasPressedThisFrame || keyboard.wKey.wasPressedThisFrame
                || keyboard.downArrowKey.wasPressedThisFrame || keyboard.sKey.wasPressedThisFrame;
            // On the frame a direction key goes down, the view jumps a fixed 56 px (120 with
            // Shift). While a key is held, it moves 420 px/s (760 with Shift), scaled by the
            // unscaled frame time so a paused timeScale does not stop it; at 60 fps that is 7 px
            // per frame. If any direction key was pressed this frame, every held direction uses
            // the jump step that frame.
            float step = tapped
                ? (keyboard.shiftKey.isPressed ? 120f : 56f)
                : (keyboard.shiftKey.isPressed ? 760f : 420f) * Time.unscaledDeltaTime;

            Vector2 delta = Vector2.zero;
            // Left adds to the pan and moves the grid right, which brings its left side into view.
            // Opposite keys cancel out.
            if (keyboard.leftArrowKey.isPressed || keyboard.aKey.isPressed) delta.x += step;
            if (keyboard.rightArrowKey.isPressed || keyboard.dKey.isPressed) delta.x -= step;
            if (keyboard.upArrowKey.isPressed || keyboard.wKey.isPressed) delta.y += step;
            if (keyboard.downArrowKey.isPressed || keyboard.sKey.isPressed) delta.y -= step;
            if (delta.sqrMagnitude > 0f)
            {
                mapCreatorPan += delta;
                // Clamping here keeps the grid from being pushed further than its overflow allows.
                ClampMapCreatorPan(area);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The mission is made to exist before any of its fields are touched.
        /// </summary>
        private void UpdateMapCreatorMissionTabInput(Vector2 point)
        {
            EnsureCreatorMission();
            // Chapter and mission numbers never go below 1; the plus buttons set no upper limit
            // here.
            if (new Rect(920f, 164f, 34f, 30f).Contains(point)) { creatorMission.Chapter = Mathf.Max(1, creatorMission.Chapter - 1); return; }
            if (new Rect(1008f, 164f, 34f, 30f).Contains(point)) { creatorMission.Chapter++; return; }
            if (new Rect(1128f, 164f, 34f, 30f).Contains(point)) { creatorMission.Mission = Mathf.Max(1, creatorMission.Mission - 1); return; }
            if (new Rect(1216f, 164f, 34f, 30f).Contains(point)) { creatorMission.Mission++; return; }
            // Each German/English pair of boxes sits side by side, at x 828 and x 1045.
            if (new Rect(828f, 214f, 205f, 32f).Contains(point)) { OpenCreatorTextEditor(CreatorTextField.TitleGerman); return; }
            if (new Rect(1045f, 214f, 205f, 32f).Contains(point)) { OpenCreatorTextEditor(CreatorTextField.TitleEnglish); return; }
            if (new Rect(828f, 276f, 205f, 82f).Contains(point)) { OpenCreatorTextEditor(CreatorTextField.BriefingGerman); return; }
            if (new Rect(1045f, 276f, 205f, 82f).Contains(point)) { OpenCreatorTextEditor(CreatorTextField.BriefingEnglish); return; }
            if (new Rect(828f, 388f, 205f, 82f).Contains(point)) { OpenCreatorTextEditor(CreatorTextField.ObjectivesGerman); return; }
            if (new Rect(1045f, 388f, 205f, 82f).Contains(point)) { OpenCreatorTextEditor(CreatorTextField.ObjectivesEnglish); return; }
            if (new Rect(828f, 498f, 205f, 34f).Contains(point)) { OpenCreatorTextEditor(CreatorTextField.StatusGerman); return; }
            if (new Rect(1045f, 498f, 205f, 34f).Contains(point)) { OpenCreatorTextEditor(CreatorTextField.StatusEnglish); return; }
            if (new Rect(828f, 554f, 270f, 26f).Contains(point)) { OpenCreatorTextEditor(CreatorTextField.TriggerNotes); return; }
            // Opening the objective summary clears the active text field and scrolls the summary
            // back to the top.
            if (new Rect(1108f, 554f, 142f, 26f).Contains(point))
            {
                creatorTextField = CreatorTextField.None;
                creatorObjectiveSummaryScroll = Vector2.zero;
                creatorObjectiveSummaryOpen = true;
                PlayUi();
                return;
            }
        }

        private void UpdateMapCreatorStoryTabInput(Vector2 point)
        {
            EnsureCreatorMission();
            // The upper pair of cards edits the chapter story and the lower pair edits the mission
            // story; the second argument tells these apart.
            if (new Rect(828f, 180f, 205f, 135f).Contains(point)) { HandleCreatorStoryCardClick(CreatorTextField.ChapterStoryGerman, true, true); return; }
            if (new Rect(1045f, 180f, 205f, 135f).Contains(point)) { HandleCreatorStoryCardClick(CreatorTextField.ChapterStoryEnglish, true, false); return; }
            if (new Rect(828f, 355f, 205f, 135f).Contains(point)) { HandleCreatorStoryCardClick(CreatorTextField.StoryGerman, false, true); return; }
            if (new Rect(1045f, 355f, 205f, 135f).Contains(point)) { HandleCreatorStoryCardClick(CreatorTextField.StoryEnglish, false, false); return; }
            if (new Rect(828f, 524f, 422f, 38f).Contains(point)) { OpenCreatorCharacterLibrary(); return; }
        }

        /// <summary>
        /// A single click makes the card's field active with the cursor at the end of its text. A
        /// second click on the same card within 0.48 s of unscaled time opens the full story
        /// editor.
        /// </summary>
        private void HandleCreatorStoryCardClick(CreatorTextField field, bool chapterStory, bool german)
        {
            // Adding 100 to the field value gives each card its own id for the last-click tracking
            // that the double-click test reads.
            int controlIndex = 100 + (int)field;
            bool doubleClick = creatorLastClickIndex == controlIndex && Time.unscaledTime - creatorLastClickAt <= 0.48f;
            creatorLastClickIndex = controlIndex;
            creatorLastClickAt = Time.unscaledTime;
            creatorTextField = field;
            creatorTextCursor = GetCreatorText(field).Length;
            if (doubleClick) OpenCreatorStoryEditor(chapterStory, german);
            PlayUi();
        }
        /// <summary>
        /// Cells are numbered row * Columns + column; for example, row 2, column 3 on a 10-column
        /// map is 23. Repeating the last painted number is skipped, so a drag applies the tool only
        /// once per cell until mapCreatorLastPaintedCell is reset to -1.
        /// </summary>
        private void PaintMapCreatorCellAt(Vector2 point, bool playFeedback)
        {
            if (!TryGetMapCreatorCell(point, out int row, out int column)) return;
            int paintedCell = row * model.Columns + column;
            if (paintedCell == mapCreatorLastPaintedCell) return;
            mapCreatorLastPaintedCell = paintedCell;
            ApplyMapCreatorTool(row, column, playFeedback);
        }
        /// <summary>
        /// Clears every layer of the cell: terrain, tile graphic, rotation, boost, special, special
        /// settings and the unit on the board. It also ends any drag in progress.
        /// </summary>
        private void EraseMapCreatorCell(int row, int column)
        {
            model.Terrain[row, column] = TerrainType.None;
            model.TerrainTiles[row, column] = string.Empty;
            model.TerrainTileRotations[row, column] = 0;
            model.Boosts[row, column] = BoostType.None;
            model.Specials[row, column] = SpecialTileType.None;
            model.SpecialSettings[row, column] = null;
            model.Board[row, column] = null;
            mapCreatorPainting = false;
            mapCreatorLastPaintedCell = -1;
            mapCreatorMessage = Localization.T($"Feld {row + 1}/{column + 1} gelöscht", $"Cell {row + 1}/{column + 1} erased");
            PlayUi();
        }
        /// <summary>
        /// Maps a screen point to a cell by flooring its offset from the origin divided by the
        /// stride. For example, with origin.x 100, a cell size of 40 and a gap of 2, x 183 gives
        /// column 1, but cell 1 spans 142 to 182, so a click in the gap returns false.
        /// </summary>
        private bool TryGetMapCreatorCell(Vector2 point, out int row, out int column)
        {
            Rect area = new Rect(24f, 80f, 766f, 616f);
            float cellSize;
            float gap;
            float width;
            float height;
            Vector2 origin;
            GetMapCreatorLayout(area, out origin, out cellSize, out gap, out width, out height);
            float stride = cellSize + gap;
            column = Mathf.FloorToInt((point.x - origin.x) / stride);
            row = Mathf.FloorToInt((point.y - origin.y) / stride);
            // Points outside the viewport are rejected even if they fall on a cell that has been
            // panned out of view. Points left of or above the origin give negative indices and are
            // rejected too.
            if (!area.Contains(point) || row < 0 || row >= model.Rows || column < 0 || column >= model.Columns) return false;
            return new Rect(origin.x + column * stride, origin.y + row * stride, cellSize, cellSize).Contains(point);
        }
        /// <summary>
        /// The base size is the largest whole cell size that fits every column and row, with 2 px
        /// gaps, at zoom 1, and never less than 12. For 10 columns and 8 rows, (766-18)/10 = 74.8
        /// and (616-14)/8 = 75.25, so the base size is 74. Zoom scales both the cell size and the
        /// gap.
        /// </summary>
        private void GetMapCreatorLayout(Rect area, out Vector2 origin, out float cellSize, out float gap, out float width, out float height)
        {
            float baseSize = Mathf.Floor(Mathf.Min((area.width - 2f * (model.Columns - 1)) / model.Columns, (area.height - 2f * (model.Rows - 1)) / model.Rows));
            baseSize = Mathf.Max(12f, baseSize);
            cellSize = baseSize * mapCreatorZoom;
            gap = 2f * mapCreatorZoom;
            width = model.Columns * cellSize + (model.Columns - 1) * gap;
            height = model.Rows * cellSize + (model.Rows - 1) * gap;
            // Pan is clamped here as a side effect, so every caller that computes the layout also
            // keeps mapCreatorPan inside its limits.
            ClampMapCreatorPan(area, width, height);
            // The grid is centered in the area first, and then the pan is added to that centered
            // position.
            origin = new Vector2(area.x + (area.width - width) * 0.5f + mapCreatorPan.x, area.y + (area.height - height) * 0.5f + mapCreatorPan.y);
        }
        /// <summary>
        /// Records the focus point in cell units, applies the clamped zoom, lays the grid out
        /// again, and shifts the pan so the same cell position sits under the focus again.
        /// </summary>
        private void SetMapCreatorZoom(float value, Vector2 focus)
        {
            Rect area = new Rect(24f, 80f, 766f, 616f);
            float cellSize;
            float gap;
            float width;
            float height;
            Vector2 origin;
            GetMapCreatorLayout(area, out origin, out cellSize, out gap, out width, out height);
            float stride = cellSize + gap;
            // The stride guard avoids dividing by a near-zero cell size.
            Vector2 cellFocus = stride > 0.01f ? (focus - origin) / stride : Vector2.zero;
            mapCreatorZoom = Mathf.Clamp(value, 0.65f, GetMapCreatorMaximumZoom(area));
            GetMapCreatorLayout(area, out origin, out cellSize, out gap, out width, out height);
            mapCreatorPan += focus - (origin + cellFocus * (cellSize + gap));
            ClampMapCreatorPan(area);
        }
        /// <summary>
        /// Caps the zoom so that at least three cells, each counted with a 2 px gap, still fit
        /// across the viewport. With a base size of 74, the stride is 76; 766/228 = 3.36 and
        /// 616/228 = 2.70, so the cap is 2.70. The cap is never below 1.
        /// </summary>
        private float GetMapCreatorMaximumZoom(Rect area)
        {
            float baseSize = Mathf.Max(12f, Mathf.Floor(Mathf.Min((area.width - 2f * (model.Columns - 1)) / model.Columns, (area.height - 2f * (model.Rows - 1)) / model.Rows))) + 2f;
            float byWidth = area.width / (3f * baseSize);
            float byHeight = area.height / (3f * baseSize);
            return Mathf.Max(1f, Mathf.Min(byWidth, byHeight));
        }
        /// <summary>
        /// Finds the grid's width and height at the current zoom with the same formula as
        /// GetMapCreatorLayout, for callers that have no layout at hand.
        /// </summary>
        private void ClampMapCreatorPan(Rect area)
        {
            float baseSize = Mathf.Max(12f, Mathf.Floor(Mathf.Min((area.width - 2f * (model.Columns - 1)) / model.Columns, (area.height - 2f * (model.Rows - 1)) / model.Rows)));
            float gap = 2f * mapCreatorZoom;
            float width = model.Columns * baseSize * mapCreatorZoom + (model.Columns - 1) * gap;
            float height = model.Rows * baseSize * mapCreatorZoom + (model.Rows - 1) * gap;
            ClampMapCreatorPan(area, width, height);
        }
        /// <summary>
        /// The pan may move at most half of the grid's overflow in each direction. A grid 1000 px
        /// wide in a 766 px area allows plus or minus 117; a grid that fits keeps a pan of 0 and
        /// stays centered.
        /// </summary>
        private void ClampMapCreatorPan(Rect area, float width, float height)
        {
            float maximumX = Mathf.Max(0f, (width - area.width) * 0.5f);
            float maximumY = Mathf.Max(0f, (height - area.height) * 0.5f);
            mapCreatorPan.x = maximumX <= 0f ? 0f : Mathf.Clamp(mapCreatorPan.x, -maximumX, maximumX);
            mapCreatorPan.y = maximumY <= 0f ? 0f : Mathf.Clamp(mapCreatorPan.y, -maximumY, maximumY);
        }
        /// <summary>
        /// Resetting the view also drops the tile selection, so R has nothing to rotate until a
        /// tile is selected again.
        /// </summary>
        private void ResetMapCreatorView()
        {
            mapCreatorZoom = 1f;
            mapCreatorPan = Vector2.zero;
            mapCreatorHasSelectedTile = false;
            mapCreatorMessage = Localization.T("Kartenansicht zurückgesetzt", "Map view reset");
        }
        /// <summary>
        /// The grid is drawn into the same (24, 80, 766, 616) area that the input routines use for
        /// hit-testing.
        /// </summary>
        private void DrawMapCreator()
        {
            DrawChamferedFrame(new Rect(12f, 10f, 1256f, 50f), new Color32(3, 18, 30, 255), new Color32(27, 117, 158, 255), 4f, 10f);
            boardUnitNameStyle.normal.textColor = Orange;
            GUI.Label(new Rect(30f, 13f, 500f, 42f), "LEVEL / MAP CREATOR", boardUnitNameStyle);
            GUI.Label(new Rect(530f, 15f, 720f, 38f), Localization.T("Karte, Mission und Story bearbeiten", "Edit map, mission and story"), controlHintStyle);

            DrawChamferedFrame(new Rect(12f, 68f, 790f, 640f), new Color32(3, 15, 25, 255), new Color32(20, 78, 108, 255), 4f, 10f);
            DrawMapCreatorGrid(new Rect(24f, 80f, 766f, 616f));
            DrawChamferedFrame(new Rect(812f, 68f, 456f, 640f), new Color32(3, 17, 28, 255), new Color32(20, 78, 108, 255), 4f, 10f);

            DrawMapCreatorToolButton(new Rect(828f, 78f, 132f, 32f), "MAP", mapCreatorTab == MapCreatorTab.Map);
            DrawMapCreatorToolButton(new Rect(970f, 78f, 132f, 32f), "MISSION", mapCreatorTab == MapCreatorTab.Mission);
            DrawMapCreatorToolButton(new Rect(1112f, 78f, 138f, 32f), "STORY", mapCreatorTab == MapCreatorTab.Story);
            GUI.Label(new Rect(828f, 120f, 88f, 32f), Localization.T("NAME", "NAME"), popupLabelStyle);
            DrawCreatorTextBox(new Rect(920f, 120f, 330f, 32f), CreatorTextField.Name, mapCreatorName, false);

            // Any tab value other than Map or Mission draws the story tab.
            if (mapCreatorTab == MapCreatorTab.Map) DrawMapCreatorMapTab();
            else if (mapCreatorTab == MapCreatorTab.Mission) DrawMapCreatorMissionTab();
            else DrawMapCreatorStoryTab();

            GUI.Button(new Rect(828f, 592f, 132f, 38f), Localization.T("SPEICHERN", "SAVE"), difficultyButtonStyle);
            GUI.Button(new Rect(970f, 592f, 132f, 38f), Localization.T("BIBLIOTHEK", "LIBRARY"), difficultyButtonStyle);
            GUI.Button(new Rect(1112f, 592f, 138f, 38f), creatingAdminQuickMatchTest ? "QUICK MATCH" : Localization.T("TESTEN", "TEST"), difficultySelectedStyle);
            GUI.Button(new Rect(828f, 640f, 132f, 38f), Localization.T("ZURÜCK", "BACK"), difficultyButtonStyle);
            GUI.Label(new Rect(970f, 638f, 280f, 42f), mapCreatorMessage, controlHintStyle);
            // The checks run in a fixed order, and only the first open popup is drawn in a frame.
            if (creatorSpecialSettingsOpen) DrawCreatorSpecialSettingsPopup();
            else if (creatorOfficerSettingsOpen) DrawCreatorOfficerSettingsPopup();
            else if (creatorOfficerLibraryOpen) DrawCreatorOfficerLibraryPopup();
            else if (creatorObjectiveSummaryOpen) DrawCreatorObjectiveSummaryPopup();
            else if (creatorDeleteConfirmationOpen) DrawCreatorDeleteConfirmationPopup();
            else if (creatorSaveConfirmationOpen) DrawCreatorSaveConfirmationPopup();
            else if (creatorTextEditorOpen) DrawCreatorTextEditorPopup();
            else if (creatorStoryEditorOpen) DrawCreatorStoryEditorPopup();
            else if (creatorLibraryOpen) DrawCreatorLibraryPopup();
            else if (creatorCharacterLibraryOpen) DrawCreatorCharacterLibraryPopup();
        }

    }
}
