/*
 * Holds the settings for generating a board as an editor asset. RuntimeStandard and RuntimeRandom
 * build in-memory instances instead. Min attributes limit values only in the inspector, not the
 * values these factories assign.
 */
using UnityEngine;

namespace ArchBattle
{
    [CreateAssetMenu(menuName = "ArchBattle/Map Config", fileName = "MapConfig")]
    public sealed class MapConfig : ScriptableObject
    {
        [Min(7)] public int BoardSize = 7;
        [Min(1)] public int HqInset = 1;
        [Min(1)] public int UnitSpawnRow;
        [Min(1)] public int UnitsPerSide = 6;
        public MapBiome Biome;
        [Min(0)] public int TerrainPairs = 7;
        [Min(0)] public int StrongholdPairs = 2;
        [Min(0)] public int BoostPairs = 3;
        public bool RotationalSymmetry = true;

        public static MapConfig RuntimeStandard()
        {
            MapConfig map = CreateInstance<MapConfig>();
            map.name = "StandardMapConfig (Runtime)";
            map.BoardSize = 7;
            map.UnitsPerSide = 6;
            return map;
        }

        public static MapConfig RuntimeRandom(int boardSize = 11, MapBiome biome = MapBiome.Mixed)
        {
            MapConfig map = CreateInstance<MapConfig>();
            map.name = "RandomMapConfig (Runtime)";
            // "| 1" forces an odd size before clamping to 7–15: 10 becomes 11, and 16 becomes 17
            // and then 15.
            map.BoardSize = Mathf.Clamp(boardSize | 1, 7, 15);
            // Size 11 gives 9 units, and size 7 gives 5.
            map.UnitsPerSide = Mathf.Clamp(map.BoardSize - 2, 5, 9);
            // Size 11 gives 12 terrain pairs, 2 stronghold pairs and 3 boost pairs.
            map.TerrainPairs = Mathf.Max(7, map.BoardSize + 1);
            map.StrongholdPairs = Mathf.Max(1, map.BoardSize / 5);
            map.BoostPairs = Mathf.Max(2, map.BoardSize / 3);
            map.Biome = biome;
            return map;
        }
    }
}
