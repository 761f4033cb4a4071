/*
 * Six unit abilities plus None, which is the default value.
 */
namespace ArchBattle
{
    public enum UnitAbilityType
    {
        None,
        MarkTarget,
        Fortify,
        SupportFire,
        Suppression,
        Melee,
        Shield
    }
}
