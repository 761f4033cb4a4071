/*
 * Six objective logic modes; an unset value defaults to InstantVictory.
 */
namespace ArchBattle
{
    public enum MissionObjectiveLogic
    {
        InstantVictory,
        Reach,
        Hold,
        Capture,
        Evacuate,
        Defend
    }
}
