/*
 * Runs the player-profile actions (saving, founder visibility, account deletion, moderation,
 * rewards, bans, account linking and sign-in), the rankings popup with its input, and incoming
 * direct challenges. Each async action sets a busy flag and awaits the profile service. After the
 * await it checks that the profile is still open, and for admin actions that it still shows the
 * same player, so a result that arrives late is dropped. Draw methods ignore what GUI.Button
 * returns, and the matching Update…Input methods test pointer presses against the same rects and
 * the same 38-unit row step. Ranking period, league, page, search and scroll are state shared
 * between drawing and input, and changes to them are followed by RefreshRankingView.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Saves the drafted prestige titles and passes the viewed profile's commander, bio, tags
        /// and founder flag back unchanged, because SaveProfileAsync takes every profile field at
        /// once. A call made while playerProfileSaving is set returns at once, and the finally
        /// block clears the flag whatever the outcome.
        /// </summary>
        private async void SavePrestigeTitles()
        {
            if (playerProfileSaving)
            {
                return;
            }

            playerProfileSaving = true;
            // The old message is cleared so that an earlier result does not stay on screen while
            // this save runs.
            playerProfileMessage = string.Empty;
            try
            {
                var saved = await playerProfileService.SaveProfileAsync(
                    viewedPlayerProfile.CommanderProfileId,
                    viewedPlayerProfile.Bio,
                    viewedPlayerProfile.Tags,
                    playerPrestigeTitleDraft,
                    viewedPlayerProfile.ShowFounderBadge);
                // The profile may have been closed during the await, and ClosePlayerProfile has
                // then already reset the state. The saved result is discarded so that a closed
                // view is not filled again.
                if (!playerProfileOpen)
                {
                    return;
                }

                // The server's returned profile replaces the local one, and selection mode ends
                // only on success. On failure the draft and the selection stay in place, so the
                // player can try again.
                viewedPlayerProfile = saved;
                playerPrestigeSelection = false;
                playerProfileMessage = Localization.T("Prestige-Titel gespeichert.", "Prestige titles saved.");
            }
            catch (Exception exception)
            {
                playerProfileMessage = Localization.T("Prestige-Titel konnten nicht gespeichert werden.", "Prestige titles could not be saved.");
                Debug.LogWarning("[PROFILE] Prestige title save failed: " + exception.Message);
            }
            finally
            {
                playerProfileSaving = false;
            }
        }

        /// <summary>
        /// Saves only the founder-badge flag and sends the other profile fields back as they are
        /// currently shown. A call made while another save runs, or while no profile is viewed,
        /// does nothing.
        /// </summary>
        private async void SaveFounderVisibility(bool visible)
        {
            if (playerProfileSaving || viewedPlayerProfile == null)
            {
                return;
            }

            playerProfileSaving = true;
            playerProfileMessage = string.Empty;
            try
            {
                PlayerProfileData saved = await playerProfileService.SaveProfileAsync(
                    viewedPlayerProfile.CommanderProfileId,
                    viewedPlayerProfile.Bio,
                    viewedPlayerProfile.Tags,
                    viewedPlayerProfile.SelectedPrestigeTitleIds,
                    visible);
                if (!playerProfileOpen)
                {
                    return;
                }

                viewedPlayerProfile = saved;
                // Ranking rows and the player's own ranking keep their own copies of the badge
                // flag. They are patched here so the list shows the new setting without a reload.
                UpdateCachedFounderVisibility(saved.PlayerId, saved.ShowFounderBadge);
                playerProfileMessage = visible
                    ? Localization.T("Founder Badge wird im Profil und in der Liga angezeigt.", "Founder badge is shown in the profile and league.")
                    : Localization.T("Founder Badge ist im Profil und in der Liga verborgen.", "Founder badge is hidden in the profile and league.");
            }
            catch (Exception exception)
            {
                playerProfileMessage = Localization.T("Founder-Anzeige konnte nicht gespeichert werden.", "Could not save Founder visibility.");
                Debug.LogWarning("[PROFILE] Founder visibility save failed: " + exception.Message);
            }
            finally
            {
                playerProfileSaving = false;
            }
        }

        /// <summary>
        /// Sets the founder flag on every cached ranking object whose PlayerId equals playerId: the
        /// player's own ranking, the loaded league page and any search results. A list that is not
        /// loaded counts as empty, and an id that matches nothing changes nothing.
        /// </summary>
        private void UpdateCachedFounderVisibility(string playerId, bool visible)
        {
            if (currentPlayerRanking?.PlayerId == playerId)
            {
                currentPlayerRanking.ShowFounderBadge = visible;
            }
            foreach (PlayerRankingEntry entry in rankingPage?.Entries ?? Enumerable.Empty<PlayerRankingEntry>())
            {
                if (entry.PlayerId == playerId)
                {
                    entry.ShowFounderBadge = visible;
                }
            }
            foreach (PlayerRankingEntry entry in rankingSearchResults ?? Enumerable.Empty<PlayerRankingEntry>())
            {
                if (entry.PlayerId == playerId)
                {
                    entry.ShowFounderBadge = visible;
                }
            }
        }

        /// <summary>
        /// Saves the edited commander, bio and tags drafts together with the profile's current
        /// prestige titles and founder flag. Editing mode ends only on success. Any exception shows
        /// the same invalid-profile text, whatever the cause.
        /// </summary>
        private async void SavePlayerProfile()
        {
            playerProfileSaving = true;
            playerProfileMessage = string.Empty;
            try
            {
                var saved = await playerProfileService.SaveProfileAsync(
                    profileCommanderDraft,
                    profileBioDraft,
                    profileTagsDraft,
                    viewedPlayerProfile.SelectedPrestigeTitleIds,
                    viewedPlayerProfile.ShowFounderBadge);
                if (!playerProfileOpen)
                {
                    return;
                }

                viewedPlayerProfile = saved;
                playerProfileEditing = false;
                playerProfileMessage = Localization.T("Profil gespeichert.", "Profile saved.");
            }
            catch (Exception exception)
            {
                playerProfileMessage = Localization.T("Profil ungültig. Bitte keine Kontaktdaten eingeben.", "Invalid profile. Please do not enter contact details.");
                Debug.LogWarning("[PROFILE] Save failed: " + exception.Message);
            }
            finally
            {
                playerProfileSaving = false;
            }
        }

        /// <summary>
        /// Resets every profile flag, dialog, draft and message, so the next opening starts from a
        /// blank state. It also clears playerProfileSaving and playerProfileAdminBusy, so a new
        /// action can start while an older await is still pending. Methods that check
        /// playerProfileOpen after their await then drop their result.
        /// </summary>
        private void ClosePlayerProfile()
        {
            playerProfileOpen = false;
            playerProfileEditing = false;
            playerHonorsOpen = false;
            playerAwardDetail = null;
            playerPrestigeSelection = false;
            playerPrestigeTitleDraft.Clear();
            playerProfileLoading = false;
            playerProfileSaving = false;
            playerProfileAdminBusy = false;
            playerProfileDeleteConfirmationOpen = false;
            playerProfileOwnDeleteConfirmation = false;
            playerProfileBanDialogOpen = false;
            playerRewardsPopupOpen = false;
            playerProfileDiscordConsentOpen = false;
            playerProfileAdminStatus = null;
            focusPlayerProfileBio = false;
            viewedPlayerProfile = null;
            playerProfileMessage = string.Empty;
            // On the account-management screen, the page currently shown is reloaded (page 0 if
            // none was loaded), so changes made from the profile appear in that list.
            if (screen == ScreenMode.AccountManagement)
            {
                RefreshAccountManagement(accountManagementPage?.PageIndex ?? 0);
            }
        }

        /// <summary>
        /// Deletes the viewed player's account through the admin call. The id is captured before
        /// the await so the checks afterwards can tell whether the same player is still shown.
        /// </summary>
        private async void DeleteViewedPlayerAccount()
        {
            if (viewedPlayerProfile == null || playerProfileAdminBusy)
            {
                return;
            }

            string playerId = viewedPlayerProfile.PlayerId;
            playerProfileAdminBusy = true;
            // Both delete confirmations are closed before the await, so neither can be confirmed a
            // second time while the request runs.
            playerProfileDeleteConfirmationOpen = false;
            playerProfileOwnDeleteConfirmation = false;
            playerProfileMessage = Localization.T("Spieler wird gelöscht …", "Deleting player …");
            try
            {
                await playerProfileService.DeleteAdminAccountAsync(playerId);
                if (!playerProfileOpen || viewedPlayerProfile?.PlayerId != playerId)
                {
                    return;
                }

                // The profile is closed first and the ranking view is then reloaded, so the list
                // is fetched again after the deletion.
                ClosePlayerProfile();
                RefreshRankingView();
            }
            catch (Exception exception)
            {
                // The failure text appears only if the same profile is still open; the warning is
                // logged in every case.
                if (playerProfileOpen && viewedPlayerProfile?.PlayerId == playerId)
                {
                    playerProfileMessage = Localization.T("Spieler konnte nicht gelöscht werden.", "Could not delete player.");
                }

                Debug.LogWarning("[PROFILE] Admin delete failed: " + exception.Message);
            }
            finally
            {
                playerProfileAdminBusy = false;
            }
        }

        /// <summary>
        /// Deletes the player's own account. It shares playerProfileAdminBusy with the admin
        /// actions, so none of them can start while a deletion is running.
        /// </summary>
        private async void DeleteOwnPlayerAccount()
        {
            if (viewedPlayerProfile == null || playerProfileAdminBusy)
            {
                return;
            }

            string playerId = viewedPlayerProfile.PlayerId;
            playerProfileAdminBusy = true;
            playerProfileDeleteConfirmationOpen = false;
            playerProfileOwnDeleteConfirmation = false;
            playerProfileMessage = Localization.T("Spielkonto und zugehörige Daten werden gelöscht …", "Deleting game account and associated data …");
            try
            {
                AccountDeletionResultData result = await playerProfileService.DeleteOwnAccountAsync();
                // The app quits once the service returns the deletion counts, which are logged
                // first, even if the profile was closed meanwhile. On an exception it stays open
                // and shows the failure instead.
                Debug.Log(
                    $"[PROFILE] Account deletion verified: chatCopies={result.ChatMessageCopiesDeleted}, " +
                    $"matches={result.MatchRecordsDeleted}, monthlyRankings={result.MonthlyRankingEntriesDeleted}, " +
                    $"yearlyRankings={result.YearlyRankingEntriesDeleted}, bugReports={result.BugReportsDeleted}");
                Application.Quit();
            }
            catch (Exception exception)
            {
                if (playerProfileOpen && viewedPlayerProfile?.PlayerId == playerId)
                {
                    playerProfileMessage = Localization.T("Das Spielkonto konnte nicht vollständig und geprüft gelöscht werden.", "The game account could not be deleted completely and verified.");
                }

                Debug.LogWarning("[PROFILE] Account deletion failed: " + exception.Message);
            }
            finally
            {
                playerProfileAdminBusy = false;
            }
        }

        /// <summary>
        /// Links the signed-in player to a Unity player account. The player id read before linking
        /// must equal the id read afterwards. If it changed, the method throws into its own catch,
        /// so a link that switched identity is reported as a failure.
        /// </summary>
        private async void LinkSuperadminAccess()
        {
            playerAccountBusy = true;
            playerProfileMessage = Localization.T("Kontoanmeldung wird geöffnet …", "Opening account sign-in …");
            try
            {
                string currentPlayerId = playerProfileService.PlayerId;
                await ArcBattleUgsServices.LinkCurrentPlayerWithUnityAsync();
                if (!string.Equals(currentPlayerId, playerProfileService.PlayerId, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Player ID changed while linking the account.");
                }

                playerProfileMessage = Localization.T("Superadmin-Zugang wurde dauerhaft verknüpft.", "Superadmin access was linked permanently.");
            }
            catch (Exception exception)
            {
                playerProfileMessage = Localization.T("Verknüpfung fehlgeschlagen. Die bisherige Installation noch nicht löschen.", "Linking failed. Do not delete the current installation yet.");
                Debug.LogWarning("[AUTH] Superadmin link failed: " + exception.Message);
            }
            finally
            {
                playerAccountBusy = false;
            }
        }

        /// <summary>
        /// Signs in with an existing Unity player account and rebuilds the session around it. The
        /// profile service is replaced first, the ranking service is built on that new instance,
        /// and InitializeAsync must finish before DisplayName, Profile or PlayerId are read.
        /// </summary>
        private async void SignInExistingAccount()
        {
            playerAccountBusy = true;
            playerProfileMessage = Localization.T("Kontoanmeldung wird geöffnet …", "Opening account sign-in …");
            try
            {
                await ArcBattleUgsServices.SignInWithUnityPlayerAccountAsync();
                playerProfileService = new ArcBattlePlayerProfileService();
                rankingService = new ArcBattleRankingService(playerProfileService);
                await playerProfileService.InitializeAsync();
                LoadLocalArmyColorScheme();
                // Admin rights are cleared before the status lookup, so they stay off if that
                // lookup fails.
                adminMenuAuthorized = false;
                rankingPlayerName = playerProfileService.DisplayName;
                viewedPlayerProfile = playerProfileService.Profile;
                playerProfileAdminStatus = null;
                // The ranking view is reloaded for the new identity before the admin status is
                // fetched, so the list does not wait on that second request.
                RefreshRankingView();
                // The admin-status request has its own try block. If it fails, sign-in still
                // counts as successful, just without admin status.
                try
                {
                    playerProfileAdminStatus = await playerProfileService.GetAdminAccountStatusAsync(playerProfileService.PlayerId);
                    // A null status counts as having no superadmin rights.
                    adminMenuAuthorized = playerProfileAdminStatus?.IsSuperAdministrator ?? false;
                }
                catch (Exception)
                {
                    playerProfileAdminStatus = null;
                }

                playerProfileMessage = Localization.T("Bestehendes Konto erfolgreich angemeldet.", "Existing account signed in successfully.");
            }
            catch (Exception exception)
            {
                playerProfileMessage = Localization.T("Kontoanmeldung fehlgeschlagen.", "Account sign-in failed.");
                Debug.LogWarning("[AUTH] Account sign-in failed: " + exception.Message);
            }
            finally
            {
                playerAccountBusy = false;
            }
        }

        /// <summary>
        /// Grants or removes moderator rights for the viewed player and stores the admin status
        /// that comes back. It follows the same pattern as the other admin actions: a busy flag, a
        /// captured id, and results used only while that player's profile is still open.
        /// </summary>
        private async void SetViewedPlayerModerator(bool enabled)
        {
            if (viewedPlayerProfile == null || playerProfileAdminBusy)
            {
                return;
            }

            string playerId = viewedPlayerProfile.PlayerId;
            playerProfileAdminBusy = true;
            playerProfileMessage = enabled
                ? Localization.T("Moderatorrechte werden vergeben …", "Granting moderator rights …")
                : Localization.T("Moderatorrechte werden entzogen …", "Removing moderator rights …");
            try
            {
                AdminPlayerAccountStatusData updated = await playerProfileService.SetModeratorAsync(playerId, enabled);
                if (!playerProfileOpen || viewedPlayerProfile?.PlayerId != playerId)
                {
                    return;
                }

                playerProfileAdminStatus = updated;
                playerProfileMessage = enabled
                    ? Localization.T("Moderatorrechte vergeben.", "Moderator rights granted.")
                    : Localization.T("Moderatorrechte entzogen.", "Moderator rights removed.");
            }
            catch (Exception exception)
            {
                if (playerProfileOpen && viewedPlayerProfile?.PlayerId == playerId)
                {
                    playerProfileMessage = Localization.T("Moderatorrechte konnten nicht geändert werden.", "Moderator rights could not be changed.");
                }

                Debug.LogWarning("[PROFILE] Moderator update failed: " + exception.Message);
            }
            finally
            {
                playerProfileAdminBusy = false;
            }
        }

        /// <summary>
        /// Grants or revokes a reward for the viewed player. Two reward ids have their own display
        /// names, and any other id is shown as "Set Your Army Colors".
        /// </summary>
        private async void SetViewedPlayerReward(string rewardId, bool enabled)
        {
            if (viewedPlayerProfile == null || playerProfileAdminBusy)
            {
                return;
            }

            string playerId = viewedPlayerProfile.PlayerId;
            bool vanguardReward = rewardId == "kickstarter-vanguard";
            bool founderReward = rewardId == "kickstarter-founder";
            playerProfileAdminBusy = true;
            // For example, the founder id with enabled false gives the progress text "Revoking
            // Founder Badge …".
            string rewardName = vanguardReward ? "ArcBattle Vanguard" : founderReward ? "Founder Badge" : "Set Your Army Colors";
            playerProfileMessage = enabled
                ? Localization.T(rewardName + " wird vergeben …", "Granting " + rewardName + " …")
                : Localization.T(rewardName + " wird entzogen …", "Revoking " + rewardName + " …");
            try
            {
                AdminPlayerAccountStatusData updated = await playerProfileService.SetRewardAsync(playerId, rewardId, enabled);
                if (!playerProfileOpen || viewedPlayerProfile?.PlayerId != playerId)
                {
                    return;
                }

                playerProfileAdminStatus = updated;
                // After the status update, the profile is fetched again so that the shown profile
                // matches the server after the change.
                var reloadedProfile = await playerProfileService.GetProfileAsync(playerId);
                // The open-profile check is repeated because the player may have closed or
                // switched profiles during this second await.
                if (!playerProfileOpen || viewedPlayerProfile?.PlayerId != playerId)
                {
                    return;
                }

                viewedPlayerProfile = reloadedProfile;

                playerProfileMessage = enabled
                    ? Localization.T(rewardName + " wurde vergeben.", rewardName + " granted.")
                    : Localization.T(rewardName + " wurde entzogen.", rewardName + " revoked.");
            }
            catch (Exception exception)
            {
                if (playerProfileOpen && viewedPlayerProfile?.PlayerId == playerId)
                {
                    playerProfileMessage = Localization.T("Belohnung konnte nicht geändert werden.", "Could not update reward.");
                }

                Debug.LogWarning("[PROFILE] Reward update failed: " + exception.Message);
            }
            finally
            {
                playerProfileAdminBusy = false;
            }
        }

        /// <summary>
        /// Changes the viewed player's ban to banDays. Going by the messages it picks, 0 lifts the
        /// ban and any other value bans. The ban dialog is closed before the await.
        /// </summary>
        private async void SetViewedPlayerBan(int banDays)
        {
            if (viewedPlayerProfile == null || playerProfileAdminBusy)
            {
                return;
            }

            string playerId = viewedPlayerProfile.PlayerId;
            playerProfileAdminBusy = true;
            playerProfileBanDialogOpen = false;
            playerProfileMessage = banDays == 0
                ? Localization.T("Spieler wird entsperrt …", "Unbanning player …")
                : Localization.T("Spieler wird gesperrt …", "Banning player …");
            try
            {
                AdminPlayerAccountStatusData updated = await playerProfileService.SetBanAsync(playerId, banDays);
                if (!playerProfileOpen || viewedPlayerProfile?.PlayerId != playerId)
                {
                    return;
                }

                playerProfileAdminStatus = updated;
                playerProfileMessage = banDays == 0
                    ? Localization.T("Spieler wurde entsperrt.", "Player was unbanned.")
                    : Localization.T("Spieler wurde gesperrt.", "Player was banned.");
            }
            catch (Exception exception)
            {
                if (playerProfileOpen && viewedPlayerProfile?.PlayerId == playerId)
                {
                    playerProfileMessage = Localization.T("Sperre konnte nicht geändert werden.", "Could not change player ban.");
                }

                Debug.LogWarning("[PROFILE] Player ban update failed: " + exception.Message);
            }
            finally
            {
                playerProfileAdminBusy = false;
            }
        }

        /// <summary>
        /// Draws the modal name-change confirmation over a dimmed full-screen rect. It only draws;
        /// presses on ConfirmYesRect and ConfirmNoRect are handled in UpdateRankingsPopupInput.
        /// </summary>
        private void DrawRankingNameChangeConfirmation()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.76f));
            DrawSignalWindowFrame(ConfirmPanelRect, new Color32(3, 15, 26, 252));
            GUI.Label(new Rect(425f, 250f, 430f, 50f), Localization.T("NAMEN ÄNDERN?", "CHANGE NAME?"), popupTitleStyle);
            GUI.Label(
                new Rect(435f, 315f, 410f, 82f),
                Localization.T(
                    "Neuer In-Game-Name: " + pendingRankingPlayerName + "\nDanach ist eine weitere Änderung 30 Tage gesperrt.",
                    "New in-game name: " + pendingRankingPlayerName + "\nAnother change will then be locked for 30 days."),
                subtitleStyle);
            DrawConfirmButton(ConfirmYesRect, Localization.T("ÄNDERN", "CHANGE"), Orange);
            DrawConfirmButton(ConfirmNoRect, Localization.T("ABBRECHEN", "CANCEL"), Cyan);
        }

        /// <summary>
        /// Draws the rankings popup in fixed design coordinates: header, own status, league tabs or
        /// the history selector, the entry list and paging. GUI.enabled is saved on entry and
        /// restored at the end, so the caller's state is kept.
        /// </summary>
        private void DrawRankingsPopup()
        {
            bool restoreGui = GUI.enabled;
            // Turned on so that the dimming, frame and title draw as enabled even if the caller
            // had disabled the GUI.
            GUI.enabled = true;
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.84f));
            DrawSignalWindowFrame(RankingsPanelRect, new Color32(3, 15, 26, 252));
            GUI.Label(new Rect(72f, 60f, 420f, 45f), Localization.T("RANGLISTEN", "RANKINGS"), rankingTitleStyle);
            // The name-change confirmation is modal, so everything below it is drawn disabled.
            GUI.enabled = !rankingNameChangeConfirmationOpen;
            // Draws one button for each RankingPeriod value from 0 to 2, with the selected style
            // on the active period.
            for (int index = 0; index < 3; index++)
            {
                RankingPeriod period = (RankingPeriod)index;
                string label = period == RankingPeriod.Month
                    ? Localization.T("MONAT", "MONTH")
                    : period == RankingPeriod.Current
                        ? Localization.T("AKTUELL", "CURRENT")
                        : Localization.T("JAHR", "YEAR");
                GUI.Button(RankingsPeriodRect(index), label, rankingPeriod == period ? difficultySelectedStyle : difficultyButtonStyle);
            }
            DrawRankingsAllianceTabs();
            GUI.Button(RankingsCloseRect, "×", buttonStyle);

            DrawChamferedFrame(new Rect(65f, 122f, 1119f, 62f), new Color32(5, 38, 62, 255), Cyan, 2f, 8f);
            GUI.Label(new Rect(84f, 133f, 128f, 36f), Localization.T("DEIN STATUS", "YOUR STATUS"), rankingHeaderStyle);
            GUI.Label(new Rect(220f, 141f, 125f, 30f), Localization.T("In-Game-Name", "In-game name"), rankingMutedStyle);
            // The value returned each frame replaces the stored name, so typing edits
            // rankingPlayerName directly. A null name is drawn as empty, and input is capped at
            // PlayerDisplayNameRules.MaximumLength.
            rankingPlayerName = GUI.TextField(RankingsPlayerNameRect, rankingPlayerName ?? string.Empty, PlayerDisplayNameRules.MaximumLength, rankingInputStyle);
            GUI.Button(RankingsSaveNameRect, Localization.T("SPEICHERN", "SAVE"), difficultyButtonStyle);
            // For a placed player this shows rank, league name and points, for example "#1,234 ·
            // SILVER LEAGUE · 5,600". N0 inserts group separators from the current culture.
            GUI.Label(
                new Rect(680f, 141f, 240f, 30f),
                currentPlayerRanking?.IsPlaced == true
                    ? $"#{currentPlayerRanking.GlobalRank:N0} · {RankingLeagueName(currentPlayerRanking.League)} · {currentPlayerRanking.RankingPoints:N0}"
                    : Localization.T("Noch kein Rang", "No rank yet"),
                rankingMutedStyle);
            GUI.Button(RankingsProfileRect, Localization.T("PROFIL", "PROFILE"), difficultyButtonStyle);
            GUI.Button(RankingsMyRankRect, Localization.T("MEIN RANG", "MY RANK"), difficultySelectedStyle);

            string title;
            if (rankingPeriod == RankingPeriod.Current)
            {
                // The four league tabs exist only for the current period; month and year show the
                // history selector instead.
                for (int index = 0; index < 4; index++)
                {
                    DrawRankingLeagueTab((PlayerLeague)index, RankingsLeagueRect(index));
                }
                // The control name must be set directly before the text field so that FocusControl
                // can find it. focusRankingSearch is a one-time request, set when the search rect
                // is pressed.
                GUI.SetNextControlName("RankingSearch");
                rankingSearch = GUI.TextField(RankingsSearchRect, rankingSearch ?? string.Empty, PlayerDisplayNameRules.MaximumLength, rankingInputStyle);
                if (focusRankingSearch)
                {
                    GUI.FocusControl("RankingSearch");
                    focusRankingSearch = false;
                }
                GUI.Button(RankingsClearSearchRect, "×", buttonStyle);
                // While search results are loaded, they take over the title from the league name.
                title = rankingSearchResults != null ? Localization.T("SUCHERGEBNISSE", "SEARCH RESULTS") : RankingLeagueName(rankingLeague);
            }
            else
            {
                DrawHistoricalRankingPeriodSelector();
                // Month titles pad the month to two digits and the year to four, so month 3 shows
                // as 03 in front of the year.
                title = rankingPeriod == RankingPeriod.Month
                    ? string.Format("{0:D2} / {1:D4}", rankingHistoryMonth, rankingHistoryYear)
                    : rankingHistoryYear.ToString("D4");
            }
            GUI.Label(new Rect(352f, 218f, 490f, 38f), title, popupTitleStyle);
            // Loading comes before an error, and an error before a notice.
            GUI.Label(
                new Rect(352f, 254f, 832f, 22f),
                rankingLoading
                    ? Localization.T("Rangliste wird geladen …", "Loading ranking …")
                    : !string.IsNullOrEmpty(rankingError) ? rankingError : rankingNotice,
                rankingMutedStyle);
            GUI.Label(new Rect(360f, 280f, 70f, 22f), Localization.T("RANG", "RANK"), rankingHeaderStyle);
            GUI.Label(new Rect(460f, 280f, 280f, 22f), Localization.T("SPIELER", "PLAYER"), rankingHeaderStyle);
            GUI.Label(new Rect(752f, 280f, 200f, 22f), Localization.T("ALLIANZ", "ALLIANCE"), rankingHeaderStyle);
            GUI.Label(new Rect(962f, 280f, 110f, 22f), Localization.T("PUNKTE", "POINTS"), rankingHeaderStyle);

            IReadOnlyList<PlayerRankingEntry> entries = CurrentRankingEntries();
            // "No entries." appears only once loading has finished, so it does not flash while a
            // page is loading.
            if (entries == null || entries.Count == 0)
            {
                if (!rankingLoading)
                {
                    GUI.Label(new Rect(400f, 393f, 700f, 42f), Localization.T("Keine Einträge.", "No entries."), popupChoiceStyle);
                }
            }
            else
            {
                // Rows are 38 high, the same step the input handler uses to find the clicked row.
                Rect listRect = RankingsListRect;
                // The content height is the larger of the list height and 38 per entry, so 25
                // entries give 950. The vertical bar is always shown, and 18 units of width are
                // left for it.
                rankingScroll = GUI.BeginScrollView(listRect, rankingScroll, new Rect(0f, 0f, listRect.width - 18f, Mathf.Max(listRect.height, entries.Count * 38f)), false, true);
                string ownPlayerId = playerProfileService?.PlayerId;
                for (int index = 0; index < entries.Count; index++)
                {
                    PlayerRankingEntry entry = entries[index];
                    float y = index * 38f;
                    // The player's own row gets a cyan tint, and the other odd rows get a faint
                    // stripe.
                    if (entry.PlayerId == ownPlayerId)
                        DrawSolidRect(new Rect(0f, y, listRect.width - 20f, 37f), new Color(Cyan.r, Cyan.g, Cyan.b, 0.12f));
                    else if (index % 2 == 1)
                        DrawSolidRect(new Rect(0f, y, listRect.width - 20f, 37f), new Color(1f, 1f, 1f, 0.025f));
                    GUI.Label(new Rect(8f, y + 5f, 70f, 28f), "#" + entry.GlobalRank.ToString("N0"), rankingRowStyle);
                    if (entry.ShowFounderBadge)
                        DrawFounderBadge(new Rect(80f, y + 7f, 24f, 24f));
                    GUI.Label(new Rect(108f, y + 5f, 290f, 28f), entry.PlayerName + (entry.IsBot ? "  [BOT]" : string.Empty), rankingRowStyle);
                    GUI.Label(new Rect(400f, y + 5f, 200f, 28f), string.IsNullOrWhiteSpace(entry.AllianceName) ? "—" : entry.AllianceName, rankingMutedStyle);
                    GUI.Label(new Rect(610f, y + 5f, 110f, 28f), entry.RankingPoints.ToString("N0"), rankingRowStyle);
                    // The column x ranges here (730 to 760 for challenge, 766 to 806 for invite,
                    // 400 to 600 for alliance) are the same ranges the input handler tests, so the
                    // two must change together.
                    if (IsDirectChallengeCandidate(entry))
                        DrawRankingChallengeButton(new Rect(730f, y + 5f, 30f, 28f));
                    if (IsAllianceInviteCandidate(entry))
                        GUI.Button(new Rect(766f, y + 5f, 40f, 28f), "+", difficultyButtonStyle);
                }
                GUI.EndScrollView();
            }

            // Pages exist only for a league page; search results and history come as one list.
            if (rankingPage != null && rankingSearchResults == null && rankingPeriod == RankingPeriod.Current)
            {
                // PageIndex is zero-based. Page 0 disables the previous arrow, and PageIndex + 1
                // equal to TotalPages disables the next arrow. The earlier enabled state is
                // restored afterwards, so the modal state still applies.
                bool previousEnabled = GUI.enabled;
                GUI.enabled = previousEnabled && rankingPage.PageIndex > 0;
                GUI.Button(RankingsPreviousPageRect, "‹", difficultyButtonStyle);
                GUI.enabled = previousEnabled && rankingPage.PageIndex + 1 < rankingPage.TotalPages;
                GUI.Button(RankingsNextPageRect, "›", difficultyButtonStyle);
                GUI.enabled = previousEnabled;
                // Shows a one-based page number, so PageIndex 2 of 5 pages reads "Page 3 / 5".
                GUI.Label(
                    new Rect(948f, 642f, 148f, 28f),
                    Localization.T("Seite ", "Page ") + (rankingPage.PageIndex + 1) + " / " + rankingPage.TotalPages,
                    popupLabelStyle);
            }

            if (discordLinkTexture != null)
            {
                GUI.DrawTexture(RankingsDiscordRect, discordLinkTexture, ScaleMode.ScaleToFit, true);
                // An invisible hotspot over the image; the press itself is handled in
                // UpdateRankingsHeaderInput.
                GUI.Button(RankingsDiscordRect, GUIContent.none, menuHotspotStyle);
            }
            // The confirmation must draw enabled, because GUI.enabled was set false for everything
            // beneath it.
            GUI.enabled = true;
            if (rankingNameChangeConfirmationOpen)
            {
                DrawRankingNameChangeConfirmation();
            }
            GUI.enabled = restoreGui;
        }

        /// <summary>
        /// The input of the whole rankings popup: the player profile over it first, then the
        /// name-change confirmation, then the alliances panel or the rankings themselves.
        /// </summary>
        private void UpdateRankingsPopupInput()
        {
            if (playerProfileOpen)
            {
                UpdatePlayerProfileInput();
                return;
            }
            if (rankingNameChangeConfirmationOpen)
            {
                // While the confirmation is open, only its two buttons act. Any other press is
                // ignored, and the return keeps it from reaching the list behind the dialog.
                if (TryGetPointerPress(out Vector2 confirmPoint))
                {
                    if (ConfirmYesRect.Contains(confirmPoint))
                    {
                        rankingNameChangeConfirmationOpen = false;
                        // The flag is cleared before saving, so the dialog closes whatever the
                        // save then does.
                        SaveRankingPlayerNameConfirmed(pendingRankingPlayerName);
                    }
                    else if (ConfirmNoRect.Contains(confirmPoint))
                    {
                        rankingNameChangeConfirmationOpen = false;
                    }
                }
                return;
            }
            if (alliancesPanelOpen)
            {
                UpdateAlliancesPopupInput();
                return;
            }

            IReadOnlyList<PlayerRankingEntry> entries = CurrentRankingEntries();
            // The scroll content height uses the same 38-unit row step as the drawing, and zero
            // rows when no list is loaded.
            UpdateAllianceMemberScrolling(RankingsListRect, ref rankingScroll, (entries?.Count ?? 0) * 38f, ref rankingScrollDragPointer, ref rankingScrollLastPointer);
            // Enter runs the search typed into the search field.
            if (UnityEngine.InputSystem.Keyboard.current?.enterKey.wasPressedThisFrame == true && rankingPeriod == RankingPeriod.Current)
            {
                // The search restarts at page 0 with the scroll at the top, so results begin from
                // the first row.
                rankingPageIndex = 0;
                rankingScroll = Vector2.zero;
                RefreshRankingView();
            }
            if (!TryGetPointerPress(out Vector2 point))
            {
                return;
            }

            // Header controls are checked first, and once one takes the press nothing below runs.
            if (UpdateRankingsHeaderInput(point))
            {
                return;
            }
            if (RankingsSaveNameRect.Contains(point))
            {
                SaveRankingPlayerName();
            }
            else if (RankingsProfileRect.Contains(point))
            {
                OpenPlayerProfile(playerProfileService.PlayerId, false);
            }
            else if (RankingsMyRankRect.Contains(point))
            {
                if (currentPlayerRanking?.IsPlaced != true)
                {
                    rankingNotice = Localization.T("Du hast noch keinen Rang.", "You do not have a rank yet.");
                    return;
                }
                // The own rank's league and page are opened, scrolled to the own row.
                rankingPeriod = RankingPeriod.Current;
                rankingSearch = string.Empty;
                rankingLeague = currentPlayerRanking.League;
                PlayerLeagueRules.GetRankRange(rankingLeague, out int firstRank, out _);
                // Jumps to the page and row of the player's own rank. For example, if GetRankRange
                // gave 1001 as the league's first rank and the page size were 50, rank 1,234 lies
                // 233 places in. That gives page 233 / 50 = 4 and row 233 % 50 = 33, scrolled to
                // 33 × 38 = 1254.
                rankingPageIndex = (currentPlayerRanking.GlobalRank - firstRank) / RankingPageSize;
                rankingScroll = new Vector2(0f, (currentPlayerRanking.GlobalRank - firstRank) % RankingPageSize * 38f);
                RefreshRankingView();
                PlayMainMenuUi();
            }
            else if (rankingPeriod == RankingPeriod.Current && RankingsClearSearchRect.Contains(point))
            {
                rankingSearch = string.Empty;
                rankingPageIndex = 0;
                rankingScroll = Vector2.zero;
                RefreshRankingView();
            }
            else if (rankingPeriod == RankingPeriod.Current && RankingsSearchRect.Contains(point))
            {
                focusRankingSearch = true;
            }
            else if (rankingPeriod == RankingPeriod.Current && rankingPage != null && rankingSearchResults == null && RankingsPreviousPageRect.Contains(point))
            {
                if (rankingPage.PageIndex > 0)
                {
                    rankingPageIndex = rankingPage.PageIndex - 1;
                    rankingScroll = Vector2.zero;
                    RefreshRankingView();
                }
            }
            else if (rankingPeriod == RankingPeriod.Current && rankingPage != null && rankingSearchResults == null && RankingsNextPageRect.Contains(point))
            {
                if (rankingPage.PageIndex + 1 < rankingPage.TotalPages)
                {
                    rankingPageIndex = rankingPage.PageIndex + 1;
                    rankingScroll = Vector2.zero;
                    RefreshRankingView();
                }
            }
            else if (RankingsListRect.Contains(point) && entries != null)
            {
                // Converts the press into list content coordinates. A press 100 units below the
                // list top with a scroll of 300 gives y 400, and 400 / 38 floors to row 10.
                Vector2 local = point - RankingsListRect.position + rankingScroll;
                int index = Mathf.FloorToInt(local.y / 38f);
                // Presses below the last row, or above the first, are ignored.
                if (index < 0 || index >= entries.Count)
                {
                    return;
                }
                PlayerRankingEntry entry = entries[index];
                if (local.x >= 730f && local.x < 760f && IsDirectChallengeCandidate(entry))
                {
                    // A challenge starts only when the online manager exists and is idle;
                    // otherwise the press does nothing.
                    if (onlineManager != null && !onlineManager.Busy)
                    {
                        rankingNotice = Localization.T("Fordere " + entry.PlayerName + " heraus …", "Challenging " + entry.PlayerName + " …");
                        onlineManager.StartDirectChallenge(entry);
                    }
                }
                else if (local.x >= 766f && local.x < 806f && IsAllianceInviteCandidate(entry))
                {
                    // The invite is skipped while another alliance operation is still running.
                    if (!allianceOperationBusy) InviteAlliancePlayer(entry);
                }
                else if (local.x >= 400f && local.x < 600f && !string.IsNullOrWhiteSpace(entry.AllianceName))
                {
                    OpenRankingAllianceProfile(entry);
                }
                else
                {
                    // Any other press on a row, including its rank and points, opens that player's
                    // profile.
                    PlayMainMenuUi();
                    OpenPlayerProfile(entry.PlayerId, false);
                }
            }
            else if (rankingPeriod == RankingPeriod.Current)
            {
                for (int index = 0; index < 4; index++)
                {
                    if (RankingsLeagueRect(index).Contains(point))
                    {
                        rankingLeague = (PlayerLeague)index;
                        rankingSearch = string.Empty;
                        rankingPageIndex = 0;
                        rankingScroll = Vector2.zero;
                        RefreshRankingView();
                        PlayMainMenuUi();
                        return;
                    }
                }
            }
            else if (ShiftRankingHistoryPeriod(point))
            {
                rankingScroll = Vector2.zero;
                RefreshRankingView();
            }
        }

        /// <summary>
        /// The controls both panels share: period buttons, the rankings/alliances tabs, close and
        /// the Discord link. Returns true when the press was taken.
        /// </summary>
        private bool UpdateRankingsHeaderInput(Vector2 point)
        {
            // Changing the period resets paging and both scroll positions. It then reloads
            // whichever panel is open: the rankings, the current alliances, or the alliance
            // history for month and year.
            for (int index = 0; index < 3; index++)
            {
                if (RankingsPeriodRect(index).Contains(point))
                {
                    rankingPeriod = (RankingPeriod)index;
                    rankingPageIndex = 0;
                    rankingScroll = Vector2.zero;
                    allianceScroll = Vector2.zero;
                    if (!alliancesPanelOpen) RefreshRankingView();
                    else if (rankingPeriod == RankingPeriod.Current) RefreshAllianceView();
                    else RefreshAllianceHistory();
                    PlayMainMenuUi();
                    return true;
                }
            }
            if (RankingsCloseRect.Contains(point))
            {
                // Closing hides both panels and clears the scroll-drag pointer, so the next
                // opening starts with no drag in progress.
                rankingsPopupOpen = false;
                alliancesPanelOpen = false;
                rankingScrollDragPointer = 0;
                PlayUi();
                return true;
            }
            // Each tab acts only when it switches panels. A press on the already active tab falls
            // through and returns false, so it goes on to the rest of the caller's checks.
            if (AlliancesTabRect.Contains(point) && !alliancesPanelOpen)
            {
                alliancesPanelOpen = true;
                allianceScroll = Vector2.zero;
                RefreshAllianceView();
                // For a historical period, the alliance history is loaded in addition to the
                // current alliances.
                if (rankingPeriod != RankingPeriod.Current) RefreshAllianceHistory();
                PlayMainMenuUi();
                return true;
            }
            if (RankingsTabRect.Contains(point) && alliancesPanelOpen)
            {
                alliancesPanelOpen = false;
                rankingScroll = Vector2.zero;
                RefreshRankingView();
                PlayMainMenuUi();
                return true;
            }
            if (discordLinkTexture != null && RankingsDiscordRect.Contains(point))
            {
                PlayMainMenuUi();
                Application.OpenURL(DiscordInviteUrl);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves the historical month or year by one step when a period arrow was pressed and the
        /// rules allow it; returns true when the period changed.
        /// </summary>
        private bool ShiftRankingHistoryPeriod(Vector2 point)
        {
            // The values start at the current year and month, so a shift that is refused leaves
            // both unchanged.
            int shiftedYear = rankingHistoryYear;
            int shiftedMonth = rankingHistoryMonth;
            // Year arrows work in the month and year periods; month arrows work only in the month
            // period. The last branch ends in && rather than a conditional, so a press on none of
            // the four arrows gives false. Limits are checked by RankingHistoryPeriodRules against
            // the current UTC time.
            bool shifted =
                RankingsPeriodYearPreviousRect.Contains(point) ? RankingHistoryPeriodRules.TryShiftYear(rankingPeriod, rankingHistoryYear, rankingHistoryMonth, -1, DateTime.UtcNow, out shiftedYear, out shiftedMonth)
                : RankingsPeriodYearNextRect.Contains(point) ? RankingHistoryPeriodRules.TryShiftYear(rankingPeriod, rankingHistoryYear, rankingHistoryMonth, 1, DateTime.UtcNow, out shiftedYear, out shiftedMonth)
                : rankingPeriod == RankingPeriod.Month && RankingsPeriodMonthPreviousRect.Contains(point) ? RankingHistoryPeriodRules.TryShiftMonth(rankingHistoryYear, rankingHistoryMonth, -1, DateTime.UtcNow, out shiftedYear, out shiftedMonth)
                : rankingPeriod == RankingPeriod.Month && RankingsPeriodMonthNextRect.Contains(point) && RankingHistoryPeriodRules.TryShiftMonth(rankingHistoryYear, rankingHistoryMonth, 1, DateTime.UtcNow, out shiftedYear, out shiftedMonth);
            if (!shifted)
            {
                return false;
            }
            rankingHistoryYear = shiftedYear;
            rankingHistoryMonth = shiftedMonth;
            PlayMainMenuUi();
            return true;
        }

        private void DrawRankingsAllianceTabs()
        {
            GUI.Button(RankingsTabRect, Localization.T("RANGLISTEN", "RANKINGS"), alliancesPanelOpen ? difficultyButtonStyle : difficultySelectedStyle);
            GUI.Button(AlliancesTabRect, Localization.T("ALLIANZEN", "ALLIANCES"), alliancesPanelOpen ? difficultySelectedStyle : difficultyButtonStyle);
        }

        private void DrawRankingLeagueTab(PlayerLeague league, Rect rect)
        {
            Color color = RankingLeagueColor(league);
            bool selected = rankingLeague == league;
            DrawChamferedFrame(rect, selected ? new Color(color.r * 0.22f, color.g * 0.22f, color.b * 0.22f, 1f) : (Color)new Color32(12, 27, 38, 255), color, selected ? 3 : 1, 7f);
            GUI.Label(new Rect(rect.x + 18f, rect.y + 9f, rect.width - 32f, 31f), RankingLeagueName(league), popupLabelStyle);
            GUI.Label(new Rect(rect.x + 18f, rect.y + 41f, rect.width - 32f, 27f), RankingLeagueRange(league), rankingMutedStyle);
            GUI.Button(rect, GUIContent.none, menuHotspotStyle);
        }

        private void DrawHistoricalRankingPeriodSelector()
        {
            GUI.Label(new Rect(82f, 246f, 220f, 30f), Localization.T("HISTORISCHER ZEITRAUM", "HISTORICAL PERIOD"), rankingHeaderStyle);
            // The arrows are always drawn. One that can shift gets the selected style and the
            // others the plain style. A press on a plain arrow goes through the same rule check
            // and changes nothing.
            bool canShiftYearBack = RankingHistoryPeriodRules.TryShiftYear(rankingPeriod, rankingHistoryYear, rankingHistoryMonth, -1, DateTime.UtcNow, out _, out _);
            bool canShiftYearForward = RankingHistoryPeriodRules.TryShiftYear(rankingPeriod, rankingHistoryYear, rankingHistoryMonth, 1, DateTime.UtcNow, out _, out _);
            GUI.Button(RankingsPeriodYearPreviousRect, "‹", canShiftYearBack ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Label(new Rect(120f, 327f, 145f, 42f), rankingHistoryYear.ToString("D4"), popupChoiceStyle);
            GUI.Button(RankingsPeriodYearNextRect, "›", canShiftYearForward ? difficultySelectedStyle : difficultyButtonStyle);
            if (rankingPeriod != RankingPeriod.Month)
            {
                return;
            }

            bool canShiftMonthBack = RankingHistoryPeriodRules.TryShiftMonth(rankingHistoryYear, rankingHistoryMonth, -1, DateTime.UtcNow, out _, out _);
            bool canShiftMonthForward = RankingHistoryPeriodRules.TryShiftMonth(rankingHistoryYear, rankingHistoryMonth, 1, DateTime.UtcNow, out _, out _);
            GUI.Button(RankingsPeriodMonthPreviousRect, "‹", canShiftMonthBack ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Label(new Rect(120f, 425f, 145f, 42f), rankingHistoryMonth.ToString("D2"), popupChoiceStyle);
            GUI.Button(RankingsPeriodMonthNextRect, "›", canShiftMonthForward ? difficultySelectedStyle : difficultyButtonStyle);
        }

        /// <summary>
        /// Search results take priority over the league page while they exist. The result is null
        /// when neither is loaded, and callers treat that as an empty list.
        /// </summary>
        private IReadOnlyList<PlayerRankingEntry> CurrentRankingEntries()
        {
            return rankingSearchResults ?? rankingPage?.Entries;
        }

        /// <summary>
        /// Any league value other than these three falls to the outside-the-leagues name.
        /// </summary>
        private static string RankingLeagueName(PlayerLeague league)
        {
            switch (league)
            {
                case PlayerLeague.Bronze: return Localization.T("BRONZELIGA", "BRONZE LEAGUE");
                case PlayerLeague.Silver: return Localization.T("SILBERLIGA", "SILVER LEAGUE");
                case PlayerLeague.Gold: return Localization.T("GOLDLIGA", "GOLD LEAGUE");
                default: return Localization.T("AUSSERHALB DER LIGEN", "OUTSIDE THE LEAGUES");
            }
        }

        /// <summary>
        /// The range text is fixed here and is separate from PlayerLeagueRules.GetRankRange, which
        /// the paging arithmetic uses.
        /// </summary>
        private static string RankingLeagueRange(PlayerLeague league)
        {
            switch (league)
            {
                case PlayerLeague.Bronze: return Localization.T("RANG 5.001 – 10.000", "RANK 5,001 – 10,000");
                case PlayerLeague.Silver: return Localization.T("RANG 1.001 – 5.000", "RANK 1,001 – 5,000");
                case PlayerLeague.Gold: return Localization.T("RANG 1 – 1.000", "RANK 1 – 1,000");
                default: return Localization.T("RANG 10.001+", "RANK 10,001+");
            }
        }

        /// <summary>
        /// Any league value other than these three gets the muted blue-grey color.
        /// </summary>
        private static Color RankingLeagueColor(PlayerLeague league)
        {
            switch (league)
            {
                case PlayerLeague.Bronze: return new Color32(213, 117, 64, 255);
                case PlayerLeague.Silver: return new Color32(188, 207, 218, 255);
                case PlayerLeague.Gold: return new Color32(255, 205, 69, 255);
                default: return new Color32(95, 126, 145, 255);
            }
        }

        /// <summary>
        /// Opens the alliance profile behind a ranking row. The player's own alliance is loaded
        /// first and stored through SetPlayerAlliance. The available alliances are then searched
        /// for the first one whose id matches exactly or whose name matches ignoring case. While
        /// allianceLoading is set, further presses are dropped.
        /// </summary>
        private async void OpenRankingAllianceProfile(PlayerRankingEntry entry)
        {
            if (entry == null || allianceLoading)
            {
                return;
            }

            allianceLoading = true;
            rankingNotice = Localization.T("Allianzprofil wird geladen …", "Loading alliance profile …");
            try
            {
                AllianceData playerAlliance = await allianceDataSource.LoadAsync();
                SetPlayerAlliance(playerAlliance);
                AllianceData selected = allianceDataSource.GetAvailableAlliances().FirstOrDefault(candidate =>
                    string.Equals(candidate.AllianceId, entry.AllianceId, StringComparison.Ordinal) ||
                    string.Equals(candidate.Name, entry.AllianceName, StringComparison.OrdinalIgnoreCase));
                // When no alliance matches, only a notice is shown and the rankings panel stays
                // open.
                if (selected == null)
                {
                    rankingNotice = Localization.T("Allianzprofil nicht gefunden.", "Alliance profile not found.");
                    return;
                }

                // Switches to the alliances panel with the All filter and the scroll at the top
                // before opening the details.
                alliancesPanelOpen = true;
                allianceFilter = AllianceFilter.All;
                allianceScroll = Vector2.zero;
                selectedAlliance = selected;
                rankingNotice = string.Empty;
                OpenAllianceDetails(selected);
                PlayMainMenuUi();
            }
            catch (Exception exception)
            {
                rankingNotice = Localization.T("Allianzprofil konnte nicht geladen werden.", "Could not load alliance profile.");
                Debug.LogWarning("[ALLIANCE] Ranking profile load failed: " + exception.Message);
            }
            finally
            {
                allianceLoading = false;
            }
        }

        /// <summary>
        /// Only a placed player can challenge, and never a row without an id or the player's own
        /// row. The last line reads as "not a bot, or within range": a human at any rank can be
        /// challenged, but a bot only within DirectChallengeRankRange places. With own rank 120, a
        /// bot at 125 has distance 5 and qualifies when the range is at least 5.
        /// </summary>
        private bool IsDirectChallengeCandidate(PlayerRankingEntry entry)
        {
            if (entry == null || currentPlayerRanking?.IsPlaced != true ||
                string.IsNullOrWhiteSpace(entry.PlayerId) ||
                string.Equals(entry.PlayerId, playerProfileService?.PlayerId, StringComparison.Ordinal))
            {
                return false;
            }

            int distance = Math.Abs(entry.GlobalRank - currentPlayerRanking.GlobalRank);
            return !entry.IsBot || distance >= 1 && distance <= DirectChallengeRankRange;
        }

        /// <summary>
        /// Invites are offered only to alliance leaders, and only for human players other than the
        /// leader whose row has no alliance id.
        /// </summary>
        private bool IsAllianceInviteCandidate(PlayerRankingEntry entry)
        {
            return IsPlayerAllianceLeader && entry != null && !entry.IsBot &&
                !string.IsNullOrWhiteSpace(entry.PlayerId) &&
                !string.Equals(entry.PlayerId, playerProfileService.PlayerId, StringComparison.Ordinal) &&
                string.IsNullOrWhiteSpace(entry.AllianceId);
        }

        /// <summary>
        /// Draws the challenge button. The icon is a cell of the boardActionIcons atlas when that
        /// is loaded; otherwise a fallback icon is built from small squares.
        /// </summary>
        private void DrawRankingChallengeButton(Rect rect)
        {
            GUI.Button(rect, GUIContent.none, difficultySelectedStyle);
            Rect icon = new Rect(rect.x + 4f, rect.y + 4f, rect.width - 8f, rect.height - 8f);
            if (boardActionIcons != null)
            {
                DrawAtlasCell(icon, boardActionIcons, 0, 3, true);
                return;
            }

            Color crosshair = new Color32(205, 226, 235, 255);
            Color dotColor = new Color32(255, 161, 39, 255);
            // Two diagonal runs of five 3-unit squares cross near the middle: one steps right and
            // down from x+3, the other left and down from x+14. At index 2 the squares sit at x+9
            // and x+8, both at y+8.
            for (int index = 0; index < 5; index++)
            {
                DrawSolidRect(new Rect(icon.x + 3f + index * 3, icon.y + 2f + index * 3, 3f, 3f), crosshair);
                DrawSolidRect(new Rect(icon.x + 14f - index * 3, icon.y + 2f + index * 3, 3f, 3f), crosshair);
            }
            // Two 7-wide bars are drawn below the cross at y+15, one on each side.
            DrawSolidRect(new Rect(icon.x + 1f, icon.y + 15f, 7f, 3f), dotColor);
            DrawSolidRect(new Rect(icon.x + 12f, icon.y + 15f, 7f, 3f), dotColor);
        }

        /// <summary>
        /// True only on the main menu with no online popup, no match setup and no challenge already
        /// waiting, so a challenge never opens over those screens.
        /// </summary>
        public bool CanReceiveDirectChallenge
        {
            get
            {
                return screen == ScreenMode.Menu && !onlinePopupOpen && !matchSetupOpen && incomingDirectChallenge == null;
            }
        }

        /// <summary>
        /// Keeps a challenge only when none is pending and the menu can show it. A second challenge
        /// that arrives in the meantime is dropped, not queued.
        /// </summary>
        public void HandleIncomingDirectChallenge(DirectChallengeResponse challenge)
        {
            if (challenge == null || incomingDirectChallenge != null || !CanReceiveDirectChallenge)
            {
                return;
            }

            incomingDirectChallenge = challenge;
        }

        /// <summary>
        /// Closes chat, rankings and alliances and opens the online popup.
        /// </summary>
        public void OpenDirectChallengeWaitingRoom()
        {
            if (chatPopupOpen)
            {
                CloseChatPopup();
            }
            rankingsPopupOpen = false;
            alliancesPanelOpen = false;
            onlinePopupOpen = true;
        }

        /// <summary>
        /// Stores the match details for a direct challenge against a bot. A null response gives an
        /// empty match id, the name "Bot" and rating 0, and a negative rating is raised to 0.
        /// </summary>
        public void PrepareDirectBotChallenge(ArcBattleFallbackMatchResponse response)
        {
            rankedFallbackMatchId = response?.MatchId ?? string.Empty;
            quickMatchBotOpponentName = string.IsNullOrWhiteSpace(response?.OpponentName)
                ? Localization.T("Bot", "Bot")
                : response.OpponentName;
            quickMatchBotRating = Math.Max(0, response?.OpponentRating ?? 0L);
        }

        /// <summary>
        /// Shows the message on the surface that is open: the chat status if chat is open,
        /// otherwise the rankings notice, otherwise the general status line. A null message becomes
        /// empty.
        /// </summary>
        public void HandleDirectChallengeUnavailable(string message)
        {
            if (chatPopupOpen)
            {
                chatStatus = message ?? string.Empty;
            }
            else if (rankingsPopupOpen)
            {
                rankingNotice = message ?? string.Empty;
            }
            else
            {
                status = message ?? string.Empty;
            }
        }

        /// <summary>
        /// Draws the pending challenge. Only the name access is null-conditional; rank, league,
        /// alliance and limit read incomingDirectChallenge directly.
        /// </summary>
        private void DrawIncomingDirectChallengePopup()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.78f));
            DrawSignalWindowFrame(DirectChallengePanelRect, new Color32(3, 15, 26, 252));
            GUI.Label(new Rect(350f, 195f, 580f, 50f), Localization.T("HERAUSFORDERUNG", "CHALLENGE"), popupTitleStyle);
            string challenger = string.IsNullOrWhiteSpace(incomingDirectChallenge?.ChallengerName)
                ? Localization.T("Ein Ranglisten-Spieler", "A ranked player")
                : incomingDirectChallenge.ChallengerName;
            // Ranks below 1 show as a dash.
            string rank = incomingDirectChallenge.ChallengerRank > 0
                ? $"#{incomingDirectChallenge.ChallengerRank:N0}"
                : "—";
            // The literal "OutsideLeagues" gets a localized label, a blank value shows a dash, and
            // any other league string is shown as sent.
            string league = incomingDirectChallenge.ChallengerLeague == "OutsideLeagues"
                ? Localization.T("Außerhalb der Ligen", "Outside leagues")
                : string.IsNullOrWhiteSpace(incomingDirectChallenge.ChallengerLeague)
                    ? "—"
                    : incomingDirectChallenge.ChallengerLeague;
            string alliance = string.IsNullOrWhiteSpace(incomingDirectChallenge.ChallengerAlliance)
                ? Localization.T("Keine", "None")
                : incomingDirectChallenge.ChallengerAlliance;
            int remaining = incomingDirectChallenge.RankedMatchesRemainingToday;
            // Arena wording takes priority when arena combat is allowed. Otherwise remaining above
            // 0 gives ranked wording and 0 gives unranked wording, so remaining 0 reads "an
            // unranked match" next to "0 of 3 ranked matches".
            string subject = incomingDirectChallenge.ArenaCombatAllowed
                ? Localization.T(challenger + " fordert dich zu einem Arenakampf heraus.", challenger + " challenges you to an arena fight.")
                : remaining > 0
                    ? Localization.T(challenger + " fordert dich zu einem Ranglisten-Match heraus.", challenger + " challenges you to a ranked match.")
                    : Localization.T(challenger + " fordert dich zu einem ungewerteten Match heraus.", challenger + " challenges you to an unranked match.");
            string limit = Localization.T(
                $"Heute noch {remaining} von 3 gewerteten Kämpfen gegen diesen Spieler.",
                $"{remaining} of 3 ranked matches against this player remaining today.");
            GUI.Label(
                new Rect(355f, 255f, 570f, 190f),
                subject + "\n" + Localization.T(
                    "Rang: " + rank + " · Liga: " + league + "\nAllianz: " + alliance + "\n" + limit,
                    "Rank: " + rank + " · League: " + league + "\nAlliance: " + alliance + "\n" + limit),
                subtitleStyle);
            DrawDirectChallengeButton(DirectChallengeAcceptRect, Localization.T("ANNEHMEN", "ACCEPT"));
            DrawDirectChallengeButton(DirectChallengeDeclineRect, Localization.T("ABLEHNEN", "DECLINE"));
            DrawDirectChallengeButton(DirectChallengeBlockRect, Localization.T("BLOCKIEREN", "BLOCK"));
        }

        private void UpdateIncomingDirectChallengeInput()
        {
            if (!TryGetPointerPress(out Vector2 point)) return;
            // The challenge is captured before the field is cleared, because the response and the
            // block still need it.
            DirectChallengeResponse challenge = incomingDirectChallenge;
            bool accepted = DirectChallengeAcceptRect.Contains(point);
            bool blocked = DirectChallengeBlockRect.Contains(point);
            // Presses outside the three buttons leave the popup open.
            if (!accepted && !blocked && !DirectChallengeDeclineRect.Contains(point)) return;
            // Clearing the field first closes the popup and lets CanReceiveDirectChallenge become
            // true again. Decline and block both send accepted as false.
            incomingDirectChallenge = null;
            onlineManager?.RespondToDirectChallenge(challenge, accepted);
            // Accepting joins the challenger's session, whose setup the online popup shows; blocking
            // declines and also puts the challenger on the chat block list.
            if (accepted) OpenDirectChallengeWaitingRoom();
            else if (blocked) BlockDirectChallenger(new ChatPlayer { PlayerId = challenge.ChallengerPlayerId, DisplayName = challenge.ChallengerName });
            PlayUi();
        }

        /// <summary>
        /// The buttons are labels drawn in a button style, and presses are found by rect tests in
        /// UpdateIncomingDirectChallengeInput. The style is built on first use from the popup
        /// button style with font size 16 and reused after that.
        /// </summary>
        private void DrawDirectChallengeButton(Rect rect, string text)
        {
            if (directChallengeButtonStyle == null)
            {
                directChallengeButtonStyle = new GUIStyle(GetPvpPopupButtonStyle())
                {
                    fontSize = 16
                };
            }

            GUI.Label(rect, text, directChallengeButtonStyle);
        }
    }
}
