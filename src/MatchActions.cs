/*
 * MatchAction records one state-changing player action in serializable fields. Create fills its
 * turn, sequence number and the identity of the unit standing at the start cell from the model.
 * MatchActionResult holds the outcome of running such an action: success, pending or error state,
 * the turn and round that follow, follow-up requirements, and the units created, destroyed,
 * damaged or converted. Fields marked NonSerialized keep live object references that are not
 * carried through serialization.
 */
using System.Collections.Generic;

namespace ArchBattle
{
    /// <summary>
    /// Compact, serializable description of a state-changing match action, carrying the
    /// acting player, turn, action sequence and the expected unit at the start position.
    /// </summary>
    [System.Serializable]
    public sealed class MatchAction
    {
        public MatchActionType Type;
        public Player Player;
        public int TurnId;
        /// <summary>
        /// Taken from model.NextActionSequence, or 0 when there is no model.
        /// </summary>
        public long ActionSequence;
        /// <summary>
        /// Filled only when a unit stands on a start cell inside the board.
        /// </summary>
        public int UnitId;
        public bool HasStart;
        public int StartRow;
        public int StartColumn;
        public bool HasTarget;
        public int TargetRow;
        public int TargetColumn;
        /// <summary>
        /// True when UnitId, ExpectedUnitType and ExpectedOfficerId were filled from a unit at the
        /// start cell.
        /// </summary>
        public bool HasExpectedUnitType;
        public UnitType ExpectedUnitType;
        public OfficerAbilityType Ability;
        public UnitAbilityType UnitAbility;
        public UnitType UnitParameter;
        public int IntParameter;
        public bool CheckVictory;
        public bool ResolveRoundSpecials;

        /// <summary>
        /// Built from the row and column fields whether or not HasStart or HasTarget is set, so
        /// check the flag first.
        /// </summary>
        public GridPos Start => new GridPos(StartRow, StartColumn);
        public GridPos Target => new GridPos(TargetRow, TargetColumn);

        public static MatchAction Create(ArchBattleModel model, MatchActionType type, Player player,
            GridPos? start = null, GridPos? target = null)
        {
            // Ids are assigned before they are read, so the unit at the start cell has an id to
            // record.
            model?.AssignMissingUnitIds();
            MatchAction action = new MatchAction
            {
                Type = type,
                Player = player,
                TurnId = MatchActionExecutor.CurrentTurnId(model),
                ActionSequence = model?.NextActionSequence ?? 0,
            };
            if (start.HasValue)
            {
                action.HasStart = true;
                action.StartRow = start.Value.Row;
                action.StartColumn = start.Value.Col;
                // A start cell outside the board is still stored, but no expected unit is
                // recorded.
                if (model != null && model.IsInside(start.Value))
                {
                    UnitState unit = model.Board[start.Value.Row, start.Value.Col];
                    if (unit != null)
                    {
                        action.HasExpectedUnitType = true;
                        action.UnitId = unit.UnitId;
                        action.ExpectedUnitType = unit.Type;
                        // Units that are not officers record an empty officer id.
                        action.ExpectedOfficerId = unit.IsOfficer ? unit.Officer.OfficerId : string.Empty;
                    }
                }
            }
            if (target.HasValue)
            {
                action.HasTarget = true;
                action.TargetRow = target.Value.Row;
                action.TargetColumn = target.Value.Col;
            }
            return action;
        }
        public string ExpectedOfficerId = string.Empty;
    }

    [System.Serializable] public sealed class UnitHpChange { public int UnitId; public float Before; public float After; }
    [System.Serializable] public sealed class UnitOwnerChange { public int UnitId; public Player Before; public Player After; }

    /// <summary>Result data of a match action.</summary>
    [System.Serializable]
    public sealed class MatchActionResult
    {
        /// <summary>
        /// A result from WaitingForHost has Pending set and Success false; a result from Rejected
        /// has both false.
        /// </summary>
        public bool Success;
        public bool Pending;
        public string Error = string.Empty;
        public string FailureReason = string.Empty;
        public string StateHash = string.Empty;
        public long ActionSequence;
        public int UnitId;
        public Player TurnAfter;
        public int RoundAfter;
        public bool RequiresTurnCompletion;
        public bool RequiresAircraftDrop;
        public bool RequiresTaliaRetreat;
        public bool HasFinalPosition;
        public int FinalRow;
        public int FinalColumn;
        /// <summary>
        /// These lists start empty rather than null, so callers can add to them directly.
        /// </summary>
        public List<int> DestroyedUnitIds = new List<int>();
        public List<int> CreatedUnitIds = new List<int>();
        public List<UnitHpChange> HpChanges = new List<UnitHpChange>();
        public List<UnitOwnerChange> OwnerChanges = new List<UnitOwnerChange>();
        public int AffectedCount;
        public int ChancePercent;
        public bool Outcome;
        public bool AttackerWon;
        public bool AttackerDefeated;
        public bool DefenderDefeated;
        public bool DefenderReturnedFire;
        public bool SecondAttack;
        public bool RequiresArenaCombat;
        public int ArenaFromRow;
        public int ArenaFromColumn;
        public int ArenaToRow;
        public int ArenaToColumn;
        public int ArenaSeed;
        [System.NonSerialized] public UnitState ActingUnit;
        [System.NonSerialized] public UnitState TargetUnit;
        [System.NonSerialized] public AirStrikeResolution AirStrike;

        public GridPos FinalPosition => new GridPos(FinalRow, FinalColumn);
        /// <summary>
        /// A null error becomes an empty string, and Error and FailureReason receive the same text.
        /// </summary>
        public static MatchActionResult Rejected(string error) { string message = error ?? string.Empty; return new MatchActionResult { Error = message, FailureReason = message }; }
        public static MatchActionResult WaitingForHost() => new MatchActionResult { Pending = true };
    }
}
