/*
 * Two officer defeat outcomes; Destroyed is the default value.
 */
namespace ArchBattle
{
    public enum OfficerDefeatMode
    {
        Destroyed,
        Retreat
    }
}
