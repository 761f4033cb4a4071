/*
 * Serializable record that ties an award id to an optional season and an optional year and month.
 */
using System;

namespace ArchBattle
{
    [Serializable]
    public sealed class PlayerAwardPeriodData
    {
        public string AwardId = string.Empty;
        public string SeasonId;
        public int? Year { get; set; }
        public int? Month { get; set; }
    }
}
