/*
 * Data shapes for ranked play: the reply to a direct challenge, the result of a finished match,
 * and the replies to reporting a match result and a match start.
 */
using System;

namespace ArchBattle
{
    public sealed class DirectChallengeResponse
    {
        public string Status { get; set; }
        public string ChallengeId { get; set; }
        public string ChallengerPlayerId { get; set; }
        public string ChallengerName { get; set; }
        public int ChallengerRank { get; set; }
        public string ChallengerLeague { get; set; }
        public string ChallengerAlliance { get; set; }
        public string TargetPlayerId { get; set; }
        public string TargetName { get; set; }
        public string JoinCode { get; set; }
        public int RankedMatchesRemainingToday { get; set; }
        public bool ArenaCombatAllowed { get; set; }
    }

    [Serializable]
    public sealed class ArcBattleMatchResult
    {
        public string MatchId;
        public string Player1Id;
        public string Player2Id;
        public string WinnerPlayerId;
        public string LoserPlayerId;
        /// <summary>
        /// The completion time is carried as a string, not as a DateTime.
        /// </summary>
        public string CompletedAtUtc;
    }

    public sealed class ArcBattleMatchResultResponse
    {
        public string Status { get; set; }
        public string MatchId { get; set; }
        public bool Processed { get; set; }
        /// <summary>
        /// Nullable scores let a reply carry no score instead of 0.
        /// </summary>
        public long? OldWinnerScore { get; set; }
        public long? NewWinnerScore { get; set; }
        public long? OldLoserScore { get; set; }
        public long? NewLoserScore { get; set; }
    }

    public sealed class ArcBattleMatchStartedResponse
    {
        public string Status { get; set; }
        public string MatchId { get; set; }
        public bool MatchStarted { get; set; }
        /// <summary>
        /// Whether this match counts for ranking, alongside the number of ranked matches still
        /// allowed today.
        /// </summary>
        public bool RankedEligible { get; set; }
        public int RankedMatchesRemainingToday { get; set; }
    }
}
