/*
 * Runs scripted mission logic on top of an ArchBattleModel and records what has already happened,
 * so that configured events and waves fire at most once per id. Each trigger enters through
 * ProcessSignal, which works in a fixed order: it queues matching messages, fires matching events,
 * then spawns matching waves. Each fired event and each spawned wave raises a further signal, so
 * one trigger can chain into others. Callers start or restore a mission, call ProcessRound each
 * round, wrap the model's objective check with ResolveBeforeObjectiveCheck and
 * ResolveAfterObjectiveCheck, and drain queued notices with TryConsumeNotices. Rescue and
 * evacuation objectives are settled here by writing into the model's per-player progress and
 * completion grids. CaptureState and Restore carry the tracking sets and counters through a
 * snapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    /// <summary>
    /// Deterministic local mission director. It uses the existing model, locking/message rules,
    /// evacuation and spawning instead of creating a second gameplay system.
    /// </summary>
    public sealed class GenericMissionRuntime
    {
        /// <summary>
        /// Keys come from ObjectiveKey ("player:objective"), so the same objective code is recorded
        /// separately for P1 and for P2.
        /// </summary>
        private readonly HashSet<string> completedObjectives = new HashSet<string>();
        /// <summary>
        /// Holds configured event ids, or "event:&lt;index&gt;" for unnamed ones, plus the
        /// "failed:" keys from DetectFailedObjectives. All of these share one set.
        /// </summary>
        private readonly HashSet<string> firedEvents = new HashSet<string>();
        private readonly HashSet<string> spawnedWaves = new HashSet<string>();
        private readonly HashSet<string> shownMessages = new HashSet<string>();
        /// <summary>
        /// Keyed by the group id, or by the group's objective ids joined with "+". The count is
        /// kept once per group and is not split by player.
        /// </summary>
        private readonly Dictionary<string, int> evacuationCounters = new Dictionary<string, int>();
        /// <summary>
        /// Notices collect here until TryConsumeNotices hands them out and clears the list.
        /// </summary>
        private readonly List<MissionRuntimeNotice> notices = new List<MissionRuntimeNotice>();
        /// <summary>
        /// Set only through Reset. A null value means no mission is running, and Active then
        /// reports false.
        /// </summary>
        private MissionDefinition mission;
        public bool Active => mission != null;

        /// <summary>
        /// After Reset, this signals MissionStart and then ObjectiveActivated for each objective
        /// visible to P1 only. It ends with a first RoundReached, so items gated on an early round
        /// can fire at once.
        /// </summary>
        public void Start(MissionDefinition definition, ArchBattleModel model)
        {
            Reset(definition);
            if (mission == null || model == null) return;
            ProcessSignal(model, MissionTriggerType.MissionStart);
            foreach (ObjectiveEntry entry in Objectives(model, Player.P1))
                ProcessSignal(model, MissionTriggerType.ObjectiveActivated, entry.Id);
            ProcessRound(model);
        }

        /// <summary>
        /// Reloads the saved sets without raising any signal, so nothing fires again. A missing
        /// snapshot, or one from another mission id, falls back to a fresh Start.
        /// </summary>
        public void Restore(MissionDefinition definition, ArchBattleModel model, GenericMissionRuntimeSnapshot snapshot)
        {
            Reset(definition);
            if (mission == null || model == null || snapshot == null || snapshot.MissionId != mission.Id)
            {
                Start(definition, model);
                return;
            }
            AddAll(completedObjectives, snapshot.CompletedObjectives);
            AddAll(firedEvents, snapshot.FiredEvents);
            AddAll(spawnedWaves, snapshot.SpawnedWaves);
            AddAll(shownMessages, snapshot.ShownMessages);
            if (snapshot.EvacuationCounters != null)
            {
                foreach (MissionCounterSnapshot counter in snapshot.EvacuationCounters)
                    if (counter != null && !string.IsNullOrWhiteSpace(counter.Id))
                        evacuationCounters[counter.Id] = Mathf.Max(0, counter.Value);
            }
            // The evacuation cells in the model's progress and completion grids are derived from
            // the counters. They are rewritten here for both players so that they match the
            // restored counts.
            SynchronizeEvacuationGroups(model);
        }

        /// <summary>
        /// Returns null when no mission is active. The lists are filled in the enumeration order of
        /// the hash sets and dictionary.
        /// </summary>
        public GenericMissionRuntimeSnapshot CaptureState()
        {
            if (mission == null) return null;
            GenericMissionRuntimeSnapshot snapshot = new GenericMissionRuntimeSnapshot { MissionId = mission.Id };
            snapshot.CompletedObjectives.AddRange(completedObjectives);
            snapshot.FiredEvents.AddRange(firedEvents);
            snapshot.SpawnedWaves.AddRange(spawnedWaves);
            snapshot.ShownMessages.AddRange(shownMessages);
            foreach (KeyValuePair<string, int> counter in evacuationCounters)
                snapshot.EvacuationCounters.Add(new MissionCounterSnapshot { Id = counter.Key, Value = counter.Value });
            return snapshot;
        }

        /// <summary>
        /// After Stop, Active is false, so every public resolve method returns without doing
        /// anything.
        /// </summary>
        public void Stop()
        {
            mission = null;
            completedObjectives.Clear();
            firedEvents.Clear();
            spawnedWaves.Clear();
            shownMessages.Clear();
            evacuationCounters.Clear();
            notices.Clear();
        }

        /// <summary>
        /// A rescue's locked cells are stored as row*100+col; row 3, column 7 becomes 307. Codes
        /// stay distinct only while columns stay below 100. A lock lifts once the rescue's
        /// objective counts as completed for rescue.Side.
        /// </summary>
        public bool IsLocked(GridPos position, ArchBattleModel model)
        {
            if (mission?.Rescues == null || model == null) return false;
            foreach (MissionRescueDefinition rescue in mission.Rescues)
            {
                if (rescue == null || ObjectiveCompleted(model, rescue.ObjectiveId, rescue.Side)) continue;
                if (rescue.LockedCoordinates != null && rescue.LockedCoordinates.Contains(position.Row * 100 + position.Col))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Any rescue tile counts as managed. An evacuate tile counts only when its objective code
        /// appears in some evacuation group's ObjectiveIds.
        /// </summary>
        public bool ManagesObjective(SpecialTileSettings settings)
        {
            if (!Active || settings == null) return false;
            if (settings.ObjectiveType == MissionObjectiveType.Rescue) return true;
            if (settings.ObjectiveLogic != MissionObjectiveLogic.Evacuate || mission.EvacuationGroups == null) return false;
            string code = ArchBattleModel.ObjectiveCode(settings);
            foreach (MissionEvacuationGroupDefinition group in mission.EvacuationGroups)
                if (group?.ObjectiveIds != null && group.ObjectiveIds.Contains(code)) return true;
            return false;
        }

        /// <summary>
        /// Rescues and evacuations set completion flags before failure detection runs. This order
        /// lets an objective finished on this call escape being reported as failed.
        /// </summary>
        public void ResolveBeforeObjectiveCheck(ArchBattleModel model, Player player)
        {
            if (!Active || model == null) return;
            ResolveRescues(model, player);
            ResolveEvacuationGroups(model, player);
            DetectFailedObjectives(model, player);
        }

        /// <summary>
        /// HashSet.Add returns false for a key already recorded, so ObjectiveCompleted is signalled
        /// only once per player and objective.
        /// </summary>
        public void ResolveAfterObjectiveCheck(ArchBattleModel model, Player player)
        {
            if (!Active || model == null) return;
            foreach (ObjectiveEntry entry in Objectives(model, player))
                if (entry.Completed && completedObjectives.Add(ObjectiveKey(player, entry.Id)))
                    ProcessSignal(model, MissionTriggerType.ObjectiveCompleted, entry.Id);
        }

        public void ProcessRound(ArchBattleModel model)
        {
            if (!Active || model == null) return;
            ProcessSignal(model, MissionTriggerType.RoundReached);
        }

        public void ResolveOutcome(ArchBattleModel model, bool success)
        {
            if (!Active || model == null) return;
            ProcessSignal(model, success ? MissionTriggerType.MissionVictory : MissionTriggerType.MissionDefeat);
        }

        public bool TryConsumeNotices(out List<MissionRuntimeNotice> result)
        {
            // Sorts by Priority, highest first; a priority of 5 comes before 0. List.Sort is not
            // stable, so notices with equal priority may change order.
            if (notices.Count == 0) { result = null; return false; }
            notices.Sort((left, right) => right.Priority.CompareTo(left.Priority));
            result = new List<MissionRuntimeNotice>(notices);
            notices.Clear();
            return true;
        }

        private void Reset(MissionDefinition definition)
        {
            Stop();
            // Stop runs first, so a new mission never inherits the sets or counters of the
            // previous one.
            mission = definition == null ? null : MissionDefinition.Snapshot(definition);
        }

        private static void AddAll(HashSet<string> target, List<string> source)
        {
            if (source == null) return;
            foreach (string value in source)
                if (!string.IsNullOrWhiteSpace(value)) target.Add(value);
        }

        /// <summary>
        /// A rescue objective completes when any unit of the player stands on the rescue tile or
        /// orthogonally next to it. Units on locked cells do not count. Its progress is set to 1.
        /// </summary>
        private void ResolveRescues(ArchBattleModel model, Player player)
        {
            foreach (ObjectiveEntry entry in Objectives(model, player))
            {
                if (entry.Settings.ObjectiveType != MissionObjectiveType.Rescue || entry.Completed) continue;
                if (!HasRescuerAtOrAdjacent(model, entry.Position, player)) continue;
                int[,] progress = player == Player.P1 ? model.ObjectiveProgressP1 : model.ObjectiveProgressP2;
                bool[,] completed = player == Player.P1 ? model.ObjectiveCompletedP1 : model.ObjectiveCompletedP2;
                progress[entry.Position.Row, entry.Position.Col] = 1;
                completed[entry.Position.Row, entry.Position.Col] = true;
            }
        }

        /// <summary>
        /// Scans the whole board and tests Manhattan distance ≤ 1. For a target at (4,4), units at
        /// (4,4), (3,4), (5,4), (4,3) and (4,5) qualify, while a diagonal unit at (3,3) is at
        /// distance 2 and does not.
        /// </summary>
        private bool HasRescuerAtOrAdjacent(ArchBattleModel model, GridPos target, Player player)
        {
            for (int row = 0; row < model.Rows; row++)
            for (int column = 0; column < model.Columns; column++)
            {
                GridPos position = new GridPos(row, column);
                UnitState unit = model.Board[row, column];
                if (unit == null || unit.Owner != player || IsLocked(position, model)) continue;
                if (Mathf.Abs(row - target.Row) + Mathf.Abs(column - target.Col) <= 1) return true;
            }
            return false;
        }

        /// <summary>
        /// Each call removes at most one unit per group because of the break below. The counter is
        /// stored only while the group is still short of its required count.
        /// </summary>
        private void ResolveEvacuationGroups(ArchBattleModel model, Player player)
        {
            if (mission.EvacuationGroups == null) return;
            foreach (MissionEvacuationGroupDefinition group in mission.EvacuationGroups)
            {
                if (group == null || group.ObjectiveIds == null || group.ObjectiveIds.Count == 0) continue;
                // With no Id and objective ids ["A","B"], the key is "A+B".
                // SynchronizeEvacuationGroups builds the same key, so both methods read the same
                // counter.
                string id = string.IsNullOrWhiteSpace(group.Id) ? string.Join("+", group.ObjectiveIds) : group.Id;
                int count = evacuationCounters.TryGetValue(id, out int stored) ? stored : 0;
                // A RequiredCount of zero or below is treated as 1.
                int required = Mathf.Max(1, group.RequiredCount);
                // A unit reaching an evacuation zone is removed and adds one to the count
                // shared by all zones of the group.
                if (count < required)
                {
                    foreach (ObjectiveEntry entry in Objectives(model, player))
                    {
                        if (!group.ObjectiveIds.Contains(entry.Id) || entry.Settings.ObjectiveLogic != MissionObjectiveLogic.Evacuate) continue;
                        UnitState unit = model.Board[entry.Position.Row, entry.Position.Col];
                        // HQ units are never evacuated, and units standing on a locked cell stay
                        // put.
                        if (unit != null && unit.Owner == player && unit.Type != UnitType.HQ && !IsLocked(entry.Position, model))
                        {
                            // The unit is taken off the board here. Nothing else about it is
                            // changed in this method.
                            model.Board[entry.Position.Row, entry.Position.Col] = null;
                            count++;
                            break;
                        }
                    }
                    evacuationCounters[id] = count;
                }
                // This runs even after the required count has been reached, which keeps the
                // completion flags set on later calls.
                SynchronizeEvacuationGroup(model, player, group, count, required);
            }
        }

        /// <summary>
        /// Both players' grids receive the same group count, because counters are kept per group
        /// only.
        /// </summary>
        private void SynchronizeEvacuationGroups(ArchBattleModel model)
        {
            if (mission?.EvacuationGroups == null) return;
            foreach (MissionEvacuationGroupDefinition group in mission.EvacuationGroups)
            {
                if (group == null || group.ObjectiveIds == null) continue;
                string id = string.IsNullOrWhiteSpace(group.Id) ? string.Join("+", group.ObjectiveIds) : group.Id;
                int count = evacuationCounters.TryGetValue(id, out int stored) ? stored : 0;
                SynchronizeEvacuationGroup(model, Player.P1, group, count, Mathf.Max(1, group.RequiredCount));
                SynchronizeEvacuationGroup(model, Player.P2, group, count, Mathf.Max(1, group.RequiredCount));
            }
        }

        /// <summary>
        /// Writes the count into every zone of the group and marks the zones complete once count ≥
        /// required. With required 3 and count 2, each zone shows 2 and is not complete; after the
        /// next evacuation, all zones show 3 and are complete.
        /// </summary>
        private static void SynchronizeEvacuationGroup(ArchBattleModel model, Player player,
            MissionEvacuationGroupDefinition group, int count, int required)
        {
            int[,] progress = player == Player.P1 ? model.ObjectiveProgressP1 : model.ObjectiveProgressP2;
            bool[,] completed = player == Player.P1 ? model.ObjectiveCompletedP1 : model.ObjectiveCompletedP2;
            foreach (ObjectiveEntry entry in Objectives(model, player))
            {
                if (!group.ObjectiveIds.Contains(entry.Id) || entry.Settings.ObjectiveLogic != MissionObjectiveLogic.Evacuate) continue;
                progress[entry.Position.Row, entry.Position.Col] = count;
                completed[entry.Position.Row, entry.Position.Col] = count >= required;
            }
        }

        private void DetectFailedObjectives(ArchBattleModel model, Player player)
        {
            foreach (ObjectiveEntry entry in Objectives(model, player))
            {
                // Only required objectives that are not completed and have a positive deadline are
                // checked. With a deadline of 5, failure is detected from round 6 on.
                if (entry.Completed || !entry.Settings.ObjectiveRequired || entry.Settings.ObjectiveDeadlineRound <= 0) continue;
                if (model.Round <= entry.Settings.ObjectiveDeadlineRound) continue;
                string failedId = "failed:" + ObjectiveKey(player, entry.Id);
                // The "failed:" key in firedEvents makes ObjectiveFailed fire once per player and
                // objective.
                if (firedEvents.Add(failedId)) ProcessSignal(model, MissionTriggerType.ObjectiveFailed, entry.Id);
            }
        }

        /// <summary>
        /// Every path here ends, because each event and wave id can be added only once. A chain of
        /// EventTriggered signals therefore runs out once all matching ids are used.
        /// </summary>
        private void ProcessSignal(ArchBattleModel model, MissionTriggerType trigger,
            string objectiveId = "", string eventId = "", string waveId = "", int round = 0)
        {
            // Shown callers pass no round, so the model's current round is used.
            if (round <= 0) round = model.Round;
            QueueMessages(trigger, objectiveId, eventId, waveId, round);
            if (mission.Events != null)
            {
                for (int index = 0; index < mission.Events.Count; index++)
                {
                    MissionEventDefinition configured = mission.Events[index];
                    if (configured == null || configured.Trigger != trigger) continue;
                    if (!Matches(configured.Round, configured.ObjectiveId, configured.EventId, round, objectiveId, eventId)) continue;
                    // Unnamed entries are keyed by list position. Reordering the list therefore
                    // changes which saved ids they match.
                    string id = string.IsNullOrWhiteSpace(configured.Id) ? "event:" + index : configured.Id;
                    if (!firedEvents.Add(id)) continue;
                    // A status notice is queued only when at least one language text is present.
                    // It has no character, priority 0, the Alliance side, and false in the last
                    // argument where messages pass true.
                    if (!string.IsNullOrWhiteSpace(configured.StatusGerman) || !string.IsNullOrWhiteSpace(configured.StatusEnglish))
                        notices.Add(new MissionRuntimeNotice(string.Empty, configured.StatusGerman,
                            configured.StatusEnglish, 0, MissionSpeakerSide.Alliance, false));
                    // Passes this event's id as eventId, so messages, events and waves configured
                    // with that EventId can follow in a chain.
                    ProcessSignal(model, MissionTriggerType.EventTriggered, eventId: id);
                }
            }
            SpawnWaves(model, trigger, objectiveId, eventId, round);
        }

        private void SpawnWaves(ArchBattleModel model, MissionTriggerType trigger,
            string objectiveId, string eventId, int round)
        {
            if (mission.SpawnWaves == null) return;
            for (int index = 0; index < mission.SpawnWaves.Count; index++)
            {
                MissionSpawnWaveDefinition configured = mission.SpawnWaves[index];
                if (configured == null || configured.Trigger != trigger) continue;
                if (!Matches(configured.Round, configured.ObjectiveId, configured.EventId, round, objectiveId, eventId)) continue;
                string id = string.IsNullOrWhiteSpace(configured.Id) ? "wave:" + index : configured.Id;
                // The wave id is recorded before any unit is placed. A wave that found no free
                // cell for some of its units therefore never retries.
                if (!spawnedWaves.Add(id)) continue;
                GridPos origin = new GridPos(configured.SpawnRow, configured.SpawnColumn);
                // A Count below 1 still spawns one unit, and a negative radius is treated as 0.
                for (int unitIndex = 0; unitIndex < Mathf.Max(1, configured.Count); unitIndex++)
                    SpawnNearest(model, origin, configured.Side, configured.UnitType,
                        Mathf.Max(0, configured.SpawnRadius));
                // A P1 wave raises ReinforcementAppeared; a wave for any other side raises
                // EnemyWaveAppeared.
                ProcessSignal(model, configured.Side == Player.P1
                    ? MissionTriggerType.ReinforcementAppeared : MissionTriggerType.EnemyWaveAppeared,
                    waveId: id);
            }
        }

        private void QueueMessages(MissionTriggerType trigger, string objectiveId, string eventId, string waveId, int round)
        {
            if (mission.Messages == null) return;
            for (int index = 0; index < mission.Messages.Count; index++)
            {
                MissionMessageDefinition configured = mission.Messages[index];
                if (configured == null || configured.Trigger != trigger) continue;
                if (!Matches(configured.Round, configured.ObjectiveId, configured.EventId, round, objectiveId, eventId)) continue;
                string id = string.IsNullOrWhiteSpace(configured.Id) ? "message:" + index : configured.Id;
                // Messages without ShowOnce are queued again on every matching signal.
                if (configured.ShowOnce && !shownMessages.Add(id)) continue;
                notices.Add(new MissionRuntimeNotice(configured.CharacterReference,
                    configured.TextGerman, configured.TextEnglish, configured.Priority,
                    configured.SpeakerSide, true));
            }
        }

        /// <summary>
        /// A configured round means "at or after": round 3 matches signals in rounds 3, 4 and
        /// later. A blank objective or event id acts as a wildcard. Otherwise the ids must match
        /// exactly, with ordinal comparison that is case-sensitive.
        /// </summary>
        private static bool Matches(int configuredRound, string configuredObjective, string configuredEvent,
            int round, string objective, string eventId)
        {
            if (configuredRound > 0 && round < configuredRound) return false;
            if (!string.IsNullOrWhiteSpace(configuredObjective) &&
                !string.Equals(configuredObjective, objective, StringComparison.Ordinal)) return false;
            return string.IsNullOrWhiteSpace(configuredEvent) ||
                string.Equals(configuredEvent, eventId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Searches rings of growing Manhattan distance from the origin, and within a ring it goes
        /// row by row from the top. Radius 1 tries offsets (-1,0), (0,-1), (0,1), then (1,0). Cells
        /// off the board, occupied cells and water cells are skipped. It returns false when no cell
        /// within radiusLimit is free.
        /// </summary>
        private static bool SpawnNearest(ArchBattleModel model, GridPos origin, Player side,
            UnitType type, int radiusLimit)
        {
            for (int radius = 0; radius <= radiusLimit; radius++)
            for (int row = -radius; row <= radius; row++)
            for (int column = -radius; column <= radius; column++)
            {
                if (Mathf.Abs(row) + Mathf.Abs(column) != radius) continue;
                GridPos candidate = new GridPos(origin.Row + row, origin.Col + column);
                if (!model.IsInside(candidate) || model.Board[candidate.Row, candidate.Col] != null ||
                    model.Terrain[candidate.Row, candidate.Col] == TerrainType.Water) continue;
                model.Board[candidate.Row, candidate.Col] = model.CreateUnit(side, type);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the flag of the first entry with this id. An id not visible to the player gives
        /// false.
        /// </summary>
        private bool ObjectiveCompleted(ArchBattleModel model, string objectiveId, Player player)
        {
            foreach (ObjectiveEntry entry in Objectives(model, player))
                if (string.Equals(entry.Id, objectiveId, StringComparison.Ordinal)) return entry.Completed;
            return false;
        }

        /// <summary>
        /// Builds the key from the Player enum value cast to int, a colon, and the objective id.
        /// </summary>
        private static string ObjectiveKey(Player player, string id) => ((int)player) + ":" + id;

        /// <summary>
        /// A lazy iterator that rescans the board each time it is enumerated. Access Both shows a
        /// tile to either player, Player1 only to P1, and Player2 only to P2. Any other access
        /// value hides the tile from both.
        /// </summary>
        private static IEnumerable<ObjectiveEntry> Objectives(ArchBattleModel model, Player player)
        {
            bool[,] completed = player == Player.P1 ? model.ObjectiveCompletedP1 : model.ObjectiveCompletedP2;
            for (int row = 0; row < model.Rows; row++)
            for (int column = 0; column < model.Columns; column++)
            {
                if (!model.IsMissionObjective(row, column)) continue;
                SpecialTileSettings settings = model.GetSpecialSettings(row, column);
                if (settings.Access != SpecialFactionAccess.Both)
                {
                    bool allowed = settings.Access == SpecialFactionAccess.Player1
                        ? player == Player.P1
                        : settings.Access == SpecialFactionAccess.Player2 && player == Player.P2;
                    if (!allowed) continue;
                }
                yield return new ObjectiveEntry(ArchBattleModel.ObjectiveCode(settings),
                    new GridPos(row, column), settings, completed[row, column]);
            }
        }

        /// <summary>
        /// Completed is read from the grid when the entry is yielded. It does not change if the
        /// grid is updated later.
        /// </summary>
        private readonly struct ObjectiveEntry
        {
            public readonly string Id;
            public readonly GridPos Position;
            public readonly SpecialTileSettings Settings;
            public readonly bool Completed;
            public ObjectiveEntry(string id, GridPos position, SpecialTileSettings settings, bool completed)
            { Id = id; Position = position; Settings = settings; Completed = completed; }
        }
    }
}
