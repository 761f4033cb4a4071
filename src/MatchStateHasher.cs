/*
 * Reduces a match snapshot to a 16-digit hexadecimal fingerprint so that two game states can be
 * compared by a short string. Compute walks the global fields, then the cells sorted by row and
 * column, then the officer deployments sorted by id, and feeds every value into one running
 * StableHash in a fixed order. CollectUnit first gathers the units found on cells, in officer
 * deployments and inside cargo into a dictionary keyed by unit id. Those units are hashed last, in
 * id order, so each unit counts once wherever it was met. Every value is turned into invariant
 * text before hashing, so the result does not depend on the machine's culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ArchBattle
{
    public static class MatchStateHasher
    {
        /// <summary>
        /// A null model yields an empty string; any other model has its captured snapshot hashed.
        /// </summary>
        public static string Compute(ArchBattleModel model)
        {
            return model == null ? string.Empty : Compute(model.CaptureState());
        }

        public static string Compute(ArchBattleModelSnapshot state)
        {
            // A null snapshot yields an empty string, which never equals a real hash because those
            // always have 16 digits.
            if (state == null)
            {
                return string.Empty;
            }

            // The order of the Add calls below is part of the result. Reordering, inserting or
            // removing a call changes every hash, so both sides that compare hashes must run the
            // same sequence.
            var hash = new StableHash();
            hash.Add(state.Rows);
            hash.Add(state.Columns);
            hash.Add(state.Turn);
            hash.Add(state.Round);
            hash.Add(state.GameOver);
            hash.Add(state.Result);
            hash.Add(state.UsesPathMovement);
            hash.Add(state.TacticalDropsEnabled);
            hash.Add(state.HasPendingTacticalDrop);
            hash.Add(state.PendingTacticalDropRow);
            hash.Add(state.PendingTacticalDropColumn);
            hash.Add(state.PendingTacticalDropType);
            hash.Add(state.HasAiObjective);
            hash.Add(state.AiObjectiveRow);
            hash.Add(state.AiObjectiveColumn);
            hash.Add(state.NextUnitId);
            hash.Add(state.NextActionSequence);
            hash.Add(state.UnitAbilityUsedThisTurn);
            hash.Add(state.UnitAbilityActorId);

            // The cells are copied before sorting, so the caller's list keeps its order. Sorting
            // by row and then column makes the hash independent of the order in which the snapshot
            // listed the cells.
            var cells = state.Cells == null ? new List<ModelCellSnapshot>() : new List<ModelCellSnapshot>(state.Cells);
            cells.Sort(delegate(ModelCellSnapshot left, ModelCellSnapshot right)
            {
                return left.Row != right.Row ? left.Row.CompareTo(right.Row) : left.Column.CompareTo(right.Column);
            });
            var units = new Dictionary<int, UnitEntry>();
            foreach (ModelCellSnapshot cell in cells)
            {
                // Null entries add nothing to the hash.
                if (cell == null)
                {
                    continue;
                }

                hash.Add(cell.Row);
                hash.Add(cell.Column);
                hash.Add(cell.Terrain);
                // A null tile name is hashed as an empty string, so null and empty give the same
                // hash.
                hash.Add(cell.TerrainTile ?? string.Empty);
                hash.Add(cell.TerrainRotation);
                hash.Add(cell.Boost);
                hash.Add(cell.Special);
                hash.Add(cell.TacticalDrop);
                hash.Add(cell.TacticalDropSpawnRound);
                // Settings on a cell without a special tile are hashed as absent, so leftover
                // settings there do not change the hash.
                Add(hash, cell.Special == SpecialTileType.None ? null : cell.SpecialSettings);
                hash.Add(cell.SpecialUses);
                hash.Add(cell.FactoryHasOrder);
                hash.Add(cell.FactoryOrderUnit);
                hash.Add(cell.FactoryOrderOwner);
                hash.Add(cell.FactoryTurnsRemaining);
                hash.Add(cell.ObjectiveProgressP1);
                hash.Add(cell.ObjectiveProgressP2);
                hash.Add(cell.ObjectiveCompletedP1);
                hash.Add(cell.ObjectiveCompletedP2);
                // Units are only collected here and are hashed after all cells and officers. A
                // cell unit gets cargo parent 0 and cargo index -1.
                CollectUnit(cell.Unit, cell.Row, cell.Column, 0, -1, units);
            }

            var officers = state.OfficerDeployments == null
                ? new List<OfficerDeploymentSnapshot>()
                : new List<OfficerDeploymentSnapshot>(state.OfficerDeployments);
            officers.Sort(delegate(OfficerDeploymentSnapshot left, OfficerDeploymentSnapshot right)
            {
                // Ordinal comparison keeps the order independent of culture. A null entry or id
                // compares as null, which sorts before any id.
                return string.CompareOrdinal(left == null ? null : left.OfficerId, right == null ? null : right.OfficerId);
            });
            foreach (OfficerDeploymentSnapshot officer in officers)
            {
                if (officer == null)
                {
                    continue;
                }

                hash.Add(officer.OfficerId);
                hash.Add(officer.EntryRow);
                hash.Add(officer.EntryColumn);
                hash.Add(officer.Deployed);
                hash.Add(officer.AirStrikesUsed);
                hash.Add(officer.LastAirStrikeRound);
                hash.Add(officer.EntryCount);
                hash.Add(officer.NextEntryRound);
                // Officer units carry row and column -1. A unit already met on a cell keeps its
                // cell position, because the dictionary keeps the first entry for each id.
                CollectUnit(officer.Unit, -1, -1, 0, -1, units);
            }

            // Sorting by unit id makes the order of unit data independent of where each unit was
            // found.
            var unitEntries = new List<UnitEntry>(units.Values);
            unitEntries.Sort(delegate(UnitEntry left, UnitEntry right)
            {
                return left.Unit.UnitId.CompareTo(right.Unit.UnitId);
            });
            foreach (UnitEntry entry in unitEntries)
            {
                Add(hash, entry);
            }

            // X16 writes the 64-bit value as exactly 16 uppercase hex digits, padded with leading
            // zeros.
            return hash.Value.ToString("X16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Records a unit and then, depth first, every unit in its cargo, each with its board
        /// position or its parent and slot index. A unit that is null, has an id of 0 or less, or
        /// is already recorded is skipped together with its cargo, so a unit that appears twice is
        /// never walked again.
        /// </summary>
        private static void CollectUnit(
            UnitStateSnapshot unit,
            int row,
            int column,
            int cargoParentId,
            int cargoIndex,
            Dictionary<int, UnitEntry> units)
        {
            if (unit == null || unit.UnitId <= 0 || units.ContainsKey(unit.UnitId))
            {
                return;
            }

            units.Add(unit.UnitId, new UnitEntry
            {
                Unit = unit,
                Row = row,
                Column = column,
                CargoParentId = cargoParentId,
                CargoIndex = cargoIndex
            });
            if (unit.Cargo == null)
            {
                return;
            }

            for (int i = 0; i < unit.Cargo.Count; i++)
            {
                // Cargo units have no board position of their own, so their row and column are -1.
                // The carrying unit's id and the slot index i record where they sit.
                CollectUnit(unit.Cargo[i], -1, -1, unit.UnitId, i, units);
            }
        }

        /// <summary>
        /// Hashes one collected unit: its id, its position or cargo slot, then its state fields and
        /// its buff lists in a fixed order.
        /// </summary>
        private static void Add(StableHash hash, UnitEntry entry)
        {
            UnitStateSnapshot unit = entry.Unit;
            hash.Add(unit.UnitId);
            hash.Add(entry.Row);
            hash.Add(entry.Column);
            hash.Add(entry.CargoParentId);
            hash.Add(entry.CargoIndex);
            hash.Add(unit.Owner);
            hash.Add(unit.Type);
            hash.Add(unit.Hp);
            Add(hash, unit.Officer);
            hash.Add(unit.OfficerRetreated);
            hash.Add(unit.TaliaHiddenUntilRound);
            hash.Add(unit.TaliaHideReadyRound);
            hash.Add(unit.TaliaHiddenAttackAvailable);
            hash.Add(unit.TaliaDroneReadyRound);
            hash.Add(unit.DroneDefenceDebuffUntilRound);
            hash.Add(unit.CassianConversionReadyRound);
            hash.Add(unit.KaelBlitzkriegReadyRound);
            hash.Add(unit.JarekBreachingOrderReadyRound);
            hash.Add(unit.JarekBreachingOrder);
            hash.Add(unit.VarekArtilleryCalled);
            hash.Add(unit.NyxFreezeUsed);
            hash.Add(unit.NyxGhostsCast);
            hash.Add(unit.NyxFrozenUntilRound);
            hash.Add(unit.IsNyxGhost);
            hash.Add(unit.SeleneAttackBuffUntilRound);
            Add(hash, unit.TacticalAttackBuffExpiries);
            Add(hash, unit.TacticalDefenceBuffExpiries);
            Add(hash, unit.TacticalAttackDebuffExpiries);
            Add(hash, unit.TacticalDefenceDebuffExpiries);
            Add(hash, unit.TacticalMoveDebuffExpiries);
            hash.Add(unit.UnitAbilityReadyRound);
            hash.Add(unit.SoldierFortified);
        }

        /// <summary>
        /// The count goes in before the elements, so the boundary between consecutive lists is part
        /// of the hash. Attack [1] with defence [2, 3] feeds 1, 1, 2, 2, 3, while [1, 2] with [3]
        /// feeds 2, 1, 2, 1, 3. A null list is hashed as count 0, the same as an empty one.
        /// </summary>
        private static void Add(StableHash hash, List<int> values)
        {
            hash.Add(values == null ? 0 : values.Count);
            if (values == null)
            {
                return;
            }

            for (int i = 0; i < values.Count; i++)
            {
                hash.Add(values[i]);
            }
        }

        private static void Add(StableHash hash, OfficerUnitSettings value)
        {
            // A presence flag comes first, so a missing settings object hashes differently from
            // one whose fields are all default.
            hash.Add(value != null);
            if (value == null)
            {
                return;
            }

            hash.Add(value.OfficerId);
            hash.Add(value.DisplayName);
            hash.Add(value.SpriteResourcePath);
            hash.Add(value.Attack);
            hash.Add(value.Defence);
            hash.Add(value.Move);
            hash.Add(value.MaxHp);
            hash.Add(value.EntryRound);
            hash.Add(value.RetreatRound);
            hash.Add(value.CargoCapacity);
            hash.Add(value.AirStrikeInterval);
            hash.Add(value.AirStrikeLimit);
            hash.Add(value.ElaraFirstEntryInfantry);
            hash.Add(value.ElaraLaterEntryInfantry);
            hash.Add(value.ElaraReturnDelay);
            hash.Add(value.TaliaDroneCooldown);
            hash.Add(value.TaliaDroneDebuffDuration);
            hash.Add(value.DefeatMode);
            hash.Add(value.RetreatStatusGerman);
            hash.Add(value.RetreatStatusEnglish);
        }

        private static void Add(StableHash hash, SpecialTileSettings value)
        {
            // Uses the same presence-flag pattern as the officer settings above: absent settings
            // hash only a false flag.
            hash.Add(value != null);
            if (value == null)
            {
                return;
            }

            hash.Add(value.Access);
            hash.Add(value.GateChannel);
            hash.Add(value.ProductionInterval);
            hash.Add(value.FactoryUnit);
            hash.Add(value.UsageLimit);
            hash.Add(value.HealingPerRound);
            hash.Add(value.SupplyTrigger);
            hash.Add(value.ObjectiveLogic);
            hash.Add(value.ObjectiveTurns);
            hash.Add(value.IsMissionObjective);
            hash.Add(value.ObjectiveType);
            hash.Add(value.ObjectiveIndex);
            hash.Add(value.ObjectiveDeadlineRound);
            hash.Add(value.ObjectiveRequired);
            hash.Add(value.ObjectiveNameGerman);
            hash.Add(value.ObjectiveNameEnglish);
            hash.Add(value.IsLyraGate);
            hash.Add(value.GateConnectionId);
        }

        /// <summary>
        /// Pairs a unit with where it was found: a cell position, or row and column -1 for officer
        /// and cargo units. CargoParentId and CargoIndex are 0 and -1 unless the unit sits in
        /// another unit's cargo.
        /// </summary>
        private sealed class UnitEntry
        {
            public UnitStateSnapshot Unit;
            public int Row;
            public int Column;
            public int CargoParentId;
            public int CargoIndex;
        }

        /// <summary>
        /// Running 64-bit hash that starts from a fixed seed. Every overload reduces its value to
        /// text and ends in Add(string), so all values share one encoding.
        /// </summary>
        private sealed class StableHash
        {
            public ulong Value { get; private set; } = 14695981039346656037UL;

            public void Add(bool value)
            {
                Add(value ? 1 : 0);
            }

            public void Add(float value)
            {
                // The R format prints a float so that it parses back to the same value. The
                // invariant culture keeps 1.5 from becoming 1,5 on machines that use a comma as
                // the decimal separator.
                Add(value.ToString("R", CultureInfo.InvariantCulture));
            }

            public void Add(long value)
            {
                Add(value.ToString(CultureInfo.InvariantCulture));
            }

            public void Add(int value)
            {
                Add(value.ToString(CultureInfo.InvariantCulture));
            }

            public void Add<T>(T value)
                where T : struct, Enum
            {
                // Enums are hashed by their integer value, so renaming a member keeps the hash but
                // renumbering it changes it.
                Add(Convert.ToInt32(value, CultureInfo.InvariantCulture));
            }

            public void Add(string value)
            {
                // A null string is hashed as the text <null>.
                string text = value ?? "<null>";
                for (int i = 0; i < text.Length; i++)
                {
                    // Each UTF-16 code unit is XORed into the value, and the value is then
                    // multiplied by a fixed constant.
                    Value ^= text[i];
                    Value *= 1099511628211UL;
                }

                // This closing step after every string acts as a separator. Add(12) feeds '1',
                // '2', end, while Add(1) followed by Add(2) feeds '1', end, '2', end, so the two
                // give different hashes.
                Value ^= 255UL;
                Value *= 1099511628211UL;
            }
        }
    }
}
