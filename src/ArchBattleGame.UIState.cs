/*
 * Runs the admin screens: keyboard editing of the announcement text fields, the admin menu, the
 * credits editor, the reward player search and the story text editor. Each screen has a Draw
 * method and an Update method. The Draw method paints immediate-mode GUI and ignores every
 * GUI.Button result. The Update method tests the same Rects against TryGetPointerPress and reads
 * the Input System keyboard, so a Rect changed in one must change in the other. Text fields keep a
 * caret index and a selection anchor, where -1 means no selection. The draw side shows these by
 * inserting marker characters into a copy of the text. Async searches and saves check screen again
 * after each await and drop their result if the admin has left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame
    {
        /// <summary>
        /// Runs once per frame for the focused announcement field. A touch keyboard, if one is
        /// open, is mirrored first, and then hardware keys are read. Each Ctrl shortcut returns at
        /// once, so only one of them acts in a frame. Arrows, Home and End are separate ifs that
        /// can all apply in the same frame, and each works from the value read before them.
        /// </summary>
        private void UpdateAnnouncementAdministrationKeyboard()
        {
            // While a touch keyboard is open it owns the text. Each frame its text, cut to the
            // field's limit, replaces the field, the caret goes to the end and any selection is
            // dropped. Example: a limit of 80 and 95 typed characters keeps the first 80, with the
            // caret at 80.
            if (
                announcementAdministrationTouchKeyboard != null
                && announcementAdministrationField != AnnouncementAdministrationField.None
            )
            {
                // The touch keyboard's text is treated as empty when null, so Length and Substring
                // below always have a string.
                var liveText = announcementAdministrationTouchKeyboard.text ?? string.Empty;
                var liveLimit = AnnouncementAdministrationLimit(announcementAdministrationField);
                if (liveText.Length > liveLimit)
                    liveText = liveText.Substring(0, liveLimit);
                SetAnnouncementAdministrationField(announcementAdministrationField, liveText);
                // The caret must follow the touch keyboard's text because that keyboard edits at
                // its own position, which this code does not track.
                announcementAdministrationCursor = liveText.Length;
                announcementAdministrationSelectionAnchor = -1;
                // Any status other than Visible, such as the keyboard being closed or cancelled,
                // ends editing of the field.
                if (
                    announcementAdministrationTouchKeyboard.status
                    != TouchScreenKeyboard.Status.Visible
                )
                    BlurAnnouncementAdministrationField();
            }
            // Hardware key handling needs both a keyboard device and a focused field; without
            // either the method stops here.
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (
                keyboard == null
                || announcementAdministrationField == AnnouncementAdministrationField.None
            )
                return;
            var value = GetAnnouncementAdministrationField(
                announcementAdministrationField
            );
            // The caret is clamped because the stored text may have become shorter since it was
            // placed. Insert and Remove below need an index between 0 and Length.
            announcementAdministrationCursor = Mathf.Clamp(
                announcementAdministrationCursor,
                0,
                value.Length
            );
            // Shift turns every caret move below into a selection extension; Ctrl switches arrows
            // to word or paragraph jumps and enables the clipboard shortcuts.
            var keyboardSelecting = keyboard.shiftKey.isPressed;
            var keyboardControl =
                keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            // Ctrl+A selects everything by putting the anchor at 0 and the caret at the end.
            if (keyboardControl && keyboard.aKey.wasPressedThisFrame)
            {
                announcementAdministrationSelectionAnchor = 0;
                announcementAdministrationCursor = value.Length;
                return;
            }
            // Ctrl+C copies the selected text to the system clipboard and leaves the field
            // unchanged.
            if (keyboardControl && keyboard.cKey.wasPressedThisFrame)
            {
                GUIUtility.systemCopyBuffer = SelectedText(
                    value,
                    announcementAdministrationSelectionAnchor,
                    announcementAdministrationCursor,
                    false
                );
                return;
            }
            if (keyboardControl && keyboard.xKey.wasPressedThisFrame)
            {
                // Ctrl+X copies the selection first and then writes the field back without it.
                GUIUtility.systemCopyBuffer = SelectedText(
                    value,
                    announcementAdministrationSelectionAnchor,
                    announcementAdministrationCursor,
                    false
                );
                SetAnnouncementAdministrationField(
                    announcementAdministrationField,
                    DeleteAnnouncementAdministrationSelection(value)
                );
                return;
            }
            if (keyboardControl && keyboard.vKey.wasPressedThisFrame)
            {
                // Paste replaces the selection and never lets the text grow beyond the field's
                // limit; a null clipboard pastes nothing.
                var clipboardText = GUIUtility.systemCopyBuffer ?? string.Empty;
                var textLimit = AnnouncementAdministrationLimit(
                    announcementAdministrationField
                );
                // The selection is removed first, so its length counts as free room. The caret is
                // clamped again because that removal can move it.
                value = DeleteAnnouncementAdministrationSelection(value);
                announcementAdministrationCursor = Mathf.Clamp(
                    announcementAdministrationCursor,
                    0,
                    value.Length
                );
                // Example: a limit of 200, 195 characters left after deleting the selection and 12
                // on the clipboard give pasteRoom 5. Only the first 5 characters are inserted and
                // the caret moves 5 to the right. Mathf.Max keeps the room at 0 when the text
                // already exceeds the limit, so Substring never gets a negative length.
                var pasteRoom = Mathf.Max(0, textLimit - value.Length);
                if (clipboardText.Length > pasteRoom)
                    clipboardText = clipboardText.Substring(0, pasteRoom);
                SetAnnouncementAdministrationField(
                    announcementAdministrationField,
                    value.Insert(announcementAdministrationCursor, clipboardText)
                );
                // The caret ends right after the pasted text, ready for further typing.
                announcementAdministrationCursor += clipboardText.Length;
                return;
            }
            // Left and Right move one character, or to a word boundary with Ctrl. With Shift held,
            // keyboardSelecting makes the move extend the selection instead of dropping it.
            if (keyboard.leftArrowKey.wasPressedThisFrame)
                MoveAnnouncementAdministrationCursor(
                    keyboardControl
                        ? PreviousWordBoundary(
                            value,
                            announcementAdministrationCursor
                        )
                        : announcementAdministrationCursor - 1,
                    keyboardSelecting
                );
            // The target may step past the end here; clamping is left to
            // MoveAnnouncementAdministrationCursor.
            if (keyboard.rightArrowKey.wasPressedThisFrame)
                MoveAnnouncementAdministrationCursor(
                    keyboardControl
                        ? NextWordBoundary(value, announcementAdministrationCursor)
                        : announcementAdministrationCursor + 1,
                    keyboardSelecting
                );
            // Ctrl+Up and Ctrl+Down jump between paragraph boundaries in every field. Plain Up and
            // Down move a line only in the Message field and do nothing in the single-line fields.
            if (keyboardControl && keyboard.upArrowKey.wasPressedThisFrame)
                MoveAnnouncementAdministrationCursor(
                    PreviousParagraphBoundary(
                        value,
                        announcementAdministrationCursor
                    ),
                    keyboardSelecting
                );
            else if (
                announcementAdministrationField == AnnouncementAdministrationField.Message
                && keyboard.upArrowKey.wasPressedThisFrame
            )
                MoveAnnouncementAdministrationCursor(
                    AnnouncementAdministrationVerticalCursor(
                        value,
                        announcementAdministrationCursor,
                        -1
                    ),
                    keyboardSelecting
                );
            if (keyboardControl && keyboard.downArrowKey.wasPressedThisFrame)
                MoveAnnouncementAdministrationCursor(
                    NextParagraphBoundary(value, announcementAdministrationCursor),
                    keyboardSelecting
                );
            else if (
                announcementAdministrationField == AnnouncementAdministrationField.Message
                && keyboard.downArrowKey.wasPressedThisFrame
            )
                MoveAnnouncementAdministrationCursor(
                    AnnouncementAdministrationVerticalCursor(
                        value,
                        announcementAdministrationCursor,
                        1
                    ),
                    keyboardSelecting
                );
            // Home and End go to the start and end of the whole text, not of the current line.
            if (keyboard.homeKey.wasPressedThisFrame)
                MoveAnnouncementAdministrationCursor(0, keyboardSelecting);
            if (keyboard.endKey.wasPressedThisFrame)
                MoveAnnouncementAdministrationCursor(value.Length, keyboardSelecting);
            // Only the first matching case applies. A selection is deleted as a whole, Ctrl
            // deletes up to a word boundary, and otherwise one character goes. The caret checks
            // keep Backspace from acting at the start and Delete from acting at the end.
            if (
                keyboard.backspaceKey.wasPressedThisFrame
                || keyboard.deleteKey.wasPressedThisFrame
            )
            {
                if (
                    HasTextSelection(
                        announcementAdministrationSelectionAnchor,
                        announcementAdministrationCursor
                    )
                )
                {
                    SetAnnouncementAdministrationField(
                        announcementAdministrationField,
                        DeleteAnnouncementAdministrationSelection(value)
                    );
                }
                else if (
                    keyboardControl
                    && keyboard.backspaceKey.wasPressedThisFrame
                    && announcementAdministrationCursor > 0
                )
                {
                    // Ctrl+Backspace removes everything from the previous word boundary up to the
                    // caret, and the caret moves back to that boundary.
                    var target = PreviousWordBoundary(
                        value,
                        announcementAdministrationCursor
                    );
                    SetAnnouncementAdministrationField(
                        announcementAdministrationField,
                        value.Remove(
                            target,
                            announcementAdministrationCursor - target
                        )
                    );
                    announcementAdministrationCursor = target;
                }
                else if (
                    keyboardControl
                    && keyboard.deleteKey.wasPressedThisFrame
                    && announcementAdministrationCursor < value.Length
                )
                {
                    // Ctrl+Delete removes from the caret to the next word boundary. The caret
                    // index stays, since the text after it shifts left.
                    var end = NextWordBoundary(
                        value,
                        announcementAdministrationCursor
                    );
                    SetAnnouncementAdministrationField(
                        announcementAdministrationField,
                        value.Remove(
                            announcementAdministrationCursor,
                            end - announcementAdministrationCursor
                        )
                    );
                }
                else if (
                    keyboard.backspaceKey.wasPressedThisFrame
                    && announcementAdministrationCursor > 0
                )
                {
                    // Example: the text abc with the caret at 2 becomes ac with the caret at 1.
                    SetAnnouncementAdministrationField(
                        announcementAdministrationField,
                        value.Remove(announcementAdministrationCursor - 1, 1)
                    );
                    announcementAdministrationCursor -= 1;
                }
                else if (
                    keyboard.deleteKey.wasPressedThisFrame
                    && announcementAdministrationCursor < value.Length
                )
                {
                    SetAnnouncementAdministrationField(
                        announcementAdministrationField,
                        value.Remove(announcementAdministrationCursor, 1)
                    );
                }
            }
            // Enter is checked before Tab, so pressing both in one frame only runs the Enter
            // handling.
            if (
                keyboard.enterKey.wasPressedThisFrame
                || keyboard.numpadEnterKey.wasPressedThisFrame
            )
            {
                // The Message field takes newlines. Its text is read again instead of reusing
                // value, because Backspace or Delete earlier in this same frame may already have
                // changed the field. Any selection is replaced by the newline.
                if (
                    announcementAdministrationField
                    == AnnouncementAdministrationField.Message
                )
                {
                    // Multiline
                    value = DeleteAnnouncementAdministrationSelection(
                        GetAnnouncementAdministrationField(
                            announcementAdministrationField
                        )
                    );
                    announcementAdministrationCursor = Mathf.Clamp(
                        announcementAdministrationCursor,
                        0,
                        value.Length
                    );
                    // A newline goes in at the caret only while the text is under 4000 characters.
                    // The post-increment sits inside the true branch, so at 4000 or more neither
                    // the text nor the caret changes. Example: ab with the caret at 1 becomes a,
                    // newline, b with the caret at 2.
                    SetAnnouncementAdministrationField(
                        announcementAdministrationField,
                        (value.Length < 4000)
                            ? value.Insert(announcementAdministrationCursor++, "\n")
                            : value
                    );
                    // Returning here keeps the Tab check from running in the same frame.
                    return;
                }
                else
                    BlurAnnouncementAdministrationField(); // Single-line field.
            }
            else if (keyboard.tabKey.wasPressedThisFrame)
            {
                // Tab leaves any field, the Message field included, without inserting a tab
                // character.
                BlurAnnouncementAdministrationField();
            }
        }

        /// <summary>
        /// Returns the text to draw for one field. It is unchanged unless that field has focus;
        /// otherwise selection markers or a blinking caret are inserted. Only the returned copy
        /// gets markers, never the stored value.
        /// </summary>
        private string AnnouncementAdministrationTextDisplay(
            AnnouncementAdministrationField field,
            string value
        )
        {
            var text = value ?? string.Empty;
            if (announcementAdministrationField != field)
                return text;
            // A local clamped copy is used so drawing never changes the caret field itself.
            var cursor = Mathf.Clamp(
                announcementAdministrationCursor,
                0,
                text.Length
            );
            if (
                HasTextSelection(announcementAdministrationSelectionAnchor, cursor)
            )
            {
                TextSelectionRange(
                    announcementAdministrationSelectionAnchor,
                    cursor,
                    out var start,
                    out var end
                );
                // The end marker goes in first, so the start index still points at the same
                // character as long as start is not after end. Example: hello with a selection
                // from 1 to 3 becomes hel▐lo, then h▌el▐lo.
                return text.Insert(end, "▐").Insert(start, "▌");
            }
            // Unscaled time keeps the caret blinking when Time.timeScale is 0. The bar shows for
            // the first 0.55 s of each second, and a space stands in for the rest so the text does
            // not jump by a character.
            return text.Insert(
                cursor,
                (Time.unscaledTime % 1f) < 0.55f ? "|" : " "
            );
        }
        /// <summary>
        /// An open story or character editor replaces the whole menu. Every labelled graphic is
        /// paired with a GUI.Button in menuHotspotStyle over the same Rect, and the button's bool
        /// result is never read.
        /// </summary>
        private void DrawAdminMenu()
        {
            if (adminStoryEditorOpen)
            {
                DrawAdminStoryEditor();
                return;
            }
            if (adminCharacterEditorOpen)
            {
                DrawAdminCharacterEditor();
                return;
            }
            // The menu uses the same 1080 by 660 frame at 100,30 as the credits and rewards
            // screens, and the confirmation dimming below covers exactly this area.
            DrawSignalWindowFrame(
                new Rect(100f, 30f, 1080f, 660f),
                new Color32(3, 17, 28, 252)
            );
            DrawBrandTitle(
                new Rect(350, 45, 580, 65f),
                TextAnchor.MiddleCenter
            );
            GUI.Label(
                new Rect(350, 108, 580f, 42),
                "ADMIN MENU",
                popupTitleStyle
            );
            GUI.Label(
                new Rect(150, 164, 470, 32),
                Localization.T("INHALTE & TESTS", "CONTENT & TESTS"),
                rankingHeaderStyle
            );
            GUI.Label(
                new Rect(660, 164, 470, 32),
                Localization.T("LIVE-BETRIEB", "LIVE OPERATIONS"),
                rankingHeaderStyle
            );
            DrawGraphicMenuButton(
                AdminCreatorRect,
                "LEVEL / MAP CREATOR",
                Orange,
                true,
                true
            );
            GUI.Button(AdminCreatorRect, GUIContent.none, menuHotspotStyle);
            DrawGraphicMenuButton(
                AdminQuickMatchCreateRect,
                Localization.T("3×3 ERSTELLEN", "CREATE 3×3"),
                Orange
            );
            GUI.Button(
                AdminQuickMatchCreateRect,
                GUIContent.none,
                menuHotspotStyle
            );
            DrawGraphicMenuButton(
                AdminQuickMatchJoinRect,
                Localization.T("3×3 BEITRETEN", "JOIN 3×3"),
                Orange
            );
            GUI.Button(
                AdminQuickMatchJoinRect,
                GUIContent.none,
                menuHotspotStyle
            );
            var characterRect = AdminCharactersRect;
            DrawGraphicMenuButton(
                characterRect,
                Localization.T("CHARAKTERE", "CHARACTERS"),
                Cyan
            );
            GUI.Button(characterRect, GUIContent.none, menuHotspotStyle);

            var storyRect = AdminStoryRect;
            DrawGraphicMenuButton(
                storyRect,
                Localization.T("GESCHICHTE", "THE STORY"),
                Cyan
            );
            GUI.Button(storyRect, GUIContent.none, menuHotspotStyle);
            DrawGraphicMenuButton(
                AdminAnnouncementsRect,
                Localization.T("NACHRICHTEN", "MESSAGING"),
                Orange
            );
            GUI.Button(
                AdminAnnouncementsRect,
                GUIContent.none,
                menuHotspotStyle
            );
            // The label, colour and last flag flip with adminMissionsUnlocked, so the button names
            // the action a click would take.
            DrawGraphicMenuButton(
                AdminUnlockMissionsRect,
                Localization.T(
                    adminMissionsUnlocked
                        ? "MISSIONEN SPERREN"
                        : "MISSIONEN FREIGEBEN",
                    adminMissionsUnlocked
                        ? "LOCK MISSIONS"
                        : "UNLOCK MISSIONS"
                ),
                adminMissionsUnlocked
                    ? Orange
                    : Cyan,
                true,
                adminMissionsUnlocked
            );
            GUI.Button(
                AdminUnlockMissionsRect,
                GUIContent.none,
                menuHotspotStyle
            );
            DrawArenaGraphicsToggle();
            DrawGraphicMenuButton(
                AdminBotRect,
                Localization.T("BOTVERWALTUNG", "BOT ADMIN"),
                Cyan
            );
            GUI.Button(AdminBotRect, GUIContent.none, menuHotspotStyle);
            DrawGraphicMenuButton(
                AdminAwardsRect,
                Localization.T("AUSZEICHNUNGEN", "AWARDS"),
                Cyan
            );
            GUI.Button(AdminAwardsRect, GUIContent.none, menuHotspotStyle);
            DrawGraphicMenuButton(
                AdminRewardsRect,
                Localization.T("BELOHNUNGEN", "REWARDS"),
                Cyan
            );
            GUI.Button(AdminRewardsRect, GUIContent.none, menuHotspotStyle);
            DrawGraphicMenuButton(
                AdminCreditsRect,
                "CREDITS",
                Cyan
            );
            GUI.Button(AdminCreditsRect, GUIContent.none, menuHotspotStyle);
            DrawGraphicMenuButton(
                AdminAccountManagementRect,
                Localization.T("KONTOVERWALTUNG", "ACCOUNT MANAGEMENT"),
                Orange
            );
            GUI.Button(
                AdminAccountManagementRect,
                GUIContent.none,
                menuHotspotStyle
            );
            GUI.Label(
                new Rect(660, 452, 470, 30),
                Localization.T("MONATSABSCHLUSS NACHHOLEN", "FINALIZE MISSED MONTH"),
                rankingHeaderStyle
            );
            GUI.Button(
                AdminMonthPreviousRect,
                "‹",
                difficultyButtonStyle
            );
            // The chosen month shows as two-digit month and four-digit year.
            GUI.Label(
                new Rect(725, 492, 340, 35),
                adminRankingMonth.ToString("MM / yyyy"),
                popupChoiceStyle
            );
            // latestMonth is midnight UTC on the first day of the month before the current UTC
            // month, the newest month that has ended. In January, AddMonths(-1) rolls into
            // December of the previous year. UpdateAdminMenuInput computes the same value, and the
            // two must agree.
            var latestMonth = new DateTime(
                DateTime.UtcNow.Year,
                DateTime.UtcNow.Month,
                1,
                0,
                0,
                0,
                DateTimeKind.Utc
            ).AddMonths(-1);
            // The next-month button is disabled while a finalization runs and once the chosen
            // month reaches latestMonth. The previous-month button has no lower bound.
            GUI.enabled = !adminMonthlyBusy && adminRankingMonth < latestMonth;
            GUI.Button(
                AdminMonthNextRect,
                "›",
                difficultyButtonStyle
            );
            // The finalize button and the status line below share this enabled state. GUI.enabled
            // is set back to true before Back, so that button is always usable.
            GUI.enabled = !adminMonthlyBusy;
            // Finalizing the latest month also resets points, so its label differs from the label
            // for older months.
            DrawGraphicMenuButton(
                AdminMonthFinalizeRect,
                adminRankingMonth == latestMonth
                    ? Localization.T(
                        "ABSCHLIESSEN + PUNKTE RESET",
                        "FINALIZE + RESET POINTS"
                    )
                    : Localization.T(
                        "MONAT ABSCHLIESSEN",
                        "FINALIZE MONTH"
                    ),
                Orange
            );
            GUI.Button(
                AdminMonthFinalizeRect,
                GUIContent.none,
                menuHotspotStyle
            );
            GUI.Label(
                new Rect(660, 594, 470, 28),
                adminMonthlyMessage,
                rankingMutedStyle
            );
            GUI.enabled = true;
            GUI.Button(
                AdminBackRect,
                Localization.T("ZURÜCK", "BACK"),
                buttonStyle
            );
            // The confirmation dims the whole window and is drawn last, so it sits on top of every
            // menu button.
            if (adminMonthlyConfirmationOpen)
            {
                DrawSolidRect(
                    new Rect(100f, 30f, 1080f, 660f),
                    new Color(0f, 0f, 0f, 0.80f)
                );
                DrawSignalWindowFrame(
                    new Rect(330, 260, 620, 210),
                    new Color32(3, 17, 28, 255)
                );

                // The question names the chosen month and mentions the points reset only for
                // latestMonth, matching the finalize button's label.
                GUI.Label(
                    new Rect(370, 288, 540, 70),
                    adminRankingMonth == latestMonth
                        ? Localization.T(
                            $"Ranking {adminRankingMonth:MM/yyyy} abschließen, Auszeichnungen vergeben und Punkte auf 1.000 setzen?",
                            $"Finalize ranking {adminRankingMonth:MM/yyyy}, grant awards and reset points to 1,000?"
                        )
                        : Localization.T(
                            $"Ranking {adminRankingMonth:MM/yyyy} abschließen und Auszeichnungen vergeben?",
                            $"Finalize ranking {adminRankingMonth:MM/yyyy} and grant awards?"
                        ),
                    rankingHeaderStyle
                );
                GUI.Button(
                    AdminMonthConfirmRect,
                    Localization.T("ABSCHLIESSEN", "FINALIZE"),
                    difficultySelectedStyle
                );
                GUI.Button(
                    AdminMonthCancelRect,
                    Localization.T("ABBRECHEN", "CANCEL"),
                    difficultyButtonStyle
                );
            }
        }

        /// <summary>
        /// Click handling for DrawAdminMenu, from the same Rects. The story and character editors
        /// take all input while open, and the month confirmation takes every click over the menu.
        /// </summary>
        private void UpdateAdminMenuInput()
        {
            // An open editor gets both its keyboard and pointer handling and returns, so menu
            // Rects lying under the editor never react.
            if (adminStoryEditorOpen)
            {
                UpdateAdminStoryKeyboard();
                UpdateAdminStoryEditorInput();
                return;
            }
            if (adminCharacterEditorOpen)
            {
                UpdateAdminCharacterKeyboard();
                UpdateAdminCharacterEditorInput();
                return;
            }
            // Everything below reacts only to a new pointer press.
            if (!TryGetPointerPress(out var point))
                return;
            // While the confirmation is open, a click anywhere except its two buttons is
            // swallowed, so the menu behind it cannot be used.
            if (adminMonthlyConfirmationOpen)
            {
                if (AdminMonthConfirmRect.Contains(point))
                {
                    // The dialog is closed before the call, so it is gone whatever happens during
                    // finalization.
                    adminMonthlyConfirmationOpen = false;
                    FinalizeMonthlyRankingForAdministration();
                    PlayUi();
                }
                else if (AdminMonthCancelRect.Contains(point))
                {
                    adminMonthlyConfirmationOpen = false;
                    PlayUi();
                }
                return;
            }
            // This latestMonth matches DrawAdminMenu. The next-month click is checked against it,
            // so a click on the disabled button does nothing.
            var latestMonth = new DateTime(
                DateTime.UtcNow.Year,
                DateTime.UtcNow.Month,
                1,
                0,
                0,
                0,
                DateTimeKind.Utc
            ).AddMonths(-1);
            // The first Rect that contains the point wins. A click that matches none returns
            // before PlayUi, so empty space makes no sound.
            if (AdminCreatorRect.Contains(point))
            {
                // Opening the creator from here starts an empty map on the Map tab, with
                // quick-match test mode off.
                creatingAdminQuickMatchTest = false;
                ClearCreatorMap();
                mapCreatorTab = MapCreatorTab.Map;
                screen = ScreenMode.MapCreator;
            }
            else if (AdminQuickMatchCreateRect.Contains(point))
                OpenAdminQuickMatchTestCreator();
            else if (AdminQuickMatchJoinRect.Contains(point))
            {
                // Joining returns at once, so this branch skips the PlayUi call at the end.
                JoinAdminQuickMatchTest();
                return;
            }
            else if (AdminCharactersRect.Contains(point))
                OpenAdminCharacterEditor(adminCharacterSelection);
            else if (AdminStoryRect.Contains(point))
                OpenAdminStoryEditor();
            else if (AdminAnnouncementsRect.Contains(point))
                screen = ScreenMode.MessagingAdministration;
            else if (AdminUnlockMissionsRect.Contains(point))
            {
                // The missions flag is stored as 1 or 0 under AdminMissionsUnlockedPrefKey and
                // flushed at once with PlayerPrefs.Save. The arena graphics toggle below is only
                // changed in memory.
                adminMissionsUnlocked = !adminMissionsUnlocked;
                PlayerPrefs.SetInt(
                    AdminMissionsUnlockedPrefKey,
                    adminMissionsUnlocked ? 1 : 0
                );
                PlayerPrefs.Save();
            }
            else if (ArenaGraphicsToggleRect.Contains(point))
                usePrototypeArenaSoldiers = !usePrototypeArenaSoldiers;
            else if (AdminBotRect.Contains(point))
                OpenBotAdministration();
            else if (AdminAwardsRect.Contains(point))
                awardOverviewOpen = true;
            else if (AdminRewardsRect.Contains(point))
            {
                // The rewards screen opens with an empty search and message. It asks
                // DrawRewardAdministration to focus the search field on its next draw.
                screen = ScreenMode.RewardAdministration;
                rewardAdministrationSearch = string.Empty;
                rewardAdministrationMessage = string.Empty;
                focusRewardAdministrationSearch = true;
            }
            else if (AdminCreditsRect.Contains(point))
            {
                screen = ScreenMode.CreditsAdministration;
                // The draft is rebuilt from the loaded names on every visit, one name per line, so
                // unsaved edits from an earlier visit are dropped. The caret starts at the end and
                // the field starts unfocused.
                creditsAdministrationDraft = string.Join("\n", kickstarterCreditNames);
                creditsAdministrationCursor = creditsAdministrationDraft.Length;
                creditsAdministrationFocused = false;
                creditsAdministrationMessage = string.Empty;
            }
            else if (AdminAccountManagementRect.Contains(point))
                OpenAccountManagement();
            // The month buttons follow the GUI.enabled rules of DrawAdminMenu: nothing while a
            // finalization runs, and "next" only up to the latest finished month.
            else if (!adminMonthlyBusy && AdminMonthPreviousRect.Contains(point))
                adminRankingMonth = adminRankingMonth.AddMonths(-1);
            else if (!adminMonthlyBusy && adminRankingMonth < latestMonth && AdminMonthNextRect.Contains(point))
                adminRankingMonth = adminRankingMonth.AddMonths(1);
            else if (!adminMonthlyBusy && AdminMonthFinalizeRect.Contains(point))
                adminMonthlyConfirmationOpen = true;
            else if (AdminBackRect.Contains(point))
                screen = ScreenMode.Menu;
            else
                return;
            // Reached only when one of the branches above handled the click.
            PlayUi();
        }

        /// <summary>
        /// Inserts text at the caret of the credits draft, which is capped at 12000 characters, and
        /// moves the caret past it. Null or empty input and a full draft change nothing. Example:
        /// an 11990-character draft and a 25-character paste leave room for 10, so only the first
        /// 10 characters go in.
        /// </summary>
        private void InsertCreditsAdministrationText(string value)
        {
            if (string.IsNullOrEmpty(value))
                return;
            var current = creditsAdministrationDraft ?? string.Empty;
            var room = 12000 - current.Length;
            if (room <= 0)
                return;
            if (value.Length > room)
                value = value.Substring(0, room);
            // The caret is clamped because the draft may be shorter than when the caret was
            // placed.
            creditsAdministrationCursor = Mathf.Clamp(
                creditsAdministrationCursor,
                0,
                current.Length
            );
            creditsAdministrationDraft = current.Insert(
                creditsAdministrationCursor,
                value
            );
            creditsAdministrationCursor += value.Length;
            // A scroll value of float.MaxValue pushes the view to the bottom on the next draw, so
            // the end of the text comes into sight wherever the insertion was made.
            creditsAdministrationScroll.y = float.MaxValue;
        }

        /// <summary>
        /// The credit names as one editable text, one name a line, with the caret shown while the
        /// field has focus.
        /// </summary>
        private void DrawCreditsAdministration()
        {
            DrawSignalWindowFrame(
                new Rect(100f, 30f, 1080f, 660f),
                new Color32(3, 17, 28, 252)
            );
            DrawBrandTitle(
                new Rect(350f, 45f, 580f, 65f),
                TextAnchor.MiddleCenter
            );
            GUI.Label(
                new Rect(300f, 108f, 680f, 42f),
                "KICKSTARTER CREDITS",
                popupTitleStyle
            );
            GUI.Label(
                new Rect(260f, 180f, 760f, 32f),
                Localization.T(
                    "Ein Name pro Zeile · STRG+V",
                    "One name per line · CTRL+V"
                ),
                controlHintStyle
            );
            // The caret is inserted into a copy only, so the draft itself never contains it.
            var value = creditsAdministrationDraft ?? string.Empty;
            if (creditsAdministrationFocused)
                value = value.Insert(
                    Mathf.Clamp(creditsAdministrationCursor, 0, value.Length),
                    Time.unscaledTime % 1f < 0.55f ? "|" : " "
                );
            // A new style is built on each draw from storyBodyStyle with rich text off, so names
            // containing angle brackets show exactly as typed.
            var editorStyle = new GUIStyle(storyBodyStyle)
            {
                richText = false,
                padding = new RectOffset(8, 8, 8, 8)
            };
            // 28 px of width are kept for the vertical scrollbar, which the last BeginScrollView
            // argument always shows. The content height is at least the frame height minus 4, or
            // the measured text plus 24. Short text therefore still fills the frame, and long text
            // scrolls.
            var contentWidth = CreditsAdministrationTextRect.width - 28f;
            var contentHeight = Mathf.Max(
                CreditsAdministrationTextRect.height - 4f,
                editorStyle.CalcHeight(new GUIContent(value), contentWidth) + 24f
            );
            // The frame border turns orange while the text has focus, the same cue the story
            // editor uses.
            DrawChamferedFrame(
                CreditsAdministrationTextRect,
                new Color32(2, 13, 23, 255),
                creditsAdministrationFocused
                    ? Orange
                    : (Color)new Color32(22, 92, 126, 255),
                2f,
                4f
            );
            creditsAdministrationScroll = GUI.BeginScrollView(
                CreditsAdministrationTextRect,
                creditsAdministrationScroll,
                new Rect(0f, 0f, contentWidth, contentHeight),
                false,
                true
            );
            GUI.Label(
                new Rect(0f, 0f, contentWidth, contentHeight),
                value,
                editorStyle
            );
            GUI.EndScrollView();
            GUI.Label(
                new Rect(260f, 525f, 760f, 28f),
                creditsAdministrationMessage,
                rankingMutedStyle
            );
            GUI.Button(
                CreditsAdministrationBackRect,
                Localization.T("ZURÜCK", "BACK"),
                difficultyButtonStyle
            );
            // Save is disabled while a save is running; GUI.enabled is restored right after, so
            // later GUI is unaffected.
            GUI.enabled = !creditsAdministrationBusy;
            GUI.Button(
                CreditsAdministrationSaveRect,
                Localization.T("SPEICHERN", "SAVE"),
                difficultySelectedStyle
            );
            GUI.enabled = true;
        }

        /// <summary>
        /// Typed characters arrive through OnCreatorTextInput; this handles the editing keys of the
        /// focused text and the clicks. Escape only takes the focus away.
        /// </summary>
        private void UpdateCreditsAdministrationInput()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            // Keys are read only while the text has focus and a hardware keyboard exists. Typed
            // characters come in through another path.
            if (creditsAdministrationFocused && keyboard != null)
            {
                var value = creditsAdministrationDraft ?? string.Empty;
                creditsAdministrationCursor = Mathf.Clamp(
                    creditsAdministrationCursor,
                    0,
                    value.Length
                );
                var ctrl =
                    keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
                // The else-if chain handles at most one key per frame, in the order Ctrl+V, Enter,
                // Backspace, Left, Right, Escape. Backspace pre-decrements the caret and removes
                // the character now under it: with the caret at 5, index 4 goes and the caret ends
                // at 4.
                if (ctrl && keyboard.vKey.wasPressedThisFrame)
                    InsertCreditsAdministrationText(GUIUtility.systemCopyBuffer);
                else if (
                    keyboard.enterKey.wasPressedThisFrame
                    || keyboard.numpadEnterKey.wasPressedThisFrame
                )
                    InsertCreditsAdministrationText("\n");
                else if (
                    keyboard.backspaceKey.wasPressedThisFrame
                    && creditsAdministrationCursor > 0
                )
                    creditsAdministrationDraft = value.Remove(
                        --creditsAdministrationCursor,
                        1
                    );
                else if (keyboard.leftArrowKey.wasPressedThisFrame)
                    creditsAdministrationCursor = Mathf.Max(0, creditsAdministrationCursor - 1);
                else if (keyboard.rightArrowKey.wasPressedThisFrame)
                    creditsAdministrationCursor = Mathf.Min(value.Length, creditsAdministrationCursor + 1);
                else if (keyboard.escapeKey.wasPressedThisFrame)
                    creditsAdministrationFocused = false;
            }
            // Clicks are handled whether or not the text has focus.
            if (!TryGetPointerPress(out var point))
                return;
            // A click in the text focuses it with the caret at the end; any other click blurs it.
            creditsAdministrationFocused = CreditsAdministrationTextRect.Contains(point);
            // Focus is reassigned before the buttons are tested, so a click on Save or Back also
            // blurs the text. A click inside the text puts the caret at the end, not at the
            // clicked spot.
            if (creditsAdministrationFocused)
                creditsAdministrationCursor = (creditsAdministrationDraft ?? string.Empty).Length;
            else if (
                !creditsAdministrationBusy
                && CreditsAdministrationSaveRect.Contains(point)
            )
            {
                // Save is only started when no earlier save is still running, matching the
                // disabled button.
                SaveKickstarterCredits();
                PlayUi();
            }
            else if (CreditsAdministrationBackRect.Contains(point))
            {
                // Back leaves the draft as it is. It is rebuilt from the loaded names when the
                // credits screen is opened again from the admin menu.
                screen = ScreenMode.Admin;
                PlayUi();
            }
        }

        /// <summary>
        /// Replaces the loaded credit names with the server's list, or with an empty list when the
        /// result or its Names is null. The list is only cleared after the await succeeds, so a
        /// failed load keeps the old names and only logs a warning.
        /// </summary>
        private async Task RefreshKickstarterCredits()
        {
            try
            {
                var credits = await playerProfileService.GetKickstarterCreditsAsync();
                kickstarterCreditNames.Clear();
                kickstarterCreditNames.AddRange(
                    credits?.Names ?? new List<string>()
                );
            }
            catch (Exception exception)
            {
                Debug.LogWarning(
                    "[CREDITS] Loading failed: " + exception.Message
                );
            }
        }

        /// <summary>
        /// Sends the draft as a list of names, then replaces both the loaded list and the draft
        /// with what the server returns. It is async void, so exceptions are caught here. The busy
        /// flag, which also disables Save, is cleared in finally after the save starts, the early
        /// return included.
        /// </summary>
        private async void SaveKickstarterCredits()
        {
            if (creditsAdministrationBusy)
                return;
            creditsAdministrationBusy = true;
            creditsAdministrationMessage = Localization.T(
                "Credits werden gespeichert …",
                "Saving credits …"
            );
            try
            {
                // Splitting on both CR and LF with RemoveEmptyEntries drops blank lines and CRLF
                // line ends: a draft of Ann, CR, LF, LF, Bo gives exactly two names. Lines made
                // only of spaces are kept as names, since nothing trims them.
                var names = (creditsAdministrationDraft ?? string.Empty)
                    .Split(new[] { '\r', '\n' },
                        StringSplitOptions.RemoveEmptyEntries)
                    .ToList();
                var saved =
                    await playerProfileService.SaveKickstarterCreditsAsync(names);
                // If the admin left the screen during the await, the reply is not applied to the
                // loaded list or to the draft.
                if (screen != ScreenMode.CreditsAdministration)
                    return;
                kickstarterCreditNames.Clear();
                kickstarterCreditNames.AddRange(
                    saved?.Names ?? new List<string>()
                );
                // The draft is rebuilt from the reply, so it shows the names as the server
                // returned them, one per line with plain LF breaks.
                creditsAdministrationDraft = string.Join(
                    "\n",
                    kickstarterCreditNames
                );
                creditsAdministrationCursor =
                    creditsAdministrationDraft.Length;
                creditsAdministrationMessage = Localization.T(
                    "Credits gespeichert.",
                    "Credits saved."
                );
            }
            catch (Exception exception)
            {
                // The failure message is only set while the credits screen is still shown; the
                // warning is logged either way.
                if (screen == ScreenMode.CreditsAdministration)
                    creditsAdministrationMessage = Localization.T(
                        "Credits konnten nicht gespeichert werden.",
                        "Could not save credits."
                    );
                Debug.LogWarning(
                    "[CREDITS] Save failed: " + exception.Message
                );
            }
            finally
            {
                creditsAdministrationBusy = false;
            }
        }

        /// <summary>
        /// One search line for a player; the found player's profile opens over the screen and
        /// holds the rewards popup.
        /// </summary>
        private void DrawRewardAdministration()
        {
            DrawSignalWindowFrame(
                new Rect(100f, 30f, 1080f, 660f),
                new Color32(3, 17, 28, 252)
            );
            DrawBrandTitle(
                new Rect(350f, 45f, 580f, 65f),
                TextAnchor.MiddleCenter
            );
            GUI.Label(
                new Rect(300f, 108f, 680f, 42f),
                Localization.T("BELOHNUNGEN", "REWARDS"),
                popupTitleStyle
            );
            // SetNextControlName must come right before the TextField so the name attaches to it,
            // which GUI.FocusControl below depends on. The field accepts at most 128 characters.
            GUI.SetNextControlName("RewardAdministrationSearch");
            rewardAdministrationSearch = GUI.TextField(
                RewardAdministrationSearchRect,
                rewardAdministrationSearch ?? string.Empty,
                128,
                rankingInputStyle
            );
            // A muted placeholder is drawn over the field while it is empty.
            if (string.IsNullOrEmpty(rewardAdministrationSearch))
                GUI.Label(
                    new Rect(272f, 293f, 575f, 34f),
                    Localization.T(
                        "Spielername oder Unity-UUID …",
                        "Player name or Unity UUID …"
                    ),
                    rankingMutedStyle
                );
            // The focus request is used once and then cleared, so later clicks elsewhere can take
            // focus away.
            if (focusRewardAdministrationSearch)
            {
                GUI.FocusControl("RewardAdministrationSearch");
                focusRewardAdministrationSearch = false;
            }
            // The search button is disabled and shows an ellipsis while a search runs.
            GUI.enabled = !rewardAdministrationSearching;
            GUI.Button(
                RewardAdministrationSearchButtonRect,
                rewardAdministrationSearching
                    ? "…"
                    : Localization.T("SUCHEN", "SEARCH"),
                difficultySelectedStyle
            );
            GUI.enabled = true;
            GUI.Label(
                new Rect(260f, 350f, 780f, 28f),
                rewardAdministrationMessage,
                rankingMutedStyle
            );
            GUI.Button(
                RewardAdministrationBackRect,
                Localization.T("ZURÜCK", "BACK"),
                buttonStyle
            );
            // The profile is drawn after everything else, so it covers the search screen.
            if (playerProfileOpen)
                DrawPlayerProfile();
        }

        /// <summary>
        /// The open profile takes every click; otherwise Enter or the button searches.
        /// </summary>
        private void UpdateRewardAdministrationInput()
        {
            // While the profile is open, its own handler gets the frame, and the search ignores
            // Enter and clicks.
            if (playerProfileOpen)
            {
                UpdatePlayerProfileInput();
                return;
            }
            // The null-conditional compared with true treats a missing keyboard as no Enter press.
            // Enter is read from the Input System, not from the TextField, and is ignored while a
            // search runs.
            if (
                !rewardAdministrationSearching
                && UnityEngine.InputSystem.Keyboard.current?.enterKey.wasPressedThisFrame == true
            )
            {
                FindRewardAdministrationPlayer();
                return;
            }
            if (!TryGetPointerPress(out var point))
                return;
            // The running-search check mirrors the disabled button, so a click on it during a
            // search does nothing.
            if (
                !rewardAdministrationSearching
                && RewardAdministrationSearchButtonRect.Contains(point)
            )
                FindRewardAdministrationPlayer();
            else if (RewardAdministrationBackRect.Contains(point))
                screen = ScreenMode.Admin;
            else
                return;
            PlayUi();
        }

        /// <summary>
        /// Looks a player up by name or Unity UUID, fetches that player's admin account status, and
        /// opens the profile popup on the result. It is async void, so failures are caught here.
        /// Once the search starts, rewardAdministrationSearching and playerProfileLoading are
        /// cleared in finally on every path.
        /// </summary>
        private async void FindRewardAdministrationPlayer()
        {
            // Surrounding spaces are trimmed, so a search made only of spaces is refused with a
            // prompt and no request is sent.
            var search = (rewardAdministrationSearch ?? string.Empty).Trim();
            if (search.Length == 0)
            {
                rewardAdministrationMessage = Localization.T(
                    "Bitte Spielernamen oder Unity-UUID eingeben.",
                    "Enter a player name or Unity UUID."
                );
                return;
            }
            rewardAdministrationSearching = true;
            rewardAdministrationMessage = Localization.T(
                "Spieler wird gesucht …",
                "Searching for player …"
            );
            try
            {
                var found =
                    await playerProfileService.FindAdminPlayerAsync(search);
                // Each await is followed by a screen check, so leaving the screen during a search
                // opens no profile.
                if (screen != ScreenMode.RewardAdministration)
                    return;
                if (found == null)
                {
                    rewardAdministrationMessage = Localization.T(
                        "Spieler nicht gefunden.",
                        "Player not found."
                    );
                    return;
                }
                // The account status is fetched before the popup opens, so the profile appears
                // with its status already set.
                var accountStatus =
                    await playerProfileService.GetAdminAccountStatusAsync(
                        found.PlayerId
                    );
                if (screen != ScreenMode.RewardAdministration)
                    return;
                // Every profile flag is reset, so edit mode, dialogs or popups left from an
                // earlier profile do not reappear on the new one.
                ResetListScrollDragState();
                playerProfileOpen = true;
                playerProfileEditing = false;
                playerHonorsOpen = false;
                playerAwardDetail = null;
                playerPrestigeSelection = false;
                // playerProfileLoading is set here and cleared again in the finally block as soon
                // as this method ends.
                playerProfileLoading = true;
                playerProfileAdminBusy = false;
                playerProfileDeleteConfirmationOpen = false;
                playerProfileOwnDeleteConfirmation = false;
                playerProfileBanDialogOpen = false;
                playerRewardsPopupOpen = false;
                playerProfileMessage = string.Empty;
                viewedPlayerProfile = found;
                playerProfileAdminStatus = accountStatus;
                rewardAdministrationMessage = string.Empty;
            }
            catch (Exception exception)
            {
                if (screen == ScreenMode.RewardAdministration)
                    rewardAdministrationMessage = Localization.T(
                        "Spielersuche fehlgeschlagen.",
                        "Player search failed."
                    );
                Debug.LogWarning(
                    "[PROFILE] Admin player search failed: "
                        + exception.Message
                );
            }
            finally
            {
                rewardAdministrationSearching = false;
                playerProfileLoading = false;
            }
        }

        /// <summary>
        /// Loads both story texts from PlayerPrefs, falling back to GermanStoryText and
        /// EnglishStoryText when nothing has been saved. The editor opens on the German text,
        /// unfocused, scrolled to the top and with no selection.
        /// </summary>
        private void OpenAdminStoryEditor()
        {
            adminStoryGerman = PlayerPrefs.GetString(
                GermanStoryTextPrefKey,
                GermanStoryText
            );
            adminStoryEnglishText = PlayerPrefs.GetString(
                EnglishStoryTextPrefKey,
                EnglishStoryText
            );
            adminStoryEnglish = false;
            adminStoryMessage = string.Empty;
            adminStoryScroll = Vector2.zero;
            adminStoryTextFocused = false;
            adminStoryTextSelectionAnchor = -1;
            adminStoryEditorOpen = true;
        }
        /// <summary>
        /// Reloads both texts from PlayerPrefs before closing, so edits not stored with the Save
        /// button are discarded.
        /// </summary>
        private void CloseAdminStoryEditor()
        {
            adminStoryGerman = PlayerPrefs.GetString(
                GermanStoryTextPrefKey,
                GermanStoryText
            );
            adminStoryEnglishText = PlayerPrefs.GetString(
                EnglishStoryTextPrefKey,
                EnglishStoryText
            );
            adminStoryTextFocused = false;
            adminStoryEditorOpen = false;
        }

        /// <summary>
        /// Draws the language tabs, the wrapped text in a scroll view, and the Back and Save
        /// buttons. The Rect literals here are repeated in UpdateAdminStoryEditorInput, and the
        /// viewport origin and width are repeated in SetAdminStoryCursorFromPoint.
        /// </summary>
        private void DrawAdminStoryEditor()
        {
            DrawSignalWindowFrame(
                new Rect(120f, 35f, 1040f, 650f),
                new Color32(3, 17, 28, 252)
            );
            GUI.Label(
                new Rect(170f, 52f, 940f, 50f),
                Localization.T("GESCHICHTE BEARBEITEN", "EDIT STORY"),
                popupTitleStyle
            );
            // The selected style marks the language currently being edited.
            GUI.Button(
                new Rect(245f, 112f, 180f, 38f),
                "DEUTSCH",
                adminStoryEnglish
                    ? difficultyButtonStyle
                    : difficultySelectedStyle
            );
            GUI.Button(
                new Rect(435f, 112f, 180f, 38f),
                "ENGLISH",
                adminStoryEnglish
                    ? difficultySelectedStyle
                    : difficultyButtonStyle
            );
            GUI.Label(
                new Rect(635f, 112f, 470f, 38f),
                Localization.T(
                    "STRG+A/C/X/V · SHIFT+PFEILE",
                    "CTRL+A/C/X/V · SHIFT+ARROWS"
                ),
                controlHintStyle
            );
            var value = GetAdminStoryText();
            // This style must match the one in SetAdminStoryCursorFromPoint, padding and wrapping
            // included, or clicks would land on the wrong character.
            var editorStyle = new GUIStyle(storyBodyStyle)
            {
                richText = false,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(
                    10,
                    10,
                    10,
                    10
                )
            };
            var viewport = new Rect(165f, 165f, 950f, 405f);
            // contentWidth is 922, leaving 28 px for the always-visible vertical scrollbar;
            // SetAdminStoryCursorFromPoint measures with the same 922.
            var contentWidth = viewport.width - 28f;
            var displayedValue = AdminStoryTextWithCursor(value);
            // The height is measured on the text with its markers, is at least the viewport height
            // minus 4, and adds 24 px below the last line.
            var contentHeight = Mathf.Max(
                viewport.height - 4f,
                editorStyle.CalcHeight(
                    new GUIContent(displayedValue),
                    contentWidth
                ) + 24f
            );
            DrawChamferedFrame(
                viewport,
                new Color32(2, 13, 23, 255),
                adminStoryTextFocused
                    ? Orange
                    : (Color)new Color32(22, 92, 126, 255),
                2f,
                4f
            );
            adminStoryScroll = GUI.BeginScrollView(
                viewport,
                adminStoryScroll,
                new Rect(0f, 0f, contentWidth, contentHeight),
                false,
                true
            );
            GUI.Label(
                new Rect(0f, 0f, contentWidth, contentHeight),
                displayedValue,
                editorStyle
            );
            GUI.EndScrollView();
            DrawGraphicMenuButton(
                new Rect(350f, 605f, 210f, 48f),
                Localization.T("ZURÜCK", "BACK"),
                Cyan
            );
            GUI.Button(
                new Rect(350f, 605f, 210f, 48f),
                GUIContent.none,
                menuHotspotStyle
            );
            // The same Rect is used again in UpdateAdminStoryEditorInput, and both must stay equal.
            DrawGraphicMenuButton(
                new Rect(720f, 605f, 210f, 48f),
                Localization.T("SPEICHERN", "SAVE"),
                Orange,
                true,
                true
            );
            GUI.Button(
                new Rect(720f, 605f, 210f, 48f),
                GUIContent.none,
                menuHotspotStyle
            );
            // The status line shows the confirmation after a save; it is cleared when the editor
            // opens.
            GUI.Label(
                new Rect(935f, 605f, 180f, 48f),
                adminStoryMessage,
                controlHintStyle
            );
        }

        /// <summary>
        /// Handles clicks only. The tab buttons reset the scroll and focus the text with the caret
        /// at the end.
        /// </summary>
        private void UpdateAdminStoryEditorInput()
        {
            if (!TryGetPointerPress(out var pointer))
                return;
            if (new Rect(245f, 112f, 180f, 38f).Contains(pointer))
            {
                adminStoryEnglish = false;
                adminStoryScroll = Vector2.zero;
                FocusAdminStoryText();
                PlayUi();
                return;
            }
            if (new Rect(435f, 112f, 180f, 38f).Contains(pointer))
            {
                adminStoryEnglish = true;
                adminStoryScroll = Vector2.zero;
                FocusAdminStoryText();
                PlayUi();
                return;
            }
            // FocusAdminStoryText puts the caret at the end, and then SetAdminStoryCursorFromPoint
            // moves it to the clicked character. The order matters, because the focus call would
            // overwrite the click position.
            if (new Rect(165f, 165f, 950f, 405f).Contains(pointer))
            {
                FocusAdminStoryText();
                SetAdminStoryCursorFromPoint(pointer);
                return;
            }
            if (new Rect(350f, 605f, 210f, 48f).Contains(pointer))
            {
                CloseAdminStoryEditor();
                PlayUi();
                return;
            }
            // Save writes both languages at once, whichever tab is shown, and flushes PlayerPrefs.
            // The editor stays open.
            if (new Rect(720f, 605f, 210f, 48f).Contains(pointer))
            {
                PlayerPrefs.SetString(
                    GermanStoryTextPrefKey,
                    adminStoryGerman
                );
                PlayerPrefs.SetString(
                    EnglishStoryTextPrefKey,
                    adminStoryEnglishText
                );
                PlayerPrefs.Save();
                adminStoryMessage = Localization.T(
                    "Gespeichert.",
                    "Saved."
                );
                PlayUi();
            }
        }

        /// <summary>
        /// Returns the text of the tab being edited; the result is never null.
        /// </summary>
        private string GetAdminStoryText()
        {
            return adminStoryEnglish
                ? adminStoryEnglishText ?? string.Empty
                : adminStoryGerman ?? string.Empty;
        }

        /// <summary>
        /// Writes to the text of the current tab; null is stored as an empty string.
        /// </summary>
        private void SetAdminStoryText(string value)
        {
            if (adminStoryEnglish)
                adminStoryEnglishText = value ?? string.Empty;
            else
                adminStoryGerman = value ?? string.Empty;
        }

        /// <summary>
        /// Focusing always starts with the caret at the end of the current text and no selection.
        /// </summary>
        private void FocusAdminStoryText()
        {
            adminStoryTextFocused = true;
            adminStoryTextCursor = GetAdminStoryText().Length;
            adminStoryTextSelectionAnchor = -1;
        }

        /// <summary>
        /// Uses the same marker scheme as AnnouncementAdministrationTextDisplay. Unfocused text
        /// comes back as is. A selection gets its end marker before its start marker, so start
        /// stays valid. Otherwise a caret blinks on unscaled time.
        /// </summary>
        private string AdminStoryTextWithCursor(string value)
        {
            if (!adminStoryTextFocused)
                return value;
            var cursor = Mathf.Clamp(
                adminStoryTextCursor,
                0,
                value.Length
            );
            if (HasTextSelection(adminStoryTextSelectionAnchor, cursor))
            {
                TextSelectionRange(
                    adminStoryTextSelectionAnchor,
                    cursor,
                    out var start,
                    out var end
                );
                return value.Insert(end, "▐").Insert(start, "▌");
            }
            return value.Insert(
                cursor,
                Time.unscaledTime % 1f < 0.55f ? "|" : " "
            );
        }

        /// <summary>
        /// Maps a screen point in the story viewport to a character index, using the same style as
        /// the draw. The viewport origin 165,165 is subtracted and the scroll offset added: a click
        /// at 300,200 with the view scrolled down 120 gives 135,155. The 20000 height only has to
        /// exceed any text height. Any selection is dropped.
        /// </summary>
        private void SetAdminStoryCursorFromPoint(Vector2 point)
        {
            var value = GetAdminStoryText();
            var style = new GUIStyle(storyBodyStyle)
            {
                richText = false,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(
                    10,
                    10,
                    10,
                    10
                )
            };
            var localPoint = new Vector2(
                point.x - 165f + adminStoryScroll.x,
                point.y - 165f + adminStoryScroll.y
            );
            adminStoryTextCursor = Mathf.Clamp(
                style.GetCursorStringIndex(
                    new Rect(0f, 0f, 922f, 20000f),
                    new GUIContent(value),
                    localPoint
                ),
                0,
                value.Length
            );
            adminStoryTextSelectionAnchor = -1;
        }

        /// <summary>
        /// Moves the caret, clamped to the text. When selecting, the first move plants the anchor
        /// at the old caret and later moves keep it; otherwise the selection is dropped. Example:
        /// caret 4 with Shift+Left gives anchor 4 and caret 3.
        /// </summary>
        private void MoveAdminStoryCursor(int target, bool selecting)
        {
            if (selecting)
            {
                if (adminStoryTextSelectionAnchor < 0)
                    adminStoryTextSelectionAnchor = adminStoryTextCursor;
            }
            else
                adminStoryTextSelectionAnchor = -1;
            adminStoryTextCursor = Mathf.Clamp(
                target,
                0,
                GetAdminStoryText().Length
            );
        }

        /// <summary>
        /// Returns value without the selected range and moves the caret to the range start, with no
        /// selection left. The caller must store the result with SetAdminStoryText. With no
        /// selection, value comes back unchanged.
        /// </summary>
        private string DeleteAdminStorySelection(string value)
        {
            if (!HasTextSelection(
                    adminStoryTextSelectionAnchor,
                    adminStoryTextCursor
                ))
                return value;
            TextSelectionRange(
                adminStoryTextSelectionAnchor,
                adminStoryTextCursor,
                out var start,
                out var end
            );
            adminStoryTextCursor = start;
            adminStoryTextSelectionAnchor = -1;
            // Remove needs end to be no smaller than start; the count is the selection length, so
            // anchor 2 and caret 7 remove 5 characters.
            return value.Remove(start, end - start);
        }
    }
}
