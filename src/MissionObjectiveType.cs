/*
 * Six mission objective categories; the default value is Goal.
 */
namespace ArchBattle
{
    public enum MissionObjectiveType
    {
        Goal,
        Hold,
        Rescue,
        Landing,
        Support,
        Priority
    }
}
