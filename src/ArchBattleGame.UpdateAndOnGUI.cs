/*
 * Runs the per-frame input logic and the immediate-mode drawing for the game object. Update first
 * checks the blocking state and the timers. It then hands input to the single highest-priority
 * open popup and returns, so nothing beneath it sees input that frame. With no popup open, it runs
 * the current screen's input, the AI move timer, the arena tick and a per-screen Escape
 * navigation. OnGUI maps a fixed design-size canvas onto the window and draws the current screen,
 * disabled while any popup is open. It then draws the popups on top, so adding a popup means
 * adding its flag to the chains in both methods.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Order matters throughout: each early return below hides everything after it, including
        /// the AI move, the arena tick and the Escape handling, for that frame.
        /// </summary>
        private void Update()
        {
            // While the update client blocks the game, nothing here runs, not even the GUI
            // transform refresh.
            if (ArcBattleUpdateClient.BlocksGame)
            {
                return;
            }

            // Refreshed before any input handler runs, so pointer handling this frame uses the
            // same scale and offset that OnGUI will draw with.
            UpdateGuiTransform();

            // Once the forfeit-victory deadline passes on the unscaled clock, the match is
            // abandoned to the menu, passing false. Before the deadline, the check below freezes
            // the rest of the frame so only the banner is live.
            if (onlineForfeitVictory && Time.unscaledTime >= onlineForfeitVictoryUntil)
            {
                AbandonMatchToMenu(false);
                return;
            }

            if (onlineForfeitVictory)
            {
                return;
            }

            // The panel eases toward its hidden or shown offset at 920 units per unscaled second,
            // so a time-scale change does not slow it; at 60 fps that is about 15.3 units per
            // frame. While the tab is pressed, the easing is skipped and the offset stays wherever
            // it was last set.
            if (!boardPanelTabPointerDown)
            {
                float targetPanelOffset = boardPanelCollapsed ? BoardPanelHiddenOffset : 0f;
                boardPanelOffset = Mathf.MoveTowards(boardPanelOffset, targetPanelOffset, 920f * Time.unscaledDeltaTime);
            }

            if (screen == ScreenMode.Board)
            {
                // Keeps the story viewport inside the board. For example, 30 columns with a
                // 12-column viewport allows first columns 0 through 18.
                storyViewColumn = Mathf.Clamp(storyViewColumn, 0, model.Columns - StoryViewportColumns);
            }

            // This only compares the time against the deadline, so the save fires on every frame
            // until nextActiveMatchAutosaveAt is moved past the current unscaled time.
            if (screen == ScreenMode.Board && Time.unscaledTime >= nextActiveMatchAutosaveAt) SaveActiveMatch();

            // Announcement polling waits for profile initialisation, and the busy flag keeps a
            // second request from starting while one is in flight.
            if (profileInitializationComplete && !announcementBusy && Time.unscaledTime >= nextAnnouncementPollAt)
                RefreshAnnouncementsAsync();

            // Bug reports for admins are polled only from the main menu, with the admin menu
            // visible and no load already running.
            if (profileInitializationComplete && AdminMenuVisible && screen == ScreenMode.Menu && !adminBugReportBusy && Time.unscaledTime >= nextAdminBugReportPollAt)
                LoadAdminBugReports();

            // No new announcement is pulled while the name popup is open, so that popup always
            // wins. Because this runs before the announcement check, an announcement it makes
            // current gets input in this same frame.
            if (!commanderNamePopupOpen)
                ShowNextAnnouncement();
            // From here on, each open popup takes the frame's input and returns, in a fixed
            // priority order: name entry, announcement, incoming challenge, chat, and so on.
            if (commanderNamePopupOpen)
            {
                UpdateCommanderNamePopupInput();
                return;
            }

            if (currentAnnouncement != null)
            {
                UpdateAnnouncementPopupInput();
                return;
            }

            // An incoming direct challenge has no Escape handling here; its own input handler must
            // dismiss it.
            if (incomingDirectChallenge != null)
            {
                UpdateIncomingDirectChallengeInput();
                return;
            }

            if (chatPopupOpen)
            {
                UpdateChatPopupInput();
                return;
            }

            // Escape is read after the popup's own handler has run, so a key the handler already
            // acted on can still close the popup in the same frame.
            if (bugReportPopupOpen)
            {
                UpdateBugReportPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseBugReportPopup();
                return;
            }

            if (awardOverviewOpen)
            {
                UpdateAwardOverviewInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseAwardOverview();
                return;
            }

            // Escape peels one layer at a time: an open player profile closes first, and only then
            // the rankings popup, together with the alliances panel and its scroll-drag pointer.
            if (rankingsPopupOpen)
            {
                UpdateRankingsPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true)
                {
                    if (playerProfileOpen)
                    {
                        ClosePlayerProfile();
                    }
                    else
                    {
                        rankingsPopupOpen = false;
                        alliancesPanelOpen = false;
                        rankingScrollDragPointer = 0;
                    }
                }
                return;
            }

            // Escaping the online popup also leaves any online session and drops a pending admin
            // quick-match test map, so a later open starts fresh.
            if (onlinePopupOpen)
            {
                UpdateOnlinePopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true)
                {
                    onlineManager?.LeaveOnlineSession();
                    onlinePopupOpen = false;
                    pendingAdminQuickMatchTestMap = null;
                }

                return;
            }

            // Escape here only clears the flag; no close routine is called for match setup.
            if (matchSetupOpen)
            {
                UpdateMatchSetupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) matchSetupOpen = false;

                return;
            }

            if (enemyBioPopupOpen)
            {
                UpdateEnemyBioPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseEnemyBioPopup();

                return;
            }

            if (enemyRosterPopupOpen)
            {
                UpdateEnemyRosterPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseEnemyRosterPopup();

                return;
            }

            if (commanderBioPopupOpen)
            {
                UpdateCommanderBioPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseCommanderBioPopup();

                return;
            }

            if (epiloguePopupOpen)
            {
                UpdateEpiloguePopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseEpiloguePopup();

                return;
            }

            if (chapterSixPopupOpen)
            {
                UpdateChapterSixPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseChapterSixPopup();

                return;
            }

            if (chapterFivePopupOpen)
            {
                UpdateChapterFivePopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseChapterFivePopup();

                return;
            }

            if (chapterFourPopupOpen)
            {
                UpdateChapterFourPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseChapterFourPopup();

                return;
            }

            if (chapterThreePopupOpen)
            {
                UpdateChapterThreePopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseChapterThreePopup();

                return;
            }

            if (chapterTwoPopupOpen)
            {
                UpdateChapterTwoPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseChapterTwoPopup();

                return;
            }

            if (chapterOnePopupOpen)
            {
                UpdateChapterOnePopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseChapterOnePopup();

                return;
            }

            // The chapter number doubles as the open flag: any value above zero means the mission
            // popup is showing.
            if (storyMissionPopupChapter > 0)
            {
                UpdateStoryMissionPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseStoryMissionPopup();

                return;
            }

            if (storyIntroPopupOpen)
            {
                UpdateStoryIntroPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseStoryIntroPopup();

                return;
            }

            if (storyPopupOpen)
            {
                UpdateStoryPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseStoryPopup();

                return;
            }

            // In input priority, a pending confirmation sits above the two gate choices. OnGUI
            // draws the confirmation after them instead.
            if (confirmationAction != ConfirmationAction.None)
            {
                UpdateConfirmationInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseConfirmation();

                return;
            }

            if (lyraGateChoiceOpen)
            {
                UpdateLyraGateChoiceInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseLyraGateChoice();

                return;
            }

            if (cassianGateChoiceOpen)
            {
                UpdateCassianGateChoiceInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseCassianGateChoice();

                return;
            }

            // Escape closes the sound popup with false, the same argument every other Escape path
            // here would need to match.
            if (soundPopupOpen)
            {
                UpdateSoundPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseSoundPopup(false);

                return;
            }

            if (factoryProductionPopupOpen)
            {
                UpdateFactoryProductionPopupInput();
                if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) CloseFactoryProductionPopup();

                return;
            }

            // A focused creator field takes Escape itself, closing only its innermost layer.
            bool creatorTakesEscape = creatorTextField != CreatorTextField.None;
            // The creator flag above is captured before the map creator's input runs, so a field
            // closed by that input this frame still keeps Escape from opening the exit
            // confirmation. Help and Arena have no case here; the arena is handled separately
            // below.
            switch (screen)
            {
                case ScreenMode.Menu: UpdateGraphicMenuInput(); break;
                case ScreenMode.Admin: UpdateAdminMenuInput(); break;
                case ScreenMode.AccountManagement: UpdateAccountManagementInput(); break;
                case ScreenMode.RewardAdministration: UpdateRewardAdministrationInput(); break;
                case ScreenMode.CreditsAdministration: UpdateCreditsAdministrationInput(); break;
                case ScreenMode.ArmyDesigner: UpdateArmyDesignerInput(); break;
                case ScreenMode.MessagingAdministration: UpdateMessagingAdministrationInput(); break;
                case ScreenMode.OnlineMessagingAdministration: UpdateOnlineMessagingAdministrationInput(); break;
                case ScreenMode.GlobalSystemMessageAdministration: UpdateGlobalSystemMessageAdministrationInput(); break;
                case ScreenMode.AnnouncementAdministration: UpdateAnnouncementAdministrationInput(); break;
                case ScreenMode.BugReportAdministration: UpdateBugReportAdministrationInput(); break;
                case ScreenMode.BotAdministration: UpdateBotAdministrationInput(); break;
                case ScreenMode.MapCreator: UpdateMapCreatorInput(); break;
                case ScreenMode.Board: UpdateBoardInput(); break;
                case ScreenMode.Victory: UpdateVictoryInput(); break;
            }

            // The AI timer uses scaled Time.time, unlike the other timers, and a value of zero or
            // below means nothing is scheduled. It is cleared before the move, so each schedule
            // yields one move, and a new schedule made by PerformAiMove is not overwritten.
            if (screen == ScreenMode.Board && aiMoveAt > 0f && Time.time >= aiMoveAt)
            {
                aiMoveAt = -1f;
                PerformAiMove();
            }

            if (screen == ScreenMode.Arena)
            {
                // While an online opponent's departure is pending, the arena is frozen entirely:
                // no countdown, no simulation, and no Escape pause.
                if (onlineMatch && onlineManager?.OpponentDeparturePending == true)
                {
                    return;
                }

                // Input and simulation start only once the countdown has fallen to the fight
                // duration. For example, a 3.5 s countdown with a 1 s fight duration gives 2.5 s
                // without arena input.
                bool arenaInputReady = arenaCountdownRemaining <= ArenaCountdownFightDuration;
                // A true result means the panel consumed the frame, so neither the countdown nor
                // the simulation advances and Escape is not checked.
                if (arenaInputReady && UpdateArenaPanelInput())
                {
                    return;
                }

                if (!arenaPaused)
                {
                    // The countdown runs on scaled time and stops at zero. Pausing stops both the
                    // countdown and the simulation.
                    arenaCountdownRemaining = Mathf.Max(0f, arenaCountdownRemaining - Time.deltaTime);
                    if (arenaInputReady) UpdateArena(Time.deltaTime);
                }
            }

            // Escape acts as a back step chosen per screen. Most admin sub-screens return to their
            // parent, nested panels close first, and on the main menu Escape quits the
            // application.
            if (Keyboard.current?.escapeKey.wasPressedThisFrame == true)
            {
                // Pausing toggles only after the countdown has reached the fight phase; earlier
                // presses fall through and do nothing.
                if (screen == ScreenMode.Arena && arenaCountdownRemaining <= ArenaCountdownFightDuration)
                {
                    arenaPaused = !arenaPaused;
                    return;
                }
                else if (screen == ScreenMode.Board)
                {
                    // Leaving an ongoing board match always goes through a confirmation instead of
                    // switching screens directly.
                    OpenConfirmation(ConfirmationAction.MainMenu, true);
                    return;
                }
                else if (screen == ScreenMode.Victory)
                {
                    AbandonMatchToMenu(true);
                    return;
                }
                else if (screen == ScreenMode.Help) screen = ScreenMode.Menu;
                else if (screen == ScreenMode.ArmyDesigner) CloseArmyDesignerToProfile();
                else if (screen == ScreenMode.BotAdministration) screen = ScreenMode.Admin;
                else if (screen == ScreenMode.AccountManagement)
                {
                    // An open player profile is closed before leaving account management.
                    if (playerProfileOpen) ClosePlayerProfile();
                    else screen = ScreenMode.Admin;
                }
                else if (screen == ScreenMode.RewardAdministration)
                {
                    // Three layers unwind in order: the rewards popup, then the player profile,
                    // then the screen itself.
                    if (playerRewardsPopupOpen) playerRewardsPopupOpen = false;
                    else if (playerProfileOpen) ClosePlayerProfile();
                    else screen = ScreenMode.Admin;
                }
                else if (screen == ScreenMode.MessagingAdministration) screen = ScreenMode.Admin;
                else if (screen == ScreenMode.OnlineMessagingAdministration) screen = ScreenMode.MessagingAdministration;
                else if (screen == ScreenMode.GlobalSystemMessageAdministration) screen = ScreenMode.MessagingAdministration;
                else if (screen == ScreenMode.AnnouncementAdministration) screen = ScreenMode.MessagingAdministration;
                else if (screen == ScreenMode.BugReportAdministration)
                {
                    // A pending delete confirmation is dismissed before leaving the bug report
                    // screen.
                    if (adminBugReportDeleteConfirmationOpen) adminBugReportDeleteConfirmationOpen = false;
                    else screen = ScreenMode.MessagingAdministration;
                }
                else if (screen == ScreenMode.MapCreator && !creatorTakesEscape) OpenConfirmation(ConfirmationAction.ExitCreator, true);
                else if (screen == ScreenMode.Admin)
                {
                    // The story editor closes first, then the monthly confirmation, and only then
                    // does the admin screen return to the menu.
                    if (adminStoryEditorOpen) CloseAdminStoryEditor();
                    else if (adminMonthlyConfirmationOpen) adminMonthlyConfirmationOpen = false;
                    else screen = ScreenMode.Menu;
                }
                else if (screen == ScreenMode.Menu) Application.Quit();
            }
        }

        /// <summary>
        /// Draws one frame of the interface: the screen first, then overlays and popups in
        /// back-to-front order.
        /// </summary>
        private void OnGUI()
        {
            // During an update check the interface is still drawn (greyed out below). When the
            // game is blocked with no check running, nothing is drawn.
            if (ArcBattleUpdateClient.BlocksGame && !ArcBattleUpdateClient.IsChecking)
            {
                return;
            }

            // Styles are ensured before anything is drawn, and the transform is refreshed so
            // drawing matches Update's hit-testing.
            EnsureStyles();
            UpdateGuiTransform();
            float scale = guiScale;
            float offsetX = guiOffset.x;
            float offsetY = guiOffset.y;
            // The caller's matrix is saved and restored at the end, so the scaling stays local to
            // this method.
            Matrix4x4 previousMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            // With the identity matrix, the whole physical window is filled black, leaving bars
            // around the scaled canvas. The TRS matrix then maps design coordinates as offset +
            // point × scale; at scale 0.5 with offset (100, 0), the design point (200, 300) lands
            // at (200, 150).
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, Color.black, 0f, 0f);
            GUI.matrix = Matrix4x4.TRS(new Vector3(offsetX, offsetY, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));

            // The background colour covers only the design area, inside the black bars.
            GUI.DrawTexture(new Rect(0, 0, DesignWidth, DesignHeight), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, Background, 0f, 0f);

            // The enabled state is saved so the popups drawn after the screen can be interactive
            // again.
            bool previousGuiEnabled = GUI.enabled;
            if (ArcBattleUpdateClient.BlocksGame)
            {
                // While blocked, for example during an update check, the screen is drawn but
                // cannot be clicked.
                GUI.enabled = false;
            }

            // The same set of popups that Update checks. While any is open, the screen beneath is
            // drawn disabled, so clicks cannot reach it through the popup.
            if (commanderNamePopupOpen || chatPopupOpen || currentAnnouncement != null || incomingDirectChallenge != null || bugReportPopupOpen || awardOverviewOpen || rankingsPopupOpen || onlinePopupOpen || matchSetupOpen || enemyBioPopupOpen || enemyRosterPopupOpen || commanderBioPopupOpen || epiloguePopupOpen || chapterSixPopupOpen || chapterFivePopupOpen || chapterFourPopupOpen || chapterThreePopupOpen || chapterTwoPopupOpen || chapterOnePopupOpen || storyMissionPopupChapter > 0 || storyIntroPopupOpen || storyPopupOpen || soundPopupOpen || factoryProductionPopupOpen || lyraGateChoiceOpen || cassianGateChoiceOpen || confirmationAction != ConfirmationAction.None)
            {
                GUI.enabled = false;
            }

            switch (screen)
            {
                case ScreenMode.Menu: DrawMenu(); break;
                case ScreenMode.Help: DrawHelp(); break;
                case ScreenMode.Admin: DrawAdminMenu(); break;
                case ScreenMode.AccountManagement: DrawAccountManagement(); break;
                case ScreenMode.RewardAdministration: DrawRewardAdministration(); break;
                case ScreenMode.CreditsAdministration: DrawCreditsAdministration(); break;
                // Later draw calls appear on top: the menu is the backdrop, an open player profile
                // sits over it, and the designer is drawn last.
                case ScreenMode.ArmyDesigner:
                    DrawMenu();
                    if (playerProfileOpen) DrawPlayerProfile();
                    DrawArmyDesigner();
                    break;
                case ScreenMode.MessagingAdministration:
                    DrawMessagingAdministration();
                    break;
                case ScreenMode.OnlineMessagingAdministration:
                    DrawOnlineMessagingAdministration();
                    break;
                case ScreenMode.GlobalSystemMessageAdministration:
                    DrawGlobalSystemMessageAdministration();
                    break;
                case ScreenMode.AnnouncementAdministration:
                    DrawAnnouncementAdministration();
                    break;
                case ScreenMode.BugReportAdministration:
                    DrawBugReportAdministration();
                    break;
                case ScreenMode.BotAdministration:
                    DrawBotAdministration();
                    break;
                case ScreenMode.MapCreator: DrawMapCreator(); break;
                case ScreenMode.Board: DrawBoard(); break;
                case ScreenMode.Arena: DrawArena(); break;
                // The finished board stays visible under the victory panel.
                case ScreenMode.Victory:
                    DrawBoard();
                    DrawVictory();
                    break;
            }

            // Restored before the overlays and popups so they are drawn with the enabled state the
            // frame began with.
            GUI.enabled = previousGuiEnabled;

            // Disconnect and forfeit overlays sit above the screen but below the popups drawn
            // next.
            if (onlineMatch && onlineManager?.OpponentDeparturePending == true) DrawOnlineDisconnectOverlay();
            if (onlineForfeitVictory) DrawOnlineForfeitVictory();

            // Only one of these popups is drawn per frame, in nearly the same priority as Update's
            // input chain. Rankings is the exception: an open player profile is drawn over it.
            if (chatPopupOpen) DrawChatPopup();
            else if (bugReportPopupOpen) DrawBugReportPopup();
            else if (awardOverviewOpen) DrawAwardOverview();
            else if (rankingsPopupOpen)
            {
                if (alliancesPanelOpen) DrawAlliancesPopup();
                else DrawRankingsPopup();
                if (playerProfileOpen) DrawPlayerProfile();
            }
            else if (onlinePopupOpen) DrawOnlinePopup();
            else if (matchSetupOpen) DrawMatchSetupPopup();
            else if (enemyBioPopupOpen) DrawEnemyBioPopup();
            else if (enemyRosterPopupOpen) DrawEnemyRosterPopup();
            else if (commanderBioPopupOpen) DrawCommanderBioPopup();
            else if (epiloguePopupOpen) DrawEpiloguePopup();
            else if (chapterSixPopupOpen) DrawChapterSixPopup();
            else if (chapterFivePopupOpen) DrawChapterFivePopup();
            else if (chapterFourPopupOpen) DrawChapterFourPopup();
            else if (chapterThreePopupOpen) DrawChapterThreePopup();
            else if (chapterTwoPopupOpen) DrawChapterTwoPopup();
            else if (chapterOnePopupOpen) DrawChapterOnePopup();
            else if (storyMissionPopupChapter > 0) DrawStoryMissionPopup();
            else if (storyIntroPopupOpen) DrawStoryIntroPopup();
            else if (storyPopupOpen) DrawStoryPopup();
            else if (soundPopupOpen) DrawSoundPopup();
            else if (factoryProductionPopupOpen) DrawFactoryProductionPopup();
            else if (lyraGateChoiceOpen) DrawLyraGateChoicePopup();
            else if (cassianGateChoiceOpen) DrawCassianGateChoicePopup();
            // These last popups force GUI.enabled on so they stay usable over everything else. A
            // confirmation is drawn only when no incoming challenge is showing.
            if (incomingDirectChallenge != null)
            {
                GUI.enabled = true;
                DrawIncomingDirectChallengePopup();
            }
            else if (confirmationAction != ConfirmationAction.None) DrawConfirmationPopup();
            // Announcements are drawn after challenges and confirmations, so they appear above
            // both.
            if (currentAnnouncement != null)
            {
                GUI.enabled = true;
                DrawAnnouncementPopup();
            }
            // The name popup comes last, on top of everything, matching its first place in
            // Update's input priority.
            if (commanderNamePopupOpen)
            {
                GUI.enabled = true;
                DrawCommanderNamePopup();
            }

            // Restores the matrix saved at the start, undoing the design-space scaling for any
            // later GUI code.
            GUI.matrix = previousMatrix;
        }
    }
}
