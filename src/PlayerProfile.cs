/*
 * Client-side profile logic for a Unity Gaming Services backend. Static rule classes check
 * commander ids, bios, tags and birth dates locally, and ArcBattlePlayerProfileService sends each
 * read or change to an endpoint of the ArcBattleBackend Cloud Code module. Every public service
 * method that talks to the server awaits InitializeAsync first. That call runs one shared setup
 * which reads the player id, loads the public display name from Cloud Save, fetches the profile
 * and re-claims the name. The service caches PlayerId, DisplayName and Profile, and the profile,
 * age and army-color saves replace the cached Profile with the server's normalized copy.
 */
using System;
using System.Collections.Generic;
using Unity.Services.CloudCode;
using Unity.Services.Authentication;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models.Data.Player;
using System.Threading.Tasks;
using UnityEngine;

namespace ArchBattle
{
    public static class PlayerProfileRules
    {
        public const string VanguardRewardId = "kickstarter-vanguard";
        public const string FounderRewardId = "kickstarter-founder";
        public const string ArmyColorsRewardId = "kickstarter-army-colors";
        public const int MaxBioLength = 200;

        /// <summary>
        /// Null or empty means no commander is chosen and is accepted. Otherwise a single '-' must
        /// split a prefix and a number: "helion-20" and "dominion-1" pass, "vanguard-9" fails its
        /// 1–8 range, and "helion-3-x" fails on part count. Because &amp;&amp; binds tighter than
        /// ||, each range applies only to its own prefixes, and the prefix comparison is
        /// case-sensitive.
        /// </summary>
        public static bool IsValidCommanderProfileId(string value)
        {
            if (string.IsNullOrEmpty(value)) return true;
            string[] parts = value.Split('-');
            if (parts.Length != 2 || !int.TryParse(parts[1], out int index)) return false;
            return (parts[0] == "helion" || parts[0] == "dominion") && index >= 1 && index <= 20 ||
                parts[0] == "vanguard" && index >= 1 && index <= 8;
        }

        /// <summary>
        /// Looked up with Array.IndexOf, which compares strings ordinally, so in Validate and
        /// Normalize "PvP" does not match "pvp".
        /// </summary>
        public static readonly string[] AllowedTags = { "pvp", "arena", "casual", "competitive", "discord", "looking-alliance", "looking-players" };

        /// <summary>
        /// Throws ArgumentException at the first failing rule. The commander id is checked as
        /// given, so callers lowercase it first, as SaveProfileAsync does. The bio limit counts the
        /// trimmed length, so surrounding spaces never count toward the 200.
        /// </summary>
        public static void Validate(string commanderProfileId, string bio, IReadOnlyList<string> tags)
        {
            if (!IsValidCommanderProfileId(commanderProfileId))
                throw new ArgumentException("Invalid commander profile.", nameof(commanderProfileId));
            if ((bio ?? string.Empty).Trim().Length > MaxBioLength)
                throw new ArgumentException($"Bio may contain at most {MaxBioLength} characters.", nameof(bio));

            var seen = new HashSet<string>(StringComparer.Ordinal);
            // A null tag list means no tags and is accepted.
            if (tags == null) return;
            foreach (string tag in tags)
            {
                // A single empty, unknown or repeated tag rejects the whole list; ["pvp", "pvp"]
                // fails when the second Add returns false.
                if (string.IsNullOrEmpty(tag) || Array.IndexOf(AllowedTags, tag) < 0 || !seen.Add(tag))
                    throw new ArgumentException("Invalid profile tag.", nameof(tags));
            }
        }
    }

    public static class PlayerAgeRules
    {
        /// <summary>
        /// Accepts months 1–12 and years from 120 years before the current UTC year up to the
        /// current year itself.
        /// </summary>
        public static bool TryValidate(int birthMonth, int birthYear, out string error)
        {
            int currentYear = DateTime.UtcNow.Year;
            if (birthMonth < 1 || birthMonth > 12 || birthYear < currentYear - 120 || birthYear > currentYear)
            {
                error = Localization.T("Bitte einen gültigen Geburtsmonat und ein gültiges Geburtsjahr angeben.", "Please enter a valid birth month and birth year.");
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Age is computed from year and month only. For birth month 6 of year Y, a check in month
        /// 5 of Y+16 gives 15 and returns false, while a check in month 6 gives 16 and returns
        /// true. Days are ignored, so the birthday month counts as already reached. An invalid
        /// month or a year of 0 or below returns false.
        /// </summary>
        public static bool IsAtLeast16(int birthMonth, int birthYear, DateTime utcNow)
        {
            if (birthMonth < 1 || birthMonth > 12 || birthYear <= 0) return false;
            int age = utcNow.Year - birthYear;
            if (utcNow.Month < birthMonth) age--;
            return age >= 16;
        }
    }

    public sealed class ArcBattlePlayerProfileService : IPlayerProfileService
    {
        private const string DisplayNameKey = "displayName";
        /// <summary>
        /// Shared by concurrent callers. It is null before the first call and is reset to null
        /// after a failed run.
        /// </summary>
        private Task initializationTask;
        public string PlayerId { get; private set; } = string.Empty;
        public string DisplayName { get; private set; } = string.Empty;
        public PlayerProfileData Profile { get; private set; } = new PlayerProfileData();
        public bool NeedsProfileSetup => string.IsNullOrWhiteSpace(DisplayName);
        /// <summary>
        /// Either value below 1, such as 0, counts as not yet provided.
        /// </summary>
        public bool NeedsAgeSetup => Profile.BirthMonth < 1 || Profile.BirthYear < 1;
        /// <summary>
        /// Evaluated against the current UTC time on each read, so it can become true without
        /// reloading the profile.
        /// </summary>
        public bool IsChatAgeEligible => PlayerAgeRules.IsAtLeast16(Profile.BirthMonth, Profile.BirthYear, DateTime.UtcNow);

        /// <summary>
        /// The first caller starts InitializeInternalAsync, and later callers await that same task.
        /// When it throws, the field is cleared before rethrowing, so the next call starts over
        /// instead of awaiting the faulted task again.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (initializationTask == null) initializationTask = InitializeInternalAsync();
            try
            {
                await initializationTask;
            }
            catch
            {
                initializationTask = null;
                throw;
            }
        }
        public async Task SaveDisplayNameAsync(string displayName)
        {
            // Local validation runs before initialization, so an invalid name never causes a
            // network request; uniqueness and cooldown are decided only by the server.
            if (!PlayerDisplayNameRules.TryValidate(displayName, out string normalized, out string error))
                throw new ArgumentException(error, DisplayNameKey);

            await InitializeAsync();
            var arguments = new Dictionary<string, object> { { DisplayNameKey, normalized } };

            // Cloud Code performs server-authoritative uniqueness and
            // name-change cooldown validation.
            var response = await CloudCodeService.Instance.CallModuleEndpointAsync<ChangeDisplayNameResponse>(
                "ArcBattleBackend", "ChangeDisplayName", arguments);

            // A null response leaves Success null and counts as a failure. Error codes match
            // ignoring case: CooldownActive carries the server's next allowed time, NameTaken maps
            // to the unavailable exception, and anything else becomes InvalidOperationException.
            if (response?.Success != true)
            {
                if (string.Equals(response?.ErrorCode, "CooldownActive", StringComparison.OrdinalIgnoreCase))
                    throw new DisplayNameCooldownException(response.NextChangeAllowedAt);
                if (string.Equals(response?.ErrorCode, "NameTaken", StringComparison.OrdinalIgnoreCase))
                    throw new DisplayNameUnavailableException();
                throw new InvalidOperationException("The display name was rejected by the server.");
            }

            // Prefers the server's returned spelling and falls back to the locally normalized name
            // when none is returned.
            DisplayName = response.DisplayName?.Trim() ?? normalized;
            Profile.DisplayName = DisplayName;
            // The authentication player-name update is best effort: a failure is only logged, and
            // the name already accepted by Cloud Code stays in place.
            try
            {
                await AuthenticationService.Instance.UpdatePlayerNameAsync(normalized);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[PROFILE] UGS player-name synchronization failed: " + exception.Message);
            }
        }

        public async Task SaveBirthMonthYearAsync(int birthMonth, int birthYear)
        {
            if (!PlayerAgeRules.TryValidate(birthMonth, birthYear, out string error))
                throw new ArgumentException(error);

            await InitializeAsync();
            // The server's copy replaces the cached Profile, and Normalize supplies the cached
            // PlayerId when the response leaves it blank.
            Profile = await CloudCodeService.Instance.CallModuleEndpointAsync<PlayerProfileData>(
                "ArcBattleBackend", "SavePlayerAgeGate",
                new Dictionary<string, object> { { "birthMonth", birthMonth }, { "birthYear", birthYear } });
            Profile = Normalize(Profile, PlayerId);
        }

        /// <summary>
        /// The result is returned but not cached, even when playerId is the current player's own
        /// id.
        /// </summary>
        public async Task<PlayerProfileData> GetProfileAsync(string playerId)
        {
            await InitializeAsync();
            if (string.IsNullOrWhiteSpace(playerId)) throw new ArgumentException("Player ID is required.", nameof(playerId));
            var profile = await CloudCodeService.Instance.CallModuleEndpointAsync<PlayerProfileData>(
                "ArcBattleBackend",
                "GetPlayerProfile",
                new Dictionary<string, object> { { "targetPlayerId", playerId } });
            return Normalize(profile, playerId);
        }

        public async Task<AdminPlayerAccountStatusData> GetAdminAccountStatusAsync(string playerId)
        {
            await InitializeAsync();
            // The response is passed through unmodified and is not normalized or null-checked.
            return await CloudCodeService.Instance.CallModuleEndpointAsync<AdminPlayerAccountStatusData>(
                "ArcBattleBackend",
                "GetAdminPlayerAccountStatus",
                new Dictionary<string, object> { { "targetPlayerId", playerId } });
        }

        public async Task<PlayerProfileData> FindAdminPlayerAsync(string query)
        {
            await InitializeAsync();
            var profile = await CloudCodeService.Instance.CallModuleEndpointAsync<PlayerProfileData>(
                "ArcBattleBackend",
                "FindAdminPlayer",
                new Dictionary<string, object> { { "query", (query ?? string.Empty).Trim() } });
            // A null result stays null rather than becoming an empty profile. Normalization uses
            // the profile's own id because only a search query was sent.
            return profile == null ? null : Normalize(profile, profile.PlayerId);
        }

        public async Task DeleteAdminAccountAsync(string playerId)
        {
            await InitializeAsync();
            await CloudCodeService.Instance.CallModuleEndpointAsync(
                "ArcBattleBackend",
                "DeleteAdminPlayerAccount",
                new Dictionary<string, object> { { "targetPlayerId", playerId } });
        }

        public async Task<AccountDeletionResultData> DeleteOwnAccountAsync()
        {
            await InitializeAsync();
            AccountDeletionResultData result = await CloudCodeService.Instance.CallModuleEndpointAsync<AccountDeletionResultData>(
                "ArcBattleBackend", "DeleteOwnPlayerAccount", new Dictionary<string, object>());
            // Returns only when the server confirms both shared-data and authentication deletion.
            // A null result or either flag false throws, so a normal return means both were
            // verified.
            if (result == null || !result.SharedDataVerifiedDeleted || !result.AuthenticationDeleted)
                throw new InvalidOperationException("Account deletion was not verified by the server.");
            return result;
        }

        public async Task<AdminPlayerAccountPageData> GetAdminPlayerAccountsAsync(
            string query, int pageIndex, int pageSize)
        {
            await InitializeAsync();
            // Out-of-range paging values are clamped before sending: pageIndex -3 is sent as 0 and
            // pageSize 0 as 1.
            AdminPlayerAccountPageData page = await CloudCodeService.Instance.CallModuleEndpointAsync<AdminPlayerAccountPageData>(
                "ArcBattleBackend", "GetAdminPlayerAccounts",
                new Dictionary<string, object>
                {
                    { "query", (query ?? string.Empty).Trim() },
                    { "pageIndex", Math.Max(0, pageIndex) },
                    { "pageSize", Math.Max(1, pageSize) }
                });
            // A null page or account list is replaced with an empty one, so callers can enumerate
            // without null checks.
            page ??= new AdminPlayerAccountPageData();
            page.Accounts ??= new List<AdminPlayerAccountListEntryData>();
            return page;
        }

        public async Task<AdminPlayerAccountStatusData> SetModeratorAsync(string playerId, bool enabled)
        {
            await InitializeAsync();
            return await CloudCodeService.Instance.CallModuleEndpointAsync<AdminPlayerAccountStatusData>(
                "ArcBattleBackend", "SetAdminPlayerModerator",
                new Dictionary<string, object> { { "targetPlayerId", playerId }, { "enabled", enabled } });
        }

        public async Task<AdminPlayerAccountStatusData> SetBanAsync(string playerId, int banDays)
        {
            await InitializeAsync();
            // banDays is sent as given, with no client-side range check.
            return await CloudCodeService.Instance.CallModuleEndpointAsync<AdminPlayerAccountStatusData>(
                "ArcBattleBackend", "SetAdminPlayerBan",
                new Dictionary<string, object> { { "targetPlayerId", playerId }, { "banDays", banDays } });
        }

        public async Task<AdminPlayerAccountStatusData> SetRewardAsync(string playerId, string rewardId, bool enabled)
        {
            await InitializeAsync();
            return await CloudCodeService.Instance.CallModuleEndpointAsync<AdminPlayerAccountStatusData>(
                "ArcBattleBackend", "SetAdminPlayerReward",
                new Dictionary<string, object> { { "targetPlayerId", playerId }, { "rewardId", rewardId }, { "enabled", enabled } });
        }

        public async Task<KickstarterCreditsData> GetKickstarterCreditsAsync()
        {
            await InitializeAsync();
            var result = await CloudCodeService.Instance.CallModuleEndpointAsync<KickstarterCreditsData>(
                "ArcBattleBackend", "GetKickstarterCredits", new Dictionary<string, object>());
            // A null result or names list is replaced with an empty one.
            result ??= new KickstarterCreditsData();
            result.Names ??= new List<string>();
            return result;
        }

        public async Task<KickstarterCreditsData> SaveKickstarterCreditsAsync(IReadOnlyList<string> names)
        {
            await InitializeAsync();
            var result = await CloudCodeService.Instance.CallModuleEndpointAsync<KickstarterCreditsData>(
                "ArcBattleBackend", "SetKickstarterCredits",
                new Dictionary<string, object> { { "names", names == null ? new List<string>() : new List<string>(names) } });
            result ??= new KickstarterCreditsData();
            result.Names ??= new List<string>();
            return result;
        }

        public async Task<PlayerProfileData> SaveArmyColorsAsync(ArmyColorSchemeData scheme)
        {
            // A null scheme is rejected before any initialization or network work. The scheme
            // travels as a JSON string, and the returned profile becomes the cached Profile.
            if (scheme == null) throw new ArgumentNullException(nameof(scheme));
            await InitializeAsync();
            var response = await CloudCodeService.Instance.CallModuleEndpointAsync<PlayerProfileData>(
                "ArcBattleBackend", "SaveArmyColors",
                new Dictionary<string, object> { { "armyColorsJson", scheme.ToJson() } });
            Profile = Normalize(response, PlayerId);
            return Profile;
        }

        public async Task<PlayerProfileData> SaveProfileAsync(
            string commanderProfileId,
            string bio,
            IReadOnlyList<string> tags,
            IReadOnlyList<string> selectedPrestigeTitleIds,
            bool showFounderBadge)
        {
            string normalizedBio = (bio ?? string.Empty).Trim();
            // Normalization comes before validation, so " Helion-3 " becomes "helion-3" and
            // passes. Tags are neither trimmed nor lowercased, so "PvP" is rejected.
            string normalizedCommander = (commanderProfileId ?? string.Empty).Trim().ToLowerInvariant();
            PlayerProfileRules.Validate(normalizedCommander, normalizedBio, tags);
            await InitializeAsync();
            var response = await CloudCodeService.Instance.CallModuleEndpointAsync<PlayerProfileData>(
                "ArcBattleBackend",
                "SavePlayerProfile",
                new Dictionary<string, object>
                {
                    { "commanderProfileId", normalizedCommander },
                    { "bio", normalizedBio },
                    { "tags", tags == null ? new List<string>() : new List<string>(tags) },
                    { "selectedPrestigeTitleIds", selectedPrestigeTitleIds == null ? new List<string>() : new List<string>(selectedPrestigeTitleIds) },
                    { "showFounderBadge", showFounderBadge }
                });
            Profile = Normalize(response, PlayerId);
            // Saving the profile also refreshes the cached DisplayName from the server's copy
            // when it has one.
            if (string.IsNullOrWhiteSpace(Profile.DisplayName))
                Profile.DisplayName = DisplayName;
            DisplayName = Profile.DisplayName;
            return Profile;
        }

        private async Task InitializeInternalAsync()
        {
            // The order matters: services must be initialized before PlayerId can be read, the
            // profile request needs that id, and the name is loaded first so it can fill an empty
            // profile name and be claimed afterwards.
            await ArcBattleUgsServices.EnsureInitializedAsync();
            PlayerId = AuthenticationService.Instance.PlayerId;
            // Only the displayName key is read, from public-read player data. If the key is
            // missing, DisplayName stays empty and NeedsProfileSetup stays true.
            var loaded = await CloudSaveService.Instance.Data.Player.LoadAsync(
                new HashSet<string> { DisplayNameKey },
                new LoadOptions(new PublicReadAccessClassOptions()));
            if (loaded.TryGetValue(DisplayNameKey, out var item))
                DisplayName = item.Value.GetAs<string>()?.Trim() ?? string.Empty;

            // Uses the private fetch because GetProfileAsync awaits InitializeAsync. Its stored
            // task is this still-running one, so that await would never complete.
            Profile = await GetProfileInternalAsync(PlayerId);
            if (string.IsNullOrWhiteSpace(Profile.DisplayName))
                Profile.DisplayName = DisplayName;

            // A name loaded from public data is claimed again on the server at login.
            if (!string.IsNullOrWhiteSpace(DisplayName)) await ClaimLoadedDisplayNameAsync();
        }

        /// <summary>
        /// On success, the server's trimmed name is adopted. On NameTaken, both copies are cleared,
        /// so NeedsProfileSetup turns true and the player must pick a new name. Any other result,
        /// including null, keeps the loaded name. An exception from the call fails initialization,
        /// after which InitializeAsync allows a retry.
        /// </summary>
        private async Task ClaimLoadedDisplayNameAsync()
        {
            var response = await CloudCodeService.Instance.CallModuleEndpointAsync<ChangeDisplayNameResponse>(
                "ArcBattleBackend", "ChangeDisplayName",
                new Dictionary<string, object> { { DisplayNameKey, DisplayName } });
            if (response?.Success == true)
            {
                DisplayName = response.DisplayName?.Trim() ?? DisplayName;
                Profile.DisplayName = DisplayName;
            }
            else if (string.Equals(response?.ErrorCode, "NameTaken", StringComparison.OrdinalIgnoreCase))
                DisplayName = Profile.DisplayName = string.Empty;
        }

        private async Task<PlayerProfileData> GetProfileInternalAsync(string playerId)
        {
            var profile = await CloudCodeService.Instance.CallModuleEndpointAsync<PlayerProfileData>(
                "ArcBattleBackend", "GetPlayerProfile",
                new Dictionary<string, object> { { "targetPlayerId", playerId } });
            return Normalize(profile, playerId);
        }

        /// <summary>
        /// Mutates and returns the given instance, or a new one when it is null. PlayerId comes
        /// from the argument only when blank. Commander ids are checked case-sensitively, so
        /// "Helion-3" is cleared. Disallowed tags are removed but duplicates are kept, and every
        /// null list or string becomes empty.
        /// </summary>
        private static PlayerProfileData Normalize(PlayerProfileData profile, string playerId)
        {
            if (profile == null) profile = new PlayerProfileData();
            profile.PlayerId = string.IsNullOrWhiteSpace(profile.PlayerId) ? playerId : profile.PlayerId;
            profile.DisplayName = profile.DisplayName?.Trim() ?? string.Empty;
            profile.CommanderProfileId = PlayerProfileRules.IsValidCommanderProfileId(profile.CommanderProfileId)
                ? profile.CommanderProfileId : string.Empty;
            profile.Bio = profile.Bio?.Trim() ?? string.Empty;
            profile.Tags ??= new List<string>();
            profile.Tags.RemoveAll(tag => Array.IndexOf(PlayerProfileRules.AllowedTags, tag) < 0);
            profile.Awards ??= new List<PlayerAwardData>();
            profile.SelectedPrestigeTitleIds ??= new List<string>();
            profile.AwardPeriods ??= new List<PlayerAwardPeriodData>();
            profile.UnlockedRewardIds ??= new List<string>();
            profile.ArmyColorsJson ??= string.Empty;
            return profile;
        }
    }
}
