/*
 * Runs the player's alliance actions, formats alliance labels, draws the online match setup popup
 * and tracks story menu progress. Each async alliance action sets allianceOperationBusy and clears
 * allianceError before awaiting allianceDataSource. It then passes the returned alliance to
 * SetPlayerAlliance, re-selects a directory entry and turns AllianceServiceException codes into
 * localized text, clearing the busy flag in finally. playerAlliance, selectedAlliance and the
 * allianceCreate* form fields are shared state, and SetPlayerAlliance must run before anything
 * reads playerAlliance. The setup popup only draws from onlineManager's snapshot, while story
 * unlocks and completions are kept in PlayerPrefs.
 */
using System;
using System.Linq;
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Sends an application to the given alliance. Because the method is async void, the caller
        /// cannot await it; the busy flag is set before the first await, so the UI can block repeat
        /// clicks while the request runs.
        /// </summary>
        private async void SubmitAllianceApplication(string allianceId)
        {
            allianceOperationBusy = true;
            allianceError = string.Empty;
            try
            {
                // The returned alliance goes through SetPlayerAlliance first. The directory lookup
                // after it selects the alliance applied to, and leaves selectedAlliance null if
                // that id is no longer listed.
                SetPlayerAlliance(await allianceDataSource.SubmitApplicationAsync(allianceId));
                selectedAlliance = allianceDataSource.GetAvailableAlliances()
                    .FirstOrDefault(entry => entry.AllianceId == allianceId);
            }
            catch (AllianceServiceException exception)
            {
                // Known service error codes get specific messages; any other exception falls to
                // the generic text below, so no failure leaves this method.
                allianceError = AllianceServiceError(exception);
            }
            catch (Exception)
            {
                allianceError = Localization.T(
                    "Bewerbung konnte nicht gesendet werden.",
                    "Could not send application.");
            }
            finally
            {
                // Cleared in finally so the busy flag is reset on success and on both failure
                // paths.
                allianceOperationBusy = false;
            }
        }

        /// <summary>
        /// Accepts or rejects a pending application from the given player, depending on accept.
        /// </summary>
        private async void ResolveAllianceApplication(string applicantPlayerId, bool accept)
        {
            allianceOperationBusy = true;
            allianceError = string.Empty;
            // Captured before the await so that the lookup afterwards targets the entry that was
            // selected when the action started, even if selectedAlliance changes in the meantime.
            var selectedAllianceId = selectedAlliance?.AllianceId;
            try
            {
                var updated = accept
                    ? await allianceDataSource.AcceptApplicationAsync(applicantPlayerId)
                    : await allianceDataSource.RejectApplicationAsync(applicantPlayerId);
                SetPlayerAlliance(updated);
                // With no selection beforehand there is nothing to reload, so selectedAlliance
                // stays as it is.
                if (!string.IsNullOrEmpty(selectedAllianceId))
                {
                    // Reload the selected directory entry so a newly accepted
                    // member updates the member count.
                    selectedAlliance = allianceDataSource.GetAvailableAlliances()
                        .FirstOrDefault(entry => entry.AllianceId == selectedAllianceId);
                }
                // Refills the leader's edit form from the updated alliance; for non-leaders this
                // returns without changes.
                PrepareAllianceManagementFields();
            }
            catch (AllianceServiceException exception)
            {
                allianceError = AllianceServiceError(exception);
            }
            catch (Exception)
            {
                allianceError = Localization.T(
                    "Bewerbung konnte nicht verarbeitet werden.",
                    "Could not process application.");
            }
            finally
            {
                allianceOperationBusy = false;
            }
        }

        /// <summary>
        /// Invites a player from the ranking list. Unlike the other actions, progress, success and
        /// failure are reported through rankingNotice, and allianceError is left untouched.
        /// </summary>
        private async void InviteAlliancePlayer(PlayerRankingEntry player)
        {
            allianceOperationBusy = true;
            // Shown right away, before the await, so the ranking view displays a "sending" notice
            // while the request is pending.
            rankingNotice = Localization.T(
                $"Einladung an {player.PlayerName} wird gesendet …",
                $"Sending invitation to {player.PlayerName} …");
            try
            {
                SetPlayerAlliance(await allianceDataSource.InvitePlayerAsync(player.PlayerId));
                rankingNotice = Localization.T(
                    $"{player.PlayerName} wurde eingeladen.",
                    $"{player.PlayerName} was invited.");
            }
            catch (AllianceServiceException exception)
            {
                rankingNotice = AllianceServiceError(exception);
            }
            catch (Exception)
            {
                rankingNotice = Localization.T(
                    "Einladung konnte nicht gesendet werden.",
                    "Could not send invitation.");
            }
            finally
            {
                allianceOperationBusy = false;
            }
        }

        /// <summary>
        /// Accepts or rejects an invitation from the given alliance.
        /// </summary>
        private async void ResolveAllianceInvitation(string allianceId, bool accept)
        {
            allianceOperationBusy = true;
            allianceError = string.Empty;
            try
            {
                var updated = accept
                    ? await allianceDataSource.AcceptInvitationAsync(allianceId)
                    : await allianceDataSource.RejectInvitationAsync(allianceId);
                SetPlayerAlliance(updated);
                // The invitations view stays open only while the player is still without an
                // alliance and invitations remain. For example, rejecting one of two invitations
                // keeps it open, while a successful accept sets playerAlliance and closes it.
                allianceInvitationsView =
                    playerAlliance == null &&
                    allianceDataSource.GetInvitations().Count > 0;
                // Only an accept switches the selection to the newly joined alliance; a reject
                // keeps the current selection.
                if (accept)
                {
                    selectedAlliance = playerAlliance;
                    PrepareAllianceManagementFields();
                }
            }
            catch (AllianceServiceException exception)
            {
                allianceError = AllianceServiceError(exception);
            }
            catch (Exception)
            {
                allianceError = Localization.T(
                    "Einladung konnte nicht verarbeitet werden.",
                    "Could not process invitation.");
            }
            finally
            {
                allianceOperationBusy = false;
            }
        }

        /// <summary>
        /// Leaves the player's current alliance.
        /// </summary>
        private async void LeaveAlliance()
        {
            allianceOperationBusy = true;
            allianceError = string.Empty;
            // Read before the await because SetPlayerAlliance replaces playerAlliance with
            // whatever the leave call returns.
            var previousAllianceId = playerAlliance?.AllianceId;
            try
            {
                SetPlayerAlliance(await allianceDataSource.LeaveAllianceAsync());
                // Keeps the former alliance selected in the directory if it is still listed;
                // otherwise the selection becomes null.
                selectedAlliance = allianceDataSource.GetAvailableAlliances()
                    .FirstOrDefault(entry => entry.AllianceId == previousAllianceId);
                // Resets the create/edit form so that the leader values of the old alliance do not
                // prefill a new one. Faction -1 means no faction chosen, and bots default to off
                // with a limit of 3.
                allianceCreateName = allianceCreateTag =
                    allianceCreateDescription = allianceCreateMessageToAll = string.Empty;
                allianceCreateFaction = -1; allianceAllowBots = false; allianceMaxBots = 3;
            }
            catch (AllianceServiceException exception)
            {
                allianceError = AllianceServiceError(exception);
            }
            catch (Exception)
            {
                allianceError = Localization.T(
                    "Verlassen fehlgeschlagen. Bitte erneut versuchen.",
                    "Could not leave. Please try again.");
            }
            finally
            {
                allianceOperationBusy = false;
            }
        }

        /// <summary>
        /// Saves the leader's edits. All values are passed through unchanged, and validation
        /// failures come back as service error codes such as InvalidInput or NameOrTagTaken.
        /// </summary>
        private async void UpdateAlliance(
            string name,
            string tag,
            AllianceFaction faction,
            string description,
            string messageToAll,
            string emblemId,
            AllianceRecruitmentStatus recruitmentStatus,
            bool allowBots,
            int maxBots)
        {
            allianceOperationBusy = true;
            allianceError = string.Empty;
            try
            {
                SetPlayerAlliance(await allianceDataSource.UpdateAllianceAsync(
                    name,
                    tag,
                    faction,
                    description,
                    messageToAll,
                    emblemId,
                    recruitmentStatus,
                    allowBots,
                    maxBots));
                // After saving, the selection and form show whatever the data source returned, not
                // the values that were typed in.
                selectedAlliance = playerAlliance;
                PrepareAllianceManagementFields();
            }
            catch (AllianceServiceException exception)
            {
                allianceError = AllianceServiceError(exception);
            }
            catch (Exception)
            {
                allianceError = Localization.T(
                    "Allianz konnte nicht gespeichert werden.",
                    "Could not save alliance.");
            }
            finally
            {
                allianceOperationBusy = false;
            }
        }

        /// <summary>
        /// Toggles a member between Officer and Member.
        /// </summary>
        private async void ChangeAllianceMemberRole(AllianceMemberData member)
        {
            allianceOperationBusy = true;
            allianceError = string.Empty;
            try
            {
                // An Officer is demoted to Member, and any other role requests Officer. For
                // example, a Member becomes Officer.
                var nextRole = member.Role == AllianceMemberRole.Officer
                    ? AllianceMemberRole.Member
                    : AllianceMemberRole.Officer;
                SetPlayerAlliance(await allianceDataSource.SetMemberRoleAsync(member.PlayerId, nextRole));
                selectedAlliance = playerAlliance;
                // Keeps an open details popup for the player's own alliance in step with the new
                // member list.
                RefreshOpenAllianceDetails();
            }
            catch (AllianceServiceException exception)
            {
                allianceError = AllianceServiceError(exception);
            }
            catch (Exception)
            {
                allianceError = Localization.T(
                    "Rolle konnte nicht geändert werden.",
                    "Could not change role.");
            }
            finally
            {
                allianceOperationBusy = false;
            }
        }

        /// <summary>
        /// Removes a member by player id and refreshes the selection and any open details popup.
        /// </summary>
        private async void KickAllianceMember(string playerId)
        {
            allianceOperationBusy = true;
            allianceError = string.Empty;
            try
            {
                SetPlayerAlliance(await allianceDataSource.KickMemberAsync(playerId));
                selectedAlliance = playerAlliance;
                RefreshOpenAllianceDetails();
            }
            catch (AllianceServiceException exception)
            {
                allianceError = AllianceServiceError(exception);
            }
            catch (Exception)
            {
                allianceError = Localization.T(
                    "Mitglied konnte nicht entfernt werden.",
                    "Could not remove member.");
            }
            finally
            {
                allianceOperationBusy = false;
            }
        }

        /// <summary>
        /// Hands leadership to another member.
        /// </summary>
        private async void TransferAllianceLeadership(string playerId)
        {
            allianceOperationBusy = true;
            allianceError = string.Empty;
            try
            {
                SetPlayerAlliance(await allianceDataSource.TransferLeadershipAsync(playerId));
                selectedAlliance = playerAlliance;
                // After a transfer the view switches from applications to the member list.
                allianceApplicationsView = false;
                allianceMembersView = true;
                RefreshOpenAllianceDetails();
            }
            catch (AllianceServiceException exception)
            {
                allianceError = AllianceServiceError(exception);
            }
            catch (Exception)
            {
                allianceError = Localization.T(
                    "Leitung konnte nicht übertragen werden.",
                    "Could not transfer leadership.");
            }
            finally
            {
                allianceOperationBusy = false;
            }
        }

        /// <summary>
        /// Refreshes the details popup with the player's own alliance and its current members.
        /// </summary>
        private void RefreshOpenAllianceDetails()
        {
            // Does nothing unless the popup is open and already shows the player's own alliance,
            // so a popup showing another alliance is never overwritten.
            if (!allianceDetailsPopupOpen || playerAlliance == null ||
                allianceDetails == null || allianceDetails.AllianceId != playerAlliance.AllianceId)
            {
                return;
            }

            allianceDetails = playerAlliance;
            allianceDetailMembers = allianceDataSource.GetMembers();
        }

        /// <summary>
        /// Disbands the player's alliance; the follow-up steps match LeaveAlliance.
        /// </summary>
        private async void DisbandAlliance()
        {
            allianceOperationBusy = true;
            allianceError = string.Empty;
            // Captured before the await, since the call below replaces playerAlliance.
            var previousAllianceId = playerAlliance?.AllianceId;
            try
            {
                SetPlayerAlliance(await allianceDataSource.DisbandAllianceAsync());
                // The disbanded alliance usually no longer appears in the directory, in which case
                // selectedAlliance becomes null.
                selectedAlliance = allianceDataSource.GetAvailableAlliances()
                    .FirstOrDefault(entry => entry.AllianceId == previousAllianceId);
                allianceCreateName = allianceCreateTag =
                    allianceCreateDescription = allianceCreateMessageToAll = string.Empty;
                allianceCreateFaction = -1; allianceAllowBots = false; allianceMaxBots = 3;
            }
            catch (AllianceServiceException exception)
            {
                allianceError = AllianceServiceError(exception);
            }
            catch (Exception)
            {
                allianceError = Localization.T(
                    "Allianz konnte nicht aufgelöst werden.",
                    "Could not disband alliance.");
            }
            finally
            {
                allianceOperationBusy = false;
            }
        }

        /// <summary>
        /// Central place where the result of every alliance call becomes playerAlliance, and where
        /// the view flags that depend on it are set.
        /// </summary>
        private void SetPlayerAlliance(AllianceData alliance)
        {
            // Prefers the directory entry with the same id over the returned object, so
            // playerAlliance and selectedAlliance can refer to the same instance. The returned
            // object is used only when the directory has no match, and null clears membership.
            playerAlliance = alliance == null
                ? null
                : allianceDataSource.GetAvailableAlliances()
                    .FirstOrDefault(entry => entry.AllianceId == alliance.AllianceId) ?? alliance;
            // Without an alliance, both the members and the applications views are closed.
            if (playerAlliance == null)
            {
                allianceMembersView = false;
                allianceApplicationsView = false;
            }
            else if (IsPlayerAllianceLeader)
            {
                // Leaders get their edit form filled in; only non-leaders are forced into the
                // members view.
                PrepareAllianceManagementFields();
            }
            else
            {
                allianceMembersView = true;
            }
        }

        /// <summary>
        /// Copies the player's alliance into the allianceCreate* form fields so the leader edits
        /// current values. Non-leaders get no changes.
        /// </summary>
        private void PrepareAllianceManagementFields()
        {
            if (!IsPlayerAllianceLeader)
            {
                return;
            }
            allianceCreateName = playerAlliance.Name;
            allianceCreateTag = playerAlliance.Tag;
            allianceCreateDescription = playerAlliance.Description;
            allianceCreateMessageToAll = playerAlliance.MessageToAll;
            // The form stores the faction as an int index; -1 is used elsewhere in this file for
            // "none chosen".
            allianceCreateFaction = (int)playerAlliance.Faction;
            allianceCreateRecruitment = playerAlliance.RecruitmentStatus;
            allianceAllowBots = playerAlliance.AllowBots;
            allianceMaxBots = playerAlliance.MaxBots;
            var emblemIndex = AllianceEmblemIndex(playerAlliance.EmblemId);
            // An emblem id that cannot be parsed, or is out of range, keeps the form's previous
            // emblem choice instead of storing -1.
            if (emblemIndex >= 0)
            {
                allianceCreateEmblem = emblemIndex;
            }
        }

        /// <summary>
        /// Maps an AllianceServiceException error code to localized text. NotLeader and
        /// NotAuthorized share one message, and any unknown or null code gets the generic retry
        /// message.
        /// </summary>
        private static string AllianceServiceError(AllianceServiceException exception)
        {
            // For IdentityCooldown, a supplied timestamp is shown as a local date in yyyy-MM-dd
            // form; without one, the fixed 30-day wording is used.
            return exception.ErrorCode switch
            {
                "AlreadyMember" => Localization.T(
                    "Du bist bereits in einer Allianz.",
                    "You already belong to an alliance."),
                "NameOrTagTaken" => Localization.T(
                    "Name oder Tag bereits vergeben.",
                    "Name or tag is already used."),
                "NotOpen" => Localization.T(
                    "Diese Allianz nimmt keine direkten Beitritte an.",
                    "This alliance does not accept direct joins."),
                "AllianceFull" => Localization.T(
                    "Diese Allianz ist voll.",
                    "This alliance is full."),
                "ApplicationsNotAllowed" => Localization.T(
                    "Diese Allianz nimmt keine Bewerbungen an.",
                    "This alliance does not accept applications."),
                "ApplicantAlreadyMember" => Localization.T(
                    "Der Bewerber gehört inzwischen einer anderen Allianz an.",
                    "The applicant now belongs to another alliance."),
                "ApplicationNotFound" => Localization.T(
                    "Die Bewerbung ist nicht mehr offen.",
                    "The application is no longer open."),
                "InvitationNotFound" => Localization.T(
                    "Die Einladung ist nicht mehr offen.",
                    "The invitation is no longer open."),
                "PlayerAlreadyMember" => Localization.T(
                    "Der Spieler gehört bereits einer Allianz an.",
                    "The player already belongs to an alliance."),
                "PlayerNotFound" => Localization.T(
                    "Der Spieler wurde nicht gefunden.",
                    "The player was not found."),
                "LeaderCannotLeave" => Localization.T(
                    "Der Leader kann die Allianz derzeit nicht verlassen.",
                    "The leader cannot leave the alliance yet."),
                "NotLeader" or "NotAuthorized" => Localization.T(
                    "Du hast keine Berechtigung für diese Aktion.",
                    "You are not authorized for this action."),
                "ProtectedRole" => Localization.T(
                    "Leader und Commander sind vor dieser Aktion geschützt.",
                    "Leaders and officers are protected from this action."),
                "InvalidTarget" => Localization.T(
                    "Das Mitglied gehört nicht mehr zu dieser Allianz.",
                    "The member no longer belongs to this alliance."),
                "IdentityCooldown" => exception.NextIdentityChangeAllowedAt is { } allowedAt
                    ? Localization.T(
                        $"Name/Tag änderbar ab {allowedAt.ToLocalTime():yyyy-MM-dd}.",
                        $"Name/tag can be changed from {allowedAt.ToLocalTime():yyyy-MM-dd}.")
                    : Localization.T(
                        "Name/Tag können erst nach 30 Tagen geändert werden.",
                        "Name/tag can only be changed after 30 days."),
                "InvalidInput" => Localization.T(
                    "Allianzangaben sind ungültig.",
                    "Alliance details are invalid."),
                _ => Localization.T(
                    "Allianzaktion fehlgeschlagen. Bitte erneut versuchen.",
                    "Alliance action failed. Please try again.")
            };
        }

        /// <summary>
        /// Normalizes a typed tag to at most 5 uppercase ASCII letters A–Z. Null becomes empty, and
        /// digits, symbols and non-ASCII letters are dropped.
        /// </summary>
        private static string SanitizeAllianceTag(string value)
        {
            var adjusted = (value ?? string.Empty).ToUpperInvariant();
            // The buffer is never longer than the input, so short input stays short. For example,
            // "ab-1cdefg" becomes "AB-1CDEFG", and its first five letters give "ABCDE".
            var buffer = new char[Mathf.Min(5, adjusted.Length)];
            var count = 0;
            for (var index = 0; index < adjusted.Length && count < buffer.Length; index++)
            {
                var character = adjusted[index];
                if (character >= 'A' && character <= 'Z') buffer[count++] = character;
            }
            return new string(buffer, 0, count);
        }

        /// <summary>
        /// Any faction other than HelionConfederation is shown as "Dominion Veyra", a name that is
        /// the same in both languages.
        /// </summary>
        private static string AllianceFactionName(AllianceFaction faction) =>
            faction != AllianceFaction.HelionConfederation
                ? "Dominion Veyra"
                : Localization.T("Helion-Konföderation", "Helion Confederation");

        /// <summary>
        /// Open and Application have their own labels, and every other status is shown as Private.
        /// </summary>
        private static string AllianceStatusName(AllianceRecruitmentStatus status) =>
            status switch
            {
                AllianceRecruitmentStatus.Open => Localization.T("Offen", "Open"),
                AllianceRecruitmentStatus.Application => Localization.T("Bewerbung", "Application"),
                _ => Localization.T("Privat", "Private")
            };

        /// <summary>
        /// Role labels are not localized, and Officer is displayed as "Commander".
        /// </summary>
        private static string AllianceMemberRoleName(AllianceMemberRole role) =>
            role switch
            {
                AllianceMemberRole.Leader => "Leader",
                AllianceMemberRole.Officer => "Commander",
                _ => "Member"
            };

        /// <summary>
        /// Same mapping as AllianceStatusName, except that the English label for Application is
        /// "Apply", for use on a choice button.
        /// </summary>
        private static string AllianceRecruitmentChoiceName(AllianceRecruitmentStatus status) =>
            status switch
            {
                AllianceRecruitmentStatus.Open => Localization.T("Offen", "Open"),
                AllianceRecruitmentStatus.Application => Localization.T("Bewerbung", "Apply"),
                _ => Localization.T("Privat", "Private")
            };

        /// <summary>
        /// Open, Application and all other statuses each get one fixed opaque color.
        /// </summary>
        private static Color AllianceStatusColor(AllianceRecruitmentStatus status) =>
            status switch
            {
                AllianceRecruitmentStatus.Open => new Color32(91, 239, 132, 255),
                AllianceRecruitmentStatus.Application => new Color32(255, 197, 64, 255),
                _ => new Color32(255, 82, 91, 255)
            };

        /// <summary>
        /// Fallback badge text: the first character of the id, uppercased, or "?" when there is no
        /// id. For example, "hel3" gives "H".
        /// </summary>
        private static string AllianceEmblemLabel(string emblemId) =>
            string.IsNullOrEmpty(emblemId)
                ? "?"
                : emblemId.Substring(0, 1).ToUpperInvariant();

        /// <summary>
        /// Builds an emblem id from a faction prefix and a 1-based number clamped to 1..10.
        /// HelionConfederation uses "hel" and every other index, including -1, uses "dom". For
        /// example, (Helion, 4) gives "hel5" and (-1, 12) gives "dom10".
        /// </summary>
        private static string AllianceEmblemId(int factionIndex, int emblemIndex) =>
            (factionIndex == (int)AllianceFaction.HelionConfederation ? "hel" : "dom") +
            (Mathf.Clamp(emblemIndex, 0, 9) + 1);

        /// <summary>
        /// Reverses AllianceEmblemId by ignoring the first three characters and parsing the rest as
        /// a 1-based number. For example, "hel5" gives 4. Returns -1 for null, for ids of three
        /// characters or fewer, for a non-numeric tail, or for a number outside
        /// 1..AllianceEmblemCount, as with "dom0".
        /// </summary>
        private static int AllianceEmblemIndex(string emblemId)
        {
            if (emblemId == null ||
                emblemId.Length <= 3 ||
                !int.TryParse(emblemId.Substring(3), out var number) ||
                number < 1 ||
                number > AllianceEmblemCount)
            {
                return -1;
            }
            return number - 1;
        }

        /// <summary>
        /// Returns null for a missing id or an id with no loaded texture, so callers can fall back
        /// to AllianceEmblemLabel.
        /// </summary>
        private Texture2D AllianceEmblemTexture(string emblemId)
        {
            return string.IsNullOrEmpty(emblemId) ||
                   !allianceEmblemTextures.TryGetValue(emblemId, out var texture)
                ? null
                : texture;
        }

        /// <summary>
        /// Shortens power values to at most one decimal with K or M suffixes. For example,
        /// 1,500,000 gives "1.5M", 1,234 gives "1.2K", 2,000 gives "2K" and 999 gives "999"; values
        /// below 1000, including negatives, print as plain integers.
        /// </summary>
        private static string FormatAlliancePower(long power)
        {
            if (power >= 1000000L)
                return $"{power / 1000000f:0.#}M";
            return power >= 1000L ? $"{power / 1000f:0.#}K" : power.ToString();
        }
        /// <summary>
        /// Draws the full-screen online match setup popup in design coordinates. It only renders
        /// state from onlineManager: the GUI.Button results inside the draw helpers are not read
        /// here. Host-side choices are enabled only when CanEditHostSetup is true; the guest
        /// officer column is enabled only for a guest who has received the setup and has not
        /// checked in.
        /// </summary>
        private void DrawOnlineMatchSetupPopup()
        {
            var setup = onlineManager.MatchSetup;
            var isHost = onlineManager.IsHost;
            var quickMatchSetup = onlineManager.IsQuickMatchSetup;
            var canEditHost = onlineManager.CanEditHostSetup;
            var guestSetupAvailable = onlineManager.SetupReceived;
            // Arena combat can be switched on only when both host and guest allow it; the OFF
            // choice stays available either way.
            var canChooseArena = setup.HostAllowsArenaCombat && setup.GuestAllowsArenaCombat;

            // Dims everything behind the popup across the whole design area.
            DrawSolidRect(
                new Rect(0f, 0f, DesignWidth, DesignHeight),
                new Color(0f, 0f, 0f, 0.82f));
            DrawSignalWindowFrame(
                MatchSetupPanelRect,
                new Color32(3, 18, 30, 255));

            var isBotFallback = onlineManager.IsBotFallbackSetup;
            GUI.Label(
                new Rect(
                    110f,
                    44f,
                    1060f,
                    42f),
                isBotFallback
                    ? Localization.T("QUICKMATCH · BOT-KONFIGURATION", "QUICK MATCH · BOT SETUP")
                    : Localization.T("ONLINE-MATCH-KONFIGURATION", "ONLINE MATCH SETUP"),
                popupTitleStyle);
            // The join code is added to the subtitle only for a host who has one; guests see just
            // the status text.
            var subtitle = isHost && !string.IsNullOrEmpty(onlineManager.JoinCode)
                ? "JOIN-CODE: " + onlineManager.JoinCode + "  ·  " + onlineManager.Status
                : onlineManager.Status;
            GUI.Label(
                new Rect(
                    110f,
                    80f,
                    1060f,
                    28f),
                subtitle,
                controlHintStyle);
            if (onlineManager.HasQuickMatchSetupCountdown)
            {
                var seconds = onlineManager.QuickMatchSetupSecondsRemaining;
                // The seconds are padded to two digits, so 7 remaining seconds shows as "00:07".
                GUI.Label(
                    new Rect(
                        690f,
                        116f,
                        460f,
                        38f),
                    Localization.T($"AUTO-START IN 00:{seconds:00}", $"AUTO START IN 00:{seconds:00}"),
                    popupLabelStyle);
            }
            DrawOnlineSetupChoice(
                MatchSetupStandardRect,
                Localization.T("STANDARDKARTE", "STANDARD MAP"),
                Cyan,
                canEditHost,
                !setup.RandomMap);
            DrawOnlineSetupChoice(
                MatchSetupRandomRect,
                Localization.T("ZUFALLSKARTE", "RANDOM MAP"),
                Orange,
                canEditHost,
                setup.RandomMap);
            GUI.Label(
                new Rect(
                    690f,
                    174f,
                    155f,
                    28f),
                Localization.T("ARENA KAMPF:", "ARENA COMBAT:"),
                popupLabelStyle);
            DrawOnlineSetupChoice(
                MatchSetupArenaOnRect,
                Localization.T("AN", "ON"),
                Cyan,
                canEditHost && canChooseArena,
                setup.ArenaCombat);
            // OFF only needs host edit rights, so arena combat can always be turned off even
            // without mutual consent.
            DrawOnlineSetupChoice(
                MatchSetupArenaOffRect,
                Localization.T("AUS", "OFF"),
                Orange,
                canEditHost,
                !setup.ArenaCombat);
            if (!canChooseArena)
            {
                GUI.Label(
                    new Rect(
                        1048f,
                        166f,
                        120f,
                        40f),
                    Localization.T("ZUSTIMMUNG FEHLT", "CONSENT NEEDED"),
                    rankingMutedStyle);
            }
            GUI.Label(
                new Rect(
                    130f,
                    156f,
                    470f,
                    22f),
                Localization.T("GRÖSSE", "SIZE"),
                popupLabelStyle);
            // The five selectable square map sizes, each drawn as its own choice and marked when
            // it equals setup.MapSize.
            var sizes = new[] { 7, 9, 11, 13, 15 };
            for (var index = 0; index < sizes.Length; index++)
            {
                DrawOnlineSetupChoice(
                    MatchSetupSizeRect(index),
                    $"{sizes[index]} x {sizes[index]}",
                    Cyan,
                    canEditHost,
                    setup.MapSize == sizes[index]);
            }
            GUI.Label(
                new Rect(
                    130f,
                    211f,
                    960f,
                    22f),
                Localization.T("BIOM", "BIOME"),
                popupLabelStyle);
            // Each index is cast directly to MapBiome, which assumes the enum values run from 0 to
            // count-1 without gaps.
            for (var index = 0; index < Enum.GetValues(typeof(MapBiome)).Length; index++)
            {
                var biome = (MapBiome)index;
                DrawOnlineSetupChoice(
                    MatchSetupBiomeRect(index),
                    MapBiomeName(biome),
                    Orange,
                    canEditHost,
                    setup.Biome == biome);
            }

            // Officer picks are bit masks with one bit per officer slot, and the counts are shown
            // beside each side's name. hostLimit is also the upper limit on guest picks.
            var hostLimit = CountMaskBits(setup.HostOfficerMask);
            var guestLimit = CountMaskBits(setup.GuestOfficerMask);
            // The host name falls back to the local player's name in bot fallback mode and to a
            // generic "HOST" label otherwise.
            var hostName = !string.IsNullOrWhiteSpace(setup.HostPlayerName)
                ? setup.HostPlayerName
                : isBotFallback ? CurrentPlayerDisplayName() : Localization.T("HOST", "HOST");
            // In bot fallback mode the guest column always shows the bot's name, even if the setup
            // carries a guest name.
            var guestName = isBotFallback ? CurrentQuickMatchBotName() : !string.IsNullOrWhiteSpace(setup.GuestPlayerName)
                ? setup.GuestPlayerName
                : Localization.T("GAST", "GUEST");
            GUI.Label(
                new Rect(
                    110f,
                    288f,
                    505f,
                    44f),
                $"{hostName} · {Localization.T("ALLIANZ", "ALLIANCE")} ({hostLimit})",
                popupLabelStyle);
            GUI.Label(
                new Rect(
                    650f,
                    288f,
                    505f,
                    44f),
                $"{guestName} · DOMINION ({guestLimit}/{hostLimit})",
                popupLabelStyle);
            // Eight officer slots per side. Bit i of each mask marks slot i as picked, and slots
            // that OfficerCatalog reports as not selectable are drawn disabled.
            for (var index = 0; index < 8; index++)
            {
                DrawOnlineOfficerChoice(
                    false,
                    index,
                    (setup.HostOfficerMask & (1 << index)) != 0,
                    canEditHost && OfficerCatalog.IsSelectable(index));
                DrawOnlineOfficerChoice(
                    true,
                    index,
                    (setup.GuestOfficerMask & (1 << index)) != 0,
                    !isHost && guestSetupAvailable && !setup.GuestCheckedIn &&
                    OfficerCatalog.IsSelectable(index));
            }
            // The host sees a bot, guest-ready or rules hint; the guest sees how many officers
            // they may still choose, based on hostLimit.
            var checkInText = isHost
                ? isBotFallback
                    ? Localization.T("Der Bot hat seine Offiziere gewählt und ist eingecheckt.", "The bot selected its officers and checked in.")
                    : setup.GuestCheckedIn
                    ? Localization.T("Der Gast ist eingecheckt. Das Match kann gestartet werden.", "The guest is checked in. The match can be started.")
                    : Localization.T(
                        "Der Gast darf höchstens so viele Dominion-Offiziere wählen wie der Host Allianz-Offiziere.",
                        "The guest may choose at most as many Dominion officers as the host chose Alliance officers.")
                : Localization.T(
                    $"Wähle bis zu {hostLimit} Dominion-Offiziere und bestätige den Check-in.",
                    $"Choose up to {hostLimit} Dominion officers and check in.");
            GUI.Label(
                new Rect(
                    110f,
                    574f,
                    1060f,
                    36f),
                checkInText,
                controlHintStyle);
            DrawMatchSetupImageButton(
                MatchSetupCancelRect,
                Localization.T("SCHLIESSEN", "CLOSE"),
                Cyan,
                true,
                false);
            // Quick match host: after the guest checks in, start follows CanStartMatch; before
            // that, the host can check in once, with exactly 2 officers picked. Other host setups
            // follow CanStartMatch. A guest can act only before checking in, after receiving the
            // setup, and in quick match only with exactly 2 officers picked.
            var canStart = isHost
                ? quickMatchSetup
                    ? setup.GuestCheckedIn
                        ? onlineManager.CanStartMatch
                        : !setup.HostCheckedIn && hostLimit == 2
                    : onlineManager.CanStartMatch
                : guestSetupAvailable && !setup.GuestCheckedIn &&
                  (!quickMatchSetup || guestLimit == 2);
            // The host's button reads CHECK-IN, then READY, during quick match until the guest
            // checks in, and START MATCH otherwise. A guest's button switches to CHECKED IN once
            // done.
            var primaryAction = isHost
                ? quickMatchSetup && !setup.GuestCheckedIn
                    ? setup.HostCheckedIn
                        ? Localization.T("BEREIT", "READY")
                        : "CHECK-IN"
                    : Localization.T("MATCH STARTEN", "START MATCH")
                : setup.GuestCheckedIn
                    ? Localization.T("EINGECHECKT", "CHECKED IN")
                    : "CHECK-IN";
            // canStart is passed as both enabled and selected, so the accent underline appears
            // only while the action is possible.
            DrawMatchSetupImageButton(
                MatchSetupStartRect,
                primaryAction,
                Orange,
                canStart,
                canStart);
        }

        /// <summary>
        /// enemy selects the guest's Dominion column, drawn in orange, instead of the host's
        /// Alliance column in cyan. The label is prefixed with a check mark when picked and with a
        /// plus otherwise.
        /// </summary>
        private void DrawOnlineOfficerChoice(
            bool enemy,
            int index,
            bool selected,
            bool enabled)
        {
            var rect = MatchSetupOfficerRect(enemy, index);
            DrawMatchSetupImageButton(
                rect,
                (selected ? "✓ " : "+ ") + OfficerCatalog.Name(enemy, index),
                enemy ? Orange : Cyan,
                enabled,
                selected);
        }

        /// <summary>
        /// A selected choice is drawn enabled even when it is not interactive, so the current value
        /// does not look greyed out to a player who cannot edit it.
        /// </summary>
        private void DrawOnlineSetupChoice(
            Rect rect,
            string label,
            Color accent,
            bool interactive,
            bool selected)
        {
            DrawMatchSetupImageButton(
                rect,
                (selected ? "✓ " : string.Empty) + label,
                accent,
                interactive || selected,
                selected);
        }

        /// <summary>
        /// Draws a button with the PvP popup style and an optional underline for the selected
        /// state. The style's font size and GUI.enabled are changed only for this call and restored
        /// afterwards, so other widgets are not affected.
        /// </summary>
        private void DrawMatchSetupImageButton(
            Rect rect,
            string label,
            Color accent,
            bool enabled,
            bool selected)
        {
            var style = GetPvpPopupButtonStyle();
            var originalFontSize = style.fontSize;
            // Narrow buttons (width under 120) get 14, short buttons (height under 48) get 15, and
            // all others get 18. For example, 100x60 gives 14 and 160x40 gives 15.
            style.fontSize = rect.width < 120f ? 14 :
                rect.height < 48f ? 15 : 18;
            var previousEnabled = UnityEngine.GUI.enabled;
            UnityEngine.GUI.enabled = enabled;
            UnityEngine.GUI.Button(rect, label, style);
            GUI.enabled = previousEnabled;
            style.fontSize = originalFontSize;
            if (selected)
            {
                // The selection underline is 2 units tall, inset 18 units on each side and placed
                // 5 units above the button's bottom edge.
                DrawSolidRect(
                    new Rect(
                        rect.x + 18f,
                        rect.yMax - 5f,
                        rect.width - 36f,
                        2f),
                    accent);
            }
        }

        /// <summary>
        /// Sends the host's local draft (map, size, biome, arena choice, Alliance officer mask,
        /// display name and arena consent) to the online manager. With no manager, the
        /// null-conditional call skips the call and does not evaluate its arguments.
        /// </summary>
        private void PushOnlineHostSetupDraft()
        {
            onlineManager?.SetHostMatchSetup(
                randomMap,
                randomMapSize,
                randomMapBiome,
                onlineArenaCombat,
                OfficerSelectionMask(allianceOfficerSelection),
                CurrentPlayerDisplayName(),
                OnlineLocalAllowsArenaCombat);
        }

        /// <summary>
        /// Arena consent requires an "arena" tag on the player's profile; a missing service,
        /// profile or tag list counts as no consent.
        /// </summary>
        public bool OnlineLocalAllowsArenaCombat =>
            playerProfileService?.Profile?.Tags?.Contains("arena") ?? false;

        /// <summary>
        /// Counts only bits 0–7, matching the eight officer slots. For example, mask 0b1011 gives
        /// 3, and higher bits are ignored.
        /// </summary>
        private static int CountMaskBits(int mask)
        {
            var count = 0;
            for (var index = 0; index < 8; index++)
                if ((mask & (1 << index)) != 0) count++;
            return count;
        }

        /// <summary>
        /// Hides the touch keyboard if one is open and drops the reference, so a later focus opens
        /// a fresh one.
        /// </summary>
        private void CloseOnlineJoinCodeKeyboard()
        {
            if (onlineJoinCodeTouchKeyboard != null)
                onlineJoinCodeTouchKeyboard.active = false;
            onlineJoinCodeTouchKeyboard = null;
            onlineJoinCodeFocused = false;
        }

        /// <summary>
        /// Keeps only letters and digits, uppercased, up to 12 characters. For example, "ab-12 cd"
        /// becomes "AB12CD". Letter checks follow char.IsLetterOrDigit, so non-ASCII letters are
        /// kept.
        /// </summary>
        private static string SanitizeOnlineJoinCode(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var result = new char[Math.Min(value.Length, 12)];
            var count = 0;
            foreach (var character in value)
            {
                if (!char.IsLetterOrDigit(character)) continue;
                result[count++] = char.ToUpperInvariant(character);
                if (count == result.Length) break;
            }
            return new string(result, 0, count);
        }

        /// <summary>
        /// The portrait layout uses fixed rectangles; the landscape layout puts the header in slot
        /// 0 of the right-hand button column.
        /// </summary>
        private Rect StoryMenuHeaderRect()
        {
            return !UseLandscapeMenu
                ? new Rect(900f, 302f, 166f, 42f)
                : LandscapeRightButtonRect(
                    GraphicMenuRect(),
                    0);
        }

        /// <summary>
        /// Portrait chapter rows are 41 units apart, so indices 0, 1 and 2 sit at y 347, 388 and
        /// 429. In landscape, chapters take slots 1–3, below the header.
        /// </summary>
        private Rect StoryMenuChapterRect(int index)
        {
            return !UseLandscapeMenu
                ? new Rect(
                    900f,
                    347 + index * 41,
                    166f,
                    38f)
                : LandscapeRightButtonRect(
                    GraphicMenuRect(),
                    index + 1);
        }

        /// <summary>
        /// Mission rows in the popup are 58 units apart, starting at y 190: mission index 0 is at
        /// 190 and index 1 at 248.
        /// </summary>
        private static Rect StoryMissionPopupMissionRect(int missionIndex)
        {
            return new Rect(
                480f,
                190 +
                    missionIndex * 58,
                320f,
                48f);
        }

        /// <summary>
        /// Landscape draws labels colored by progress: orange when completed, yellow when unlocked
        /// and red when locked. Portrait draws buttons that are enabled when a chapter is completed
        /// or unlocked. Both layouts cover exactly chapters 1 to 3.
        /// </summary>
        private void DrawStoryMenuArea()
        {
            var header = StoryMenuHeaderRect();
            if (UseLandscapeMenu)
            {
                DrawLandscapeMenuLabel(header, Localization.T("STORY-MODUS", "STORY MODE"), MenuText);
                for (var index = 0; index < 3; index++)
                {
                    var chapter = index + 1;
                    var color = IsChapterCompleted(chapter)
                        ? Orange
                        : IsChapterUnlocked(chapter)
                            ? MenuYellow
                            : MenuRed;
                    DrawLandscapeMenuLabel(
                        StoryMenuChapterRect(index),
                        Localization.T($"KAPITEL {chapter}", $"CHAPTER {chapter}"),
                        color);
                }
                return;
            }
            DrawGraphicMenuButton(header, "STORY MODE", Cyan, true, true);
            for (var index = 0; index < 3; index++)
            {
                var rect = StoryMenuChapterRect(index);
                var chapter = index + 1;
                var unlocked = IsChapterUnlocked(chapter);
                var completed = IsChapterCompleted(chapter);
                var label = Localization.T($"Kapitel {chapter}", $"Chapter {chapter}");
                DrawGraphicMenuButton(rect, label, completed ? Orange : Cyan, true, completed || unlocked);
            }
        }

        /// <summary>
        /// The admin flag unlocks everything. Otherwise only chapter 1 missions can unlock, and
        /// only while chapter one is unlocked: mission 1 first, then each later mission once the
        /// one before it is completed. For example, mission 3 needs mission 2.
        /// </summary>
        private bool IsStoryMissionUnlocked(int chapter, int mission)
        {
            if (adminMissionsUnlocked)
                return true;
            if (chapter != 1 || mission < 1 || !IsChapterOneUnlocked)
                return false;
            return mission == 1 ||
                   IsStoryMissionCompleted(chapter, mission - 1);
        }

        /// <summary>
        /// PlayerPrefs key for one mission's completion flag, for example
        /// "ArchBattle.StoryMissionCompleted.1.2".
        /// </summary>
        private static string StoryMissionCompletedKey(int chapter, int mission) =>
            $"ArchBattle.StoryMissionCompleted.{chapter}.{mission}";

        /// <summary>
        /// A stored value of 1 counts as completed. Chapter 1 mission 1 also counts as completed
        /// when the whole chapter is flagged as completed.
        /// </summary>
        private bool IsStoryMissionCompleted(int chapter, int mission)
        {
            if (PlayerPrefs.GetInt(StoryMissionCompletedKey(chapter, mission), 0) == 1)
                return true;
            return chapter == 1 && mission == 1 && chapterOneCompleted;
        }

        /// <summary>
        /// Persists a mission's completion. Null missions and non-positive chapter or mission
        /// numbers are ignored.
        /// </summary>
        private void RecordStoryMissionCompleted(MissionDefinition mission)
        {
            if (mission == null || mission.Chapter <= 0 || mission.Mission <= 0)
                return;
            PlayerPrefs.SetInt(StoryMissionCompletedKey(mission.Chapter, mission.Mission), 1);
            // Finishing chapter 1 mission 6 or later also marks the whole chapter as completed,
            // both in memory and in PlayerPrefs.
            if (mission.Chapter == 1 &&
                mission.Mission >= 6)
            {
                chapterOneCompleted = true;
                PlayerPrefs.SetInt(ChapterOneCompletedPrefKey, 1);
            }
            // Saves explicitly so the progress is written to storage right away.
            PlayerPrefs.Save();
        }

        private void OpenStoryMissionPopup(int chapter)
        {
            // Clamped to 1..3 so any request opens a valid chapter; 0 is reserved for the closed
            // state set below.
            storyMissionPopupChapter = Mathf.Clamp(chapter, 1, 3);
            PlayMainMenuUi();
        }

        private void CloseStoryMissionPopup()
        {
            // 0 marks the popup as closed; StoryMissionPopupTitle returns an empty string for it.
            storyMissionPopupChapter = 0;
            PlayUi();
        }

        /// <summary>
        /// Title of the chapter currently shown in the popup; it is empty when the popup is closed
        /// or the chapter is outside 1–3.
        /// </summary>
        private string StoryMissionPopupTitle()
        {
            return storyMissionPopupChapter switch
            {
                1 => Localization.T("DER FALL VON ASTERION", "THE FALL OF ASTERION"),
                2 => Localization.T("DIE SCHATTEN VON NEREID", "THE SHADOWS OF NEREID"),
                3 => Localization.T("DAS HERZ DES ARC", "THE HEART OF THE ARC"),
                _ => string.Empty
            };
        }
    }
}
