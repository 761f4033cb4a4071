/*
 * Serializable data shapes for rankings, monthly and yearly ranking history, player profiles and
 * administrator account views. Two types also hold logic. RankingDataPage normalises paging values
 * and derives the page count. RankingHistoryPeriodRules steps a selected history year or month
 * back or forward, keeping it between EarliestYear and the last completed period. List fields
 * start as empty lists and many strings start empty, so readers need no null checks unless
 * something assigns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArchBattle
{
    [Serializable]
    public sealed class PlayerRankingEntry
    {
        public string PlayerId = string.Empty;
        public string PlayerName = string.Empty;
        public string Faction = string.Empty;
        public int GlobalRank;
        public long RankingPoints;
        public string AllianceId = string.Empty;
        public string AllianceName = string.Empty;
        public bool IsBot;
        public bool ShowFounderBadge;

        /// <summary>
        /// A rank of 0 or less means the player has no placement.
        /// </summary>
        public bool IsPlaced => GlobalRank > 0;
        /// <summary>
        /// Recomputed from GlobalRank on each read, so it always agrees with the rank.
        /// </summary>
        public PlayerLeague League => PlayerLeagueRules.GetLeagueForRank(GlobalRank);
    }

    public sealed class RankingDataPage
    {
        public readonly List<PlayerRankingEntry> Entries;
        public readonly int PageIndex;
        public readonly int PageSize;
        public readonly int TotalEntries;

        public RankingDataPage(
            List<PlayerRankingEntry> entries,
            int pageIndex,
            int pageSize,
            int totalEntries)
        {
            // A null list becomes an empty one, so Entries is never null.
            Entries = entries ?? new List<PlayerRankingEntry>();
            PageIndex = pageIndex;
            // The page size is at least 1, which keeps the division in TotalPages from dividing by
            // zero. PageIndex is kept as given.
            PageSize = Math.Max(1, pageSize);
            // Negative totals count as 0.
            TotalEntries = Math.Max(0, totalEntries);
        }

        /// <summary>
        /// Rounds up: 45 entries at 20 per page give (45 + 19) / 20 = 3 pages. Zero entries still
        /// report 1 page.
        /// </summary>
        public int TotalPages => Math.Max(1, (TotalEntries + PageSize - 1) / PageSize);
    }

    public sealed class RankingSearchEntryData
    {
        public string PlayerId { get; set; }
        public string DisplayName { get; set; }
        public int GlobalRank { get; set; }
        public long RankingPoints { get; set; }
        public string Alliance { get; set; }
        public bool IsBot { get; set; }
    }

    [Serializable]
    public sealed class HistoricalMonthlyParticipantData
    {
        public string PlayerId = string.Empty;
        public string DisplayName = string.Empty;
        public bool IsBot;
        public long Rating;
        public int Wins;
        public int Losses;
        public int Matches;
        public double WinRate;
        public string Faction = string.Empty;
    }

    [Serializable]
    public sealed class MonthlyRankingSnapshotData
    {
        public int Year;
        public int Month;
        public DateTime? FinalizedAt { get; set; }
        public string FinalizeEventId = string.Empty;
        public string Status = string.Empty;
        public HistoricalMonthlyParticipantData BestHelion;
        public HistoricalMonthlyParticipantData BestDominion;
        public List<HistoricalMonthlyParticipantData> Participants =
            new List<HistoricalMonthlyParticipantData>();
        public List<HistoricalMonthlyParticipantData> TopThree =
            new List<HistoricalMonthlyParticipantData>();
        public List<AllianceRankingEntryData> Alliances =
            new List<AllianceRankingEntryData>();
    }

    [Serializable]
    public sealed class HistoricalYearlyParticipantData
    {
        public string PlayerId = string.Empty;
        public string DisplayName = string.Empty;
        public bool IsBot;
        public int YearPoints;
        public int MonthlyWins;
        public int TopThreeCount;
        public int CountedMonths;
        public int TotalWins;
        public int TotalLosses;
        public int TotalMatches;
        public double AggregatedWinRate;
        public double AverageMonthlyRating;
        public int FinalRank;
        public string Faction = string.Empty;
    }

    [Serializable]
    public sealed class YearlyRankingSnapshotData
    {
        public int Year;
        public DateTime? FinalizedAt { get; set; }
        public string Status = string.Empty;
        public string FinalizeEventId = string.Empty;
        public HistoricalYearlyParticipantData BestHelion;
        public HistoricalYearlyParticipantData BestDominion;
        public List<HistoricalYearlyParticipantData> Participants =
            new List<HistoricalYearlyParticipantData>();
        public List<HistoricalYearlyParticipantData> TopThree =
            new List<HistoricalYearlyParticipantData>();
        public List<AllianceRankingEntryData> Alliances =
            new List<AllianceRankingEntryData>();
    }

    [Serializable]
    public sealed class PlayerProfileData
    {
        public string PlayerId = string.Empty;
        public string DisplayName = string.Empty;
        public string CommanderProfileId = string.Empty;
        public AllianceData Alliance;
        public bool ShowFounderBadge;
        public string Bio = string.Empty;
        public List<string> Tags = new List<string>();
        public List<PlayerAwardData> Awards = new List<PlayerAwardData>();
        public List<string> SelectedPrestigeTitleIds = new List<string>();
        public List<PlayerAwardPeriodData> AwardPeriods = new List<PlayerAwardPeriodData>();
        public List<string> UnlockedRewardIds = new List<string>();
        public string ArmyColorsJson = string.Empty;
        public int BirthMonth;
        public int BirthYear;
    }

    [Serializable]
    public sealed class AdminPlayerAccountStatusData
    {
        public string PlayerId = string.Empty;
        public bool IsPermanentlyBanned;
        public DateTime? BanExpiresAtUtc { get; set; }
        public bool ExemptFromAutomaticCleanup;
        public DateTime? LastSeenAtUtc { get; set; }
        public DateTime? DeletionMarkedAtUtc { get; set; }
        public bool IsSuperAdministrator;
        public bool IsModerator;
        public bool CanDelete;
        public bool CanBan;
        public bool CanManageModerator;
        public bool CanManageRewards;
        public List<string> RewardIds = new List<string>();
    }

    [Serializable]
    public sealed class KickstarterCreditsData
    {
        public List<string> Names = new List<string>();
    }

    [Serializable]
    public sealed class AccountDeletionResultData
    {
        public string PlayerId;
        public int ChatMessageCopiesDeleted;
        public int MatchRecordsDeleted;
        public int MonthlyRankingEntriesDeleted;
        public int YearlyRankingEntriesDeleted;
        public int BugReportsDeleted;
        public bool SharedDataVerifiedDeleted;
        public bool AuthenticationDeleted;
    }

    [Serializable]
    public sealed class AdminPlayerAccountPageData
    {
        public int PageIndex;
        public int PageSize;
        public int TotalCount;
        public int TotalPages;
        public List<AdminPlayerAccountListEntryData> Accounts =
            new List<AdminPlayerAccountListEntryData>();
    }

    [Serializable]
    public sealed class AdminPlayerAccountListEntryData
    {
        public string PlayerId;
        public string DisplayName;
        public DateTime LastSeenAtUtc;
        public DateTime? DeletionMarkedAtUtc { get; set; }
        public DateTime? DeletionDueAtUtc { get; set; }
        public bool IsPermanentlyBanned;
        public DateTime? BanExpiresAtUtc { get; set; }
        public bool IsModerator;
        public bool IsSuperAdministrator;
        public bool ExemptFromAutomaticCleanup;
    }

    public static class RankingHistoryPeriodRules
    {
        /// <summary>
        /// The lowest year either method will move to.
        /// </summary>
        public const int EarliestYear = 2000;

        /// <summary>
        /// Moves the selected year by exactly one, keeping the month unless it would pass the last
        /// completed month. When the move is refused, the method returns false and leaves the
        /// outputs equal to the inputs.
        /// </summary>
        public static bool TryShiftYear(
            RankingPeriod period,
            int year,
            int month,
            int delta,
            DateTime utcNow,
            out int shiftedYear,
            out int shiftedMonth)
        {
            shiftedYear = year;
            shiftedMonth = month;
            // The Current period has no year to step, and only deltas of -1 and +1 are allowed.
            if (period == RankingPeriod.Current ||
                month < 1 ||
                month > 12 ||
                delta < -1 ||
                delta > 1 ||
                delta == 0)
            {
                return false;
            }

            // The first day of the month before utcNow's month, which is the last completed month.
            DateTime previousMonth = new DateTime(
                    utcNow.Year,
                    utcNow.Month,
                    1,
                    0,
                    0,
                    0,
                    DateTimeKind.Utc).AddMonths(-1);
            // Month history may reach the year of the last completed month, while year history
            // stops at the last completed year. In January the previous month lies in the prior
            // year, so both limits are then last year.
            int completedYearLimit = period == RankingPeriod.Month
                ? previousMonth.Year
                : utcNow.Year - 1;
            // The sum is taken as a long so that a year near int.MaxValue or int.MinValue cannot
            // overflow before the range check.
            long candidate = (long)year + delta;
            if (candidate < EarliestYear || candidate > completedYearLimit)
            {
                return false;
            }

            shiftedYear = (int)candidate;
            if (period == RankingPeriod.Month &&
                shiftedYear == previousMonth.Year)
            {
                // Landing in the year of the last completed month can overshoot it. With utcNow in
                // March and month 11 selected, moving forward into this year clamps the month to
                // 2.
                shiftedMonth = Math.Min(month, previousMonth.Month);
            }
            return true;
        }

        /// <summary>
        /// Moves a year and month by exactly one month, stepping across year boundaries, between
        /// January of EarliestYear and the last completed month. When the move is refused, the
        /// method returns false with the outputs equal to the inputs.
        /// </summary>
        public static bool TryShiftMonth(
            int year,
            int month,
            int delta,
            DateTime utcNow,
            out int shiftedYear,
            out int shiftedMonth)
        {
            shiftedYear = year;
            shiftedMonth = month;
            // The year bounds keep the DateTime built below from throwing, and only deltas of -1
            // and +1 are allowed.
            if (year < EarliestYear ||
                year > DateTime.MaxValue.Year ||
                month < 1 ||
                month > 12 ||
                delta < -1 ||
                delta > 1 ||
                delta == 0)
            {
                return false;
            }

            DateTime selectedMonth = new DateTime(
                year,
                month,
                1,
                0,
                0,
                0,
                DateTimeKind.Utc);
            DateTime minimumMonth = new DateTime(
                EarliestYear,
                1,
                1,
                0,
                0,
                0,
                DateTimeKind.Utc);
            DateTime maximumMonth = new DateTime(
                    utcNow.Year,
                    utcNow.Month,
                    1,
                    0,
                    0,
                    0,
                    DateTimeKind.Utc).AddMonths(-1);
            // Refuses to step back from the earliest month or forward from the last completed
            // month.
            if ((delta < 0 && selectedMonth <= minimumMonth) ||
                (delta > 0 && selectedMonth >= maximumMonth))
            {
                return false;
            }

            // AddMonths rolls the year over: month 12 with delta +1 gives month 1 of the next
            // year.
            DateTime shifted = selectedMonth.AddMonths(delta);
            // Catches selections that already lay outside the range, such as one beyond the last
            // completed month that is stepped back by one but is still beyond it.
            if (shifted < minimumMonth || shifted > maximumMonth)
            {
                return false;
            }

            shiftedYear = shifted.Year;
            shiftedMonth = shifted.Month;
            return true;
        }
    }
}
