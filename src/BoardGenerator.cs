/*
 * Fills an ArchBattleModel's units, terrain, boosts and surface tiles, either with a fixed
 * standard layout or with a random layout driven by a MapConfig. GenerateRandomMap runs a fixed
 * pipeline: units and HQs, then roads, clustered terrain, smoothing, strongholds, boosts, biome
 * tiles, and finally Validate, which throws if the map breaks its rules. The order matters because
 * CanDecorate only accepts cells with no unit and TerrainType.None, so roads and units laid
 * earlier are never covered by later terrain or strongholds. Random placements write a cell and
 * its point mirror (Size-1-r, Size-1-c) together, which keeps both halves identical.
 * ApplySelectedOfficers runs separately and turns existing non-HQ units into officers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    public static class BoardGenerator
    {
        /// <summary>
        /// Pool for the random front row; Aircraft is left out because GenerateRandomMap places it
        /// separately as each side's support unit.
        /// </summary>
        private static readonly UnitType[] CombatTypes = { UnitType.Mech, UnitType.Tank, UnitType.Scout, UnitType.Artillery };
        /// <summary>
        /// Tile name pools, one per biome, from which ApplyBiomeSurface picks patch sources by
        /// index.
        /// </summary>
        private static readonly string[] IndustrialTiles = { "asterion-industrial-floor", "scrapyard", "powerplant1", "city-block" };
        private static readonly string[] WinterTiles = { "snow1", "ice-arctic", "ice-frozen" };
        private static readonly string[] RockyTiles = { "gravel1", "hill", "volcano-rock", "asterion-basalt-plain", "volcano-lava", "lavaland" };
        private static readonly string[] ForestTiles = { "forest", "gravel1" };
        private static readonly string[] SwampTiles = { "swamp", "forest" };

        /// <summary>
        /// Builds the fixed layout with hard-coded indices: column 3 is the centre, and rows 3 and
        /// 4 are the crossroads. Columns must not exceed 7, or startRow[c] throws.
        /// </summary>
        public static void GenerateStandardMap(ArchBattleModel model)
        {
            // Both players use this order in the same columns, and the array reads the same in
            // reverse, so the back rows match under reflection and under rotation.
            var startRow = new[] { UnitType.Mech, UnitType.Tank, UnitType.Scout, UnitType.Aircraft, UnitType.Scout, UnitType.Tank, UnitType.Mech };
            // For example, Rows = 8 gives rear 7, secondRank 6 and thirdRank 5, so P2 mirrors P1's
            // rows 0, 1 and 2.
            int rear = model.Rows - 1, secondRank = model.Rows - 2, thirdRank = model.Rows - 3;

            for (int c = 0; c < model.Columns; c++)
            {
                model.Board[0, c] = model.CreateUnit(Player.P1, startRow[c]);
                model.Board[rear, c] = model.CreateUnit(Player.P2, startRow[c]);
            }

            // Each HQ sits in the centre column one rank in from its back row, flanked by two
            // Soldiers in columns 2 and 4.
            model.Board[1, 3] = model.CreateUnit(Player.P1, UnitType.HQ);
            model.Board[secondRank, 3] = model.CreateUnit(Player.P2, UnitType.HQ);
            model.Board[1, 2] = model.CreateUnit(Player.P1, UnitType.Soldier);
            model.Board[1, 4] = model.CreateUnit(Player.P1, UnitType.Soldier);
            model.Board[secondRank, 2] = model.CreateUnit(Player.P2, UnitType.Soldier);
            model.Board[secondRank, 4] = model.CreateUnit(Player.P2, UnitType.Soldier);

            // Attack and Speed swap columns on P2's side, so the boosts are point-symmetric: (2,2)
            // Attack mirrors (thirdRank,4) Attack on a 7-column board.
            model.Boosts[2, 2] = BoostType.Attack;
            model.Boosts[2, 4] = BoostType.Speed;
            model.Boosts[thirdRank, 2] = BoostType.Speed;
            model.Boosts[thirdRank, 4] = BoostType.Attack;
            model.Terrain[1, 1] = model.Terrain[1, 5] = model.Terrain[secondRank, 1] = model.Terrain[secondRank, 5] = TerrainType.Forest;
            // The centre road covers (3,3) and (4,3) for now; the Stronghold assignment at the end
            // overwrites those two cells, so that line must stay last.
            for (int r = 0; r < model.Rows; r++) model.Terrain[r, 3] = TerrainType.Road;
            for (int c = 0; c < model.Columns; c++)
                if (c != 3) { model.Terrain[3, c] = TerrainType.Road; model.Terrain[4, c] = TerrainType.Road; }
            // The hills sit exactly on the four boost cells.
            model.Terrain[2, 2] = model.Terrain[2, 4] = model.Terrain[thirdRank, 2] = TerrainType.Hill;
            model.Terrain[thirdRank, 4] = TerrainType.Hill;
            model.Terrain[3, 3] = model.Terrain[4, 3] = TerrainType.Stronghold;
        }

        /// <summary>
        /// Places units and HQs first, then terrain, then boosts, and finishes by validating. It
        /// throws InvalidOperationException rather than returning a map that breaks Validate's
        /// rules.
        /// </summary>
        public static void GenerateRandomMap(ArchBattleModel model, MapConfig config)
        {
            // mid is the HQ column; for example, n = 9 gives mid 4.
            int n = model.Size, mid = n / 2;
            int unitRow = Mathf.Clamp(config.UnitSpawnRow, 0, n - 1);
            int bottomUnitRow = n - 1 - unitRow;
            // The lower clamp of 1 keeps topSupport = hqInset - 1 on the board. Example: n = 9 and
            // HqInset 2 give topHq 2, bottomHq 6, topSupport 1 and bottomSupport 7.
            int hqInset = Mathf.Clamp(config.HqInset, 1, n - 2);
            int topHq = hqInset, bottomHq = n - 1 - hqInset;
            int topSupport = hqInset - 1, bottomSupport = n - 1 - topSupport;
            // Every column except mid is a candidate for a combat unit, and shuffling gives each
            // unit a distinct random column.
            var columns = new List<int>();
            for (int c = 0; c < n; c++) if (c != mid) columns.Add(c);
            Shuffle(columns);
            // Capped at n - 1, the number of non-centre columns.
            int units = Mathf.Min(config.UnitsPerSide, columns.Count);
            for (int i = 0; i < units; i++)
            {
                int c = columns[i];
                // With rotational symmetry, P2's copy goes in the point-mirrored column; otherwise
                // it reflects straight across the middle row in the same column.
                int mirror = config.RotationalSymmetry ? n - 1 - c : c;
                // One type is drawn per pair, so both sides always receive the same unit mix.
                UnitType type = CombatTypes[UnityEngine.Random.Range(0, CombatTypes.Length)];
                model.Board[unitRow, c] = model.CreateUnit(Player.P1, type);
                model.Board[bottomUnitRow, mirror] = model.CreateUnit(Player.P2, type);
            }
            model.Board[topHq, mid] = model.CreateUnit(Player.P1, UnitType.HQ);
            model.Board[bottomHq, mid] = model.CreateUnit(Player.P2, UnitType.HQ);
            model.Board[topSupport, mid] = model.CreateUnit(Player.P1, UnitType.Aircraft);
            model.Board[bottomSupport, mid] = model.CreateUnit(Player.P2, UnitType.Aircraft);
            model.Board[topHq, mid - 1] = model.CreateUnit(Player.P1, UnitType.Soldier);
            model.Board[topHq, mid + 1] = model.CreateUnit(Player.P1, UnitType.Soldier);
            model.Board[bottomHq, mid - 1] = model.CreateUnit(Player.P2, UnitType.Soldier);
            model.Board[bottomHq, mid + 1] = model.CreateUnit(Player.P2, UnitType.Soldier);

            // Roads come first so the clustered terrain and strongholds placed next can build
            // around them. Smoothing then happens before strongholds and boosts, so it cannot
            // remove them.
            CreateTacticalRoutes(model, config.Biome, topHq);
            PlaceClusteredTerrain(model, config.TerrainPairs, config.Biome, topHq);
            SmoothTerrain(model, 2);
            PlaceStrategicStrongholds(model, config.StrongholdPairs);
            PlaceMirroredBoosts(model, config.BoostPairs);
            ApplyBiomeSurface(model, config.Biome);
            if (!Validate(model, out string invalidReason))
                throw new InvalidOperationException($"Random map generation failed validation: {invalidReason}");
        }

        /// <summary>
        /// Scans every cell once, counting HQs and rejecting any boost under a unit. It then checks
        /// legal opening moves, boost reachability and the three ground routes in that order,
        /// returning the first failure's reason.
        /// </summary>
        public static bool Validate(ArchBattleModel model, out string reason)
        {
            int p1Hqs = 0, p2Hqs = 0;
            for (int r = 0; r < model.Size; r++) for (int c = 0; c < model.Size; c++)
                {
                    var unit = model.Board[r, c];
                    // Any owner other than P1 counts toward p2Hqs.
                    if (unit != null && unit.Type == UnitType.HQ) { if (unit.Owner == Player.P1) p1Hqs++; else p2Hqs++; }
                    if (unit != null && model.Boosts[r, c] != BoostType.None) { reason = $"boost under unit at {r},{c}"; return false; }
                }
            // Zero or duplicate HQs for either side fail here.
            if (p1Hqs != 1 || p2Hqs != 1) { reason = "each player must have exactly one HQ"; return false; }
            if (!model.HasAnyLegalMove(Player.P1) || !model.HasAnyLegalMove(Player.P2)) { reason = "a player has no legal opening move"; return false; }
            if (!AllBoostsReachable(model)) { reason = "a boost is unreachable"; return false; }
            if (!HasTacticalRoutes(model)) { reason = "fewer than three usable ground routes connect both sides"; return false; }
            // On success reason is set to an empty string, never left null.
            reason = string.Empty; return true;
        }

        /// <summary>
        /// The first list goes to P1 and the second to P2.
        /// </summary>
        public static void ApplySelectedOfficers(ArchBattleModel model, IList<string> allianceOfficerIds, IList<string> dominionOfficerIds)
        {
            ApplySelectedOfficers(model, Player.P1, allianceOfficerIds);
            ApplySelectedOfficers(model, Player.P2, dominionOfficerIds);
        }

        /// <summary>
        /// Gathers the owner's non-HQ, non-officer units, scanning rows outward from that owner's
        /// own edge: row 0 for P1 and the last row for P2. Each officer id then claims one unit.
        /// </summary>
        private static void ApplySelectedOfficers(ArchBattleModel model, Player owner, IList<string> officerIds)
        {
            // A null or empty list leaves the board untouched.
            if (officerIds == null || officerIds.Count == 0) return;
            var backline = new List<UnitState>();
            int first = owner == Player.P1 ? 0 : model.Rows - 1, end = owner == Player.P1 ? model.Rows : -1, step = owner == Player.P1 ? 1 : -1;
            for (int r = first; r != end; r += step)
                for (int c = 0; c < model.Columns; c++)
                {
                    var unit = model.Board[r, c]; if (unit != null && unit.Owner == owner && unit.Type != UnitType.HQ && !unit.IsOfficer) backline.Add(unit);
                }
            foreach (string officerId in officerIds)
            {
                // Once every candidate unit has an officer, the remaining ids are ignored.
                if (backline.Count == 0) return;
                UnitType preferred = PreferredOfficerUnitType(officerId);
                int preferredIndex = backline.FindIndex(unit => unit.Type == preferred);
                if (preferredIndex < 0) preferredIndex = 0;
                var unit = backline[preferredIndex];
                unit.Type = preferred;
                unit.ApplyOfficer(OfficerCatalog.Create(officerId));
                // Removal means each unit takes at most one officer; a duplicate id in the list
                // claims a second unit.
                backline.RemoveAt(preferredIndex);
            }
        }
        /// <summary>
        /// Maps the listed officer ids to a unit type; any id not listed, including null, yields
        /// Soldier.
        /// </summary>
        private static UnitType PreferredOfficerUnitType(string officerId) =>
            officerId == "darius-kane" || officerId == "elara-voss" ? UnitType.Aircraft :
            officerId == "jarek-tal" || officerId == "kael-draven" ? UnitType.Tank :
            officerId == "lyra-sen" || officerId == "talia-rourke" ? UnitType.Scout :
            officerId == "marcus-rhen" ? UnitType.Artillery : UnitType.Soldier;
        private static void ApplyBiomeSurface(ArchBattleModel model, MapBiome biome)
        {
            // Mixed maps keep whatever tiles they already have.
            if (biome == MapBiome.Mixed) return;
            // An unrecognised biome falls back to the rocky pool.
            string[] tiles = biome switch
            {
                MapBiome.Industrial => IndustrialTiles,
                MapBiome.Winter => WinterTiles,
                MapBiome.Rocky => RockyTiles,
                MapBiome.Forest => ForestTiles,
                MapBiome.Swamp => SwampTiles,
                _ => RockyTiles
            };
            // A small symmetric field of tiny regional terrain patches gives each map
            // a distinct biome character while preserving an identical tactical layout.
            int count = Mathf.Clamp(model.Size / 3, 3, 5);
            // These three lists run in parallel; index i describes one patch centre, its tile
            // source and its rotation.
            var centres = new List<GridPos>();
            var sources = new List<int>();
            var rotations = new List<int>();
            for (int i = 0; i < count; i++)
            {
                int r = UnityEngine.Random.Range(0, model.Rows), c = UnityEngine.Random.Range(0, model.Columns);
                int source = UnityEngine.Random.Range(0, tiles.Length), rotation = UnityEngine.Random.Range(0, 4);
                centres.Add(new GridPos(r, c)); sources.Add(source); rotations.Add(rotation);
                // The mirrored centre uses the same tile turned a half rotation, so rotation 1
                // becomes 3 and 3 becomes 1.
                centres.Add(new GridPos(model.Rows - 1 - r, model.Columns - 1 - c)); sources.Add(source); rotations.Add((rotation + 2) % 4);
            }
            for (int r = 0; r < model.Rows; r++) for (int c = 0; c < model.Columns; c++)
            {
                // Roads and strongholds keep the empty tile that SetRoad or their own setup gave
                // them.
                if (model.Terrain[r, c] == TerrainType.Road || model.Terrain[r, c] == TerrainType.Stronghold) continue;
                if (model.Terrain[r, c] == TerrainType.Water)
                {
                    model.TerrainTiles[r, c] = "water1"; model.TerrainTileRotations[r, c] = 0; continue;
                }
                // Each remaining cell takes the tile of the nearest centre by squared distance.
                // With the strict less-than, a tie goes to the lower index.
                int nearest = 0, best = int.MaxValue;
                for (int i = 0; i < centres.Count; i++)
                {
                    int dr = r - centres[i].Row, dc = c - centres[i].Col, distance = dr * dr + dc * dc;
                    if (distance < best) { nearest = i; best = distance; }
                }
                model.TerrainTiles[r, c] = tiles[sources[nearest]];
                model.TerrainTileRotations[r, c] = rotations[nearest];
            }
        }

        /// <summary>
        /// Lays a full-length road down the centre column, then a wandering lane on the low-column
        /// side. Every lane cell is also written at its point mirror, which creates a matching lane
        /// on the other side. Two or three cross rows then join the lanes to the centre.
        /// </summary>
        private static void CreateTacticalRoutes(ArchBattleModel model, MapBiome biome, int topHqRow)
        {
            int mid = model.Size / 2;
            for (int r = 0; r < model.Size; r++) SetRoad(model, r, mid);
            // Example: Size 9 gives mid 4 and maxLane 2, so the lane wanders between columns 1 and
            // 2 and never reaches the centre road.
            int minLane = 1, maxLane = Mathf.Max(minLane, mid - 2);
            int laneA = Mathf.Clamp(mid / 2, minLane, maxLane), laneB = laneA;
            int previousLane = laneB;
            for (int r = 0; r < model.Size; r++)
            {
                // From row 1 on, there is a 35% chance per row to move the lane by -1, 0 or +1;
                // the integer Range excludes its upper bound of 2.
                if (r > 0 && UnityEngine.Random.value < 0.35f)
                    laneB = Mathf.Clamp(laneB + UnityEngine.Random.Range(-1, 2), minLane, maxLane);
                // Filling the span between the previous and current lane columns keeps the road
                // edge-connected when the lane shifts sideways.
                int lowerLane = Mathf.Min(previousLane, laneB), upperLane = Mathf.Max(previousLane, laneB);
                for (int c = lowerLane; c <= upperLane; c++)
                {
                    SetRoad(model, r, c);
                    SetRoad(model, model.Size - 1 - r, model.Size - 1 - c);
                }
                previousLane = laneB;
            }
            // The first cross row sits just past the top HQ, clamped into 1..mid-1. Example:
            // topHqRow 2 and Size 9 give 3, and the bottom cross row is 5.
            int topMidGap = Mathf.Clamp(topHqRow + 1, 1, mid - 1), bottomMidGap = model.Size - 1 - topMidGap;
            ConnectRoadsAcross(model, topMidGap); ConnectRoadsAcross(model, bottomMidGap);
            // Industrial maps get an extra cross road through the middle row.
            if (biome == MapBiome.Industrial) ConnectRoadsAcross(model, mid);
        }

        /// <summary>
        /// Joins every road cell in the row by paving from the leftmost to the rightmost existing
        /// road; a row with no road stays unchanged.
        /// </summary>
        private static void ConnectRoadsAcross(ArchBattleModel model, int row)
        {
            int first = -1, last = -1;
            for (int c = 0; c < model.Size; c++) if (model.Terrain[row, c] == TerrainType.Road) { if (first < 0) first = c; last = c; }
            if (first < 0) return;
            for (int c = first; c <= last; c++) SetRoad(model, row, c);
        }

        /// <summary>
        /// Clearing the tile name and rotation matters because ApplyBiomeSurface skips road cells
        /// and leaves their tiles as set here.
        /// </summary>
        private static void SetRoad(ArchBattleModel model, int row, int column)
        {
            model.Terrain[row, column] = TerrainType.Road;
            model.TerrainTiles[row, column] = string.Empty;
            model.TerrainTileRotations[row, column] = 0;
        }

        /// <summary>
        /// Splits the requested mirrored pairs across one to four clusters. Each cluster grows from
        /// a random seed through a frontier of neighbouring cells, and a fallback loop places
        /// single pairs if the clusters fall short.
        /// </summary>
        private static void PlaceClusteredTerrain(ArchBattleModel model, int pairs, MapBiome biome, int topHqRow)
        {
            int remainingPairs = pairs;
            // Example: pairs 10 gives ceil(2.5) = 3 clusters. Pairs 0 is clamped to 1 cluster, but
            // the loop does not run because remainingPairs is 0.
            int clusters = Mathf.Clamp(Mathf.CeilToInt(pairs / 4f), 1, 4);
            for (int cluster = 0; cluster < clusters && remainingPairs > 0; cluster++)
            {
                // The rest is spread evenly over the clusters still to come. With 10 pairs and 3
                // clusters the first target is 4; if 4 are placed, the next target is ceil(6/2) =
                // 3.
                int target = Mathf.CeilToInt(remainingPairs / (float)(clusters - cluster));
                // If no seed is found, this cluster's share stays in remainingPairs and raises
                // later targets.
                if (!TryFindClusterSeed(model, topHqRow, out GridPos seed)) continue;
                TerrainType terrain = RandomTerrainForBiome(biome);
                var frontier = new List<GridPos> { seed };
                int created = 0, attempts = 0;
                // The attempts cap of target × 30 ends growth when the frontier keeps offering
                // cells that cannot be used. The frontier can hold duplicates, but a cell that
                // already has terrain fails CanDecorate and is skipped.
                while (created < target && frontier.Count > 0 && attempts++ < target * 30)
                {
                    int index = UnityEngine.Random.Range(0, frontier.Count);
                    GridPos cell = frontier[index]; frontier.RemoveAt(index);
                    if (!TryPlaceTerrainPair(model, cell, terrain, topHqRow)) continue;
                    created++;
                    AddClusterNeighbours(model, cell, frontier);
                }
                remainingPairs -= created;
            }

            // Fallback: should rarely be needed, but preserves the requested count
            // when a biome/size combination has little suitable adjacency.
            int stalled = 0;
            // The cap of pairs × 50 + 50 bounds the loop, and it stops early once no seed can be
            // found.
            while (remainingPairs > 0 && stalled++ < pairs * 50 + 50)
            {
                if (!TryFindClusterSeed(model, topHqRow, out GridPos seed)) break;
                if (TryPlaceTerrainPair(model, seed, RandomTerrainForBiome(biome), topHqRow)) remainingPairs--;
            }
        }

        private static bool TryFindClusterSeed(ArchBattleModel model, int topHqRow, out GridPos seed)
        {
            for (int attempts = 0; attempts < 80; attempts++)
            {
                // Rows are drawn from 2 to Size-3 because the integer Range excludes its upper
                // bound, which keeps seeds off the two outer rows on each side.
                var candidate = new GridPos(UnityEngine.Random.Range(2, model.Size - 2), UnityEngine.Random.Range(0, model.Size));
                if (CanPlaceTerrainPair(model, candidate, topHqRow)) { seed = candidate; return true; }
            }
            seed = default; return false;
        }

        private static bool TryPlaceTerrainPair(ArchBattleModel model, GridPos cell, TerrainType terrain, int topHqRow)
        {
            if (!CanPlaceTerrainPair(model, cell, topHqRow)) return false;
            int mr = model.Size - 1 - cell.Row, mc = model.Size - 1 - cell.Col;
            model.Terrain[cell.Row, cell.Col] = terrain;
            model.Terrain[mr, mc] = terrain;
            return true;
        }

        /// <summary>
        /// A pair is placeable only if the anchor comes first in row-major order, neither cell is
        /// in a protected deployment zone, and both cells are empty of units and terrain.
        /// </summary>
        private static bool CanPlaceTerrainPair(ArchBattleModel model, GridPos cell, int topHqRow)
        {
            int mr = model.Size - 1 - cell.Row, mc = model.Size - 1 - cell.Col;
            // Example: with Size 9, (1,2) has index 11 and its mirror (7,6) has index 69, so it is
            // accepted, while (7,6) itself is rejected. On odd sizes the centre cell mirrors onto
            // itself and always fails this test.
            int firstIndex = cell.Row * model.Size + cell.Col, mirrorIndex = mr * model.Size + mc;
            if (firstIndex >= mirrorIndex) return false; // place only once, then mirror
            if (IsProtectedDeploymentCell(model, cell.Row, cell.Col, topHqRow)) return false;
            if (IsProtectedDeploymentCell(model, mr, mc, topHqRow)) return false;
            return CanDecorate(model, cell.Row, cell.Col) && CanDecorate(model, mr, mc);
        }

        private static bool IsProtectedDeploymentCell(ArchBattleModel model, int row, int column, int topHqRow)
        {
            // Protect HQ and its immediate front/support cells on either side,
            // while allowing terrain to form deliberately around the battleground.
            int topHq = topHqRow, bottomHq = model.Size - 1 - topHqRow;
            // Example: with Size 9 and topHqRow 2, rows 3 and below or 5 and above are near an HQ,
            // and columns 2 to 6 count as deployment columns.
            bool nearHq = row <= topHq + 1 || row >= bottomHq - 1;
            bool deploymentColumn = Mathf.Abs(column - model.Size / 2) <= 2;
            return nearHq && deploymentColumn;
        }

        /// <summary>
        /// Adds the four edge neighbours, limited to the same rows 2..Size-3 that seeds are drawn
        /// from.
        /// </summary>
        private static void AddClusterNeighbours(ArchBattleModel model, GridPos cell, List<GridPos> frontier)
        {
            int[] rowDirs = { -1, 1, 0, 0 }, colDirs = { 0, 0, -1, 1 };
            for (int i = 0; i < rowDirs.Length; i++)
            {
                int row = cell.Row + rowDirs[i], column = cell.Col + colDirs[i];
                if (row >= 2 && row < model.Size - 2 && column >= 0 && column < model.Size)
                    frontier.Add(new GridPos(row, column));
            }
        }

        /// <summary>
        /// Picks a terrain type for a cluster. Each ternary draws a fresh random value: in Swamp
        /// about 18% is Water, about 70% Swamp and about 12% Forest; the default gives 34% Forest
        /// and about 33% each of Hill and Swamp.
        /// </summary>
        private static TerrainType RandomTerrainForBiome(MapBiome biome) => biome switch
        {
            MapBiome.Industrial => TerrainType.Hill,
            MapBiome.Winter => UnityEngine.Random.value < 0.7f ? TerrainType.Hill : TerrainType.Swamp,
            MapBiome.Rocky => TerrainType.Hill,
            MapBiome.Forest => UnityEngine.Random.value < 0.8f ? TerrainType.Forest : TerrainType.Hill,
            MapBiome.Swamp => UnityEngine.Random.value < 0.18f ? TerrainType.Water : UnityEngine.Random.value < 0.85f ? TerrainType.Swamp : TerrainType.Forest,
            _ => UnityEngine.Random.value < 0.34f ? TerrainType.Forest : UnityEngine.Random.value < 0.5f ? TerrainType.Hill : TerrainType.Swamp
        };

        /// <summary>
        /// Runs cellular-automaton passes that remove isolated terrain. A cell with at most one
        /// same-type neighbour among its eight becomes the most common neighbouring type, or None.
        /// The rule reads a symmetric neighbourhood, so mirrored pairs stay identical.
        /// </summary>
        private static void SmoothTerrain(ArchBattleModel model, int passes)
        {
            int[] rows = { -1, -1, -1, 0, 0, 1, 1, 1 }, columns = { -1, 0, 1, -1, 1, -1, 0, 1 };
            for (int pass = 0; pass < passes; pass++)
            {
                // Results go into a copy so each pass reads only the previous pass's terrain,
                // whatever the scan order.
                var next = (TerrainType[,])model.Terrain.Clone();
                for (int r = 0; r < model.Size; r++)
                {
                    for (int c = 0; c < model.Size; c++)
                    {
                        var terrain = model.Terrain[r, c];
                        if (terrain == TerrainType.None || terrain == TerrainType.Road || terrain == TerrainType.Stronghold) continue;
                        int sameNeighbours = 0;
                        // Neighbour counts are indexed by each type's integer value.
                        var counts = new int[Enum.GetValues(typeof(TerrainType)).Length];
                        for (int i = 0; i < rows.Length; i++)
                        {
                            int nr = r + rows[i], nc = c + columns[i];
                            if (nr < 0 || nc < 0 || nr >= model.Size || nc >= model.Size) continue;
                            var neighbour = model.Terrain[nr, nc];
                            if (neighbour == terrain) sameNeighbours++;
                            if (neighbour != TerrainType.Road && neighbour != TerrainType.Stronghold) counts[(int)neighbour]++;
                        }
                        // A cell with two or more matching neighbours is kept as it is.
                        if (sameNeighbours > 1) continue;
                        // Another type wins only if it has at least two neighbours and strictly
                        // more than None has. Example: a lone Hill with five None and three Forest
                        // neighbours becomes None, because 3 is not more than 5.
                        var replacement = TerrainType.None; int best = counts[(int)TerrainType.None];
                        for (int i = 1; i < counts.Length; i++)
                            if (counts[i] >= 2 && counts[i] > best) { replacement = (TerrainType)i; best = counts[i]; }
                        next[r, c] = replacement;
                    }
                }
                // Copies the buffer back element by element into the model's own array.
                for (int r = 0; r < model.Size; r++) for (int c = 0; c < model.Size; c++) model.Terrain[r, c] = next[r, c];
            }
        }

        /// <summary>
        /// Places mirrored stronghold pairs on empty, undecorated cells that each touch a road
        /// edge-on. There is no first-index check, so the centre cell of an odd board can count as
        /// a whole pair.
        /// </summary>
        private static void PlaceStrategicStrongholds(ArchBattleModel model, int pairs)
        {
            int attempts = 0;
            // Capped at pairs × 50 + 50 draws, so fewer strongholds than requested may appear.
            for (int placed = 0; placed < pairs && attempts++ < pairs * 50 + 50;)
            {
                int row = UnityEngine.Random.Range(2, model.Size - 2), column = UnityEngine.Random.Range(0, model.Size);
                int mr = model.Size - 1 - row, mc = model.Size - 1 - column;
                bool safeAnchor = CanDecorate(model, row, column) && CanDecorate(model, mr, mc)
                    && HasAdjacentRoad(model, row, column) && HasAdjacentRoad(model, mr, mc);
                if (!safeAnchor) continue;
                model.Terrain[row, column] = TerrainType.Stronghold;
                model.Terrain[mr, mc] = TerrainType.Stronghold;
                placed++;
            }
        }

        private static bool HasAdjacentRoad(ArchBattleModel model, int row, int column)
        {
            int[] rows = { -1, 1, 0, 0 }, columns = { 0, 0, -1, 1 };
            for (int i = 0; i < rows.Length; i++)
            {
                int r = row + rows[i], c = column + columns[i];
                if (r >= 0 && c >= 0 && r < model.Size && c < model.Size && model.Terrain[r, c] == TerrainType.Road) return true;
            }
            return false;
        }

        private static void PlaceMirroredBoosts(ArchBattleModel model, int pairs)
        {
            int attempts = 0;
            // Each accepted pair needs both cells free of units, boosts and water; it gets one
            // boost type drawn from Attack through Defence inclusive, since the integer Range
            // excludes Defence + 1.
            for (int placed = 0; placed < pairs && attempts++ < pairs * 30 + 30;)
            {
                int row = UnityEngine.Random.Range(2, model.Size - 2), column = UnityEngine.Random.Range(0, model.Size);
                int mr = model.Size - 1 - row, mc = model.Size - 1 - column;
                if (model.Board[row, column] != null || model.Board[mr, mc] != null || model.Boosts[row, column] != BoostType.None
                    || model.Boosts[mr, mc] != BoostType.None || model.Terrain[row, column] == TerrainType.Water || model.Terrain[mr, mc] == TerrainType.Water) continue;
                var boost = (BoostType)UnityEngine.Random.Range((int)BoostType.Attack, (int)BoostType.Defence + 1);
                model.Boosts[row, column] = boost; model.Boosts[mr, mc] = boost; placed++;
            }
        }

        private static bool CanDecorate(ArchBattleModel model, int r, int c) => model.Board[r, c] == null && model.Terrain[r, c] == TerrainType.None;

        /// <summary>
        /// Breadth-first flood fill from every P1 unit not standing on water, through all non-water
        /// cells regardless of units. It fails if any boost cell is left unvisited.
        /// </summary>
        private static bool AllBoostsReachable(ArchBattleModel model)
        {
            var visited = new bool[model.Size, model.Size]; var queue = new Queue<GridPos>();
            for (int r = 0; r < model.Size; r++) for (int c = 0; c < model.Size; c++)
                {
                    var u = model.Board[r, c];
                    if (u != null && u.Owner == Player.P1 && model.Terrain[r, c] != TerrainType.Water) { queue.Enqueue(new GridPos(r, c)); visited[r, c] = true; }
                }
            int[] rows = { -1, 1, 0, 0 }, cols = { 0, 0, -1, 1 };
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                for (int i = 0; i < rows.Length; i++)
                {
                    int r = cell.Row + rows[i], c = cell.Col + cols[i];
                    if (r < 0 || c < 0 || r >= model.Size || c >= model.Size || visited[r, c] || model.Terrain[r, c] == TerrainType.Water) continue;
                    visited[r, c] = true; queue.Enqueue(new GridPos(r, c));
                }
            }
            for (int r = 0; r < model.Size; r++) for (int c = 0; c < model.Size; c++) if (model.Boosts[r, c] != BoostType.None && !visited[r, c]) return false;
            return true;
        }

        /// <summary>
        /// Requires a top-to-bottom vehicle path in each of three column bands. Example: Size 9
        /// gives bands 0..3, the centre column 4 alone, and 5..8.
        /// </summary>
        private static bool HasTacticalRoutes(ArchBattleModel model)
        {
            int mid = model.Size / 2;
            return HasVerticalVehicleRoute(model, 0, mid - 1)
                && HasVerticalVehicleRoute(model, mid, mid)
                && HasVerticalVehicleRoute(model, mid + 1, model.Size - 1);
        }

        /// <summary>
        /// Breadth-first search kept inside the given column band. It starts from the passable
        /// cells of row 0 and succeeds as soon as a cell in the last row is dequeued; Forest, Hill,
        /// Swamp and Water block it.
        /// </summary>
        private static bool HasVerticalVehicleRoute(ArchBattleModel model, int minColumn, int maxColumn)
        {
            var visited = new bool[model.Size, model.Size];
            var queue = new Queue<GridPos>();
            for (int c = minColumn; c <= maxColumn; c++)
                if (IsVehicleFriendly(model.Terrain[0, c])) { visited[0, c] = true; queue.Enqueue(new GridPos(0, c)); }
            int[] rows = { -1, 1, 0, 0 }, cols = { 0, 0, -1, 1 };
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                if (cell.Row == model.Size - 1) return true;
                for (int i = 0; i < rows.Length; i++)
                {
                    int r = cell.Row + rows[i], c = cell.Col + cols[i];
                    if (r < 0 || c < minColumn || r >= model.Size || c > maxColumn || visited[r, c]) continue;
                    if (!IsVehicleFriendly(model.Terrain[r, c])) continue;
                    visited[r, c] = true; queue.Enqueue(new GridPos(r, c));
                }
            }
            return false;
        }

        private static bool IsVehicleFriendly(TerrainType terrain) =>
            terrain == TerrainType.None || terrain == TerrainType.Road || terrain == TerrainType.Stronghold;

        /// <summary>
        /// Fisher-Yates shuffle; Range(0, i + 1) yields j from 0 to i, so each element can stay in
        /// place.
        /// </summary>
        private static void Shuffle(List<int> values)
        {
            for (int i = values.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (values[i], values[j]) = (values[j], values[i]);
            }
        }
    }
}
