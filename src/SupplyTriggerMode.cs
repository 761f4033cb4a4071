/*
 * Two supply trigger modes, on enter or on approach; OnEnter is the default.
 */
namespace ArchBattle
{
    public enum SupplyTriggerMode
    {
        OnEnter,
        OnApproach
    }
}
