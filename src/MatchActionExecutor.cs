/*
 * Validates and applies one player action against a shared ArchBattleModel, then reports what
 * changed. Execute checks the action's turn, player and sequence number, takes a per-unit digest
 * of hit points and owner, and dispatches by action type to a handler. Each handler locates the
 * acting unit and target, asks the model whether the move or ability is legal, and lets the model
 * mutate the board. Only after a successful handler does Execute confirm the sequence number and
 * compare a second digest with the first. That comparison yields destroyed, created, damaged and
 * converted unit ids, the final position and a state hash.
 */
using System;
using System.Collections.Generic;

namespace ArchBattle
{
    /// <summary>
    /// Holds no state of its own beyond the model, so every result depends on the model's state at
    /// the moment Execute is called.
    /// </summary>
    public sealed class MatchActionExecutor
    {
        /// <summary>
        /// Keeps only the two unit properties the before/after diff compares; any other change to a
        /// unit, such as type or cargo, is not reported as a change.
        /// </summary>
        private readonly struct UnitDigest
        {
            public readonly float Hp;
            public readonly Player Owner;

            /// <summary>
            /// Builds a digest from a live board unit.
            /// </summary>
            public UnitDigest(UnitState unit)
            {
                Hp = unit.Hp;
                Owner = unit.Owner;
            }

            /// <summary>
            /// Builds a digest from a snapshot unit; CaptureUnit uses this overload.
            /// </summary>
            public UnitDigest(UnitStateSnapshot unit)
            {
                Hp = unit.Hp;
                Owner = unit.Owner;
            }
        }

        /// <summary>
        /// Never null, because the constructor throws on null; every handler reads and mutates this
        /// instance directly.
        /// </summary>
        private readonly ArchBattleModel model;

        public MatchActionExecutor(ArchBattleModel model)
        {
            this.model = model ?? throw new ArgumentNullException(nameof(model));
        }

        /// <summary>
        /// Numbers turns two per round, P1 first. For example, round 3 with P2 to move gives (3 -
        /// 1) * 2 + 1 = 5. A round below 1 is treated as round 1, and a null model yields 0.
        /// </summary>
        public static int CurrentTurnId(ArchBattleModel model)
        {
            return model == null
                ? 0
                : (Math.Max(1, model.Round) - 1) * 2 + (model.Turn == Player.P2 ? 1 : 0);
        }

        /// <summary>
        /// Returns a rejected result instead of throwing for every validation failure. On success
        /// the result also carries the diff and state hash built by PopulateAuthoritativeResult.
        /// </summary>
        public MatchActionResult Execute(MatchAction action)
        {
            if (action == null)
            {
                return MatchActionResult.Rejected("Action is missing.");
            }
            // Ids are assigned before the digest is taken because CaptureUnit skips any unit whose
            // UnitId is zero or less, so units without ids would be invisible to the diff.
            model.AssignMissingUnitIds();
            if (model.GameOver)
            {
                return MatchActionResult.Rejected("The match has ended.");
            }
            // Checks run in this order: owner of the turn, then turn id, then sequence. An action
            // from the wrong player is reported as such even when its turn id is also stale.
            if (action.Player != model.Turn)
            {
                return MatchActionResult.Rejected("The action does not belong to the current player.");
            }
            if (action.TurnId != CurrentTurnId(model))
            {
                return MatchActionResult.Rejected("The action belongs to a different turn.");
            }
            // The sequence must equal the model's next expected value exactly, so a repeated or
            // skipped action is rejected.
            if (action.ActionSequence != model.NextActionSequence)
            {
                return MatchActionResult.Rejected("The action sequence is out of order.");
            }

            // Taken before any handler runs so the later comparison covers every change the
            // handler and its follow-up effects make.
            Dictionary<int, UnitDigest> before = CaptureUnits();
            MatchActionResult result;
            switch (action.Type)
            {
                case MatchActionType.MoveUnit:
                    result = ExecuteMove(action);
                    break;

                case MatchActionType.StrategicAttack:
                    result = ExecuteStrategicAttack(action);
                    break;
                case MatchActionType.OfficerAbility:
                    result = ExecuteOfficerAbility(action);
                    break;
                case MatchActionType.UnitAbility:
                    result = ExecuteUnitAbility(action);
                    break;

                case MatchActionType.QueueFactory:
                    result = ExecuteQueueFactory(action);
                    break;

                case MatchActionType.CancelFactory:
                    result = ExecuteCancelFactory(action);
                    break;

                case MatchActionType.EndTurn:
                    result = ExecuteEndTurn(action);
                    break;

                case MatchActionType.UnloadAircraft:
                    result = ExecuteUnloadAircraft(action);
                    break;

                case MatchActionType.TravelThroughGate:
                    result = ExecuteGateTravel(action);
                    break;

                case MatchActionType.RemoveNyxGhost:
                    result = ExecuteRemoveNyxGhost(action);
                    break;

                case MatchActionType.BeginArenaCombat:
                    result = ExecuteBeginArenaCombat(action);
                    break;

                default:
                    result = MatchActionResult.Rejected("Unsupported action type.");
                    break;
            }

            // Echoed on both rejected and accepted results so the caller can match the reply to
            // the action it sent.
            result.ActionSequence = action.ActionSequence;
            // A failed action neither advances the sequence nor gets a diff or state hash.
            if (!result.Success)
            {
                return result;
            }
            // Confirmed only after success, so a rejected action can be resent with the same
            // sequence number.
            model.TryConfirmActionSequence(action.ActionSequence);
            PopulateAuthoritativeResult(result, action, before);
            return result;
        }

        /// <summary>
        /// Moves onto an empty cell or one held by the acting player. Cells held by the opponent
        /// are rejected here and have to go through the attack handlers.
        /// </summary>
        private MatchActionResult ExecuteMove(MatchAction action)
        {
            if (!TryGetActingUnit(action, true, out GridPos start, out UnitState unit, out MatchActionResult rejected) ||
                !TryGetTarget(action, out GridPos end, out rejected))
            {
                return rejected;
            }

            UnitState destination = model.Board[end.Row, end.Col];
            if (!model.IsLegal(start, end) || (destination != null && destination.Owner != action.Player))
            {
                return MatchActionResult.Rejected("The move is not legal.");
            }

            // Read from the board before the move, while the destination emptiness and cargo still
            // reflect the pre-move state; the result then asks the caller for an aircraft drop.
            bool droppingCargo = unit.IsAircraftTransport && unit.HasCargo && destination == null;
            model.MoveWithoutCombat(start, end);
            // The reported position can differ from the target when the target is a jump gate.
            GridPos arrivalPosition = ResolveArrival(end);
            return Accepted(unit, true, arrivalPosition, droppingCargo);
        }

        /// <summary>
        /// Resolves a direct fight and reports the outcome, including whether the attacker took the
        /// target cell.
        /// </summary>
        private MatchActionResult ExecuteStrategicAttack(MatchAction action)
        {
            if (!TryGetActingUnit(action, true, out GridPos start, out UnitState unit, out MatchActionResult rejected) ||
                !TryGetTarget(action, out GridPos target, out rejected))
            {
                return rejected;
            }

            UnitState defender = model.Board[target.Row, target.Col];
            if (defender == null || defender.Owner == action.Player || !model.IsLegal(start, target))
            {
                return MatchActionResult.Rejected("The attack is not legal.");
            }
            // Both flags are computed before ResolveDirectCombat because combat may change the
            // units' hidden, frozen or hit-point state.
            bool taliaHiddenAttack = model.IsTaliaHidden(unit) && unit.TaliaHiddenAttackAvailable;
            // The defender counts as returning fire only if it is neither a ghost nor frozen and
            // its attack, plus any attack bonus at its cell, is above zero.
            bool defenderReturnsFire = !defender.IsNyxGhost && !model.IsNyxFrozen(defender) &&
                                       UnitRules.For(defender).Attack + model.AttackBonus(target) > 0;

            model.ResolveDirectCombat(start, target);
            // The attacker has won when the target cell now holds a unit owned by the acting
            // player. For example, a defender that survives keeps the cell, so attackerWon is
            // false.
            bool attackerWon = model.Board[target.Row, target.Col]?.Owner == action.Player;
            // A losing or surviving-but-repulsed attacker is reported at its starting cell, and
            // arrival effects such as gates and pickups run only on a win.
            GridPos arrivalPosition = attackerWon ? ResolveArrival(target) : start;
            if (taliaHiddenAttack)
            {
                model.EndTaliaHiddenAttack(unit);
            }

            MatchActionResult result = Accepted(unit, true, arrivalPosition);
            result.TargetUnit = defender;
            result.AttackerWon = attackerWon;
            // Hit points are read from the unit objects captured before combat, so these flags
            // reflect the post-combat values held on those objects.
            result.AttackerDefeated = unit.Hp <= 0f;
            result.DefenderDefeated = defender.Hp <= 0f;
            result.DefenderReturnedFire = defenderReturnsFire;
            result.SecondAttack = model.LastDirectCombatHadSecondAttack;
            // A retreat is requested only after a hidden attack whose unit can still be found on
            // the board.
            result.RequiresTaliaRetreat = taliaHiddenAttack && model.TryFindUnitPosition(unit, out _);
            return result;
        }

        /// <summary>
        /// Performs no combat itself: it validates the same conditions as a strategic attack and
        /// hands both cells back so the caller can run the arena fight. No final position is set
        /// here, so Execute fills it in from the unit id when one is given.
        /// </summary>
        private MatchActionResult ExecuteBeginArenaCombat(MatchAction action)
        {
            if (!TryGetActingUnit(action, true, out GridPos start, out UnitState unit, out MatchActionResult rejected) ||
                !TryGetTarget(action, out GridPos target, out rejected))
            {
                return rejected;
            }
            UnitState defender = model.Board[target.Row, target.Col];
            if (defender == null || defender.Owner == action.Player || !model.IsLegal(start, target))
            {
                return MatchActionResult.Rejected("The arena attack is not legal.");
            }
            return new MatchActionResult
            {
                Success = true,
                ActingUnit = unit,
                TargetUnit = defender,
                RequiresArenaCombat = true,
                ArenaFromRow = start.Row,
                ArenaFromColumn = start.Col,
                ArenaToRow = target.Row,
                ArenaToColumn = target.Col
            };
        }

        /// <summary>
        /// Runs one officer ability, chosen by action.Ability. It first checks that no unit ability
        /// was used this turn and that the acting unit is the officer the ability belongs to.
        /// </summary>
        private MatchActionResult ExecuteOfficerAbility(MatchAction action)
        {
            if (model.UnitAbilityUsedThisTurn)
            {
                return MatchActionResult.Rejected("A unit ability was already used this turn; another unit must move.");
            }
            if (!TryGetActingUnit(action, true, out GridPos start, out UnitState unit, out MatchActionResult rejected))
            {
                return rejected;
            }
            string requiredOfficerId = RequiredOfficerId(action.Ability);
            // An empty id from RequiredOfficerId means the ability is not mapped to any officer,
            // which rejects it here before the switch below.
            if (string.IsNullOrEmpty(requiredOfficerId) || unit?.IsOfficer != true || unit.Officer.OfficerId != requiredOfficerId)
            {
                return MatchActionResult.Rejected("The acting unit cannot use this officer ability.");
            }
            // Without a target, abilities aim at the acting unit's own cell, so the inside-board
            // check is needed only for explicit targets.
            GridPos target = action.HasTarget ? action.Target : start;
            if (action.HasTarget && !model.IsInside(target))
            {
                return MatchActionResult.Rejected("The ability target is outside the board.");
            }
            // TargetUnit is read before the ability runs, so it names the unit that was on the
            // cell beforehand even if the ability removes or converts it.
            MatchActionResult result = new MatchActionResult { ActingUnit = unit, TargetUnit = action.HasTarget ? model.Board[target.Row, target.Col] : null };
            bool ok;
            switch (action.Ability)
            {
                case OfficerAbilityType.DeployElaraInfantry:
                    ok = model.TryDeployElaraInfantry(start, out result.AffectedCount);
                    break;
                case OfficerAbilityType.MarcusAirStrike:
                    ok = model.TryExecuteMarcusAirStrike(unit, target, out AirStrikeResolution airStrike);
                    result.AirStrike = airStrike;
                    break;
                case OfficerAbilityType.ActivateTaliaHide:
                    ok = model.TryActivateTaliaHide(unit);
                    break;
                case OfficerAbilityType.TaliaDroneAttack:
                    ok = model.TryExecuteTaliaDroneAttack(start, out result.AffectedCount);
                    break;
                case OfficerAbilityType.TaliaRetreat:
                    // Retreating to the officer's own cell succeeds without calling the model,
                    // which leaves the unit where it is.
                    ok = target.Equals(start) || model.TryTaliaRetreat(start, target, unit);
                    break;
                case OfficerAbilityType.CreateLyraGate:
                    ok = model.TryCreateLyraGateConnection(start, target, unit);
                    break;
                case OfficerAbilityType.RemoveLyraGate:
                    ok = model.TryRemoveLyraGateConnection(target);
                    break;
                case OfficerAbilityType.CassianCaptureGate:
                    ok = model.TryCassianCaptureGateConnection(start, target, unit);
                    break;
                case OfficerAbilityType.CassianDestroyGate:
                    ok = model.TryCassianDestroyGateConnection(start, target, unit);
                    break;
                case OfficerAbilityType.CassianConvertUnit:
                    ok = model.TryCassianConvertUnit(start, target, unit, out result.Outcome, out result.ChancePercent);
                    break;
                case OfficerAbilityType.KaelBlitzkrieg:
                    ok = model.TryKaelBlitzkriegMove(start, target, unit);
                    // Only this ability moves the acting unit, so only it records an arrival
                    // position and runs gate and pickup effects; other abilities rely on the
                    // unit-id lookup in PopulateAuthoritativeResult.
                    if (ok) SetFinalPosition(result, ResolveArrival(target));
                    break;
                case OfficerAbilityType.JarekBreachingOrder:
                    ok = model.TryIssueJarekBreachingOrder(start, target, unit);
                    break;
                case OfficerAbilityType.VarekArtillery:
                    ok = model.TryCallVarekArtillery(start, unit, out result.AffectedCount);
                    break;
                case OfficerAbilityType.NyxFreeze:
                    ok = model.TryActivateNyxFreeze(unit, out result.AffectedCount);
                    break;
                case OfficerAbilityType.NyxGhosts:
                    ok = model.TryCastNyxGhosts(unit, out result.AffectedCount);
                    break;
                case OfficerAbilityType.MaraTakeover:
                    ok = model.TryMaraTakeover(start, target, unit, out result.Outcome, out result.ChancePercent);
                    break;
                default:
                    return MatchActionResult.Rejected("Unsupported officer ability.");
            }
            if (!ok)
            {
                return MatchActionResult.Rejected("The officer ability is not legal.");
            }
            result.Success = true;
            // The air strike is the one officer ability that leaves the turn open.
            result.RequiresTurnCompletion = action.Ability != OfficerAbilityType.MarcusAirStrike;
            return result;
        }

        /// <summary>
        /// Unlike officer abilities, a unit ability never asks for turn completion, and its
        /// TargetUnit is read after the model has applied the ability.
        /// </summary>
        private MatchActionResult ExecuteUnitAbility(MatchAction action)
        {
            if (!TryGetActingUnit(action, true, out GridPos start, out UnitState unit, out MatchActionResult rejected))
            {
                return rejected;
            }
            GridPos target = action.HasTarget ? action.Target : start;
            if (action.HasTarget && !model.IsInside(target))
            {
                return MatchActionResult.Rejected("The ability target is outside the board.");
            }
            if (!model.TryUseUnitAbility(start, target, unit, action.UnitAbility, out int affected))
            {
                return MatchActionResult.Rejected("The unit ability is not legal.");
            }
            return new MatchActionResult
            {
                Success = true,
                ActingUnit = unit,
                TargetUnit = action.HasTarget ? model.Board[target.Row, target.Col] : null,
                AffectedCount = affected,
                RequiresTurnCompletion = false
            };
        }

        /// <summary>
        /// Maps each officer ability to the officer id string that must match the acting unit's
        /// officer. Any ability not listed maps to the empty string, which the caller treats as
        /// unusable.
        /// </summary>
        private static string RequiredOfficerId(OfficerAbilityType ability)
        {
            switch (ability)
            {
                case OfficerAbilityType.DeployElaraInfantry:
                    return "elara-voss";
                case OfficerAbilityType.MarcusAirStrike:
                    return "marcus-rhen";
                case OfficerAbilityType.ActivateTaliaHide:
                case OfficerAbilityType.TaliaDroneAttack:
                case OfficerAbilityType.TaliaRetreat:
                    return "talia-rourke";
                case OfficerAbilityType.CreateLyraGate:
                case OfficerAbilityType.RemoveLyraGate:
                    return "lyra-sen";
                case OfficerAbilityType.CassianCaptureGate:
                case OfficerAbilityType.CassianDestroyGate:
                case OfficerAbilityType.CassianConvertUnit:
                    return "cassian-veyr";
                case OfficerAbilityType.KaelBlitzkrieg:
                    return "kael-draven";
                case OfficerAbilityType.JarekBreachingOrder:
                    return "jarek-tal";
                case OfficerAbilityType.VarekArtillery:
                    return "varek-thorne";
                case OfficerAbilityType.NyxFreeze:
                case OfficerAbilityType.NyxGhosts:
                    return "nyx-var";
                case OfficerAbilityType.MaraTakeover:
                    return "mara-vex";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Factory orders name only a target cell and the acting player, so there is no acting unit
        /// and no final position unless the action carries a unit id.
        /// </summary>
        private MatchActionResult ExecuteQueueFactory(MatchAction action)
        {
            if (!TryGetTarget(action, out GridPos target, out MatchActionResult rejected))
            {
                return rejected;
            }
            // UnitParameter is passed through to the model unchanged; what it selects is decided
            // there.
            if (!model.TryQueueFactory(target, action.Player, action.UnitParameter))
            {
                return MatchActionResult.Rejected("The factory order is not legal.");
            }
            return new MatchActionResult { Success = true };
        }

        /// <summary>
        /// Uses the same target-cell and player addressing as queuing.
        /// </summary>
        private MatchActionResult ExecuteCancelFactory(MatchAction action)
        {
            if (!TryGetTarget(action, out GridPos target, out MatchActionResult rejected))
            {
                return rejected;
            }
            if (!model.TryCancelFactory(target, action.Player))
            {
                return MatchActionResult.Rejected("The factory order cannot be cancelled.");
            }
            return new MatchActionResult { Success = true };
        }

        /// <summary>
        /// Apart from Execute's checks on turn, player and sequence, there is no validation here.
        /// The TurnAfter and RoundAfter values in the result show the state after the switch.
        /// </summary>
        private MatchActionResult ExecuteEndTurn(MatchAction action)
        {
            // Both flags come from the action, so the sender decides whether victory checks and
            // round specials are resolved during this end of turn.
            model.EndTurn(action.CheckVictory, action.ResolveRoundSpecials);
            return new MatchActionResult { Success = true };
        }

        /// <summary>
        /// Drops the aircraft's cargo at the target and reports the cargo's arrival cell after gate
        /// and pickup resolution.
        /// </summary>
        private MatchActionResult ExecuteUnloadAircraft(MatchAction action)
        {
            if (!TryGetActingUnit(action, true, out GridPos start, out UnitState unit, out MatchActionResult rejected) ||
                !TryGetTarget(action, out GridPos target, out rejected))
            {
                return rejected;
            }
            if (!model.TryUnloadAircraft(start, target))
            {
                return MatchActionResult.Rejected("The aircraft drop is not legal.");
            }
            GridPos arrivalPosition = ResolveArrival(target);
            return Accepted(unit, true, arrivalPosition);
        }

        /// <summary>
        /// Either steps onto a gate cell or, when start equals target, uses the gate the unit is
        /// already standing on.
        /// </summary>
        private MatchActionResult ExecuteGateTravel(MatchAction action)
        {
            if (!TryGetActingUnit(action, true, out GridPos start, out UnitState unit, out MatchActionResult rejected) ||
                !TryGetTarget(action, out GridPos target, out rejected))
            {
                return rejected;
            }
            // Blocked when the unit has already used its ability this turn, before any board
            // checks.
            if (!model.CanMoveAfterUnitAbility(unit))
            {
                return MatchActionResult.Rejected("This unit already used its ability this turn.");
            }
            // The legality check is skipped when the unit stays in place, but the gate at the
            // target must still have an open exit for this unit.
            if ((!start.Equals(target) && !model.IsLegal(start, target)) ||
                !model.HasOpenJumpGateExit(target, unit))
            {
                return MatchActionResult.Rejected("The gate cannot be used.");
            }
            // No board move is made when the unit is already on the gate; ResolveArrival then
            // carries it through.
            if (!start.Equals(target))
            {
                model.MoveWithoutCombat(start, target);
            }
            GridPos arrivalPosition = ResolveArrival(target);
            return Accepted(unit, true, arrivalPosition);
        }

        /// <summary>
        /// Removes an enemy ghost on a legally reachable cell; the acting unit stays put, so its
        /// start is reported as the final position.
        /// </summary>
        private MatchActionResult ExecuteRemoveNyxGhost(MatchAction action)
        {
            if (!TryGetActingUnit(action, true, out GridPos start, out UnitState unit, out MatchActionResult rejected) ||
                !TryGetTarget(action, out GridPos target, out rejected))
            {
                return rejected;
            }
            UnitState ghost = model.Board[target.Row, target.Col];
            // The pattern check also rejects an empty cell, because a null unit does not match the
            // property pattern.
            if (ghost is not { IsNyxGhost: true } || ghost.Owner == action.Player ||
                !model.IsLegal(start, target) || !model.TryRemoveNyxGhost(target))
            {
                return MatchActionResult.Rejected("The ghost cannot be removed.");
            }

            MatchActionResult result = Accepted(unit, true, start);
            result.TargetUnit = ghost;
            return result;
        }

        /// <summary>
        /// Resolves and checks the unit the action acts with. Every call in this class passes true
        /// for requireStart.
        /// </summary>
        private bool TryGetActingUnit(
            MatchAction action,
            bool requireStart,
            out GridPos position,
            out UnitState unit,
            out MatchActionResult rejected)
        {
            position = action.Start;
            unit = null;
            rejected = null;
            // The board-bounds check applies even when no start is required.
            if ((requireStart && !action.HasStart) || !model.IsInside(position))
            {
                rejected = MatchActionResult.Rejected("The acting unit position is invalid.");
                return false;
            }

            // With a positive UnitId the unit is found by id and must still be at the stated
            // start; otherwise whatever occupies the start cell is used.
            if (action.UnitId > 0)
            {
                if (!model.TryFindUnitById(action.UnitId, out GridPos foundPosition, out unit))
                {
                    rejected = MatchActionResult.Rejected("The acting UnitId does not exist.");
                    return false;
                }
                if (!foundPosition.Equals(position))
                {
                    rejected = MatchActionResult.Rejected("The acting unit is no longer at the expected position.");
                    return false;
                }
            }
            else
            {
                unit = model.Board[position.Row, position.Col];
            }

            // Covers an empty start cell and a unit owned by the other player alike.
            if (unit == null || unit.Owner != action.Player)
            {
                rejected = MatchActionResult.Rejected("The acting unit does not belong to the current player.");
                return false;
            }
            // Optional expectations carried by the action: a declared unit type or officer id that
            // no longer matches the unit found rejects the action.
            if ((action.HasExpectedUnitType && unit.Type != action.ExpectedUnitType) ||
                (!string.IsNullOrEmpty(action.ExpectedOfficerId) &&
                 (!unit.IsOfficer || unit.Officer.OfficerId != action.ExpectedOfficerId)))
            {
                rejected = MatchActionResult.Rejected("The acting unit no longer matches the action.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds an id-to-digest map from a full model snapshot, covering board cells, officer
        /// deployments and any cargo they carry.
        /// </summary>
        private Dictionary<int, UnitDigest> CaptureUnits()
        {
            Dictionary<int, UnitDigest> units = new Dictionary<int, UnitDigest>();
            ArchBattleModelSnapshot state = model.CaptureState();
            // Cells are read before deployments, so a unit appearing in both keeps the digest from
            // its cell.
            if (state.Cells != null)
            {
                foreach (ModelCellSnapshot cell in state.Cells)
                {
                    CaptureUnit(cell?.Unit, units);
                }
            }
            if (state.OfficerDeployments != null)
            {
                foreach (OfficerDeploymentSnapshot deployment in state.OfficerDeployments)
                {
                    CaptureUnit(deployment?.Unit, units);
                }
            }
            return units;
        }

        /// <summary>
        /// Adds the unit and, recursively, its cargo. An already-seen id is skipped, and its cargo
        /// is skipped with it.
        /// </summary>
        private static void CaptureUnit(UnitStateSnapshot unit, Dictionary<int, UnitDigest> units)
        {
            if (unit == null || unit.UnitId <= 0 || units.ContainsKey(unit.UnitId))
            {
                return;
            }
            units.Add(unit.UnitId, new UnitDigest(unit));
            if (unit.Cargo != null)
            {
                foreach (UnitStateSnapshot cargo in unit.Cargo)
                {
                    CaptureUnit(cargo, units);
                }
            }
        }

        /// <summary>
        /// Fills the result with the post-action state and a diff against the digest taken before
        /// the handler ran.
        /// </summary>
        private void PopulateAuthoritativeResult(
            MatchActionResult result,
            MatchAction action,
            Dictionary<int, UnitDigest> before)
        {
            Dictionary<int, UnitDigest> after = CaptureUnits();
            result.UnitId = action.UnitId;
            result.TurnAfter = model.Turn;
            result.RoundAfter = model.Round;
            // A final position set by a handler wins; otherwise the unit is looked up by id. When
            // there is no unit id, or the unit is gone, no position is reported.
            if (!result.HasFinalPosition && action.UnitId > 0 &&
                model.TryFindUnitById(action.UnitId, out GridPos finalPosition, out _))
            {
                SetFinalPosition(result, finalPosition);
            }

            // For example, if unit 7 had 10 hp before and 4 after, it gets an HpChange of 10 to 4;
            // if unit 9 is missing afterwards, it is listed as destroyed and its other fields are
            // not compared.
            foreach (KeyValuePair<int, UnitDigest> beforeEntry in before)
            {
                if (!after.TryGetValue(beforeEntry.Key, out UnitDigest afterUnit))
                {
                    result.DestroyedUnitIds.Add(beforeEntry.Key);
                    continue;
                }
                // Hit points are compared exactly as floats, so any difference at all counts as a
                // change.
                if (beforeEntry.Value.Hp != afterUnit.Hp)
                {
                    result.HpChanges.Add(new UnitHpChange
                    {
                        UnitId = beforeEntry.Key,
                        Before = beforeEntry.Value.Hp,
                        After = afterUnit.Hp
                    });
                }
                if (beforeEntry.Value.Owner != afterUnit.Owner)
                {
                    result.OwnerChanges.Add(new UnitOwnerChange
                    {
                        UnitId = beforeEntry.Key,
                        Before = beforeEntry.Value.Owner,
                        After = afterUnit.Owner
                    });
                }
            }
            // Ids present only after the action, such as deployed infantry or spawned ghosts, are
            // reported as created.
            foreach (int unitId in after.Keys)
            {
                if (!before.ContainsKey(unitId))
                {
                    result.CreatedUnitIds.Add(unitId);
                }
            }
            // All lists are sorted by unit id so two executions of the same action produce results
            // in the same order.
            result.DestroyedUnitIds.Sort();
            result.CreatedUnitIds.Sort();
            result.HpChanges.Sort((left, right) => left.UnitId.CompareTo(right.UnitId));
            result.OwnerChanges.Sort((left, right) => left.UnitId.CompareTo(right.UnitId));
            // Computed last, after every model change made by the action and its follow-up
            // effects.
            result.StateHash = MatchStateHasher.Compute(model);
        }

        /// <summary>
        /// Requires both a declared target and a cell inside the board; either failure gives the
        /// same rejection.
        /// </summary>
        private bool TryGetTarget(MatchAction action, out GridPos target, out MatchActionResult rejected)
        {
            target = action.Target;
            rejected = null;
            if (action.HasTarget && model.IsInside(target))
            {
                return true;
            }
            rejected = MatchActionResult.Rejected("The target position is invalid.");
            return false;
        }

        /// <summary>
        /// Applies the effects of landing on a cell and returns where the unit actually ends up.
        /// </summary>
        private GridPos ResolveArrival(GridPos arrival)
        {
            // The gate is resolved first, so reinforcement and tactical-drop pickup apply at the
            // gate exit instead of at the entry cell.
            if (model.TryResolveJumpGate(arrival, out GridPos gateExit))
            {
                arrival = gateExit;
            }
            // The boolean results of both calls are ignored; a cell with neither effect simply
            // returns the arrival unchanged.
            model.TryResolveSupplyReinforcement(arrival);
            model.TryCollectTacticalDrop(arrival);
            return arrival;
        }

        /// <summary>
        /// Builds a success result for a unit that acted. Every call in this class passes true for
        /// completeTurn, and only ExecuteMove sets requiresDrop.
        /// </summary>
        private static MatchActionResult Accepted(
            UnitState unit,
            bool completeTurn,
            GridPos finalPosition,
            bool requiresDrop = false)
        {
            MatchActionResult result = new MatchActionResult
            {
                Success = true,
                ActingUnit = unit,
                RequiresTurnCompletion = completeTurn,
                RequiresAircraftDrop = requiresDrop
            };
            SetFinalPosition(result, finalPosition);
            return result;
        }

        /// <summary>
        /// Setting HasFinalPosition stops PopulateAuthoritativeResult from replacing this position
        /// with the unit-id lookup.
        /// </summary>
        private static void SetFinalPosition(MatchActionResult result, GridPos position)
        {
            result.HasFinalPosition = true;
            result.FinalRow = position.Row;
            result.FinalColumn = position.Col;
        }
    }
}
