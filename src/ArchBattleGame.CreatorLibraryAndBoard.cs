/*
 * Handles the map creator's save, clipboard export, clipboard import and test-play actions, then
 * draws the tactical board with its sliding side panel, the online turn clock with its pause
 * controls, and the disconnect and forfeit overlays. Saving and importing route the same way: a
 * definition flagged as system, or whose id matches a built-in mission, is stored as a system
 * override tagged with the current built-in revision. Any other definition goes to the ordinary
 * library, and the standard-map id also clears the separate custom-map override. The draw methods
 * run in immediate-mode GUI every frame, reading state that HandleOnlineClockPress and
 * UpdateBoardPanelTabInput change between frames.
 */
#nullable disable
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Finalizes the definition held in pendingCreatorSave; overwritten only selects the
        /// wording of the status message. After storing, it swaps creatorMission for a snapshot of
        /// what was saved and clears the pending state, so a second call returns at once.
        /// </summary>
        void CommitCreatorSave(bool overwritten)
        {
            if (pendingCreatorSave == null)
            {
                return;
            }

            // The built-in copy loaded here is not used; TryLoad only tests whether the id belongs
            // to a built-in mission, so a user definition reusing such an id is still stored as a
            // system override.
            if (pendingCreatorSave.IsSystemDefinition || BuiltInMissionStorage.TryLoad(pendingCreatorSave.Id, out MissionDefinition builtIn))
            {
                MissionLibraryStorage.SaveSystemOverride(pendingCreatorSave, BuiltInMissionStorage.CurrentRevision);
            }
            else
            {
                MissionLibraryStorage.Save(pendingCreatorSave);
            }

            // The standard map also has a store in CustomMapStorage; that override is deleted once
            // the library copy has been written.
            if (pendingCreatorSave.Id == "system.standard-map")
            {
                CustomMapStorage.DeleteStandardOverride();
            }

            creatorMission = MissionDefinition.Snapshot(pendingCreatorSave);
            mapCreatorName = creatorMission.Name;
            creatorSaveConfirmationOpen = false;
            pendingCreatorSave = null;
            // A chapter of zero or below is reported as the standard map; otherwise, e.g. chapter
            // 2 mission 3 saved fresh, the English text reads "Chapter 2 / Mission 3 saved".
            if (creatorMission.Chapter <= 0)
            {
                mapCreatorMessage = Localization.T(
                    overwritten ? "Standardkarte überschrieben" : "Standardkarte gespeichert",
                    overwritten ? "Standard map overwritten" : "Standard map saved");
            }
            else
            {
                mapCreatorMessage = Localization.T(
                    overwritten
                        ? $"Kapitel {creatorMission.Chapter} / Mission {creatorMission.Mission} überschrieben"
                        : $"Kapitel {creatorMission.Chapter} / Mission {creatorMission.Mission} gespeichert",
                    overwritten
                        ? $"Chapter {creatorMission.Chapter} / Mission {creatorMission.Mission} overwritten"
                        : $"Chapter {creatorMission.Chapter} / Mission {creatorMission.Mission} saved");
            }
            PlayUi();
        }

        /// <summary>
        /// Does nothing when the library is empty or nothing is selected (a selection of -1 fails
        /// the lower bound).
        /// </summary>
        void ExportCreatorLibrarySelection()
        {
            if (creatorLibrarySelection < 0 || creatorLibrarySelection >= creatorLibrary.Count)
            {
                return;
            }

            MissionDefinition selected = creatorLibrary[creatorLibrarySelection];
            // Puts the exported text of the selected definition on the system clipboard, replacing
            // whatever was there.
            GUIUtility.systemCopyBuffer = MissionTransfer.Export(selected);
            mapCreatorMessage = Localization.T(selected.DisplayName + " in die Zwischenablage kopiert", selected.DisplayName + " copied to clipboard");
            PlayUi();
        }

        /// <summary>
        /// Stores a definition read from the clipboard using the same system-override or library
        /// routing as CommitCreatorSave, then reopens the library on the imported entry.
        /// </summary>
        void ImportCreatorLibraryClipboard()
        {
            if (!MissionTransfer.TryImport(GUIUtility.systemCopyBuffer, out MissionDefinition imported, out string error))
            {
                // When Localization.Current holds its default value, one fixed German sentence
                // replaces the importer's error text; otherwise the error is shown as returned.
                mapCreatorMessage = Localization.Current == default
                    ? "Keine gültigen oder kompatiblen Kartendaten in der Zwischenablage."
                    : error;
                PlayUi();
                return;
            }

            if (imported.IsSystemDefinition || BuiltInMissionStorage.TryLoad(imported.Id, out MissionDefinition builtIn))
            {
                MissionLibraryStorage.SaveSystemOverride(imported, BuiltInMissionStorage.CurrentRevision);
            }
            else
            {
                MissionLibraryStorage.Save(imported);
            }

            if (imported.Id == "system.standard-map")
            {
                CustomMapStorage.DeleteStandardOverride();
            }

            // OpenCreatorLibrary reloads creatorLibrary, so the imported id can be searched for;
            // if it is not found the selection becomes -1 and the page is left unchanged.
            OpenCreatorLibrary();
            creatorLibrarySelection = creatorLibrary.FindIndex(item => item.Id == imported.Id);
            if (creatorLibrarySelection >= 0)
            {
                // Pages hold seven entries, so index 15 lands on page 2 (15 / 7 in integer
                // division).
                creatorLibraryPage = creatorLibrarySelection / 7;
            }
            mapCreatorMessage = Localization.T(imported.DisplayName + " importiert", imported.DisplayName + " imported");
        }

        void LoadCreatorMap()
        {
            OpenCreatorLibrary();
        }

        /// <summary>
        /// Captures the current board as a map and checks it with validation mode 3 for an admin
        /// quick-match test or mode 4 otherwise, before either path starts play.
        /// </summary>
        void TestCreatorMap()
        {
            CustomMapDefinition map = CustomMapDefinition.Capture(model, mapCreatorName);
            int validationMode = creatingAdminQuickMatchTest ? 3 : 4;
            if (!map.ValidateForPlay(out string error, validationMode))
            {
                // German output comes from replacing three known English sentences; any other
                // validation text stays in English.
                mapCreatorMessage = Localization.Current == default
                    ? error
                        .Replace("Each player needs exactly one HQ.", "Jeder Spieler benötigt genau ein HQ.")
                        .Replace("Each player needs an HQ and at least one additional unit.", "Jeder Spieler benötigt ein HQ und mindestens eine weitere Einheit.")
                        .Replace("Units cannot be placed on water.", "Einheiten können nicht auf Wasser platziert werden.")
                    : error;
                PlayUi();
                return;
            }

            // The admin test path sends the map as JSON to the online manager before starting the
            // quick match, and clears the flag so the next test takes the story path.
            if (creatingAdminQuickMatchTest)
            {
                pendingAdminQuickMatchTestMap = CustomMapDefinition.CaptureSnapshot(map);
                onlineManager?.SetAdminQuickMatchTestMap(JsonUtility.ToJson(pendingAdminQuickMatchTestMap));
                creatingAdminQuickMatchTest = false;
                screen = ScreenMode.Menu;
                onlinePopupOpen = true;
                onlineManager?.StartQuickMatch();
                PlayUi();
                return;
            }

            // EnsureCreatorMission runs before Name and Map are written; a blank name becomes the
            // localized "Untitled Mission", and play starts from a snapshot of creatorMission.
            EnsureCreatorMission();
            creatorMission.Name = string.IsNullOrWhiteSpace(mapCreatorName)
                ? Localization.T("Unbenannte Mission", "Untitled Mission")
                : mapCreatorName.Trim();
            creatorMission.Map = map;
            StartStoryMission(MissionDefinition.Snapshot(creatorMission));
        }

        void DrawBoardPanelFrame(Rect rect)
        {
            // The style is built once from the PvP popup button style and cached; the 24/20 border
            // makes the background stretch as a nine-slice.
            if (boardPanelFrameStyle == null)
            {
                boardPanelFrameStyle = new GUIStyle(GetPvpPopupButtonStyle());
                boardPanelFrameStyle.border = new RectOffset(24, 24, 20, 20);
            }
            GUI.Label(rect, GUIContent.none, boardPanelFrameStyle);
        }

        void DrawBoard()
        {
            // The dark backdrop reaches 14 units past the board on the left and right, since its
            // width adds 28 to the extent.
            DrawSolidRect(
                new Rect(CurrentBoardX - 14f, 24f, CurrentBoardExtent + 28f, CurrentBoardHeight + 28f),
                new Color32(3, 15, 25, 255));

            int visibleRows, visibleColumns, firstRow, firstColumn;
            float spacing, size;
            Vector2 origin;
            GetBoardLayout(out visibleRows, out visibleColumns, out firstRow, out firstColumn, out spacing, out size, out origin);
            PrepareTacticalDropAnimation();
            // Only the visible window of rows and columns is drawn; window cells outside the model
            // are skipped and leave gaps. Positions come from the visible index, e.g.
            // visibleColumn 2 with size 40 and spacing 4 gives x = origin.x + 88.
            for (int visibleRow = 0; visibleRow < visibleRows; visibleRow++)
            {
                for (int visibleColumn = 0; visibleColumn < visibleColumns; visibleColumn++)
                {
                    int row = firstRow + visibleRow;
                    int column = firstColumn + visibleColumn;
                    if (!model.IsInside(new GridPos(row, column)))
                    {
                        continue;
                    }

                    Rect rect = new Rect(
                        origin.x + visibleColumn * (size + spacing),
                        origin.y + visibleRow * (size + spacing),
                        size,
                        size);
                    DrawCell(rect, row, column);
                }
            }

            // Drop effects are drawn after every cell so they appear above the grid.
            DrawTacticalDropEffects(firstRow, firstColumn, visibleRows, visibleColumns, spacing, size, origin);

            Matrix4x4 restoreMatrix = GUI.matrix;
            GUI.BeginGroup(new Rect(0f, 0f, DesignWidth - 8f, DesignHeight));
            Matrix4x4 panelMatrix =
                Matrix4x4.Translate(new Vector3(
                    boardPanelOffset + CurrentBoardPanelXOffset,
                    BoardPanelYOffset,
                    0f));
            // Read right to left: shift by -pivot, scale x, shift back, so the panel shrinks
            // toward BoardPanelScalePivotX; with scale 0.9 a point 10 units right of the pivot
            // ends 9 units right of it, before the panel offset is added.
            Matrix4x4 panelScaleMatrix =
                Matrix4x4.Translate(new Vector3(BoardPanelScalePivotX, 0f, 0f)) *
                Matrix4x4.Scale(new Vector3(BoardPanelHorizontalScale, 1f, 1f)) *
                Matrix4x4.Translate(new Vector3(-BoardPanelScalePivotX, 0f, 0f));
            GUI.matrix = restoreMatrix * panelMatrix * panelScaleMatrix;
            // A running chapter-one mission takes precedence over a story mission; with neither,
            // the generic panel is drawn.
            if (chapterOneMission.Active)
            {
                DrawChapterOneBoardPanel();
            }
            else if (activeStoryMission != null)
            {
                DrawStoryMissionBoardPanel(activeStoryMission);
            }
            else
            {
                DrawBoardPanel();
            }

            // The tab gets the panel offset but not the horizontal scale, matching the rectangle
            // UpdateBoardPanelTabInput tests, which adds only the offset.
            GUI.matrix = restoreMatrix * panelMatrix;
            DrawBoardPanelTab();
            // The matrix is restored before EndGroup so the screen frame and clock are drawn
            // untransformed.
            GUI.matrix = restoreMatrix;
            GUI.EndGroup();
            DrawTacticalScreenFrame();

            DrawOnlineTurnClock();
        }

        /// <summary>
        /// Shows nothing outside a started online match or while an opponent departure is pending;
        /// during an agreed pause only the pause countdown is shown.
        /// </summary>
        void DrawOnlineTurnClock()
        {
            if (!onlineMatch || onlineManager?.IsMatchStarted != true)
            {
                return;
            }
            if (onlineManager.OpponentDeparturePending)
            {
                return; // Full-screen disconnect overlay owns this state.
            }

            if (onlineManager.IsAgreedPauseActive)
            {
                DrawSolidRect(new Rect(360f, 275f, 560f, 150f), new Color(0f, 0f, 0f, 0.82f));
                GUI.Label(new Rect(380f, 292f, 520f, 52f), Localization.T("VEREINBARTE PAUSE", "AGREED PAUSE"), popupTitleStyle);
                GUI.Label(new Rect(380f, 345f, 520f, 48f), Localization.T($"Weiter in {onlineManager.PauseSecondsRemaining} Sekunden", $"Resuming in {onlineManager.PauseSecondsRemaining} seconds"), subtitleStyle);
                return;
            }

            if (onlineManager.ShowTurnCountdown)
            {
                // A style is created every frame for the large translucent turn-seconds number
                // centered over the board.
                GUIStyle countdownStyle = new GUIStyle(titleStyle)
                {
                    fontSize = 76,
                    alignment = TextAnchor.MiddleCenter
                };
                countdownStyle.normal.textColor = new Color(1f, 0.83f, 0.3f, 0.38f);
                GUI.Label(new Rect(CurrentBoardX, BoardY, CurrentBoardExtent, CurrentBoardHeight), onlineManager.TurnSecondsRemaining.ToString(), countdownStyle);
            }

            // Button results are ignored here; presses are resolved in HandleOnlineClockPress
            // against the same rectangles. The player who made the offer sees only a label.
            if (onlineManager.HasPauseOffer)
            {
                if (onlineManager.LocalPlayerOfferedPause)
                {
                    GUI.Label(OnlinePauseButtonRect, Localization.T("PAUSE ANGEFRAGT", "PAUSE REQUESTED"), difficultySelectedStyle);
                    return;
                }
                DrawSolidRect(new Rect(360f, 300f, 560f, 180f), new Color(0f, 0f, 0f, 0.88f));
                GUI.Label(new Rect(385f, 318f, 510f, 46f), Localization.T("60 SEKUNDEN PAUSE?", "PAUSE FOR 60 SECONDS?"), popupTitleStyle);
                GUI.Button(OnlinePauseAcceptRect, Localization.T("ANNEHMEN", "ACCEPT"), difficultySelectedStyle);
                GUI.Button(OnlinePauseDeclineRect, Localization.T("ABLEHNEN", "DECLINE"), difficultyButtonStyle);
            }
            else if (!onlineManager.PauseUsed)
            {
                // The request button appears only while the match's pause has not been used.
                GUI.Button(OnlinePauseButtonRect, Localization.T("PAUSE ANFRAGEN", "REQUEST PAUSE"), difficultyButtonStyle);
            }

        }

        /// <summary>
        /// The pause offer of the turn clock: the opponent's offer is modal (accept or decline);
        /// otherwise the request button, while the one pause of the match is unused.
        /// </summary>
        bool HandleOnlineClockPress(Vector2 point)
        {
            // Presses in the states where the controls are hidden return false and are left
            // unhandled here.
            if (onlineManager?.IsMatchStarted != true || onlineManager.OpponentDeparturePending || onlineManager.IsAgreedPauseActive)
            {
                return false;
            }

            if (onlineManager.HasPauseOffer)
            {
                if (onlineManager.LocalPlayerOfferedPause)
                {
                    return false;
                }
                if (OnlinePauseAcceptRect.Contains(point))
                {
                    PlayUi();
                    onlineManager.AcceptPause();
                }
                else if (OnlinePauseDeclineRect.Contains(point))
                {
                    PlayUi();
                    onlineManager.DeclinePause();
                }
                // While the opponent's offer is open every press is consumed, even outside both
                // buttons, which keeps the offer modal.
                return true;
            }

            if (onlineManager.PauseUsed || !OnlinePauseButtonRect.Contains(point))
            {
                return false;
            }
            PlayUi();
            onlineManager.RequestPause();
            return true;
        }

        void DrawOnlineDisconnectOverlay()
        {
            DrawSolidRect(new Rect(315f, 255f, 650f, 205f), new Color(0f, 0f, 0f, 0.9f));
            GUI.Label(new Rect(345f, 278f, 590f, 52f), Localization.T("VERBINDUNG UNTERBROCHEN", "CONNECTION LOST"), popupTitleStyle);
            // A missing manager counts as zero seconds, which shows the forfeit-processing text.
            int secondsRemaining = onlineManager?.ReconnectSecondsRemaining ?? 0;
            string body = secondsRemaining > 0
                ? Localization.T($"Die Gegenseite hat die Verbindung verloren.\nWiederverbindung möglich · Sieg in {secondsRemaining} Sekunden.",
                                $"The opponent lost connection.\nReconnection available · victory in {secondsRemaining} seconds.")
                : Localization.T("Die Aufgabe wird gewertet …", "Processing the forfeit …");
            GUI.Label(new Rect(345f, 335f, 590f, 88f), body, subtitleStyle);
        }

        void DrawOnlineForfeitVictory()
        {
            // Dims the whole design area and lays a large translucent WIN label over it.
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.45f));
            GUIStyle victory = new GUIStyle(titleStyle) { fontSize = 108, alignment = TextAnchor.MiddleCenter };
            victory.normal.textColor = new Color(0.2f, 0.95f, 1f, 0.62f);
            GUI.Label(new Rect(0f, 0f, DesignWidth, DesignHeight), Localization.T("SIEG", "WIN"), victory);
        }

        static void DrawTacticalScreenFrame()
        {
            Rect frame = new Rect(8f, 8f, DesignWidth - 16f, DesignHeight - 16f);
            // Without the chrome texture the frame falls back to a 2-unit outline; otherwise it is
            // drawn as a nine-slice with the given inner region.
            if (signalFramePopupChrome == null)
            {
                DrawCellOutline(frame, new Color32(27, 117, 158, 255), 2f);
                return;
            }
            DrawSignalChromeNineSlice(
                frame,
                signalFramePopupChrome,
                new Rect(0.03f, 0.055f, 0.94f, 0.89f),
                0.13f,
                12f);
        }

        void DrawBoardPanelTab()
        {
            Rect tab = BoardPanelTabLocalRect;
            // The handle texture loads lazily and is retried every frame while it stays null;
            // nothing is drawn in that case.
            if (tacticalMapPanelHandleTexture == null)
            {
                tacticalMapPanelHandleTexture = LoadPixelUiTexture("UI/tactical-map-panel-handle");
            }
            if (tacticalMapPanelHandleTexture != null)
            {
                // A negative UV width mirrors the handle horizontally while the panel is
                // collapsed.
                Rect uvRect = boardPanelCollapsed
                    ? new Rect(1f, 0f, -1f, 1f)
                    : new Rect(0f, 0f, 1f, 1f);
                GUI.DrawTextureWithTexCoords(tab, tacticalMapPanelHandleTexture, uvRect);
            }
        }

        /// <summary>
        /// A tap on the tab folds the panel in or out; a drag moves it with the pointer and, on
        /// release, it settles on the nearer side.
        /// </summary>
        bool UpdateBoardPanelTabInput()
        {
            // A press starts a tab gesture only inside the tab moved by the same offset used when
            // drawing. It records the start point and offset, and clears boardPointerDown so the
            // board does not also act on the press.
            if (!boardPanelTabPointerDown)
            {
                Rect tab = BoardPanelTabLocalRect;
                tab.position += new Vector2(boardPanelOffset + CurrentBoardPanelXOffset, BoardPanelYOffset);
                if (!TryGetPointerPress(out Vector2 point) || !tab.Contains(point)) return false;
                boardPanelTabPointerDown = true;
                boardPanelTabPointerStart = point;
                boardPanelTabOffsetStart = boardPanelOffset;
                boardPointerDown = false;
                return true;
            }

            if (TryGetPointerRelease(out Vector2 releasePoint))
            {
                boardPanelTabPointerDown = false;
                // Horizontal travel below StoryMapDragThreshold counts as a tap and toggles the
                // state; a longer drag collapses the panel when the offset passes half of
                // BoardPanelHiddenOffset, e.g. 180 with a hidden offset of 300.
                boardPanelCollapsed = Mathf.Abs(releasePoint.x - boardPanelTabPointerStart.x) < StoryMapDragThreshold
                    ? !boardPanelCollapsed
                    : boardPanelOffset > BoardPanelHiddenOffset * 0.5f;
                PlayUi();
            }
            else if (TryGetHeldPointer(out Vector2 heldPoint))
            {
                // The dragged offset is clamped to 0 through BoardPanelHiddenOffset, so the panel
                // cannot be pulled past either side.
                boardPanelOffset = Mathf.Clamp(boardPanelTabOffsetStart + heldPoint.x - boardPanelTabPointerStart.x, 0f, BoardPanelHiddenOffset);
            }
            else
            {
                // With neither a release nor a held pointer, the gesture ends without changing the
                // collapsed state.
                boardPanelTabPointerDown = false;
            }

            return true;
        }
    }
}
