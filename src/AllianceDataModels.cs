/*
 * Plain serializable records for alliances, their members, ranking rows, join applications and
 * invitations; AllianceDataSource fills its caches with these from backend responses. Most text
 * fields default to empty strings, so a freshly built record has no null text.
 */
using System;

namespace ArchBattle
{
    [Serializable]
    public sealed class AllianceMemberData
    {
        public string PlayerId = string.Empty;
        public string PlayerName = string.Empty;
        public AllianceMemberRole Role = AllianceMemberRole.Member;
        public long Power;
        public bool IsBot;
    }

    [Serializable]
    public sealed class AllianceData
    {
        public string AllianceId = string.Empty;
        public string Name = string.Empty;
        public string Tag = string.Empty;
        public AllianceFaction Faction;
        public string Description = string.Empty;
        public string MessageToAll = string.Empty;
        public string EmblemId = string.Empty;
        public int MemberCount;
        /// <summary>
        /// The default of 40 applies only to instances built locally; a deserialized backend value
        /// replaces it.
        /// </summary>
        public int MaxMembers = 40;
        public long Power;
        public string LeaderPlayerId = string.Empty;
        public string LeaderName = string.Empty;
        public AllianceRecruitmentStatus RecruitmentStatus;
        public bool AllowBots;
        public int MaxBots;
        /// <summary>
        /// The two timestamps stay at DateTime.MinValue unless they are set or deserialized.
        /// </summary>
        public DateTime CreatedAt;
        public DateTime IdentityChangedAt;
        public int MinimumRank;
        public long MinimumPower;
    }

    /// <summary>
    /// Unlike the other records, this ranking row is not sealed, and its string fields have no
    /// defaults, so they may be null.
    /// </summary>
    [Serializable]
    public class AllianceRankingEntryData
    {
        public string AllianceId;
        public string Name;
        public string Tag;
        public string EmblemId;
        public AllianceFaction Faction;
        public int MemberCount;
        public long Power;
        public int Rank;
        public int YearPoints;
        public int MonthlyWins;
        public int CountedMonths;
    }

    [Serializable]
    public sealed class AllianceApplicationData
    {
        public string AllianceId = string.Empty;
        public string PlayerId = string.Empty;
        public string PlayerName = string.Empty;
        public long Power;
        /// <summary>
        /// CreatedAt is DateTime.MinValue unless the backend supplies it.
        /// </summary>
        public DateTime CreatedAt;
        public bool IsBot;
    }

    [Serializable]
    public sealed class AllianceInvitationData
    {
        public string AllianceId = string.Empty;
        public string AllianceName = string.Empty;
        public string PlayerId = string.Empty;
        public string PlayerName = string.Empty;
        public long Power;
        public DateTime CreatedAt;
    }
}
