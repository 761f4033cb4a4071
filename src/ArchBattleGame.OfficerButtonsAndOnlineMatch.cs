/*
 * Draws each officer's action buttons on the board panel and runs the online and quick-match flow
 * for the game component. Every button drawer asks the model whether the action is possible, then
 * draws a chamfered frame in the officer's colours or in a shared grey. It picks its label in a
 * fixed order: pending-target flags, then readiness, then cooldown or blocking reason. Online, the
 * host is the single writer: it runs its own P1 actions and the guest's actions, forced to P2, and
 * publishes each successful result. A client-only peer submits actions and takes in the host's
 * state through ApplyOnlineSnapshot. PrepareQuickMatchBotFallbackAsync must finish before
 * StartQuickMatchBotFallback, which reads the fallback match id it stores, and any pending admin
 * test map is used by the next match start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Unity.Services.CloudCode;
using Unity.Services.CloudSave.Models.Data.Player;
using Unity.Services.Leaderboards.Models;
using Unity.Services.Multiplayer;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// The button is enabled only when actions are allowed and the model finds a takeover
        /// target from this position. When no target is in range the frame and text are grey.
        /// </summary>
        private void DrawMaraTakeoverButton(UnitState unit, GridPos position, float top, bool actionsEnabled)
        {
            Rect button=OfficerActionButtonRect(top); bool enabled=actionsEnabled&&model.HasMaraTakeoverTarget(position,unit);
            DrawChamferedFrame(button,enabled?new Color32(65,18,34,255):new Color32(22,35,44,255),enabled?new Color32(224,67,104,255):new Color32(83,100,111,255),2f,6f);
            // The select-asset text is checked first, so while a target is being picked it
            // replaces both the ready and the out-of-range text, whatever colours the frame has.
            GUI.Label(button,awaitingMaraTakeoverTarget?Localization.T("ASSET AUSWÄHLEN","SELECT ASSET"):enabled?Localization.T("ASSET ÜBERNEHMEN","TAKE OVER ASSET"):Localization.T("KEIN ASSET IN REICHWEITE","NO ASSET IN RANGE"),boardDescriptionStyle);
        }

        /// <summary>
        /// Draws two separate buttons, freeze and ghosts, each with its own rectangle under the
        /// same top offset and its own enabled test.
        /// </summary>
        private void DrawNyxActionButtons(UnitState unit,float top,bool actionsEnabled)
        {
            bool canFreeze=actionsEnabled&&model.CanActivateNyxFreeze(unit);Rect freeze=NyxFreezeButtonRect(top);
            DrawChamferedFrame(freeze,canFreeze?new Color32(27,35,73,255):new Color32(22,35,44,255),canFreeze?new Color32(115,173,255,255):new Color32(83,100,111,255),2f,6f);
            // This label depends only on NyxFreezeUsed. An unused freeze that cannot be activated
            // still reads FREEZE UNITS, and only the grey frame shows that it is disabled.
            GUI.Label(freeze,unit.NyxFreezeUsed?Localization.T("FREEZE BEREITS EINGESETZT","FREEZE ALREADY USED"):Localization.T("EINHEITEN EINFRIEREN","FREEZE UNITS"),boardDescriptionStyle);
            bool canGhost=actionsEnabled&&model.CanCastNyxGhosts(unit);Rect ghost=NyxGhostButtonRect(top);
            DrawChamferedFrame(ghost,canGhost?new Color32(54,23,70,255):new Color32(22,35,44,255),canGhost?new Color32(208,112,255,255):new Color32(83,100,111,255),2f,6f);
            // Label order is: already summoned, then the summon text when castable, otherwise the
            // four-free-tiles text. When actions are disabled and ghosts are uncast, that last
            // text shows whatever the board holds.
            GUI.Label(ghost,unit.NyxGhostsCast?Localization.T("GHOSTS BEREITS BESCHWOREN","GHOSTS ALREADY SUMMONED"):canGhost?Localization.T("4 GHOSTS BESCHWÖREN","SUMMON 4 GHOSTS"):Localization.T("4 FREIE FELDER BENÖTIGT","4 FREE TILES REQUIRED"),boardDescriptionStyle);
        }

        /// <summary>
        /// Like the other single-button officers, this uses OfficerActionButtonRect. Enabled needs
        /// actions allowed and the model's artillery check for this position.
        /// </summary>
        private void DrawVarekArtilleryButton(UnitState unit,GridPos position,float top,bool actionsEnabled)
        {
            Rect button=OfficerActionButtonRect(top); bool enabled=actionsEnabled&&model.CanCallVarekArtillery(position,unit);
            DrawChamferedFrame(button,enabled?new Color32(68,22,13,255):new Color32(22,35,44,255),enabled?Orange:new Color32(83,100,111,255),2f,6f);
            // Already-used comes before the enabled test. A disabled, unused button always shows
            // the three-free-tiles text, even when the cause is that actions are disabled.
            string text=unit.VarekArtilleryCalled?Localization.T("ARTILLERIE BEREITS EINGESETZT","ARTILLERY ALREADY USED"):enabled?Localization.T("ARTILLERIE ANFORDERN","CALL ARTILLERY"):Localization.T("3 FREIE FELDER BENÖTIGT","3 FREE TILES REQUIRED");
            GUI.Label(button,text,boardDescriptionStyle);
        }

        /// <summary>
        /// The model's readiness test runs only when actions are allowed, so outside the player's
        /// actionable state the button is grey even if the ability is off cooldown.
        /// </summary>
        private void DrawKaelBlitzkriegButton(UnitState unit,float top,bool actionsEnabled)
        {
            Rect button=OfficerActionButtonRect(top);
            bool ready=actionsEnabled&&model.IsKaelBlitzkriegReady(unit);
            DrawChamferedFrame(button,ready?new Color32(68,22,13,255):new Color32(22,35,44,255),ready?Orange:new Color32(83,100,111,255),2f,6f);
            // Label order is: awaiting destination, then ready, then a countdown (only if actions
            // are allowed and rounds remain), then the plain name. With 2 rounds left the label is
            // "BLITZKRIEG IN 2 R". Both language variants are the same.
            string label=awaitingKaelBlitzkriegTarget?Localization.T("BLITZKRIEG: ZIEL AUSWÄHLEN","BLITZKRIEG: SELECT DESTINATION"):ready?Localization.T("BLITZKRIEG","BLITZKRIEG"):actionsEnabled&&model.KaelBlitzkriegCooldownRemaining(unit)>0?Localization.T($"BLITZKRIEG IN {model.KaelBlitzkriegCooldownRemaining(unit)} R",$"BLITZKRIEG IN {model.KaelBlitzkriegCooldownRemaining(unit)} R"):Localization.T("BLITZKRIEG","BLITZKRIEG");
            GUI.Label(button,label,boardDescriptionStyle);
        }

        /// <summary>
        /// Draws the gate button and the conversion button, each with its own rectangle and
        /// readiness test.
        /// </summary>
        private void DrawCassianActionButtons(UnitState unit,GridPos position,float top,bool actionsEnabled)
        {
            bool gateReady=actionsEnabled&&model.HasCassianGateTarget(position,unit);
            Rect gate=CassianGateActionButtonRect(top);
            DrawChamferedFrame(gate,gateReady?new Color32(63,34,12,255):new Color32(22,35,44,255),gateReady?Orange:new Color32(83,100,111,255),2f,6f);
            // The no-gate-in-range text appears only when actions are allowed. With actions
            // disabled the normal caption is drawn in grey, so the range message is not shown out
            // of turn.
            GUI.Label(gate,gateReady?Localization.T("GATE ÜBERNEHMEN / ZERSTÖREN","CAPTURE / DESTROY GATE"):actionsEnabled?Localization.T("KEIN GATE IN REICHWEITE","NO GATE IN RANGE"):Localization.T("GATE ÜBERNEHMEN / ZERSTÖREN","CAPTURE / DESTROY GATE"),boardDescriptionStyle);

            bool convertReady=actionsEnabled&&model.IsCassianConversionReady(unit);
            Rect convert=CassianConvertButtonRect(top);
            DrawChamferedFrame(convert,convertReady?new Color32(66,20,18,255):new Color32(22,35,44,255),convertReady?new Color32(255,82,52,255):new Color32(83,100,111,255),2f,6f);
            // Shows the convert caption when ready. It shows a countdown only when actions are
            // allowed and the cooldown is positive, and otherwise falls back to the plain caption.
            GUI.Label(convert,convertReady?Localization.T("EINHEIT KONVERTIEREN","CONVERT UNIT"):actionsEnabled&&model.CassianConversionCooldownRemaining(unit)>0?Localization.T($"KONVERTIERUNG IN {model.CassianConversionCooldownRemaining(unit)} R",$"CONVERSION IN {model.CassianConversionCooldownRemaining(unit)} R"):Localization.T("EINHEIT KONVERTIEREN","CONVERT UNIT"),boardDescriptionStyle);
        }

        /// <summary>
        /// Takes no actionsEnabled flag. Readiness comes only from the model, so the frame colours
        /// do not depend on whose turn it is.
        /// </summary>
        private void DrawTaliaActionButtons(UnitState unit,float top)
        {
            bool hidden=model.IsTaliaHidden(unit);
            bool hideReady=model.CanActivateTaliaHide(unit);
            Rect hide=TaliaHideButtonRect(top);
            DrawChamferedFrame(hide,hideReady?new Color32(9,55,50,255):new Color32(22,35,44,255),hideReady?new Color32(72,230,186,255):new Color32(83,100,111,255),2f,6f);
            // Hidden comes first and shows the rounds of cover left. Then ready shows HIDE.
            // Otherwise the hide cooldown is shown, even when it is zero and readiness failed for
            // another reason.
            string hideLabel=hidden?Localization.T($"VERSTECKT · {model.TaliaHiddenRoundsRemaining(unit)} R",$"HIDDEN · {model.TaliaHiddenRoundsRemaining(unit)} R"):hideReady?Localization.T("VERSTECKEN","HIDE"):Localization.T($"TARNUNG IN {model.TaliaHideCooldownRemaining(unit)} R",$"HIDE IN {model.TaliaHideCooldownRemaining(unit)} R");
            GUI.Label(hide,hideLabel,boardDescriptionStyle);

            bool droneReady=model.IsTaliaDroneReady(unit);
            Rect drone=TaliaDroneButtonRect(top);
            DrawChamferedFrame(drone,droneReady?new Color32(34,39,68,255):new Color32(22,35,44,255),droneReady?new Color32(125,151,255,255):new Color32(83,100,111,255),2f,6f);
            // Not ready always shows the drone cooldown in rounds. No other reason for being
            // unavailable is shown.
            GUI.Label(drone,droneReady?Localization.T("DROHNEN-ANGRIFF","DRONE STRIKE"):Localization.T($"DROHNE IN {model.TaliaDroneCooldownRemaining(unit)} R",$"DRONE IN {model.TaliaDroneCooldownRemaining(unit)} R"),boardDescriptionStyle);
        }

        /// <summary>
        /// Has no readiness test: the frame always uses the active purple colours, and only the
        /// label changes while a gate destination is awaited.
        /// </summary>
        private void DrawLyraGateButton(float top)
        {
            Rect button=OfficerActionButtonRect(top);
            DrawChamferedFrame(button,new Color32(42,16,65,255),new Color32(181,91,255,255),2f,6f);
            GUI.Label(button,awaitingLyraGateTarget?Localization.T("GATE-ZIEL AUSWÄHLEN","SELECT GATE DESTINATION"):Localization.T("GATE PLATZIEREN","PLACE GATE"),boardDescriptionStyle);
        }

        /// <summary>
        /// Enabled depends only on whether the model can place Elara's infantry around this
        /// position. Turn state and any pending-target flag are not checked.
        /// </summary>
        private void DrawElaraDeploymentButton(GridPos position,float top)
        {
            Rect button=OfficerActionButtonRect(top);
            bool deploymentPossible=model.CanDeployElaraInfantry(position);
            Color border=deploymentPossible?new Color32(70,205,245,255):new Color32(83,100,111,255);
            Color fill=deploymentPossible?new Color32(8,51,70,255):new Color32(22,35,44,255);
            DrawChamferedFrame(button,fill,border,2f,6f);
            GUI.Label(button,deploymentPossible?Localization.T("EINHEITEN ABSETZEN","DEPLOY UNITS"):Localization.T("ZU WENIG FREIE FELDER","NOT ENOUGH FREE TILES"),boardDescriptionStyle);
        }

        /// <summary>
        /// Uses its own MarcusAirStrikeButtonRect rather than the shared officer rectangle.
        /// </summary>
        private void DrawMarcusAirStrikeButton(UnitState unit,float top)
        {
            Rect button=MarcusAirStrikeButtonRect(top);
            bool ready=model.IsMarcusAirStrikeReady(unit);
            Color border=ready?new Color32(255,160,53,255):new Color32(83,100,111,255);
            Color fill=ready?new Color32(67,37,19,255):new Color32(22,35,44,255);
            DrawChamferedFrame(button,fill,border,2f,6f);
            string label;
            // The awaiting-target text wins over readiness. A not-ready strike shows the rounds
            // left, for example "AIR STRIKE IN 2 ROUNDS".
            if(awaitingAirStrikeTarget)label=Localization.T("LUFTSCHLAG: ZIEL AUSWÄHLEN","AIR STRIKE: SELECT TARGET");
            else if(ready)label=Localization.T("LUFTSCHLAG BEREIT","AIR STRIKE READY");
            else label=Localization.T($"LUFTSCHLAG IN {model.MarcusAirStrikeRoundsRemaining(unit)} RUNDEN",$"AIR STRIKE IN {model.MarcusAirStrikeRoundsRemaining(unit)} ROUNDS");
            GUI.Label(button,label,boardDescriptionStyle);
        }

        /// <summary>
        /// Registers a ranked fallback match with the backend for a bot opponent. The defaults are
        /// set first, so if the call fails the bot stays named "Bot" with rating 0 and an empty
        /// match id, and the start method treats that as unranked.
        /// </summary>
        public async Task PrepareQuickMatchBotFallbackAsync()
        {
            quickMatchBotOpponentName=Localization.T("Bot","Bot");
            quickMatchBotRating=0L;
            rankedFallbackMatchId=string.Empty;

            try{
                ArcBattleFallbackMatchResponse response=await matchResultBackend.CreateFallbackMatchAsync();
                // A null response fails the status comparison first, so response.MatchId is never
                // read on null. The status must be "Created" in any letter case, and the id must
                // not be blank.
                if(!string.Equals(response?.Status,"Created",StringComparison.OrdinalIgnoreCase)||string.IsNullOrWhiteSpace(response.MatchId))
                {
                    throw new InvalidOperationException("Ranked fallback match could not be created.");
                }
                rankedFallbackMatchId=response.MatchId;
                if(!string.IsNullOrWhiteSpace(response.OpponentName))quickMatchBotOpponentName=response.OpponentName;
                // Negative ratings from the backend are raised to zero. For example, -40 becomes 0
                // and 1200 stays 1200.
                quickMatchBotRating=Math.Max(0L,response.OpponentRating);
            }catch(Exception ex){
                // Every failure, including the rejection thrown above, is only logged. The caller
                // can still start the bot match as unranked.
                Debug.LogWarning("[RANKING] Bot fallback is unranked because registration failed: "+ex.Message);
            }
        }

        /// <summary>
        /// Clears the fallback registration and any pending admin test map, so a later match start
        /// does not reuse them.
        /// </summary>
        public void CancelQuickMatchBotFallback()
        {
            rankedFallbackMatchId=string.Empty;
            quickMatchBotOpponentName=string.Empty;
            quickMatchBotRating=0L;
            pendingAdminQuickMatchTestMap=null;
        }

        public void StartQuickMatchBotFallback()
        {
            // Takes the pending test map and clears the field at once, so the map is used for this
            // match only.
            CustomMapDefinition testMap=pendingAdminQuickMatchTestMap;
            pendingAdminQuickMatchTestMap=null;
            OnlineMatchSetupState setup=onlineManager?.MatchSetup;
            // Copies the lobby settings into the local match settings before the match starts. The
            // host's officer mask goes to the alliance and the guest's to the dominion.
            if(setup!=null)
            {
                randomMap=setup.RandomMap;
                randomMapSize=setup.MapSize;
                randomMapBiome=setup.Biome;
                arenaOn=setup.ArenaCombat;
                LoadOfficerSelection(allianceOfficerSelection,setup.HostOfficerMask);
                LoadOfficerSelection(dominionOfficerSelection,setup.GuestOfficerMask);
            }
            // The online manager is told the bot fallback is set up before the match leaves online
            // mode and runs as a local match against the computer.
            onlineManager?.CompleteBotFallbackSetup();
            onlinePopupOpen=false;
            onlineMatch=false;
            versusComputer=true;
            // A test map starts through StartCustomMap with 3, matching the 3×3 size enforced when
            // the map is received.
            if(testMap==null)StartMatch(true);else StartCustomMap(testMap,3,true);
            // An empty fallback match id means registration failed, so the status reports an
            // unranked match. Otherwise it names the registered opponent and the 50% ranking
            // points.
            status=string.IsNullOrWhiteSpace(rankedFallbackMatchId)?Localization.T("Kein Online-Gegner gefunden · Ungewertetes Bot-Match gestartet.","No online opponent found · Unranked bot match started."):string.Format(CultureInfo.CurrentCulture,Localization.T("Quickmatch gegen {0} · 50 % Ranglistenpunkte.","Quick match against {0} · 50% ranking points."),quickMatchBotOpponentName);
        }

        /// <summary>
        /// Takes a guest-sent test map as JSON. Blank input is ignored, and so is any new map while
        /// an earlier one is still pending, so the first valid map stays until a match start or
        /// cancel uses or clears it.
        /// </summary>
        public void ReceiveAdminQuickMatchTestMap(string mapJson)
        {
            if(pendingAdminQuickMatchTestMap!=null||string.IsNullOrWhiteSpace(mapJson))return;
            try{
                CustomMapDefinition map=JsonUtility.FromJson<CustomMapDefinition>(mapJson);
                // Only 3×3 maps that also pass ValidateForPlay with size 3 are accepted. Anything
                // else is logged and dropped.
                if(map==null||map.Rows!=3||map.Columns!=3||!map.ValidateForPlay(out string _,3))
                {
                    Debug.LogWarning("[ONLINE TEST] Rejected invalid 3×3 test map from guest.");
                    return;
                }
                // Stores the result of CaptureSnapshot, not the object parsed from JSON.
                pendingAdminQuickMatchTestMap=CustomMapDefinition.CaptureSnapshot(map);
                Debug.Log("[ONLINE TEST] Received 3×3 test map from guest creator.");
            }catch(Exception ex){
                Debug.LogWarning("[ONLINE TEST] Could not read guest test map: "+ex.Message);
            }
        }

        /// <summary>
        /// Starts the authoritative online match on the host, which always plays as P1.
        /// </summary>
        public void StartOnlineHostMatch()
        {
            CustomMapDefinition testMap=pendingAdminQuickMatchTestMap;
            pendingAdminQuickMatchTestMap=null;
            OnlineMatchSetupState setup=onlineManager?.MatchSetup;
            if(setup!=null)
            {
                // Map and officer settings come from the lobby setup when one exists. Otherwise
                // the current local settings stay.
                randomMap=setup.RandomMap;randomMapSize=setup.MapSize;randomMapBiome=setup.Biome;
                LoadOfficerSelection(allianceOfficerSelection,setup.HostOfficerMask);
                LoadOfficerSelection(dominionOfficerSelection,setup.GuestOfficerMask);
            }
            string hostName=setup!=null?setup.HostPlayerName:null;
            string guestName=setup!=null?setup.GuestPlayerName:null;
            onlineMatch=true;
            onlinePopupOpen=false;
            onlineLocalPlayer=Player.P1;
            versusComputer=false;
            // Arena combat defaults to on when there is no setup.
            arenaOn=setup==null||setup.ArenaCombat;
            if(testMap==null)StartMatch(false);else StartCustomMap(testMap,3,false);
            // Names are set after the match has started, from the lobby names, with a fallback for
            // each side when a name is missing.
            onlinePlayerOneName=ParticipantNameOrFallback(hostName,Player.P1);
            onlinePlayerTwoName=ParticipantNameOrFallback(guestName,Player.P2);
            status=Localization.T("Online-Match gestartet · Spieler 1 ist am Zug.","Online match started · Player 1 turn.");
        }

        /// <summary>
        /// Runs on the host for an action sent by the guest. When no online match is running, or
        /// this peer is not the host, the action is rejected and nothing changes.
        /// </summary>
        public MatchActionResult ExecuteRemoteOnlineAction(MatchAction action)
        {
            if(!onlineMatch||onlineManager==null||!onlineManager.IsHost)
            {
                return MatchActionResult.Rejected("The host is not running an online match.");
            }

            // The acting player is always set to P2, whatever player the incoming action named.
            action.Player=Player.P2;
            MatchActionResult actionResult=matchActionExecutor.Execute(action);
            if(!actionResult.Success)return actionResult;
            // The host draws the arena seed and stores it in the result, so both peers can run the
            // same combat. The value is 1 up to int.MaxValue minus one.
            if(actionResult.RequiresArenaCombat)actionResult.ArenaSeed=UnityEngine.Random.Range(1,int.MaxValue);
            // The turn is ended automatically only when the action completes it and no follow-up
            // choice (aircraft drop or Talia retreat) is still pending.
            if(actionResult.RequiresTurnCompletion&&!actionResult.RequiresAircraftDrop&&!actionResult.RequiresTaliaRetreat)
            {
                // If the action won by a special victory, no end-turn is run.
                if(!model.CheckSpecialVictory(Player.P2,null))
                {
                    MatchAction end=MatchAction.Create(model,MatchActionType.EndTurn,Player.P2);
                    end.CheckVictory=true;end.ResolveRoundSpecials=true;
                    matchActionExecutor.Execute(end);
                    // Each player whose turn is frozen is skipped in turn with a further end-turn.
                    // The loop stops when the game ends or the current player is no longer frozen.
                    while(!model.GameOver&&model.ShouldSkipFrozenTurn(model.Turn))
                    {
                        Player frozenPlayer=model.Turn;
                        MatchAction skip=MatchAction.Create(model,MatchActionType.EndTurn,frozenPlayer);
                        skip.CheckVictory=true;skip.ResolveRoundSpecials=true;
                        matchActionExecutor.Execute(skip);
                    }
                }
                // Turn, round and state hash are stamped after the automatic end-turns, so the
                // result describes the state the guest should reach. In other cases they stay as
                // the executor left them.
                actionResult.TurnAfter=model.Turn;actionResult.RoundAfter=model.Round;actionResult.StateHash=MatchStateHasher.Compute(model);
            }

            // Clears the host's local selection after any successful remote action, because the
            // board may have changed under it.
            hasSelection=false;
            hasInspectedCell=false;
            if(model.GameOver)
            {
                ShowVictory();
            }
            else
            {
                status=model.Turn==Player.P1?Localization.T("Spieler 1 ist am Zug.","Player 1 turn."):Localization.T("Spieler 2 ist am Zug.","Player 2 turn.");
            }
            return actionResult;
        }

        public void ApplyOnlineSnapshot(ArchBattleModelSnapshot snapshot,MatchActionResult result,Player localPlayer)
        {
            // The game-over flag is taken before restoring, so the result is reported only when
            // this snapshot moves the game into game-over.
            bool hadGameOver=model.GameOver;
            // When the snapshot is null or fails to restore, nothing else is touched, including
            // every UI flag.
            if(snapshot==null||!model.RestoreState(snapshot))
            {
                return;
            }

            // From here every pending selection and target mode is reset, so no half-finished
            // local interaction acts on the restored state.
            pendingAdminQuickMatchTestMap=null;
            creatingAdminQuickMatchTest=false;
            onlineMatch=true;
            onlinePopupOpen=false;
            onlineLocalPlayer=localPlayer;
            onlinePlayerOneName=ParticipantNameOrFallback(onlineManager?.MatchSetup?.HostPlayerName,Player.P1);
            onlinePlayerTwoName=ParticipantNameOrFallback(onlineManager?.MatchSetup?.GuestPlayerName,Player.P2);
            versusComputer=false;
            // Arena combat defaults to on when the lobby setup is unavailable.
            arenaOn=onlineManager?.MatchSetup?.ArenaCombat??true;
            aiMoveAt=-1f;
            screen=model.GameOver?ScreenMode.Victory:ScreenMode.Board;
            hasSelection=false;
            hasInspectedCell=false;
            awaitingAircraftDrop=false;
            awaitingAirStrikeTarget=false;
            airStrikeOfficer=null;
            awaitingLyraGateTarget=false;
            lyraGateOfficer=null;
            awaitingTaliaRetreat=false;
            taliaRetreatUnit=null;
            awaitingCassianGateTarget=false;
            awaitingCassianConversionTarget=false;
            cassianActionOfficer=null;
            cassianGateChoiceOpen=false;
            awaitingMaraTakeoverTarget=false;maraTakeoverOfficer=null;
            awaitingKaelBlitzkriegTarget=false;kaelBlitzkriegOfficer=null;
            awaitingJarekBreachingOrderTarget=false;jarekBreachingOrderOfficer=null;lyraGateChoiceOpen=false;
            awaitingUnitAbilityTarget=false;unitAbilityUnit=null;pendingUnitAbility=UnitAbilityType.None;
            // Follow-ups from the result are checked in order: aircraft drop (only with a final
            // position), arena combat with the host's seed, then Talia retreat (only if the unit
            // id is still on the board). A failure only sets a status.
            if(result!=null&&result.Success&&result.RequiresAircraftDrop&&result.HasFinalPosition)
            {
                BeginAircraftDrop(result.FinalPosition);
            }
            else if(result!=null&&result.Success&&result.RequiresArenaCombat)
            {
                StartArena(new GridPos(result.ArenaFromRow,result.ArenaFromColumn),new GridPos(result.ArenaToRow,result.ArenaToColumn),result.ArenaSeed);
            }
            else if(result!=null&&result.Success&&result.RequiresTaliaRetreat&&model.TryFindUnitById(result.UnitId,out GridPos _,out UnitState retreatUnit))
            {
                BeginTaliaRetreat(retreatUnit);
            }
            else if(result!=null&&!result.Success)
            {
                // The failure reason is added unchanged to both language variants.
                status=Localization.T("Action abgewiesen: "+result.FailureReason,"Action rejected: "+result.FailureReason);
            }
            else
            {
                // On the local player's turn the status notes whether a unit ability was already
                // used this turn. Otherwise it says the player is waiting.
                status=model.Turn==localPlayer
                    ?model.UnitAbilityUsedThisTurn
                        ?Localization.T("Spezialaktion ausgeführt · bewege oder greife mit einer anderen Einheit an.","Special action used · move or attack with another unit.")
                        :Localization.T("Du bist am Zug.","Your turn.")
                    :Localization.T("Warte auf den Gegner.","Waiting for opponent.");
            }

            // Report the result only on the first transition into game-over.
            if(!hadGameOver&&model.GameOver)
            {
                ReportOnlineMatchResult(GetWinningPlayerNumber());
            }
        }

        /// <summary>
        /// The match is abandoned to the menu first and the status is set afterwards, so the
        /// message stays visible. A null message gives the default text.
        /// </summary>
        public void HandleOnlineDisconnect(string message)
        {
            AbandonMatchToMenu(false);
            status=message??Localization.T("Online-Match unterbrochen.","Online match interrupted.");
        }


        /// <summary>
        /// Ignored outside an online match or once the game is over, so repeated forfeit notices
        /// end the mission only once.
        /// </summary>
        public void HandleOnlineOpponentForfeit(string message)
        {
            if(!onlineMatch||model.GameOver)return;
            // The local player is always declared the winner, with the text chosen by that
            // player's side.
            string winner=onlineLocalPlayer==Player.P1?"Spieler 1 gewinnt – Gegenseite hat aufgegeben!":"Spieler 2 gewinnt – Gegenseite hat aufgegeben!";
            model.EndMission(winner);
            // The forfeit victory flag is set only when arena combat is off, and it lasts for 3
            // seconds of unscaled time. Otherwise the expiry is zero.
            onlineForfeitVictory=!arenaOn;
            onlineForfeitVictoryUntil=onlineForfeitVictory?Time.unscaledTime+3f:0f;
            // Clears the stored active match for this player's id.
            ActiveMatchStorage.Clear(playerProfileService?.PlayerId);
            status=message??Localization.T("Sieg durch Aufgabe.","Victory by forfeit.");
            // Pauses the arena and clears projectiles and impact effects before switching to the
            // victory screen.
            arenaPaused=true;bullets.Clear();impactEffects.Clear();
            screen=ScreenMode.Victory;
        }

        /// <summary>
        /// Replaces the status only during an online match and only with non-blank text.
        /// </summary>
        public void HandleOnlineConnectionNotice(string message)
        {
            if(onlineMatch&&!string.IsNullOrWhiteSpace(message))status=message;
        }

        /// <summary>
        /// Only positive unit ids are looked up. An id not found on the board plays nothing.
        /// </summary>
        public void PlayOnlineMovementConfirmation(int unitId)
        {
            if(unitId>0&&model.TryFindUnitById(unitId,out _,out UnitState movedUnit))
            {
                PlayMovementConfirmation(movedUnit);
            }
        }

        /// <summary>
        /// Sets only the online flag and the local side. It does not start or reset a match.
        /// </summary>
        public void ConfigureOnlineViewer(bool isOnlineMatch,Player localPlayer)
        {
            onlineMatch=isOnlineMatch;
            onlineLocalPlayer=localPlayer;
        }

        public ArchBattleModel OnlineModel=>model;
        public string OnlineLocalPlayerDisplayName=>CurrentPlayerDisplayName();

        /// <summary>
        /// Sends each local action to the right executor. Offline it runs directly. A client-only
        /// peer submits it to the host. The host runs it only for P1 and publishes it.
        /// </summary>
        private MatchActionResult ExecuteMatchAction(MatchAction action)
        {
            if(!onlineMatch)
            {
                return matchActionExecutor.Execute(action);
            }

            if(onlineManager==null)
            {
                return MatchActionResult.Rejected("Online manager is unavailable.");
            }

            if(onlineManager.IsClientOnly)
            {
                // The host is the only writer of authoritative state.
                return onlineManager.SubmitAction(action);
            }

            // On the host, P2 actions are accepted only through ExecuteRemoteOnlineAction, so a
            // local action for P2 is rejected here.
            if(!onlineManager.IsHost||action.Player!=Player.P1)
            {
                return MatchActionResult.Rejected("This player cannot authoritatively execute the action.");
            }

            MatchActionResult hostResult=matchActionExecutor.Execute(action);
            // The host draws the arena seed before publishing, as in the remote path. Unlike that
            // path, no automatic end-turn or state hash is added here.
            if(hostResult.Success&&hostResult.RequiresArenaCombat)hostResult.ArenaSeed=UnityEngine.Random.Range(1,int.MaxValue);
            if(hostResult.Success)
            {
                // Only successful results are published. Failures go back to the caller alone.
                onlineManager.PublishAuthoritativeResult(hostResult);
            }

            return hostResult;
        }

        /// <summary>
        /// Starts the arena from a published result only while the board screen is shown. Null,
        /// failed or non-arena results are ignored.
        /// </summary>
        public void StartPublishedOnlineArena(MatchActionResult result)
        {
            if(result==null||!result.Success||!result.RequiresArenaCombat||screen!=ScreenMode.Board)return;
            StartArena(new GridPos(result.ArenaFromRow,result.ArenaFromColumn),new GridPos(result.ArenaToRow,result.ArenaToColumn),result.ArenaSeed);
        }

        public void HandleOnlineTurnTimeout()
        {
            // Only the host ends a timed-out turn, and only on the board screen while the game is
            // still running.
            if(!onlineMatch||onlineManager?.IsHost!=true||screen!=ScreenMode.Board||model.GameOver)
            {
                return;
            }

            Player timedOutPlayer=model.Turn;
            // A player who still holds mission objectives has the victory check turned off for
            // this forced end-turn.
            bool timedOutPlayerHasObjective=model.MissionObjectiveCount(timedOutPlayer)>0;
            MatchAction timeoutAction=MatchAction.Create(model,MatchActionType.EndTurn,timedOutPlayer);
            timeoutAction.CheckVictory=!timedOutPlayerHasObjective;
            timeoutAction.ResolveRoundSpecials=true;
            MatchActionResult result=matchActionExecutor.Execute(timeoutAction);
            if(!result.Success)
            {
                return;
            }

            hasSelection=false;
            hasInspectedCell=false;
            // Reports the timed-out side as 1 or 2.
            status=Localization.T($"Zeit von Spieler {(timedOutPlayer==Player.P1?1:2)} abgelaufen.",$"Player {(timedOutPlayer==Player.P1?1:2)} ran out of time.");
            if(model.GameOver)
            {
                ShowVictory();
            }
            // The result is published after the local status and victory screen are updated. A
            // failed end-turn returns above and publishes nothing.
            onlineManager.PublishAuthoritativeResult(result);
        }

        /// <summary>
        /// Nyx ghosts are shown as ghosts only to the P2 viewer of an online match.
        /// </summary>
        private bool ShouldRevealNyxGhost(UnitState unit)
        {
            return unit!=null&&unit.IsNyxGhost&&onlineMatch&&onlineLocalPlayer==Player.P2;
        }

        private string UnitDisplayName(UnitState unit)
        {
            // A revealed ghost always uses the fixed ghost name. Other officers use their display
            // name when it is not blank, and everything else uses the localized unit-type name.
            if(ShouldRevealNyxGhost(unit))return "Nyx Var Ghost";
            // With no unit, the name falls back to the Soldier unit name.
            return unit?.IsOfficer==true&&!string.IsNullOrWhiteSpace(unit.Officer.DisplayName)?unit.Officer.DisplayName:Localization.UnitName(unit?.Type??UnitType.Soldier);
        }

        /// <summary>
        /// Gives an empty string for a null unit or one without cargo. Otherwise, for example, 2 of
        /// 4 slots holding types A and B give " · CARGO 2/4: A, B", with localized type names.
        /// </summary>
        private static string CargoDescription(UnitState unit)
        {
            if(unit?.HasCargo!=true)return string.Empty;
            var names=new List<string>();foreach(UnitState cargo in unit.EnumerateCargo())names.Add(Localization.UnitName(cargo.Type));
            string joined=string.Join(", ",names);return Localization.T($" · FRACHT {unit.CargoCount}/{unit.CargoCapacity}: {joined}",$" · CARGO {unit.CargoCount}/{unit.CargoCapacity}: {joined}");
        }
    }
}
