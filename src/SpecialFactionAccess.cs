/*
 * Three access settings, for both players or for one; Both is the default.
 */
namespace ArchBattle
{
    public enum SpecialFactionAccess
    {
        Both,
        Player1,
        Player2
    }
}
