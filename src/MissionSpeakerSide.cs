/*
 * Two speaker sides, Alliance and Dominion; Alliance is the default value.
 */
namespace ArchBattle
{
    public enum MissionSpeakerSide
    {
        Alliance,
        Dominion
    }
}
