/*
 * Runs player 2's computer turn and tracks combat statistics. It also handles the end of a match:
 * the victory screen, local records and submitting results online. PerformAiMove tries a fixed
 * chain of officer abilities, then unit abilities, Elara deployment, Kael's Blitzkrieg, and
 * finally an ordinary move or attack. Each path ends in FinishTurn, ContinueAfterUnitAbility, an
 * arena fight, or a pending retreat choice. Direct combat feeds the shot, hit and loss counters
 * that DrawVictory later prints. ShowVictory clears the saved match, updates PlayerPrefs, switches
 * to the victory screen and starts an async result submission that retries on failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.CloudCode;
using Unity.Services.CloudSave;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Models;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Does nothing unless the game is running and it is player 2's turn. The chance of a
        /// "smart" turn is Lerp(.22, .96, skill), so skill .5 gives .59. Officer abilities are
        /// tried in the order Nyx, Varek, Cassian, Mara, and the first success ends the turn.
        /// Blitzkrieg replaces the ordinary move only if no move was found or it scores more than 5
        /// above it (best 40, blitz 46 wins). An empty or own-unit destination is a plain move,
        /// with an optional aircraft unload. Otherwise it is an attack, and FinishTurn runs only
        /// when combat reports nothing pending.
        /// </summary>
        private void PerformAiMove() { if (model.GameOver || model.Turn != Player.P2) return; float skill = CurrentBotSkill(); bool smart = UnityEngine.Random.value < Mathf.Lerp(.22f, .96f, skill); if (smart && !model.UnitAbilityUsedThisTurn && TryPerformNyxAiAction()) { FinishTurn(); return; } if (smart && !model.UnitAbilityUsedThisTurn && TryPerformVarekAiAction()) { FinishTurn(); return; } if (smart && !model.UnitAbilityUsedThisTurn && TryPerformCassianAiAction()) { FinishTurn(); return; } if (smart && !model.UnitAbilityUsedThisTurn && TryPerformMaraAiAction()) { FinishTurn(); return; } MoveChoice best; bool found = model.TryFindAiMove(Player.P2, skill, out best); if (smart && TryPerformUnitAbilityAiAction()) { ContinueAfterUnitAbility(); return; } if (smart && !model.UnitAbilityUsedThisTurn && model.TryFindDeployableElara(Player.P2, out GridPos elara)) { ExecuteOfficerAction(OfficerAbilityType.DeployElaraInfantry, elara); FinishTurn(); return; } if (smart && !model.UnitAbilityUsedThisTurn && model.TryFindBestKaelBlitzkriegMove(Player.P2, out MoveChoice blitz)) { if (!found || blitz.Score > best.Score + 5f) { if (ExecuteOfficerAction(OfficerAbilityType.KaelBlitzkrieg, blitz.From, blitz.To).Success) { status = Localization.T("Kael Draven nutzt Blitzkrieg für einen schnellen Vorstoß.", "Kael Draven uses Blitzkrieg for a rapid advance."); FinishTurn(); return; } } } if (!found) { FinishTurn(); return; } if (model.Board[best.To.Row, best.To.Col] == null || model.Board[best.To.Row, best.To.Col].Owner == Player.P2) { MatchActionResult move = ExecuteMatchAction(MatchAction.Create(model, MatchActionType.MoveUnit, Player.P2, best.From, best.To)); if (move.RequiresAircraftDrop && model.TryFindDropField(move.FinalPosition, out GridPos drop)) { ExecuteMatchAction(MatchAction.Create(model, MatchActionType.UnloadAircraft, Player.P2, move.FinalPosition, drop)); } FinishTurn(); return; } if (arenaOn) { StartArena(best.From, best.To); return; } PlayShot(model.Board[best.From.Row, best.From.Col].Type); if (!ResolveDirectCombatWithStatistics(best.From, best.To)) FinishTurn(); }

        /// <summary>
        /// Maps a quick-match bot's rating onto 0..1: InverseLerp clamps 100..2400 and SmoothStep
        /// eases the ends. Rating 1250 gives t = .5 and skill .5. Rating 700 gives t ≈ .261 and
        /// skill ≈ .169. Ratings at or below 100 give 0, and at or above 2400 give 1.
        /// </summary>
        private float CurrentBotSkill() {
            if (quickMatchBotActive && quickMatchBotRating > 0L) {
                float t = Mathf.InverseLerp(100f, 2400f, quickMatchBotRating);
                return Mathf.SmoothStep(0f, 1f, t);
            }
            // Without a rated quick-match bot, skill is fixed: Low .18, Hard .90, and any other
            // difficulty .50.
            return aiDifficulty == AiDifficulty.Low ? .18f : aiDifficulty == AiDifficulty.Hard ? .90f : .50f;
        }
        /// <summary>
        /// Officers are skipped, and a failed ExecuteUnitAction does not end the scan; the next
        /// eligible unit is tried. On success the status text is set and true is returned, so the
        /// caller continues with ContinueAfterUnitAbility instead of FinishTurn. Distance is
        /// Manhattan: from (4,4), a target at (2,5) scores 2 + 1 = 3.
        /// </summary>
        private bool TryPerformUnitAbilityAiAction() {
            // Uses the first ready ability of the first eligible player-2 unit in row-major order
            // and stops there. Scouts use MarkTarget whatever their HP.
            // Fortify is only used when a player-1 unit is within Manhattan
            // distance 3. SupportFire needs no target. Other abilities aim at the nearest valid
            // target; ties keep the earliest tile in scan order.
            for (int row = 0; row < model.Rows; row++) for (int col = 0; col < model.Columns; col++) { GridPos actor = new GridPos(row, col); UnitState unit = model.Board[row, col]; if (unit == null || unit.Owner != Player.P2 || unit.IsOfficer || !model.IsUnitAbilityReady(unit)) continue; UnitAbilityType ability = UnitAbilityFor(unit.Type); if (unit.Type == UnitType.Scout) ability = unit.Hp <= UnitRules.For(unit).Hp * .5f ? UnitAbilityType.MarkTarget : UnitAbilityType.MarkTarget; if (ability == UnitAbilityType.Fortify) { bool alliedNearby = false; for (int r = 0; r < model.Rows && !alliedNearby; r++) for (int c = 0; c < model.Columns; c++) if (model.Board[r,c]?.Owner == Player.P1 && Mathf.Abs(row-r)+Mathf.Abs(col-c)<=3) { alliedNearby = true; break; } if (alliedNearby) { MatchActionResult result = ExecuteUnitAction(ability, actor); if (result.Success) { status = UnitAbilityResult(ability, result.AffectedCount); return true; } } continue; } if (ability == UnitAbilityType.SupportFire) { MatchActionResult result = ExecuteUnitAction(ability, actor); if (result.Success) { status = UnitAbilityResult(ability, result.AffectedCount); return true; } continue; } GridPos? best = null; int bestDistance = int.MaxValue; for (int r = 0; r < model.Rows; r++) for (int c = 0; c < model.Columns; c++) { GridPos target = new GridPos(r,c); if (!model.IsValidUnitAbilityTarget(actor,target,unit,ability)) continue; int d = Mathf.Abs(row-r)+Mathf.Abs(col-c); if (d<bestDistance){bestDistance=d;best=target;} } if (best==null) continue; MatchActionResult selected = ExecuteUnitAction(ability,actor,best.Value); if (selected.Success) { status = UnitAbilityResult(ability,selected.AffectedCount); return true; } }
            // Reached only when no player-2 unit managed to use an ability.
            return false;
        }
        /// <summary>
        /// Looks for player-2 officers with id "nyx-var" in row-major order. Freeze is tried first
        /// and Ghosts only if Freeze is rejected. If both fail, the scan goes on to the next
        /// matching officer, and the first success sets status and returns true.
        /// </summary>
        private bool TryPerformNyxAiAction() { for (int row=0; row<model.Rows; row++) for (int col=0; col<model.Columns; col++) { UnitState unit=model.Board[row,col]; if (unit?.IsOfficer != true || unit.Officer.OfficerId!="nyx-var" || unit.Owner!=Player.P2) continue; MatchActionResult frozen = ExecuteOfficerAction(OfficerAbilityType.NyxFreeze, new GridPos(row,col)); if (frozen.Success) { int affected=frozen.AffectedCount; status=Localization.T($"Nyx Var friert {affected} Allianz-Einheiten für 2 Runden ein.",$"Nyx Var freezes {affected} Alliance units for 2 rounds."); return true; } frozen = ExecuteOfficerAction(OfficerAbilityType.NyxGhosts, new GridPos(row,col)); if (frozen.Success) { int affected=frozen.AffectedCount; status=Localization.T($"Nyx Var verteilt {affected} Ghosts über das Schlachtfeld.",$"Nyx Var distributes {affected} ghosts across the battlefield."); return true; } }
            return false;
        }
        /// <summary>
        /// Does not check which unit stands on the tile. It offers every board position as actor to
        /// VarekArtillery and lets the action's own success decide. The first accepted position
        /// wins, and the affected count goes into the status text.
        /// </summary>
        private bool TryPerformVarekAiAction() { for (int row=0; row<model.Rows; row++) for (int col=0; col<model.Columns; col++) { GridPos actor=new GridPos(row,col); MatchActionResult called=ExecuteOfficerAction(OfficerAbilityType.VarekArtillery,actor); if (!called.Success) continue; int affected=called.AffectedCount; status=Localization.T($"Varek Thorne fordert {affected} Artillerieeinheiten an.",$"Varek Thorne calls in {affected} artillery units."); return true; }
            return false;
        }
        private bool TryPerformCassianAiAction() {
            // For each player-2 Cassian, skips gates he cannot affect and gates whose access is
            // already Player2. It keeps the gate with the highest player-2 strategic value as the
            // capture choice and the one with the highest player-1 value as the destroy choice.
            // Comparisons are strict and start at 0, so ties keep the first gate in scan order and
            // a value of 0 is never picked.
            for (int row=0; row<model.Rows; row++) for (int col=0; col<model.Columns; col++) { GridPos actor=new GridPos(row,col); UnitState unit=model.Board[row,col]; if (unit?.IsOfficer != true || unit.Officer.OfficerId!="cassian-veyr" || unit.Owner!=Player.P2) continue; GridPos? strategicCapture=null, strategicDestroy=null; int captureAdvantage=0, destroyAdvantage=0; for (int targetRow=0; targetRow<model.Rows; targetRow++) for (int targetCol=0; targetCol<model.Columns; targetCol++) { GridPos gate=new GridPos(targetRow,targetCol); if (!model.CanCassianAffectGate(actor,gate,unit) || model.GetSpecialSettings(targetRow,targetCol).Access == SpecialFactionAccess.Player2) continue; int dom=model.CassianGateStrategicValue(gate,Player.P2), alliance=model.CassianGateStrategicValue(gate,Player.P1); if (dom>captureAdvantage) { captureAdvantage=dom; strategicCapture=gate; } if (alliance>destroyAdvantage) { destroyAdvantage=alliance; strategicDestroy=gate; } }
                // Priority is capture first, then destroy, then conversion. A rejected capture
                // falls through to the next option.
                if (strategicCapture.HasValue && ExecuteOfficerAction(OfficerAbilityType.CassianCaptureGate,actor,strategicCapture).Success) { status=Localization.T($"Cassian übernimmt eine strategisch wertvolle Gate-Verbindung (Vorteil {captureAdvantage} Felder).",$"Cassian captures a strategically valuable gate connection ({captureAdvantage}-tile advantage)."); return true; }
                if (strategicDestroy.HasValue && ExecuteOfficerAction(OfficerAbilityType.CassianDestroyGate,actor,strategicDestroy).Success) { status=Localization.T($"Cassian zerstört eine für die Allianz wertvolle Gate-Verbindung (Vorteil {destroyAdvantage} Felder).",$"Cassian destroys a gate connection valuable to the Alliance ({destroyAdvantage}-tile advantage)."); return true; }
                // Picks the tile with the highest conversion chance above 0, keeping the earliest
                // on ties.
                GridPos? target=null; float best=0f; for (int r=0; r<model.Rows; r++) for (int c=0; c<model.Columns; c++) { GridPos candidate=new GridPos(r,c); float conversionChance=model.CassianConversionChance(actor,candidate,unit); if (conversionChance>best) {best=conversionChance;target=candidate;} }
                // When no target exists, a rejected result stands in so the loop moves on to the
                // next tile. Success only means the action ran; Outcome is whether the conversion
                // roll succeeded. Both outcomes use up Cassian's action.
                MatchActionResult result=target.HasValue?ExecuteOfficerAction(OfficerAbilityType.CassianConvertUnit,actor,target):MatchActionResult.Rejected(string.Empty); if (!result.Success) continue; bool success=result.Outcome; int chance=result.ChancePercent;
                status=success?Localization.T($"Cassian konvertiert eine Allianz-Einheit ({chance} %).",$"Cassian converts an Alliance unit ({chance}%)."):Localization.T($"Cassians Konvertierungsversuch scheitert ({chance} %).",$"Cassian's conversion attempt fails ({chance}%).");
                return true;
            }
            return false;
        }
        private bool TryPerformMaraAiAction() {
            // Skips Mara entirely when an ordinary move scores at least 100.
            if (model.TryFindBestMove(Player.P2,out MoveChoice bestMove) && bestMove.Score>=100f) return false;
            for (int row=0; row<model.Rows; row++) for (int col=0; col<model.Columns; col++) {
                // Only player-2 Mara agents act. Each is scored independently, and the first whose
                // takeover executes ends the search.
                GridPos actor=new GridPos(row,col); UnitState agent=model.Board[row,col]; if (!IsMara(agent) || agent.Owner!=Player.P2) continue;
                GridPos? target=null; float best=0f;
                for (int tr=0; tr<model.Rows; tr++) for (int tc=0; tc<model.Columns; tc++) {
                    // Tiles with a takeover chance of 0 or less are never candidates.
                    GridPos candidate=new GridPos(tr,tc); float takeoverChance=model.MaraTakeoverChance(actor,candidate,agent); if (takeoverChance<=0f) continue;
                    UnitState unit=model.Board[tr,tc];
                    float value;
                    // A regular player-1 unit is valued at 3×Attack + 2×Defence + current Hp.
                    // Attack 6, Defence 4 and Hp 10 give 18 + 8 + 10 = 36. Officers, HQs and other
                    // owners fall through to the special-tile table.
                    if (unit!=null && unit.Owner==Player.P1 && !unit.IsOfficer && unit.Type!=UnitType.HQ) { UnitStats s=UnitRules.For(unit); value=s.Attack*3+s.Defence*2+unit.Hp; }
                    else value=model.Specials[tr,tc] switch { SpecialTileType.Factory=>24, SpecialTileType.LandingZone=>22, SpecialTileType.Recruitment=>20, SpecialTileType.JumpGate=>12+model.CassianGateStrategicValue(candidate,Player.P2), SpecialTileType.Hospital=>14, SpecialTileType.SupplyCrate=>12, _=>0};
                    // A chance of at least .25 adds 4. A Factory at 30% scores 28, while an empty
                    // plain tile under 25% stays at 0 and is never chosen. The strict comparison
                    // keeps the earliest tile on ties.
                    if (takeoverChance>=.25f) value+=4f; if (value>best) {best=value;target=candidate;}
                }
                if (!target.HasValue) continue; GridPos center=target.Value; UnitState targetUnit=model.Board[center.Row,center.Col]; SpecialTileType tile=model.Specials[center.Row,center.Col];
                // Uses the same condition as the scoring to name the objective: the unit's display
                // name for a regular player-1 unit, otherwise the special tile's title.
                string objective=targetUnit!=null && targetUnit.Owner==Player.P1 && !targetUnit.IsOfficer && targetUnit.Type!=UnitType.HQ?UnitDisplayName(targetUnit):SpecialTileTitle(tile);
                // A rejected takeover lets the loop try the next Mara. An executed one counts
                // whether or not the roll succeeded.
                MatchActionResult mara=ExecuteOfficerAction(OfficerAbilityType.MaraTakeover,actor,center); if (!mara.Success) continue; bool success=mara.Outcome; int chance=mara.ChancePercent;
                status=success?Localization.T($"Mara Vex übernimmt {objective} für das Dominion ({chance} %).",$"Mara Vex takes over {objective} for the Dominion ({chance}%)."):Localization.T($"Mara Vex scheitert bei der Übernahme von {objective} ({chance} %).",$"Mara Vex fails to take over {objective} ({chance}%).");
                // Besides setting status, the message is also passed to
                // AppendPendingOfficerStatus, which this Mara path alone does among the AI officer
                // actions here.
                AppendPendingOfficerStatus(status);
                return true;
            }
            return false;
        }
        private bool ResolveDirectCombatWithStatistics(GridPos from, GridPos to) {
            // Unit references and owners are read before the action runs. The statistics therefore
            // use the sides as they were at the moment of the attack, and the retreat flags can
            // still be checked on the same objects afterwards.
            UnitState attacker=model.Board[from.Row,from.Col]; UnitState defender=model.Board[to.Row,to.Col]; Player attackerOwner=attacker.Owner; Player defenderOwner=defender.Owner;
            MatchAction action=MatchAction.Create(model,MatchActionType.StrategicAttack,attackerOwner,from,to); MatchActionResult result=ExecuteMatchAction(action);
            // A rejected attack records nothing. Its Pending flag is returned so the caller does
            // not finish the turn while something is still awaiting resolution.
            if (!result.Success) return result.Pending;
            // Each exchange counts as one shot and one hit for the firing side: the attack, any
            // return fire and any second attack.
            RecordDirectHit(attackerOwner);
            if (result.DefenderReturnedFire) RecordDirectHit(defenderOwner);
            if (result.SecondAttack) RecordDirectHit(attackerOwner);
            if (attacker.OfficerRetreated) QueueOfficerRetreatStatus(attacker);
            if (defender.OfficerRetreated) QueueOfficerRetreatStatus(defender);
            if (result.AttackerDefeated) RecordLoss(attackerOwner);
            if (result.DefenderDefeated) RecordLoss(defenderOwner);
            // Returns true only when Talia must retreat and a human choice is now pending. A false
            // result lets the caller end the turn.
            return result.RequiresTaliaRetreat && BeginTaliaRetreat(attacker);
        }
        /// <summary>
        /// The first valid tile in row-major order is found just to prove a retreat is possible. In
        /// versus-computer games a player-2 Talia moves there at once and false is returned.
        /// Otherwise the game enters retreat-selection mode, clears the selection, saves the match
        /// and returns true.
        /// </summary>
        private bool BeginTaliaRetreat(UnitState talia) { if (!model.TryFindUnitPosition(talia,out GridPos origin)) return false; GridPos? target=null; for (int r=0;r<model.Rows;r++) for (int c=0;c<model.Columns;c++) { GridPos candidate=new GridPos(r,c); if (model.IsValidTaliaRetreat(origin,candidate,talia)) {target=candidate;break;} } if (!target.HasValue) return false; if (versusComputer && talia.Owner == Player.P2) { ExecuteOfficerAction(OfficerAbilityType.TaliaRetreat, origin, target.Value); return false; } awaitingTaliaRetreat=true; taliaRetreatUnit=talia; taliaRetreatOrigin=origin; hasSelection=false; status=Localization.T("TALIA-RÜCKZUG: Freies Feld bis zu 3 Felder entfernt wählen oder Talia anklicken, um zu bleiben.","TALIA RETREAT: Choose a free tile up to 3 tiles away or click Talia to stay."); SaveActiveMatch(); return true; }
        /// <summary>
        /// Any owner other than P1 is counted for player 2, and shots and hits always rise
        /// together.
        /// </summary>
        private void RecordDirectHit(Player owner) { if(owner==Player.P1){shotsP1++;hitsP1++;}else{shotsP2++;hitsP2++;} }
        private void RecordLoss(Player owner) { if(owner==Player.P1)lossesP1++;else lossesP2++; }
        /// <summary>
        /// Puts the input into drop mode with the aircraft tile selected. The next click is read as
        /// the cargo unit's landing tile.
        /// </summary>
        private void BeginAircraftDrop(GridPos aircraftPosition) { awaitingAircraftDrop=true; dropAircraft=aircraftPosition; selected=aircraftPosition; hasSelection=true; status=Localization.T("Absetzpunkt erreicht – grünes Nachbarfeld für eine Frachteinheit wählen.","Drop point reached – choose a green adjacent tile for one cargo unit."); PlayUi(); }
        /// <summary>
        /// Clears the stored active match first. A story mission counts as won only outside chapter
        /// one and when the result contains "Spieler 1 gewinnt". Winner is 0 during chapter one, 1
        /// on that phrase, 2 on "Spieler 2 gewinnt" or "Spieler 1 verliert", and 0 otherwise. Local
        /// Wins and Losses change only outside chapter one. Online matches report the winner. A
        /// pending fallback id reports whether winner is 1, so a 0 is sent as not won.
        /// </summary>
        private void ShowVictory() { ActiveMatchStorage.Clear(playerProfileService?.PlayerId); bool missionPlayerWon=activeStoryMission!=null && !chapterOneMission.Active && model.Result.Contains("Spieler 1 gewinnt"); if(genericMission.Active){ genericMission.ResolveOutcome(model,missionPlayerWon); missionResultCommunication=ConsumeGenericMissionNotices(); if(missionPlayerWon)RecordStoryMissionCompleted(activeStoryMission);} status=LocalizedResult(); if(!string.IsNullOrWhiteSpace(missionResultCommunication))status+="\n"+missionResultCommunication; PlayClip(Resources.Load<AudioClip>("Audio/mechshot"),.8f); int winner = chapterOneMission.Active ? 0 : model.Result.Contains("Spieler 1 gewinnt") ? 1 : (model.Result.Contains("Spieler 2 gewinnt") || model.Result.Contains("Spieler 1 verliert")?2:0); if(!chapterOneMission.Active && winner==1) PlayerPrefs.SetInt("ArchBattle.Wins",PlayerPrefs.GetInt("ArchBattle.Wins")+1); if(!chapterOneMission.Active && winner==2) PlayerPrefs.SetInt("ArchBattle.Losses",PlayerPrefs.GetInt("ArchBattle.Losses")+1); PlayerPrefs.Save(); screen=ScreenMode.Victory; if(onlineMatch) ReportOnlineMatchResult(winner); else if(!string.IsNullOrWhiteSpace(rankedFallbackMatchId)) ReportFallbackMatchResult(winner == 1); }
        private async void ReportFallbackMatchResult(bool playerWon)
        {
            // The id is copied and cleared before any await, so a repeated victory call finds it
            // empty and does not submit again.
            string matchId = rankedFallbackMatchId;
            rankedFallbackMatchId = string.Empty;
            if (string.IsNullOrWhiteSpace(matchId) || matchResultBackend == null)
                return;

            // At most two attempts, with a one-second pause after the first exception. A second
            // failure is only logged.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    ArcBattleFallbackMatchResponse response = await matchResultBackend.SubmitFallbackResultAsync(matchId, playerWon);
                    Debug.Log($"[RANKING] Fallback match {matchId}: {response?.Status ?? "No response"}");
                    // A ranking refresh happens only when the backend marks the result processed.
                    // Its exceptions land in the same catch as submission errors.
                    if (response?.Processed == true && rankingService != null)
                    {
                        currentPlayerRanking = await rankingService.GetMyRankingAsync();
                        if (rankingsPopupOpen)
                            RefreshRankingView();
                    }
                    break;
                }
                catch (Exception exception)
                {
                    if (attempt == 0)
                        await Task.Delay(1000);
                    else
                        Debug.LogWarning($"[RANKING] Fallback result could not be submitted: {exception.Message}");
                }
            }
        }
        /// <summary>
        /// Player-1 phrases are checked first, and 0 is returned when neither side's phrase
        /// appears.
        /// </summary>
        private int GetWinningPlayerNumber()
        {
            if (model.Result.Contains("Spieler 1 gewinnt") || model.Result.Contains("Spieler 2 verliert")) return 1;
            if (model.Result.Contains("Spieler 2 gewinnt") || model.Result.Contains("Spieler 1 verliert")) return 2;
            return 0;
        }
        private async void ReportOnlineMatchResult(int winnerPlayerNumber)
        {
            // reportedMatchIds.Add returns false for an id already in the set, so each match
            // result is submitted only once unless it is removed again below.
            if (matchResultBackend == null || onlineManager == null || !onlineManager.TryCreateMatchResult(winnerPlayerNumber, out ArcBattleMatchResult result) || !reportedMatchIds.Add(result.MatchId))
                return;

            // Pending retries are capped by MatchResultPendingRetryCount. Submission failures
            // count consecutive exceptions and reset after any response.
            int pendingRetries = 0;
            int submissionFailures = 0;
            while (true)
            {
                try
                {
                    ArcBattleMatchResultResponse response = await matchResultBackend.SubmitForServerValidationAsync(result);
                    Debug.Log($"[RANKING] Match {response?.MatchId ?? result.MatchId}: {response?.Status ?? "No response"}");
                    submissionFailures = 0;

                    // A "Pending" status, compared ignoring case, waits and resubmits. Once the
                    // cap is reached, the response falls through and the loop ends.
                    if (string.Equals(response?.Status, "Pending", StringComparison.OrdinalIgnoreCase) &&
                        pendingRetries < MatchResultPendingRetryCount)
                    {
                        pendingRetries++;
                        await Task.Delay(MatchResultPendingRetryDelayMilliseconds);
                        continue;
                    }

                    if (response?.Processed == true && rankingService != null)
                    {
                        // Ranking errors are caught separately here, so a processed result is
                        // never resubmitted because the refresh failed.
                        try { currentPlayerRanking = await rankingService.GetMyRankingAsync(); }
                        catch (Exception rankingException) { Debug.LogWarning($"[RANKING] Result was processed, but ranking refresh failed: {rankingException.Message}"); }
                        if (rankingsPopupOpen)
                            RefreshRankingView();
                    }
                    break;
                }
                catch (Exception exception)
                {
                    submissionFailures++;
                    // After two consecutive exceptions, the id is removed from reportedMatchIds so
                    // a later call can submit it again.
                    if (submissionFailures >= 2)
                    {
                        reportedMatchIds.Remove(result.MatchId);
                        Debug.LogWarning($"[RANKING] Match result could not be submitted and may be retried: {exception.Message}");
                        break;
                    }
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Immediate-mode GUI redrawn every frame, with all coordinates in the DesignWidth by
        /// DesignHeight layout.
        /// </summary>
        private void DrawVictory() {
            bool missionFailed = chapterOneMission.Active && !chapterOneMission.Success;
            bool rankedResult = IsArenaRankingResult;
            // The full-screen dim is .68 alpha for a failed chapter-one mission and .72 otherwise.
            // A failed mission adds a red overlay whose alpha pulses between .08 and .135 with a
            // sine at 1.8 rad/s. The title is WIN/LOSE for ranked games, the mission state in
            // chapter one, and a generic ending otherwise. Chapter one shows objectives, enemy
            // portrait 1 and a quote; other matches show the shot, hit and loss counters plus the
            // PlayerPrefs record.
            Rect panel=new Rect(280,100,720,520); GUI.DrawTexture(new Rect(0,0,DesignWidth,DesignHeight),Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,new Color(0,0,0,missionFailed?.68f:.72f),0,0); if(missionFailed){ float pulse=.5f+Mathf.Sin(Time.unscaledTime*1.8f)*.5f; Color red=new Color(.34f,.025f,.02f,.08f+pulse*.055f); GUI.DrawTexture(new Rect(0,0,DesignWidth,DesignHeight),Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,red,0,0); DrawSignalWindowFrame(panel,new Color32(12,26,40,245)); } else DrawSignalWindowFrame(panel,new Color32(12,26,40,245)); GUI.Label(new Rect(320,125,640,58f),rankedResult?(LocalPlayerWonMatch?Localization.T("SIEG","WIN"):Localization.T("NIEDERLAGE","LOSE")):(chapterOneMission.Active?Localization.T(chapterOneMission.Success?"MISSION ERFÜLLT":"MISSION GESCHEITERT",chapterOneMission.Success?"MISSION COMPLETE":"MISSION FAILED"):Localization.T("GEFECHT BEENDET","BATTLE ENDED")),victoryTitleStyle); string result=LocalizedResult(); if(!string.IsNullOrWhiteSpace(missionResultCommunication))result+="\n"+missionResultCommunication; GUI.Label(new Rect(330,195,620,80),result,subtitleStyle); if(chapterOneMission.Active){ string objectiveStatus=Localization.T($"Stabilisierte Linien: {chapterOneMission.CompletedHoldPoints}/3 (2 benötigt)\nGerettete Verbände: {(chapterOneMission.RescueCompleted?"ja":"nein")} · Evakuierte Einheiten: {chapterOneMission.EvacuatedUnits}",$"Stabilised lines: {chapterOneMission.CompletedHoldPoints}/3 (2 required)\nRescued formations: {(chapterOneMission.RescueCompleted?"yes":"no")} · Evacuated units: {chapterOneMission.EvacuatedUnits}"); GUI.Label(new Rect(335,280,610,62),objectiveStatus,labelStyle); Rect enemyFrame=new Rect(350,352,68,92); DrawVictoryEnemyPortrait(enemyFrame,1); Rect message=new Rect(430,357,495,82); DrawChamferedFrame(message,new Color32(22,10,14,248),new Color32(151,42,34,255),2,7); GUI.Label(new Rect(message.x+16,message.y+10,message.width-32,message.height-18),Localization.T("<b>KAEL DRAVEN</b>\n<i>„Asterion war nie das Ziel.“</i>","<b>KAEL DRAVEN</b>\n<i>“Asterion was never the target.”</i>"),storyBodyStyle); } else { string stats=Localization.Current==GameLanguage.German?$"SPIELER 1   Schüsse {shotsP1} · Treffer {hitsP1} · Verluste {lossesP1}\nSPIELER 2   Schüsse {shotsP2} · Treffer {hitsP2} · Verluste {lossesP2}\n\nLokale Bilanz: {PlayerPrefs.GetInt("ArchBattle.Wins")} Siege · {PlayerPrefs.GetInt("ArchBattle.Losses")} Niederlagen":$"PLAYER 1   Shots {shotsP1} · Hits {hitsP1} · Losses {lossesP1}\nPLAYER 2   Shots {shotsP2} · Hits {hitsP2} · Losses {lossesP2}\n\nLocal record: {PlayerPrefs.GetInt("ArchBattle.Wins")} wins · {PlayerPrefs.GetInt("ArchBattle.Losses")} losses"; GUI.Label(new Rect(335,285,610,140),stats,labelStyle); }
            // Ranked results show only the rankings button and skip the replay and menu buttons.
            if (rankedResult)
            {
                GUI.Button(new Rect(515,505,250,56),Localization.T("ZUR RANGLISTE","TO RANKINGS"),buttonStyle);
                return;
            }

            GUI.Button(new Rect(365,505,250,56),chapterOneMission.Active?Localization.T("MISSION NEU STARTEN","RESTART MISSION"):Localization.T("NOCH EINMAL","PLAY AGAIN"),chapterOneMission.Active?victoryRestartButtonStyle:buttonStyle);
            GUI.Button(new Rect(665,505,250,56),Localization.T("HAUPTMENÜ","MAIN MENU"),buttonStyle);
        }
        /// <summary>
        /// Prefers the character portrait, aspect-fitted into the frame inset by 3 px. Without one
        /// it uses a concept sheet split into three columns; index 1 samples u from 1/3 to 2/3, and
        /// aspect is one column's width over the sheet height. Nothing is drawn inside the frame
        /// when that sheet is null.
        /// </summary>
        private void DrawVictoryEnemyPortrait(Rect bounds, int enemy) { DrawPixelFrame(bounds,new Color32(10,4,8,255),new Color32(151,42,34,255),2); Texture2D portrait=CharacterPortrait(CharacterAt(true,enemy)); if(portrait!=null){ GUI.DrawTexture(AspectFitRect(new Rect(bounds.x+3,bounds.y+3,bounds.width-6,bounds.height-6),(float)portrait.width/portrait.height),portrait,ScaleMode.ScaleToFit,true); return; } Texture2D sheet=StoryEnemyCatalog.IsMale(enemy)?enemyMaleConcepts:enemyFemaleConcepts; if(sheet==null)return; int index=StoryEnemyCatalog.SheetIndex(enemy); Rect source=new Rect(index/3f,0,1/3f,1); float aspect=(sheet.width/3f)/sheet.height; GUI.DrawTextureWithTexCoords(AspectFitRect(new Rect(bounds.x+3,bounds.y+3,bounds.width-6,bounds.height-6),aspect),sheet,source,true); }
    }
}
