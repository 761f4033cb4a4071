/*
 * Six terrain kinds plus None, which is the default value.
 */
namespace ArchBattle
{
    public enum TerrainType
    {
        None,
        Road,
        Forest,
        Hill,
        Swamp,
        Stronghold,
        Water
    }
}
