/*
 * Identifies one of two players; default(Player) is P1, with value zero.
 */
namespace ArchBattle
{
    public enum Player { P1, P2 }
}
