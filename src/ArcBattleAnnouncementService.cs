/*
 * Fetches and manages server announcements through the ArcBattleBackend Cloud Code module,
 * initializing the service layer before every call. RefreshAsync shares one in-flight fetch among
 * overlapping callers and forgets it when it finishes, so a later call fetches fresh data. The
 * admin methods list, save and delete announcements, each returning the list the backend sends
 * back. ArcBattleAnnouncementIconIds supplies the known icon ids and a fallback icon per type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.CloudCode;

namespace ArchBattle
{
    public static class ArcBattleAnnouncementIconIds
    {
        public static readonly string[] All =
        {
            "shield", "community", "location", "commander", "profile", "settings",
            "tasks", "mail", "play", "global", "award", "battle", "broadcast", "link", "network"
        };

        /// <summary>
        /// The match is exact and case-sensitive. "Maintenance" gives "settings" and "Important"
        /// gives "shield"; any other value, including "News" and null, gives "broadcast".
        /// </summary>
        public static string DefaultForType(string type)
        {
            switch (type)
            {
                case "Maintenance": return "settings";
                case "Important": return "shield";
                default: return "broadcast";
            }
        }
    }

    [System.Serializable]
    public sealed class ArcBattleAnnouncement
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string Type { get; set; } = "News";
        public string IconId { get; set; } = string.Empty;
        public System.DateTime StartsAtUtc { get; set; }
        public System.DateTime EndsAtUtc { get; set; }
        public bool Active { get; set; }
        public bool BlockGameplay { get; set; }
        public bool ShowOnEveryLogin { get; set; }
        public System.DateTime UpdatedAtUtc { get; set; }
    }

    public sealed class ArcBattleAnnouncementFeed
    {
        public List<ArcBattleAnnouncement> Announcements { get; set; } = new List<ArcBattleAnnouncement>();
        public System.DateTime ServerTimeUtc { get; set; }
        public bool GameplayBlocked { get; set; }
        public ArcBattleAnnouncement BlockingMaintenance { get; set; }
    }

    public sealed class ArcBattleAnnouncementService
    {
        private const string ModuleName = "ArcBattleBackend";
        /// <summary>
        /// Holds the fetch currently in progress, or null when none is running.
        /// </summary>
        private Task<ArcBattleAnnouncementFeed> refreshTask;

        /// <summary>
        /// Example: two callers arrive before the first fetch ends. The first starts
        /// RefreshInternalAsync, the second finds refreshTask set and waits on the same task, so
        /// only one backend request is made.
        /// </summary>
        public Task<ArcBattleAnnouncementFeed> RefreshAsync()
        {
            if (refreshTask == null) refreshTask = RefreshInternalAsync();
            return AwaitRefreshAsync(refreshTask);
        }

        private async Task<ArcBattleAnnouncementFeed> AwaitRefreshAsync(Task<ArcBattleAnnouncementFeed> task)
        {
            // The finally block clears the field even after a fault, so a failed fetch is not
            // reused. It clears only when the field still points at this task, so it never
            // discards a newer fetch.
            try { return await task; }
            finally { if (refreshTask == task) refreshTask = null; }
        }

        private static async Task<ArcBattleAnnouncementFeed> RefreshInternalAsync()
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance.CallModuleEndpointAsync<ArcBattleAnnouncementFeed>(
                ModuleName, "GetActiveAnnouncements", new Dictionary<string, object>());
        }

        /// <summary>
        /// Uses the untyped Cloud Code call, so any response body is ignored and only failures
        /// reach the caller.
        /// </summary>
        public async Task ConfirmAsync(string announcementId)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            await CloudCodeService.Instance.CallModuleEndpointAsync(
                ModuleName, "ConfirmAnnouncement",
                new Dictionary<string, object> { ["announcementId"] = announcementId });
        }

        public async Task<List<ArcBattleAnnouncement>> GetAdminAsync()
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance.CallModuleEndpointAsync<List<ArcBattleAnnouncement>>(
                ModuleName, "GetAdminAnnouncements", new Dictionary<string, object>());
        }

        /// <summary>
        /// The announcement must not be null. Its null strings are sent as empty, or as "News" for
        /// Type, and UpdatedAtUtc is not sent. The fields are nested under an "announcement" key.
        /// </summary>
        public async Task<List<ArcBattleAnnouncement>> SaveAdminAsync(ArcBattleAnnouncement announcement)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                ["Id"] = announcement.Id ?? string.Empty,
                ["Title"] = announcement.Title ?? string.Empty,
                ["Message"] = announcement.Message ?? string.Empty,
                ["Type"] = announcement.Type ?? "News",
                ["IconId"] = announcement.IconId ?? string.Empty,
                ["StartsAtUtc"] = announcement.StartsAtUtc,
                ["EndsAtUtc"] = announcement.EndsAtUtc,
                ["Active"] = announcement.Active,
                ["BlockGameplay"] = announcement.BlockGameplay,
                ["ShowOnEveryLogin"] = announcement.ShowOnEveryLogin
            };
            return await CloudCodeService.Instance.CallModuleEndpointAsync<List<ArcBattleAnnouncement>>(
                ModuleName, "SaveAdminAnnouncement", new Dictionary<string, object> { ["announcement"] = payload });
        }

        public async Task<List<ArcBattleAnnouncement>> DeleteAdminAsync(string announcementId)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance.CallModuleEndpointAsync<List<ArcBattleAnnouncement>>(
                ModuleName, "DeleteAdminAnnouncement",
                new Dictionary<string, object> { ["announcementId"] = announcementId });
        }
    }
}
