/*
 * Declares the asynchronous contract for reporting match events to a backend. Start confirmation
 * and presence reports share one response type. Forfeit, disconnect-win and validation submissions
 * share a result type. Fallback matches use a third type.
 */
using System.Threading.Tasks;
using Unity.Netcode;

namespace ArchBattle
{
    public interface IArcBattleMatchResultBackend
    {
        Task<ArcBattleMatchStartedResponse> ConfirmMatchStartedAsync(string matchId, string player1Id, string player2Id);
        Task<ArcBattleMatchStartedResponse> ReportMatchPresenceAsync(string matchId, string player1Id, string player2Id);
        Task<ArcBattleMatchResultResponse> SubmitForfeitAsync(string matchId, string player1Id, string player2Id);
        /// <summary>
        /// Unlike the other submissions, a disconnect win also names the player who disconnected.
        /// </summary>
        Task<ArcBattleMatchResultResponse> SubmitDisconnectWinAsync(string matchId, string player1Id, string player2Id, string disconnectedPlayerId);
        Task<ArcBattleMatchResultResponse> SubmitForServerValidationAsync(ArcBattleMatchResult result);
        Task<ArcBattleFallbackMatchResponse> CreateFallbackMatchAsync();
        /// <summary>
        /// The fallback result takes only a match id and a win flag, with no player ids.
        /// </summary>
        Task<ArcBattleFallbackMatchResponse> SubmitFallbackResultAsync(string matchId, bool playerWon);    
    }
}
