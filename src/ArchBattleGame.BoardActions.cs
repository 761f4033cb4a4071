/*
 * Handles taps on board cells and decides what each tap means. OnCell first checks a chain of
 * pending targeting modes: a unit ability, the officer abilities, an air strike and an aircraft
 * drop. After those it handles Lyra gate taps, factory orders, locked mission units, attacks and
 * moves, selecting a unit, and inspecting a cell. Each game action is built as a MatchAction and
 * passed to ExecuteMatchAction. On success the code clears the matching awaiting flag, then calls
 * either ContinueAfterUnitAbility, where the turn goes on, or FinishTurn. FinishTurn clears every
 * targeting flag, checks missions and victory, ends the turn, reports queued officer and air
 * strike events, and saves the match.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Returns the short localized caption for a unit type; any type not listed here gives an
        /// empty string.
        /// </summary>
        private static string UnitDescription(UnitType type) => type switch
        {
            UnitType.Mech => Localization.T("ALL-TERRAIN-EINHEIT. HOHE VERTEIDIGUNG.", "ALL-TERRAIN UNIT. HIGH DEFENCE."),
            UnitType.Tank => Localization.T("SCHWERE PANZERUNG. STARKER ANGRIFF.", "HEAVY ARMOUR. HIGH ATTACK."),
            UnitType.Scout => Localization.T("SCHNELLER SPÄHER. LEICHT GEPANZERT.", "FAST SCOUT. LIGHT ARMOUR."),
            UnitType.Artillery => Localization.T("GROSSE REICHWEITE. LANGSAME BEWEGUNG.", "LONG RANGE. SLOW MOVEMENT."),
            UnitType.Aircraft => Localization.T("TRANSPORTIERT 1 BODENEINHEIT. STRASSE ODER FREIES FELD.", "CARRIES 1 GROUND UNIT. ROAD OR OPEN TILE."),
            UnitType.Soldier => Localization.T("VIELSEITIGE INFANTERIE. FLEXIBEL EINSETZBAR.", "VERSATILE INFANTRY. FLEXIBLE DEPLOYMENT."),
            UnitType.HQ => Localization.T("BEFESTIGTES HAUPTQUARTIER. STATIONÄR.", "FORTIFIED HEADQUARTERS. STATIONARY."),
            _ => string.Empty,
        };

        /// <summary>
        /// Only Scout, Soldier, Tank, Artillery and Mech have ability text; every other type gives
        /// an empty string.
        /// </summary>
        private static string UnitAbilityDescription(UnitType type) => type switch
        {
            UnitType.Scout => Localization.T("Ziel markieren · Gegner bis 10 Felder: −1 DEF für 2 Runden · Abklingzeit 2 Runden", "Mark target · enemy within 10 tiles: −1 DEF for 2 rounds · cooldown 2 rounds"),
            UnitType.Soldier => Localization.T("Befestigen · +1 DEF, solange die Einheit ihre Stellung nicht verlässt · Abklingzeit 2 Runden", "Fortify · +1 DEF while the unit remains in position · cooldown 2 rounds"),
            UnitType.Tank => Localization.T("Unterstützungsfeuer · angrenzende Verbündete: +1 ATK und +1 DEF für 2 Runden · Panzer ausgenommen", "Support fire · adjacent allies: +1 ATK and +1 DEF for 2 rounds · excludes the tank"),
            UnitType.Artillery => Localization.T("Unterdrückung · Gegner bis 10 Felder: −1 ATK und −1 MOV für 2 Runden", "Suppression · enemy within 10 tiles: −1 ATK and −1 MOV for 2 rounds"),
            UnitType.Mech => Localization.T("Nahkampf: +1 ATK / Gegner −1 DEF · Schild: +1 DEF / Gegner −1 ATK · 8 Nachbarfelder, 2 Runden", "Melee: +1 ATK / enemy −1 DEF · Shield: +1 DEF / enemy −1 ATK · 8 adjacent tiles, 2 rounds"),
            _ => string.Empty,
        };

        /// <summary>
        /// Builds a space-separated summary of the model's tactical modifiers for a unit and leaves
        /// out any modifier that is zero. For example, attack +1, defence −1 and move 0 give "+1
        /// ATK −1 DEF".
        /// </summary>
        private string TacticalModifierLabel(UnitState unit)
        {
            var parts = new List<string>();
            // The three modifiers are read separately from the model, so each one appears only
            // when it is non-zero.
            int attack = model.TacticalAttackModifier(unit);
            int defence = model.TacticalDefenceModifier(unit);
            int move = model.TacticalMoveModifier(unit);
            // The sign is chosen from the value and the number is printed as an absolute value, so
            // −2 becomes "−2 ATK" with a typographic minus, not "--2".
            if (attack != 0) parts.Add($"{(attack > 0 ? "+" : "−")}{Mathf.Abs(attack)} ATK");
            if (defence != 0) parts.Add($"{(defence > 0 ? "+" : "−")}{Mathf.Abs(defence)} DEF");
            // The move modifier is always printed as a reduction of its absolute size, with no
            // branch on its sign.
            if (move != 0) parts.Add($"−{Mathf.Abs(move)} MOV");
            // If all three modifiers are zero, the list is empty and the label is an empty string.
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Entry point for a tap on a board cell. The order of the blocks below sets priority: any
        /// pending targeting mode takes the tap before factories, mission locks, moves, attacks or
        /// selection are considered.
        /// </summary>
        private void OnCell(int row, int col)
        {
            // Input is ignored once the game is over, while an AI move is scheduled (aiMoveAt >
            // 0), or during the computer's turn as P2.
            if (model.GameOver || aiMoveAt > 0f || (versusComputer && model.Turn == Player.P2)) return;
            var pos = new GridPos(row, col);

            // Unit ability targeting: the next tap is either the ability's target or the unit's
            // own cell, which cancels.
            if (awaitingUnitAbilityTarget)
            {
                // Tapping the ability unit's own cell cancels the pending ability instead of
                // trying to execute it.
                if (pos.Equals(unitAbilityOrigin))
                {
                    awaitingUnitAbilityTarget = false;
                    unitAbilityUnit = null;
                    pendingUnitAbility = UnitAbilityType.None;
                    status = Localization.T("Spezialaktion abgewählt.", "Special action cancelled.");
                    PlayUi();
                    return;
                }
                // The ability runs as a UnitAbility match action from the stored origin to the
                // tapped cell.
                var result = ExecuteUnitAction(pendingUnitAbility, unitAbilityOrigin, pos);
                if (result.Success)
                {
                    // The ability is copied before pendingUnitAbility is reset, because the result
                    // message below needs it.
                    var ability = pendingUnitAbility;
                    awaitingUnitAbilityTarget = false;
                    unitAbilityUnit = null;
                    pendingUnitAbility = UnitAbilityType.None;
                    status = UnitAbilityResult(ability, result.AffectedCount);
                    // A successful unit ability does not end the turn; ContinueAfterUnitAbility
                    // decides whether play continues or the turn is finished.
                    ContinueAfterUnitAbility();
                    return;
                }
                // On failure targeting stays active and the hint depends on the ability. For Melee
                // or Shield, an empty cell, the current player's own unit or a Nyx ghost asks for
                // an enemy; any other failure asks for an adjacent target. Other abilities repeat
                // their prompt.
                var target = model.Board[row, col];
                if (pendingUnitAbility is UnitAbilityType.Melee or UnitAbilityType.Shield &&
                    (target == null || target.Owner == model.Turn || target.IsNyxGhost))
                    status = Localization.T("Wähle eine gegnerische Einheit als Ziel.", "Select an enemy unit as the target.");
                else if (pendingUnitAbility is UnitAbilityType.Melee or UnitAbilityType.Shield)
                    status = Localization.T("Das Ziel muss auf einem der acht direkt angrenzenden Felder stehen.", "The target must occupy one of the eight directly adjacent tiles.");
                else
                    status = UnitAbilityPrompt(pendingUnitAbility);
                // The awaiting flag stays set, so the next tap tries again.
                PlayUi();
                return;
            }

            // Jarek's Breaching Order is targeted at an allied unit. The unit is read before the
            // action runs so the success message can name it.
            if (awaitingJarekBreachingOrderTarget)
            {
                var target = model.Board[row, col];
                var result = ExecuteOfficerAction(OfficerAbilityType.JarekBreachingOrder, jarekBreachingOrderOrigin, pos);
                if (result.Success)
                {
                    awaitingJarekBreachingOrderTarget = false;
                    jarekBreachingOrderOfficer = null;
                    status = Localization.T($"Jarek Tal erteilt {UnitDisplayName(target)} den Breschenbefehl.", $"Jarek Tal issues the Breaching Order to {UnitDisplayName(target)}.");
                    FinishTurn();
                    return;
                }
                // On failure the mode stays active and the player is reminded of the target rules.
                status = Localization.T("Wähle eine unmarkierte verbündete Bodeneinheit im Radius 2.", "Select an unmarked allied ground unit within radius 2.");
                PlayUi(); return;
            }

            // Mara's takeover reads the tapped unit and special tile before the action, since a
            // successful takeover may change who owns them.
            if (awaitingMaraTakeoverTarget)
            {
                var target = model.Board[row, col];
                var special = model.Specials[row, col];
                var result = ExecuteOfficerAction(OfficerAbilityType.MaraTakeover, maraTakeoverOrigin, pos);
                if (result.Success)
                {
                    // Success here means the action was accepted; Outcome says whether the chance
                    // roll succeeded, and ChancePercent is shown in both messages.
                    var outcome = result.Outcome;
                    int chance = result.ChancePercent;
                    awaitingMaraTakeoverTarget = false;
                    maraTakeoverOfficer = null;
                    // The message names the unit when the pre-action target was a regular P1 unit
                    // (not an officer, not HQ); otherwise it names the special tile.
                    string label = target != null && target.Owner == Player.P1 && !target.IsOfficer && target.Type != UnitType.HQ ? UnitDisplayName(target) : SpecialTileTitle(special);
                    status = outcome
                        ? Localization.T($"Maras Übernahme gelingt ({chance} %): {label} gehört nun zum Dominion.", $"Mara's takeover succeeds ({chance}%): {label} now belongs to the Dominion.")
                        : Localization.T($"Maras Übernahme von {label} scheitert ({chance} % Erfolgschance).", $"Mara's takeover of {label} fails ({chance}% success chance).");
                    // Copying the message into the pending officer status keeps it visible,
                    // because FinishTurn rewrites status but shows a non-empty pending status
                    // instead.
                    AppendPendingOfficerStatus(status);
                    FinishTurn();
                    return;
                }
                status = Localization.T("Wähle eine gewöhnliche Allianz-Einheit oder Anlage in höchstens 10 Feldern. Offiziere und HQ sind immun.", "Choose a regular Alliance unit or facility within 10 tiles. Officers and HQ are immune.");
                PlayUi(); return;
            }

            // Kael's Blitzkrieg targets a free cell; if the action succeeds, the turn ends.
            if (awaitingKaelBlitzkriegTarget)
            {
                var result = ExecuteOfficerAction(OfficerAbilityType.KaelBlitzkrieg, kaelBlitzkriegOrigin, pos);
                if (result.Success)
                {
                    awaitingKaelBlitzkriegTarget = false;
                    kaelBlitzkriegOfficer = null;
                    status = Localization.T("Kael Draven führt den Blitzkrieg-Vorstoß aus.", "Kael Draven executes the Blitzkrieg advance.");
                    FinishTurn();
                    return;
                }
                status = Localization.T("Wähle ein freies, begehbares Feld in höchstens 5 Feldern Entfernung.", "Choose a free, passable tile no more than 5 tiles away.");
                PlayUi(); return;
            }

            // Cassian's gate mode does not run an action yet. A valid gate opens the choice popup
            // and the awaiting flag stays set until a choice is made elsewhere.
            if (awaitingCassianGateTarget)
            {
                if (model.CanCassianAffectGate(cassianActionOrigin, pos, cassianActionOfficer))
                {
                    OpenCassianGateChoice(pos);
                    return;
                }
                status = Localization.T("Wähle ein Gate im Umkreis von höchstens 5 Feldern.", "Choose a gate no more than 5 tiles away.");
                PlayUi(); return;
            }
            // Cassian's conversion reports Outcome and ChancePercent the same way as Mara's
            // takeover, then ends the turn.
            if (awaitingCassianConversionTarget)
            {
                var result = ExecuteOfficerAction(OfficerAbilityType.CassianConvertUnit, cassianActionOrigin, pos);
                if (result.Success)
                {
                    bool outcome = result.Outcome;
                    int chance = result.ChancePercent;
                    awaitingCassianConversionTarget = false;
                    cassianActionOfficer = null;
                    status = outcome
                        ? Localization.T($"Cassians Beschwörung gelingt ({chance} %): Die Einheit wechselt zum Dominion.", $"Cassian's appeal succeeds ({chance}%): The unit joins the Dominion.")
                        : Localization.T($"Cassians Beschwörung scheitert ({chance} % Erfolgschance).", $"Cassian's appeal fails ({chance}% success chance).");
                    FinishTurn();
                    return;
                }
                status = Localization.T("Wähle eine gewöhnliche Allianz-Einheit in weniger als 10 Feldern Entfernung. Offiziere sind immun.", "Choose a regular Alliance unit fewer than 10 tiles away. Officers are immune.");
                PlayUi(); return;
            }
            // Talia's retreat accepts her own origin cell as a valid choice, which means she stays
            // where she is.
            if (awaitingTaliaRetreat)
            {
                if (ExecuteOfficerAction(OfficerAbilityType.TaliaRetreat, taliaRetreatOrigin, pos).Success)
                {
                    // Choosing the origin is how the two messages below are told apart.
                    bool remained = pos.Equals(taliaRetreatOrigin);
                    awaitingTaliaRetreat = false;
                    taliaRetreatUnit = null;
                    status = remained ? Localization.T("Talia bleibt nach dem Angriff auf ihrem Feld.", "Talia remains on her tile after the attack.") : Localization.T("Talia hat sich nach dem Angriff zurückgezogen.", "Talia retreated after the attack.");
                    FinishTurn();
                    return;
                }
                status = Localization.T("Wähle ein freies, begehbares Feld in höchstens 3 Feldern Entfernung.", "Choose a free, passable tile no more than 3 tiles away.");
                PlayUi(); return;
            }
            // Lyra's gate creation: a successful placement ends the turn.
            if (awaitingLyraGateTarget)
            {
                if (ExecuteOfficerAction(OfficerAbilityType.CreateLyraGate, lyraGateOrigin, pos).Success)
                {
                    awaitingLyraGateTarget = false;
                    lyraGateOfficer = null;
                    status = Localization.T("Lyra Sen hat die Gate-Verbindung hergestellt.", "Lyra Sen established the gate connection.");
                    FinishTurn();
                    return;
                }
                status = Localization.T("Wähle ein freies Feld ohne Missionsobjekt oder Wasser.", "Choose a free tile without a mission feature or water.");
                PlayUi(); return;
            }
            // Air strike targeting starts from wherever the officer stands now, not from a stored
            // origin.
            if (awaitingAirStrikeTarget)
            {
                // If the officer is no longer on the board, the tap is ignored and the air strike
                // mode stays active.
                if (!model.TryFindUnitPosition(airStrikeOfficer, out var airStrikeFrom))
                {
                    return;
                }
                var result = ExecuteOfficerAction(OfficerAbilityType.MarcusAirStrike, airStrikeFrom, pos);
                if (result.Success)
                {
                    // The strike result holds attacker, target, damage and the evade, retreat,
                    // ghost and defeat flags used below.
                    var strike = result.AirStrike;
                    awaitingAirStrikeTarget = false;
                    airStrikeOfficer = null;
                    // Selection is dropped and the struck cell is inspected, so its details are
                    // shown after the hit.
                    hasSelection = false;
                    inspectedCell = pos;
                    hasInspectedCell = true;
                    // The hit is credited to the attacker, and a loss is counted only when the
                    // target was defeated.
                    RecordDirectHit(strike.Attacker);
                    if (strike.TargetDefeated)
                        RecordLoss(strike.Target.Owner);
                    // No explosion is played when the target evaded.
                    if (!strike.TargetEvaded)
                        PlayExplosion(strike.Target.Type);
                    // The impact highlight on this cell lasts 0.45 seconds of game time.
                    airStrikeImpactCell = pos;
                    airStrikeImpactUntil = Time.time + 0.45f;
                    // Officer retreats caused by the strike are reported at once; the loop runs
                    // until no retreat is left queued.
                    while (model.TryConsumeTimedOfficerRetreat(out var retreatedAirStrike))
                        QueueOfficerRetreatStatus(retreatedAirStrike);

                    // Only one suffix is chosen, in this priority: ghost removed, evaded,
                    // withdrew, destroyed; a target that simply took damage gets none.
                    var outcome = strike.TargetWasNyxGhost ? Localization.T(" · Nyx Var Ghost entfernt", " · Nyx Var ghost removed") : strike.TargetEvaded ? Localization.T(" · Selene weicht aus", " · Selene evades") : strike.TargetRetreated ? Localization.T(" · Ziel zieht sich zurück", " · target withdraws") : strike.TargetDefeated ? Localization.T(" · Ziel zerstört", " · target destroyed") : string.Empty;
                    // Ghost removal and evasion get their own full messages; every other result
                    // reports the target's name and damage plus the suffix.
                    status = strike.TargetWasNyxGhost
                        ? Localization.T("Nyx Var Ghost durch Luftschlag entfernt.", "Nyx Var ghost removed by air strike.")
                        : strike.TargetEvaded
                        ? Localization.T("Selene Krynn weicht dem Luftschlag aus.", "Selene Krynn evades the air strike.")
                        : Localization.T($"Marcus Rhen: Luftschlag trifft {UnitDisplayName(strike.Target)} (−{strike.Damage} HP){outcome}.", $"Marcus Rhen: air strike hits {UnitDisplayName(strike.Target)} (−{strike.Damage} HP){outcome}.");
                    // One queued air strike entry is consumed without being reported. The method
                    // then returns without FinishTurn, so the air strike does not end the turn.
                    model.TryConsumeAirStrike(out _);
                    return;
                }
                status = Localization.T("Wähle ein gegnerisches, nicht geschütztes Ziel für den Luftschlag.", "Choose an enemy, non-protected target for the air strike.");
                PlayUi(); return;
            }
            // Aircraft drop mode unloads the carried unit onto the tapped cell. Success ends the
            // turn; failure keeps the mode and repeats the hint.
            if (awaitingAircraftDrop)
            {
                var unload = MatchAction.Create(model, MatchActionType.UnloadAircraft, model.Turn, dropAircraft, pos);
                if (ExecuteMatchAction(unload).Success)
                {
                    status = Localization.T("Einheit abgesetzt.", "Unit deployed.");
                    FinishTurn();
                }
                else
                {
                    status = Localization.T("Wähle ein grün markiertes, freies Nachbarfeld.", "Choose a green, empty adjacent tile.");
                    PlayUi();
                }
                return;
            }

            // The unit on the tapped cell, or null; the remaining branches use it.
            var u = model.Board[row, col];

            // Lyra Sen's own gate fields are handled before factory orders
            // and normal movement.
            if (hasSelection)
            {
                // With Lyra Sen selected, an active, unfrozen officer of the current player who
                // taps one of her gates opens the gate choice before any move logic runs.
                var lyraUnit = model.Board[selected.Row, selected.Col];
                if (lyraUnit?.IsOfficer == true && lyraUnit.Officer.OfficerId == "lyra-sen" && lyraUnit.Owner == model.Turn &&
                    !model.IsNyxFrozen(lyraUnit) && model.IsLyraGate(pos))
                {
                    OpenLyraGateChoice(selected, pos);
                    return;
                }
            }

            // A factory opens only when nothing is selected and the factory tile is empty.
            if (!hasSelection && u == null && model.Specials[row, col] == SpecialTileType.Factory)
            {
                // A factory that already holds this player's order can be reopened even when
                // CanOrderFactory refuses a new order.
                bool existingOrder = model.FactoryHasOrder[row, col] && model.FactoryOrderOwner[row, col] == model.Turn;
                if (model.CanOrderFactory(pos, model.Turn) || existingOrder)
                {
                    // Pointer and map drag state is reset so that the tap opening the popup does
                    // not also drag the map.
                    factoryProductionCell = pos;
                    factoryProductionPopupOpen = true;
                    boardPointerDown = false;
                    CancelStoryMapDrag();
                    PlayUi();
                }
                else
                {
                    // Zero remaining uses means the factory is exhausted; any other refusal is
                    // reported as belonging to the other faction.
                    status = model.RemainingSpecialUses(row, col) == 0 ? Localization.T("Diese Fabrik ist verbraucht.", "This factory is exhausted.") : Localization.T("Diese Fabrik gehört der anderen Fraktion.", "This factory belongs to the other faction.");
                    PlayUi();
                }
                return;
            }

            // A P1 unit trapped by the active chapter-one or generic mission can be inspected but
            // not selected.
            if (u != null && u.Owner == Player.P1 &&
                ((chapterOneMission.Active && chapterOneMission.IsLocked(pos)) ||
                 (genericMission.Active && genericMission.IsLocked(pos, model))))
            {
                hasSelection = false;
                inspectedCell = pos;
                hasInspectedCell = true;
                // The chapter-one text names Q1, and the generic mission text names the rescue
                // objective.
                status = chapterOneMission.Active
                    ? Localization.T("Diese Einheit ist eingeschlossen. Erreiche Q1 mit einem freien Allianzverband.", "This unit is trapped. Reach Q1 with a free Alliance unit.")
                    : Localization.T("Diese Einheit ist eingeschlossen. Erreiche das Rettungsziel mit einer freien Allianz-Einheit.", "This unit is trapped. Reach the rescue objective with a free Alliance unit.");
                PlayUi();
                return;
            }

            // Attacks on an enemy HQ are refused while CanAttackHQ is false. The message shows how
            // many combat units the HQ owner still has.
            if (hasSelection && u != null && u.Type == UnitType.HQ && u.Owner != model.Turn && !model.CanAttackHQ(u.Owner))
            {
                int remaining = model.RemainingCombatUnits(u.Owner);
                status = Localization.T($"HQ geschützt – zuerst weitere Einheiten ausschalten ({remaining} verbleiben).", $"HQ protected – eliminate more units first ({remaining} remaining).");
                PlayUi();
            }
            else if (hasSelection && model.IsLegal(selected, pos))
            {
                // An empty target cell, or one with the current player's own unit, is handled as a
                // move.
                if (u == null || u.Owner == model.Turn)
                {
                    // The unit is read before the move so the confirmation sound still has it
                    // after the board changes.
                    var movedUnit = model.Board[selected.Row, selected.Col];
                    var move = MatchAction.Create(model, MatchActionType.MoveUnit, model.Turn, selected, pos);
                    var moveResult = ExecuteMatchAction(move);
                    if (moveResult.Success)
                    {
                        PlayMovementConfirmation(movedUnit);
                        // If the move needs a drop, the turn stays open in aircraft drop mode at
                        // the final position; otherwise the turn ends.
                        if (moveResult.RequiresAircraftDrop) BeginAircraftDrop(moveResult.FinalPosition);
                        else FinishTurn();
                    }
                }
                else if (u.IsNyxGhost)
                {
                    var removeGhost = MatchAction.Create(
                        model, MatchActionType.RemoveNyxGhost, model.Turn, selected, pos);
                    if (ExecuteMatchAction(removeGhost).Success)
                    {
                        var ghostStatus = Localization.T(
                            "Nyx Var Ghost kampflos entfernt.",
                            "Nyx Var ghost removed without combat.");
                        status = ghostStatus;
                        AppendPendingOfficerStatus(ghostStatus);
                        PlayUi();
                        FinishTurn();
                    }
                }
                else if (arenaOn)
                {
                    if (!onlineMatch)
                    {
                        StartArena(selected, pos, 0);
                        return;
                    }

                    var begin = MatchAction.Create(
                        model, MatchActionType.BeginArenaCombat, model.Turn, selected, pos);
                    var beginResult = ExecuteMatchAction(begin);
                    if (beginResult.Success)
                    {
                        StartArena(selected, pos, beginResult.ArenaSeed);
                    }
                }
                else
                {
                    // Direct combat plays the attacker's shot sound first. FinishTurn is called
                    // here only when ResolveDirectCombatWithStatistics returns false.
                    PlayShot(model.Board[selected.Row, selected.Col].Type);
                    if (!ResolveDirectCombatWithStatistics(selected, pos))
                        FinishTurn();
                }
            }
            else if (u != null && u.Owner == model.Turn)
            {
                // A unit that cannot move after its ability is refused, and selection and
                // inspection are both cleared.
                if (!model.CanMoveAfterUnitAbility(u))
                {
                    hasSelection = false;
                    hasInspectedCell = false;
                    status = Localization.T("Diese Einheit hat bereits ihre Spezialaktion ausgeführt. Wähle eine andere Einheit für die Bewegung.", "This unit already used its special action. Select another unit to move.");
                    PlayUi();
                    return;
                }
                // The selected cell is stored; the next tap is checked against it by IsLegal.
                selected = pos;
                hasSelection = true;
                hasInspectedCell = false;
                status = Localization.T(Localization.UnitName(u.Type) + " gewählt – Ziel auswählen.", Localization.UnitName(u.Type) + " selected – choose a target.");
                PlayUi();
            }
            else
            {
                hasSelection = false;
                inspectedCell = pos;
                hasInspectedCell = true;
                // An empty cell shows the hidden Arc objective during chapter one, then a special
                // tile name if there is one, otherwise the terrain name; an occupied cell shows
                // the unit's detail label.
                status = u == null
                    ? (chapterOneMission.Active && chapterOneMission.IsArcTile(pos)
                        ? Localization.T("Arc-Komplex X · verborgenes Missionsziel", "Arc Complex X · hidden mission objective")
                        : model.Specials[row, col] != SpecialTileType.None ? SpecialTileName(model.Specials[row, col]) : TerrainName(model.Terrain[row, col]))
                    : Localization.T($"{UnitDisplayName(u)} · Einheitendetails", $"{UnitDisplayName(u)} · Unit details");
            }
        }

        /// <summary>
        /// Wraps an officer ability as an OfficerAbility match action for the current player, so
        /// officer abilities run through the same ExecuteMatchAction path as every other action.
        /// </summary>
        private MatchActionResult ExecuteOfficerAction(
            OfficerAbilityType ability,
            GridPos from,
            GridPos? target = null)
        {
            var action = MatchAction.Create(
                model, MatchActionType.OfficerAbility, model.Turn, from, target);
            action.Ability = ability;
            return ExecuteMatchAction(action);
        }

        /// <summary>
        /// Same wrapping for unit abilities: the UnitAbility field, not Ability, carries which
        /// ability to run.
        /// </summary>
        private MatchActionResult ExecuteUnitAction(
            UnitAbilityType ability,
            GridPos from,
            GridPos? target = null)
        {
            var action = MatchAction.Create(
                model, MatchActionType.UnitAbility, model.Turn, from, target);
            action.UnitAbility = ability;
            return ExecuteMatchAction(action);
        }

        /// <summary>
        /// Prompt shown while waiting for an ability target. Only the two ranged abilities have
        /// their own text; every other value asks for an adjacent enemy.
        /// </summary>
        private static string UnitAbilityPrompt(UnitAbilityType ability) => ability switch
        {
            UnitAbilityType.MarkTarget => Localization.T("ZIEL MARKIEREN: Gegner in bis zu 10 Feldern wählen.", "MARK TARGET: Select an enemy within 10 tiles."),
            UnitAbilityType.Suppression => Localization.T("UNTERDRÜCKUNG: Gegner in bis zu 10 Feldern wählen.", "SUPPRESSION: Select an enemy within 10 tiles."),
            _ => Localization.T("Angrenzende gegnerische Einheit wählen.", "Select an adjacent enemy unit."),
        };

        /// <summary>
        /// Success message for each ability; only SupportFire uses the affected count, for example
        /// 2 gives "Support fire: 2 units gain +1 ATK and +1 DEF."
        /// </summary>
        private static string UnitAbilityResult(UnitAbilityType ability, int affected) => ability switch
        {
            UnitAbilityType.MarkTarget => Localization.T("Ziel markiert: −1 DEF für 2 Runden.", "Target marked: −1 DEF for 2 rounds."),
            UnitAbilityType.Fortify => Localization.T("Soldat befestigt: +1 DEF bis zur nächsten Bewegung.", "Soldier fortified: +1 DEF until its next movement."),
            UnitAbilityType.SupportFire => Localization.T($"Unterstützungsfeuer: {affected} Einheiten erhalten +1 ATK und +1 DEF.", $"Support fire: {affected} units gain +1 ATK and +1 DEF."),
            UnitAbilityType.Suppression => Localization.T("Ziel unterdrückt: −1 ATK und −1 MOV für 2 Runden.", "Target suppressed: −1 ATK and −1 MOV for 2 rounds."),
            UnitAbilityType.Melee => Localization.T("Nahkampf aktiv: +1 ATK, Ziel −1 DEF.", "Melee active: +1 ATK, target −1 DEF."),
            UnitAbilityType.Shield => Localization.T("Schild aktiv: +1 DEF, Ziel −1 ATK.", "Shield active: +1 DEF, target −1 ATK."),
            _ => string.Empty,
        };

        /// <summary>
        /// Failure message for an ability: SupportFire explains that no ally is adjacent, and every
        /// other ability gets a generic message.
        /// </summary>
        private static string UnitAbilityFailure(UnitAbilityType ability) => ability switch
        {
            UnitAbilityType.SupportFire => Localization.T("Keine verbündete Einheit grenzt an den Panzer.", "No allied unit is adjacent to the tank."),
            _ => Localization.T("Diese Spezialaktion ist derzeit nicht möglich.", "This special action is currently unavailable."),
        };

        /// <summary>
        /// Resets targeting and selection after a unit ability but keeps the turn open when the
        /// current player still has a move. The status set by the caller is kept and a hint is
        /// appended to it.
        /// </summary>
        private void ContinueAfterUnitAbility()
        {
            boardPointerDown = false;
            CancelStoryMapDrag();
            hasSelection = false;
            hasInspectedCell = false;
            awaitingUnitAbilityTarget = false;
            unitAbilityUnit = null;
            pendingUnitAbility = UnitAbilityType.None;
            // If TryFindBestMove finds no move for the current player, the turn ends at once
            // instead of waiting for input that cannot lead to a move.
            if (!model.TryFindBestMove(model.Turn, out _))
            {
                FinishTurn();
                return;
            }
            status += Localization.T(" Andere Einheit bewegen oder angreifen.", " Move or attack with another unit.");
            // During the computer's turn, its next move is scheduled 0.45 seconds later, the same
            // delay used in FinishTurn.
            if (versusComputer && model.Turn == Player.P2)
                aiMoveAt = Time.time + 0.45f;
            // The match is saved here because FinishTurn, which also saves, is not reached on this
            // path.
            SaveActiveMatch();
        }

        /// <summary>
        /// Ends the current player's turn. It clears every targeting mode and its stored unit,
        /// resolves missions and victory, ends the turn through the model, reports queued events,
        /// sets status, schedules the AI and saves.
        /// </summary>
        private void FinishTurn()
        {
            // Every awaiting flag and its stored officer or unit is cleared, so no targeting mode
            // carries over into the next player's turn.
            boardPointerDown = false;
            CancelStoryMapDrag();
            hasSelection = false;
            hasInspectedCell = false;
            awaitingAircraftDrop = false;
            awaitingAirStrikeTarget = false;
            airStrikeOfficer = null;
            awaitingLyraGateTarget = false;
            lyraGateOfficer = null;
            awaitingTaliaRetreat = false;
            taliaRetreatUnit = null;
            awaitingCassianGateTarget = false;
            awaitingCassianConversionTarget = false;
            cassianActionOfficer = null;
            cassianGateChoiceOpen = false;
            awaitingMaraTakeoverTarget = false;
            awaitingUnitAbilityTarget = false;
            unitAbilityUnit = null;
            pendingUnitAbility = UnitAbilityType.None;
            maraTakeoverOfficer = null;
            awaitingKaelBlitzkriegTarget = false;
            kaelBlitzkriegOfficer = null;
            awaitingJarekBreachingOrderTarget = false;
            jarekBreachingOrderOfficer = null;
            lyraGateChoiceOpen = false;
            // Chapter one resolves its own rules after each action; if the mission has ended, it
            // is completed here and the turn is not ended.
            if (chapterOneMission.Active)
            {
                chapterOneMission.ResolveAfterAction(model);
                if (chapterOneMission.Ended)
                {
                    CompleteChapterOneMission();
                    return;
                }
            }
            else if (activeStoryMission != null)
            {
                var missionPlayer = model.Turn;
                genericMission.ResolveBeforeObjectiveCheck(model, missionPlayer);
                bool missionVictory = model.CheckSpecialVictory(
                    missionPlayer, genericMission.ManagesObjective);
                genericMission.ResolveAfterObjectiveCheck(model, missionPlayer);
                if (missionVictory)
                {
                    ShowVictory();
                    return;
                }
            }
            else if (model.CheckSpecialVictory(model.Turn, null))
            {
                ShowVictory();
                return;
            }
            // The end-of-turn victory check is turned off in chapter one and while the player has
            // mission objectives; round specials are not resolved in chapter one.
            bool hasMissionObjective = model.MissionObjectiveCount(model.Turn) > 0;
            var endTurn = MatchAction.Create(model, MatchActionType.EndTurn, model.Turn, null, null);
            endTurn.CheckVictory = !chapterOneMission.Active && !hasMissionObjective;
            endTurn.ResolveRoundSpecials = !chapterOneMission.Active;
            ExecuteMatchAction(endTurn);
            // A turn frozen by Nyx Var is ended immediately.
            if (!model.GameOver && model.ShouldSkipFrozenTurn(model.Turn))
            {
                var skippedPlayer = model.Turn;
                AppendPendingOfficerStatus(Localization.T(
                    $"Spieler {(skippedPlayer == Player.P1 ? 1 : 2)} setzt wegen Nyx Vars Freeze aus.",
                    $"Player {(skippedPlayer == Player.P1 ? 1 : 2)} skips the turn due to Nyx Var's freeze."));
                // The mission objective count is recomputed for the skipped player, not reused
                // from the player who ended the turn.
                bool skippedHasMissionObjective = model.MissionObjectiveCount(skippedPlayer) > 0;
                var skipTurn = MatchAction.Create(model, MatchActionType.EndTurn, skippedPlayer, null, null);
                skipTurn.CheckVictory = !chapterOneMission.Active && !skippedHasMissionObjective;
                skipTurn.ResolveRoundSpecials = !chapterOneMission.Active;
                ExecuteMatchAction(skipTurn);
            }
            // Queued officer arrivals are each reported into the pending status until the queue is
            // empty.
            while (model.TryConsumeTimedOfficerArrival(out var arrivedOfficer))
                AppendPendingOfficerStatus(Localization.T($"{UnitDisplayName(arrivedOfficer)} betritt das Schlachtfeld.", $"{UnitDisplayName(arrivedOfficer)} enters the battlefield."));
            // Air strikes queued by the model are each handled like a targeted strike: stats,
            // explosion unless evaded, and the same priority for the message. The text goes into
            // the pending status instead of the status field.
            while (model.TryConsumeAirStrike(out var strike))
            {
                RecordDirectHit(strike.Attacker);
                if (strike.TargetDefeated)
                    RecordLoss(strike.Target.Owner);
                if (!strike.TargetEvaded)
                    PlayExplosion(strike.Target.Type);
                var outcome = strike.TargetWasNyxGhost ? Localization.T(" · Nyx Var Ghost entfernt", " · Nyx Var ghost removed") : strike.TargetEvaded ? Localization.T(" · Selene weicht aus", " · Selene evades") : strike.TargetRetreated ? Localization.T(" · Ziel zieht sich zurück", " · target withdraws") : strike.TargetDefeated ? Localization.T(" · Ziel zerstört", " · target destroyed") : string.Empty;
                AppendPendingOfficerStatus(strike.TargetWasNyxGhost
                    ? Localization.T("Nyx Var Ghost durch Luftschlag entfernt.", "Nyx Var ghost removed by air strike.")
                    : strike.TargetEvaded
                    ? Localization.T("Selene Krynn weicht dem Luftschlag aus.", "Selene Krynn evades the air strike.")
                    : Localization.T($"Marcus Rhen: Luftschlag trifft {UnitDisplayName(strike.Target)} (−{strike.Damage} HP){outcome}.", $"Marcus Rhen: air strike hits {UnitDisplayName(strike.Target)} (−{strike.Damage} HP){outcome}."));
            }
            // Officer retreats still queued after the air strikes are reported last.
            while (model.TryConsumeTimedOfficerRetreat(out var retreatedOfficer))
                QueueOfficerRetreatStatus(retreatedOfficer);

            // The generic mission processes its round after turn end and queued events.
            if (genericMission.Active)
                genericMission.ProcessRound(model);
            // Chapter one starts a new player round only when the turn comes back to P1, and it
            // can end the mission at that point.
            if (chapterOneMission.Active && model.Turn == Player.P1)
            {
                chapterOneMission.BeginPlayerRound(model);
                if (chapterOneMission.Ended)
                {
                    CompleteChapterOneMission();
                    return;
                }
            }

            // A game that is over shows the victory screen; otherwise the status is rebuilt for
            // the player to move next.
            if (model.GameOver)
                ShowVictory();
            else
            {
                // Default status: chapter one's own status text, else whose turn it is, with the
                // computer named when playing against it.
                status = chapterOneMission.Active ? Localization.T(chapterOneMission.StatusGerman, chapterOneMission.StatusEnglish) : model.Turn == Player.P1 ? Localization.T("Spieler 1 ist am Zug.", "Player 1 turn.") : (versusComputer ? Localization.T("Computer ist am Zug.", "Computer turn.") : Localization.T("Spieler 2 ist am Zug.", "Player 2 turn."));
                // A non-empty pending officer status replaces the default and is then cleared, so
                // each queued message is shown once.
                if (!string.IsNullOrWhiteSpace(pendingOfficerStatus))
                {
                    status = pendingOfficerStatus;
                    pendingOfficerStatus = string.Empty;
                }
                ApplyGenericMissionNotices();
                // The computer's factory orders are queued before its move is scheduled 0.45
                // seconds later.
                if (versusComputer && model.Turn == Player.P2)
                {
                    model.QueueConfiguredFactories(Player.P2);
                    aiMoveAt = Time.time + 0.45f;
                }
            }
            // The match is saved on every path that gets this far, including when the victory
            // screen has been shown.
            SaveActiveMatch();
        }

        /// <summary>
        /// Ends chapter one with its localized result text, which becomes the mission result and
        /// the status. A success is recorded against the active story mission, or chapter 1 mission
        /// 1 when none is set; the victory screen is shown either way.
        /// </summary>
        private void CompleteChapterOneMission()
        {
            string result = Localization.T(chapterOneMission.ResultGerman, chapterOneMission.ResultEnglish);
            model.EndMission(result);
            status = result;
            if (chapterOneMission.Success)
                RecordStoryMissionCompleted(activeStoryMission ?? new MissionDefinition { Chapter = 1, Mission = 1 });
            ShowVictory();
        }
    }
}
