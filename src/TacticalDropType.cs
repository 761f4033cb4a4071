/*
 * Four tactical drop kinds plus None, which is the default value.
 */
namespace ArchBattle
{
    public enum TacticalDropType
    {
        None,
        Ammo,
        Healing,
        Shield,
        Supply
    }
}
