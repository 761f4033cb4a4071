/*
 * Draws and handles input for the alliances panel, which is an immediate-mode GUI popup with a
 * current view and a history view. The current view has faction filters, a searchable alliance
 * list, a side panel for founding or leader settings, and lists of invitations, members or
 * applications. Draw methods only paint, and their button results are ignored. Each press is
 * resolved separately by UpdateAlliancesPopupInput, which hit-tests the same rects in design
 * coordinates and dispatches to the alliance operations. Both halves share state: the scroll
 * positions, the drag-pointer fields, the view flags and the form fields. The two modal popups,
 * description and details, take all input while open. A generation counter in the profile-name
 * save discards results that arrive after a newer request has started or after the popup has
 * closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.Core;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Models;
using Application = UnityEngine.Application;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Keeps allianceScroll in range for whichever list is showing. The current list uses
        /// 39-unit rows and the filtered match count. The history list uses 40-unit rows over
        /// allianceHistory, inside the same fixed rect that DrawAllianceHistory scrolls.
        /// </summary>
        private void UpdateAllianceScrolling()
        {
            Rect listRect = rankingPeriod == RankingPeriod.Current
                ? AllianceListRect
                : new Rect(350f, 282f, 810f, 343f);
            float rowHeight = rankingPeriod == RankingPeriod.Current ? 39f : 40f;
            int rowCount = rankingPeriod == RankingPeriod.Current
                ? AllianceMatchCount()
                : allianceHistory.Count;
            // The 4 units are bottom padding. For example, 20 history rows give 20*40+4-343 = 461
            // as the furthest scroll. A list shorter than the rect clamps to 0.
            float maximum = Mathf.Max(0f, rowCount * rowHeight + 4f - listRect.height);
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                // The pointer is mapped into design space so it can be tested against the
                // design-space rects.
                Vector2 pointer = ScreenToDesign(mouse.position.ReadValue());
                bool insideList = listRect.Contains(pointer);
                float wheel = mouse.scroll.ReadValue().y;
                // Small wheel values are ignored. Each notch moves a fixed 62 units, and a
                // positive wheel value (scrolling up) lowers the offset toward the top.
                if (insideList && Mathf.Abs(wheel) > 0.01f)
                {
                    allianceScroll.y -= Mathf.Sign(wheel) * 62f;
                }

                // The drag-pointer field records the drag's owner: 0 is no drag, 1 is the mouse
                // and 2 is touch. The two devices therefore don't both move the same drag.
                if (mouse.leftButton.wasPressedThisFrame && insideList)
                {
                    allianceScrollDragPointer = 1;
                    allianceScrollLastPointer = pointer;
                }

                // Only the press has to start inside the list. A drag that wanders outside keeps
                // scrolling until release. Moving the pointer up by 10 raises the offset by 10, so
                // the content follows the pointer.
                if (allianceScrollDragPointer == 1 && mouse.leftButton.isPressed)
                {
                    allianceScroll.y -= pointer.y - allianceScrollLastPointer.y;
                    allianceScrollLastPointer = pointer;
                }

                if (allianceScrollDragPointer == 1 && mouse.leftButton.wasReleasedThisFrame)
                {
                    allianceScrollDragPointer = 0;
                }
            }

            Touchscreen touch = Touchscreen.current;
            if (touch != null)
            {
                UnityEngine.InputSystem.Controls.TouchControl primary = touch.primaryTouch;
                Vector2 pointer = ScreenToDesign(primary.position.ReadValue());
                // Touch mirrors the mouse handling but has no wheel. The drag is started, followed
                // and ended on the primary touch alone.
                if (primary.press.wasPressedThisFrame && listRect.Contains(pointer))
                {
                    allianceScrollDragPointer = 2;
                    allianceScrollLastPointer = pointer;
                }

                if (allianceScrollDragPointer == 2 && primary.press.isPressed)
                {
                    allianceScroll.y -= pointer.y - allianceScrollLastPointer.y;
                    allianceScrollLastPointer = pointer;
                }

                if (allianceScrollDragPointer == 2 && primary.press.wasReleasedThisFrame)
                {
                    allianceScrollDragPointer = 0;
                }
            }
            // Clamping comes last, so the wheel and drags may overshoot during the frame but never
            // persist out of range.
            allianceScroll.y = Mathf.Clamp(allianceScroll.y, 0f, maximum);
        }

        /// <summary>
        /// Shared scroll logic for the details-popup member list and the side lists. The caller
        /// passes its own scroll, drag-owner and last-pointer fields by ref, so each list keeps
        /// separate drag state. The caller also supplies the full content height, and no padding is
        /// added.
        /// </summary>
        private void UpdateAllianceMemberScrolling(
            Rect listRect,
            ref Vector2 scroll,
            float contentHeight,
            ref int dragPointer,
            ref Vector2 lastPointer)
        {
            float maximum = Mathf.Max(0f, contentHeight - listRect.height);
            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                Vector2 pointer = ScreenToDesign(mouse.position.ReadValue());
                bool insideList = listRect.Contains(pointer);
                float wheel = mouse.scroll.ReadValue().y;
                if (insideList && Mathf.Abs(wheel) > 0.01f)
                {
                    scroll.y -= Mathf.Sign(wheel) * 62f;
                }

                if (mouse.leftButton.wasPressedThisFrame && insideList)
                {
                    dragPointer = 1;
                    lastPointer = pointer;
                }

                if (dragPointer == 1 && mouse.leftButton.isPressed)
                {
                    scroll.y -= pointer.y - lastPointer.y;
                    lastPointer = pointer;
                }

                if (dragPointer == 1 && mouse.leftButton.wasReleasedThisFrame)
                {
                    dragPointer = 0;
                }
            }

            Touchscreen touch = Touchscreen.current;
            if (touch != null)
            {
                UnityEngine.InputSystem.Controls.TouchControl primary = touch.primaryTouch;
                Vector2 pointer = ScreenToDesign(primary.position.ReadValue());
                if (primary.press.wasPressedThisFrame && listRect.Contains(pointer))
                {
                    dragPointer = 2;
                    lastPointer = pointer;
                }

                if (dragPointer == 2 && primary.press.isPressed)
                {
                    scroll.y -= pointer.y - lastPointer.y;
                    lastPointer = pointer;
                }

                if (dragPointer == 2 && primary.press.wasReleasedThisFrame)
                {
                    dragPointer = 0;
                }
            }

            // Horizontal scroll is pinned to 0, since these lists only scroll vertically.
            scroll.x = 0f;
            scroll.y = Mathf.Clamp(scroll.y, 0f, maximum);
        }

        /// <summary>
        /// Validates and normalizes the typed name before any request is made. Nothing happens
        /// while a ranking request is loading. A validation failure becomes the shown error.
        /// </summary>
        private void SaveRankingPlayerName()
        {
            if (rankingLoading) return;
            if (!PlayerDisplayNameRules.TryValidate(
                rankingPlayerName,
                out string normalized,
                out string validationError))
            {
                rankingError = validationError;
                return;
            }

            string currentName = playerProfileService?.DisplayName ?? string.Empty;
            // The comparison is ordinal, so a name that differs only in letter case still counts
            // as a change.
            if (string.Equals(
                currentName,
                normalized,
                StringComparison.Ordinal))
            {
                rankingNotice = Localization.T(
                    "Der In-Game-Name ist unverändert.",
                    "The in-game name is unchanged.");
                return;
            }
            // Renaming an existing name does not save yet. It stores the normalized name and
            // raises the confirmation flag. Only a first name, where the stored one is empty or
            // blank, is saved at once.
            if (!string.IsNullOrWhiteSpace(currentName))
            {
                pendingRankingPlayerName = normalized;
                rankingNameChangeConfirmationOpen = true;
                return;
            }
            SaveRankingPlayerNameConfirmed(normalized);
        }

        /// <summary>
        /// Saves the name asynchronously. Each call takes a new generation number. After the await,
        /// a result counts only if it is still the newest request and the popup is still open, so a
        /// late reply can't overwrite a later one.
        /// </summary>
        private async void SaveRankingPlayerNameConfirmed(string normalized)
        {
            int generation = ++rankingRequestGeneration;
            rankingLoading = true;
            // Earlier messages are cleared up front, so only this request's outcome is shown.
            rankingError = string.Empty;
            rankingNotice = string.Empty;
            bool saved = false;
            try
            {

                await playerProfileService.SaveDisplayNameAsync(normalized);
                if (generation != rankingRequestGeneration || !rankingsPopupOpen)
                {
                    return;
                }


                // The field is reloaded from the service rather than kept as typed, so it shows
                // the name that was actually stored.
                rankingPlayerName = playerProfileService.DisplayName;
                saved = true;
            }
            catch (DisplayNameCooldownException exception)
            {
                if (generation == rankingRequestGeneration && rankingsPopupOpen)
                {
                    // The next allowed change is shown in local time with the short "g" pattern.
                    // If the exception carries no time, a dash is shown. The typed text is reset
                    // to the stored name.
                    string nextChange = exception.NextChangeAllowedAtUtc?.ToLocalTime().ToString("g") ?? "—";
                    rankingNotice = Localization.T(
                        "Der In-Game-Name kann erst am " + nextChange + " wieder geändert werden.",
                        "The in-game name can be changed again on " + nextChange + ".");
                    rankingPlayerName = playerProfileService.DisplayName;
                }
            }
            catch (DisplayNameUnavailableException)
            {
                if (generation == rankingRequestGeneration && rankingsPopupOpen)
                {
                    rankingError = Localization.T(
                        "Dieser In-Game-Name ist bereits vergeben.",
                        "This in-game name is already taken.");
                }
            }
            catch (Exception exception)
            {
                if (generation == rankingRequestGeneration && rankingsPopupOpen)
                {
                    rankingError = Localization.T(
                        "In-Game-Name konnte nicht gespeichert werden.",
                        "Could not save the in-game name.");
                    Debug.LogWarning("[PROFILE] Save failed: " + exception.Message);
                }
            }
            finally
            {
                // Only the newest request, or any request once the popup is closed, clears the
                // loading flag. A stale request that finishes late leaves it set for the request
                // still running.
                if (generation == rankingRequestGeneration || !rankingsPopupOpen) rankingLoading = false;
            }
            // The view refresh runs after the finally block, so the loading flag is already
            // cleared when RefreshRankingView starts.
            if (saved && generation == rankingRequestGeneration && rankingsPopupOpen)
            {
                RefreshRankingView();
            }
        }

        /// <summary>
        /// The four filter buttons stack 72 units apart in the left column. For example, index 2
        /// starts at y = 210+144 = 354. At 62 units high they never overlap.
        /// </summary>
        private static Rect AllianceFilterRect(int index)
        {
            return new Rect(65f, 210f + index * 72f, 190f, 62f);
        }

        /// <summary>
        /// The two faction choices sit side by side, 116 units apart. Index 1 starts at x = 1056.
        /// </summary>
        private static Rect AllianceFactionChoiceRect(int index)
        {
            return new Rect(940f + index * 116f, 398f, 108f, 33f);
        }

        private static Rect AllianceEmblemRect(int index)
        {
            // Emblems form a grid five wide, each cell 46 units across and 34 down. For example,
            // index 7 is at column 2 of row 1, which is x = 940+92 = 1032 and y = 449+34 = 483.
            return new Rect(940f + index % 5 * 46f, 449f + index / 5 * 34f, 42f, 31f);
        }

        private static Rect AllianceRecruitmentRect(int index)
        {
            // The three recruitment choices sit 78 units apart. Index 2 starts at x = 1096.
            return new Rect(940f + index * 78f, 533f, 72f, 30f);
        }

        /// <summary>
        /// Paints the whole panel in layers. The backdrop, titles and period buttons are always
        /// enabled. The body is disabled while a modal popup is open. The popups come last so they
        /// sit on top. The caller's GUI.enabled is restored at the end.
        /// </summary>
        private void DrawAlliancesPopup()
        {
            bool restoreGui = GUI.enabled;
            GUI.enabled = true;
            bool modalDetailOpen = allianceDescriptionPopupOpen || allianceDetailsPopupOpen;
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.84f));
            DrawSignalWindowFrame(
                RankingsPanelRect,
                new Color32(3, 15, 26, 252));
            GUI.Label(new Rect(72f, 60f, 420f, 45f), Localization.T("ALLIANZEN", "ALLIANCES"), rankingTitleStyle);
            GUI.Label(
                new Rect(72f, 96f, 700f, 24f),
                Localization.T(
                    "SCHLIESSE DICH EINER ALLIANZ AN ODER GRÜNDE DEINE EIGENE.",
                    "JOIN AN ALLIANCE OR FOUND YOUR OWN."),
                rankingHeaderStyle);

            // The loop index is cast straight to RankingPeriod, and each label is chosen by the
            // resulting enum value. The button's return value is ignored, because presses are
            // resolved in UpdateAlliancesPopupInput.
            for (int index = 0; index < 3; index++)
            {
                RankingPeriod period = (RankingPeriod)index;
                string label = period == RankingPeriod.Month
                    ? Localization.T("MONAT", "MONTH")
                    : period == RankingPeriod.Current
                        ? Localization.T("AKTUELL", "CURRENT")
                        : Localization.T("JAHR", "YEAR");
                GUI.Button(
                    RankingsPeriodRect(index),
                    label,
                    rankingPeriod == period
                        ? difficultySelectedStyle
                        : difficultyButtonStyle);
            }
            // Disabling here greys out the tabs, the list and the form under an open modal. Their
            // input is separately blocked because UpdateAlliancesPopupInput returns early while a
            // modal is open.
            GUI.enabled = !modalDetailOpen;
            DrawRankingsAllianceTabs();
            GUI.Button(RankingsCloseRect, "×", buttonStyle);
            DrawAlliancePlayerStatus();

            // The current period shows the live browser and the side panel. Any other period shows
            // ranking history with its own period picker.
            if (rankingPeriod == RankingPeriod.Current)
            {
                DrawAllianceFilters();
                DrawAllianceBrowser();
                DrawAllianceCreationPanel();
            }
            else
            {
                DrawHistoricalRankingPeriodSelector();
                DrawAllianceHistory();
            }

            if (discordLinkTexture != null)
            {
                GUI.DrawTexture(RankingsDiscordRect, discordLinkTexture,
                    ScaleMode.ScaleToFit, true);
                // The texture is drawn first, and then an invisible hotspot button with empty
                // content goes over the same rect.
                GUI.Button(RankingsDiscordRect, GUIContent.none, menuHotspotStyle);
            }
            // Re-enabled before the modals, so their controls stay usable while the body behind
            // them is disabled.
            GUI.enabled = true;

            if (allianceDescriptionPopupOpen)
            {
                DrawAllianceDescriptionPopup();
            }

            if (allianceDetailsPopupOpen)
            {
                DrawAllianceDetailsPopup();
            }

            GUI.enabled = restoreGui;
        }

        /// <summary>
        /// The input of the alliances panel: its two modal popups first, then the shared header,
        /// the history pickers or the current view with filters, list, selection and the side panel.
        /// </summary>
        private void UpdateAlliancesPopupInput()
        {
            Vector2 point;
            if (allianceDescriptionPopupOpen)
            {
                // While the description popup is open, every press ends here. Presses outside its
                // controls are swallowed rather than passed to the panel behind it.
                if (!TryGetPointerPress(out point)) return;
                if (AllianceDescriptionCancelRect.Contains(point))
                {
                    // Cancel only closes the popup. The drafts are dropped, and the form keeps its
                    // earlier texts.
                    allianceDescriptionPopupOpen = false;
                }
                else if (AllianceDescriptionApplyRect.Contains(point))
                {
                    // The texts go into the form; a leader still saves the alliance with it.
                    allianceCreateDescription = allianceDescriptionDraft;
                    allianceCreateMessageToAll = allianceMessageToAllDraft;
                    allianceDescriptionPopupOpen = false;
                }
                else if (AllianceDescriptionTextRect.Contains(point)) focusAllianceDescription = true;
                else if (AllianceMessageToAllTextRect.Contains(point)) focusAllianceMessageToAll = true;
                return;
            }
            if (allianceDetailsPopupOpen)
            {
                // The member list is scrolled on every frame, press or not, with 32-unit rows, so
                // drags keep working between presses.
                UpdateAllianceMemberScrolling(AllianceDetailsMemberListRect, ref allianceDetailMemberScroll, allianceDetailMembers.Count * 32f, ref allianceDetailScrollDragPointer, ref allianceDetailScrollLastPointer);
                if (!TryGetPointerPress(out point)) return;
                if (AllianceDetailsCloseRect.Contains(point))
                {
                    allianceDetailsPopupOpen = false;
                }
                else if (AllianceDetailsActionRect.Contains(point) && allianceDetails != null)
                {
                    JoinOrApplyToAlliance(allianceDetails);
                }
                else if (AllianceDetailsMemberListRect.Contains(point))
                {
                    // The row is found from the offset into the list plus the scroll. For example,
                    // a press 10 units below the top with scroll 64 gives floor(74/32) = 2. Bot
                    // rows have no profile to open.
                    int index = Mathf.FloorToInt((point.y - AllianceDetailsMemberListRect.y + allianceDetailMemberScroll.y) / 32f);
                    if (index >= 0 && index < allianceDetailMembers.Count && !allianceDetailMembers[index].IsBot)
                    {
                        OpenPlayerProfile(allianceDetailMembers[index].PlayerId, false);
                    }
                }
                return;
            }

            // Scrolling runs before the press check, so wheel and drag input is handled on frames
            // without a new press.
            UpdateAllianceScrolling();
            bool createNew = playerAlliance == null;
            bool leader = IsPlayerAllianceLeader;
            // The side panel shows one list at a time, as DrawAllianceCreationPanel decides.
            bool invitationsShown = allianceInvitationsView && createNew;
            // Only one side list is active: invitations take precedence, then members, then
            // applications for a leader. The content heights below use the matching row heights of
            // 42, 46 and 42.
            bool membersShown = !invitationsShown && allianceMembersView && !createNew;
            bool applicationsShown = !invitationsShown && !membersShown && leader && allianceApplicationsView;
            Rect sideListRect = AlliancePanelContentRect(AllianceApplicationListRect);
            if (rankingPeriod == RankingPeriod.Current && (invitationsShown || membersShown || applicationsShown))
            {
                float sideContentHeight = invitationsShown ? allianceDataSource.GetInvitations().Count * 42f
                    : membersShown ? allianceDataSource.GetMembers().Count * 46f
                    : allianceDataSource.GetApplications().Count * 42f;
                UpdateAllianceMemberScrolling(sideListRect, ref allianceApplicationScroll, sideContentHeight, ref allianceMemberScrollDragPointer, ref allianceMemberScrollLastPointer);
            }
            // A frame with no new press, or one that the shared header handled, stops here.
            if (!TryGetPointerPress(out point) || UpdateRankingsHeaderInput(point))
            {
                return;
            }
            if (rankingPeriod != RankingPeriod.Current)
            {
                // In history mode only the period picker reacts. A period change resets the scroll
                // and reloads the history.
                if (ShiftRankingHistoryPeriod(point))
                {
                    allianceScroll = Vector2.zero;
                    RefreshAllianceHistory();
                }
                return;
            }
            // The leader tabs require idle, meaning no load and no operation running.
            bool idle = !allianceLoading && !allianceOperationBusy;

            // The else-if chain stops at the first match, so the order decides between overlapping
            // rects. AllianceFindRect is tested twice, under opposite createNew conditions.
            if (createNew && AllianceFindRect.Contains(point))
            {
                // With invitations the button switches between them and the search.
                allianceInvitationsView = !allianceInvitationsView && allianceDataSource.GetInvitations().Count > 0;
                focusAllianceSearch = !allianceInvitationsView;
                PlayMainMenuUi();
            }
            else if (!createNew && leader && idle && AllianceLeaderSettingsTabRect.Contains(point))
            {
                allianceMembersView = false;
                allianceApplicationsView = false;
            }
            else if (((!createNew && leader && idle && AllianceLeaderDescriptionTabRect.Contains(point)) || (createNew && AllianceDescriptionTabRect.Contains(point))) && !allianceOperationBusy)
            {
                // The drafts start from the current form texts, so cancelling the popup leaves the
                // form as it was.
                allianceDescriptionDraft = allianceCreateDescription ?? string.Empty;
                allianceMessageToAllDraft = allianceCreateMessageToAll ?? string.Empty;
                allianceDescriptionPopupOpen = true;
                focusAllianceDescription = true;
            }
            else if (!createNew && leader && idle && AllianceLeaderMembersTabRect.Contains(point))
            {
                allianceMembersView = true;
                allianceApplicationsView = false;
                // Switching between members and applications resets the shared side-list scroll,
                // because the two lists differ in length and row height.
                allianceApplicationScroll = Vector2.zero;
            }
            else if (!createNew && leader && idle && AllianceLeaderApplicationsTabRect.Contains(point))
            {
                allianceApplicationsView = true;
                allianceMembersView = false;
                allianceApplicationScroll = Vector2.zero;
            }
            else if (!createNew && !leader && idle && AllianceFindRect.Contains(point))
            {
                // For a member who is not the leader, the same button, labelled MEMBERS, opens the
                // member list.
                allianceMembersView = true;
            }
            else if (createNew && AllianceSettingsTabRect.Contains(point))
            {
                allianceInvitationsView = false;
            }
            else if (AllianceSearchRect.Contains(point))
            {
                focusAllianceSearch = true;
            }
            else if (AllianceListRect.Contains(point))
            {
                // Rows are 39 units, as in DrawAllianceBrowser. The index counts filtered matches,
                // so it is resolved against the same AllianceMatches filter. ElementAtOrDefault
                // returns null past the end, and the null check skips that case.
                int index = Mathf.FloorToInt((point.y - AllianceListRect.y + allianceScroll.y) / 39f);
                AllianceData alliance = allianceDataSource.GetAvailableAlliances().Where(AllianceMatches).ElementAtOrDefault(index);
                if (index >= 0 && alliance != null)
                {
                    selectedAlliance = alliance;
                    OpenAllianceDetails(alliance);
                    PlayMainMenuUi();
                }
            }
            else if (AllianceActionRect.Contains(point) && selectedAlliance != null)
            {
                JoinOrApplyToAlliance(selectedAlliance);
            }
            else if (point.x < 282f)
            {
                for (int index = 0; index < 4; index++)
                {
                    if (!AllianceFilterRect(index).Contains(point)) continue;
                    allianceFilter = (AllianceFilter)index;
                    allianceScroll = Vector2.zero;
                    // Choosing Create leaves the invitations view, and the name field is focused
                    // only for a player who has no alliance.
                    if (allianceFilter == AllianceFilter.Create)
                    {
                        allianceInvitationsView = false;
                        focusAllianceName = createNew;
                    }
                    PlayMainMenuUi();
                }
            }
            else if (invitationsShown || membersShown || applicationsShown)
            {
                // A side list, when shown, takes presses in the side panel. Otherwise a founder or
                // leader gets the form, unless an operation is running.
                UpdateAllianceSideListPress(point, sideListRect, invitationsShown, membersShown);
            }
            else if ((createNew || leader) && !allianceOperationBusy)
            {
                UpdateAllianceFormPress(point, leader);
            }
        }

        /// <summary>
        /// Rows of the side list: invitations and applications have accept and decline buttons,
        /// members have role, leadership and kick buttons as DrawAllianceMembers shows them, and
        /// the name opens the member's profile; below the members, leave or disband.
        /// </summary>
        private void UpdateAllianceSideListPress(Vector2 point, Rect listRect, bool invitationsShown, bool membersShown)
        {
            // The exit button below the members disbands for the leader and leaves for anyone
            // else. While busy, the press is consumed but does nothing.
            if (membersShown && AlliancePanelContentRect(AllianceMemberExitRect).Contains(point))
            {
                if (!allianceOperationBusy)
                {
                    if (IsPlayerAllianceLeader) DisbandAlliance();
                    else LeaveAlliance();
                }
                return;
            }
            if (!listRect.Contains(point))
            {
                return;
            }
            // Local coordinates include the scroll, so the row maths works on content positions
            // rather than screen positions.
            Vector2 local = point - listRect.position + allianceApplicationScroll;
            if (membersShown)
            {
                IReadOnlyList<AllianceMemberData> members = allianceDataSource.GetMembers();
                // Member rows are 46 units high, so a local y of 100 falls in row 2.
                int row = Mathf.FloorToInt(local.y / 46f);
                if (row < 0 || row >= members.Count) return;
                AllianceMemberData member = members[row];
                AllianceMemberRole localRole = CurrentPlayerAllianceRole;
                // Buttons act only on someone other than the player, and only while no operation
                // runs. The player's own id is compared, with an empty string when there is no
                // profile service.
                bool other = member.PlayerId != (playerProfileService?.PlayerId ?? string.Empty) && !allianceOperationBusy;
                // The x bands must match the buttons DrawAllianceMembers lays out. Below 137 is
                // the name, 140–161 changes the role, 164–185 hands over leadership and 188–209
                // kicks. Role and leadership are the leader's alone and never target the leader.
                // Officers can kick too, but only plain members.
                if (local.x < 137f)
                {
                    if (!member.IsBot) OpenPlayerProfile(member.PlayerId, false);
                }
                else if (other && localRole == AllianceMemberRole.Leader && member.Role != AllianceMemberRole.Leader && local.x >= 140f && local.x < 161f)
                    ChangeAllianceMemberRole(member);
                else if (other && localRole == AllianceMemberRole.Leader && member.Role != AllianceMemberRole.Leader && local.x >= 164f && local.x < 185f)
                    TransferAllianceLeadership(member.PlayerId);
                else if (other && (localRole == AllianceMemberRole.Leader || localRole == AllianceMemberRole.Officer) && member.Role == AllianceMemberRole.Member && local.x >= 188f && local.x < 209f)
                    KickAllianceMember(member.PlayerId);
                return;
            }
            // Invitation and application rows are 42 units. Accept covers x 144–175 and decline
            // covers 179–210. A press at x 190 is therefore a decline, and a press in the gap
            // between them does nothing.
            int index = Mathf.FloorToInt(local.y / 42f);
            bool accept = local.x >= 144f && local.x < 175f;
            if (allianceOperationBusy || !(accept || (local.x >= 179f && local.x < 210f))) return;
            if (invitationsShown)
            {
                IReadOnlyList<AllianceInvitationData> invitations = allianceDataSource.GetInvitations();
                if (index >= 0 && index < invitations.Count) ResolveAllianceInvitation(invitations[index].AllianceId, accept);
            }
            else
            {
                IReadOnlyList<AllianceApplicationData> applications = allianceDataSource.GetApplications();
                if (index >= 0 && index < applications.Count) ResolveAllianceApplication(applications[index].PlayerId, accept);
            }
        }

        /// <summary>
        /// The founding form, or the leader's settings: name, tag, faction, emblem, recruitment,
        /// bots and their limit, then found or save once AlliancePanelError has nothing to say.
        /// </summary>
        private void UpdateAllianceFormPress(Vector2 point, bool leader)
        {
            // The name and tag rects only set focus flags, so the field takes keyboard focus when
            // it is next drawn.
            if (AlliancePanelContentRect(AllianceNameRect).Contains(point))
            {
                focusAllianceName = true;
                return;
            }
            if (AlliancePanelContentRect(AllianceTagRect).Contains(point))
            {
                focusAllianceTag = true;
                return;
            }
            for (int index = 0; index < 2; index++)
            {
                if (AlliancePanelContentRect(AllianceFactionChoiceRect(index)).Contains(point))
                {
                    allianceCreateFaction = index;
                    PlayMainMenuUi();
                    return;
                }
            }
            // The emblem grid only reacts once a faction has been chosen, meaning
            // allianceCreateFaction is 0 or above.
            for (int index = 0; allianceCreateFaction >= 0 && index < AllianceEmblemCount; index++)
            {
                if (AlliancePanelContentRect(AllianceEmblemRect(index)).Contains(point))
                {
                    allianceCreateEmblem = index;
                    PlayMainMenuUi();
                    return;
                }
            }
            for (int index = 0; index < 3; index++)
            {
                if (AlliancePanelContentRect(AllianceRecruitmentRect(index)).Contains(point))
                {
                    allianceCreateRecruitment = (AllianceRecruitmentStatus)index;
                    PlayMainMenuUi();
                    return;
                }
            }
            if (AlliancePanelContentRect(AllianceAllowBotsRect).Contains(point))
            {
                allianceAllowBots = !allianceAllowBots;
            }
            else if (allianceAllowBots && AlliancePanelContentRect(AllianceBotLimitMinusRect).Contains(point))
            {
                // The bot limit steps by one and stays between 1 and 10. Both buttons work only
                // while bots are allowed.
                allianceMaxBots = Mathf.Max(1, allianceMaxBots - 1);
            }
            else if (allianceAllowBots && AlliancePanelContentRect(AllianceBotLimitPlusRect).Contains(point))
            {
                allianceMaxBots = Mathf.Min(10, allianceMaxBots + 1);
            }
            else if (AlliancePanelContentRect(AllianceCreateRect).Contains(point) &&
                     string.IsNullOrEmpty(AlliancePanelError()) && !allianceLoading && !allianceCreating)
            {
                string name = allianceCreateName.Trim();
                string emblemId = AllianceEmblemId(allianceCreateFaction, allianceCreateEmblem);
                if (leader)
                    UpdateAlliance(name, allianceCreateTag, (AllianceFaction)allianceCreateFaction, allianceCreateDescription.Trim(), allianceCreateMessageToAll.Trim(), emblemId, allianceCreateRecruitment, allianceAllowBots, allianceMaxBots);
                else
                    CreateAlliance(name, allianceCreateTag, (AllianceFaction)allianceCreateFaction, allianceCreateDescription.Trim(), allianceCreateMessageToAll.Trim(), emblemId, allianceCreateRecruitment, allianceAllowBots, allianceMaxBots);
                PlayMainMenuUi();
            }
        }

        /// <summary>
        /// Joins an open alliance or applies to one that takes applications, under the same
        /// conditions that enable the action button.
        /// </summary>
        private void JoinOrApplyToAlliance(AllianceData alliance)
        {
            if (!CanJoinOrApplyToAlliance(alliance))
            {
                return;
            }
            // CanJoinOrApplyToAlliance lets through only Open or Application status, so this else
            // branch is always an application.
            if (alliance.RecruitmentStatus == AllianceRecruitmentStatus.Open)
            {
                JoinAlliance(alliance.AllianceId);
            }
            else
            {
                SubmitAllianceApplication(alliance.AllianceId);
            }
        }

        private bool CanJoinOrApplyToAlliance(AllianceData alliance)
        {
            // Because && binds tighter than ||, the pending-application check applies only to
            // Application status. An open alliance can be joined whatever applications exist. A
            // full alliance or a player already in an alliance is refused.
            return playerAlliance == null
                   && alliance.MemberCount < alliance.MaxMembers
                   && (alliance.RecruitmentStatus == AllianceRecruitmentStatus.Open
                       || alliance.RecruitmentStatus == AllianceRecruitmentStatus.Application && !allianceDataSource.HasPendingApplication(alliance.AllianceId))
                   && !allianceLoading && !allianceOperationBusy;
        }

        private void DrawAllianceHistory()
        {
            DrawChamferedFrame(
                new Rect(340f, 202f, 830f, 442f),
                new Color32(2, 16, 27, 255),
                new Color32(24, 91, 139, 255),
                1f,
                6f);
            // The month view titles with a two-digit month and a four-digit year. The year view
            // shows the year alone.
            string title = rankingPeriod == RankingPeriod.Month
                ? string.Format("{0:D2} / {1:D4}", rankingHistoryMonth, rankingHistoryYear)
                : rankingHistoryYear.ToString("D4");
            GUI.Label(new Rect(355f, 208f, 350f, 38f), title, popupTitleStyle);
            GUI.Label(new Rect(355f, 252f, 190f, 24f), Localization.T("RANG", "RANK"), rankingHeaderStyle);
            GUI.Label(new Rect(425f, 252f, 280f, 24f), Localization.T("ALLIANZ", "ALLIANCE"), rankingHeaderStyle);
            GUI.Label(new Rect(730f, 252f, 170f, 24f), Localization.T("FRAKTION", "FACTION"), rankingHeaderStyle);
            GUI.Label(
                new Rect(990f, 252f, 155f, 24f),
                rankingPeriod == RankingPeriod.Month
                    ? Localization.T("MACHT", "POWER")
                    : Localization.T("JAHRESPUNKTE", "YEAR POINTS"),
                rankingHeaderStyle);
            IReadOnlyList<AllianceRankingEntryData> rows = allianceHistory;
            // While loading, the panel shows an ellipsis. Otherwise, if there are no rows, it
            // shows either the load error or a no-ranking message.
            if (allianceHistoryLoading || rows.Count == 0)
            {
                GUI.Label(
                    new Rect(400f, 393f, 700f, 42f),
                    allianceHistoryLoading
                        ? "…"
                        : string.IsNullOrEmpty(allianceHistoryError)
                            ? Localization.T("Noch keine Allianz-Wertung vorhanden.", "No alliance ranking available yet.")
                            : allianceHistoryError,
                    popupChoiceStyle);
                return;
            }
            Rect listRect = new Rect(350f, 282f, 810f, 343f);
            // The content is never shorter than the view, so a short list still fills the scroll
            // area.
            float contentHeight = Mathf.Max(listRect.height, rows.Count * 40f);
            allianceScroll = GUI.BeginScrollView(
                listRect,
                allianceScroll,
                new Rect(0f, 0f, listRect.width - 18f, contentHeight),
                false,
                true);
            for (int index = 0; index < rows.Count; index++)
            {
                AllianceRankingEntryData row = rows[index];
                float y = index * 40f;
                // Odd rows get a faint stripe. The 39-unit stripe leaves a one-unit gap within
                // each 40-unit row.
                if (index % 2 == 1)
                    DrawSolidRect(new Rect(0f, y, listRect.width - 20f, 39f),
                        new Color(1f, 1f, 1f, 0.025f));
                GUI.Label(new Rect(8f, y + 6f, 55f, 28f), row.Rank.ToString(), rankingRowStyle);
                GUI.Label(
                    new Rect(73f, y + 6f, 285f, 28f),
                    "[" + row.Tag + "] " + row.Name,
                    rankingRowStyle);
                GUI.Label(new Rect(378f, y + 6f, 240f, 28f), AllianceFactionName(row.Faction), rankingMutedStyle);
                // The last column shows power in the month view and year points, with group
                // separators from "N0", in every other period.
                GUI.Label(
                    new Rect(638f, y + 6f, 145f, 28f),
                    rankingPeriod == RankingPeriod.Month
                        ? FormatAlliancePower(row.Power)
                        : row.YearPoints.ToString("N0"),
                    rankingRowStyle);
            }
            GUI.EndScrollView();
        }

        private void DrawAlliancePlayerStatus()
        {
            DrawChamferedFrame(
                new Rect(65f, 122f, 1119f, 62f),
                new Color32(5, 38, 62, 255),
                Cyan,
                2f,
                8f);
            GUI.Label(new Rect(84f, 133f, 128f, 36f), Localization.T("DEIN STATUS", "YOUR STATUS"), rankingHeaderStyle);
            GUI.Label(
                new Rect(220f, 128f, 270f, 32f),
                CurrentAlliancePlayerName,
                popupTitleStyle);
            // The rank suffix is added only for a positive rank, so zero or less shows none.
            int allianceRank = PlayerAllianceRank();
            GUI.Label(
                new Rect(220f, 156f, 480f, 23f),
                playerAlliance == null
                    ? Localization.T("Noch keiner Allianz beigetreten.", "Not currently in an alliance.")
                    : "[" + playerAlliance.Tag + "] " + playerAlliance.Name
                        + " · " + (IsPlayerAllianceLeader
                            ? Localization.T("Allianzleitung", "Alliance leader")
                            : CurrentPlayerAllianceRole == AllianceMemberRole.Officer
                                ? Localization.T("Commander", "Officer")
                                : Localization.T("Mitglied", "Member"))
                        + (allianceRank > 0
                            ? Localization.T(
                                string.Format(" · Rang #{0}", allianceRank),
                                string.Format(" · Rank #{0}", allianceRank))
                            : string.Empty),
                rankingMutedStyle);
            // Without an alliance, the one button toggles between the search and the invitation
            // list. It shows the invitation count only while invitations exist and are not already
            // open.
            if (playerAlliance == null)
            {
                int invitationCount = allianceDataSource.GetInvitations().Count;
                GUI.Button(
                    AllianceFindRect,
                    invitationCount > 0
                        ? (allianceInvitationsView
                            ? Localization.T("ALLIANZ FINDEN", "FIND ALLIANCE")
                            : Localization.T(
                                string.Format("EINLADUNGEN ({0})", invitationCount),
                                string.Format("INVITATIONS ({0})", invitationCount)))
                        : Localization.T("ALLIANZ FINDEN", "FIND ALLIANCE"),
                    difficultySelectedStyle);
            }
            else
            {
                bool previousGui = GUI.enabled;
                // The alliance tabs are disabled while anything is loading or running, which
                // matches the idle checks in UpdateAlliancesPopupInput.
                GUI.enabled = !allianceLoading && !allianceOperationBusy;
                if (IsPlayerAllianceLeader)
                {
                    // Smaller 10-point copies of the tab styles are built each draw, so that four
                    // tabs fit in the leader row.
                    GUIStyle smallTab = new GUIStyle(difficultyButtonStyle) { fontSize = 10 };
                    GUIStyle smallSelected = new GUIStyle(difficultySelectedStyle) { fontSize = 10 };
                    GUI.Button(
                        AllianceLeaderSettingsTabRect,
                        Localization.T("DATEN", "SETUP"),
                        !allianceMembersView && !allianceApplicationsView && !allianceDescriptionPopupOpen
                            ? smallSelected
                            : smallTab);
                    GUI.Button(
                        AllianceLeaderDescriptionTabRect,
                        Localization.T("BESCHREIBUNG", "DESCRIPTION"),
                        allianceDescriptionPopupOpen
                            ? smallSelected
                            : smallTab);
                    GUI.Button(
                        AllianceLeaderMembersTabRect,
                        Localization.T("MITGLIEDER", "MEMBERS"),
                        allianceMembersView ? smallSelected : smallTab);
                    GUI.Button(
                        AllianceLeaderApplicationsTabRect,
                        Localization.T("ANTRÄGE", "REQUESTS"),
                        allianceApplicationsView ? smallSelected : smallTab);
                }
                else
                {
                    GUI.Button(
                        AllianceFindRect,
                        Localization.T("MITGLIEDER", "MEMBERS"),
                        difficultyButtonStyle);
                }
                GUI.enabled = previousGui;
            }
        }

        /// <summary>
        /// Leadership is decided by an ordinal match between the alliance's leader id and the
        /// player's id. Without an alliance or a profile service it is false.
        /// </summary>
        private bool IsPlayerAllianceLeader =>
            playerAlliance != null
            && playerProfileService != null
            && string.Equals(
                playerAlliance.LeaderPlayerId,
                playerProfileService.PlayerId,
                StringComparison.Ordinal);

        /// <summary>
        /// For the leader the side panel content sits 60 units higher, with room above for the tab
        /// row. Every side-panel hit test goes through this, so one rect constant serves both
        /// layouts.
        /// </summary>
        private Rect AlliancePanelContentRect(Rect rect)
        {
            return IsPlayerAllianceLeader
                ? new Rect(rect.x, rect.y - 60f, rect.width, rect.height)
                : rect;
        }

        /// <summary>
        /// The role is read from the loaded member list. Without a profile service, or when the
        /// player is not in that list, it defaults to Member.
        /// </summary>
        private AllianceMemberRole CurrentPlayerAllianceRole =>
            playerProfileService == null
                ? AllianceMemberRole.Member
                : allianceDataSource.GetMembers()
                    .FirstOrDefault(entry => entry.PlayerId == playerProfileService.PlayerId)?.Role
                    ?? AllianceMemberRole.Member;

        private string CurrentAlliancePlayerName
        {
            get
            {
                // A blank name field shows the fallback title instead, and otherwise the name is
                // shown trimmed.
                return string.IsNullOrWhiteSpace(rankingPlayerName)
                    ? Localization.T("Kommandant", "Commander")
                    : rankingPlayerName.Trim();
            }
        }

        private void DrawAllianceFilters()
        {
            string[] labels =
            {
                Localization.T("ALLE ALLIANZEN", "ALL ALLIANCES"),
                Localization.T("KONFÖDERATION", "CONFEDERATION"),
                Localization.T("DOMINION", "DOMINION"),
                Localization.T("EIGENE GRÜNDEN", "FOUND YOUR OWN")
            };
            for (int index = 0; index < labels.Length; index++)
            {
                // The label index is cast to AllianceFilter, so the label order must follow that
                // enum. Dominion is red, Helion is cyan and the other two are yellow.
                AllianceFilter filter = (AllianceFilter)index;
                Color accent = filter == AllianceFilter.Dominion
                    ? MenuRed
                    : filter == AllianceFilter.Helion
                        ? Cyan
                        : MenuYellow;
                bool selected = allianceFilter == filter;
                Rect rect = AllianceFilterRect(index);
                // A selected filter gets a dark fill tinted from its accent at 18% and a thicker
                // border of 3.
                DrawChamferedFrame(
                    rect,
                    selected
                        ? new Color(accent.r * 0.18f, accent.g * 0.18f, accent.b * 0.18f, 1f)
                        : (Color)new Color32(9, 25, 38, 255),
                    accent,
                    selected ? 3 : 1,
                    7f);
                GUI.Label(new Rect(rect.x + 15f, rect.y + 8f, rect.width - 28f, 25f), labels[index], popupLabelStyle);
                string subtitle = index switch
                {
                    1 => Localization.T("HELION-KONFÖDERATION", "HELION CONFEDERATION"),
                    2 => "DOMINION VEYRA",
                    3 => Localization.T("DEINE VISION", "YOUR VISION"),
                    _ => Localization.T("ALLE ANZEIGEN", "SHOW ALL")
                };
                GUI.Label(new Rect(rect.x + 15f, rect.y + 34f, rect.width - 28f, 20f), subtitle, rankingMutedStyle);
                // An invisible hotspot button covers the frame. The press itself is handled by the
                // filter loop in UpdateAlliancesPopupInput.
                GUI.Button(rect, GUIContent.none, menuHotspotStyle);
            }
        }

        private void DrawAllianceBrowser()
        {
            GUI.Label(new Rect(282f, 217f, 280f, 24f), Localization.T("ALLIANZ SUCHEN", "SEARCH ALLIANCE"), rankingHeaderStyle);
            GUI.SetNextControlName("AllianceSearch");
            // The search text is limited to 30 characters. The control is named so that
            // GUI.FocusControl can target it.
            allianceSearch = GUI.TextField(AllianceSearchRect, allianceSearch ?? string.Empty, 30, rankingInputStyle);
            // The focus flag is a one-shot request. It is consumed the first time the field is
            // drawn after the flag is set.
            if (focusAllianceSearch)
            {
                GUI.FocusControl("AllianceSearch");
                focusAllianceSearch = false;
            }
            GUI.Label(new Rect(322f, 256f, 50f, 22f), Localization.T("RANG", "RANK"), rankingHeaderStyle);
            GUI.Label(new Rect(367f, 256f, 210f, 22f), Localization.T("ALLIANZ", "ALLIANCE"), rankingHeaderStyle);
            GUI.Label(new Rect(582f, 256f, 120f, 22f), Localization.T("FRAKTION", "FACTION"), rankingHeaderStyle);
            GUI.Label(new Rect(707f, 256f, 190f, 22f), Localization.T("MITGLIEDER · MACHT", "MEMBERS · POWER"), rankingHeaderStyle);
            // The rank is the place in the whole list, which the service keeps in ranking order;
            // rows are 39 high as in UpdateAllianceScrolling.
            IReadOnlyList<AllianceData> alliances = allianceDataSource.GetAvailableAlliances();
            int matches = AllianceMatchCount();
            if (matches == 0)
            {
                GUI.Label(new Rect(300f, 330f, 590f, 42f), allianceLoading ? "…" : Localization.T("Keine Allianzen gefunden.", "No alliances found."), popupChoiceStyle);
            }
            else
            {
                // The content height is at least the view height, so a few matches still fill the
                // scroll area.
                allianceScroll = GUI.BeginScrollView(AllianceListRect, allianceScroll, new Rect(0f, 0f, AllianceListRect.width - 18f, Mathf.Max(AllianceListRect.height, matches * 39f)), false, true);
                // One style copy is reused for every row, and only its text colour is changed per
                // recruitment status.
                GUIStyle statusStyle = new GUIStyle(rankingMutedStyle);
                // The row counter advances only for matches, so rows pack without gaps. The shown
                // rank uses index+1, the alliance's place in the unfiltered list.
                int row = 0;
                for (int index = 0; index < alliances.Count; index++)
                {
                    AllianceData alliance = alliances[index];
                    if (!AllianceMatches(alliance)) continue;
                    float y = row++ * 39f;
                    if (selectedAlliance != null && selectedAlliance.AllianceId == alliance.AllianceId)
                        DrawSolidRect(new Rect(0f, y, AllianceListRect.width - 20f, 38f), new Color(MenuYellow.r, MenuYellow.g, MenuYellow.b, 0.14f));
                    Texture2D emblem = AllianceEmblemTexture(alliance.EmblemId);
                    // Without an emblem texture, a text label from AllianceEmblemLabel is shown in
                    // its place.
                    if (emblem != null) GUI.DrawTexture(new Rect(4f, y + 4f, 31f, 31f), emblem, ScaleMode.ScaleToFit, true);
                    else GUI.Label(new Rect(4f, y + 4f, 31f, 31f), AllianceEmblemLabel(alliance.EmblemId), popupLabelStyle);
                    GUI.Label(new Rect(40f, y + 6f, 45f, 28f), (index + 1).ToString(), rankingRowStyle);
                    GUI.Label(new Rect(85f, y + 6f, 210f, 28f), "[" + alliance.Tag + "] " + alliance.Name, rankingRowStyle);
                    GUI.Label(new Rect(300f, y + 6f, 120f, 28f), AllianceFactionName(alliance.Faction), rankingMutedStyle);
                    GUI.Label(new Rect(425f, y + 6f, 110f, 28f), alliance.MemberCount + "/" + alliance.MaxMembers + " · " + FormatAlliancePower(alliance.Power), rankingRowStyle);
                    statusStyle.normal.textColor = AllianceStatusColor(alliance.RecruitmentStatus);
                    GUI.Label(new Rect(538f, y + 6f, 65f, 28f), AllianceStatusName(alliance.RecruitmentStatus), statusStyle);
                }
                GUI.EndScrollView();
            }
            DrawAllianceSelectionDetails();
        }

        private void DrawAllianceSelectionDetails()
        {
            DrawChamferedFrame(
                new Rect(282f, 554f, 621f, 78f),
                new Color32(5, 28, 43, 255),
                selectedAlliance == null ? (Color)new Color32(24, 91, 139, 255) : MenuYellow,
                1f,
                5f);
            if (selectedAlliance == null)
            {
                GUI.Label(new Rect(296f, 571f, 590f, 35f), Localization.T("Wähle eine Allianz für Details und Beitrittsstatus.", "Select an alliance for details and joining status."), rankingMutedStyle);
                return;
            }
            bool isOwnAlliance = playerAlliance != null
                && selectedAlliance.AllianceId == playerAlliance.AllianceId;
            GUI.Label(
                new Rect(296f, 560f, 420f, 28f),
                "[" + selectedAlliance.Tag + "] " + selectedAlliance.Name
                    + (isOwnAlliance
                        ? Localization.T(" · DEINE ALLIANZ", " · YOUR ALLIANCE")
                        : string.Empty),
                popupLabelStyle);
            GUI.Label(new Rect(296f, 586f, 430f, 36f), selectedAlliance.Description, rankingMutedStyle);
            // The two flags repeat the conditions in CanJoinOrApplyToAlliance, so the button is
            // enabled exactly when a press on it would act.
            bool canAction = playerAlliance == null
                             && selectedAlliance.RecruitmentStatus == AllianceRecruitmentStatus.Open
                             && selectedAlliance.MemberCount < selectedAlliance.MaxMembers
                             && !allianceLoading && !allianceOperationBusy;
            bool alreadyApplied = allianceDataSource.HasPendingApplication(selectedAlliance.AllianceId);
            bool canApply = playerAlliance == null
                            && selectedAlliance.RecruitmentStatus == AllianceRecruitmentStatus.Application
                            && !alreadyApplied
                            && selectedAlliance.MemberCount < selectedAlliance.MaxMembers
                            && !allianceLoading && !allianceOperationBusy;
            // The label is chosen in order. Membership comes first, then a full alliance, then the
            // recruitment status, where a Closed alliance reads as private.
            string actionLabel = playerAlliance != null
                ? playerAlliance.AllianceId == selectedAlliance.AllianceId
                    ? Localization.T("MITGLIED", "MEMBER")
                    : Localization.T("BEREITS MITGLIED", "ALREADY MEMBER")
                : selectedAlliance.MemberCount >= selectedAlliance.MaxMembers
                    ? Localization.T("VOLL", "FULL")
                    : selectedAlliance.RecruitmentStatus == AllianceRecruitmentStatus.Application
                        ? alreadyApplied
                            ? Localization.T("BEWORBEN", "APPLIED")
                            : Localization.T("BEWERBEN", "APPLY")
                        : selectedAlliance.RecruitmentStatus == AllianceRecruitmentStatus.Closed
                            ? Localization.T("PRIVAT", "PRIVATE")
                            : Localization.T("BEITRETEN", "JOIN");
            bool previousEnabled = GUI.enabled;
            GUI.enabled = canAction || canApply;
            // The button's return value is ignored, because the press is handled through
            // AllianceActionRect in UpdateAlliancesPopupInput.
            GUI.Button(AllianceActionRect, actionLabel, difficultyButtonStyle);
            GUI.enabled = previousEnabled;
        }
    }
}
