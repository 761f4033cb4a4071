/*
 * Holds the full rules state of a two-player grid battle: per-cell arrays for units, terrain,
 * boosts, special tiles, drops, factory orders and objective progress, plus turn, round and
 * officer bookkeeping. Every rebuild path reallocates all arrays at Size by Size, while loops walk
 * only Rows by Columns. Actions are checked by Can, IsValid and IsLegal methods and applied by the
 * matching Try or Resolve method. EndTurn then runs production, auras, officer timings and round
 * specials in a fixed order. Unit ids and an action sequence number align networked copies,
 * snapshots carry the whole state, and a scoring section ranks moves for the AI side.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleModel
    {
        /// <summary>
        /// Size is the side length of every per-cell array, while Rows and Columns bound the
        /// playable area and never exceed it. On the standard map the arrays are 8 by 8 but only 7
        /// columns are used, so the last column of each array stays untouched.
        /// </summary>
        public int Size { get; private set; } = 8;
        public int Rows { get; private set; } = 8;
        public int Columns { get; private set; } = 7;
        /// <summary>
        /// Dimensions used by the standard map and by ClearMatch. NewGame also treats StandardSize
        /// as the smallest side a random map may have.
        /// </summary>
        public const int StandardRows = 8;
        public const int StandardColumns = 7;
        public const int StandardSize = 8;
        /// <summary>
        /// Per-cell state, all indexed [row, column]. A null Board entry is an empty cell. Every
        /// array is replaced together whenever the battlefield is rebuilt, so a reference taken
        /// from one of these properties goes stale after NewGame, NewScenario, NewCustomMap,
        /// ClearMatch or RestoreState.
        /// </summary>
        public UnitState[,] Board { get; private set; } = new UnitState[8, 8];
        public TerrainType[,] Terrain { get; private set; } = new TerrainType[8, 8];
        /// <summary>
        /// Visual tile name and rotation per cell. The snapshot methods copy them as they are.
        /// </summary>
        public string[,] TerrainTiles { get; private set; } = new string[8, 8];
        public int[,] TerrainTileRotations { get; private set; } = new int[8, 8];
        /// <summary>
        /// A unit standing on a boost tile raises that stat for its whole side, one point per
        /// occupied tile; see TeamBoostCount.
        /// </summary>
        public BoostType[,] Boosts { get; private set; } = new BoostType[8, 8];
        public SpecialTileType[,] Specials { get; private set; } = new SpecialTileType[8, 8];
        /// <summary>
        /// A landed drop waiting to be collected and the round it landed. TryCollectTacticalDrop
        /// resets both when the drop is taken.
        /// </summary>
        public TacticalDropType[,] TacticalDrops { get; private set; } = new TacticalDropType[8, 8];
        public int[,] TacticalDropSpawnRounds { get; private set; } = new int[8, 8];
        /// <summary>
        /// Unit types that TrySpawnTacticalSupply picks from with equal chance. The HQ is not among
        /// them.
        /// </summary>
        private static readonly UnitType[] TacticalSupplyUnitTypes =
        {
            UnitType.Mech, UnitType.Tank, UnitType.Scout, UnitType.Artillery,
            UnitType.Aircraft, UnitType.Soldier
        };
        /// <summary>
        /// A null settings entry stands for default settings, because GetSpecialSettings creates
        /// them on first access. SpecialUses counts how often TryConsumeSpecialUse charged the tile
        /// against its UsageLimit.
        /// </summary>
        public SpecialTileSettings[,] SpecialSettings { get; private set; } = new SpecialTileSettings[8, 8];
        public int[,] SpecialUses { get; private set; } = new int[8, 8];
        /// <summary>
        /// At most one pending order exists per factory tile. FactoryTurnsRemaining counts down at
        /// the start of the order owner's turns. TryCancelFactory clears only the flag and the
        /// counter, so the unit and owner values of a cancelled order stay behind.
        /// </summary>
        public bool[,] FactoryHasOrder { get; private set; } = new bool[8, 8];
        public UnitType[,] FactoryOrderUnit { get; private set; } = new UnitType[8, 8];
        public Player[,] FactoryOrderOwner { get; private set; } = new Player[8, 8];
        public int[,] FactoryTurnsRemaining { get; private set; } = new int[8, 8];
        // Synchronized per-tile progress for timed or repeated objectives.
        public int[,] ObjectiveProgressP1 { get; private set; } = new int[8, 8];
        /// <summary>
        /// Each side has its own progress and completion grid, so both can work on the same
        /// objective tile at once. CheckSpecialVictory picks the grid by player.
        /// </summary>
        public int[,] ObjectiveProgressP2 { get; private set; } = new int[8, 8];
        public bool[,] ObjectiveCompletedP1 { get; private set; } = new bool[8, 8];
        public bool[,] ObjectiveCompletedP2 { get; private set; } = new bool[8, 8];
        /// <summary>
        /// Order matters: drop, spawn and path searches try row-1, column+1, row+1, column-1 in
        /// this order and take the first cell that fits.
        /// </summary>
        private static readonly GridPos[] CardinalDirections =
        {
            new GridPos(-1, 0), new GridPos(0, 1), new GridPos(1, 0), new GridPos(0, -1)
        };
        /// <summary>
        /// Round starts at 1 and rises only when the turn passes back to P1 in EndTurn, so one
        /// round is one turn of each side.
        /// </summary>
        public Player Turn { get; private set; }
        public bool GameOver { get; private set; }
        public int Round { get; private set; } = 1;
        /// <summary>
        /// Message describing how the match ended; it stays empty while the game runs.
        /// </summary>
        public string Result { get; private set; } = "";
        /// <summary>
        /// NextUnitId is the id the next created unit receives, and NextActionSequence is the only
        /// sequence number TryConfirmActionSequence accepts. Both restart at 1 whenever the
        /// battlefield is rebuilt.
        /// </summary>
        public int NextUnitId { get; private set; } = 1;
        public long NextActionSequence { get; private set; } = 1;
        // A unit ability is a full action. The marker belongs to the current turn and
        // is cleared in the authoritative state whenever the active player changes.
        public bool UnitAbilityUsedThisTurn { get; private set; }
        /// <summary>
        /// Id of the unit that used this turn's ability, or 0 while none has. IsLegal refuses moves
        /// of that unit for the rest of the turn.
        /// </summary>
        public int UnitAbilityActorId { get; private set; }
        /// <summary>
        /// When true, IsLegal and the Kael blitz compare a path cost around units and water with
        /// the range. When false, only straight-line distance and the destination's terrain count.
        /// </summary>
        public bool UsesPathMovement { get; private set; }
        /// <summary>
        /// Switches the three-round drop cycle in ResolveRoundSpecials. Every rebuild turns it off,
        /// so it stays off until it is set again.
        /// </summary>
        public bool TacticalDropsEnabled { get; set; }
        /// <summary>
        /// The announced next drop. Position and type only mean something while
        /// HasPendingTacticalDrop is true; ClearPendingTacticalDrop resets all three together.
        /// </summary>
        public bool HasPendingTacticalDrop { get; private set; }
        public GridPos PendingTacticalDropPosition { get; private set; }
        public TacticalDropType PendingTacticalDropType { get; private set; }
        // Objective the AI side steers toward.
        public GridPos? AiObjective { get; private set; }

        /// <summary>
        /// Builds a fresh match from a map config. An explicit config wins, otherwise a resource
        /// asset is loaded, and if that is missing a config is built at runtime. Arrays are
        /// allocated before the generator runs because the generator writes into them. Turn, round,
        /// result and flags are reset after generation.
        /// </summary>
        public void NewGame(bool randomMap, MapConfig mapConfig = null)
        {
            // Officer bookkeeping and network counters are reset first, so any unit created
            // through CreateUnit during generation receives ids from 1 upward.
            ResetOfficerTimings();
            ResetNetworkIdentity();
            MapConfig config = mapConfig != null
                ? mapConfig
                : Resources.Load<MapConfig>(randomMap ? "Data/RandomMapConfig" : "Data/StandardMapConfig");
            if (config == null)
            {
                config = randomMap ? MapConfig.RuntimeRandom(11, MapBiome.Mixed) : MapConfig.RuntimeStandard();
            }

            // Random maps are square with a side of at least StandardSize. Example: a config with
            // BoardSize 6 still gives an 8 by 8 board, one with 12 gives 12 by 12. The standard
            // map is 8 rows by 7 columns.
            Size = randomMap ? Mathf.Max(StandardSize, config.BoardSize) : StandardSize;
            Rows = randomMap ? Size : StandardRows;
            Columns = randomMap ? Size : StandardColumns;
            Board = new UnitState[Size, Size];
            Terrain = new TerrainType[Size, Size];
            TerrainTiles = new string[Size, Size];
            TerrainTileRotations = new int[Size, Size];
            Boosts = new BoostType[Size, Size];
            Specials = new SpecialTileType[Size, Size];
            TacticalDrops = new TacticalDropType[Size, Size];
            TacticalDropSpawnRounds = new int[Size, Size];
            SpecialSettings = new SpecialTileSettings[Size, Size];
            SpecialUses = new int[Size, Size];
            FactoryHasOrder = new bool[Size, Size];
            FactoryOrderUnit = new UnitType[Size, Size];
            FactoryOrderOwner = new Player[Size, Size];
            FactoryTurnsRemaining = new int[Size, Size];
            ObjectiveProgressP1 = new int[Size, Size];
            ObjectiveProgressP2 = new int[Size, Size];
            ObjectiveCompletedP1 = new bool[Size, Size];
            ObjectiveCompletedP2 = new bool[Size, Size];

            if (randomMap)
            {
                BoardGenerator.GenerateRandomMap(this, config);
            }
            else
            {
                BoardGenerator.GenerateStandardMap(this);
            }

            // Tactical drops are switched off on every new game and the pending drop is cleared,
            // so no announcement from an earlier match survives.
            Turn = Player.P1;
            Round = 1;
            GameOver = false;
            Result = "";
            UsesPathMovement = false;
            TacticalDropsEnabled = false;
            ClearPendingTacticalDrop();
            AiObjective = null;
        }

        // Creates an empty battlefield of the given size with path-based movement.
        public void NewScenario(int rows, int columns)
        {
            // Officer queues and unit ids are cleared first, so a scenario starts with no pending
            // arrivals, retreats or air strikes and with unit id 1.
            ResetOfficerTimings();
            ResetNetworkIdentity();
            // Non-positive dimensions are raised to 1, and the arrays are square at the larger
            // dimension. Example: 5 rows by 9 columns allocate 9 by 9 arrays, of which rows 5 to 8
            // stay unused. RestoreState uses this method as its clearing step.
            Rows = Mathf.Max(1, rows);
            Columns = Mathf.Max(1, columns);
            Size = Mathf.Max(Rows, Columns);
            Board = new UnitState[Size, Size];
            Terrain = new TerrainType[Size, Size];
            TerrainTiles = new string[Size, Size];
            TerrainTileRotations = new int[Size, Size];
            Boosts = new BoostType[Size, Size];
            Specials = new SpecialTileType[Size, Size];
            TacticalDrops = new TacticalDropType[Size, Size];
            TacticalDropSpawnRounds = new int[Size, Size];
            SpecialSettings = new SpecialTileSettings[Size, Size];
            SpecialUses = new int[Size, Size];
            FactoryHasOrder = new bool[Size, Size];
            FactoryOrderUnit = new UnitType[Size, Size];
            FactoryOrderOwner = new Player[Size, Size];
            FactoryTurnsRemaining = new int[Size, Size];
            ObjectiveProgressP1 = new int[Size, Size];
            ObjectiveProgressP2 = new int[Size, Size];
            ObjectiveCompletedP1 = new bool[Size, Size];
            ObjectiveCompletedP2 = new bool[Size, Size];
            Turn = Player.P1;
            Round = 1;
            GameOver = false;
            Result = "";
            UsesPathMovement = true;
            TacticalDropsEnabled = false;
            ClearPendingTacticalDrop();
            AiObjective = null;
        }

        // Empty battlefield that keeps direct-distance movement instead of paths.
        public void NewCustomMap(int rows, int columns)
        {
            NewScenario(rows, columns);
            // Overrides only the movement mode that NewScenario set; everything else matches
            // NewScenario.
            UsesPathMovement = false;
        }

        /// <summary>
        /// Empties the match to a blank 8 by 7 battlefield in 8 by 8 arrays without running any map
        /// generator, with direct-distance movement, round 1 and P1 to move.
        /// </summary>
        public void ClearMatch()
        {
            ResetOfficerTimings();
            ResetNetworkIdentity();
            Size = StandardSize;
            Rows = StandardRows;
            Columns = StandardColumns;
            Board = new UnitState[Size, Size];
            Terrain = new TerrainType[Size, Size];
            TerrainTiles = new string[Size, Size];
            TerrainTileRotations = new int[Size, Size];
            Boosts = new BoostType[Size, Size];
            Specials = new SpecialTileType[Size, Size];
            TacticalDrops = new TacticalDropType[Size, Size];
            TacticalDropSpawnRounds = new int[Size, Size];
            SpecialSettings = new SpecialTileSettings[Size, Size];
            SpecialUses = new int[Size, Size];
            FactoryHasOrder = new bool[Size, Size];
            FactoryOrderUnit = new UnitType[Size, Size];
            FactoryOrderOwner = new Player[Size, Size];
            FactoryTurnsRemaining = new int[Size, Size];
            ObjectiveProgressP1 = new int[Size, Size];
            ObjectiveProgressP2 = new int[Size, Size];
            ObjectiveCompletedP1 = new bool[Size, Size];
            ObjectiveCompletedP2 = new bool[Size, Size];
            Turn = Player.P1;
            Round = 1;
            GameOver = false;
            Result = "";
            UsesPathMovement = false;
            TacticalDropsEnabled = false;
            ClearPendingTacticalDrop();
            AiObjective = null;
        }

        /// <summary>
        /// Null clears the objective. EvaluateMove and IsStrategicTarget only use it when scoring
        /// for P2.
        /// </summary>
        public void SetAiObjective(GridPos? objective)
        {
            AiObjective = objective;
        }

        /// <summary>
        /// Resets the shared counters and the per-turn ability marker. Every rebuild path calls it,
        /// so ids and sequence numbers of a previous match are never continued.
        /// </summary>
        private void ResetNetworkIdentity()
        {
            NextUnitId = 1;
            NextActionSequence = 1;
            UnitAbilityUsedThisTurn = false;
            UnitAbilityActorId = 0;
        }

        /// <summary>
        /// Units this class spawns during play, from factories, supply crates, drops, recruitment
        /// tiles and officer abilities, all come through here and get the next id.
        /// </summary>
        public UnitState CreateUnit(Player owner, UnitType type)
        {
            // Shared identity makes host and client clicks address the same object.
            UnitState unit = new UnitState(owner, type);
            AssignUnitId(unit);
            return unit;
        }

        /// <summary>
        /// Units that already have a positive id are left untouched, so repeated calls have no
        /// further effect and ids restored from a snapshot survive.
        /// </summary>
        public void AssignUnitId(UnitState unit)
        {
            if (unit == null || unit.UnitId > 0) return;

            // Zero is deliberately invalid.
            unit.UnitId = NextUnitId++;
        }

        public void AssignMissingUnitIds()
        {
            // Older or copied scenario data may be deserialized without ids. Give such
            // units a shared id without changing the requested first id for a new match.
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                AssignMissingUnitIds(Board[row, column]);
            }

            // Delayed or withdrawn officers are off the board but still referenced by their
            // deployment, so they need ids as well.
            foreach (OfficerDeployment deployment in officerDeployments)
            {
                AssignMissingUnitIds(deployment.Unit);
            }
        }

        /// <summary>
        /// Recurses into cargo so carried units, including cargo of cargo, also receive ids.
        /// </summary>
        private void AssignMissingUnitIds(UnitState unit)
        {
            if (unit == null) return;

            AssignUnitId(unit);
            foreach (UnitState cargo in unit.EnumerateCargo())
            {
                AssignMissingUnitIds(cargo);
            }
        }

        /// <summary>
        /// Searches only the playable board cells, not cargo, so a carried unit is not found. The
        /// first match in row-major order is returned.
        /// </summary>
        public bool TryFindUnitById(int unitId, out GridPos position, out UnitState unit)
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                UnitState candidate = Board[row, column];
                if (candidate?.UnitId == unitId)
                {
                    position = new GridPos(row, column);
                    unit = candidate;
                    return true;
                }
            }

            position = default(GridPos);
            unit = null;
            return false;
        }

        public bool TryConfirmActionSequence(long sequence)
        {
            // A packet can arrive twice; only the exact next action may affect the match.
            if (sequence != NextActionSequence) return false;

            // Example: with NextActionSequence 5, sequence 5 is accepted and the counter moves to
            // 6; a repeated 5 or a skipped 7 is refused and changes nothing.
            NextActionSequence++;
            return true;
        }

        /// <summary>
        /// Ids are completed first so every unit in the snapshot can be addressed by id on the
        /// receiving side. The snapshot holds one cell entry per playable cell in row-major order
        /// plus one entry per officer deployment. An absent AI objective is stored as a false flag
        /// with row and column 0.
        /// </summary>
        public ArchBattleModelSnapshot CaptureState()
        {
            AssignMissingUnitIds();

            ArchBattleModelSnapshot snapshot = new ArchBattleModelSnapshot
            {
                Rows = Rows,
                Columns = Columns,
                Turn = Turn,
                Round = Round,
                NextUnitId = NextUnitId,
                NextActionSequence = NextActionSequence,
                UnitAbilityUsedThisTurn = UnitAbilityUsedThisTurn,
                UnitAbilityActorId = UnitAbilityActorId,
                GameOver = GameOver,
                Result = Result,
                UsesPathMovement = UsesPathMovement,
                TacticalDropsEnabled = TacticalDropsEnabled,
                HasPendingTacticalDrop = HasPendingTacticalDrop,
                PendingTacticalDropRow = PendingTacticalDropPosition.Row,
                PendingTacticalDropColumn = PendingTacticalDropPosition.Col,
                PendingTacticalDropType = PendingTacticalDropType,
                HasAiObjective = AiObjective.HasValue,
                AiObjectiveRow = AiObjective.HasValue ? AiObjective.Value.Row : 0,
                AiObjectiveColumn = AiObjective.HasValue ? AiObjective.Value.Col : 0
            };

            for (int row = 0; row < Rows; row++)
            {
                for (int column = 0; column < Columns; column++)
                {
                    snapshot.Cells.Add(new ModelCellSnapshot
                    {
                        Row = row,
                        Column = column,
                        Terrain = Terrain[row, column],
                        TerrainTile = TerrainTiles[row, column],
                        TerrainRotation = TerrainTileRotations[row, column],
                        Boost = Boosts[row, column],
                        Special = Specials[row, column],
                        SpecialSettings = SpecialSettings[row, column] != null ? SpecialSettings[row, column].Clone() : null,
                        SpecialUses = SpecialUses[row, column],
                        TacticalDrop = TacticalDrops[row, column],
                        TacticalDropSpawnRound = TacticalDropSpawnRounds[row, column],
                        FactoryHasOrder = FactoryHasOrder[row, column],
                        FactoryOrderUnit = FactoryOrderUnit[row, column],
                        FactoryOrderOwner = FactoryOrderOwner[row, column],
                        FactoryTurnsRemaining = FactoryTurnsRemaining[row, column],
                        ObjectiveProgressP1 = ObjectiveProgressP1[row, column],
                        ObjectiveProgressP2 = ObjectiveProgressP2[row, column],
                        ObjectiveCompletedP1 = ObjectiveCompletedP1[row, column],
                        ObjectiveCompletedP2 = ObjectiveCompletedP2[row, column],
                        Unit = CaptureUnit(Board[row, column])
                    });
                }
            }

            // Deployments are stored by officer id so RestoreState can link each one to the unit
            // instance restored on the board instead of a second copy.
            foreach (OfficerDeployment deployment in officerDeployments)
            {
                snapshot.OfficerDeployments.Add(new OfficerDeploymentSnapshot
                {
                    OfficerId = deployment.Unit?.Officer?.OfficerId ?? string.Empty,
                    EntryRow = deployment.EntryPosition.Row,
                    EntryColumn = deployment.EntryPosition.Col,
                    Deployed = deployment.Deployed,
                    AirStrikesUsed = deployment.AirStrikesUsed,
                    LastAirStrikeRound = deployment.LastAirStrikeRound,
                    EntryCount = deployment.EntryCount,
                    NextEntryRound = deployment.NextEntryRound,
                    Unit = CaptureUnit(deployment.Unit)
                });
            }

            return snapshot;
        }

        /// <summary>
        /// Rebuilds the whole model from a snapshot. It returns false without changing anything
        /// when the snapshot is null or a dimension lies outside 1 to 24. Order matters:
        /// NewScenario wipes arrays, officers and counters; cells then recreate units, raising
        /// NextUnitId past every restored id; deployments are linked afterwards so they can find
        /// those units; missing ids are filled in last.
        /// </summary>
        public bool RestoreState(ArchBattleModelSnapshot state)
        {
            if (state == null || state.Rows < 1 || state.Columns < 1 || state.Rows > 24 || state.Columns > 24) return false;

            // NewScenario forces path movement, so the snapshot's movement mode, drop switch and
            // pending drop are written back right after it.
            NewScenario(state.Rows, state.Columns);
            UsesPathMovement = state.UsesPathMovement;
            TacticalDropsEnabled = state.TacticalDropsEnabled;
            HasPendingTacticalDrop = state.HasPendingTacticalDrop;
            PendingTacticalDropPosition = new GridPos(state.PendingTacticalDropRow, state.PendingTacticalDropColumn);
            PendingTacticalDropType = state.PendingTacticalDropType;

            if (state.Cells != null)
            {
                foreach (ModelCellSnapshot cell in state.Cells)
                {
                    // Null cells and cells outside the restored dimensions are skipped instead of
                    // rejecting the whole snapshot. Cells missing from the list keep their empty
                    // defaults.
                    if (cell == null || cell.Row < 0 || cell.Column < 0 || cell.Row >= Rows || cell.Column >= Columns) continue;

                    int row = cell.Row;
                    int column = cell.Column;
                    Terrain[row, column] = cell.Terrain;
                    TerrainTiles[row, column] = cell.TerrainTile;
                    TerrainTileRotations[row, column] = cell.TerrainRotation;
                    Boosts[row, column] = cell.Boost;
                    Specials[row, column] = cell.Special;
                    SpecialSettings[row, column] = cell.SpecialSettings?.Clone();
                    // Negative counters from a snapshot are raised to zero before they are stored.
                    SpecialUses[row, column] = Mathf.Max(0, cell.SpecialUses);
                    TacticalDrops[row, column] = cell.TacticalDrop;
                    TacticalDropSpawnRounds[row, column] = Mathf.Max(0, cell.TacticalDropSpawnRound);
                    FactoryHasOrder[row, column] = cell.FactoryHasOrder;
                    FactoryOrderUnit[row, column] = cell.FactoryOrderUnit;
                    FactoryOrderOwner[row, column] = cell.FactoryOrderOwner;
                    FactoryTurnsRemaining[row, column] = Mathf.Max(0, cell.FactoryTurnsRemaining);
                    ObjectiveProgressP1[row, column] = Mathf.Max(0, cell.ObjectiveProgressP1);
                    ObjectiveProgressP2[row, column] = Mathf.Max(0, cell.ObjectiveProgressP2);
                    ObjectiveCompletedP1[row, column] = cell.ObjectiveCompletedP1;
                    ObjectiveCompletedP2[row, column] = cell.ObjectiveCompletedP2;
                    Board[row, column] = RestoreUnit(cell.Unit);
                }
            }

            Turn = state.Turn;
            Round = Mathf.Max(1, state.Round);
            // RestoreUnit has already moved NextUnitId past the highest restored id, so the
            // snapshot value can only raise it further. Example: units with ids up to 9 leave
            // NextUnitId at 10; a snapshot value of 7 keeps 10, a value of 15 gives 15.
            NextUnitId = Mathf.Max(NextUnitId, Mathf.Max(1, state.NextUnitId));
            NextActionSequence = Math.Max(1L, state.NextActionSequence);
            UnitAbilityUsedThisTurn = state.UnitAbilityUsedThisTurn;
            // The actor id is kept only while the ability flag is set, so the pair cannot claim an
            // actor for an unused ability.
            UnitAbilityActorId = UnitAbilityUsedThisTurn ? Mathf.Max(0, state.UnitAbilityActorId) : 0;
            GameOver = state.GameOver;
            Result = state.Result ?? string.Empty;
            AiObjective = state.HasAiObjective ? new GridPos(state.AiObjectiveRow, state.AiObjectiveColumn) : (GridPos?)null;

            ResetOfficerTimings();
            if (state.OfficerDeployments != null)
            {
                foreach (OfficerDeploymentSnapshot deploymentSnapshot in state.OfficerDeployments)
                {
                    if (deploymentSnapshot == null || string.IsNullOrWhiteSpace(deploymentSnapshot.OfficerId)) continue;

                    // An officer already standing on the board, or carried in cargo there, is
                    // reused by reference, because the deployment checks compare units with
                    // ReferenceEquals. Only an officer that is off the board is recreated from the
                    // deployment's own unit snapshot.
                    UnitState officer = FindOfficer(deploymentSnapshot.OfficerId) ?? RestoreUnit(deploymentSnapshot.Unit);
                    if (officer == null) continue;

                    officerDeployments.Add(new OfficerDeployment
                    {
                        Unit = officer,
                        EntryPosition = new GridPos(deploymentSnapshot.EntryRow, deploymentSnapshot.EntryColumn),
                        Deployed = deploymentSnapshot.Deployed,
                        AirStrikesUsed = Mathf.Max(0, deploymentSnapshot.AirStrikesUsed),
                        LastAirStrikeRound = Mathf.Max(0, deploymentSnapshot.LastAirStrikeRound),
                        EntryCount = Mathf.Max(0, deploymentSnapshot.EntryCount),
                        NextEntryRound = Mathf.Max(0, deploymentSnapshot.NextEntryRound)
                    });
                }
            }

            // Units whose snapshot carried id 0 get fresh ids here, after NextUnitId has been
            // raised past all restored ids, so the new ids cannot collide with restored ones.
            AssignMissingUnitIds();
            return true;
        }

        /// <summary>
        /// Records one unit and, recursively, its cargo. Timed-effect lists are copied into new
        /// lists and a null list is stored as an empty one, so the snapshot shares no list with the
        /// live unit.
        /// </summary>
        private static UnitStateSnapshot CaptureUnit(UnitState unit)
        {
            if (unit == null) return null;

            UnitStateSnapshot snapshot = new UnitStateSnapshot
            {
                UnitId = unit.UnitId,
                Owner = unit.Owner,
                Type = unit.Type,
                Hp = unit.Hp,
                Officer = unit.IsOfficer ? unit.Officer.Clone() : null,
                OfficerRetreated = unit.OfficerRetreated,
                TaliaHiddenUntilRound = unit.TaliaHiddenUntilRound,
                TaliaHideReadyRound = unit.TaliaHideReadyRound,
                TaliaHiddenAttackAvailable = unit.TaliaHiddenAttackAvailable,
                TaliaDroneReadyRound = unit.TaliaDroneReadyRound,
                DroneDefenceDebuffUntilRound = unit.DroneDefenceDebuffUntilRound,
                CassianConversionReadyRound = unit.CassianConversionReadyRound,
                KaelBlitzkriegReadyRound = unit.KaelBlitzkriegReadyRound,
                JarekBreachingOrderReadyRound = unit.JarekBreachingOrderReadyRound,
                JarekBreachingOrder = unit.JarekBreachingOrder,
                VarekArtilleryCalled = unit.VarekArtilleryCalled,
                NyxFreezeUsed = unit.NyxFreezeUsed,
                NyxGhostsCast = unit.NyxGhostsCast,
                NyxFrozenUntilRound = unit.NyxFrozenUntilRound,
                IsNyxGhost = unit.IsNyxGhost,
                SeleneAttackBuffUntilRound = unit.SeleneAttackBuffUntilRound,
                TacticalAttackBuffExpiries = new List<int>(unit.TacticalAttackBuffExpiries ?? new List<int>()),
                TacticalDefenceBuffExpiries = new List<int>(unit.TacticalDefenceBuffExpiries ?? new List<int>()),
                TacticalAttackDebuffExpiries = new List<int>(unit.TacticalAttackDebuffExpiries ?? new List<int>()),
                TacticalDefenceDebuffExpiries = new List<int>(unit.TacticalDefenceDebuffExpiries ?? new List<int>()),
                TacticalMoveDebuffExpiries = new List<int>(unit.TacticalMoveDebuffExpiries ?? new List<int>()),
                UnitAbilityReadyRound = unit.UnitAbilityReadyRound,
                SoldierFortified = unit.SoldierFortified
            };

            foreach (UnitState cargo in unit.EnumerateCargo())
            {
                snapshot.Cargo.Add(CaptureUnit(cargo));
            }

            return snapshot;
        }

        /// <summary>
        /// Returns null for a missing or dead unit, except Nyx ghosts, which are created with 0 Hp
        /// and must survive the round trip. The snapshot id is kept and NextUnitId is raised past
        /// it, so later CreateUnit calls never hand it out again. Cooldown rounds are clamped to
        /// zero, and cargo is restored recursively and loaded with TryLoadCargo.
        /// </summary>
        private UnitState RestoreUnit(UnitStateSnapshot snapshot)
        {
            if (snapshot == null || (snapshot.Hp <= 0 && !snapshot.IsNyxGhost)) return null;

            UnitState unit = new UnitState(snapshot.Owner, snapshot.Type)
            {
                UnitId = snapshot.UnitId
            };
            if (unit.UnitId >= NextUnitId) NextUnitId = unit.UnitId + 1;
            unit.ApplyOfficer(snapshot.Officer);
            unit.Hp = snapshot.Hp;
            unit.OfficerRetreated = snapshot.OfficerRetreated;
            unit.TaliaHiddenUntilRound = Mathf.Max(0, snapshot.TaliaHiddenUntilRound);
            unit.TaliaHideReadyRound = Mathf.Max(0, snapshot.TaliaHideReadyRound);
            unit.TaliaHiddenAttackAvailable = snapshot.TaliaHiddenAttackAvailable;
            unit.TaliaDroneReadyRound = Mathf.Max(0, snapshot.TaliaDroneReadyRound);
            unit.DroneDefenceDebuffUntilRound = Mathf.Max(0, snapshot.DroneDefenceDebuffUntilRound);
            unit.CassianConversionReadyRound = Mathf.Max(0, snapshot.CassianConversionReadyRound);
            unit.KaelBlitzkriegReadyRound = Mathf.Max(0, snapshot.KaelBlitzkriegReadyRound);
            unit.JarekBreachingOrderReadyRound = Mathf.Max(0, snapshot.JarekBreachingOrderReadyRound);
            unit.JarekBreachingOrder = snapshot.JarekBreachingOrder;
            unit.VarekArtilleryCalled = snapshot.VarekArtilleryCalled;
            unit.NyxFreezeUsed = snapshot.NyxFreezeUsed;
            unit.NyxGhostsCast = snapshot.NyxGhostsCast;
            unit.NyxFrozenUntilRound = Mathf.Max(0, snapshot.NyxFrozenUntilRound);
            unit.IsNyxGhost = snapshot.IsNyxGhost;
            unit.SeleneAttackBuffUntilRound = Mathf.Max(0, snapshot.SeleneAttackBuffUntilRound);
            unit.TacticalAttackBuffExpiries = snapshot.TacticalAttackBuffExpiries != null
                ? new List<int>(snapshot.TacticalAttackBuffExpiries)
                : new List<int>();
            unit.TacticalDefenceBuffExpiries = snapshot.TacticalDefenceBuffExpiries != null
                ? new List<int>(snapshot.TacticalDefenceBuffExpiries)
                : new List<int>();
            unit.TacticalAttackDebuffExpiries = snapshot.TacticalAttackDebuffExpiries != null
                ? new List<int>(snapshot.TacticalAttackDebuffExpiries)
                : new List<int>();
            unit.TacticalDefenceDebuffExpiries = snapshot.TacticalDefenceDebuffExpiries != null
                ? new List<int>(snapshot.TacticalDefenceDebuffExpiries)
                : new List<int>();
            unit.TacticalMoveDebuffExpiries = snapshot.TacticalMoveDebuffExpiries != null
                ? new List<int>(snapshot.TacticalMoveDebuffExpiries)
                : new List<int>();
            unit.UnitAbilityReadyRound = Mathf.Max(0, snapshot.UnitAbilityReadyRound);
            unit.SoldierFortified = snapshot.SoldierFortified;

            if (snapshot.Cargo != null)
            {
                foreach (UnitStateSnapshot cargoSnapshot in snapshot.Cargo)
                {
                    UnitState cargoUnit = RestoreUnit(cargoSnapshot);
                    if (cargoUnit != null) unit.TryLoadCargo(cargoUnit);
                }
            }

            return unit;
        }

        /// <summary>
        /// Finds a unit by officer id on the playable board, looking into cargo too. It returns the
        /// first match in row-major order, or null.
        /// </summary>
        private UnitState FindOfficer(string officerId)
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                UnitState unit = FindOfficer(Board[row, column], officerId);
                if (unit != null) return unit;
            }

            return null;
        }

        /// <summary>
        /// Depth-first search through one unit and its nested cargo.
        /// </summary>
        private static UnitState FindOfficer(UnitState unit, string officerId)
        {
            if (unit == null) return null;
            if (unit.IsOfficer && unit.Officer.OfficerId == officerId) return unit;

            foreach (UnitState cargo in unit.EnumerateCargo())
            {
                UnitState found = FindOfficer(cargo, officerId);
                if (found != null) return found;
            }

            return null;
        }
        /// <summary>
        /// Bookkeeping for one officer: the cell it enters at, whether it stands on the board right
        /// now, its air-strike usage and, for the Elara transport, how often it has entered and
        /// when it may return. Unit is compared by reference, so it must be the same instance as
        /// the one on the board.
        /// </summary>
        private sealed class OfficerDeployment
        {
            public UnitState Unit;
            public GridPos EntryPosition;
            public bool Deployed;
            public int AirStrikesUsed;
            public int LastAirStrikeRound;
            public int EntryCount;
            public int NextEntryRound;
        }

        /// <summary>
        /// officerDeployments is rebuilt by InitializeOfficerTimings and RestoreState. The three
        /// queues collect events as they happen and are drained one at a time by the TryConsume
        /// methods; only ResetOfficerTimings removes entries otherwise.
        /// </summary>
        private readonly List<OfficerDeployment> officerDeployments = new List<OfficerDeployment>();
        private readonly Queue<UnitState> timedOfficerArrivals = new Queue<UnitState>();
        private readonly Queue<UnitState> timedOfficerRetreats = new Queue<UnitState>();
        private readonly Queue<AirStrikeResolution> resolvedAirStrikes = new Queue<AirStrikeResolution>();

        /// <summary>
        /// Drops all officer bookkeeping and undelivered events; every rebuild path calls it.
        /// </summary>
        private void ResetOfficerTimings()
        {
            officerDeployments.Clear();
            timedOfficerArrivals.Clear();
            timedOfficerRetreats.Clear();
            resolvedAirStrikes.Clear();
        }

        /// <summary>
        /// Registers every officer standing on the board, using its current cell as entry point.
        /// Entry rounds are raised to at least 1 and retreat rounds to at least 0. It must run
        /// after the officers are placed, because it removes those whose entry round lies ahead.
        /// Example: in round 1 an officer with EntryRound 3 is taken off and ResolveOfficerTimings
        /// puts it back in round 3 if the cell is free.
        /// </summary>
        public void InitializeOfficerTimings()
        {
            ResetOfficerTimings();
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                UnitState unit = Board[row, column];
                if (unit?.IsOfficer != true) continue;

                unit.Officer.EntryRound = Mathf.Max(1, unit.Officer.EntryRound);
                unit.Officer.RetreatRound = Mathf.Max(0, unit.Officer.RetreatRound);
                OfficerDeployment deployment = new OfficerDeployment
                {
                    Unit = unit,
                    EntryPosition = new GridPos(row, column),
                    Deployed = unit.Officer.EntryRound <= Round
                };
                officerDeployments.Add(deployment);

                if (!deployment.Deployed)
                {
                    // A delayed officer stays off the battlefield until its entry round.
                    Board[row, column] = null;
                }
                else if (unit.IsElaraTransport)
                {
                    // An Elara transport present from the start is filled with its first-entry
                    // infantry at once.
                    PrepareElaraInfantry(deployment);
                }
            }
        }

        /// <summary>
        /// Refills the transport with fresh soldiers: the first entry uses the first-entry count,
        /// later ones the later-entry count, clamped to 0 to 12. Capacity is set to the larger
        /// count, at least 1, before loading so every soldier fits. Example: counts 4 and 2 give
        /// capacity 4; the first entry loads 4, later ones 2. EntryCount then rises, switching the
        /// next refill to the later count.
        /// </summary>
        private void PrepareElaraInfantry(OfficerDeployment deployment)
        {
            UnitState transport = deployment.Unit;
            int count = deployment.EntryCount == 0
                ? transport.Officer.ElaraFirstEntryInfantry
                : transport.Officer.ElaraLaterEntryInfantry;
            count = Mathf.Clamp(count, 0, 12);
            transport.Officer.CargoCapacity = Mathf.Max(1, Mathf.Max(
                transport.Officer.ElaraFirstEntryInfantry,
                transport.Officer.ElaraLaterEntryInfantry));
            // Old cargo is discarded so the transport holds exactly the new count.
            transport.ClearCargo();
            for (int i = 0; i < count; i++) transport.TryLoadCargo(CreateUnit(transport.Owner, UnitType.Soldier));
            transport.OfficerRetreated = false;
            deployment.EntryCount++;
        }

        /// <summary>
        /// Unloads all infantry around the transport and then withdraws it. Fields are filled ring
        /// by ring, first Manhattan distance 1, then 2, scanning each ring's square in row-major
        /// order and skipping the entry cell, so the officer's return spot stays free.
        /// CanDeployElaraInfantry has already ensured there are at least as many fields as
        /// soldiers.
        /// </summary>
        public bool TryDeployElaraInfantry(GridPos officerPosition, out int deployedCount)
        {
            deployedCount = 0;
            if (!CanDeployElaraInfantry(officerPosition)) return false;

            UnitState transport = Board[officerPosition.Row, officerPosition.Col];
            OfficerDeployment deployment = FindElaraDeployment(transport);
            for (int distance = 1; distance <= 2 && transport.HasCargo; distance++)
            for (int row = officerPosition.Row - distance; row <= officerPosition.Row + distance && transport.HasCargo; row++)
            for (int column = officerPosition.Col - distance; column <= officerPosition.Col + distance && transport.HasCargo; column++)
            {
                GridPos candidate = new GridPos(row, column);
                if (candidate.Equals(deployment.EntryPosition)) continue;
                if (Math.Abs(row - officerPosition.Row) + Math.Abs(column - officerPosition.Col) != distance) continue;
                if (!IsElaraDeploymentField(candidate, officerPosition, officerPosition)) continue;

                Board[row, column] = transport.UnloadNextCargo();
                deployedCount++;
            }

            // The transport leaves the board after unloading and is queued as a retreat. Example:
            // in round 4 with ElaraReturnDelay 2 it gets NextEntryRound 6, and
            // ResolveOfficerTimings brings it back in round 6 with a fresh load; a delay of 0
            // still means one round.
            Board[officerPosition.Row, officerPosition.Col] = null;
            deployment.Deployed = false;
            deployment.NextEntryRound = Round + Mathf.Max(1, transport.Officer.ElaraReturnDelay);
            transport.OfficerRetreated = true;
            timedOfficerRetreats.Enqueue(transport);
            return true;
        }

        /// <summary>
        /// The transport must be a deployed Elara that is not frozen and carries cargo, and there
        /// must be enough empty non-water fields within distance 2, excluding its entry cell, for
        /// every soldier aboard. Otherwise the deployment is refused as a whole rather than partly
        /// carried out.
        /// </summary>
        public bool CanDeployElaraInfantry(GridPos officerPosition)
        {
            if (!IsInside(officerPosition)) return false;
            UnitState transport = Board[officerPosition.Row, officerPosition.Col];
            OfficerDeployment deployment = FindElaraDeployment(transport);
            return deployment != null
                && !IsNyxFrozen(transport)
                && transport.HasCargo
                && CountElaraDeploymentFields(officerPosition, officerPosition, deployment.EntryPosition)
                    >= transport.CargoCount;
        }

        /// <summary>
        /// Returns the first deployable transport of the owner in row-major order.
        /// </summary>
        public bool TryFindDeployableElara(Player owner, out GridPos position)
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                position = new GridPos(row, column);
                if (Board[row, column]?.Owner == owner && CanDeployElaraInfantry(position)) return true;
            }

            position = default;
            return false;
        }

        /// <summary>
        /// Only deployments marked as on the board count, so a withdrawn transport has no active
        /// deployment and cannot unload.
        /// </summary>
        private OfficerDeployment FindElaraDeployment(UnitState officer)
        {
            if (officer?.IsElaraTransport != true) return null;
            foreach (OfficerDeployment deployment in officerDeployments)
            {
                if (deployment.Deployed && ReferenceEquals(deployment.Unit, officer)) return deployment;
            }

            return null;
        }

        /// <summary>
        /// Each call removes one queued event, so repeated calls deliver events in the order they
        /// were queued and return false once the queue is empty.
        /// </summary>
        public bool TryConsumeTimedOfficerArrival(out UnitState unit)
        {
            unit = timedOfficerArrivals.Count > 0 ? timedOfficerArrivals.Dequeue() : null;
            return unit != null;
        }

        public bool TryConsumeTimedOfficerRetreat(out UnitState unit)
        {
            unit = timedOfficerRetreats.Count > 0 ? timedOfficerRetreats.Dequeue() : null;
            return unit != null;
        }

        /// <summary>
        /// Air-strike results are queued by TryExecuteMarcusAirStrike and handed out oldest first.
        /// </summary>
        public bool TryConsumeAirStrike(out AirStrikeResolution resolution)
        {
            if (resolvedAirStrikes.Count > 0)
            {
                resolution = resolvedAirStrikes.Dequeue();
                return true;
            }

            resolution = default;
            return false;
        }

        /// <summary>
        /// A limit of 0 means unlimited strikes. LastAirStrikeRound 0 means no strike yet, so the
        /// first one is available at once. Example: interval 3 and the last strike in round 2 make
        /// the next strike ready in round 5. A frozen Marcus is never ready.
        /// </summary>
        public bool IsMarcusAirStrikeReady(UnitState officer)
        {
            if (IsNyxFrozen(officer)) return false;
            OfficerDeployment deployment = FindMarcusDeployment(officer);
            if (deployment == null) return false;
            int maxUses = Mathf.Max(0, officer.Officer.AirStrikeLimit);
            if (maxUses > 0 && deployment.AirStrikesUsed >= maxUses) return false;
            int interval = Mathf.Max(1, officer.Officer.AirStrikeInterval);
            return deployment.LastAirStrikeRound <= 0 || Round - deployment.LastAirStrikeRound >= interval;
        }

        /// <summary>
        /// Counts down from the same interval: with interval 3 and the last strike in round 2,
        /// round 4 reports 1. The use limit and freezing are not considered here.
        /// </summary>
        public int MarcusAirStrikeRoundsRemaining(UnitState officer)
        {
            OfficerDeployment deployment = FindMarcusDeployment(officer);
            if (deployment == null || deployment.LastAirStrikeRound <= 0) return 0;
            int interval = Mathf.Max(1, officer.Officer.AirStrikeInterval);
            return Mathf.Max(0, interval - (Round - deployment.LastAirStrikeRound));
        }

        /// <summary>
        /// Any visible enemy unit on the board can be targeted, without a range limit; an HQ only
        /// once CanAttackHQ allows it.
        /// </summary>
        public bool CanExecuteMarcusAirStrike(UnitState officer, GridPos targetPosition)
        {
            if (!IsMarcusAirStrikeReady(officer) || !IsInside(targetPosition)) return false;
            UnitState target = Board[targetPosition.Row, targetPosition.Col];
            return target != null
                && target.Owner != officer.Owner
                && !IsTaliaHidden(target)
                && (target.Type != UnitType.HQ || CanAttackHQ(target.Owner));
        }

        /// <summary>
        /// Ghosts vanish without damage and a Selene fighter evades with a 50 percent chance.
        /// Otherwise damage is 1 to 3, since Random.Range with int bounds excludes the upper bound,
        /// but never more than the target's hit points rounded up, with a floor of 1. Example: Hp
        /// 1.5 rounds up to 2, so a roll of 3 deals 2. The strike counts as used even when it
        /// misses.
        /// </summary>
        public bool TryExecuteMarcusAirStrike(UnitState officer, GridPos targetPosition, out AirStrikeResolution resolution)
        {
            resolution = default;
            if (!CanExecuteMarcusAirStrike(officer, targetPosition)) return false;

            OfficerDeployment deployment = FindMarcusDeployment(officer);
            UnitState target = Board[targetPosition.Row, targetPosition.Col];
            bool ghostVanished = target.IsNyxGhost;
            bool seleneEvaded = target.IsSeleneFighter && UnityEngine.Random.value < 0.5f;
            int damage = ghostVanished || seleneEvaded ? 0 : UnityEngine.Random.Range(1, 4);
            if (!ghostVanished && !seleneEvaded)
            {
                damage = Mathf.Min(damage, Mathf.Max(1, Mathf.CeilToInt(target.Hp)));
                target.Hp -= damage;
            }

            // A destroyed officer in retreat mode keeps a token 0.1 Hp, is flagged and queued as a
            // retreat, but is removed from the board like any destroyed unit.
            bool destroyed = !ghostVanished && target.Hp <= 0f;
            bool officerRetreated = destroyed && target.IsOfficer
                && target.Officer.DefeatMode == OfficerDefeatMode.Retreat;
            if (destroyed || ghostVanished)
            {
                if (officerRetreated)
                {
                    target.Hp = 0.1f;
                    target.OfficerRetreated = true;
                    timedOfficerRetreats.Enqueue(target);
                }
                Board[targetPosition.Row, targetPosition.Col] = null;
            }

            deployment.AirStrikesUsed++;
            deployment.LastAirStrikeRound = Round;
            resolution = new AirStrikeResolution(officer, target, targetPosition, damage,
                destroyed, officerRetreated, ghostVanished, seleneEvaded);
            resolvedAirStrikes.Enqueue(resolution);
            return true;
        }

        /// <summary>
        /// Only a Marcus officer standing directly on a board cell with an active deployment
        /// qualifies; a carried or withdrawn one finds no deployment.
        /// </summary>
        private OfficerDeployment FindMarcusDeployment(UnitState officer)
        {
            if (officer?.IsOfficer != true || officer.Officer.OfficerId != "marcus-rhen"
                || !IsUnitOnBoard(officer)) return null;
            foreach (OfficerDeployment deployment in officerDeployments)
            {
                if (deployment.Deployed && ReferenceEquals(deployment.Unit, officer)) return deployment;
            }

            return null;
        }

        /// <summary>
        /// Hidden while Round is below TaliaHiddenUntilRound. Hidden units cannot be attacked by
        /// moves or air strikes.
        /// </summary>
        public bool IsTaliaHidden(UnitState unit)
        {
            return unit?.IsOfficer == true && unit.Officer.OfficerId == "talia-rourke"
                && Round < unit.TaliaHiddenUntilRound;
        }

        public int TaliaHiddenRoundsRemaining(UnitState unit)
        {
            return IsTaliaHidden(unit) ? Mathf.Max(0, unit.TaliaHiddenUntilRound - Round) : 0;
        }

        /// <summary>
        /// Reports the hide cooldown only while not hidden; during hiding it returns 0 and
        /// TaliaHiddenRoundsRemaining applies instead.
        /// </summary>
        public int TaliaHideCooldownRemaining(UnitState unit)
        {
            return unit != null && !IsTaliaHidden(unit) ? Mathf.Max(0, unit.TaliaHideReadyRound - Round) : 0;
        }

        public bool CanActivateTaliaHide(UnitState unit)
        {
            return unit?.IsOfficer == true && unit.Officer.OfficerId == "talia-rourke"
                && IsUnitOnBoard(unit) && !IsNyxFrozen(unit)
                && !IsTaliaHidden(unit) && Round >= unit.TaliaHideReadyRound;
        }

        /// <summary>
        /// Hiding lasts five rounds, and the next hide becomes possible three rounds after it ends.
        /// Example: activated in round 4, Talia stays hidden through round 8 and can hide again
        /// from round 12. The hidden-attack flag allows one attack from hiding, which
        /// EndTaliaHiddenAttack closes.
        /// </summary>
        public bool TryActivateTaliaHide(UnitState unit)
        {
            if (!CanActivateTaliaHide(unit)) return false;
            unit.TaliaHiddenUntilRound = Round + 5;
            unit.TaliaHideReadyRound = unit.TaliaHiddenUntilRound + 3;
            unit.TaliaHiddenAttackAvailable = true;
            return true;
        }

        /// <summary>
        /// Ends hiding early after the hidden attack and restarts the three-round cooldown from the
        /// current round. It does nothing when Talia is not hidden or the attack was already used.
        /// </summary>
        public void EndTaliaHiddenAttack(UnitState unit)
        {
            if (!IsTaliaHidden(unit) || !unit.TaliaHiddenAttackAvailable) return;
            unit.TaliaHiddenUntilRound = 0;
            unit.TaliaHideReadyRound = Round + 3;
            unit.TaliaHiddenAttackAvailable = false;
        }

        public bool IsTaliaDroneReady(UnitState unit)
        {
            return unit?.IsOfficer == true && unit.Officer.OfficerId == "talia-rourke"
                && IsUnitOnBoard(unit) && !IsNyxFrozen(unit) && Round >= unit.TaliaDroneReadyRound;
        }

        public int TaliaDroneCooldownRemaining(UnitState unit)
        {
            return unit != null ? Mathf.Max(0, unit.TaliaDroneReadyRound - Round) : 0;
        }

        /// <summary>
        /// Debuffs the defence of every enemy unit within Manhattan distance 5 of Talia, HQs and
        /// ghosts included, and counts them. A longer existing debuff is kept. Example: round 6
        /// with duration 2 sets the debuff until round 8, so it applies in rounds 6 and 7. The
        /// cooldown of at least one round starts even when nothing was hit.
        /// </summary>
        public bool TryExecuteTaliaDroneAttack(GridPos position, out int affected)
        {
            affected = 0;
            if (!IsInside(position)) return false;
            UnitState talia = Board[position.Row, position.Col];
            if (!IsTaliaDroneReady(talia)) return false;

            int duration = Mathf.Max(1, talia.Officer.TaliaDroneDebuffDuration);
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                UnitState target = Board[row, column];
                int distance = Math.Abs(row - position.Row) + Math.Abs(column - position.Col);
                if (target == null || target.Owner == talia.Owner || distance > 5) continue;

                target.DroneDefenceDebuffUntilRound = Mathf.Max(target.DroneDefenceDebuffUntilRound, Round + duration);
                affected++;
            }

            talia.TaliaDroneReadyRound = Round + Mathf.Max(1, talia.Officer.TaliaDroneCooldown);
            return true;
        }

        /// <summary>
        /// DefenceBonus subtracts 1 while this debuff lasts.
        /// </summary>
        public bool IsDroneDefenceDebuffed(UnitState unit)
        {
            return unit != null && Round < unit.DroneDefenceDebuffUntilRound;
        }

        public int DroneDebuffRoundsRemaining(UnitState unit)
            => IsDroneDefenceDebuffed(unit) ? Mathf.Max(0, unit.DroneDefenceDebuffUntilRound - Round) : 0;

        /// <summary>
        /// Talia must stand at from. The target is any empty non-water cell within Manhattan
        /// distance 1 to 3; no path or terrain cost is checked.
        /// </summary>
        public bool IsValidTaliaRetreat(GridPos from, GridPos target, UnitState talia)
        {
            if (!IsInside(from) || !IsInside(target) || talia == null || !ReferenceEquals(Board[from.Row, from.Col], talia))
                return false;
            int distance = Math.Abs(from.Row - target.Row) + Math.Abs(from.Col - target.Col);
            return distance >= 1 && distance <= 3 && Board[target.Row, target.Col] == null
                && Terrain[target.Row, target.Col] != TerrainType.Water;
        }

        public bool TryTaliaRetreat(GridPos from, GridPos target, UnitState talia)
        {
            if (!IsValidTaliaRetreat(from, target, talia)) return false;
            Board[target.Row, target.Col] = talia;
            Board[from.Row, from.Col] = null;
            return true;
        }

        /// <summary>
        /// Finds only units standing directly on a board cell, compared by reference; carried units
        /// are not found.
        /// </summary>
        public bool TryFindUnitPosition(UnitState unit, out GridPos position)
        {
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (ReferenceEquals(Board[r, c], unit))
                {
                    position = new GridPos(r, c);
                    return true;
                }
            }
            position = default;
            return false;
        }

        /// <summary>
        /// Returns the stored settings object of the cell, not a copy, so callers may change it in
        /// place. A cell without settings gets default settings on first access.
        /// </summary>
        public SpecialTileSettings GetSpecialSettings(int row, int column)
        {
            return SpecialSettings[row, column] ??= new SpecialTileSettings();
        }

        /// <summary>
        /// Returns -1 for an unlimited tile, which is a UsageLimit of 0 or less, otherwise the uses
        /// left, never below 0. Example: limit 3 with 1 use gives 2. Checks in this class test for
        /// != 0, so unlimited tiles pass. It also creates default settings for a cell that has
        /// none.
        /// </summary>
        public int RemainingSpecialUses(int row, int column)
        {
            int limit = GetSpecialSettings(row, column).UsageLimit;
            return limit > 0 ? Mathf.Max(0, limit - SpecialUses[row, column]) : -1;
        }

        /// <summary>
        /// Production time in turns of the order owner. 0 marks a type that factories cannot build,
        /// such as the HQ, and TryQueueFactory refuses it.
        /// </summary>
        public static int FactoryProductionTurns(UnitType unit)
        {
            switch (unit)
            {
                case UnitType.Soldier: return 2;
                case UnitType.Scout: return 2;
                case UnitType.Tank: return 3;
                case UnitType.Mech: return 3;
                case UnitType.Artillery: return 3;
                case UnitType.Aircraft: return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// A player may order only on a factory tile whose access allows that side and which has
        /// uses left or is unlimited. An already pending order is checked separately by
        /// TryQueueFactory.
        /// </summary>
        public bool CanOrderFactory(GridPos position, Player player)
        {
            if (!IsInside(position) || Specials[position.Row, position.Col] != SpecialTileType.Factory) return false;
            SpecialTileSettings settings = GetSpecialSettings(position.Row, position.Col);
            return CanFactionUse(settings, player) && RemainingSpecialUses(position.Row, position.Col) != 0;
        }

        /// <summary>
        /// Example: queuing a Tank sets 3 turns; ResolveFactoryProduction decrements at the start
        /// of each of the owner's turns and places the tank when the counter reaches 0. A second
        /// order on the same tile is refused while one is pending.
        /// </summary>
        public bool TryQueueFactory(GridPos position, Player player, UnitType unit)
        {
            int turns = FactoryProductionTurns(unit);
            if (turns <= 0 || !CanOrderFactory(position, player) || FactoryHasOrder[position.Row, position.Col]) return false;

            FactoryHasOrder[position.Row, position.Col] = true;
            FactoryOrderUnit[position.Row, position.Col] = unit;
            FactoryOrderOwner[position.Row, position.Col] = player;
            FactoryTurnsRemaining[position.Row, position.Col] = turns;
            return true;
        }

        /// <summary>
        /// Only the side that placed the order can cancel it. No tile use is refunded, because uses
        /// are charged only when a unit is delivered.
        /// </summary>
        public bool TryCancelFactory(GridPos position, Player player)
        {
            if (!IsInside(position) || !FactoryHasOrder[position.Row, position.Col] ||
                FactoryOrderOwner[position.Row, position.Col] != player) return false;

            FactoryHasOrder[position.Row, position.Col] = false;
            FactoryTurnsRemaining[position.Row, position.Col] = 0;
            return true;
        }
        /// <summary>
        /// Queues each idle factory's configured unit for the player, falling back to Soldier when
        /// the configured type has no production time, and returns the number of orders placed.
        /// Factories the player may not use are refused by TryQueueFactory and not counted.
        /// </summary>
        public int QueueConfiguredFactories(Player player)
        {
            int queued = 0;
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (Specials[r, c] != SpecialTileType.Factory || FactoryHasOrder[r, c]) continue;
                UnitType type = GetSpecialSettings(r, c).FactoryUnit;
                if (FactoryProductionTurns(type) <= 0) type = UnitType.Soldier;
                if (TryQueueFactory(new GridPos(r, c), player, type)) queued++;
            }
            return queued;
        }

        private bool CanFactionUse(SpecialTileSettings settings, Player player)
        {
            // Faction-restricted tiles are inert for everyone else; neutral tiles
            // can be used by both sides.
            return settings.Access == SpecialFactionAccess.Both ||
                (settings.Access == SpecialFactionAccess.Player1 && player == Player.P1) ||
                (settings.Access == SpecialFactionAccess.Player2 && player == Player.P2);
        }

        private bool TryConsumeSpecialUse(int row, int column)
        {
            SpecialTileSettings settings = GetSpecialSettings(row, column);
            // A limit of zero means unlimited use.
            if (settings.UsageLimit > 0 && SpecialUses[row, column] >= settings.UsageLimit) return false;
            // Example: with limit 2 the first two calls succeed and raise the count to 2; the
            // third returns false and leaves it at 2.
            SpecialUses[row, column]++;
            return true;
        }

        /// <summary>
        /// Teleports the unit standing on the entry gate to the first compatible exit in row-major
        /// order and charges one use on both gates. The exit must be another jump gate of the same
        /// kind that the unit's side may use, with uses left, empty and not water. When no exit
        /// qualifies it returns false and leaves exit equal to entry.
        /// </summary>
        public bool TryResolveJumpGate(GridPos entry, out GridPos exit)
        {
            exit = entry;
            if (!IsInside(entry) || Specials[entry.Row, entry.Col] != SpecialTileType.JumpGate) return false;

            UnitState unit = Board[entry.Row, entry.Col];
            if (unit == null) return false;

            SpecialTileSettings entrySettings = GetSpecialSettings(entry.Row, entry.Col);
            if (!CanFactionUse(entrySettings, unit.Owner) || RemainingSpecialUses(entry.Row, entry.Col) == 0) return false;

            // Search in row-major order. Lyra gates connect by their shared
            // connection id, all other gates by their channel.
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (r == entry.Row && c == entry.Col || Specials[r, c] != SpecialTileType.JumpGate) continue;

                SpecialTileSettings candidateSettings = GetSpecialSettings(r, c);
                bool sameKind = entrySettings.IsLyraGate == candidateSettings.IsLyraGate;
                bool compatible = sameKind && CanFactionUse(candidateSettings, unit.Owner);
                if (entrySettings.IsLyraGate
                        ? string.IsNullOrEmpty(entrySettings.GateConnectionId)
                            || entrySettings.GateConnectionId != candidateSettings.GateConnectionId
                        : candidateSettings.GateChannel != entrySettings.GateChannel) compatible = false;

                if (compatible &&
                    RemainingSpecialUses(r, c) != 0 && Board[r, c] == null && Terrain[r, c] != TerrainType.Water)
                {
                    // Uses are charged only once the exit is chosen; the earlier checks already
                    // ensured both gates have uses left.
                    if (!TryConsumeSpecialUse(entry.Row, entry.Col) || !TryConsumeSpecialUse(r, c)) return false;

                    Board[r, c] = unit;
                    Board[entry.Row, entry.Col] = null;
                    exit = new GridPos(r, c);
                    return true;
                }
            }

            return false;
        }

        // Reports whether the gate at entry currently has a free exit for the unit,
        // without changing any state.
        public bool HasOpenJumpGateExit(GridPos entry, UnitState unit)
        {
            if (!IsInside(entry) || unit == null || Specials[entry.Row, entry.Col] != SpecialTileType.JumpGate) return false;

            SpecialTileSettings entrySettings = GetSpecialSettings(entry.Row, entry.Col);
            if (!CanFactionUse(entrySettings, unit.Owner) || RemainingSpecialUses(entry.Row, entry.Col) == 0) return false;

            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (r == entry.Row && c == entry.Col || Specials[r, c] != SpecialTileType.JumpGate) continue;

                SpecialTileSettings exitSettings = GetSpecialSettings(r, c);
                // Same matching rule as TryResolveJumpGate: Lyra gates need an identical non-empty
                // connection id, ordinary gates an equal channel, and a Lyra gate never links to
                // an ordinary one.
                bool connected = entrySettings.IsLyraGate == exitSettings.IsLyraGate
                    && CanFactionUse(exitSettings, unit.Owner)
                    && (entrySettings.IsLyraGate
                        ? !string.IsNullOrEmpty(entrySettings.GateConnectionId)
                            && entrySettings.GateConnectionId == exitSettings.GateConnectionId
                        : entrySettings.GateChannel == exitSettings.GateChannel);

                if (connected && RemainingSpecialUses(r, c) != 0
                    && Board[r, c] == null && Terrain[r, c] != TerrainType.Water) return true;
            }

            return false;
        }

        // Like HasOpenJumpGateExit, but for an owner instead of a placed unit, so
        // the move evaluation can reason about gates before a unit stands on them.
        public bool TryGetOpenJumpGateExit(GridPos entry, Player owner, out GridPos exit)
        {
            // Returns the exit TryResolveJumpGate would choose, without moving anything or
            // charging uses. EvaluateMove uses it to score where a step onto a gate really ends.
            exit = entry;
            if (!IsInside(entry) || Specials[entry.Row, entry.Col] != SpecialTileType.JumpGate) return false;

            SpecialTileSettings entrySettings = GetSpecialSettings(entry.Row, entry.Col);
            if (!CanFactionUse(entrySettings, owner) || RemainingSpecialUses(entry.Row, entry.Col) == 0) return false;

            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (r == entry.Row && c == entry.Col || Specials[r, c] != SpecialTileType.JumpGate) continue;

                SpecialTileSettings exitSettings = GetSpecialSettings(r, c);
                bool connected = entrySettings.IsLyraGate
                    ? exitSettings.IsLyraGate && !string.IsNullOrEmpty(entrySettings.GateConnectionId)
                        && entrySettings.GateConnectionId == exitSettings.GateConnectionId
                    : !exitSettings.IsLyraGate && entrySettings.GateChannel == exitSettings.GateChannel;
                if (connected && CanFactionUse(exitSettings, owner)
                    && RemainingSpecialUses(r, c) != 0 && Board[r, c] == null && Terrain[r, c] != TerrainType.Water)
                {
                    exit = new GridPos(r, c);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only a P1 Lyra officer standing at origin, not frozen, on a cell without a special tile,
        /// and only while no Lyra gate exists anywhere on the board. That keeps at most one Lyra
        /// connection at a time.
        /// </summary>
        public bool CanPlaceLyraGate(GridPos origin, UnitState lyra)
        {
            return IsInside(origin) && ReferenceEquals(Board[origin.Row, origin.Col], lyra)
                && lyra?.IsOfficer == true
                && lyra.Officer.OfficerId == "lyra-sen" && lyra.Owner == Player.P1
                && !IsNyxFrozen(lyra) && Specials[origin.Row, origin.Col] == SpecialTileType.None
                && !HasLyraGateConnection();
        }

        /// <summary>
        /// The far gate must be a different, empty, non-water cell without a special tile; its
        /// distance from Lyra is not limited.
        /// </summary>
        public bool IsValidLyraGateTarget(GridPos origin, GridPos target, UnitState lyra)
        {
            return CanPlaceLyraGate(origin, lyra) && IsInside(target) && !target.Equals(origin)
                && Board[target.Row, target.Col] == null
                && Terrain[target.Row, target.Col] != TerrainType.Water
                && Specials[target.Row, target.Col] == SpecialTileType.None;
        }

        public bool HasValidLyraGateTarget(GridPos origin, UnitState lyra)
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                if (IsValidLyraGateTarget(origin, new GridPos(row, column), lyra)) return true;
            }

            return false;
        }

        /// <summary>
        /// Places a linked gate pair under one fresh id at origin and target and moves Lyra onto
        /// the target gate, leaving the origin gate empty. Uses on both gates start at 0.
        /// </summary>
        public bool TryCreateLyraGateConnection(GridPos origin, GridPos target, UnitState lyra)
        {
            if (!IsValidLyraGateTarget(origin, target, lyra)) return false;

            // A fresh GUID ties exactly these two gates together; ordinary gates are matched by
            // channel and never by this id.
            string connectionId = Guid.NewGuid().ToString("N");
            PlaceLyraGate(origin, connectionId);
            PlaceLyraGate(target, connectionId);
            Board[target.Row, target.Col] = lyra;
            Board[origin.Row, origin.Col] = null;
            return true;
        }

        /// <summary>
        /// Marks one end of a Lyra connection: a jump gate with P1-only access, the Lyra flag and
        /// the shared connection id. Any earlier settings on the cell are replaced and its use
        /// count is reset.
        /// </summary>
        private void PlaceLyraGate(GridPos position, string connectionId)
        {
            Specials[position.Row, position.Col] = SpecialTileType.JumpGate;
            SpecialSettings[position.Row, position.Col] = new SpecialTileSettings
            {
                Access = SpecialFactionAccess.Player1,
                IsLyraGate = true,
                GateConnectionId = connectionId
            };
            SpecialUses[position.Row, position.Col] = 0;
        }

        public bool IsLyraGate(GridPos position)
            => IsInside(position) && Specials[position.Row, position.Col] == SpecialTileType.JumpGate
                && GetSpecialSettings(position.Row, position.Col).IsLyraGate;

        public bool HasLyraGateConnection()
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                if (IsLyraGate(new GridPos(row, column))) return true;
            }

            return false;
        }

        /// <summary>
        /// Removes every Lyra gate sharing the selected gate's connection id and clears their
        /// settings and use counts. Returns false when the selected cell is not a Lyra gate.
        /// </summary>
        public bool TryRemoveLyraGateConnection(GridPos selectedGate)
        {
            if (!IsLyraGate(selectedGate)) return false;

            string id = GetSpecialSettings(selectedGate.Row, selectedGate.Col).GateConnectionId;
            bool removed = false;
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                GridPos position = new GridPos(row, column);
                if (!IsLyraGate(position) || GetSpecialSettings(row, column).GateConnectionId != id) continue;
                Specials[row, column] = SpecialTileType.None;
                SpecialSettings[row, column] = null;
                SpecialUses[row, column] = 0;
                removed = true;
            }

            return removed;
        }

        /// <summary>
        /// Cassian, a P2 officer standing at cassianPosition, may act on any jump gate, Lyra or
        /// ordinary, within Manhattan distance 5.
        /// </summary>
        public bool CanCassianAffectGate(GridPos cassianPosition, GridPos gatePosition, UnitState cassian)
        {
            if (!IsInside(cassianPosition) || !IsInside(gatePosition) || cassian?.IsOfficer != true
                || cassian.Officer.OfficerId != "cassian-veyr" || cassian.Owner != Player.P2
                || !ReferenceEquals(Board[cassianPosition.Row, cassianPosition.Col], cassian)
                || Specials[gatePosition.Row, gatePosition.Col] != SpecialTileType.JumpGate) return false;

            return Mathf.Abs(cassianPosition.Row - gatePosition.Row)
                + Mathf.Abs(cassianPosition.Col - gatePosition.Col) <= 5;
        }

        public bool HasCassianGateTarget(GridPos cassianPosition, UnitState cassian)
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                if (CanCassianAffectGate(cassianPosition, new GridPos(row, column), cassian)) return true;
            }

            return false;
        }

        /// <summary>
        /// Destroying removes the whole linked network, not only the selected gate; see
        /// ChangeCassianGateConnection.
        /// </summary>
        public bool TryCassianDestroyGateConnection(GridPos cassianPosition, GridPos selectedGate, UnitState cassian)
        {
            if (!CanCassianAffectGate(cassianPosition, selectedGate, cassian)) return false;
            return ChangeCassianGateConnection(selectedGate, capture: false);
        }

        /// <summary>
        /// Capturing switches the access of every gate in the network to P2 only and leaves the
        /// tiles in place.
        /// </summary>
        public bool TryCassianCaptureGateConnection(GridPos cassianPosition, GridPos selectedGate, UnitState cassian)
        {
            if (!CanCassianAffectGate(cassianPosition, selectedGate, cassian)) return false;
            return ChangeCassianGateConnection(selectedGate, capture: true);
        }

        /// <summary>
        /// Scores how far the selected gate's network could shorten the player's trips. For each
        /// entry gate, free linked exit, movable unit and strategic target, the gain is the direct
        /// distance minus the distance to the entry plus the distance from the exit. Example: a
        /// unit 10 from a target, 2 from the entry, with the exit 1 from the target, gains 7. The
        /// best gain is returned, 0 when none helps.
        /// </summary>
        public int CassianGateStrategicValue(GridPos selectedGate, Player player)
        {
            if (!IsInside(selectedGate) || Specials[selectedGate.Row, selectedGate.Col] != SpecialTileType.JumpGate) return 0;

            int best = 0;
            for (int sourceRow = 0; sourceRow < Rows; sourceRow++)
            for (int sourceColumn = 0; sourceColumn < Columns; sourceColumn++)
            {
                GridPos source = new GridPos(sourceRow, sourceColumn);
                // The selected gate and every gate linked to it serve as entries.
                if (!source.Equals(selectedGate) && !IsConnectedGate(selectedGate, source)) continue;

                for (int targetRow = 0; targetRow < Rows; targetRow++)
                for (int targetColumn = 0; targetColumn < Columns; targetColumn++)
                {
                    GridPos target = new GridPos(targetRow, targetColumn);
                    if (!IsConnectedGate(source, target) || Board[targetRow, targetColumn] != null
                        || Terrain[targetRow, targetColumn] == TerrainType.Water) continue;

                    for (int unitRow = 0; unitRow < Rows; unitRow++)
                    for (int unitColumn = 0; unitColumn < Columns; unitColumn++)
                    {
                        UnitState unit = Board[unitRow, unitColumn];
                        if (unit == null || unit.Owner != player || UnitRules.For(unit).Move <= 0) continue;

                        GridPos from = new GridPos(unitRow, unitColumn);
                        for (int objectiveRow = 0; objectiveRow < Rows; objectiveRow++)
                        for (int objectiveColumn = 0; objectiveColumn < Columns; objectiveColumn++)
                        {
                            GridPos objective = new GridPos(objectiveRow, objectiveColumn);
                            if (!IsStrategicTarget(player, objective)) continue;

                            int direct = Manhattan(from, objective);
                            int viaGate = Manhattan(from, source) + Manhattan(target, objective);
                            best = Mathf.Max(best, direct - viaGate);
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Link test used by the scoring code. Unlike the movement checks it ignores access,
        /// remaining uses and occupancy of the gates.
        /// </summary>
        private bool IsConnectedGate(GridPos entry, GridPos candidate)
        {
            if (!IsInside(entry) || !IsInside(candidate) || entry.Equals(candidate)
                || Specials[entry.Row, entry.Col] != SpecialTileType.JumpGate
                || Specials[candidate.Row, candidate.Col] != SpecialTileType.JumpGate) return false;

            SpecialTileSettings entrySettings = GetSpecialSettings(entry.Row, entry.Col);
            SpecialTileSettings candidateSettings = GetSpecialSettings(candidate.Row, candidate.Col);
            return entrySettings.IsLyraGate
                ? candidateSettings.IsLyraGate && !string.IsNullOrEmpty(entrySettings.GateConnectionId)
                    && entrySettings.GateConnectionId == candidateSettings.GateConnectionId
                : !candidateSettings.IsLyraGate && entrySettings.GateChannel == candidateSettings.GateChannel;
        }

        /// <summary>
        /// Targets worth approaching: the AI objective, only for P2; any enemy non-HQ unit; an
        /// enemy HQ once it can be attacked; and mission objectives the player may use.
        /// </summary>
        private bool IsStrategicTarget(Player player, GridPos position)
        {
            if (AiObjective.HasValue && player == Player.P2 && position.Equals(AiObjective.Value)) return true;

            UnitState unit = Board[position.Row, position.Col];
            if (unit != null && unit.Owner != player && unit.Type != UnitType.HQ) return true;
            if (unit != null && unit.Owner != player && unit.Type == UnitType.HQ && CanAttackHQ(unit.Owner)) return true;

            return IsMissionObjective(position.Row, position.Col)
                && CanFactionUse(GetSpecialSettings(position.Row, position.Col), player);
        }
        /// <summary>
        /// A tile counts when it is a victory goal or its settings flag it as an objective. A cell
        /// without settings counts only as a victory goal, and the check creates no default
        /// settings.
        /// </summary>
        public bool IsMissionObjective(int row, int column) => Specials[row, column] == SpecialTileType.VictoryGoal
            || SpecialSettings[row, column]?.IsMissionObjective == true;

        /// <summary>
        /// Acts on every jump gate linked to the selected one, including the selected gate itself,
        /// since it matches its own id or channel. Capture sets access to P2 only; destroy clears
        /// the tiles, settings and use counts. The selected settings stay in a local variable, so
        /// matching still works after its cell is cleared. Returns whether any gate changed.
        /// </summary>
        private bool ChangeCassianGateConnection(GridPos selectedGate, bool capture)
        {
            SpecialTileSettings selectedSettings = GetSpecialSettings(selectedGate.Row, selectedGate.Col);
            bool changed = false;
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                if (Specials[row, column] != SpecialTileType.JumpGate) continue;

                SpecialTileSettings candidateSettings = GetSpecialSettings(row, column);
                bool connected = selectedSettings.IsLyraGate
                    ? candidateSettings.IsLyraGate && !string.IsNullOrEmpty(selectedSettings.GateConnectionId)
                        && candidateSettings.GateConnectionId == selectedSettings.GateConnectionId
                    : !candidateSettings.IsLyraGate && candidateSettings.GateChannel == selectedSettings.GateChannel;
                if (!connected) continue;

                if (capture)
                {
                    candidateSettings.Access = SpecialFactionAccess.Player2;
                    changed = true;
                    continue;
                }

                Specials[row, column] = SpecialTileType.None;
                SpecialSettings[row, column] = null;
                SpecialUses[row, column] = 0;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Applies only to a P2 Cassian standing on the board, once Round has reached its cooldown
        /// round.
        /// </summary>
        public bool IsCassianConversionReady(UnitState cassian)
        {
            return cassian?.IsOfficer == true && cassian.Officer.OfficerId == "cassian-veyr"
                && cassian.Owner == Player.P2 && IsUnitOnBoard(cassian)
                && Round >= cassian.CassianConversionReadyRound;
        }

        public int CassianConversionCooldownRemaining(UnitState cassian)
        {
            return cassian != null ? Mathf.Max(0, cassian.CassianConversionReadyRound - Round) : 0;
        }

        /// <summary>
        /// Only P1 units that are neither officers nor HQs can be converted. Chance by Manhattan
        /// distance: up to 3 gives 0.5, 4 to 5 gives 0.25, 6 to 9 gives 0.1, and 10 or more gives
        /// 0. Example: a target 7 fields away has a 10 percent chance.
        /// </summary>
        public float CassianConversionChance(GridPos cassianPosition, GridPos targetPosition, UnitState cassian)
        {
            if (!IsInside(cassianPosition) || !IsInside(targetPosition) || !IsCassianConversionReady(cassian)
                || !ReferenceEquals(Board[cassianPosition.Row, cassianPosition.Col], cassian)) return 0f;

            UnitState target = Board[targetPosition.Row, targetPosition.Col];
            if (target == null || target.Owner != Player.P1 || target.IsOfficer || target.Type == UnitType.HQ) return 0f;

            int distance = Mathf.Abs(cassianPosition.Row - targetPosition.Row)
                + Mathf.Abs(cassianPosition.Col - targetPosition.Col);
            if (distance <= 3) return 0.5f;
            if (distance <= 5) return 0.25f;
            if (distance >= 10) return 0f;
            return 0.1f;
        }

        public bool HasCassianConversionTarget(GridPos cassianPosition, UnitState cassian)
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                if (CassianConversionChance(cassianPosition, new GridPos(row, column), cassian) > 0f) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true for every valid attempt and reports the roll through converted.
        /// chancePercent is filled even when the attempt is refused, with 0 for an invalid target.
        /// </summary>
        public bool TryCassianConvertUnit(GridPos cassianPosition, GridPos targetPosition, UnitState cassian,
            out bool converted, out int chancePercent)
        {
            converted = false;
            float chance = CassianConversionChance(cassianPosition, targetPosition, cassian);
            chancePercent = Mathf.RoundToInt(chance * 100f);
            if (chance <= 0f) return false;

            // The three-round cooldown is charged before the roll, so a failed attempt costs as
            // much as a success.
            cassian.CassianConversionReadyRound = Round + 3;
            converted = UnityEngine.Random.value < chance;
            if (converted) Board[targetPosition.Row, targetPosition.Col].Owner = Player.P2;
            return true;
        }

        /// <summary>
        /// Applies only to a P2 Kael standing on the board, once Round has reached its cooldown
        /// round.
        /// </summary>
        public bool IsKaelBlitzkriegReady(UnitState kael)
        {
            return kael?.IsOfficer == true && kael.Officer.OfficerId == "kael-draven"
                && kael.Owner == Player.P2 && IsUnitOnBoard(kael)
                && Round >= kael.KaelBlitzkriegReadyRound;
        }

        public int KaelBlitzkriegCooldownRemaining(UnitState kael)
        {
            return kael != null ? Mathf.Max(0, kael.KaelBlitzkriegReadyRound - Round) : 0;
        }

        /// <summary>
        /// Blitzkrieg relocates Kael to an empty non-water cell within Manhattan distance 5,
        /// independent of his normal movement. Under path movement the cheapest route around units
        /// and water must also cost at most 5.
        /// </summary>
        public bool IsValidKaelBlitzkriegMove(GridPos from, GridPos target, UnitState kael)
        {
            if (!IsInside(from) || !IsInside(target) || from.Equals(target) || !IsKaelBlitzkriegReady(kael)
                || !ReferenceEquals(Board[from.Row, from.Col], kael) || Board[target.Row, target.Col] != null
                || Terrain[target.Row, target.Col] == TerrainType.Water) return false;
            if (Manhattan(from, target) > 5) return false;
            return !UsesPathMovement || ScenarioTravelCost(from, target, kael) <= 5;
        }

        public bool HasKaelBlitzkriegTarget(GridPos from, UnitState kael)
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                if (IsValidKaelBlitzkriegMove(from, new GridPos(row, column), kael)) return true;
            }

            return false;
        }

        /// <summary>
        /// The cooldown is five rounds from the move; used in round 3, it is ready again in round
        /// 8.
        /// </summary>
        public bool TryKaelBlitzkriegMove(GridPos from, GridPos target, UnitState kael)
        {
            if (!IsValidKaelBlitzkriegMove(from, target, kael)) return false;
            Board[target.Row, target.Col] = kael;
            Board[from.Row, from.Col] = null;
            kael.KaelBlitzkriegReadyRound = Round + 5;
            return true;
        }

        /// <summary>
        /// Ready while on the board, not frozen and the cooldown round reached; unlike Kael or
        /// Cassian, no side is required.
        /// </summary>
        public bool IsJarekBreachingOrderReady(UnitState jarek)
        {
            return jarek?.IsOfficer == true && jarek.Officer.OfficerId == "jarek-tal"
                && IsUnitOnBoard(jarek) && !IsNyxFrozen(jarek) && Round >= jarek.JarekBreachingOrderReadyRound;
        }

        public int JarekBreachingOrderCooldownRemaining(UnitState jarek)
        {
            return jarek != null ? Mathf.Max(0, jarek.JarekBreachingOrderReadyRound - Round) : 0;
        }

        // Targets an allied ground unit within two fields that has no pending order.
        public bool IsValidJarekBreachingOrderTarget(GridPos origin, GridPos targetPosition, UnitState jarek)
        {
            if (!IsInside(origin) || !IsInside(targetPosition) || !IsJarekBreachingOrderReady(jarek)
                || !ReferenceEquals(Board[origin.Row, origin.Col], jarek)) return false;

            UnitState target = Board[targetPosition.Row, targetPosition.Col];
            if (target == null || target.Owner != jarek.Owner || target.IsNyxGhost
                || target.JarekBreachingOrder || target.Type == UnitType.Aircraft || target.Type == UnitType.HQ) return false;
            // Distance is Manhattan, so a diagonal neighbour at distance 2 also qualifies.
            return Manhattan(origin, targetPosition) <= 2;
        }

        public bool HasJarekBreachingOrderTarget(GridPos origin, UnitState jarek)
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                if (IsValidJarekBreachingOrderTarget(origin, new GridPos(row, column), jarek)) return true;
            }

            return false;
        }

        /// <summary>
        /// The order stays on the target until its next direct combat, where ResolveDirectCombat
        /// consumes it for +1 attack and, on forest, -1 defence for the defender. The cooldown is
        /// four rounds.
        /// </summary>
        public bool TryIssueJarekBreachingOrder(GridPos origin, GridPos targetPosition, UnitState jarek)
        {
            if (!IsValidJarekBreachingOrderTarget(origin, targetPosition, jarek)) return false;
            Board[targetPosition.Row, targetPosition.Col].JarekBreachingOrder = true;
            jarek.JarekBreachingOrderReadyRound = Round + 4;
            return true;
        }

        /// <summary>
        /// Varek, a P2 officer, may call artillery once per match and only when at least three
        /// empty non-water cells lie within distance 1 to 2.
        /// </summary>
        public bool CanCallVarekArtillery(GridPos position, UnitState varek)
        {
            if (!IsInside(position) || varek?.IsOfficer != true || varek.Officer.OfficerId != "varek-thorne"
                || varek.Owner != Player.P2 || varek.VarekArtilleryCalled
                || !ReferenceEquals(Board[position.Row, position.Col], varek)) return false;
            return CollectVarekArtilleryFields(position).Count >= 3;
        }

        /// <summary>
        /// Places exactly three P2 artillery units on the first three fields in
        /// CollectVarekArtilleryFields order.
        /// </summary>
        public bool TryCallVarekArtillery(GridPos position, UnitState varek, out int deployed)
        {
            deployed = 0;
            if (!CanCallVarekArtillery(position, varek)) return false;

            List<GridPos> fields = CollectVarekArtilleryFields(position);
            for (int i = 0; i < 3; i++)
            {
                GridPos field = fields[i];
                Board[field.Row, field.Col] = CreateUnit(Player.P2, UnitType.Artillery);
                deployed++;
            }

            varek.VarekArtilleryCalled = true;
            return true;
        }

        /// <summary>
        /// Collects empty non-water cells at Manhattan distance 1 or 2, sorted by distance, then
        /// row, then column. Example: Varek at (3,3) with all neighbours free gets (2,3), (3,2) and
        /// (3,4).
        /// </summary>
        private List<GridPos> CollectVarekArtilleryFields(GridPos center)
        {
            List<GridPos> fields = new List<GridPos>();
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                GridPos candidate = new GridPos(row, column);
                int distance = Manhattan(center, candidate);
                if (distance >= 1 && distance <= 2 && Board[row, column] == null
                    && Terrain[row, column] != TerrainType.Water) fields.Add(candidate);
            }

            fields.Sort((left, right) =>
            {
                int distanceOrder = Manhattan(center, left).CompareTo(Manhattan(center, right));
                if (distanceOrder != 0) return distanceOrder;
                int rowOrder = left.Row.CompareTo(right.Row);
                return rowOrder != 0 ? rowOrder : left.Col.CompareTo(right.Col);
            });
            return fields;
        }

        /// <summary>
        /// Usable once per match by a P2 Nyx officer on the board.
        /// </summary>
        public bool CanActivateNyxFreeze(UnitState nyx)
        {
            return nyx?.IsOfficer == true && nyx.Officer.OfficerId == "nyx-var"
                && nyx.Owner == Player.P2 && !nyx.NyxFreezeUsed && IsUnitOnBoard(nyx);
        }

        /// <summary>
        /// Ghosts need at least four empty non-water cells without any special tile anywhere on the
        /// board.
        /// </summary>
        public bool CanCastNyxGhosts(UnitState nyx)
        {
            return nyx?.IsOfficer == true && nyx.Officer.OfficerId == "nyx-var"
                && nyx.Owner == Player.P2 && !nyx.NyxGhostsCast && IsUnitOnBoard(nyx)
                && CollectNyxGhostFields().Count >= 4;
        }

        /// <summary>
        /// Ghosts are never frozen; any other unit is frozen while Round is below its
        /// NyxFrozenUntilRound.
        /// </summary>
        public bool IsNyxFrozen(UnitState unit)
        {
            return unit != null && !unit.IsNyxGhost && Round < unit.NyxFrozenUntilRound;
        }

        /// <summary>
        /// Decides whether a side with at least one frozen unit has nothing left to do. Any
        /// unfrozen non-ghost unit with a usable ability from the listed officers or any legal move
        /// keeps the turn, as does a factory the side may order at. A side without frozen units is
        /// never skipped.
        /// </summary>
        public bool ShouldSkipFrozenTurn(Player player)
        {
            if (!HasNyxFrozenUnit(player)) return false;

            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                UnitState unit = Board[r, c];
                if (unit == null || unit.Owner != player || IsNyxFrozen(unit) || unit.IsNyxGhost) continue;

                GridPos position = new GridPos(r, c);
                if (unit.IsElaraTransport && CanDeployElaraInfantry(position)) return false;
                if (unit.IsOfficer && unit.Officer.OfficerId == "marcus-rhen" && IsMarcusAirStrikeReady(unit)) return false;
                if (unit.IsOfficer && unit.Officer.OfficerId == "lyra-sen"
                    && HasValidLyraGateTarget(position, unit)) return false;
                if (unit.IsOfficer && unit.Officer.OfficerId == "talia-rourke"
                    && (CanActivateTaliaHide(unit) || IsTaliaDroneReady(unit))) return false;
                if (unit.IsOfficer && unit.Officer.OfficerId == "jarek-tal"
                    && HasJarekBreachingOrderTarget(position, unit)) return false;

                for (int tr = 0; tr < Rows; tr++)
                for (int tc = 0; tc < Columns; tc++)
                {
                    if (IsLegal(position, new GridPos(tr, tc))) return false;
                }
            }

            // Queueing is a normal production action, so an orderable factory
            // keeps the turn from being skipped.
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (CanOrderFactory(new GridPos(r, c), player)) return false;
            }

            return true;
        }

        private bool HasNyxFrozenUnit(Player player)
        {
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (Board[r, c]?.Owner == player && IsNyxFrozen(Board[r, c])) return true;
            }

            return false;
        }

        public int NyxFrozenRoundsRemaining(UnitState unit)
        {
            return IsNyxFrozen(unit) ? Mathf.Max(0, unit.NyxFrozenUntilRound - Round) : 0;
        }

        /// <summary>
        /// Freezes every P1 non-ghost unit for three rounds, keeping a longer existing freeze, and
        /// counts them. Example: activated in round 5, units are frozen until 8, so rounds 5 to 7
        /// are blocked.
        /// </summary>
        public bool TryActivateNyxFreeze(UnitState nyx, out int affected)
        {
            affected = 0;
            if (!CanActivateNyxFreeze(nyx)) return false;

            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                UnitState unit = Board[r, c];
                if (unit == null || unit.Owner != Player.P1 || unit.IsNyxGhost) continue;
                unit.NyxFrozenUntilRound = Mathf.Max(unit.NyxFrozenUntilRound, Round + 3);
                affected++;
            }

            nyx.NyxFreezeUsed = true;
            return true;
        }

        /// <summary>
        /// Places four P2 ghosts of random types on random free cells. Ghosts have 0 Hp and the
        /// ghost flag: they cannot move, count as no combat unit, and vanish when attacked or
        /// struck from the air.
        /// </summary>
        public bool TryCastNyxGhosts(UnitState nyx, out int cast)
        {
            cast = 0;
            if (!CanCastNyxGhosts(nyx)) return false;

            List<GridPos> fields = CollectNyxGhostFields();
            // Fisher-Yates shuffle of the free cells; the first four cells after shuffling receive
            // the ghosts.
            for (int i = fields.Count - 1; i > 0; i--)
            {
                int other = UnityEngine.Random.Range(0, i + 1);
                GridPos temp = fields[i];
                fields[i] = fields[other];
                fields[other] = temp;
            }

            UnitType[] types = { UnitType.Soldier, UnitType.Scout, UnitType.Mech, UnitType.Tank, UnitType.Artillery };
            for (int i = 0; i < 4; i++)
            {
                GridPos field = fields[i];
                UnitState ghost = CreateUnit(Player.P2, types[UnityEngine.Random.Range(0, types.Length)]);
                ghost.Hp = 0f;
                ghost.IsNyxGhost = true;
                Board[field.Row, field.Col] = ghost;
                cast++;
            }

            nyx.NyxGhostsCast = true;
            return true;
        }

        /// <summary>
        /// Removes a ghost at the position; any other unit there is left alone and false is
        /// returned.
        /// </summary>
        public bool TryRemoveNyxGhost(GridPos position)
        {
            if (!IsInside(position) || Board[position.Row, position.Col]?.IsNyxGhost != true) return false;
            Board[position.Row, position.Col] = null;
            return true;
        }

        private List<GridPos> CollectNyxGhostFields()
        {
            List<GridPos> fields = new List<GridPos>();
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (Board[r, c] == null && Terrain[r, c] != TerrainType.Water && Specials[r, c] == SpecialTileType.None)
                    fields.Add(new GridPos(r, c));
            }
            return fields;
        }

        /// <summary>
        /// Applies to non-ghost units other than Selene fighters while Round is below the buff
        /// round; AttackBonus then adds 1.
        /// </summary>
        public bool IsSeleneAttackBuffed(UnitState unit)
        {
            return unit != null && !unit.IsNyxGhost && !unit.IsSeleneFighter && Round < unit.SeleneAttackBuffUntilRound;
        }

        /// <summary>
        /// Mara, a P2 officer at maraPosition, reaches up to Manhattan distance 10. A P1 unit that
        /// is neither officer nor HQ gives 0.25 within 5 and 0.15 beyond; a P1 officer or HQ gives
        /// 0. Otherwise the special tile decides: a takeover facility with P1-only access gives the
        /// same distance-based chance. Example: a P1-only factory 7 fields away gives 0.15.
        /// </summary>
        public float MaraTakeoverChance(GridPos maraPosition, GridPos targetPosition, UnitState mara)
        {
            if (!IsInside(maraPosition) || !IsInside(targetPosition) || mara?.IsOfficer != true
                || mara.Officer.OfficerId != "mara-vex" || mara.Owner != Player.P2
                || !ReferenceEquals(Board[maraPosition.Row, maraPosition.Col], mara)) return 0f;

            int distance = Manhattan(maraPosition, targetPosition);
            if (distance > 10) return 0f;

            UnitState unit = Board[targetPosition.Row, targetPosition.Col];
            if (unit != null && unit.Owner == Player.P1) return !unit.IsOfficer && unit.Type != UnitType.HQ
                ? (distance <= 5 ? 0.25f : 0.15f)
                : 0f;

            SpecialTileType special = Specials[targetPosition.Row, targetPosition.Col];
            return IsMaraTakeoverFacility(special) && GetSpecialSettings(targetPosition.Row, targetPosition.Col).Access == SpecialFactionAccess.Player1
                ? (distance <= 5 ? 0.25f : 0.15f)
                : 0f;
        }

        public bool HasMaraTakeoverTarget(GridPos maraPosition, UnitState mara)
        {
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (MaraTakeoverChance(maraPosition, new GridPos(r, c), mara) > 0f) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true for every valid attempt and reports the roll through success. A taken unit
        /// changes to P2; a jump gate takes its whole network through Cassian's capture; any other
        /// facility becomes P2-only, and a pending factory order passes to P2 too. No cooldown is
        /// set here.
        /// </summary>
        public bool TryMaraTakeover(GridPos maraPosition, GridPos targetPosition, UnitState mara,
            out bool success, out int chancePercent)
        {
            success = false;
            float chance = MaraTakeoverChance(maraPosition, targetPosition, mara);
            chancePercent = Mathf.RoundToInt(chance * 100f);
            if (chance <= 0f) return false;

            success = UnityEngine.Random.value < chance;
            if (!success) return true;

            UnitState unit = Board[targetPosition.Row, targetPosition.Col];
            if (unit != null && unit.Owner == Player.P1)
            {
                unit.Owner = Player.P2;
                // A taken unit also loses any freeze, so it is no longer frozen for its new side.
                unit.NyxFrozenUntilRound = 0;
                return true;
            }

            if (Specials[targetPosition.Row, targetPosition.Col] == SpecialTileType.JumpGate)
            {
                // Mara hijacks the same complete network Cassian would capture.
                ChangeCassianGateConnection(targetPosition, capture: true);
                return true;
            }

            GetSpecialSettings(targetPosition.Row, targetPosition.Col).Access = SpecialFactionAccess.Player2;
            if (Specials[targetPosition.Row, targetPosition.Col] == SpecialTileType.Factory
                && FactoryHasOrder[targetPosition.Row, targetPosition.Col])
            {
                FactoryOrderOwner[targetPosition.Row, targetPosition.Col] = Player.P2;
            }
            return true;
        }

        private static bool IsMaraTakeoverFacility(SpecialTileType special)
        {
            // Facilities that can be taken over; all other special tiles are excluded.
            return special == SpecialTileType.LandingZone
                || special == SpecialTileType.JumpGate
                || special == SpecialTileType.SupplyCrate
                || special == SpecialTileType.Recruitment
                || special == SpecialTileType.Factory
                || special == SpecialTileType.Hospital;
        }
        /// <summary>
        /// Runs when the turn passes to P2. Every P2 non-ghost unit within Manhattan distance 5 of
        /// a P2 Selene fighter gets the attack buff until Round + 1, which covers only the current
        /// round. Example: in round 4 the buff lasts until 5 and stops counting once the round
        /// advances.
        /// </summary>
        private void ResolveSeleneAttackAura()
        {
            List<GridPos> seleneFighters = new List<GridPos>();
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (Board[r, c]?.IsSeleneFighter == true && Board[r, c].Owner == Player.P2)
                    seleneFighters.Add(new GridPos(r, c));
            }
            if (seleneFighters.Count == 0) return;

            for (int tr = 0; tr < Rows; tr++)
            for (int tc = 0; tc < Columns; tc++)
            {
                UnitState ally = Board[tr, tc];
                if (ally == null || ally.Owner != Player.P2 || ally.IsNyxGhost || ally.IsSeleneFighter) continue;
                GridPos allyPos = new GridPos(tr, tc);
                for (int i = 0; i < seleneFighters.Count; i++)
                {
                    if (Manhattan(allyPos, seleneFighters[i]) <= 5)
                    {
                        ally.SeleneAttackBuffUntilRound = Mathf.Max(ally.SeleneAttackBuffUntilRound, Round + 1);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Checks supply crates in row-major order against the unit at unitPosition. OnEnter crates
        /// trigger only when the unit stands on them, others when it is orthogonally adjacent. The
        /// first crate whose access allows the unit's side, with uses left and a spawn cell, is
        /// charged one use and creates one unit of its configured type; later crates are not
        /// checked.
        /// </summary>
        public bool TryResolveSupplyReinforcement(GridPos unitPosition)
        {
            if (!IsInside(unitPosition)) return false;
            UnitState triggering = Board[unitPosition.Row, unitPosition.Col];
            if (triggering == null) return false;

            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                if (Specials[row, column] != SpecialTileType.SupplyCrate) continue;

                GridPos crate = new GridPos(row, column);
                SpecialTileSettings settings = GetSpecialSettings(row, column);
                int distance = Math.Abs(unitPosition.Row - row) + Math.Abs(unitPosition.Col - column);
                bool trigger = settings.SupplyTrigger == SupplyTriggerMode.OnEnter
                    ? distance == 0
                    : distance == 1;
                if (!trigger || !CanFactionUse(settings, triggering.Owner) ||
                    RemainingSpecialUses(row, column) == 0 ||
                    !TryFindSupplySpawn(crate, unitPosition, out GridPos spawn) ||
                    !TryConsumeSpecialUse(row, column)) continue;

                Board[spawn.Row, spawn.Col] = CreateUnit(triggering.Owner, settings.FactoryUnit);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers the crate cell itself unless the triggering unit stands there or it is blocked;
        /// otherwise takes the first empty non-water orthogonal neighbour in CardinalDirections
        /// order, never the triggering unit's cell.
        /// </summary>
        private bool TryFindSupplySpawn(GridPos supply, GridPos triggeringPosition, out GridPos spawn)
        {
            if (!supply.Equals(triggeringPosition) && Board[supply.Row, supply.Col] == null &&
                Terrain[supply.Row, supply.Col] != TerrainType.Water)
            {
                spawn = supply;
                return true;
            }

            for (int i = 0; i < CardinalDirections.Length; i++)
            {
                GridPos candidate = Offset(supply, CardinalDirections[i]);
                if (!IsInside(candidate) || candidate.Equals(triggeringPosition) ||
                    Board[candidate.Row, candidate.Col] != null ||
                    Terrain[candidate.Row, candidate.Col] == TerrainType.Water) continue;

                spawn = candidate;
                return true;
            }

            spawn = default(GridPos);
            return false;
        }

        /// <summary>
        /// Ends the match with the given message; null becomes an empty string.
        /// </summary>
        public void EndMission(string result)
        {
            GameOver = true;
            Result = result ?? string.Empty;
        }

        public bool IsInside(GridPos p)
        {
            return p.Row >= 0 && p.Row < Rows && p.Col >= 0 && p.Col < Columns;
        }

        /// <summary>
        /// Decides whether the unit at from may move to or attack to this turn. Rejections come
        /// first: this turn's ability user, ghosts, frozen units, frozen or same-side targets
        /// unless a transport loads, hidden enemies and a protected HQ. Then ranges apply: Selene
        /// fighters by plain distance over any terrain, HQ and artillery attacks at 1 and 2,
        /// transports onto plain or road, and other units by path or direct cost.
        /// </summary>
        public bool IsLegal(GridPos from, GridPos to)
        {
            if (!IsInside(from) || !IsInside(to) || from.Equals(to)) return false;
            UnitState moving = Board[from.Row, from.Col];
            UnitState target = Board[to.Row, to.Col];
            if (moving == null) return false;

            if (UnitAbilityUsedThisTurn && moving.UnitId == UnitAbilityActorId) return false;
            if (moving.IsNyxGhost || IsNyxFrozen(moving)) return false;
            // A frozen ally is rejected before the loading exception below, so it cannot be picked
            // up by a transport either.
            if (target != null && target.Owner == moving.Owner && IsNyxFrozen(target)) return false;
            if (target != null && target.Owner != moving.Owner && IsTaliaHidden(target)) return false;
            bool loadingCargo = moving.IsAircraftTransport && moving.HasCargoSpace && IsTransportableBy(moving, target);
            if (target != null && target.Owner == moving.Owner && !loadingCargo) return false;
            // A transport carrying cargo cannot attack; it can only load more or move to an empty
            // cell.
            if (moving.IsAircraftTransport && moving.HasCargo && target != null && !loadingCargo) return false;
            if (target != null && target.Type == UnitType.HQ && !CanAttackHQ(target.Owner)) return false;

            int dist = Mathf.Abs(from.Row - to.Row) + Mathf.Abs(from.Col - to.Col);
            if (moving.IsSeleneFighter) return dist <= UnitRules.For(moving).Move;
            TerrainType terrain = Terrain[to.Row, to.Col];

            // Ground units never enter water.
            if (terrain == TerrainType.Water) return false;

            // The HQ attacks adjacent enemies and artillery attacks at range two,
            // independent of terrain and movement cost.
            if (moving.Type == UnitType.HQ && target != null && target.Owner != moving.Owner && dist <= 1)
            {
                return true;
            }

            if (moving.Type == UnitType.Artillery && target != null && target.Owner != moving.Owner && dist <= 2)
            {
                return true;
            }

            // Movement range is base Move plus one per own unit on a speed boost tile, minus
            // active move debuffs, never below 0. Example: Move 3, one speed boost and one
            // suppression debuff give 3.
            int movementLimit = Mathf.Max(0, UnitRules.For(moving).Move + TeamBoostCount(moving.Owner, BoostType.Speed) -
                CountActiveTimedEffects(moving.TacticalMoveDebuffExpiries));
            if (moving.IsAircraftTransport)
            {
                // Transports land only on plain or road cells. Without cargo, attacking an enemy
                // is limited to distance 2, while moving or loading uses the full range. With
                // cargo, the destination needs a neighbouring cell to drop onto.
                if (terrain != TerrainType.None && terrain != TerrainType.Road) return false;
                int dropLimit = target == null || loadingCargo ? movementLimit : 2;
                if (dist > dropLimit) return false;
                return loadingCargo || !moving.HasCargo || HasDropFieldAfterMove(from, to);
            }

            if (UsesPathMovement)
            {
                // A road destination extends the range; the path cost accounts for
                // the terrain along the way.
                int pathLimit = movementLimit + (terrain == TerrainType.Road ? 1 : 0);
                if (dist > pathLimit) return false;
                // Example: Move 2 toward a road cell three steps away is allowed only if the route
                // costs at most 3, so it must avoid every forest, hill and swamp cell, and a
                // farther road cell is rejected before any search.
                return ScenarioTravelCost(from, to, moving) <= pathLimit;
            }

            // Direct mode prices only the destination: distance, +1 for forest, hill or swamp, and
            // -1 for road with a floor of 1. Cells in between and units standing on them do not
            // matter. Example: distance 2 into forest costs 3, distance 3 onto road costs 2, and a
            // scout entering forest at distance 2 pays 2.
            int moveCost = dist;
            if (terrain == TerrainType.Forest || terrain == TerrainType.Hill || terrain == TerrainType.Swamp) moveCost += 1;
            if (terrain == TerrainType.Road) moveCost = Mathf.Max(1, moveCost - 1);

            // Scouts ignore the rough-terrain surcharge.
            if (moving.Type == UnitType.Scout)
            {
                if (terrain == TerrainType.Forest || terrain == TerrainType.Hill || terrain == TerrainType.Swamp)
                    moveCost = Mathf.Max(1, moveCost - 1);
            }

            return moveCost <= movementLimit;
        }

        /// <summary>
        /// Moves the unit from from to to without any legality check and clears its fortification.
        /// An aircraft transport moving onto a transportable ally loads it first. In every case the
        /// cell at to then holds the moving unit and from becomes empty.
        /// </summary>
        public void MoveWithoutCombat(GridPos from, GridPos to)
        {
            UnitState moving = Board[from.Row, from.Col];
            if (moving != null) moving.SoldierFortified = false;

            UnitState target = Board[to.Row, to.Col];
            if (moving?.IsAircraftTransport == true && IsTransportableBy(moving, target))
            {
                // Transported infantry is protected; re-deployment starts unfortified.
                target.SoldierFortified = false;
                moving.TryLoadCargo(target);
            }

            Board[to.Row, to.Col] = moving;
            Board[from.Row, from.Col] = null;
        }

        /// <summary>
        /// A drop goes from a transport with cargo to an orthogonally adjacent empty non-water
        /// cell.
        /// </summary>
        public bool IsLegalDrop(GridPos aircraftPosition, GridPos dropPosition)
        {
            if (!IsInside(aircraftPosition) || !IsInside(dropPosition)) return false;
            UnitState aircraft = Board[aircraftPosition.Row, aircraftPosition.Col];
            if (aircraft?.IsAircraftTransport != true || !aircraft.HasCargo) return false;

            int d = Mathf.Abs(aircraftPosition.Row - dropPosition.Row) + Mathf.Abs(aircraftPosition.Col - dropPosition.Col);
            return d == 1 && Board[dropPosition.Row, dropPosition.Col] == null
                && Terrain[dropPosition.Row, dropPosition.Col] != TerrainType.Water;
        }

        /// <summary>
        /// Dropped units start unfortified.
        /// </summary>
        public bool TryUnloadAircraft(GridPos aircraftPosition, GridPos dropPosition)
        {
            if (!IsLegalDrop(aircraftPosition, dropPosition)) return false;

            // The unit state decides which cargo unit leaves first.
            UnitState unit = Board[aircraftPosition.Row, aircraftPosition.Col].UnloadNextCargo();
            if (unit != null) unit.SoldierFortified = false;
            Board[dropPosition.Row, dropPosition.Col] = unit;
            return true;
        }

        /// <summary>
        /// Returns the first legal drop cell in CardinalDirections order.
        /// </summary>
        public bool TryFindDropField(GridPos aircraftPosition, out GridPos dropPosition)
        {
            for (int i = 0; i < CardinalDirections.Length; i++)
            {
                GridPos candidate = Offset(aircraftPosition, CardinalDirections[i]);
                if (IsLegalDrop(aircraftPosition, candidate))
                {
                    dropPosition = candidate;
                    return true;
                }
            }

            dropPosition = default(GridPos);
            return false;
        }

        private static GridPos Offset(GridPos position, GridPos offset)
        {
            return new GridPos(position.Row + offset.Row, position.Col + offset.Col);
        }

        /// <summary>
        /// Transports carry own units except HQs and other transports.
        /// </summary>
        private static bool IsTransportableBy(UnitState aircraft, UnitState target)
        {
            return target != null && target.Owner == aircraft.Owner &&
                target.Type != UnitType.HQ && !target.IsAircraftTransport;
        }

        /// <summary>
        /// After the move the transport needs at least one non-water neighbour to drop onto. The
        /// cell it is leaving counts as free even though the board still shows it occupied.
        /// </summary>
        private bool HasDropFieldAfterMove(GridPos from, GridPos to)
        {
            for (int i = 0; i < CardinalDirections.Length; i++)
            {
                GridPos candidate = Offset(to, CardinalDirections[i]);
                if (IsInside(candidate) && Terrain[candidate.Row, candidate.Col] != TerrainType.Water &&
                    (candidate.Equals(from) || Board[candidate.Row, candidate.Col] == null)) return true;
            }

            return false;
        }

        /// <summary>
        /// Counts fields in the 5 by 5 square around center whose Manhattan distance is at most 2,
        /// which is at most 12 cells, leaving out the reserved entry cell.
        /// </summary>
        private int CountElaraDeploymentFields(GridPos center, GridPos vacated, GridPos reservedEntry)
        {
            int count = 0;
            for (int row = center.Row - 2; row <= center.Row + 2; row++)
            for (int column = center.Col - 2; column <= center.Col + 2; column++)
            {
                GridPos candidate = new GridPos(row, column);
                if (candidate.Equals(reservedEntry)) continue;
                if (IsElaraDeploymentField(candidate, center, vacated)) count++;
            }

            return count;
        }

        /// <summary>
        /// A field lies inside the board, is not the center, is within distance 2, is not water,
        /// and is either empty or the cell being vacated.
        /// </summary>
        private bool IsElaraDeploymentField(GridPos candidate, GridPos center, GridPos vacated)
        {
            if (!IsInside(candidate) || candidate.Equals(center)) return false;
            int distance = Mathf.Abs(candidate.Row - center.Row) + Mathf.Abs(candidate.Col - center.Col);
            return distance <= 2 && Terrain[candidate.Row, candidate.Col] != TerrainType.Water
                && (candidate.Equals(vacated) || Board[candidate.Row, candidate.Col] == null);
        }

        /// <summary>
        /// Dijkstra search over orthogonal steps: entering forest, hill or swamp costs 2, any other
        /// non-water cell 1. Water and occupied cells block, except the destination, which may hold
        /// the unit being attacked. The open list is scanned linearly for its cheapest entry.
        /// Returns int.MaxValue when no route exists. Example: from (0,0) to (0,2) with forest at
        /// (0,1) costs 3 straight through or 4 around, so 3.
        /// </summary>
        private int ScenarioTravelCost(GridPos from, GridPos to, UnitState unit)
        {
            int[,] cost = new int[Rows, Columns];
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++) cost[row, column] = int.MaxValue;

            List<GridPos> open = new List<GridPos> { from };
            cost[from.Row, from.Col] = 0;
            while (open.Count > 0)
            {
                int best = 0;
                for (int i = 1; i < open.Count; i++)
                {
                    if (cost[open[i].Row, open[i].Col] < cost[open[best].Row, open[best].Col]) best = i;
                }

                GridPos current = open[best];
                open.RemoveAt(best);
                if (current.Equals(to)) return cost[current.Row, current.Col];

                for (int i = 0; i < CardinalDirections.Length; i++)
                {
                    GridPos next = Offset(current, CardinalDirections[i]);
                    if (!IsInside(next) || Terrain[next.Row, next.Col] == TerrainType.Water ||
                        (!next.Equals(to) && Board[next.Row, next.Col] != null)) continue;

                    TerrainType terrain = Terrain[next.Row, next.Col];
                    int entryCost = terrain == TerrainType.Forest || terrain == TerrainType.Hill ||
                        terrain == TerrainType.Swamp ? 2 : 1;
                    // Scouts treat rough terrain as ordinary ground, as in direct mode.
                    if (unit.Type == UnitType.Scout && entryCost > 1) entryCost = 1;
                    int nextCost = cost[current.Row, current.Col] + entryCost;
                    if (nextCost >= cost[next.Row, next.Col]) continue;

                    cost[next.Row, next.Col] = nextCost;
                    open.Add(next);
                }
            }

            return int.MaxValue;
        }

        /// <summary>
        /// Set by ResolveDirectCombat when the last fight included a second shot.
        /// </summary>
        public bool LastDirectCombatHadSecondAttack { get; private set; }
        /// <summary>
        /// Resolves an attack from from onto the enemy at to; both cells must hold units. A ghost
        /// defender simply disappears and the attacker stays in place. Each shot rolls attack plus
        /// bonuses against defence plus bonuses and deals at least 1 unless a Selene fighter
        /// evades. Example: attack 4 with bonus 1 against defence 2 with forest 1, both rolls 0,
        /// deals 2.
        /// </summary>
        public void ResolveDirectCombat(GridPos from, GridPos to)
        {
            UnitState attacker = Board[from.Row, from.Col];
            UnitState defender = Board[to.Row, to.Col];

            // A breaching order is consumed by this fight.
            bool jarekBonus = attacker.JarekBreachingOrder;
            attacker.JarekBreachingOrder = false;
            LastDirectCombatHadSecondAttack = false;
            if (defender.IsNyxGhost)
            {
                Board[to.Row, to.Col] = null;
                return;
            }
            int jarekAttack = jarekBonus ? 1 : 0;
            int jarekForestDefence = jarekBonus && Terrain[to.Row, to.Col] == TerrainType.Forest ? 1 : 0;
            // Random.Range(-1, 2) with int bounds yields -1, 0 or 1, so each side's roll varies by
            // one point either way.
            int attackRoll = UnitRules.For(attacker).Attack + UnityEngine.Random.Range(-1, 2) + AttackBonus(from) + jarekAttack;
            int defendRoll = UnitRules.For(defender).Defence + UnityEngine.Random.Range(-1, 2) + DefenceBonus(to) - jarekForestDefence;
            if (!TrySeleneEvade(defender)) defender.Hp -= Mathf.Max(1, attackRoll - defendRoll);

            // Varek Thorne's Double Tap is modeled as an immediate second shot
            // with fresh rolls.
            if (defender.Hp > 0 && attacker.IsOfficer && attacker.Officer.OfficerId == "varek-thorne")
            {
                LastDirectCombatHadSecondAttack = true;
                attackRoll = UnitRules.For(attacker).Attack + UnityEngine.Random.Range(-1, 2) + AttackBonus(from) + jarekAttack;
                defendRoll = UnitRules.For(defender).Defence + UnityEngine.Random.Range(-1, 2) + DefenceBonus(to) - jarekForestDefence;
                if (!TrySeleneEvade(defender)) defender.Hp -= Mathf.Max(1, attackRoll - defendRoll);
            }
            // A surviving, unfrozen defender strikes back without a random roll, again for at
            // least 1 damage. Example: counter 3 against defence 1 with no bonuses deals 2.
            int counterRoll = defender.Hp > 0 && !IsNyxFrozen(defender)
                ? UnitRules.For(defender).Attack + AttackBonus(to) : 0;
            if (counterRoll > 0 && !TrySeleneEvade(attacker)) attacker.Hp -= Mathf.Max(1, counterRoll - UnitRules.For(attacker).Defence - DefenceBonus(from));

            bool defenderDestroyed = defender.Hp <= 0f;
            bool attackerDestroyed = attacker.Hp <= 0f;
            // A destroyed defender is replaced by the attacker, which advances into the cell and
            // loses fortification. An officer in retreat mode keeps 0.1 Hp and its retreat flag
            // but still leaves the board.
            if (defenderDestroyed)
            {
                attacker.SoldierFortified = false;
                // An officer whose profile chooses retreat leaves the field
                // instead of being destroyed.
                if (defender.IsOfficer && defender.Officer.DefeatMode == OfficerDefeatMode.Retreat)
                {
                    defender.Hp = 0.1f;
                    defender.OfficerRetreated = true;
                }
                Board[to.Row, to.Col] = attacker;
                Board[from.Row, from.Col] = null;
            }

            // If both fall, the attacker was already moved to to, so that cell is cleared as well
            // and both cells end up empty.
            if (attackerDestroyed)
            {
                if (attacker.IsOfficer && attacker.Officer.DefeatMode == OfficerDefeatMode.Retreat)
                {
                    attacker.Hp = 0.1f;
                    attacker.OfficerRetreated = true;
                }
                Board[from.Row, from.Col] = null;
                if (defenderDestroyed) Board[to.Row, to.Col] = null;
            }
        }

        /// <summary>
        /// Each call rolls separately, so every shot against a Selene fighter has its own 50
        /// percent chance.
        /// </summary>
        private static bool TrySeleneEvade(UnitState target)
            => target?.IsSeleneFighter == true && UnityEngine.Random.value < 0.5f;

        /// <summary>
        /// Bonus for whatever unit stands at p; an empty cell still gets the terrain part. It sums
        /// own units on attack boost tiles, +1 on hill or stronghold, +1 under the Selene aura, and
        /// active attack buffs minus debuffs. Because it reads the board, the bonus belongs to the
        /// cell, and ResolveDirectCombat reads it before any unit moves.
        /// </summary>
        public int AttackBonus(GridPos p)
        {
            UnitState unit = Board[p.Row, p.Col];
            int bonus = unit == null ? 0 : TeamBoostCount(unit.Owner, BoostType.Attack);
            if (Terrain[p.Row, p.Col] == TerrainType.Hill || Terrain[p.Row, p.Col] == TerrainType.Stronghold) bonus++;
            if (IsSeleneAttackBuffed(unit)) bonus++;
            bonus += CountActiveTimedEffects(unit?.TacticalAttackBuffExpiries);
            bonus -= CountActiveTimedEffects(unit?.TacticalAttackDebuffExpiries);
            return bonus;
        }

        /// <summary>
        /// Sums own units on defence boost tiles, +1 on forest, -1 under a drone debuff, active
        /// defence buffs minus debuffs, and +1 while the unit is fortified.
        /// </summary>
        public int DefenceBonus(GridPos p)
        {
            UnitState unit = Board[p.Row, p.Col];
            int bonus = unit == null ? 0 : TeamBoostCount(unit.Owner, BoostType.Defence);
            if (Terrain[p.Row, p.Col] == TerrainType.Forest) bonus++;
            if (IsDroneDefenceDebuffed(unit)) bonus--;
            bonus += CountActiveTimedEffects(unit?.TacticalDefenceBuffExpiries);
            bonus -= CountActiveTimedEffects(unit?.TacticalDefenceDebuffExpiries);
            if (unit != null && unit.SoldierFortified) bonus++;
            return bonus;
        }

        /// <summary>
        /// Movement value of the unit at p: 0 for ghosts and frozen units, plain Move for Selene
        /// fighters, otherwise Move plus speed boosts minus move debuffs, with +1 when standing on
        /// road unless the unit is an aircraft transport.
        /// </summary>
        public int MoveValue(GridPos p)
        {
            UnitState unit = Board[p.Row, p.Col];
            if (unit == null) return 0;
            if (unit.IsNyxGhost || IsNyxFrozen(unit)) return 0;
            if (unit.IsSeleneFighter) return UnitRules.For(unit).Move;
            int value = Mathf.Max(0, UnitRules.For(unit).Move
                + TeamBoostCount(unit.Owner, BoostType.Speed)
                - CountActiveTimedEffects(unit.TacticalMoveDebuffExpiries));
            if (!unit.IsAircraftTransport) value += Terrain[p.Row, p.Col] == TerrainType.Road ? 1 : 0;
            return value;
        }

        // Counts the side's living units that stand on boost tiles of the given type.
        public int TeamBoostCount(Player player, BoostType type)
        {
            if (type == BoostType.None) return 0;
            // Example: two P1 units on attack boost tiles give every P1 unit +2 attack; ghosts on
            // boost tiles do not count.
            int bonusCount = 0;
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                UnitState unit = Board[row, column];
                if (unit != null && !unit.IsNyxGhost && unit.Owner == player && Boosts[row, column] == type) bonusCount++;
            }
            return bonusCount;
        }

        /// <summary>
        /// One unit ability per turn for the side to move. Officers, ghosts, aircraft, HQs and
        /// frozen units cannot use one, and the unit's cooldown round must be reached.
        /// </summary>
        public bool IsUnitAbilityReady(UnitState unit)
        {
            return !UnitAbilityUsedThisTurn && unit != null && !unit.IsOfficer && !unit.IsNyxGhost &&
                unit.Type != UnitType.Aircraft && unit.Type != UnitType.HQ && !IsNyxFrozen(unit) &&
                Round >= unit.UnitAbilityReadyRound;
        }

        public int UnitAbilityCooldownRemaining(UnitState unit)
        {
            return unit != null ? Mathf.Max(0, unit.UnitAbilityReadyRound - Round) : 0;
        }

        /// <summary>
        /// Each ability belongs to one unit type. Fortify and SupportFire target the unit's own
        /// cell, and SupportFire needs an orthogonally adjacent ally. Melee and Shield hit an enemy
        /// in the eight surrounding cells; MarkTarget and Suppression reach any enemy within
        /// Manhattan distance 10. Ghosts are never valid enemies.
        /// </summary>
        public bool IsValidUnitAbilityTarget(GridPos from, GridPos target, UnitState unit, UnitAbilityType ability)
        {
            if (!IsInside(from) || !IsInside(target) || !ReferenceEquals(Board[from.Row, from.Col], unit) ||
                !IsUnitAbilityReady(unit) || unit.Type != RequiredUnitType(ability)) return false;

            if (ability == UnitAbilityType.Fortify)
            {
                return target.Equals(from) && !unit.SoldierFortified;
            }

            if (ability == UnitAbilityType.SupportFire)
            {
                if (!target.Equals(from)) return false;
                for (int row = from.Row - 1; row <= from.Row + 1; row++)
                for (int column = from.Col - 1; column <= from.Col + 1; column++)
                {
                    GridPos pos = new GridPos(row, column);
                    if (IsInside(pos) && Manhattan(from, pos) == 1 &&
                        Board[row, column]?.Owner == unit.Owner) return true;
                }
                return false;
            }

            UnitState enemy = Board[target.Row, target.Col];
            if (enemy == null || enemy.Owner == unit.Owner || enemy.IsNyxGhost) return false;

            if (ability == UnitAbilityType.Melee || ability == UnitAbilityType.Shield)
            {
                return Mathf.Max(Math.Abs(from.Row - target.Row), Math.Abs(from.Col - target.Col)) == 1;
            }

            return Manhattan(from, target) <= 10; // Scout and artillery both auto-range.
        }

        /// <summary>
        /// Timed effects expire at Round + 2 and count while Round is below that, so they cover
        /// this round and the next. Example: used in round 3, effects last through round 4 and the
        /// unit can use an ability again in round 5. Fortify has no expiry and stays until the
        /// soldier moves, wins a fight, or is loaded or unloaded.
        /// </summary>
        public bool TryUseUnitAbility(GridPos from, GridPos target, UnitState unit, UnitAbilityType ability, out int affected)
        {
            affected = 0;
            if (!IsValidUnitAbilityTarget(from, target, unit, ability)) return false;

            int expiry = Round + 2;
            if (ability == UnitAbilityType.Fortify)
            {
                unit.SoldierFortified = true;
                affected = 1;
            }
            else if (ability == UnitAbilityType.SupportFire)
            {
                for (int row = from.Row - 1; row <= from.Row + 1; row++)
                for (int column = from.Col - 1; column <= from.Col + 1; column++)
                {
                    GridPos pos = new GridPos(row, column);
                    UnitState ally = IsInside(pos) && Manhattan(from, pos) == 1 ? Board[row, column] : null;
                    if (ally == null || ally.Owner != unit.Owner) continue;
                    AddTimedEffect(ref ally.TacticalAttackBuffExpiries, expiry);
                    AddTimedEffect(ref ally.TacticalDefenceBuffExpiries, expiry);
                    affected++;
                }
            }
            else
            {
                UnitState enemy = Board[target.Row, target.Col];
                if (ability == UnitAbilityType.MarkTarget)
                {
                    AddTimedEffect(ref enemy.TacticalDefenceDebuffExpiries, expiry);
                }
                else if (ability == UnitAbilityType.Suppression)
                {
                    AddTimedEffect(ref enemy.TacticalAttackDebuffExpiries, expiry);
                    AddTimedEffect(ref enemy.TacticalMoveDebuffExpiries, expiry);
                }
                else if (ability == UnitAbilityType.Melee)
                {
                    AddTimedEffect(ref unit.TacticalAttackBuffExpiries, expiry);
                    AddTimedEffect(ref enemy.TacticalDefenceDebuffExpiries, expiry);
                }
                else if (ability == UnitAbilityType.Shield)
                {
                    AddTimedEffect(ref unit.TacticalDefenceBuffExpiries, expiry);
                    AddTimedEffect(ref enemy.TacticalAttackDebuffExpiries, expiry);
                }
                affected = 1;
            }

            unit.UnitAbilityReadyRound = Round + 2;
            // Marks the turn's ability as spent; IsLegal then blocks the acting unit until EndTurn
            // clears the marker.
            UnitAbilityUsedThisTurn = true;
            UnitAbilityActorId = unit.UnitId;
            return true;
        }

        public bool CanMoveAfterUnitAbility(UnitState unit)
        {
            // The unit that used this turn's ability cannot move any more.
            return unit != null && (!UnitAbilityUsedThisTurn || unit.UnitId != UnitAbilityActorId);
        }

        /// <summary>
        /// Abilities outside the list map to HQ, which IsUnitAbilityReady never accepts, so they
        /// are never valid.
        /// </summary>
        private static UnitType RequiredUnitType(UnitAbilityType ability)
        {
            switch (ability)
            {
                case UnitAbilityType.MarkTarget: return UnitType.Scout;
                case UnitAbilityType.Fortify: return UnitType.Soldier;
                case UnitAbilityType.SupportFire: return UnitType.Tank;
                case UnitAbilityType.Suppression: return UnitType.Artillery;
                case UnitAbilityType.Melee: case UnitAbilityType.Shield: return UnitType.Mech;
                default: return UnitType.HQ;
            }
        }

        /// <summary>
        /// Creates the list on first use, which is why it is passed by reference.
        /// </summary>
        private static void AddTimedEffect(ref List<int> expiries, int expiry)
        {
            if (expiries == null) expiries = new List<int>();
            expiries.Add(expiry);
        }

        /// <summary>
        /// Net timed modifiers of a unit, matching the timed parts of AttackBonus, DefenceBonus and
        /// the move limit but leaving out boosts and terrain.
        /// </summary>
        public int TacticalAttackModifier(UnitState unit)
            => CountActiveTimedEffects(unit?.TacticalAttackBuffExpiries)
               - CountActiveTimedEffects(unit?.TacticalAttackDebuffExpiries);

        public int TacticalDefenceModifier(UnitState unit)
            => CountActiveTimedEffects(unit?.TacticalDefenceBuffExpiries)
               - CountActiveTimedEffects(unit?.TacticalDefenceDebuffExpiries)
               + (unit?.SoldierFortified == true ? 1 : 0);

        public int TacticalMoveModifier(UnitState unit)
            => -CountActiveTimedEffects(unit?.TacticalMoveDebuffExpiries);

        /// <summary>
        /// An effect counts while Round is below its expiry round. Expired entries stay in the list
        /// but no longer count.
        /// </summary>
        private int CountActiveTimedEffects(List<int> expiries)
        {
            if (expiries == null) return 0;
            int count = 0;
            for (int i = 0; i < expiries.Count; i++)
            {
                if (Round < expiries[i]) count++;
            }
            return count;
        }

        /// <summary>
        /// Counts a side's non-ghost units other than the HQ, plus the units carried by its
        /// aircraft transports.
        /// </summary>
        public int RemainingCombatUnits(Player player)
        {
            int count = 0;
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                UnitState unit = Board[row, column];
                if (unit != null && !unit.IsNyxGhost && unit.Owner == player && unit.Type != UnitType.HQ)
                {
                    count++;
                    if (unit.IsAircraftTransport) count += unit.CargoCount;
                }
            }
            return count;
        }

        /// <summary>
        /// The HQ becomes attackable once its side has two or fewer combat units. Example: three
        /// soldiers protect the HQ; after one falls it can be attacked.
        /// </summary>
        public bool CanAttackHQ(Player defender)
        {
            return RemainingCombatUnits(defender) <= 2;
        }

        /// <summary>
        /// Ends the match when at least one HQ is gone: the side that still has one wins, and if
        /// both are gone the result names neither side as winner.
        /// </summary>
        public bool CheckVictory()
        {
            bool p1 = HasHQ(Player.P1);
            bool p2 = HasHQ(Player.P2);
            if (p1 && p2) return false;

            GameOver = true;
            if (!p1 && !p2) Result = "Unentschieden – beide HQ wurden zerstört.";
            else if (!p1) Result = "Spieler 2 gewinnt – HQ von Spieler 1 zerstört!";
            else Result = "Spieler 1 gewinnt – HQ von Spieler 2 zerstört!";
            return true;
        }

        /// <summary>
        /// Hold and Defend progress grows by one per call, so the number of calls decides how fast
        /// objectives complete. First, a required objective usable by the side, not completed,
        /// whose positive deadline Round has passed ends the match as a loss. Then every usable,
        /// incomplete objective is advanced; the side wins when it has at least one required
        /// objective and all required ones are complete.
        /// </summary>
        public bool CheckSpecialVictory(Player player, Func<SpecialTileSettings, bool> externallyManaged = null)
        {
            int[,] progress = player == Player.P1 ? ObjectiveProgressP1 : ObjectiveProgressP2;
            bool[,] completed = player == Player.P1 ? ObjectiveCompletedP1 : ObjectiveCompletedP2;

            // Any side can lose a required objective by missing its deadline.
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (!IsMissionObjective(r, c)) continue;
                SpecialTileSettings settings = GetSpecialSettings(r,c);
                // Example: with ObjectiveDeadlineRound 6 the loss triggers from round 7 on; a
                // deadline of 0 never triggers.
                if (!settings.ObjectiveRequired || !CanFactionUse(settings, player) || completed[r, c] ||
                    settings.ObjectiveDeadlineRound <= 0 || Round <= settings.ObjectiveDeadlineRound) continue;

                GameOver = true;
                Result = player == Player.P1
                    ? "Spieler 1 verliert – Missionsziel "+ObjectiveCode(settings)+" wurde nicht rechtzeitig erfüllt!"
                    : "Spieler 2 verliert – Missionsziel "+ObjectiveCode(settings)+" wurde nicht rechtzeitig erfüllt!";
                return true;
            }

            int required = 0;
            bool allCompleted = true;
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (!IsMissionObjective(r, c)) continue;
                SpecialTileSettings settings = GetSpecialSettings(r,c);
                if (!CanFactionUse(settings, player)) continue;
                if (settings.ObjectiveRequired) required++;

                if (completed[r, c]) continue;
                // Objectives handled by the delegate are not advanced here and count as incomplete
                // when required.
                if (externallyManaged != null && externallyManaged(settings))
                {
                    if (settings.ObjectiveRequired) allCompleted = false;
                    continue;
                }
                UnitState unit = Board[r, c];
                bool occupied = unit != null && unit.Owner == player && !unit.IsNyxGhost;
                int turns = Mathf.Max(1, settings.ObjectiveTurns);

                if (settings.ObjectiveLogic == MissionObjectiveLogic.Hold ||
                    settings.ObjectiveLogic == MissionObjectiveLogic.Defend)
                {
                    // Progress drops to 0 as soon as the tile is not held by an own non-ghost
                    // unit. Example: ObjectiveTurns 3 completes on the third consecutive call with
                    // an own unit on the tile, provided a tile use is left.
                    progress[r, c] = occupied ? progress[r, c] + 1 : 0;
                    if (progress[r, c] < turns)
                    {
                        if (settings.ObjectiveRequired) allCompleted = false;
                        continue;
                    }
                }
                else if (settings.ObjectiveLogic == MissionObjectiveLogic.Evacuate)
                {
                    // Evacuation removes the unit from the board and charges a use each time; the
                    // objective completes once ObjectiveTurns units have left. Example: turns 2
                    // needs two separate units evacuated. HQs cannot be evacuated.
                    if (!occupied || unit.Type == UnitType.HQ || !TryConsumeSpecialUse(r, c))
                    {
                        if (settings.ObjectiveRequired) allCompleted = false;
                        continue;
                    }
                    Board[r, c] = null;
                    progress[r, c] = progress[r, c]+1;
                    if (progress[r, c] < turns)
                    {
                        if (settings.ObjectiveRequired) allCompleted = false;
                        continue;
                    }
                }
                else if (!occupied)
                {
                    if (settings.ObjectiveRequired) allCompleted = false;
                    continue;
                }

                // Every logic except Evacuate charges one use at completion; evacuation was
                // already charged per unit.
                if (settings.ObjectiveLogic != MissionObjectiveLogic.Evacuate && !TryConsumeSpecialUse(r, c))
                {
                    if (settings.ObjectiveRequired) allCompleted = false;
                    continue;
                }
                completed[r, c] = true;
            }

            // With no required objective the side cannot win this way, even when optional ones are
            // complete.
            if (required <= 0 || !allCompleted) return false;
            GameOver = true;
            Result = player == Player.P1
                ? "Spieler 1 gewinnt – alle Missionsziele erfüllt!"
                : "Spieler 2 gewinnt – alle Missionsziele erfüllt!";
            return true;
        }

        public int MissionObjectiveCount(Player player)
        {
            int count = 0;
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (IsMissionObjective(r, c) && GetSpecialSettings(r,c).ObjectiveRequired &&
                    CanFactionUse(GetSpecialSettings(r,c), player)) count++;
            }
            return count;
        }

        /// <summary>
        /// Short label: a letter for the type and an index of at least 1. Example: a Hold objective
        /// with index 0 gives H1; null settings give G1.
        /// </summary>
        public static string ObjectiveCode(SpecialTileSettings settings)
        {
            if (settings == null) return "G1";
            string prefix;
            switch (settings.ObjectiveType)
            {
                case MissionObjectiveType.Hold: prefix = "H"; break;
                case MissionObjectiveType.Rescue: prefix = "R"; break;
                case MissionObjectiveType.Landing: prefix = "L"; break;
                case MissionObjectiveType.Support: prefix = "S"; break;
                case MissionObjectiveType.Priority: prefix = "P"; break;
                default: prefix = "G"; break;
            }
            return prefix + Mathf.Max(1, settings.ObjectiveIndex);
        }

        /// <summary>
        /// Passes the turn. Order: HQ victory check, clear the ability marker, switch sides, run
        /// factory production for the side now starting, then the Selene aura when P2 starts or a
        /// new round with officer timings when P1 starts, and round specials after that. Finally, a
        /// side with no possible action loses unless it has a frozen unit; if neither side can act,
        /// the result names no winner.
        /// </summary>
        public void EndTurn(bool checkVictory = true, bool resolveSpecials = true)
        {
            if (checkVictory && CheckVictory())
            {
                return;
            }

            UnitAbilityUsedThisTurn = false;
            UnitAbilityActorId = 0;
            Turn = Turn == Player.P1 ? Player.P2 : Player.P1;
            ResolveFactoryProduction(Turn);
            if (Turn == Player.P2) ResolveSeleneAttackAura();
            else
            {
                Round++;
                ResolveOfficerTimings();
            }
            // A new round begins once Player 1 is active again; round-based
            // specials resolve after the officer timings.
            if (resolveSpecials && Turn == Player.P1) ResolveRoundSpecials();
            // With checkVictory false the stalemate check is skipped as well.
            if (!checkVictory) return;

            if (!HasAnyLegalMove(Turn))
            {
                if (HasNyxFrozenUnit(Turn)) return;
                GameOver = true;
                Player stuck = Turn;
                Result = HasAnyLegalMove(stuck == Player.P1 ? Player.P2 : Player.P1)
                    ? (stuck == Player.P1 ? "Spieler 2" : "Spieler 1") + " gewinnt – keine legalen Züge mehr."
                    : "Unentschieden – keine legalen Züge mehr.";
            }
        }

        /// <summary>
        /// Runs once per new round. Elara transports return at their entry round the first time and
        /// at NextEntryRound afterwards, freshly loaded. Other officers retreat once RetreatRound
        /// is reached, from a board cell or from transport cargo, and otherwise enter at
        /// EntryRound. An arrival waits while its entry cell is occupied or water and is tried
        /// again next round; arrivals and retreats are queued for the TryConsume methods.
        /// </summary>
        private void ResolveOfficerTimings()
        {
            foreach (OfficerDeployment deployment in officerDeployments)
            {
                UnitState unit = deployment.Unit;
                if (unit?.IsOfficer != true) continue;

                if (unit.IsElaraTransport)
                {
                    int entryRound = deployment.EntryCount == 0 ? Mathf.Max(1, unit.Officer.EntryRound) : deployment.NextEntryRound;
                    if (!deployment.Deployed && entryRound > 0 && Round >= entryRound)
                    {
                        GridPos entry = deployment.EntryPosition;
                        if (Board[entry.Row, entry.Col] == null &&
                            Terrain[entry.Row, entry.Col] != TerrainType.Water)
                        {
                            PrepareElaraInfantry(deployment);
                            Board[entry.Row, entry.Col] = unit;
                            deployment.Deployed = true;
                            timedOfficerArrivals.Enqueue(unit);
                        }
                    }
                    continue;
                }

                // A retreat round takes priority over entry, so an officer whose retreat round has
                // passed never enters again.
                int retreatRound = Mathf.Max(0, unit.Officer.RetreatRound);
                if (retreatRound > 0 && Round >= retreatRound)
                {
                    if (deployment.Deployed && TryRemoveOfficerFromBoard(unit))
                    {
                        deployment.Deployed = false;
                        unit.OfficerRetreated = true;
                        timedOfficerRetreats.Enqueue(unit);
                    }
                }
                else if (!deployment.Deployed && Round >= Mathf.Max(1, unit.Officer.EntryRound))
                {
                    GridPos entry = deployment.EntryPosition;
                    if (Board[entry.Row, entry.Col] == null &&
                        Terrain[entry.Row, entry.Col] != TerrainType.Water)
                    {
                        Board[entry.Row, entry.Col] = unit;
                        deployment.Deployed = true;
                        timedOfficerArrivals.Enqueue(unit);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the officer either from a board cell or from an aircraft transport's cargo;
        /// returns false when it is in neither.
        /// </summary>
        private bool TryRemoveOfficerFromBoard(UnitState officer)
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                UnitState unit = Board[row, column];
                if (ReferenceEquals(unit, officer))
                {
                    Board[row, column] = null;
                    return true;
                }

                if (unit?.IsAircraftTransport == true && unit.TryRemoveCargo(officer)) return true;
            }

            return false;
        }

        /// <summary>
        /// Reference search over board cells only; carried units do not count as on the board.
        /// </summary>
        private bool IsUnitOnBoard(UnitState searched)
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                if (ReferenceEquals(Board[row, column], searched)) return true;
            }

            return false;
        }

        /// <summary>
        /// Advances only the orders of the side starting its turn, so production counts that side's
        /// turns. Example: a Tank ordered during P1's turn counts down at P1's next three turn
        /// starts and appears at the third if the factory cell is empty, not water and a use is
        /// left; otherwise the order waits at 0 and is retried on each of P1's turns.
        /// </summary>
        private void ResolveFactoryProduction(Player startingPlayer)
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                if (!FactoryHasOrder[row, column] || FactoryOrderOwner[row, column] != startingPlayer) continue;
                if (FactoryTurnsRemaining[row, column] > 0) FactoryTurnsRemaining[row, column]--;
                if (FactoryTurnsRemaining[row, column] > 0 || Board[row, column] != null ||
                    Terrain[row, column] == TerrainType.Water || !TryConsumeSpecialUse(row, column)) continue;

                Board[row, column] = CreateUnit(startingPlayer, FactoryOrderUnit[row, column]);
                FactoryHasOrder[row, column] = false;
            }
        }

        /// <summary>
        /// Runs at the start of each round. Hospitals heal a wounded occupant whose side may use
        /// them, charging a use per heal. Recruitment and landing zones spawn their configured unit
        /// every ProductionInterval rounds on an empty non-water tile with a use left. Example:
        /// interval 3 spawns in rounds 3, 6 and 9.
        /// </summary>
        private void ResolveRoundSpecials()
        {
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                SpecialTileType special = Specials[row, column];
                SpecialTileSettings settings = GetSpecialSettings(row, column);

                if (special == SpecialTileType.Hospital)
                {
                    UnitState unit = Board[row, column];
                    if (unit == null || !CanFactionUse(settings, unit.Owner)) continue;
                    int maxHp = UnitRules.For(unit).Hp;
                    if (unit.Hp >= maxHp) continue;
                    if (TryConsumeSpecialUse(row, column))
                    {
                        // Example: Hp 4 of max 10 with healing 3 becomes 7; a healing value of 0
                        // still heals 1.
                        unit.Hp = Mathf.Min(maxHp, unit.Hp + Mathf.Max(1, settings.HealingPerRound));
                    }
                }
                else if (special == SpecialTileType.Recruitment || special == SpecialTileType.LandingZone)
                {
                    int interval = Mathf.Max(1, settings.ProductionInterval);
                    if (Round % interval != 0 || Board[row, column] != null ||
                        Terrain[row, column] == TerrainType.Water || !TryConsumeSpecialUse(row, column)) continue;
                    // Access Both maps to P1 here; only P2-only tiles produce for P2.
                    Player owner = settings.Access == SpecialFactionAccess.Player2
                        ? Player.P2
                        : Player.P1;
                    Board[row, column] = CreateUnit(owner, settings.FactoryUnit);
                }
            }

            // Drops run on a three-round cycle: they are announced in rounds 2, 5, 8 and so on and
            // land one round later. When no drop is pending at landing time, one is planned and
            // landed at once.
            if (!TacticalDropsEnabled) return;

            // The drop is announced one round before it lands.
            if (Round % 3 == 2) PlanTacticalDrop();
            else if (Round % 3 == 0)
            {
                if (!HasPendingTacticalDrop) PlanTacticalDrop();
                LandTacticalDrop();
            }
        }

        /// <summary>
        /// Candidates lie in a band of rows around the middle, Rows/6 on either side, at three
        /// columns a quarter, half and three quarters across. Example: 8 rows by 7 columns give
        /// rows 3 to 5 and columns 1, 3 and 4. Water, occupied cells and cells with a drop are
        /// excluded; if none remain, nothing is pending. The type is picked among enum values 1 to
        /// 4.
        /// </summary>
        private void PlanTacticalDrop()
        {
            ClearPendingTacticalDrop();
            List<GridPos> candidates = new List<GridPos>();
            int centerRow = Rows / 2;
            int halfRange = Mathf.Max(0, Rows / 6);
            int[] columns = { Columns / 4, Columns / 2, Mathf.Max(0, (Columns - 1) * 3 / 4) };

            for (int row = Mathf.Max(0, centerRow - halfRange); row <= Mathf.Min(Rows - 1, centerRow + halfRange); row++)
            for (int i = 0; i < columns.Length; i++)
            {
                int column = Mathf.Clamp(columns[i], 0, Columns - 1);
                GridPos candidate = new GridPos(row, column);
                if (!candidates.Contains(candidate) && Terrain[row, column] != TerrainType.Water &&
                    Board[row, column] == null && TacticalDrops[row, column] == TacticalDropType.None)
                    candidates.Add(candidate);
            }

            if (candidates.Count == 0) return;

            PendingTacticalDropPosition = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            PendingTacticalDropType = (TacticalDropType)UnityEngine.Random.Range(1, 5);
            HasPendingTacticalDrop = true;
        }

        /// <summary>
        /// Puts the pending drop on its tile, records the round, and lets a unit already standing
        /// there collect it at once.
        /// </summary>
        private void LandTacticalDrop()
        {
            if (!HasPendingTacticalDrop || !IsInside(PendingTacticalDropPosition)) return;

            GridPos position = PendingTacticalDropPosition;
            TacticalDrops[position.Row, position.Col] = PendingTacticalDropType;
            TacticalDropSpawnRounds[position.Row, position.Col] = Round;
            ClearPendingTacticalDrop();
            TryCollectTacticalDrop(position);
        }

        private void ClearPendingTacticalDrop()
        {
            HasPendingTacticalDrop = false;
            PendingTacticalDropPosition = default(GridPos);
            PendingTacticalDropType = TacticalDropType.None;
        }

        /// <summary>
        /// The unit on the tile collects the drop regardless of side. Healing adds 2 Hp up to the
        /// maximum and is refused at full health; Ammo and Shield add a timed buff until Round + 2;
        /// Supply spawns a unit near the collector's HQ. A refused drop stays on the tile.
        /// </summary>
        public bool TryCollectTacticalDrop(GridPos position)
        {
            if (!IsInside(position)) return false;

            TacticalDropType drop = TacticalDrops[position.Row, position.Col];
            UnitState unit = Board[position.Row, position.Col];
            if (drop == TacticalDropType.None || unit == null) return false;

            if (drop == TacticalDropType.Healing)
            {
                float maxHp = UnitRules.For(unit).Hp;
                if (unit.Hp >= maxHp) return false;
                unit.Hp = Mathf.Min(maxHp, unit.Hp + 2f);
            }
            else if (drop == TacticalDropType.Ammo)
            {
                if (unit.TacticalAttackBuffExpiries == null) unit.TacticalAttackBuffExpiries = new List<int>();
                unit.TacticalAttackBuffExpiries.Add(Round + 2);
            }
            else if (drop == TacticalDropType.Shield)
            {
                if (unit.TacticalDefenceBuffExpiries == null) unit.TacticalDefenceBuffExpiries = new List<int>();
                unit.TacticalDefenceBuffExpiries.Add(Round + 2);
            }
            else if (drop == TacticalDropType.Supply)
            {
                if (!TrySpawnTacticalSupply(unit.Owner)) return false;
            }

            TacticalDrops[position.Row, position.Col] = TacticalDropType.None;
            TacticalDropSpawnRounds[position.Row, position.Col] = 0;
            return true;
        }

        /// <summary>
        /// Picks at random among the empty non-water cells without a drop at the smallest Manhattan
        /// distance from the owner's HQ, then spawns a random type from TacticalSupplyUnitTypes
        /// there. Fails without an HQ or a free cell.
        /// </summary>
        private bool TrySpawnTacticalSupply(Player owner)
        {
            GridPos hq = FindHQ(owner);
            if (hq.Row < 0) return false;

            List<GridPos> nearest = new List<GridPos>();
            int nearestDistance = int.MaxValue;
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                if (Board[row, column] != null || Terrain[row, column] == TerrainType.Water ||
                    TacticalDrops[row, column] != TacticalDropType.None) continue;

                int distance = Mathf.Abs(row - hq.Row) + Mathf.Abs(column - hq.Col);
                // Every cell tied for the smallest distance is kept, so the final pick among them
                // is random.
                if (distance > nearestDistance) continue;
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest.Clear();
                }
                nearest.Add(new GridPos(row, column));
            }

            if (nearest.Count == 0) return false;

            GridPos target = nearest[UnityEngine.Random.Range(0, nearest.Count)];
            UnitType unit = TacticalSupplyUnitTypes[
                UnityEngine.Random.Range(0, TacticalSupplyUnitTypes.Length)];
            Board[target.Row, target.Col] = CreateUnit(owner, unit);
            return true;
        }

        public bool HasHQ(Player player)
        {
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (Board[r, c]?.Owner == player && Board[r, c].Type == UnitType.HQ) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the side has any usable officer ability from the listed officers, any legal
        /// move or attack by a unit with positive Move, or an officer still waiting to enter before
        /// its retreat round.
        /// </summary>
        public bool HasAnyLegalMove(Player player)
        {
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                UnitState unit = Board[r, c];
                if (unit == null || unit.Owner != player) continue;
                if (unit.IsElaraTransport && CanDeployElaraInfantry(new GridPos(r, c))) return true;
                if (unit.IsOfficer && unit.Officer.OfficerId == "lyra-sen"
                    && HasValidLyraGateTarget(new GridPos(r, c), unit)) return true;
                if (unit.IsOfficer && unit.Officer.OfficerId == "talia-rourke"
                    && (CanActivateTaliaHide(unit) || IsTaliaDroneReady(unit))) return true;
                if (unit.IsOfficer && unit.Officer.OfficerId == "cassian-veyr"
                    && (HasCassianGateTarget(new GridPos(r, c), unit)
                    || HasCassianConversionTarget(new GridPos(r, c), unit))) return true;
                if (unit.IsOfficer && unit.Officer.OfficerId == "kael-draven"
                    && HasKaelBlitzkriegTarget(new GridPos(r, c), unit)) return true;
                if (unit.IsOfficer && unit.Officer.OfficerId == "jarek-tal"
                    && HasJarekBreachingOrderTarget(new GridPos(r, c), unit)) return true;
                if (unit.IsOfficer && unit.Officer.OfficerId == "varek-thorne"
                    && CanCallVarekArtillery(new GridPos(r, c), unit)) return true;
                if (unit.IsOfficer && unit.Officer.OfficerId == "nyx-var"
                    && (CanActivateNyxFreeze(unit) || CanCastNyxGhosts(unit))) return true;
                if (unit.IsOfficer && unit.Officer.OfficerId == "mara-vex"
                    && HasMaraTakeoverTarget(new GridPos(r, c), unit)) return true;
                if (UnitRules.For(unit).Move <= 0) continue;

                for (int tr = 0; tr < Rows; tr++)
                for (int tc = 0; tc < Columns; tc++)
                {
                    if (IsLegal(new GridPos(r, c), new GridPos(tr, tc))) return true;
                }
            }

            // A waiting officer counts as an option, so a side is not declared stuck while that
            // officer is still due to arrive.
            foreach (OfficerDeployment deployment in officerDeployments)
            {
                UnitState officer = deployment.Unit;
                if (!deployment.Deployed && officer != null && officer.Owner == player && officer.IsOfficer &&
                    (officer.Officer.RetreatRound <= 0 || Round < officer.Officer.RetreatRound)) return true;
            }

            return false;
        }

        /// <summary>
        /// Scores every legal move of every unit with positive Move using EvaluateMove and keeps
        /// the highest. The added noise below 0.01 only breaks ties between equal scores.
        /// </summary>
        public bool TryFindBestMove(Player player, out MoveChoice best)
        {
            best = default(MoveChoice);
            bool found = false;
            float bestScore = float.NegativeInfinity;

            for (int fr = 0; fr < Rows; fr++)
            for (int fc = 0; fc < Columns; fc++)
            {
                UnitState unit = Board[fr, fc];
                if (unit == null || unit.Owner != player || UnitRules.For(unit).Move <= 0) continue;
                GridPos from = new GridPos(fr, fc);
                // Gate lookup is potentially broad. Reuse the active unit's
                // strongest legal gate entry for every destination evaluation.
                GridPos? usefulGate = null;
                if (TryFindUsefulGateEntry(player, from, out GridPos gateEntry)) usefulGate = gateEntry;

                for (int tr = 0; tr < Rows; tr++)
                for (int tc = 0; tc < Columns; tc++)
                {
                    GridPos to = new GridPos(tr, tc);
                    if (!IsLegal(from, to)) continue;

                    float score = EvaluateMove(player, from, to, usefulGate) + UnityEngine.Random.value * 0.01f;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        best = new MoveChoice(from, to, score);
                        found = true;
                    }
                }
            }

            return found;
        }

        // Evaluates every legal action for one AI side, sorts by strategic value and then
        // picks a rank after random noise. Low skill means very noisy, therefore mostly
        // weak/average moves; high skill remains noisy but concentrates on the best list.
        public bool TryFindAiMove(Player player, float skill, out MoveChoice choice)
        {
            List<MoveChoice> candidates = new List<MoveChoice>();
            for (int fr = 0; fr < Rows; fr++)
            for (int fc = 0; fc < Columns; fc++)
            {
                UnitState unit = Board[fr, fc];
                if (unit == null || unit.Owner != player || UnitRules.For(unit).Move <= 0) continue;
                GridPos from = new GridPos(fr, fc);
                GridPos? usefulGate = null;
                if (TryFindUsefulGateEntry(player, from, out GridPos gateEntry)) usefulGate = gateEntry;
                for (int tr = 0; tr < Rows; tr++)
                for (int tc = 0; tc < Columns; tc++)
                {
                    GridPos to = new GridPos(tr, tc);
                    if (!IsLegal(from, to)) continue;
                    float score = EvaluateMove(player, from, to, usefulGate) + UnityEngine.Random.value * 0.01f;
                    candidates.Add(new MoveChoice(from, to, score));
                }
            }
            if (candidates.Count == 0) { choice = default(MoveChoice); return false; }

            // Sorted best first. Example: skill 0 allows the top 7 moves with bias 0.7, so a
            // random value of 0.5 gives about 0.62 times 7 and index 4; skill 0.5 allows 4 moves
            // with bias 1.55; skill 1 always takes the best move.
            candidates.Sort((MoveChoice left, MoveChoice right) => right.Score.CompareTo(left.Score));
            skill = Mathf.Clamp01(skill);
            // Choose among the best-ranked legal moves. Lower skill widens the band
            // and flattens the bias toward the top of the list.
            int allowedChoices = Mathf.Min(candidates.Count,
                Mathf.RoundToInt(Mathf.Lerp(7f, 1f, skill)));
            float topRankBias = Mathf.Lerp(0.7f, 2.4f, skill);
            // The Min covers a random value of exactly 1, which would otherwise index one past the
            // allowed band.
            int selected = Mathf.Min(allowedChoices - 1,
                Mathf.FloorToInt(Mathf.Pow(UnityEngine.Random.value, topRankBias) * allowedChoices));
            choice = candidates[selected];
            return true;
        }

        /// <summary>
        /// Considers only Kael destinations that a normal legal move cannot reach, so the ability
        /// is suggested only where it adds reach.
        /// </summary>
        public bool TryFindBestKaelBlitzkriegMove(Player player, out MoveChoice best)
        {
            best = default(MoveChoice);
            bool found = false;
            float bestScore = float.NegativeInfinity;

            for (int fr = 0; fr < Rows; fr++)
            for (int fc = 0; fc < Columns; fc++)
            {
                UnitState unit = Board[fr, fc];
                if (unit?.IsOfficer != true || unit.Officer.OfficerId != "kael-draven"
                    || unit.Owner != player || !IsKaelBlitzkriegReady(unit)) continue;

                GridPos from = new GridPos(fr, fc);
                GridPos? usefulGate = null;
                if (TryFindUsefulGateEntry(player, from, out GridPos gateEntry)) usefulGate = gateEntry;
                for (int tr = 0; tr < Rows; tr++)
                for (int tc = 0; tc < Columns; tc++)
                {
                    GridPos to = new GridPos(tr, tc);
                    if (!IsValidKaelBlitzkriegMove(from, to, unit) || IsLegal(from, to)) continue;

                    float score = EvaluateMove(player, from, to, usefulGate) + UnityEngine.Random.value * 0.01f;
                    if (score <= bestScore) continue;
                    bestScore = score;
                    best = new MoveChoice(from, to, score);
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Scores one legal move for the AI. An empty destination is followed through a jump gate.
        /// Stepping onto an own unit scores only as a transport load. Attacks score by target type,
        /// expected damage without the random roll, counterattack, a bonus for finishing and a
        /// penalty for a losing trade. Plain moves score terrain, boosts, drops and distance gained
        /// toward boosts, enemies, drops, gates, objectives and an attackable enemy HQ.
        /// </summary>
        private float EvaluateMove(Player player, GridPos from, GridPos to, GridPos? usefulGate)
        {
            UnitState mover = Board[from.Row, from.Col];
            UnitState target = Board[to.Row, to.Col];
            GridPos resultingPosition = to;
            // An empty destination that is an open gate is scored at the gate's exit, where the
            // unit would end up.
            if (target == null && TryGetOpenJumpGateExit(to, player, out GridPos exit)) resultingPosition = exit;
            float destinationBonus = BoostValue(Boosts[resultingPosition.Row, resultingPosition.Col]);
            float sourceBonus = BoostValue(Boosts[from.Row, from.Col]);

            if (target != null && target.Owner == player)
            {
                // Stepping onto an own unit is only a load into a transport with free space; any
                // other such move scores negative infinity.
                return mover.IsAircraftTransport && mover.HasCargoSpace ? 26f - sourceBonus * 0.5f : float.NegativeInfinity;
            }

            if (target != null)
            {
                UnitStats attacker = UnitRules.For(mover), defender = UnitRules.For(target);
                int attackRoll = Mathf.Max(1, attacker.Attack + AttackBonus(from) - defender.Defence - DefenceBonus(to));
                int counterRoll = Mathf.Max(1, defender.Attack + AttackBonus(to) - attacker.Defence - DefenceBonus(from));
                bool finishes = attackRoll >= target.Hp;
                bool riskyTrade = counterRoll >= mover.Hp && !finishes;

                int targetValue;
                switch (target.Type)
                {
                    case UnitType.Artillery: targetValue = 34; break;
                    case UnitType.Tank: targetValue = 28; break;
                    case UnitType.Aircraft: targetValue = 25; break;
                    case UnitType.Mech: targetValue = 22; break;
                    case UnitType.Scout: targetValue = 16; break;
                    case UnitType.Soldier: targetValue = 18; break;
                    // Types outside the list, the HQ included, get 1200, far above any unit.
                    default: targetValue = 1200; break;
                }
                // Example: attacking a tank (28) with expected damage 3 and counter 1 scores 105 +
                // 28 + 42 - 9 = 166; if that damage finishes the tank, 90 is added plus part of
                // any drop value.
                float score = 105f + targetValue + attackRoll * 14 - counterRoll * 9;
                if (finishes) score += 90f;
                if (riskyTrade) score -= 150f;
                // Taking the tile also collects its tactical drop.
                if (finishes)
                {
                    score += TacticalDropValue(TacticalDrops[to.Row, to.Col], mover) * 0.85f;
                }
                // Damage the target has already taken adds 8 per missing hit point, pulling
                // attacks toward wounded targets.
                if (target.Hp < defender.Hp) score += (defender.Hp - target.Hp) * 8f;
                score += destinationBonus * 0.55f - sourceBonus * 0.45f;
                return score;
            }

            // A plain move starts at 12, adds the destination's boost value and the drop lying
            // there, and subtracts most of the boost value being left behind.
            float value = 12f + destinationBonus - sourceBonus * 0.7f
                + TacticalDropValue(TacticalDrops[resultingPosition.Row, resultingPosition.Col], mover);
            switch (Terrain[resultingPosition.Row, resultingPosition.Col])
            {
                case TerrainType.Stronghold: value += 14; break;
                case TerrainType.Hill: value += 9; break;
                case TerrainType.Forest: value += 7; break;
                case TerrainType.Road: value += 4; break;
            }
            if (TryFindNearestStrategicBoost(player, from, out GridPos boost))
            {
                // DistanceImprovement is positive when the move ends closer. Example: going from 6
                // to 4 fields away from a boost adds 2 times 13 = 26.
                value += DistanceImprovement(from, resultingPosition, boost) * 13;
            }
            if (TryFindNearestEnemy(player, from, out GridPos enemy))
            {
                value += DistanceImprovement(from, resultingPosition, enemy) * 10;
            }
            if (TryFindBestTacticalDropTarget(mover, from, out GridPos drop, out float dropValue)
                && !resultingPosition.Equals(drop))
            {
                float dropWeight = Mathf.Lerp(5f, 13f, Mathf.Clamp01(dropValue / 120f));
                value += DistanceImprovement(from, resultingPosition, drop) * dropWeight;
            }
            // The gate pull applies only to moves that do not already pass through a gate.
            if (resultingPosition.Equals(to) && usefulGate.HasValue)
                value += DistanceImprovement(from, to, usefulGate.Value) * 42;
            if (player == Player.P2 && AiObjective.HasValue)
            {
                value += DistanceImprovement(from, resultingPosition, AiObjective.Value) * 18;
            }
            if (TryFindNearestMissionObjective(player, from, out GridPos objective))
            {
                value += DistanceImprovement(from, resultingPosition, objective) * 20;
            }
            Player enemyPlayer = player == Player.P1 ? Player.P2 : Player.P1;
            if (CanAttackHQ(enemyPlayer))
            {
                GridPos enemyHq = FindHQ(enemyPlayer);
                if (enemyHq.Row >= 0) value += DistanceImprovement(from, resultingPosition, enemyHq) * 14;
            }

            // A move that ends on a gate is also scored by where the gate leads.
            if (!resultingPosition.Equals(to))
            {
                // A gate exit earns 24 per field gained toward the best strategic target plus a
                // flat 6.
                value += BestStrategicDistanceImprovement(player, from, resultingPosition) * 24;
                value += 6f;
            }
            return value;
        }

        /// <summary>
        /// Value of a boost tile when scoring where a unit stands or moves.
        /// </summary>
        private static float BoostValue(BoostType boost)
        {
            switch (boost)
            {
                case BoostType.Attack: return 105;
                case BoostType.Defence: return 88;
                case BoostType.Speed: return 72;
                default: return 0;
            }
        }

        // Value of a tactical drop for the given unit.
        private float TacticalDropValue(TacticalDropType drop, UnitState unit)
        {
            UnitStats stats = UnitRules.For(unit);
            // Healing is worth nothing at full health; otherwise 42 plus up to 58 by the missing
            // share, and 10 more for officers. Example: 5 of 10 Hp gives 42 + 29 = 71.
            if (drop == TacticalDropType.Healing)
            {
                float missing = Mathf.Max(0f, stats.Hp - unit.Hp);
                return missing <= 0f ? 0f : 42f + missing / stats.Hp * 58f + (unit.IsOfficer ? 10f : 0f);
            }
            if (drop == TacticalDropType.Ammo)
            {
                // Ammo: 43 plus 5 per attack point minus 8 per active attack buff, at least 28.
                // Example: attack 3 without buffs gives 58.
                return Mathf.Max(28f, 43f + stats.Attack * 5f
                    - CountActiveTimedEffects(unit.TacticalAttackBuffExpiries) * 8f);
            }
            if (drop == TacticalDropType.Shield)
            {
                // Shield: 47 plus 6 per missing Hp plus 4 per defence point below 3, minus 8 per
                // active defence buff, at least 30. Example: 2 Hp missing and defence 2 give 47 +
                // 12 + 4 = 63.
                return Mathf.Max(30f, 47f + Mathf.Max(0f, stats.Hp - unit.Hp) * 6f
                    + Mathf.Max(0, 3 - stats.Defence) * 4f
                    - CountActiveTimedEffects(unit.TacticalDefenceBuffExpiries) * 8f);
            }
            // A supply crate creates an independent new unit.
            return drop == TacticalDropType.Supply ? 120f : 0f;
        }

        /// <summary>
        /// Picks the drop with the best value minus 7 per field of distance, ignoring drops under
        /// own units, and succeeds only when that score stays positive. Example: a supply drop 10
        /// fields away scores 120 - 70 = 50.
        /// </summary>
        private bool TryFindBestTacticalDropTarget(UnitState unit, GridPos origin,
            out GridPos best, out float value)
        {
            best = default(GridPos);
            value = 0f;
            float bestScore = float.NegativeInfinity;
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                TacticalDropType drop = TacticalDrops[row, column];
                if (drop == TacticalDropType.None || Board[row, column]?.Owner == unit.Owner) continue;
                float localValue = TacticalDropValue(drop, unit);
                if (localValue <= 0f) continue;

                GridPos target = new GridPos(row, column);
                float score = localValue - Manhattan(origin, target) * 7f;
                if (score <= bestScore) continue;
                bestScore = score;
                best = target;
                value = localValue;
            }
            return bestScore > 0f;
        }

        /// <summary>
        /// Nearest boost tile not occupied by an own unit; enemy-held boosts count, and ties keep
        /// the first in row-major order.
        /// </summary>
        private bool TryFindNearestStrategicBoost(Player player, GridPos origin, out GridPos best)
        {
            best = default(GridPos);
            int bestDistance = int.MaxValue;
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (Boosts[r, c] == BoostType.None || Board[r, c]?.Owner == player) continue;
                GridPos candidate = new GridPos(r, c);
                int distance = Manhattan(origin, candidate);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = candidate;
                }
            }
            return bestDistance != int.MaxValue;
        }

        /// <summary>
        /// Nearest enemy unit other than the HQ, ghosts included; ties keep the first in row-major
        /// order.
        /// </summary>
        private bool TryFindNearestEnemy(Player player, GridPos origin, out GridPos best)
        {
            best = default(GridPos);
            int bestDistance = int.MaxValue;
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                UnitState unit = Board[r, c];
                if (unit == null || unit.Owner == player || unit.Type == UnitType.HQ) continue;
                GridPos candidate = new GridPos(r, c);
                int distance = Manhattan(origin, candidate);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = candidate;
            }
            return bestDistance != int.MaxValue;
        }

        /// <summary>
        /// Nearest mission objective the side may use; ties keep the first in row-major order.
        /// </summary>
        private bool TryFindNearestMissionObjective(Player player, GridPos origin, out GridPos best)
        {
            best = default(GridPos);
            int bestDistance = int.MaxValue;
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (!IsMissionObjective(r, c) ||
                    !CanFactionUse(GetSpecialSettings(r, c), player)) continue;
                GridPos candidate = new GridPos(r, c);
                int distance = Manhattan(origin, candidate);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = candidate;
            }
            return bestDistance != int.MaxValue;
        }

        /// <summary>
        /// Returns the open gate entry that most shortens the route from origin to any strategic
        /// target, counting the walk to the entry and from its exit. Only strictly positive gains
        /// count.
        /// </summary>
        private bool TryFindUsefulGateEntry(Player player, GridPos origin, out GridPos best)
        {
            best = default(GridPos);
            int bestGain = 0;

            // Bounded heuristic rather than a global search: the unit may first
            // approach the entry and enter it on a later move.
            for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                GridPos entry = new GridPos(row, column);
                if (!TryGetOpenJumpGateExit(entry, player, out GridPos exit)) continue;

                for (int tr = 0; tr < Rows; tr++)
                for (int tc = 0; tc < Columns; tc++)
                {
                    GridPos objective = new GridPos(tr, tc);
                    if (!IsStrategicTarget(player, objective)) continue;

                    // Compare distances instead of rewarding arrival at a gate blindly.
                    int direct = Manhattan(origin, objective);
                    // Example: a target 9 fields away directly, an entry 2 away and an exit 3 from
                    // the target give a gain of 9 - 5 = 4.
                    int viaGate = Manhattan(origin, entry) + Manhattan(exit, objective);
                    int gain = direct - viaGate;
                    if (gain > bestGain)
                    {
                        bestGain = gain;
                        best = entry;
                    }
                }
            }

            return bestGain > 0;
        }

        /// <summary>
        /// Largest distance gain toward any strategic target, never negative.
        /// </summary>
        private int BestStrategicDistanceImprovement(Player player, GridPos from, GridPos destination)
        {
            int bestImprovement = 0;
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                GridPos target = new GridPos(r, c);
                if (IsStrategicTarget(player, target)) bestImprovement = Mathf.Max(bestImprovement, DistanceImprovement(from, destination, target));
            }
            return bestImprovement;
        }

        /// <summary>
        /// Positive when to is closer to target than from, negative when it is farther.
        /// </summary>
        private static int DistanceImprovement(GridPos from, GridPos to, GridPos target)
        {
            return Manhattan(from, target) - Manhattan(to, target);
        }

        private static int Manhattan(GridPos a, GridPos b)
        {
            return Mathf.Abs(a.Row - b.Row) + Mathf.Abs(a.Col - b.Col);
        }

        /// <summary>
        /// Returns (-1, -1) when the side has no HQ; the code here tests Row before using the
        /// result.
        /// </summary>
        private GridPos FindHQ(Player player)
        {
            for (int r = 0; r < Rows; r++)
            for (int c = 0; c < Columns; c++)
            {
                if (Board[r, c]?.Owner == player && Board[r, c].Type == UnitType.HQ) return new GridPos(r, c);
            }
            return new GridPos(-1, -1);
        }
    }
}
