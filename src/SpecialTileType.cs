/*
 * Nine special tile kinds plus None, which is the default and means no special kind.
 */
namespace ArchBattle
{
    public enum SpecialTileType
    {
        None,
        Industrial,
        LandingZone,
        ArcObjective,
        VictoryGoal,
        JumpGate,
        SupplyCrate,
        Recruitment,
        Factory,
        Hospital
    }
}
