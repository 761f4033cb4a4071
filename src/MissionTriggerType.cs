/*
 * Ten mission trigger events, from mission start through victory or defeat; the default value is
 * MissionStart.
 */
namespace ArchBattle
{
    public enum MissionTriggerType
    {
        MissionStart,
        ObjectiveActivated,
        ObjectiveCompleted,
        ObjectiveFailed,
        RoundReached,
        ReinforcementAppeared,
        EnemyWaveAppeared,
        EventTriggered,
        MissionVictory,
        MissionDefeat
    }
}
