/*
 * Client-side cache of alliance state kept in step with the ArcBattleBackend Cloud Code module.
 * LoadAsync pages through the alliance list, then overwrites every cached collection from the
 * final page. Each mutating call sends one request whose response carries the refreshed view, and
 * ApplyOperation writes it over the caches the same way or throws on failure. Ranking and detail
 * queries return their results directly and leave the caches alone. The getters hand out the live
 * lists, so callers see new contents after each load or successful operation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.CloudCode;

namespace ArchBattle
{
    public sealed class AllianceDataSource
    {
        /// <summary>
        /// The caches are readonly and are cleared and refilled in place, so a list reference
        /// obtained from a getter stays valid and reflects later refreshes.
        /// </summary>
        private readonly List<AllianceData> alliances = new();
        private readonly List<AllianceApplicationData> applications = new();
        private readonly List<AllianceInvitationData> invitations = new();
        private readonly List<AllianceMemberData> members = new();
        /// <summary>
        /// Ids of alliances the player has a pending application with, compared ordinally.
        /// Duplicates from the backend collapse to one entry, and HasPendingApplication simply
        /// answers false for null.
        /// </summary>
        private readonly HashSet<string> pendingApplicationAllianceIds = new(StringComparer.Ordinal);
        public IReadOnlyList<AllianceData> GetAvailableAlliances() { return alliances; }

        /// <summary>
        /// Returns the Cloud Code task without awaiting it, so network or endpoint errors surface
        /// when the caller awaits. Year and month are sent as given, without range checks.
        /// </summary>
        public Task<MonthlyRankingSnapshotData> LoadMonthlyRankingAsync(int year, int month)
        {
            return CloudCodeService.Instance.CallModuleEndpointAsync<MonthlyRankingSnapshotData>(
                "ArcBattleBackend", "GetMonthlyRankingHistory",
                new System.Collections.Generic.Dictionary<string, object> { ["year"] = year, ["month"] = month });
        }

        public Task<YearlyRankingSnapshotData> LoadYearlyRankingAsync(int year)
        {
            return CloudCodeService.Instance.CallModuleEndpointAsync<YearlyRankingSnapshotData>(
                "ArcBattleBackend", "GetYearlyRanking",
                new System.Collections.Generic.Dictionary<string, object> { ["year"] = year });
        }

        public IReadOnlyList<AllianceApplicationData> GetApplications() { return applications; }

        public IReadOnlyList<AllianceInvitationData> GetInvitations() { return invitations; }

        public IReadOnlyList<AllianceMemberData> GetMembers() { return members; }

        public bool HasPendingApplication(string allianceId) { return pendingApplicationAllianceIds.Contains(allianceId); }

        /// <summary>
        /// Requests pages of up to 50 alliances, starting at offset 0 and advancing by the number
        /// actually returned. Example: with Total 120 the pages hold 50, 50 and 20, offset becomes
        /// 50, 100, then 120, and the loop stops once HasMore is false or offset reaches Total.
        /// </summary>
        public async Task<AllianceData> LoadAsync()
        {
            int offset = 0;
            AllianceViewResponse page = null;
            List<AllianceData> loadedAlliances = new();
            do
            {
                page = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceViewResponse>(
                    "ArcBattleBackend", "GetAlliances", new Dictionary<string, object>
                    {
                        ["offset"] = offset,
                        ["limit"] = 50
                    });
                // A null page or null list adds nothing and leaves offset unchanged.
                if (page?.Alliances != null) loadedAlliances.AddRange(page.Alliances);
                offset += page?.Alliances?.Count ?? 0;
            } while (page != null && page.HasMore && offset < page.Total);
            // Alliances are collected from every page, but applications, invitations, members and
            // the player's own alliance come only from the last page. If that page is null, every
            // cache is cleared and null is returned.
            ReplaceAll(loadedAlliances);
            ReplaceApplications(page?.Applications, page?.PendingApplicationAllianceIds);
            ReplaceInvitations(page?.Invitations);
            ReplaceMembers(page?.Members);
            return page?.PlayerAlliance;
        }

        /// <summary>
        /// Returns the backend's details response as is, without touching the cached lists.
        /// </summary>
        public async Task<AllianceDetailsResponse> LoadDetailsAsync(string allianceId)
        {
            return await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceDetailsResponse>(
                "ArcBattleBackend", "GetAllianceDetails",
                new Dictionary<string, object> { ["allianceId"] = allianceId });
        }

        public async Task<AllianceData> CreateAllianceAsync(
            string name, string tag, AllianceFaction faction, string description, string messageToAll, string emblemId,
            AllianceRecruitmentStatus recruitmentStatus, bool allowBots, int maxBots)
        {
            // Enums are sent as their integer values, and the same field set is used by
            // UpdateAllianceAsync.
            Dictionary<string, object> payload = new()
            {
                ["name"] = name,
                ["tag"] = tag,
                ["faction"] = (int)faction,
                ["description"] = description,
                ["messageToAll"] = messageToAll,
                ["emblemId"] = emblemId,
                ["recruitmentStatus"] = (int)recruitmentStatus,
                ["allowBots"] = allowBots,
                ["maxBots"] = maxBots
            };
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>("ArcBattleBackend", "CreateAlliance", payload);
            return ApplyOperation(response);
        }

        public async Task<AllianceData> JoinAllianceAsync(string allianceId)
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "JoinAlliance",
                new Dictionary<string, object> { ["allianceId"] = allianceId });
            return ApplyOperation(response);
        }

        /// <summary>
        /// The payload is empty, so the backend has to identify the player from the call itself;
        /// DisbandAllianceAsync works the same way.
        /// </summary>
        public async Task<AllianceData> LeaveAllianceAsync()
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "LeaveAlliance", new Dictionary<string, object>());
            return ApplyOperation(response);
        }

        public async Task<AllianceData> UpdateAllianceAsync(
            string name, string tag, AllianceFaction faction, string description, string messageToAll, string emblemId,
            AllianceRecruitmentStatus recruitmentStatus, bool allowBots, int maxBots)
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "UpdateAlliance", new Dictionary<string, object>
                {
                    ["name"] = name,
                    ["tag"] = tag,
                    ["faction"] = (int)faction,
                    ["description"] = description,
                    ["messageToAll"] = messageToAll,
                    ["emblemId"] = emblemId,
                    ["recruitmentStatus"] = (int)recruitmentStatus,
                    ["allowBots"] = allowBots,
                    ["maxBots"] = maxBots
                });
            return ApplyOperation(response);
        }

        public async Task<AllianceData> SubmitApplicationAsync(string allianceId)
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "SubmitAllianceApplication",
                new Dictionary<string, object> { ["allianceId"] = allianceId });
            return ApplyOperation(response);
        }

        /// <summary>
        /// Both application decisions take the applicant's player id, while the invitation
        /// decisions below take an alliance id.
        /// </summary>
        public async Task<AllianceData> AcceptApplicationAsync(string playerId)
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "AcceptAllianceApplication",
                new Dictionary<string, object> { ["applicantPlayerId"] = playerId });
            return ApplyOperation(response);
        }

        public async Task<AllianceData> RejectApplicationAsync(string playerId)
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "RejectAllianceApplication",
                new Dictionary<string, object> { ["applicantPlayerId"] = playerId });
            return ApplyOperation(response);
        }

        public async Task<AllianceData> InvitePlayerAsync(string playerId)
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "InviteAlliancePlayer",
                new Dictionary<string, object> { ["targetPlayerId"] = playerId });
            return ApplyOperation(response);
        }

        public async Task<AllianceData> AcceptInvitationAsync(string allianceId)
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "AcceptAllianceInvitation",
                new Dictionary<string, object> { ["allianceId"] = allianceId });
            return ApplyOperation(response);
        }

        public async Task<AllianceData> RejectInvitationAsync(string allianceId)
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "RejectAllianceInvitation",
                new Dictionary<string, object> { ["allianceId"] = allianceId });
            return ApplyOperation(response);
        }

        public async Task<AllianceData> SetMemberRoleAsync(string playerId, AllianceMemberRole role)
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "SetAllianceMemberRole",
                new Dictionary<string, object> { ["targetPlayerId"] = playerId, ["role"] = (int)role });
            return ApplyOperation(response);
        }

        public async Task<AllianceData> KickMemberAsync(string playerId)
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "KickAllianceMember",
                new Dictionary<string, object> { ["targetPlayerId"] = playerId });
            return ApplyOperation(response);
        }

        public async Task<AllianceData> TransferLeadershipAsync(string playerId)
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "TransferAllianceLeadership",
                new Dictionary<string, object> { ["targetPlayerId"] = playerId });
            return ApplyOperation(response);
        }

        public async Task<AllianceData> DisbandAllianceAsync()
        {
            AllianceOperationResponse response = await CloudCodeService.Instance.CallModuleEndpointAsync<AllianceOperationResponse>(
                "ArcBattleBackend", "DisbandAlliance", new Dictionary<string, object>());
            return ApplyOperation(response);
        }

        /// <summary>
        /// Throws AllianceServiceException when the response is null or unsuccessful; a null
        /// response or a missing ErrorCode yields "Unavailable". In that case the caches are left
        /// exactly as they were. On success every cache is overwritten, and PlayerAlliance, not the
        /// Alliance property, is returned.
        /// </summary>
        private AllianceData ApplyOperation(AllianceOperationResponse response)
        {
            if (response == null || !response.Success)
                throw new AllianceServiceException(response?.ErrorCode ?? "Unavailable", response?.NextIdentityChangeAllowedAt);
            ReplaceAll(response.Alliances);
            ReplaceApplications(response.Applications, response.PendingApplicationAllianceIds);
            ReplaceInvitations(response.Invitations);
            ReplaceMembers(response.Members);
            return response.PlayerAlliance;
        }

        private void ReplaceAll(List<AllianceData> entries)
        {
            alliances.Clear();
            if (entries != null) alliances.AddRange(entries);
        }

        /// <summary>
        /// Both the application list and the pending-id set are rebuilt from scratch, so ids
        /// missing from the response stop counting as pending.
        /// </summary>
        private void ReplaceApplications(List<AllianceApplicationData> entries, List<string> pendingAllianceIds)
        {
            applications.Clear();
            if (entries != null) applications.AddRange(entries);
            pendingApplicationAllianceIds.Clear();
            if (pendingAllianceIds != null)
                foreach (string id in pendingAllianceIds) pendingApplicationAllianceIds.Add(id);
        }

        private void ReplaceInvitations(List<AllianceInvitationData> entries)
        {
            invitations.Clear();
            if (entries != null) invitations.AddRange(entries);
        }

        private void ReplaceMembers(List<AllianceMemberData> entries)
        {
            members.Clear();
            if (entries != null) members.AddRange(entries);
        }
    }

    /// <summary>
    /// Response shape shared by GetAlliances and every mutating endpoint. Offset and Limit are not
    /// read here; paging relies on HasMore, Total and the page length.
    /// </summary>
    public class AllianceViewResponse
    {
        public List<AllianceData> Alliances { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; }
        public int Total { get; set; }
        public bool HasMore { get; set; }
        public AllianceData PlayerAlliance { get; set; }
        public List<AllianceApplicationData> Applications { get; set; }
        public List<AllianceInvitationData> Invitations { get; set; }
        public List<string> PendingApplicationAllianceIds { get; set; }
        public List<AllianceMemberData> Members { get; set; }
    }

    /// <summary>
    /// Adds the success flag and error details that ApplyOperation checks. The Alliance property is
    /// deserialized but not used by this class.
    /// </summary>
    public sealed class AllianceOperationResponse : AllianceViewResponse
    {
        public bool Success { get; set; }
        public string ErrorCode { get; set; }
        public AllianceData Alliance { get; set; }
        public System.Nullable<DateTime> NextIdentityChangeAllowedAt { get; set; }
    }

    public sealed class AllianceDetailsResponse
    {
        public AllianceData Alliance { get; set; }
        public List<AllianceMemberData> Members { get; set; }
    }

    /// <summary>
    /// Carries the backend error code, which is also used as the exception message, plus an
    /// optional time for the next allowed identity change.
    /// </summary>
    public sealed class AllianceServiceException : Exception
    {
        public string ErrorCode { get; }
        public System.Nullable<DateTime> NextIdentityChangeAllowedAt { get; }
        public AllianceServiceException(string errorCode, System.Nullable<DateTime> nextIdentityChangeAllowedAt = null)
            : base(errorCode)
        {
            ErrorCode = errorCode;
            NextIdentityChangeAllowedAt = nextIdentityChangeAllowedAt;
        }
    }
}
