/*
 * Maps a global rank to a league, and a league back to its rank range. Gold covers ranks 1 to
 * 1000, Silver 1001 to 5000 and Bronze 5001 to 10000; everything else is outside the leagues.
 */
namespace ArchBattle
{
    public static class PlayerLeagueRules
    {
        public static PlayerLeague GetLeagueForRank(int globalRank)
        {
            // A rank of 0 or below means the player is not placed.
            if (globalRank < 1)
            {
                return PlayerLeague.OutsideLeagues;
            }

            // Each check relies on the one before it: rank 3000 fails the Gold check and stops at
            // Silver.
            if (globalRank <= 1000)
            {
                return PlayerLeague.Gold;
            }

            if (globalRank <= 5000)
            {
                return PlayerLeague.Silver;
            }

            if (globalRank <= 10000)
            {
                return PlayerLeague.Bronze;
            }

            return PlayerLeague.OutsideLeagues;
        }

        public static void GetRankRange(PlayerLeague league, out int firstRank, out int lastRank)
        {
            switch (league)
            {
                case PlayerLeague.Gold:
                    firstRank = 1;
                    lastRank = 1000;
                    break;
                case PlayerLeague.Silver:
                    firstRank = 1001;
                    lastRank = 5000;
                    break;
                case PlayerLeague.Bronze:
                    firstRank = 5001;
                    lastRank = 10000;
                    break;
                // Any other league, OutsideLeagues included, gets the range that starts right
                // after Bronze and runs to int.MaxValue.
                default:
                    firstRank = 10001;
                    lastRank = int.MaxValue;
                    break;
            }
        }
    }
}
