using System;
using System.IO.Compression;
using System.Linq;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Exceptions;
using UnityEngine;
using UnityEngine.InputSystem;

#if UNITY_WEBGL && !UNITY_EDITOR
using System.Runtime.InteropServices;
#endif

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        private Rect StandardMapChoiceRect(Rect menuRect)
        {
            if (!UseLandscapeMenu)
            {
                return MenuRect(menuRect, 77f, 43f, 10.8f, 5.5f);
            }

            Rect row = LandscapeMiddleButtonRect(menuRect, 5);
            return new Rect(row.x, row.y, row.width * 0.5f, row.height);
        }

        private Rect RandomMapChoiceRect(Rect menuRect)
        {
            if (!UseLandscapeMenu)
            {
                return MenuRect(menuRect, 77f, 54.1f, 16.5f, 5.5f);
            }

            Rect row = LandscapeMiddleButtonRect(menuRect, 5);
            return new Rect(row.center.x, row.y, row.width * 0.5f, row.height);
        }

        // Invisible runtime hit areas for the committed graphical main menu.
        // The bitmap remains the button artwork; this layer restores click
        // semantics without drawing hollow button outlines over it.
        private void DrawGraphicMenuHotspots(Rect menuRect)
        {
            if (UseLandscapeMenu)
            {
                GUI.Button(LandscapeHelpRect(menuRect), GUIContent.none, menuHotspotStyle);
                GUI.Button(LanguageChoiceRect(menuRect, 0), GUIContent.none, menuHotspotStyle);
                GUI.Button(LanguageChoiceRect(menuRect, 1), GUIContent.none, menuHotspotStyle);

                if (kickstarterLinkTexture != null)
                {
                    GUI.Button(KickstarterLinkRect(menuRect), GUIContent.none, menuHotspotStyle);
                }

                if (discordLinkTexture != null)
                {
                    GUI.Button(DiscordLinkRect(menuRect), GUIContent.none, menuHotspotStyle);
                }

                if (youtubeLinkTexture != null)
                {
                    GUI.Button(YoutubeLinkRect(menuRect), GUIContent.none, menuHotspotStyle);
                }

                if (arcBattleWebsiteTexture != null)
                {
                    GUI.Button(ArcBattleWebsiteRect(menuRect), GUIContent.none, menuHotspotStyle);
                }

                if (reportBugTexture != null)
                {
                    GUI.Button(ReportBugRect(menuRect), GUIContent.none, menuHotspotStyle);
                }

                return;
            }

            Hotspot(menuRect, 50.8f, 23f, 56.2f, 7.9f);
            GUI.Button(ChatMenuButton(menuRect), GUIContent.none, menuHotspotStyle);
            GUI.Button(ChatSoundButton(menuRect), GUIContent.none, menuHotspotStyle);
            Hotspot(menuRect, 67.25f, 29f, 33f, 5.1f);
            Hotspot(menuRect, 67.25f, 62.5f, 10f, 5.1f);
            Hotspot(menuRect, 72.4f, 34.3f, 9f, 4.2f);
            Hotspot(menuRect, 72.4f, 46.3f, 12f, 4.2f);
            Hotspot(menuRect, 72.4f, 60.7f, 8.5f, 4.2f);
            GUI.Button(StandardMapChoiceRect(menuRect), GUIContent.none, menuHotspotStyle);
            GUI.Button(RandomMapChoiceRect(menuRect), GUIContent.none, menuHotspotStyle);
            Hotspot(menuRect, 85.1f, 23f, 56.2f, 7.6f);

            Hotspot(menuRect, 88.5f, 88f, 8f, 7f);
            Hotspot(menuRect, 91.8f, 3f, 10.5f, 6f);
            Hotspot(menuRect, 91.8f, 13.7f, 10.5f, 6f);
        }

        private void Hotspot(Rect menuRect, float top, float left, float width, float height)
        {
            Rect rect = new Rect(menuRect.x + (menuRect.width * left / 100f), menuRect.y + (menuRect.height * top / 100f), menuRect.width * width / 100f, menuRect.height * height / 100f);
            GUI.Button(rect, GUIContent.none, menuHotspotStyle);
        }

        private void UpdateGraphicMenuInput()
        {
            if (!TryGetPointerPress(out Vector2 point)) return;

            // The story area is drawn by the fallback menu too; everything else of the fallback
            // menu answers through its own buttons.
            if (StoryMenuHeaderRect().Contains(point))
            {
                OpenStoryPopup();
                return;
            }

            for (int index = 0; index < 3; index++)
            {
                if (StoryMenuChapterRect(index).Contains(point))
                {
                    if (IsChapterUnlocked(index + 1)) OpenStoryMissionPopup(index + 1);
                    return;
                }
            }

            if ((UseLandscapeMenu ? menuLandscapeBackdrop : menuBackdrop) == null) return;

            Rect menuRect = GraphicMenuRect();
            // The portrait hotspots of DrawGraphicMenuHotspots: slow, medium and fast arena speed.
            Rect[] portraitSpeeds = { MenuRect(menuRect, 72.4f, 34.3f, 9f, 4.2f), MenuRect(menuRect, 72.4f, 46.3f, 12f, 4.2f), MenuRect(menuRect, 72.4f, 60.7f, 8.5f, 4.2f) };
            if (developmentLinkTexture != null && DevelopmentLinkRect(menuRect).Contains(point))
            {
                PlayMainMenuUi();
                Application.OpenURL(DevelopmentDiscordInviteUrl);
            }
            else if (UseLandscapeMenu)
            {
                // In landscape the online and exit entries are labels only, so their clicks are
                // taken here.
                if (CurrentOnlineMenuEntryRect().Contains(point))
                {
                    PlayMainMenuUi();
                    pendingAdminQuickMatchTestMap = null;
                    onlinePopupOpen = true;
                    onlineJoinCodeFocused = false;
                }
                else if (CurrentExitMenuEntryRect().Contains(point)) Application.Quit();
                else UpdateLandscapeMenuInput(point, menuRect);
            }
            else if (MenuRect(menuRect, 50.8f, 23f, 56.2f, 7.9f).Contains(point))
            {
                versusComputer = !versusComputer;
                PlayMainMenuUi();
            }
            else if (ChatMenuButton(menuRect).Contains(point)) OpenChatPopup();
            else if (ChatSoundButton(menuRect).Contains(point))
            {
                PlaySoundMenuUi();
                OpenSoundPopup();
            }
            else if (MenuRect(menuRect, 67.25f, 29f, 33f, 5.1f).Contains(point) || MenuRect(menuRect, 67.25f, 62.5f, 10f, 5.1f).Contains(point))
            {
                arenaOn = !arenaOn;
                PlayMainMenuUi();
            }
            else if (Array.FindIndex(portraitSpeeds, rect => rect.Contains(point)) is int speed && speed >= 0)
            {
                arenaOn = true;
                arenaSpeed = speed + 1;
                PlayMainMenuUi();
            }
            else if (StandardMapChoiceRect(menuRect).Contains(point) || RandomMapChoiceRect(menuRect).Contains(point))
            {
                randomMap = RandomMapChoiceRect(menuRect).Contains(point);
                PlayMainMenuUi();
            }
            else if (MenuRect(menuRect, 85.1f, 23f, 56.2f, 7.6f).Contains(point)) OpenMatchSetup();
            else if (MenuRect(menuRect, 88.5f, 88f, 8f, 7f).Contains(point))
            {
                PlayMainMenuUi();
                screen = ScreenMode.Help;
            }
            else if (MenuRect(menuRect, 91.8f, 3f, 10.5f, 6f).Contains(point) && Localization.Current != GameLanguage.German) ToggleLanguage();
            else if (MenuRect(menuRect, 91.8f, 13.7f, 10.5f, 6f).Contains(point) && Localization.Current != GameLanguage.English) ToggleLanguage();
            else
            {
                for (int index = 0; index < 3; index++)
                {
                    if (DifficultyRect(menuRect, index).Contains(point)) SelectDifficulty(index);
                }
            }
        }

        private void UpdateLandscapeMenuInput(Vector2 point, Rect menuRect)
        {
            if (LandscapeMiddleButtonRect(menuRect, 0).Contains(point))
            {
                PlayMainMenuUi();
                pendingAdminQuickMatchTestMap = null;
                onlinePopupOpen = true;
                onlineJoinCodeFocused = false;
            }
            else if (LandscapeMiddleButtonRect(menuRect, 1).Contains(point))
            {
                OpenRankingsPopup();
            }
            else if (LandscapeMiddleButtonRect(menuRect, 2).Contains(point))
            {
                versusComputer = true;
                OpenMatchSetup();
            }
            else if (LandscapeArenaSpeedRect(menuRect, 0).Contains(point))
            {
                arenaOn = true;
                arenaSpeed = 1;
                PlayMainMenuUi();
            }
            else if (LandscapeArenaSpeedRect(menuRect, 1).Contains(point))
            {
                arenaOn = true;
                arenaSpeed = 2;
                PlayMainMenuUi();
            }
            else if (LandscapeArenaSpeedRect(menuRect, 2).Contains(point))
            {
                arenaOn = true;
                arenaSpeed = 3;
                PlayMainMenuUi();
            }
            else if (LandscapeArenaToggleRect(menuRect).Contains(point))
            {
                arenaOn = !arenaOn;
                PlayMainMenuUi();
            }
            else if (ChatMenuButton(menuRect).Contains(point))
            {
                OpenChatPopup();
            }
            else if (ChatSoundButton(menuRect).Contains(point))
            {
                PlaySoundMenuUi();
                OpenSoundPopup();
            }
            else if (LandscapeHelpRect(menuRect).Contains(point))
            {
                PlayMainMenuUi();
                screen = ScreenMode.Help;
            }
            else if (kickstarterLinkTexture != null && KickstarterLinkRect(menuRect).Contains(point))
            {
                PlayMainMenuUi();
                Application.OpenURL("https://crowdfunding.example/projects/arcbattle/");
            }
            else if (discordLinkTexture != null && DiscordLinkRect(menuRect).Contains(point))
            {
                PlayMainMenuUi();
                Application.OpenURL(DiscordInviteUrl);
            }
            else if (youtubeLinkTexture != null && YoutubeLinkRect(menuRect).Contains(point))
            {
                PlayMainMenuUi();
                Application.OpenURL(YoutubeUrl);
            }
            else if (arcBattleWebsiteTexture != null && ArcBattleWebsiteRect(menuRect).Contains(point))
            {
                PlayMainMenuUi();
                Application.OpenURL(ArcBattleWebsiteUrl);
            }
            else if (reportBugTexture != null && ReportBugRect(menuRect).Contains(point))
            {
                PlayMainMenuUi();
                OpenBugReportPopup();
            }
            else
            {
                for (int index = 0; index < 3; index++)
                {
                    if (DifficultyRect(menuRect, index).Contains(point))
                    {
                        SelectDifficulty(index);
                        return;
                    }
                }

                if (LanguageChoiceRect(menuRect, 0).Contains(point) && Localization.Current != GameLanguage.German)
                {
                    ToggleLanguage();
                }
                else if (LanguageChoiceRect(menuRect, 1).Contains(point) && Localization.Current != GameLanguage.English)
                {
                    ToggleLanguage();
                }
            }
        }

        private void UpdateBoardInput()
        {
            if (onlineMatch && onlineManager?.HasPauseOffer == true && !onlineManager.LocalPlayerOfferedPause)
            {
                if (TryGetPointerPress(out Vector2 pausePoint))
                {
                    HandleOnlineClockPress(pausePoint);
                }

                return;
            }

            if (onlineMatch
                && TryGetPointerPress(out Vector2 onlineUiPoint)
                && HandleOnlineClockPress(onlineUiPoint))
            {
                return;
            }

            if (onlineMatch && onlineManager?.IsAgreedPauseActive == true)
            {
                return;
            }

            if (UpdateBoardPanelTabInput())
            {
                return;
            }

            if (TryGetPointerPress(out Vector2 localUiPoint)
                && HandleBoardLocalUiPress(UnscaleBoardPanelPoint(localUiPoint - new Vector2(CurrentBoardPanelXOffset, BoardPanelYOffset))))
            {
                return;
            }

            if (screen == ScreenMode.Board && UpdateStoryPinchZoom())
            {
                return;
            }

            if (screen == ScreenMode.Board)
            {
                Keyboard keyboard = Keyboard.current;

                if (keyboard?.pageUpKey.wasPressedThisFrame == true)
                {
                    ChangeStoryZoom(-1);
                    return;
                }

                if (keyboard?.pageDownKey.wasPressedThisFrame == true)
                {
                    ChangeStoryZoom(1);
                    return;
                }
            }

            if (onlineMatch && (onlineManager == null || !onlineManager.CanLocalAct(model.Turn)))
            {
                return;
            }

            if (screen == ScreenMode.Board)
            {
                Keyboard keyboard = Keyboard.current;

                if (keyboard?.leftArrowKey.wasPressedThisFrame == true || keyboard?.aKey.wasPressedThisFrame == true)
                {
                    PanStoryMap(0, -1);
                }

                if (keyboard?.rightArrowKey.wasPressedThisFrame == true || keyboard?.dKey.wasPressedThisFrame == true)
                {
                    PanStoryMap(0, 1);
                }

                if (keyboard?.upArrowKey.wasPressedThisFrame == true || keyboard?.wKey.wasPressedThisFrame == true)
                {
                    PanStoryMap(-1, 0);
                }

                if (keyboard?.downArrowKey.wasPressedThisFrame == true || keyboard?.sKey.wasPressedThisFrame == true)
                {
                    PanStoryMap(1, 0);
                }

                float scrollValue = Mouse.current?.scroll.ReadValue().y ?? 0f;

                if (scrollValue > 0.1f)
                {
                    PanStoryMap(-1, 0);
                }
                else if (scrollValue < -0.1f)
                {
                    PanStoryMap(1, 0);
                }

                if (storyMapDragActive && TryGetHeldPointer(out Vector2 heldPoint))
                {
                    UpdateStoryMapDrag(heldPoint);
                }
            }

            if (TryGetPointerPress(out Vector2 point))
            {
                if (HandleBoardPanelPress(UnscaleBoardPanelPoint(point - new Vector2(CurrentBoardPanelXOffset, BoardPanelYOffset))))
                {
                    boardPointerDown = false;
                    CancelStoryMapDrag();
                }
                else if (TryGetBoardCell(point, out int row, out int col))
                {
                    boardPointerDown = true;
                    boardPointerDownCell = new GridPos(row, col);
                    if (chapterOneMission.Active || model.Board[row, col] == null)
                    {
                        BeginStoryMapDrag(point);
                    }
                    else
                    {
                        OnCell(row, col);
                    }
                }
                else
                {
                    boardPointerDown = false;
                    CancelStoryMapDrag();
                }
            }

            if (boardPointerDown && TryGetPointerRelease(out Vector2 releasePoint))
            {
                boardPointerDown = false;

                if (storyMapDragActive)
                {
                    UpdateStoryMapDrag(releasePoint);
                    bool wasDrag = storyMapDragMoved;
                    CancelStoryMapDrag();
                    if (!wasDrag
                        && screen == ScreenMode.Board
                        && TryGetBoardCell(releasePoint, out int currentRow, out int currentCol))
                    {
                        OnCell(boardPointerDownCell.Row, boardPointerDownCell.Col);
                    }

                    return;
                }

                if (screen == ScreenMode.Board && TryGetBoardCell(releasePoint, out int row, out int col))
                {
                    GridPos releaseCell = new GridPos(row, col);
                    if (!releaseCell.Equals(boardPointerDownCell))
                    {
                        OnCell(row, col);
                    }
                }
            }
        }

        private int StoryViewportRows
        {
            get
            {
                return Mathf.Min(model.Rows, StoryZoomRows[storyZoomLevel]);
            }
        }

        private int StoryViewportColumns
        {
            get
            {
                int preferred = Mathf.Min(model.Columns, StoryZoomColumns[storyZoomLevel]);
                float preferredGap = preferred > 7 ? 3f : 5f;
                float preferredCell = (CurrentBoardHeight - preferredGap * (StoryViewportRows - 1)) / StoryViewportRows;
                int fittingColumns = Mathf.FloorToInt((CurrentBoardExtent + preferredGap) / (preferredCell + preferredGap));
                return Mathf.Min(model.Columns, Mathf.Max(preferred, fittingColumns));
            }
        }

        private float BoardPanelVisibleAmount => 1f - Mathf.Clamp01(boardPanelOffset / BoardPanelHiddenOffset);

        private float CurrentBoardX => BoardX + 20f * BoardPanelVisibleAmount;

        private float CurrentBoardExtent => BoardExtent + boardPanelOffset - 6f * BoardPanelVisibleAmount;

        private float CurrentBoardPanelXOffset => BoardContentXOffset + 20f * BoardPanelVisibleAmount;

        private float CurrentBoardHeight => StoryBoardHeight;

        private static Vector2 UnscaleBoardPanelPoint(Vector2 point)
        {
            point.x = BoardPanelScalePivotX + (point.x - BoardPanelScalePivotX) / BoardPanelHorizontalScale;
            return point;
        }

        private void PanStoryMap(int rowDelta, int columnDelta, bool preservePointer = false)
        {
            storyViewRow = Mathf.Clamp(storyViewRow + rowDelta, 0, model.Rows - StoryViewportRows);
            storyViewColumn = Mathf.Clamp(storyViewColumn + columnDelta, 0, model.Columns - StoryViewportColumns);

            if (!preservePointer)
            {
                boardPointerDown = false;
                CancelStoryMapDrag();
            }
        }

        private bool UpdateStoryPinchZoom()
        {
            Touchscreen touchscreen = Touchscreen.current;
            if (touchscreen == null)
            {
                storyPinchGestureActive = false;
                return false;
            }

            int pressedCount = 0;
            Vector2 first = default;
            Vector2 second = default;

            foreach (UnityEngine.InputSystem.Controls.TouchControl touch in touchscreen.touches)
            {
                if (!touch.press.isPressed)
                {
                    continue;
                }

                if (pressedCount == 0)
                {
                    first = ScreenToDesign(touch.position.ReadValue());
                }
                else if (pressedCount == 1)
                {
                    second = ScreenToDesign(touch.position.ReadValue());
                }

                pressedCount++;
                if (pressedCount >= 2)
                {
                    break;
                }
            }

            if (pressedCount >= 2)
            {
                float distance = Vector2.Distance(first, second);
                boardPointerDown = false;
                CancelStoryMapDrag();

                if (!storyPinchGestureActive)
                {
                    storyPinchGestureActive = true;
                    storyPinchLastDistance = distance;
                    storyPinchZoomRemainder = 0f;
                    return true;
                }

                storyPinchZoomRemainder += distance - storyPinchLastDistance;
                storyPinchLastDistance = distance;

                if (Time.unscaledTime < storyPinchNextZoomAt)
                {
                    return true;
                }

                if (storyPinchZoomRemainder >= StoryPinchZoomThreshold)
                {
                    ChangeStoryZoom(-1);
                    storyPinchZoomRemainder = 0f;
                    storyPinchNextZoomAt = Time.unscaledTime + StoryPinchZoomCooldown;
                }
                else if (storyPinchZoomRemainder <= -StoryPinchZoomThreshold)
                {
                    ChangeStoryZoom(1);
                    storyPinchZoomRemainder = 0f;
                    storyPinchNextZoomAt = Time.unscaledTime + StoryPinchZoomCooldown;
                }

                return true;
            }

            // When two pressed contacts become one, continue suppressing
            // board selection until the second lift.
            if (!storyPinchGestureActive)
            {
                return false;
            }

            if (pressedCount == 0)
            {
                storyPinchGestureActive = false;
                storyPinchLastDistance = 0f;
                storyPinchZoomRemainder = 0f;
            }

            return true;
        }

        private void ChangeStoryZoom(int direction)
        {
            int previousRows = StoryViewportRows;
            int previousColumns = StoryViewportColumns;
            int newLevel = Mathf.Clamp(storyZoomLevel + direction, 0, StoryZoomRows.Length - 1);
            if (newLevel == storyZoomLevel)
            {
                return;
            }

            float centerRow = storyViewRow + (previousRows - 1) * 0.5f;
            float centerColumn = storyViewColumn + (previousColumns - 1) * 0.5f;

            storyZoomLevel = newLevel;

            storyViewRow = Mathf.Clamp(
                Mathf.RoundToInt(centerRow - (StoryViewportRows - 1) * 0.5f),
                0,
                model.Rows - StoryViewportRows);
            storyViewColumn = Mathf.Clamp(
                Mathf.RoundToInt(centerColumn - (StoryViewportColumns - 1) * 0.5f),
                0,
                model.Columns - StoryViewportColumns);

            boardPointerDown = false;
            CancelStoryMapDrag();
        }

        private void BeginStoryMapDrag(Vector2 point)
        {
            storyMapDragActive = true;
            storyMapDragMoved = false;
            storyMapDragStart = point;
            storyMapDragLast = point;
            storyMapDragRemainder = Vector2.zero;
        }

        private void UpdateStoryMapDrag(Vector2 point)
        {
            if (!storyMapDragActive)
            {
                return;
            }

            bool crossedThreshold = !storyMapDragMoved
                && Vector2.Distance(point, storyMapDragStart) >= StoryMapDragThreshold;

            if (crossedThreshold)
            {
                storyMapDragMoved = true;
            }

            if (!storyMapDragMoved)
            {
                storyMapDragLast = point;
                return;
            }

            storyMapDragRemainder += crossedThreshold
                ? point - storyMapDragStart
                : point - storyMapDragLast;
            storyMapDragLast = point;

            GetBoardLayout(
                out int _,
                out int _,
                out int _,
                out int _,
                out float cell,
                out float gap,
                out Vector2 _);
            float step = cell + gap;

            while (Mathf.Abs(storyMapDragRemainder.x) >= step)
            {
                float direction = Mathf.Sign(storyMapDragRemainder.x);
                PanStoryMap(0, direction > 0f ? -1 : 1, true);
                storyMapDragRemainder.x -= direction * step;
            }

            while (Mathf.Abs(storyMapDragRemainder.y) >= step)
            {
                float direction = Mathf.Sign(storyMapDragRemainder.y);
                PanStoryMap(direction > 0f ? -1 : 1, 0, true);
                storyMapDragRemainder.y -= direction * step;
            }
        }

        private void CancelStoryMapDrag()
        {
            storyMapDragActive = false;
            storyMapDragMoved = false;
            storyMapDragRemainder = Vector2.zero;
        }

        private void ResetStoryPinchZoom()
        {
            storyPinchGestureActive = false;
            storyPinchLastDistance = 0f;
            storyPinchZoomRemainder = 0f;
            storyPinchNextZoomAt = 0f;
        }

        private void OpenOfficerProfile(UnitState unit)
        {
            if (unit?.IsOfficer != true || !OfficerCatalog.TryLocate(
                    unit.Officer.OfficerId,
                    out bool enemy,
                    out int commanderIndex)
                || commanderIndex >= 6)
            {
                return;
            }

            // Board dossiers are read-only and return to the unchanged match.
            profileOpenedFromBoard = true;
            storyIntroScrollPosition = Vector2.zero;
            storyIntroDragPointer = 0;

            if (enemy)
            {
                previewEnemyCommander = commanderIndex;
                pendingEnemyChapter = 0;
                enemyBioPopupOpen = true;
            }
            else
            {
                previewStoryCommander = commanderIndex;
                commanderBioPopupOpen = true;
            }

            PlayUi();
        }

        private void OpenConfirmation(ConfirmationAction action, bool playFeedback = true)
        {
            confirmationAction = action;
            boardPointerDown = false;

            if (playFeedback)
            {
                PlayUi();
            }
        }

        private void CloseConfirmation()
        {
            confirmationAction = ConfirmationAction.None;
            PlayUi();
        }

        private void UpdateConfirmationInput()
        {
            if (!TryGetPointerPress(out Vector2 point)) return;

            if (ConfirmNoRect.Contains(point))
            {
                CloseConfirmation();
            }
            else if (ConfirmYesRect.Contains(point))
            {
                ConfirmationAction action = confirmationAction;
                PlayUi();
                AbandonMatchToMenu(true);
                if (action == ConfirmationAction.NewGame) StartMatch();
            }
        }

        private void DrawConfirmationPopup()
        {
            GUI.DrawTexture(new Rect(0f, 0f, DesignWidth, DesignHeight), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0f, 0f, 0f, 0.76f), 0f, 0f);

            DrawSignalWindowFrame(ConfirmPanelRect, new Color32(3, 15, 26, 252));
            DrawChamferedFrame(
                new Rect(413f, 233f, 454f, 254f),
                new Color32(5, 22, 35, 255),
                new Color32(9, 48, 70, 255),
                2f,
                10f);

            Rect titlePlate = new Rect(420f, 242f, 440f, 62f);
            DrawChamferedFrame(
                titlePlate,
                new Color32(6, 27, 42, 255),
                new Color32(22, 92, 132, 255),
                3f,
                9f);
            GUI.Label(titlePlate, confirmationAction == ConfirmationAction.ExitCreator ? Localization.T("EDITOR VERLASSEN?", "LEAVE EDITOR?") : Localization.T("PARTIE VERLASSEN?", "LEAVE MATCH?"), popupTitleStyle);
            string message = confirmationAction == ConfirmationAction.ExitCreator
                ? Localization.T("Ungespeicherte Änderungen gehen verloren.\nEditor wirklich verlassen?", "Unsaved changes will be lost.\nReally leave the editor?")
                : onlineMatch && onlineManager?.IsMatchStarted == true
                    ? Localization.T("Match aufgeben?\nDies zählt als Niederlage.", "Forfeit match?\nThis counts as a loss.")
                    : confirmationAction == ConfirmationAction.NewGame
                        ? Localization.T("Aktuelle Partie verlassen und\neine neue Partie starten?", "Leave the current match and\nstart a new game?")
                        : Localization.T("Aktuelle Partie verlassen und\nzum Hauptmenü zurückkehren?", "Leave the current match and\nreturn to the main menu?");
            GUI.Label(new Rect(440f, 320f, 400f, 72f), message, subtitleStyle);

            DrawGraphicConfirmButton(ConfirmYesRect, Localization.T("JA", "YES"));
            DrawGraphicConfirmButton(ConfirmNoRect, Localization.T("NEIN", "NO"));
        }

        private void OpenLyraGateChoice(GridPos lyraPosition, GridPos gatePosition)
        {
            lyraGateChoiceLyra = lyraPosition;
            lyraGateChoiceGate = gatePosition;
            lyraGateChoiceOpen = true;
            boardPointerDown = false;
            PlayUi();
        }

        private void CloseLyraGateChoice()
        {
            lyraGateChoiceOpen = false;
            PlayUi();
        }

        private bool CanLyraUseChosenGate()
        {
            if (!model.IsInside(lyraGateChoiceLyra) || !model.IsInside(lyraGateChoiceGate))
            {
                return false;
            }

            UnitState lyra = model.Board[lyraGateChoiceLyra.Row, lyraGateChoiceLyra.Col];
            if (lyra?.IsOfficer != true || lyra.Officer.OfficerId != "lyra-sen")
            {
                return false;
            }

            bool arrivedByDraggingLyra = !lyraGateChoiceLyra.Equals(lyraGateChoiceGate);
            return (!arrivedByDraggingLyra || model.IsLegal(lyraGateChoiceLyra, lyraGateChoiceGate))
                && model.HasOpenJumpGateExit(lyraGateChoiceGate, lyra);
        }

        private void DrawLyraGateChoicePopup()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.78f));
            DrawSignalWindowFrame(LyraGateChoicePanelRect, new Color32(12, 8, 29, 255));

            GUI.Label(new Rect(365f, 242f, 550f, 52f), Localization.T("LYRA · GATE-AKTION", "LYRA · GATE ACTION"), popupTitleStyle);
            GUI.Label(new Rect(385f, 308f, 510f, 68f), Localization.T("Soll Lyra das Gate benutzen oder die gesamte Verbindung abbauen?", "Should Lyra use the gate or dismantle the entire connection?"), subtitleStyle);

            bool previousEnabled = GUI.enabled;
            GUI.enabled = CanLyraUseChosenGate();
            DrawConfirmButton(LyraGateThroughRect, Localization.T("DURCHGEHEN", "GO THROUGH"), Cyan);
            GUI.enabled = previousEnabled;
            DrawConfirmButton(LyraGateRemoveRect, Localization.T("ABBAUEN", "DISMANTLE"), Orange);
            DrawConfirmButton(LyraGateCancelRect, Localization.T("ABBRECHEN", "CANCEL"), new Color32(130, 145, 155, 255));
        }

        private void UpdateLyraGateChoiceInput()
        {
            if (!TryGetPointerPress(out Vector2 point)) return;

            if (LyraGateCancelRect.Contains(point))
            {
                CloseLyraGateChoice();
                return;
            }

            MatchActionResult result;
            string message;
            if (LyraGateThroughRect.Contains(point) && CanLyraUseChosenGate())
            {
                result = ExecuteMatchAction(MatchAction.Create(model, MatchActionType.TravelThroughGate, model.Turn, lyraGateChoiceLyra, lyraGateChoiceGate));
                message = Localization.T("Lyra Sen geht durch das Gate.", "Lyra Sen goes through the gate.");
            }
            else if (LyraGateRemoveRect.Contains(point))
            {
                result = ExecuteOfficerAction(OfficerAbilityType.RemoveLyraGate, lyraGateChoiceLyra, lyraGateChoiceGate);
                message = Localization.T("Lyra Sen hat die Gate-Verbindung abgebaut.", "Lyra Sen dismantled the gate connection.");
            }
            else return;

            lyraGateChoiceOpen = false;
            if (result.Success)
            {
                AppendPendingOfficerStatus(message);
                FinishTurn();
            }
            else
            {
                status = Localization.T("Diese Gate-Aktion ist nicht möglich.", "This gate action is not possible.");
                PlayUi();
            }
        }

        private void OpenCassianGateChoice(GridPos gatePosition)
        {
            cassianGateChoiceGate = gatePosition;
            cassianGateChoiceOpen = true;
            awaitingCassianGateTarget = false;
            boardPointerDown = false;
            PlayUi();
        }

        private void CloseCassianGateChoice()
        {
            cassianGateChoiceOpen = false;
            awaitingCassianGateTarget = false;
            cassianActionOfficer = null;
            PlayUi();
        }

        private void UpdateCassianGateChoiceInput()
        {
            if (!TryGetPointerPress(out Vector2 point)) return;

            if (CassianGateCancelRect.Contains(point))
            {
                CloseCassianGateChoice();
                return;
            }

            bool capture = CassianGateCaptureRect.Contains(point);
            if (!capture && !CassianGateDestroyRect.Contains(point)) return;

            MatchActionResult result = ExecuteOfficerAction(capture ? OfficerAbilityType.CassianCaptureGate : OfficerAbilityType.CassianDestroyGate, cassianActionOrigin, cassianGateChoiceGate);
            cassianGateChoiceOpen = false;
            cassianActionOfficer = null;
            if (result.Success)
            {
                AppendPendingOfficerStatus(capture
                    ? Localization.T("Cassian übernimmt die Gate-Verbindung.", "Cassian captures the gate connection.")
                    : Localization.T("Cassian zerstört die Gate-Verbindung.", "Cassian destroys the gate connection."));
                FinishTurn();
            }
            else
            {
                status = Localization.T("Diese Gate-Aktion ist nicht möglich.", "This gate action is not possible.");
                PlayUi();
            }
        }

        private void DrawCassianGateChoicePopup()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.78f));
            DrawSignalWindowFrame(CassianGateChoicePanelRect, new Color32(29, 10, 8, 255));

            GUI.Label(new Rect(365f, 242f, 550f, 52f), Localization.T("CASSIAN · GATE-AKTION", "CASSIAN · GATE ACTION"), popupTitleStyle);
            GUI.Label(new Rect(385f, 308f, 510f, 68f), Localization.T("Soll Cassian die gesamte Verbindung übernehmen oder zerstören?", "Should Cassian capture or destroy the entire connection?"), subtitleStyle);

            DrawConfirmButton(CassianGateCaptureRect, Localization.T("ÜBERNEHMEN", "CAPTURE"), Orange);
            DrawConfirmButton(CassianGateDestroyRect, Localization.T("ZERSTÖREN", "DESTROY"), new Color32(255, 82, 52, 255));
            DrawConfirmButton(CassianGateCancelRect, Localization.T("ABBRECHEN", "CANCEL"), new Color32(130, 145, 155, 255));
        }
    }
}
