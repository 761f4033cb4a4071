/*
 * League tiers and ranking periods; the two enums default to Gold and Current.
 */
namespace ArchBattle
{
    public enum PlayerLeague { Gold, Silver, Bronze, OutsideLeagues }
    public enum RankingPeriod { Current, Month, Year }
}
