/*
 * Declares asynchronous ranking queries: the caller's own entry, top lists, league pages, nearby
 * players, name search, and monthly or yearly history. A flag tells whether global name search is
 * supported.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ArchBattle
{
    public interface IRankingService
    {
        bool SupportsGlobalNameSearch { get; }

        Task InitializeAsync();
        Task<PlayerRankingEntry> GetMyRankingAsync();
        Task<RankingDataPage> GetTopPlayersAsync(int limit);
        Task<RankingDataPage> GetRankingPageAsync(PlayerLeague league, int pageIndex, int pageSize);
        Task<IReadOnlyList<PlayerRankingEntry>> GetPlayersAroundMeAsync(int rangeLimit);
        Task<IReadOnlyList<PlayerRankingEntry>> SearchPlayerAsync(string displayName, int resultLimit);
        Task<RankingDataPage> GetMonthlyRankingHistoryAsync(int year, int month);
        Task<RankingDataPage> GetYearlyRankingAsync(int year);
    }
}
