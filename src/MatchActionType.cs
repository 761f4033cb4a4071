/*
 * Names eleven match action kinds; their numeric values follow declaration order starting at zero.
 */
namespace ArchBattle
{
    public enum MatchActionType
    {
        MoveUnit,
        StrategicAttack,
        OfficerAbility,
        QueueFactory,
        CancelFactory,
        EndTurn,
        UnloadAircraft,
        TravelThroughGate,
        RemoveNyxGhost,
        BeginArenaCombat,
        UnitAbility
    }
}
