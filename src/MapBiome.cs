/*
 * Six map biome choices; a default MapBiome value is Mixed.
 */
namespace ArchBattle {
    public enum MapBiome { Mixed, Industrial, Winter, Rocky, Forest, Swamp }
}
