/*
 * Declares the contract for the local player's profile and for admin account tools. Synchronous
 * properties expose the current player's id, name, setup flags and profile. Every operation is
 * asynchronous and returns a Task. All admin status changes (moderator, ban and reward) return the
 * same status data type.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ArchBattle
{
    public interface IPlayerProfileService
    {
        string PlayerId { get; }
        string DisplayName { get; }
        bool NeedsProfileSetup { get; }
        bool NeedsAgeSetup { get; }
        bool IsChatAgeEligible { get; }
        PlayerProfileData Profile { get; }

        Task InitializeAsync();
        Task SaveDisplayNameAsync(string displayName);
        Task SaveBirthMonthYearAsync(int birthMonth, int birthYear);
        Task<PlayerProfileData> GetProfileAsync(string playerId);
        Task<PlayerProfileData> FindAdminPlayerAsync(string query);
        Task<AdminPlayerAccountStatusData> GetAdminAccountStatusAsync(string playerId);
        Task<AdminPlayerAccountStatusData> SetModeratorAsync(string playerId, bool enabled);
        /// <summary>
        /// The ban length is given as a whole number of days.
        /// </summary>
        Task<AdminPlayerAccountStatusData> SetBanAsync(string playerId, int banDays);
        /// <summary>
        /// A reward is switched on or off by its id rather than set to a quantity.
        /// </summary>
        Task<AdminPlayerAccountStatusData> SetRewardAsync(string playerId, string rewardId, bool enabled);
        Task<KickstarterCreditsData> GetKickstarterCreditsAsync();
        Task<KickstarterCreditsData> SaveKickstarterCreditsAsync(IReadOnlyList<string> names);
        Task<PlayerProfileData> SaveArmyColorsAsync(ArmyColorSchemeData scheme);
        /// <summary>
        /// Admin account listing takes a query string and is paged by index and page size.
        /// </summary>
        Task<AdminPlayerAccountPageData> GetAdminPlayerAccountsAsync(string query, int pageIndex, int pageSize);
        Task<AccountDeletionResultData> DeleteOwnAccountAsync();
        Task DeleteAdminAccountAsync(string playerId);
        /// <summary>
        /// Commander, bio, tags, prestige titles and the founder badge flag are sent together in
        /// one call, which returns profile data.
        /// </summary>
        Task<PlayerProfileData> SaveProfileAsync(string commanderProfileId, string bio, IReadOnlyList<string> tags, IReadOnlyList<string> selectedPrestigeTitleIds, bool showFounderBadge);
    }
}
