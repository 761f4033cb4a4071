/*
 * Runs the factory production popup, where the player queues a unit at a factory cell or cancels
 * the current order, and maps pointer input into design-space coordinates and board cells. It also
 * draws a fallback main menu, handles the sound popup, saves options and restores a saved match
 * against the computer. Each Draw method and its Update*Input counterpart repeat the same
 * hard-coded rectangles, so a layout change has to be made in both. The sound popup edits draft
 * copies of the audio settings and previews them on the audio sources. Applying copies the drafts
 * back and saves them, and closing without applying reapplies the live values.
 */
using System;
using System.IO;
using Unity.Netcode;
using Unity.Services.CloudCode;
using Unity.Services.CloudSave;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Models;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Reads the order state of factoryProductionCell and draws one of two layouts: the running
        /// order with cancel and close buttons, or a three-column grid of producible units with a
        /// cancel button. Buttons here only draw; presses are resolved in
        /// UpdateFactoryProductionPopupInput against identical rectangles.
        /// </summary>
        private void DrawFactoryProductionPopup()
        {
            // A translucent overlay over the whole design canvas dims the board behind the popup.
            DrawSolidRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.78f));

            Rect window = new Rect(210f, 82f, 860f, 570f);
            int row = factoryProductionCell.Row;
            int column = factoryProductionCell.Col;
            Color accent = FactoryAccent(row, column);
            // For a factory with no player access setting, the owner falls back to the side whose
            // turn it is, so portraits use that side's army colours.
            Player owner = FactoryOwner(row, column, model.Turn);
            DrawSignalWindowFrame(window, new Color32(3, 17, 29, 255));
            DrawChamferedFrame(new Rect(218f, 90f, 844f, 554f), new Color32(4, 21, 34, 255), accent, 2f, 10f);
            DrawSolidRect(new Rect(250f, 184f, 780f, 2f), new Color(accent.r, accent.g, accent.b, 0.70f));

            // The title style is shared with other labels, so its colour is saved before tinting
            // and restored right after.
            Color previousTitleColor = popupTitleStyle.normal.textColor;
            popupTitleStyle.normal.textColor = accent;
            GUI.Label(new Rect(250f, 104f, 780f, 45f), Localization.T("FABRIK · PRODUKTION", "FACTORY · PRODUCTION"), popupTitleStyle);
            popupTitleStyle.normal.textColor = previousTitleColor;
            GUI.Label(new Rect(250f, 148f, 780f, 32f),
                Localization.T("Wähle die nächste Einheit. Die Zeit zählt nur bei deinen eigenen beginnenden Zügen.", "Choose the next unit. Time advances only when your own turns begin."),
                controlHintStyle);

            // This branch draws the current order and returns early so the selection grid is never
            // drawn on top of it. Its button rectangles match cancelRect and closeRect in the
            // input handler.
            if (model.FactoryHasOrder[row, column])
            {
                UnitType producing = model.FactoryOrderUnit[row, column];
                int remaining = model.FactoryTurnsRemaining[row, column];
                DrawChamferedFrame(new Rect(315f, 205f, 650f, 154f), new Color32(5, 28, 43, 255), accent, 3f, 9f);
                DrawFactoryUnitPortrait(new Rect(332f, 221f, 122f, 122f), producing, model.FactoryOrderOwner[row, column], accent);
                Color previousNameColor = boardUnitNameStyle.normal.textColor;
                boardUnitNameStyle.normal.textColor = accent;
                GUI.Label(new Rect(478f, 220f, 458f, 48f), Localization.T("IN PRODUKTION · " + Localization.UnitName(producing).ToUpperInvariant(), "IN PRODUCTION · " + Localization.UnitName(producing).ToUpperInvariant()), boardUnitNameStyle);
                boardUnitNameStyle.normal.textColor = previousNameColor;
                // A count of zero means the unit is finished and waiting for the factory tile to
                // be cleared. With 2 remaining, the English text reads "2 OWN TURNS REMAINING".
                string status = remaining > 0
                    ? Localization.T($"NOCH {remaining} EIGENE ZÜGE", $"{remaining} OWN TURNS REMAINING")
                    : Localization.T("BEREIT · FABRIKFELD FREIMACHEN", "READY · CLEAR THE FACTORY TILE");
                Rect statusRect = new Rect(478f, 282f, 430f, 56f);
                DrawChamferedFrame(statusRect, new Color32(8, 42, 59, 255), accent, 2f, 5f);
                GUI.Label(statusRect, status, popupChoiceStyle);

                DrawFactoryActionButton(new Rect(315f, 405f, 300f, 64f), Localization.T("PRODUKTION ABBRECHEN", "CANCEL PRODUCTION"), accent);
                DrawFactoryActionButton(new Rect(665f, 405f, 300f, 64f), Localization.T("SCHLIESSEN", "CLOSE"), accent);
                return;
            }

            // Index i goes to grid row i / 3 and column i % 3. For example, index 4 is row 1,
            // column 1, at x = 250 + 260 = 510 and y = 205 + 135 = 340. The input loop uses the
            // same formula.
            for (int index = 0; index < FactoryProductionUnits.Length; index++)
            {
                UnitType unit = FactoryProductionUnits[index];
                int rowPosition = index / 3;
                int columnPosition = index % 3;
                Rect button = new Rect(250f + columnPosition * 260f, 205f + rowPosition * 135f, 240f, 112f);
                DrawChamferedFrame(button, new Color32(5, 27, 42, 255), accent, 2f, 7f);
                DrawFactoryUnitPortrait(new Rect(button.x + 10f, button.y + 10f, 92f, 92f), unit, owner, accent);
                Color previousUnitColor = popupLabelStyle.normal.textColor;
                popupLabelStyle.normal.textColor = accent;
                GUI.Label(new Rect(button.x + 112f, button.y + 10f, 118f, 42f), Localization.UnitName(unit).ToUpperInvariant(), popupLabelStyle);
                popupLabelStyle.normal.textColor = previousUnitColor;
                Rect timeRect = new Rect(button.x + 112f, button.y + 62f, 128f, 30f);
                DrawChamferedFrame(timeRect, new Color32(8, 43, 60, 255), accent, 2f, 4f);
                GUI.Label(timeRect,
                    Localization.T($"{ArchBattleModel.FactoryProductionTurns(unit)} ZÜGE", $"{ArchBattleModel.FactoryProductionTurns(unit)} TURNS"),
                    popupChoiceStyle);
                // The return value is ignored. The choice is read in
                // UpdateFactoryProductionPopupInput, which tests the same rectangle on a pointer
                // press.
                GUI.Button(button, GUIContent.none, menuHotspotStyle);
            }

            // This button closes the popup without queueing anything. It matches closeButton in
            // the input handler.
            DrawFactoryActionButton(new Rect(765f, 535f, 265f, 45f), Localization.T("ABBRECHEN", "CANCEL"), accent);
        }

        /// <summary>
        /// Draws a framed portrait inset by 6 units on each side, with army colours taken from the
        /// owner. If no texture exists for the unit, the unit's code is drawn as text instead.
        /// </summary>
        private void DrawFactoryUnitPortrait(Rect rect, UnitType unit, Player owner, Color accent)
        {
            DrawChamferedFrame(rect, new Color32(3, 19, 31, 255), accent, 2f, 6f);
            Texture2D texture = TextureFor(new UnitState(owner, unit));
            Rect inner = new Rect(rect.x + 6f, rect.y + 6f, rect.width - 12f, rect.height - 12f);
            if (texture != null)
            {
                GUI.DrawTexture(inner, ArmyColorTextureFor(new UnitState(owner, unit), texture), ScaleMode.ScaleToFit, true);
            }
            else
            {
                GUI.Label(inner, UnitRules.Code(unit), popupChoiceStyle);
            }
        }

        /// <summary>
        /// Draws an outer frame with the accent at 72 % alpha, an inner frame inset by 3 units, and
        /// then the label. The hotspot button's result is ignored, and clicks are detected by
        /// rectangle tests elsewhere.
        /// </summary>
        private void DrawFactoryActionButton(Rect rect, string text, Color accent)
        {
            DrawChamferedFrame(rect, new Color32(5, 29, 45, 255), new Color(accent.r, accent.g, accent.b, 0.72f), 3f, 7f);
            DrawChamferedFrame(new Rect(rect.x + 3f, rect.y + 3f, rect.width - 6f, rect.height - 6f), new Color32(6, 36, 53, 255), accent, 2f, 5f);
            GUI.Label(rect, text, popupActionStyle);
            GUI.Button(rect, GUIContent.none, menuHotspotStyle);
        }

        /// <summary>
        /// Player1 access maps to P1 and Player2 access maps to P2. Any other access value returns
        /// the caller's fallback.
        /// </summary>
        private Player FactoryOwner(int row, int column, Player fallback)
        {
            SpecialFactionAccess access = model.GetSpecialSettings(row, column).Access;
            if (access == SpecialFactionAccess.Player1)
            {
                return Player.P1;
            }

            if (access == SpecialFactionAccess.Player2)
            {
                return Player.P2;
            }

            return fallback;
        }

        /// <summary>
        /// The accent follows the same access rule as FactoryOwner: cyan for Player1, orange for
        /// Player2, and a fixed third colour for any other access.
        /// </summary>
        private Color FactoryAccent(int row, int column)
        {
            SpecialFactionAccess access = model.GetSpecialSettings(row, column).Access;
            if (access == SpecialFactionAccess.Player1)
            {
                return Cyan;
            }

            if (access == SpecialFactionAccess.Player2)
            {
                return Orange;
            }

            return new Color32(255, 211, 70, 255);
        }

        /// <summary>
        /// Acts only in a frame where a pointer was just pressed. With an order running, the cancel
        /// button executes CancelFactory and the close button closes; a press anywhere else leaves
        /// the popup open. With no order, a grid hit queues that unit.
        /// </summary>
        private void UpdateFactoryProductionPopupInput()
        {
            if (!TryGetPointerPress(out Vector2 point))
            {
                return;
            }

            int row = factoryProductionCell.Row;
            int column = factoryProductionCell.Col;
            if (model.FactoryHasOrder[row, column])
            {
                Rect cancelRect = new Rect(315f, 405f, 300f, 64f);
                if (cancelRect.Contains(point))
                {
                    // The status text changes only when the action succeeds, but the popup closes
                    // either way.
                    if (ExecuteMatchAction(MatchAction.Create(model, MatchActionType.CancelFactory, model.Turn, null, factoryProductionCell)).Success)
                    {
                        status = Localization.T("Fabrikproduktion abgebrochen.", "Factory production cancelled.");
                    }

                    CloseFactoryProductionPopup();
                    return;
                }

                Rect closeRect = new Rect(665f, 405f, 300f, 64f);
                if (closeRect.Contains(point))
                {
                    CloseFactoryProductionPopup();
                }
                return;
            }

            for (int index = 0; index < FactoryProductionUnits.Length; index++)
            {
                // Uses the same index-to-cell formula as the drawing loop, written inline. Both
                // must change together, or presses would land on the wrong unit.
                Rect button = new Rect(250f + (index % 3) * 260f, 205f + (index / 3) * 135f, 240f, 112f);
                if (!button.Contains(point))
                {
                    continue;
                }

                UnitType unit = FactoryProductionUnits[index];
                // Create receives null for its fourth argument here, and the chosen unit is
                // attached through UnitParameter before execution. The popup closes whether or not
                // the order was accepted.
                MatchAction action = MatchAction.Create(model, MatchActionType.QueueFactory, model.Turn, null, factoryProductionCell);
                action.UnitParameter = unit;
                if (ExecuteMatchAction(action).Success)
                {
                    status = Localization.T($"{Localization.UnitName(unit)} bestellt · {ArchBattleModel.FactoryProductionTurns(unit)} eigene Züge.",
                        $"{Localization.UnitName(unit)} ordered · {ArchBattleModel.FactoryProductionTurns(unit)} own turns.");
                }
                CloseFactoryProductionPopup();
                return;
            }

            // A press that hits no unit button and misses this rectangle does nothing, so the
            // popup stays open.
            Rect closeButton = new Rect(765f, 535f, 265f, 45f);
            if (closeButton.Contains(point))
            {
                CloseFactoryProductionPopup();
            }
        }

        /// <summary>
        /// Besides hiding the popup, this resets boardPointerDown, so board input does not continue
        /// a press state from before the popup. It then plays the UI sound.
        /// </summary>
        private void CloseFactoryProductionPopup()
        {
            factoryProductionPopupOpen = false;
            boardPointerDown = false;
            PlayUi();
        }

        /// <summary>
        /// Draws an outer frame with a fixed grey-blue edge and an inner frame in the accent, inset
        /// by 4 units. The text colour of popupActionStyle is set and not restored, so later users
        /// of that style inherit it.
        /// </summary>
        private void DrawConfirmButton(Rect rect, string text, Color accent)
        {
            DrawChamferedFrame(rect, new Color32(5, 29, 45, 255), new Color32(30, 55, 69, 255), 4f, 10f);
            DrawChamferedFrame(new Rect(rect.x + 4f, rect.y + 4f, rect.width - 8f, rect.height - 8f), new Color32(6, 31, 47, 255), accent, 2f, 7f);
            popupActionStyle.normal.textColor = new Color32(255, 235, 185, 255);
            GUI.Label(rect, text, popupActionStyle);
        }

        /// <summary>
        /// The PvP popup button style is drawn as a label, so it only paints a background and takes
        /// no clicks. The text is then drawn over it in the warm confirm colour.
        /// </summary>
        private void DrawGraphicConfirmButton(Rect rect, string text)
        {
            GUI.Label(rect, GUIContent.none, GetPvpPopupButtonStyle());
            popupActionStyle.normal.textColor = new Color32(255, 235, 185, 255);
            GUI.Label(rect, text, popupActionStyle);
        }

        /// <summary>
        /// Converts a design-space point to a board cell. The point is floor-divided by the step
        /// (cell plus gap), checked against the viewport, shifted by the story view offset and
        /// checked against the model. A final test rejects points in the gaps. Example: origin x
        /// 100, cell 60, gap 5 give a step of 65. x = 230 gives column 2 (cell 230–290, hit). x =
        /// 228 gives column 1 (cell 165–225), which misses, so the result is false.
        /// </summary>
        private bool TryGetBoardCell(Vector2 point, out int row, out int col)
        {
            GetBoardLayout(out int visibleRows, out int visibleColumns, out _, out _, out float gap, out float cellSize, out Vector2 gridOrigin);
            float step = cellSize + gap;
            int screenColumn = Mathf.FloorToInt((point.x - gridOrigin.x) / step);
            int screenRow = Mathf.FloorToInt((point.y - gridOrigin.y) / step);
            if (screenRow < 0 || screenRow >= visibleRows || screenColumn < 0 || screenColumn >= visibleColumns)
            {
                row = -1;
                col = -1;
                return false;
            }

            // From here on, a false result still leaves row and col set to the computed board
            // cell, not to -1.
            row = screenRow + storyViewRow;
            col = screenColumn + storyViewColumn;
            if (!model.IsInside(new GridPos(row, col)))
            {
                return false;
            }

            Rect cell = new Rect(gridOrigin.x + screenColumn * step, gridOrigin.y + screenRow * step, cellSize, cellSize);
            return cell.Contains(point);
        }

        /// <summary>
        /// The gap is 3 for more than 7 visible columns and 5 otherwise. The cell size is the
        /// smaller of the width fit and the height fit, so square cells fit both ways, and the grid
        /// is centred in the board area. Example: extent 700, height 600, 8×8 viewport, gap 3.
        /// Width fit is (700 − 21) / 8 = 84.875 and height fit is (600 − 21) / 8 = 72.375. The cell
        /// is 72.375, the grid is 600 wide, and the origin x is CurrentBoardX + 50.
        /// </summary>
        private void GetBoardLayout(out int visibleRows, out int visibleColumns, out int firstRow, out int firstColumn,
            out float gap, out float cellSize, out Vector2 gridOrigin)
        {
            visibleRows = StoryViewportRows;
            visibleColumns = StoryViewportColumns;
            firstRow = storyViewRow;
            firstColumn = storyViewColumn;
            gap = visibleColumns > 7 ? 3f : 5f;
            cellSize = Mathf.Min((CurrentBoardExtent - gap * (visibleColumns - 1)) / visibleColumns,
                (CurrentBoardHeight - gap * (visibleRows - 1)) / visibleRows);
            float gridWidth = visibleColumns * cellSize + (visibleColumns - 1) * gap;
            float gridHeight = visibleRows * cellSize + (visibleRows - 1) * gap;
            gridOrigin = new Vector2(CurrentBoardX + (CurrentBoardExtent - gridWidth) * 0.5f,
                BoardY + (CurrentBoardHeight - gridHeight) * 0.5f);
        }

        /// <summary>
        /// The landscape layout needs the backdrop to be loaded and a screen at least as wide as it
        /// is tall. A square screen counts as landscape.
        /// </summary>
        private bool UseLandscapeMenu => menuLandscapeBackdrop != null && Screen.width >= Screen.height;

        private Rect GraphicMenuRect()
        {
            if (UseLandscapeMenu)
            {
                return new Rect(0f, 0f, DesignWidth, DesignHeight);
            }

            // In portrait, the menu is a fixed-width column centred horizontally at full design
            // height.
            const float width = 470.715666f;
            return new Rect((DesignWidth - width) * 0.5f, 0f, width, DesignHeight);
        }

        /// <summary>
        /// Top, left, width and height are percentages of the menu rect, so one layout scales to
        /// both menu shapes.
        /// </summary>
        private static Rect MenuRect(Rect menuRect, float top, float left, float width, float height)
        {
            return new Rect(
                menuRect.x + menuRect.width * left / 100f,
                menuRect.y + menuRect.height * top / 100f,
                menuRect.width * width / 100f,
                menuRect.height * height / 100f);
        }

        /// <summary>
        /// The mouse is checked first. Without a mouse press, the first touch pressed this frame,
        /// in touch order, is used. Only one point is reported per frame, already converted to
        /// design coordinates.
        /// </summary>
        private bool TryGetPointerPress(out Vector2 point)
        {
            Mouse mouse = Mouse.current;
            if (mouse?.leftButton.wasPressedThisFrame == true)
            {
                point = ScreenToDesign(mouse.position.ReadValue());
                return true;
            }

            Touchscreen touchscreen = Touchscreen.current;
            if (touchscreen != null)
            {
                foreach (TouchControl touch in touchscreen.touches)
                {
                    if (touch.press.wasPressedThisFrame)
                    {
                        point = ScreenToDesign(touch.position.ReadValue());
                        return true;
                    }
                }
            }

            point = default;
            return false;
        }

        /// <summary>
        /// Same order and rules as TryGetPointerPress, but for buttons or touches released this
        /// frame.
        /// </summary>
        private bool TryGetPointerRelease(out Vector2 point)
        {
            Mouse mouse = Mouse.current;
            if (mouse?.leftButton.wasReleasedThisFrame == true)
            {
                point = ScreenToDesign(mouse.position.ReadValue());
                return true;
            }

            Touchscreen touchscreen = Touchscreen.current;
            if (touchscreen != null)
            {
                foreach (TouchControl touch in touchscreen.touches)
                {
                    if (touch.press.wasReleasedThisFrame)
                    {
                        point = ScreenToDesign(touch.position.ReadValue());
                        return true;
                    }
                }
            }

            point = default;
            return false;
        }

        /// <summary>
        /// Fits the design canvas into the safe area with one uniform scale, floored at 0.01 so it
        /// never reaches zero. Screen.safeArea has a bottom-left origin, so Screen.height − yMax
        /// converts its top edge to GUI space. Example: a full-screen 2400×1080 safe area and a
        /// 1280×720 design give scale min(1.875, 1.5) = 1.5, a 1920-wide canvas and an x offset of
        /// 240.
        /// </summary>
        private void UpdateGuiTransform()
        {
            Rect safe = Screen.safeArea;
            if (safe.width <= 0f || safe.height <= 0f)
            {
                safe = new Rect(0f, 0f, Screen.width, Screen.height);
            }
            guiScale = Mathf.Max(0.01f, Mathf.Min(safe.width / DesignWidth, safe.height / DesignHeight));
            float safeGuiTop = Screen.height - safe.yMax;
            guiOffset = new Vector2(safe.xMin + (safe.width - DesignWidth * guiScale) * 0.5f,
                safeGuiTop + (safe.height - DesignHeight * guiScale) * 0.5f);
        }

        /// <summary>
        /// Each row lowers top by 68, with 82 before the start button. The toggles change settings
        /// only in memory and do not call SaveOptions themselves.
        /// </summary>
        private void DrawFallbackMenu()
        {
            DrawSignalWindowFrame(new Rect(350f, 35f, 580f, 650f), new Color32(12, 26, 40, 245));
            DrawBrandTitle(new Rect(390f, 55f, 500f, 70f), TextAnchor.MiddleCenter);
            GUI.Label(new Rect(390f, 120f, 500f, 36f), Localization.T("Taktik auf dem Raster. Entscheidung in der Arena.", "Tactics on the board. Action in the arena."), subtitleStyle);
            float top = 182f;
            ToggleRow(top, Localization.T("MODUS", "MODE"), versusComputer ? Localization.T("TRAINING", "TRAINING") : Localization.T("SPIELER vs SPIELER", "PLAYER vs PLAYER"), () => versusComputer = !versusComputer); top += 68f;
            if (GUI.Button(new Rect(390f, top, 240f, 52f), ChatAgeEligible ? "CHAT" : Localization.T("CHAT AB 16", "CHAT 16+"), buttonStyle))
            {
                OpenChatPopup();
            }
            if (GUI.Button(new Rect(640f, top, 250f, 52f), AudioEnabled ? Localization.T("SOUND: AN", "SOUND: ON") : Localization.T("SOUND: AUS", "SOUND: OFF"), buttonStyle))
            {
                PlaySoundMenuUi();
                OpenSoundPopup();
            }
            top += 68f;
            ToggleRow(top, "ARENA FIGHT", arenaOn ? "AN" : "AUS", () => arenaOn = !arenaOn); top += 68f;
            // arenaSpeed % 3 + 1 cycles through 1 → 2 → 3 → 1. For 3, 3 % 3 = 0, so it wraps to 1.
            ToggleRow(top, "ARENA SPEED", arenaSpeed == 1 ? "LANGSAM" : arenaSpeed == 2 ? "MITTEL" : "SCHNELL", () => arenaSpeed = arenaSpeed % 3 + 1); top += 68f;
            ToggleRow(top, Localization.T("KARTE", "MAP"), randomMap ? Localization.T("ZUFALL", "RANDOM") : "STANDARD", () => randomMap = !randomMap); top += 82f;
            if (GUI.Button(new Rect(430f, top, 420f, 62f), Localization.T("SPIEL STARTEN", "START GAME"), buttonStyle))
            {
                OpenMatchSetup();
            }
            if (GUI.Button(new Rect(430f, top + 78f, 200f, 46f), Localization.T("ANLEITUNG", "HOW TO PLAY"), buttonStyle))
            {
                screen = ScreenMode.Help;
            }
            if (GUI.Button(new Rect(650f, top + 78f, 200f, 46f), Localization.T("BEENDEN", "EXIT"), buttonStyle))
            {
                Application.Quit();
            }
            DrawStoryMenuArea();
            DrawAdminMenuEntry();
            DrawBuildMenuVisibilityToggles();
        }

        /// <summary>
        /// The click sound plays before the change callback runs, so it is heard even if the change
        /// switches screens.
        /// </summary>
        private void ToggleRow(float y, string label, string value, Action change)
        {
            GUI.Label(new Rect(410f, y, 210f, 52f), label, labelStyle);
            if (GUI.Button(new Rect(640f, y, 250f, 52f), value, buttonStyle))
            {
                PlayMainMenuUi();
                change();
            }
        }

        /// <summary>
        /// Speech is not counted, so audio reads as off when music and effects are both off, even
        /// with speech on.
        /// </summary>
        private bool AudioEnabled => musicOn || sfxOn;

        /// <summary>
        /// Copies the live settings into drafts so that the popup can be cancelled. No speech
        /// volume is drafted.
        /// </summary>
        private void OpenSoundPopup()
        {
            draftMusicOn = musicOn;
            draftSfxOn = sfxOn;
            draftSpeechOn = speechOn;
            draftMusicVolume = musicVolume;
            draftSfxVolume = sfxVolume;
            soundPopupOpen = true;
        }

        /// <summary>
        /// Widens the hit area by 12 units left and right, 16 above and 12 below, so a slightly
        /// missed touch still grabs the slider.
        /// </summary>
        private static Rect ExpandedSliderRect(Rect rect)
        {
            return new Rect(rect.x - 12f, rect.y - 16f, rect.width + 24f, rect.height + 28f);
        }

        /// <summary>
        /// Example: a track at x 100 with width 200 and a pointer at 150 give 0.25. Pointers in the
        /// widened margin clamp to 0 or 1.
        /// </summary>
        private static float SliderValue(Rect rect, float pointerX)
        {
            return Mathf.Clamp01((pointerX - rect.x) / rect.width);
        }

        /// <summary>
        /// Unlike the press and release helpers, this reports a pointer for every frame it is held
        /// down, which lets the sliders follow a drag.
        /// </summary>
        private bool TryGetHeldPointer(out Vector2 point)
        {
            Mouse mouse = Mouse.current;
            if (mouse?.leftButton.isPressed == true)
            {
                point = ScreenToDesign(mouse.position.ReadValue());
                return true;
            }

            Touchscreen touchscreen = Touchscreen.current;
            if (touchscreen != null)
            {
                foreach (TouchControl touch in touchscreen.touches)
                {
                    if (touch.press.isPressed)
                    {
                        point = ScreenToDesign(touch.position.ReadValue());
                        return true;
                    }
                }
            }

            point = default;
            return false;
        }

        /// <summary>
        /// Commits the drafts, closes the popup, pushes the values to the audio sources and saves
        /// to PlayerPrefs. SaveOptions writes every option, including the menu settings.
        /// </summary>
        private void ApplySoundPopup()
        {
            musicOn = draftMusicOn;
            sfxOn = draftSfxOn;
            speechOn = draftSpeechOn;
            musicVolume = draftMusicVolume;
            sfxVolume = draftSfxVolume;
            soundPopupOpen = false;
            ApplyAudioSettings();
            SaveOptions();
            PlayUi();
        }

        /// <summary>
        /// Cancelling drops the drafts. ApplyAudioSettings then restores the live volumes and music
        /// state and undoes any preview.
        /// </summary>
        private void CloseSoundPopup(bool apply)
        {
            if (apply)
            {
                ApplySoundPopup();
                return;
            }

            soundPopupOpen = false;
            ApplyAudioSettings();
            PlayUi();
        }

        private void UpdateSoundPopupInput()
        {
            // The sliders follow the held pointer, so a tap sets the volume and a drag slides it.
            if (TryGetHeldPointer(out Vector2 held))
            {
                // The music slider is tested first, so it wins where the two widened areas
                // overlap. In the frame of a press, the pointer also counts as held, so the slider
                // moves before the buttons are checked.
                if (ExpandedSliderRect(SoundMusicSliderRect).Contains(held))
                {
                    draftMusicVolume = SliderValue(SoundMusicSliderRect, held.x);
                    PreviewAudioSettings();
                }
                else if (ExpandedSliderRect(SoundSfxSliderRect).Contains(held))
                {
                    draftSfxVolume = SliderValue(SoundSfxSliderRect, held.x);
                    PreviewAudioSettings();
                }
            }

            if (!TryGetPointerPress(out Vector2 point)) return;

            if (SoundApplyRect.Contains(point)) CloseSoundPopup(true);
            else if (SoundCloseRect.Contains(point)) CloseSoundPopup(false);
            else if (SoundMusicOnRect.Contains(point) || SoundMusicOffRect.Contains(point))
            {
                // One branch handles both buttons, and the draft becomes true only if the On
                // rectangle was hit. Only the music toggle previews, since it starts or stops the
                // music.
                draftMusicOn = SoundMusicOnRect.Contains(point);
                PreviewAudioSettings();
                PlaySoundMenuUi();
            }
            else if (SoundSfxOnRect.Contains(point) || SoundSfxOffRect.Contains(point))
            {
                draftSfxOn = SoundSfxOnRect.Contains(point);
                PlaySoundMenuUi();
            }
            else if (SoundSpeechOnRect.Contains(point) || SoundSpeechOffRect.Contains(point))
            {
                draftSpeechOn = SoundSpeechOnRect.Contains(point);
                PlaySoundMenuUi();
            }
        }

        /// <summary>
        /// Applies the draft volumes to both sources right away. Play is called only when a clip is
        /// assigned and not already playing, so a preview never restarts the track.
        /// </summary>
        private void PreviewAudioSettings()
        {
            musicSource.volume = draftMusicVolume;
            sfxSource.volume = draftSfxVolume;
            if (draftMusicOn)
            {
                if (musicSource.clip != null && !musicSource.isPlaying)
                {
                    musicSource.Play();
                }
            }
            else
            {
                musicSource.Stop();
            }
        }

        /// <summary>
        /// Mirrors PreviewAudioSettings but reads the committed values, which also reverts any
        /// preview left by a cancelled popup.
        /// </summary>
        private void ApplyAudioSettings()
        {
            musicSource.volume = musicVolume;
            sfxSource.volume = sfxVolume;
            if (musicOn)
            {
                if (musicSource.clip != null && !musicSource.isPlaying)
                {
                    musicSource.Play();
                }
            }
            else
            {
                musicSource.Stop();
            }
        }

        private void SaveOptions()
        {
            // The Sound key stores the combined AudioEnabled flag next to the separate flags.
            // Booleans are saved as 0 or 1 and enums as their integer values.
            PlayerPrefs.SetInt("ArchBattle.Sound", AudioEnabled ? 1 : 0);
            PlayerPrefs.SetInt("ArchBattle.MusicOn", musicOn ? 1 : 0);
            PlayerPrefs.SetInt("ArchBattle.SfxOn", sfxOn ? 1 : 0);
            PlayerPrefs.SetInt("ArchBattle.SpeechOn", speechOn ? 1 : 0);
            PlayerPrefs.SetFloat("ArchBattle.MusicVolume", musicVolume);
            PlayerPrefs.SetFloat("ArchBattle.SfxVolume", sfxVolume);
            PlayerPrefs.SetInt("ArchBattle.PvE", versusComputer ? 1 : 0);
            PlayerPrefs.SetInt("ArchBattle.Arena", arenaOn ? 1 : 0);
            PlayerPrefs.SetInt("ArchBattle.Speed", arenaSpeed);
            PlayerPrefs.SetInt("ArchBattle.Random", randomMap ? 1 : 0);
            PlayerPrefs.SetInt("ArchBattle.RandomSize", randomMapSize);
            PlayerPrefs.SetInt("ArchBattle.RandomBiome", (int)randomMapBiome);
            PlayerPrefs.SetInt("ArchBattle.AllianceOfficers", OfficerSelectionMask(allianceOfficerSelection));
            PlayerPrefs.SetInt("ArchBattle.DominionOfficers", OfficerSelectionMask(dominionOfficerSelection));
            PlayerPrefs.SetInt("ArchBattle.Difficulty", (int)aiDifficulty);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Steps run in order: load the save, keep only matches against the computer, restore the
        /// model, restore the missions, copy and clamp the settings, then clear all transient input
        /// state. Each early failure deletes the save, except a failed load, and returns false. On
        /// success the board screen is shown.
        /// </summary>
        private bool TryRestoreActiveMatch()
        {
            // When no profile service exists, playerId is null and is passed to storage as is.
            string playerId = playerProfileService?.PlayerId;
            if (!ActiveMatchStorage.TryLoad(playerId, out ActiveMatchData data))
            {
                return false;
            }

            if (!data.VersusComputer)
            {
                ActiveMatchStorage.Clear(playerId);
                return false;
            }

            if (!model.RestoreState(data.Model))
            {
                ActiveMatchStorage.Clear(playerId);
                return false;
            }

            // Chapter one is restored first because its Active flag decides below whether the
            // generic mission runs or is stopped.
            chapterOneMission.RestoreState(data.ChapterOne);
            if (chapterOneMission.Active)
            {
                ConfigureChapterOneObjectives(model);
                chapterOneMission.SynchronizeConfiguredState(model);
            }
            activeCustomMap = data.ActiveCustomMap == null ? null : CustomMapDefinition.CaptureSnapshot(data.ActiveCustomMap);
            // An empty or unresolvable mission id leaves activeStoryMission null, and then the
            // generic mission is stopped rather than restored.
            activeStoryMission = !string.IsNullOrWhiteSpace(data.ActiveStoryMissionId)
                && TryResolveSystemMission(data.ActiveStoryMissionId, out MissionDefinition restoredMission)
                ? restoredMission
                : null;
            if (chapterOneMission.Active)
            {
                genericMission.Stop();
            }
            else if (activeStoryMission != null)
            {
                genericMission.Restore(activeStoryMission, model, data.GenericMission);
            }
            else
            {
                genericMission.Stop();
            }
            versusComputer = data.VersusComputer;
            quickMatchBotActive = data.QuickMatchBotActive;
            quickMatchBotOpponentName = data.QuickMatchBotOpponentName ?? string.Empty;
            quickMatchBotRating = Math.Max(0L, data.QuickMatchBotRating);
            rankedFallbackMatchId = data.RankedFallbackMatchId ?? string.Empty;
            arenaOn = data.ArenaOn;
            // Tactical drops are turned on only for a plain match with no arena, chapter one,
            // story mission or custom map. Otherwise the restored model value stays.
            if (!arenaOn && !chapterOneMission.Active && activeStoryMission == null && activeCustomMap == null)
            {
                model.TacticalDropsEnabled = true;
            }
            // Saved values are clamped on load: arena speed to 1–3, difficulty to 0–2, and shot,
            // hit and loss counters to at least 0.
            arenaSpeed = Mathf.Clamp(data.ArenaSpeed, 1, 3);
            randomMap = data.RandomMap;
            aiDifficulty = (AiDifficulty)Mathf.Clamp(data.AiDifficulty, 0, 2);
            shotsP1 = Mathf.Max(0, data.ShotsP1);
            shotsP2 = Mathf.Max(0, data.ShotsP2);
            hitsP1 = Mathf.Max(0, data.HitsP1);
            hitsP2 = Mathf.Max(0, data.HitsP2);
            lossesP1 = Mathf.Max(0, data.LossesP1);
            lossesP2 = Mathf.Max(0, data.LossesP2);
            status = string.IsNullOrWhiteSpace(data.Status) ? Localization.T("Partie wiederhergestellt.", "Match restored.") : data.Status;
            screen = ScreenMode.Board;
            boardPointerDown = false;
            hasSelection = false;
            hasInspectedCell = false;
            awaitingAircraftDrop = false;
            awaitingAirStrikeTarget = false;
            awaitingLyraGateTarget = false;
            lyraGateOfficer = null;
            // A pending Talia retreat resumes only if the saved cell is on the board and holds an
            // officer with the id "talia-rourke". Otherwise the flag and the unit reference are
            // dropped.
            taliaRetreatOrigin = new GridPos(data.TaliaRetreatRow, data.TaliaRetreatColumn);
            taliaRetreatUnit = model.IsInside(taliaRetreatOrigin)
                ? model.Board[taliaRetreatOrigin.Row, taliaRetreatOrigin.Col]
                : null;
            awaitingTaliaRetreat = data.AwaitingTaliaRetreat
                && taliaRetreatUnit?.IsOfficer == true
                && taliaRetreatUnit.Officer.OfficerId == "talia-rourke";
            if (!awaitingTaliaRetreat)
            {
                taliaRetreatUnit = null;
            }
            // Every other pending targeting mode and its officer reference is cleared rather than
            // resumed.
            awaitingCassianGateTarget = false;
            awaitingCassianConversionTarget = false;
            cassianActionOfficer = null;
            cassianGateChoiceOpen = false;
            awaitingMaraTakeoverTarget = false;
            maraTakeoverOfficer = null;
            awaitingKaelBlitzkriegTarget = false;
            kaelBlitzkriegOfficer = null;
            awaitingJarekBreachingOrderTarget = false;
            jarekBreachingOrderOfficer = null;
            awaitingUnitAbilityTarget = false;
            unitAbilityUnit = null;
            pendingUnitAbility = UnitAbilityType.None;
            lyraGateChoiceOpen = false;
            arenaPaused = false;
            arenaTouch.Reset();
            // If it is the computer's turn, its move is scheduled 0.45 s later; -1 means no move
            // is pending. The next autosave runs 5 s later in unscaled time, so a paused time
            // scale does not delay it.
            aiMoveAt = versusComputer && model.Turn == Player.P2 ? Time.time + 0.45f : -1f;
            nextActiveMatchAutosaveAt = Time.unscaledTime + 5f;
            return true;
        }
    }
}
