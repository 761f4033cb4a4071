/*
 * Sends bug reports to the ArcBattleBackend Cloud Code module for player submission and admin
 * triage. Every call awaits ArcBattleUgsServices.EnsureInitializedAsync before its endpoint.
 * Submission goes through Payload, which forwards only the player-entered text fields. The three
 * admin calls each return the full report list after the change, so an admin view can be redrawn
 * from the reply.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.CloudCode;

namespace ArchBattle
{
    [Serializable]
    public sealed class ArcBattleBugReport
    {
        public string Id { get; set; } = string.Empty;
        public string ReferenceNumber { get; set; } = string.Empty;
        public string PlayerId { get; set; } = string.Empty;
        public string PlayerName { get; set; } = string.Empty;
        public string SenderEmail { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string Subject { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string ReproductionSteps { get; set; } = string.Empty;
        public string ExpectedResult { get; set; } = string.Empty;
        public string ActualResult { get; set; } = string.Empty;
        public string GameVersion { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public string DeviceModel { get; set; } = string.Empty;
        /// <summary>
        /// New reports start as "New". Payload never sends Status, so only a returned report
        /// carries the stored value.
        /// </summary>
        public string Status { get; set; } = "New";
        /// <summary>
        /// Neither timestamp is sent on submit, so both are only meaningful on reports read back
        /// from the server.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
    }

    public sealed class ArcBattleBugReportService
    {
        private const string ModuleName = "ArcBattleBackend";

        /// <summary>
        /// report must not be null, since Payload reads its properties directly. Fields such as Id
        /// and ReferenceNumber should be read from the return value, not from the argument, because
        /// they are never sent.
        /// </summary>
        public async Task<ArcBattleBugReport> SubmitAsync(
            ArcBattleBugReport report)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<ArcBattleBugReport>(
                    ModuleName,
                    "SubmitBugReport",
                    new Dictionary<string, object>
                    {
                        ["report"] = Payload(report)
                    });
        }

        public async Task<List<ArcBattleBugReport>> GetAdminAsync()
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<List<ArcBattleBugReport>>(
                    ModuleName,
                    "GetAdminBugReports",
                    new Dictionary<string, object>());
        }

        /// <summary>
        /// status is forwarded as a free string, and no set of allowed values is enforced here.
        /// </summary>
        public async Task<List<ArcBattleBugReport>> SetStatusAdminAsync(
            string reportId,
            string status)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<List<ArcBattleBugReport>>(
                    ModuleName,
                    "SetAdminBugReportStatus",
                    new Dictionary<string, object>
                    {
                        ["reportId"] = reportId,
                        ["status"] = status
                    });
        }

        /// <summary>
        /// Returns the list left after deletion, so the caller does not need a separate
        /// GetAdminAsync.
        /// </summary>
        public async Task<List<ArcBattleBugReport>> DeleteAdminAsync(
            string reportId)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<List<ArcBattleBugReport>>(
                    ModuleName,
                    "DeleteAdminBugReport",
                    new Dictionary<string, object>
                    {
                        ["reportId"] = reportId
                    });
        }

        /// <summary>
        /// Builds the submit payload from eleven fields, mapping null to an empty string so every
        /// key is present. Id, ReferenceNumber, PlayerId, Status and both timestamps are left out.
        /// Keys use the PascalCase property names, unlike the camelCase keys of the other calls.
        /// </summary>
        private static Dictionary<string, object> Payload(
            ArcBattleBugReport report)
        {
            return new Dictionary<string, object>
            {
                ["PlayerName"] = report.PlayerName ?? string.Empty,
                ["SenderEmail"] = report.SenderEmail ?? string.Empty,
                ["Category"] = report.Category ?? string.Empty,
                ["Subject"] = report.Subject ?? string.Empty,
                ["Description"] = report.Description ?? string.Empty,
                ["ReproductionSteps"] =
                    report.ReproductionSteps ?? string.Empty,
                ["ExpectedResult"] = report.ExpectedResult ?? string.Empty,
                ["ActualResult"] = report.ActualResult ?? string.Empty,
                ["GameVersion"] = report.GameVersion ?? string.Empty,
                ["Platform"] = report.Platform ?? string.Empty,
                ["DeviceModel"] = report.DeviceModel ?? string.Empty
            };
        }
    }
}
