/*
 * Serves PvP rankings from the leaderboard whose ID is held in LeaderboardId, converting service
 * entries into PlayerRankingEntry objects, and loads monthly and yearly history through Cloud Code
 * endpoints. Every public method first awaits InitializeAsync, which shares one profile
 * initialization task across callers. Paged reads go through LoadPageAsync, which clamps the
 * requested page to the league's rank window. Each entry's metadata JSON is parsed into
 * RankingMetadata, which supplies the display name, alliance, faction and flags.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Exceptions;
using Unity.Services.Leaderboards.Models;
using Unity.Services.CloudCode;

namespace ArchBattle
{
    public sealed class ArcBattleRankingService : IRankingService
    {
        /// <summary>
        /// Every Leaderboards call in this class passes this ID, so all reads hit the same
        /// leaderboard.
        /// </summary>
        public const string LeaderboardId = "ArcBattle-PvP";

        private readonly IPlayerProfileService profile;
        /// <summary>
        /// Holds the shared profile initialization task, so concurrent and later callers await the
        /// same work instead of starting it again.
        /// </summary>
        private Task initializationTask;

        public ArcBattleRankingService(IPlayerProfileService profileService)
        {
            profile = profileService;
        }

        /// <summary>
        /// Name search works here because SearchPlayerAsync scans the whole leaderboard rather than
        /// asking the service to filter.
        /// </summary>
        public bool SupportsGlobalNameSearch => true;

        public async Task InitializeAsync()
        {
            initializationTask ??= profile.InitializeAsync();
            try
            {
                await initializationTask;
            }
            catch
            {
                // Clearing the cached task on failure lets the next call retry; otherwise a
                // faulted task would be rethrown forever.
                initializationTask = null;
                throw;
            }
        }

        public async Task<PlayerRankingEntry> GetMyRankingAsync()
        {
            await InitializeAsync();

            try
            {
                var entry = await LeaderboardsService.Instance.GetPlayerScoreAsync(
                    LeaderboardId,
                    new GetPlayerScoreOptions { IncludeMetadata = true });

                return ConvertEntry(entry);
            }
            catch (LeaderboardsException ex) when (IsMissingEntry(ex.Reason))
            {
                return null;
            }
        }

        public async Task<RankingDataPage> GetTopPlayersAsync(int limit)
        {
            await InitializeAsync();
            // Starting at rank 1 with int.MaxValue as the last rank means no upper bound, so the
            // total comes straight from the leaderboard's Total.
            return await LoadPageAsync(0, Math.Max(1, limit), 0, 1, int.MaxValue);
        }

        public async Task<RankingDataPage> GetRankingPageAsync(PlayerLeague league, int pageIndex, int pageSize)
        {
            await InitializeAsync();

            pageIndex = Math.Max(0, pageIndex);
            pageSize = Math.Max(1, pageSize);
            PlayerLeagueRules.GetRankRange(league, out int firstRank, out int lastRank);
            // Worked example: for a league spanning ranks 101 to 200, pageIndex 2 and pageSize 20
            // give offset 100 + 40 = 140, so the page covers ranks 141 to 160.
            int offset = firstRank - 1 + pageIndex * pageSize;

            return await LoadPageAsync(offset, pageSize, pageIndex, firstRank, lastRank);
        }

        public async Task<IReadOnlyList<PlayerRankingEntry>> GetPlayersAroundMeAsync(int rangeLimit)
        {
            await InitializeAsync();

            try
            {
                var scores = await LeaderboardsService.Instance.GetPlayerRangeAsync(
                    LeaderboardId,
                    new GetPlayerRangeOptions
                    {
                        RangeLimit = Math.Max(0, rangeLimit),
                        IncludeMetadata = true
                    });

                return ConvertEntries(scores.Results);
            }
            catch (LeaderboardsException ex) when (IsMissingEntry(ex.Reason))
            {
                return Array.Empty<PlayerRankingEntry>();
            }
        }

        /// <summary>
        /// Matches are case-insensitive substrings of the resolved display name, not only exact
        /// names, and come back in leaderboard order from the top.
        /// </summary>
        public async Task<IReadOnlyList<PlayerRankingEntry>> SearchPlayerAsync(string displayName, int resultLimit)
        {
            await InitializeAsync();

            string query = displayName?.Trim() ?? string.Empty;
            if (query.Length == 0)
                return Array.Empty<PlayerRankingEntry>();

            resultLimit = Math.Max(1, resultLimit);
            var result = new List<PlayerRankingEntry>(resultLimit);
            int offset = 0;

            // Scans in batches of 100 from the top of the board. Every entry fetched before the
            // limit is reached is converted, whether or not it matches.
            while (result.Count < resultLimit)
            {
                var page = await LeaderboardsService.Instance.GetScoresAsync(
                    LeaderboardId,
                    new GetScoresOptions
                    {
                        Offset = offset,
                        Limit = 100,
                        IncludeMetadata = true
                    });

                foreach (var item in page.Results)
                {
                    var entry = ConvertEntry(item);
                    if (entry.PlayerName.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    result.Add(entry);
                    // This break ends only the foreach; the while condition then stops the outer
                    // loop.
                    if (result.Count >= resultLimit)
                        break;
                }

                offset += page.Results.Count;
                // Stops on an empty batch or once the offset passes the reported Total, so a short
                // leaderboard ends the scan before resultLimit matches exist.
                if (page.Results.Count == 0 || offset >= page.Total)
                    break;
            }

            return result;
        }

        public async Task<RankingDataPage> GetMonthlyRankingHistoryAsync(int year, int month)
        {
            await InitializeAsync();

            MonthlyRankingSnapshotData snapshot = await CloudCodeService.Instance.CallModuleEndpointAsync<MonthlyRankingSnapshotData>(
                "ArcBattleBackend",
                "GetMonthlyRankingHistory",
                new Dictionary<string, object>
                {
                    { "year", year },
                    { "month", month }
                });

            List<PlayerRankingEntry> entries = new List<PlayerRankingEntry>(snapshot?.Participants?.Count ?? 0);
            if (snapshot?.Participants != null)
            {
                for (int i = 0; i < snapshot.Participants.Count; i++)
                {
                    HistoricalMonthlyParticipantData data = snapshot.Participants[i];
                    entries.Add(new PlayerRankingEntry
                    {
                        PlayerId = data.PlayerId,
                        PlayerName = data.DisplayName,
                        Faction = data.Faction,
                        IsBot = data.IsBot,
                        GlobalRank = i + 1,
                        RankingPoints = data.Rating
                    });
                }
            }

            // The page size is at least 1, so an empty snapshot still yields a valid single page
            // with zero entries.
            return new RankingDataPage(entries, 0, Math.Max(1, entries.Count), entries.Count);
        }

        public async Task<RankingDataPage> GetYearlyRankingAsync(int year)
        {
            await InitializeAsync();

            YearlyRankingSnapshotData snapshot = await CloudCodeService.Instance.CallModuleEndpointAsync<YearlyRankingSnapshotData>(
                "ArcBattleBackend",
                "GetYearlyRanking",
                new Dictionary<string, object> { { "year", year } });

            List<PlayerRankingEntry> entries = new List<PlayerRankingEntry>(snapshot?.Participants?.Count ?? 0);
            if (snapshot?.Participants != null)
            {
                foreach (HistoricalYearlyParticipantData data in snapshot.Participants)
                {
                    entries.Add(new PlayerRankingEntry
                    {
                        PlayerId = data.PlayerId,
                        PlayerName = data.DisplayName,
                        Faction = data.Faction,
                        IsBot = data.IsBot,
                        GlobalRank = data.FinalRank,
                        RankingPoints = data.YearPoints
                    });
                }
            }

            return new RankingDataPage(entries, 0, Math.Max(1, entries.Count), entries.Count);
        }

        private async Task<RankingDataPage> LoadPageAsync(
            int offset,
            int limit,
            int pageIndex,
            int firstRank,
            int lastRank)
        {
            var page = await LeaderboardsService.Instance.GetScoresAsync(
                LeaderboardId,
                new GetScoresOptions
                {
                    Offset = offset,
                    Limit = limit,
                    IncludeMetadata = true
                });

            // int.MaxValue is the "no upper bound" marker from GetTopPlayersAsync.
            int visibleLastRank = lastRank == int.MaxValue
                ? page.Total
                : Math.Min(lastRank, page.Total);
            int totalEntries = Math.Max(0, visibleLastRank - firstRank + 1);
            // Worked example: ranks 101 to 200 with Total 150 and limit 20 give totalEntries 50
            // and maxPageIndex 49 / 20 = 2.
            int maxPageIndex = totalEntries == 0 ? 0 : (totalEntries - 1) / limit;
            // A request past the last page is clamped to the last page and fetched again, so the
            // caller gets real rows instead of an empty page; the returned pageIndex shows the
            // clamp.
            if (pageIndex > maxPageIndex)
            {
                pageIndex = maxPageIndex;
                page = await LeaderboardsService.Instance.GetScoresAsync(
                    LeaderboardId,
                    new GetScoresOptions
                    {
                        Offset = firstRank - 1 + pageIndex * limit,
                        Limit = limit,
                        IncludeMetadata = true
                    });
            }

            // Rank from the service is zero-based while lastRank is one-based, so Rank >= lastRank
            // drops entries beyond the league's last rank, such as the first entries of the next
            // league.
            page.Results?.RemoveAll(e => e.Rank >= lastRank);
            return new RankingDataPage(ConvertEntries(page.Results), pageIndex, limit, totalEntries);
        }

        private static List<PlayerRankingEntry> ConvertEntries(List<LeaderboardEntry> entries)
        {
            var result = new List<PlayerRankingEntry>(entries?.Count ?? 0);
            if (entries != null)
            {
                foreach (var entry in entries)
                    result.Add(ConvertEntry(entry));
            }

            return result;
        }

        private static PlayerRankingEntry ConvertEntry(LeaderboardEntry entry)
        {
            // A null metadata result leaves alliance, faction and flags empty or false, but the
            // entry is still converted.
            RankingMetadata metadata = ResolveMetadata(entry);
            return new PlayerRankingEntry
            {
                PlayerId = entry.PlayerId ?? string.Empty,
                PlayerName = ResolveDisplayName(entry, metadata),
                AllianceId = metadata?.alliance?.Trim() ?? string.Empty,
                AllianceName = metadata?.alliance?.Trim() ?? string.Empty,
                Faction = metadata?.faction?.Trim() ?? string.Empty,
                IsBot = string.Equals(metadata?.isBot, "true", StringComparison.OrdinalIgnoreCase),
                ShowFounderBadge = string.Equals(metadata?.founderBadge, "true", StringComparison.OrdinalIgnoreCase),
                GlobalRank = entry.Rank + 1,
                RankingPoints = Convert.ToInt64(Math.Round(entry.Score, MidpointRounding.AwayFromZero))
            };
        }

        private static RankingMetadata ResolveMetadata(LeaderboardEntry entry)
        {
            if (!string.IsNullOrWhiteSpace(entry.Metadata))
            {
                try
                {
                    // JsonUtility fills the public fields of RankingMetadata whose names match the
                    // JSON keys; other keys are ignored.
                    return JsonUtility.FromJson<RankingMetadata>(entry.Metadata);
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        private static string ResolveDisplayName(LeaderboardEntry entry, RankingMetadata metadata)
        {
            // The name from metadata wins over the leaderboard's own player name; if both are
            // blank the result is an empty string, never null.
            if (!string.IsNullOrWhiteSpace(metadata?.displayName))
                return metadata.displayName.Trim();

            return !string.IsNullOrWhiteSpace(entry.PlayerName)
                ? entry.PlayerName.Trim()
                : string.Empty;
        }

        private static bool IsMissingEntry(LeaderboardsExceptionReason reason)
        {
            // EntryNotFound, Conflict and InvalidQueryParams all count as "player has no entry"
            // for GetMyRankingAsync and GetPlayersAroundMeAsync.
            return reason == LeaderboardsExceptionReason.EntryNotFound ||
                   reason == LeaderboardsExceptionReason.Conflict ||
                   reason == LeaderboardsExceptionReason.InvalidQueryParams;
        }

        /// <summary>
        /// The fields are strings with lowercase names to match the metadata JSON keys; the flags
        /// are compared as text in ConvertEntry.
        /// </summary>
        [Serializable]
        private sealed class RankingMetadata
        {
            public string displayName;
            public string isBot;
            public string alliance;
            public string faction;
            public string founderBadge;
        }
    }
}
