/*
 * Builds the unit detail card on the right-hand board panel and routes taps on it.
 * `DrawBoardPanel` draws the panel each frame. `TryGetBoardDetail` chooses the cell to describe,
 * and `DrawUnitInfoCard` chooses which stats, description and one action row to draw.
 * `HandleBoardPanelPress` runs the same availability chain in the same order, so a tap reaches
 * only the button that was drawn; targeted actions set an awaiting flag plus the officer and
 * origin fields, and the board tap handler completes them later. Other helpers turn mission
 * objective tiles into grouped progress text and goal labels, and every card, button and hit
 * rectangle derives its position from `UnitInfoCardTop`.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle {
    public sealed partial class ArchBattleGame : MonoBehaviour {
    /// <summary>
    /// Scans the board row by row, keeps the objective tiles this player may see (Both, or the side
    /// that matches the player), and groups them by objective logic. Groups are printed in the
    /// fixed order array, so any logic not in that array gets no line. Each tile needs at least one
    /// turn: with ObjectiveTurns 0, required becomes 1. Hold, Defend and Evacuate show
    /// "value/required"; the others show a check or a dash. The group count for Evacuate adds up
    /// progress, so tiles needing 2 and 3 turns with progress 1 and 5 give 1+3 = "4/5". Other
    /// groups count completed tiles against the number of tiles.
    /// </summary>
    private string BuildFieldMissionObjectiveText(Player player,MissionDefinition mission){Dictionary<MissionObjectiveLogic,List<GridPos>> groups=new Dictionary<MissionObjectiveLogic,List<GridPos>>();for(int row=0;row<model.Rows;row++)for(int col=0;col<model.Columns;col++){if(!model.IsMissionObjective(row,col)) continue;SpecialTileSettings settings=model.GetSpecialSettings(row,col);bool visible=settings.Access==SpecialFactionAccess.Both||settings.Access==SpecialFactionAccess.Player1&&player==Player.P1||settings.Access==SpecialFactionAccess.Player2&&player==Player.P2;if(!visible) continue;List<GridPos> positions;if(!groups.TryGetValue(settings.ObjectiveLogic,out positions)){positions=new List<GridPos>();groups.Add(settings.ObjectiveLogic,positions);}positions.Add(new GridPos(row,col));}List<string> lines=new List<string>();MissionObjectiveLogic[] order={MissionObjectiveLogic.Hold,MissionObjectiveLogic.Reach,MissionObjectiveLogic.Capture,MissionObjectiveLogic.Evacuate,MissionObjectiveLogic.Defend,MissionObjectiveLogic.InstantVictory};int[,] progress=player==Player.P1?model.ObjectiveProgressP1:model.ObjectiveProgressP2;bool[,] completed=player==Player.P1?model.ObjectiveCompletedP1:model.ObjectiveCompletedP2;foreach(MissionObjectiveLogic logic in order){if(!groups.TryGetValue(logic,out List<GridPos> positions)) continue;int done=0,accumulatedProgress=0,accumulatedRequired=0;List<string> details=new List<string>();for(int index=0;index<positions.Count;index++){GridPos p=positions[index];SpecialTileSettings settings=model.GetSpecialSettings(p.Row,p.Col);int required=Mathf.Max(1,settings.ObjectiveTurns);int value=completed[p.Row,p.Col]?required:Mathf.Min(progress[p.Row,p.Col],required);if(completed[p.Row,p.Col])done++;accumulatedProgress+=value;accumulatedRequired+=required;string detailName=MissionObjectiveDetailName(mission,logic,index);string code=ArchBattleModel.ObjectiveCode(settings);string label=string.IsNullOrWhiteSpace(detailName)?code:code+" "+detailName;details.Add(logic==MissionObjectiveLogic.Hold||logic==MissionObjectiveLogic.Defend||logic==MissionObjectiveLogic.Evacuate?string.Format("{0} {1}/{2}",label,value,required):label+" "+(completed[p.Row,p.Col]?"✓":"–"));}string count=logic==MissionObjectiveLogic.Evacuate?string.Format("{0}/{1}",accumulatedProgress,accumulatedRequired):string.Format("{0}/{1}",done,positions.Count);lines.Add(MissionObjectiveGroupName(mission,logic)+"  "+count+"  ["+string.Join(" · ",details)+"]");}if(mission!=null&&mission.Chapter==1&&(mission.Mission==2||mission.Mission==3)) lines.Add(Localization.T("SCHUTZ  ELARA VOSS","PROTECT  ELARA VOSS"));return string.Join("\n",lines);}

    /// <summary>
    /// The index is the tile's position within its logic group in row-major scan order, so these
    /// names depend on the order in which the tiles sit on the map.
    /// </summary>
    private static string MissionObjectiveDetailName(MissionDefinition mission,MissionObjectiveLogic logic,int index){
        // Only chapter one has named objectives; any other mission, or no mission, gets an empty
        // name, and callers then fall back to the code or the group name.
        if(mission==null||mission.Chapter!=1) return string.Empty;
        if(mission.Mission==2){if(logic==MissionObjectiveLogic.Hold) return Localization.T("ZENTRALE ZUFAHRT","CENTRAL APPROACH");if(logic==MissionObjectiveLogic.Capture) return Localization.T("KONTROLLANLAGE ","CONTROL FACILITY ")+(index+1);if(logic==MissionObjectiveLogic.Evacuate) return Localization.T("ALLIANZ-EINHEITEN","ALLIANCE UNITS");}
        // For mission 3, Capture names are tied to the first three capture tiles found; a fourth
        // capture tile gets an empty name.
        if(mission.Mission==3){if(logic==MissionObjectiveLogic.Hold) return Localization.T("KONTROLLZONE","CONTROL ZONE");if(logic==MissionObjectiveLogic.Reach) return "KAPPA-9";if(logic==MissionObjectiveLogic.Capture&&index==0) return Localization.T("ENERGIEVERTEILER NORD","NORTH POWER DISTRIBUTOR");if(logic==MissionObjectiveLogic.Capture&&index==1) return Localization.T("STATIONSUMFELD","STATION PERIMETER");if(logic==MissionObjectiveLogic.Capture&&index==2) return Localization.T("ENERGIEVERTEILER SÜD","SOUTH POWER DISTRIBUTOR");}
        return string.Empty;
    }
    /// <summary>
    /// Numbers goals as G1, G2 and so on, with fixed orderings for two chapter-one missions and
    /// index+1 everywhere else.
    /// </summary>
    private static string MissionGoalCode(MissionDefinition mission,MissionObjectiveLogic logic,int index){
        // In mission 2, Evacuate is G1 and Hold is G4, and Capture tiles fill in between: index 0
        // gives G2 and index 1 gives G3.
        if(mission!=null && mission.Chapter==1 && mission.Mission==2){
            if(logic==MissionObjectiveLogic.Evacuate) return "G1";
            if(logic==MissionObjectiveLogic.Capture) return "G"+(index+2);
            if(logic==MissionObjectiveLogic.Hold) return "G4";
        }
        if(mission!=null && mission.Chapter==1 && mission.Mission==3){
            if(logic==MissionObjectiveLogic.Reach) return "G1";
            // Mission 3 swaps the first two capture tiles: index 0 is G3, index 1 is G2, and every
            // later index is G4.
            if(logic==MissionObjectiveLogic.Capture) return index==0?"G3":index==1?"G2":"G4";
            if(logic==MissionObjectiveLogic.Hold) return "G5";
        }
        // The fallback also covers a known mission with a logic not listed above, for example
        // Defend in mission 2 at index 0 gives "G1".
        return "G"+(index+1);
    }
    /// <summary>
    /// Finds the goal code and display name of an objective tile during a story mission. It returns
    /// false outside a story mission, off the board, or on a tile that is not an objective.
    /// </summary>
    private bool TryGetActiveStoryGoal(GridPos position,out string code,out string name,out SpecialTileSettings settings){
        code=string.Empty;name=string.Empty;settings=null;
        if(activeStoryMission==null||!model.IsInside(position)||!model.IsMissionObjective(position.Row,position.Col)) return false;
        // logicIndex counts earlier tiles of the same logic in the same row-major order that
        // `BuildFieldMissionObjectiveText` uses, so the detail name found here matches the name
        // shown in the objective list.
        int index=0,logicIndex=0;
        MissionObjectiveLogic targetLogic=model.GetSpecialSettings(position.Row,position.Col).ObjectiveLogic;
        for(int row=0;row<model.Rows;row++)for(int col=0;col<model.Columns;col++){
            if(!model.IsMissionObjective(row,col)) continue;
            SpecialTileSettings current=model.GetSpecialSettings(row,col);
            // Tiles reserved for player two are skipped and do not advance the counters, which
            // keeps the numbering in line with the first player's view.
            if(current.Access==SpecialFactionAccess.Player2){continue;}
            // If the tile has no detail name, the group name is used instead, so the name is never
            // left empty for a found tile.
            if(row==position.Row&&col==position.Col){code=ArchBattleModel.ObjectiveCode(current);name=MissionObjectiveDetailName(activeStoryMission,targetLogic,logicIndex);if(string.IsNullOrWhiteSpace(name))name=MissionObjectiveGroupName(activeStoryMission,targetLogic);settings=current;return true;}
            index++;
            if(current.ObjectiveLogic==targetLogic)logicIndex++;
        }
        return false;
    }
    /// <summary>
    /// Maps each logic to a one-letter code; only Reach has a code that depends on the language,
    /// and unknown values share the default code.
    /// </summary>
    private static string MissionObjectiveCode(MissionObjectiveLogic logic){switch(logic){case MissionObjectiveLogic.Hold:return "H";case MissionObjectiveLogic.Reach:return Localization.T("Z","R");case MissionObjectiveLogic.Capture:return "C";case MissionObjectiveLogic.Evacuate:return "E";case MissionObjectiveLogic.Defend:return "V";default:return "Z";}}
    /// <summary>
    /// Two chapter-one missions rename one group each; every other case uses the generic name for
    /// its logic.
    /// </summary>
    private static string MissionObjectiveGroupName(MissionDefinition mission,MissionObjectiveLogic logic){if(mission!=null&&mission.Chapter==1&&mission.Mission==2&&logic==MissionObjectiveLogic.Evacuate)return Localization.T("OSTSEKTOR","EASTERN SECTOR");if(mission!=null&&mission.Chapter==1&&mission.Mission==3&&logic==MissionObjectiveLogic.Capture)return Localization.T("SICHERN / AKTIVIEREN","SECURE / ACTIVATE");switch(logic){case MissionObjectiveLogic.Hold:return Localization.T("HALTEN","HOLD");case MissionObjectiveLogic.Reach:return Localization.T("ERREICHEN","REACH");case MissionObjectiveLogic.Capture:return Localization.T("EINNEHMEN","CAPTURE");case MissionObjectiveLogic.Evacuate:return Localization.T("EVAKUIERUNG","EVACUATION");case MissionObjectiveLogic.Defend:return Localization.T("VERTEIDIGEN","DEFEND");default:return Localization.T("MISSIONSZIEL","MISSION GOAL");}}
    /// <summary>
    /// Draws every frame. Frame, top actions, new-game button, faction header and round counter
    /// come first, then either a unit card, a terrain card or a hint, and the status panel last.
    /// </summary>
    private void DrawBoardPanel() {
        Rect panel=new Rect(BoardExtent-4f,6f,650f,665f);
        DrawBoardPanelFrame(panel);
        DrawBoardTopActions();
        DrawBoardActionButton(BoardNewGameRect,Localization.T("NEUES SPIEL","NEW GAME"),BoardButtonIcon.Swords,Cyan);
        DrawBoardFactionHeader(new Rect(BoardExtent,122f,642f,52f));
        // The round is padded to two digits, so round 7 reads "07 / 20".
        GUI.Label(new Rect(BoardExtent,181f,642f,46f),string.Format("{0} {1:00} / 20",Localization.T("RUNDE","ROUND"),model.Round),boardRoundStyle);
        // A selected or inspected empty tile still returns true with a null unit, which is why the
        // terrain card is needed.
        if(TryGetBoardDetail(out GridPos p,out UnitState unit)){
            if(unit!=null) DrawUnitInfoCard(unit,p,235f);
            else DrawTerrainInfoCard(p,235f);
        } else {
            GUI.Label(new Rect(650f,92f+177f,582f,92f),Localization.T("WÄHLE EINE EINHEIT AUS\nGrün markierte Felder sind legale Ziele.","SELECT A UNIT\nGreen tiles are legal targets."),labelStyle);
        }
        // The status line always states whether arena mode is on, so the resolution mode stays
        // visible while the panel is open.
        string ArenaStatus=arenaOn?Localization.T("ARENA FIGHT AN · Echtzeitkampf","ARENA FIGHT ON · Real-time combat"):Localization.T("ARENA FIGHT AUS · Direkte Berechnung","ARENA FIGHT OFF · Direct resolution");

        DrawBoardStatusPanel(new Rect(BoardExtent,552f,642f,98f),ArenaStatus,status,Cyan,false);
    }
    /// <summary>
    /// Panel buttons that only change the view or leave the match; they answer even when it is not
    /// the local player's turn. The point comes in panel coordinates without the slide offset.
    /// </summary>
    private bool HandleBoardLocalUiPress(Vector2 point){
        // Removes the slide-in offset, scaled into panel units, so the stored rectangles can be
        // tested without shifting them.
        point.x-=boardPanelOffset/BoardPanelHorizontalScale;
        // Leaving the match and starting a new one only open a confirmation; neither takes effect
        // on the press itself.
        if(BoardMainMenuRect.Contains(point)){OpenConfirmation(ConfirmationAction.MainMenu);return true;}
        if(BoardSoundRect.Contains(point)){PlaySoundMenuUi();OpenSoundPopup();return true;}
        // The new-game button is drawn only on the plain match panel.
        if(!chapterOneMission.Active&&activeStoryMission==null&&BoardNewGameRect.Contains(point)){OpenConfirmation(ConfirmationAction.NewGame);return true;}
        // An officer's portrait opens the read-only dossier; the arc card of chapter one has none.
        if(TryGetBoardDetail(out GridPos position,out UnitState unit)&&unit?.IsOfficer==true&&!(chapterOneMission.Active&&chapterOneMission.IsArcTile(position))&&OfficerPortraitRect(UnitInfoCardTop).Contains(point)){OpenOfficerProfile(unit);return true;}
        return false;
    }
    /// <summary>
    /// The action row of the unit card: the same availability chain as DrawUnitInfoCard, so only the
    /// drawn buttons answer. Targeted actions wait for a board tap (OnCell); the others run at once.
    /// </summary>
    private bool HandleBoardPanelPress(Vector2 point){
        point.x-=boardPanelOffset/BoardPanelHorizontalScale;
        // No action may start when the match is over, while a computer move is scheduled, or
        // during the computer's own turn.
        if(model.GameOver||aiMoveAt>0f||(versusComputer&&model.Turn==Player.P2)) return false;
        // The chapter-one arc tile has no action row, so presses on it are ignored just as its
        // card draws no buttons.
        if(!TryGetBoardDetail(out GridPos position,out UnitState unit)||unit==null||(chapterOneMission.Active&&chapterOneMission.IsArcTile(position))) return false;
        float top=UnitInfoCardTop;
        // A press outside the action row returns false, so the caller can still treat it as
        // another kind of input.
        if(!OfficerActionButtonRect(top).Contains(point)) return false;
        // The order of these branches must stay the same as the button chain in
        // `DrawUnitInfoCard`; if it changes, a press would trigger a different officer's action
        // than the button drawn.
        if(CanActivateMarcusAirStrike(unit,position)){
            if(model.IsMarcusAirStrikeReady(unit)){awaitingAirStrikeTarget=true;airStrikeOfficer=unit;status=Localization.T("Wähle ein gegnerisches, nicht geschütztes Ziel für den Luftschlag.","Choose an enemy, non-protected target for the air strike.");}
        } else if(CanActivateJarekBreachingOrder(unit,position)){
            // Both the cooldown and the existence of a target are checked here, so a greyed-out
            // button does nothing when tapped.
            if(model.IsJarekBreachingOrderReady(unit)&&model.HasJarekBreachingOrderTarget(position,unit)){awaitingJarekBreachingOrderTarget=true;jarekBreachingOrderOfficer=unit;jarekBreachingOrderOrigin=position;status=Localization.T("Wähle eine unmarkierte verbündete Bodeneinheit im Radius 2.","Select an unmarked allied ground unit within radius 2.");}
        } else if(CanActivateElaraDeployment(unit,position)){
            if(model.CanDeployElaraInfantry(position)) RunOfficerAction(OfficerAbilityType.DeployElaraInfantry,position,count=>Localization.T($"Elara Voss setzt {count} Infanterie ab.",$"Elara Voss deploys {count} infantry."));
        } else if(CanActivateLyraGate(unit,position)){
            awaitingLyraGateTarget=true;lyraGateOfficer=unit;lyraGateOrigin=position;status=Localization.T("Wähle ein freies Feld ohne Missionsobjekt oder Wasser.","Choose a free tile without a mission feature or water.");
        } else if(CanActivateTaliaActions(unit,position)){
            if(TaliaHideButtonRect(top).Contains(point)&&model.CanActivateTaliaHide(unit)) RunOfficerAction(OfficerAbilityType.ActivateTaliaHide,position,count=>Localization.T("Talia Rourke tarnt sich.","Talia Rourke hides."));
            else if(TaliaDroneButtonRect(top).Contains(point)&&model.IsTaliaDroneReady(unit)) RunOfficerAction(OfficerAbilityType.TaliaDroneAttack,position,count=>Localization.T($"Talias Drohne trifft {count} Einheiten: −1 DEF.",$"Talia's drone hits {count} units: −1 DEF."));
        } else if(CanActivateCassianActions(unit,position)||(!versusComputer&&IsCassian(unit))){
            bool ready=CanActivateCassianActions(unit,position);
            if(CassianGateActionButtonRect(top).Contains(point)&&ready&&model.HasCassianGateTarget(position,unit)){awaitingCassianGateTarget=true;cassianActionOfficer=unit;cassianActionOrigin=position;status=Localization.T("Wähle ein Gate im Umkreis von höchstens 5 Feldern.","Choose a gate no more than 5 tiles away.");}
            else if(CassianConvertButtonRect(top).Contains(point)&&ready&&model.IsCassianConversionReady(unit)){awaitingCassianConversionTarget=true;cassianActionOfficer=unit;cassianActionOrigin=position;status=Localization.T("Wähle eine gewöhnliche Allianz-Einheit in weniger als 10 Feldern Entfernung. Offiziere sind immun.","Choose a regular Alliance unit fewer than 10 tiles away. Officers are immune.");}
        } else if(CanActivateKaelBlitzkrieg(unit,position)||(!versusComputer&&IsKael(unit))){
            if(CanActivateKaelBlitzkrieg(unit,position)&&model.IsKaelBlitzkriegReady(unit)){awaitingKaelBlitzkriegTarget=true;kaelBlitzkriegOfficer=unit;kaelBlitzkriegOrigin=position;status=Localization.T("Wähle ein freies, begehbares Feld in höchstens 5 Feldern Entfernung.","Choose a free, passable tile no more than 5 tiles away.");}
        } else if(CanActivateVarekArtillery(unit,position)||(!versusComputer&&IsVarek(unit))){
            if(CanActivateVarekArtillery(unit,position)&&model.CanCallVarekArtillery(position,unit)) RunOfficerAction(OfficerAbilityType.VarekArtillery,position,count=>Localization.T($"Varek Thorne fordert {count} Artillerieeinheiten an.",$"Varek Thorne calls in {count} artillery units."));
        } else if(CanActivateNyxActions(unit,position)||(!versusComputer&&IsNyx(unit))){
            bool ready=CanActivateNyxActions(unit,position);
            if(NyxFreezeButtonRect(top).Contains(point)&&ready&&model.CanActivateNyxFreeze(unit)) RunOfficerAction(OfficerAbilityType.NyxFreeze,position,count=>Localization.T($"Nyx Var friert {count} Allianz-Einheiten für 2 Runden ein.",$"Nyx Var freezes {count} Alliance units for 2 rounds."));
            else if(NyxGhostButtonRect(top).Contains(point)&&ready&&model.CanCastNyxGhosts(unit)) RunOfficerAction(OfficerAbilityType.NyxGhosts,position,count=>Localization.T($"Nyx Var verteilt {count} Ghosts über das Schlachtfeld.",$"Nyx Var distributes {count} ghosts across the battlefield."));
        } else if(CanActivateMaraTakeover(unit,position)||(!versusComputer&&IsMara(unit))){
            if(CanActivateMaraTakeover(unit,position)&&model.HasMaraTakeoverTarget(position,unit)){awaitingMaraTakeoverTarget=true;maraTakeoverOfficer=unit;maraTakeoverOrigin=position;status=Localization.T("Wähle eine gewöhnliche Allianz-Einheit oder Anlage in höchstens 10 Feldern. Offiziere und HQ sind immun.","Choose a regular Alliance unit or facility within 10 tiles. Officers and HQ are immune.");}
        } else if(CanShowUnitAbility(unit,position)&&model.IsUnitAbilityReady(unit)){
            // The mech has two half-width buttons, every other type one; only the mech's miss the gap.
            UnitAbilityType ability=unit.Type==UnitType.Mech?(UnitAbilityLeftButtonRect(top).Contains(point)?UnitAbilityType.Melee:UnitAbilityRightButtonRect(top).Contains(point)?UnitAbilityType.Shield:UnitAbilityType.None):UnitAbilityFor(unit.Type);
            // The gap press is consumed without a sound or status change, so it does not fall
            // through to other handlers.
            if(ability==UnitAbilityType.None) return true;
            // Fortify and SupportFire act at once on the unit's own position; every other ability
            // waits for a target tap.
            if(ability==UnitAbilityType.Fortify||ability==UnitAbilityType.SupportFire){
                MatchActionResult result=ExecuteUnitAction(ability,position);
                // A successful ability calls `ContinueAfterUnitAbility`, while a failure only
                // updates the status text.
                if(result.Success){status=UnitAbilityResult(ability,result.AffectedCount);ContinueAfterUnitAbility();}
                else status=UnitAbilityFailure(ability);
            } else {awaitingUnitAbilityTarget=true;unitAbilityUnit=unit;unitAbilityOrigin=position;pendingUnitAbility=ability;status=UnitAbilityPrompt(ability);}
        }
        // Any press inside the action row that reaches this point plays the click and counts as
        // handled, including one on a button that is not ready.
        PlayUi();
        return true;
    }
    /// <summary>
    /// Untargeted officer actions end the turn; their result is queued so FinishTurn shows it.
    /// </summary>
    private void RunOfficerAction(OfficerAbilityType ability,GridPos position,System.Func<int,string> message){
        // The message builder receives the affected count, so the text can report, for example,
        // how many units were deployed.
        MatchActionResult result=ExecuteOfficerAction(ability,position);
        // On failure the turn does not end, and the player can still act.
        if(!result.Success){status=Localization.T("Diese Aktion ist derzeit nicht möglich.","This action is currently unavailable.");return;}
        // The text is queued instead of written to status, because `FinishTurn` replaces the
        // status line.
        AppendPendingOfficerStatus(message(result.AffectedCount));
        FinishTurn();
    }
    private bool TryGetBoardDetail(out GridPos position,out UnitState unit){
        // An active selection takes priority over an inspected cell.
        position=hasSelection?selected:inspectedCell;
        // With neither a selection nor an inspected cell, or with a position off the board, there
        // is no detail to show.
        if((!hasSelection&&!hasInspectedCell)||!model.IsInside(position)){unit=null;return false;}
        unit=model.Board[position.Row,position.Col];
        return true;
    }
    /// <summary>
    /// Draws the portrait, four stat bars, a description box and at most one action row for the
    /// unit at this position.
    /// </summary>
    private void DrawUnitInfoCard(UnitState unit,GridPos position,float top){
    UnitStats s=UnitRules.For(unit);
// An unrevealed ghost shows base HP and a move value built from base move, speed boosts and +1 on
// a road, copying a real unit. A revealed ghost shows zero attack and defence. For a normal unit,
// attack is base plus tile bonus plus 1 under a breaching order: base 4 with a tile bonus of 1
// gives 6.
bool nyxGhostVisible=ShouldRevealNyxGhost(unit); float hp=(unit.IsNyxGhost&&!nyxGhostVisible)?s.Hp:unit.Hp,attack=nyxGhostVisible?0:s.Attack+model.AttackBonus(position)+(unit.JarekBreachingOrder?1:0),defence=nyxGhostVisible?0:s.Defence+model.DefenceBonus(position),move=(unit.IsNyxGhost&&!nyxGhostVisible)?s.Move+model.TeamBoostCount(unit.Owner,BoostType.Speed)+(model.Terrain[position.Row,position.Col]==TerrainType.Road?1:0):model.MoveValue(position);
    Color accent=unit.Owner==Player.P1?Cyan:Orange;
    // The plain match card sits lower and gets 71 extra pixels of text, which matches
    // `UnitInfoCardTop` and `OfficerActionTop`.
    float textHeight=chapterOneMission.Active||activeStoryMission!=null?0f:71f;
    Rect portraitRect=OfficerPortraitRect(top);
    DrawChamferedFrame(portraitRect,new Color32(4,24,38,255),accent,2f,9f);
    Rect cell=new Rect(645f,top+21f,106f,116f);
    Texture2D unitTexture=TextureFor(unit);
    if(unitTexture!=null)GUI.DrawTexture(cell,ArmyColorTextureFor(unit,unitTexture),ScaleMode.ScaleToFit,true);
    else GUI.Label(cell,unit.IsOfficer?"OFF":UnitRules.Code(unit.Type),subtitleStyle);
    if(unit.IsOfficer) {
        Rect profile=new Rect(cell.x,cell.yMax-21f,cell.width,21f);
        DrawSolidRect(profile,new Color(0,.04f,.07f,.88f));
        GUI.Label(profile,Localization.T("PROFIL","PROFILE"),controlHintStyle);
    }
    float statTop=top+10f;
    boardUnitNameStyle.normal.textColor=accent;
    GUI.Label(new Rect(778f,statTop,454f,36f),UnitDisplayName(unit).ToUpperInvariant(),boardUnitNameStyle);
    DrawBoardStat(new Rect(778f,top+46f,457f,25f),BoardStatIcon.Heart,"HP",hp,s.Hp,accent,true,0);
    // ATK and DEF bars scale against 10 and MOV against 8. HP scales against the unit's own base
    // HP.
    DrawBoardStat(new Rect(778f,top+75f,457f,25f),BoardStatIcon.Sword,"ATK",attack,10f,new Color(1,.48f,.1f),false,nyxGhostVisible?0:model.TeamBoostCount(unit.Owner,BoostType.Attack));
    DrawBoardStat(new Rect(778f,top+104f,457f,25f),BoardStatIcon.Shield,"DEF",defence,10f,new Color(.1f,.9f,1,1),false,nyxGhostVisible?0:model.TeamBoostCount(unit.Owner,BoostType.Defence));
    // Both ghost branches show the speed boost count; only a revealed ghost shows zero.
    DrawBoardStat(new Rect(778f,top+133f,457f,25f),BoardStatIcon.Boot,"MOV",move,8f,new Color32(255,211,82,255),false,(unit.IsNyxGhost&&!nyxGhostVisible)?model.TeamBoostCount(unit.Owner,BoostType.Speed):(nyxGhostVisible?0:model.TeamBoostCount(unit.Owner,BoostType.Speed)));
    bool marcusStrikeAvailable=CanActivateMarcusAirStrike(unit,position);
    bool jarekBreachingOrderAvailable=CanActivateJarekBreachingOrder(unit,position);
    bool elaraDeploymentAvailable=CanActivateElaraDeployment(unit,position);
    bool lyraGateAvailable=CanActivateLyraGate(unit,position);
    bool taliaActionsAvailable=CanActivateTaliaActions(unit,position);
    // For P2 officers, "available" also covers two-human matches where the button appears
    // disabled, while the "ready" flag decides whether it is active.
    bool cassianGateActions=CanActivateCassianActions(unit,position);bool cassianActionsAvailable=cassianGateActions||(!versusComputer&&IsCassian(unit));
    bool kaelBlitzkriegReady=CanActivateKaelBlitzkrieg(unit,position);bool kaelActionAvailable=kaelBlitzkriegReady||(!versusComputer&&IsKael(unit));
    bool varekArtilleryReady=CanActivateVarekArtillery(unit,position);bool varekActionAvailable=varekArtilleryReady||(!versusComputer&&IsVarek(unit));
    bool nyxActionsReady=CanActivateNyxActions(unit,position);bool nyxActionsAvailable=nyxActionsReady||(!versusComputer&&IsNyx(unit));
    bool maraTakeoverReady=CanActivateMaraTakeover(unit,position);bool maraActionAvailable=maraTakeoverReady||(!versusComputer&&IsMara(unit));
    bool unitAbilityAvailable=CanShowUnitAbility(unit,position);
    // If any action row will be drawn, the description box shrinks to make room for it.
    bool officerActionVisible=marcusStrikeAvailable||jarekBreachingOrderAvailable||elaraDeploymentAvailable||lyraGateAvailable||taliaActionsAvailable||cassianActionsAvailable||kaelActionAvailable||varekActionAvailable||nyxActionsAvailable||maraActionAvailable||unitAbilityAvailable;
    // With a visible action row, the box spans top+162 to top+189 on a story card, and the row
    // starts at top+193. On a plain card both grow by 71, so the box ends at top+260 and the row
    // starts at top+264.
    Rect info=new Rect(BoardExtent+16f,top+162f,610f,(officerActionVisible?27f:62f)+textHeight);
    DrawChamferedFrame(info, new Color32(4,24,37,255), new Color32(18,53,72,255), 2f, 6f);
    string cargo=CargoDescription(unit);
    // The first matching case wins, in this order: revealed ghost, frozen unit, pending breaching
    // order with no row, aircraft drop prompt, officer action text, unit ability text, and finally
    // the officer description, cargo and terrain name.
    string text=nyxGhostVisible?Localization.T("Nyx Var Ghost · Täuschkörper ohne HP, Bewegung, Angriff oder Missionswirkung","Nyx Var ghost · decoy without HP, movement, attack, or mission effects"):model.IsNyxFrozen(unit)?Localization.T($"EINGEFROREN · setzt noch {model.NyxFrozenRoundsRemaining(unit)} Runden aus · kein Rückschuss",$"FROZEN · skips {model.NyxFrozenRoundsRemaining(unit)} more rounds · no return fire"):unit.JarekBreachingOrder&&!officerActionVisible?Localization.T("BRESCHENBEFEHL BEREIT · nächster Angriff +1 ATK · ignoriert Deckung und Zielgelände-DEF","BREACHING ORDER READY · next attack +1 ATK · ignores cover and target-terrain DEF"):awaitingAircraftDrop?status:marcusStrikeAvailable?Localization.T("Manueller Luftschlag · frei wählbares Ziel · 1–3 Schaden","Manual air strike · freely chosen target · 1–3 damage"):jarekBreachingOrderAvailable?Localization.T("Breschenbefehl · Bodeneinheit Radius 2 · nächster Angriff +1 ATK · ignoriert Deckung","Breaching Order · ground unit radius 2 · next attack +1 ATK · ignores cover"):elaraDeploymentAvailable?Localization.T($"Manuelles Absetzen · {unit.CargoCount} Infanterie · Radius 2",$"Manual deployment · {unit.CargoCount} infantry · radius 2"):lyraGateAvailable?Localization.T("Gate platzieren · Ziel auf dem gesamten Spielfeld wählbar","Place gate · destination selectable anywhere on the board"):taliaActionsAvailable?Localization.T("Tarnung: 5 R · Rückzug nach Angriff: 3 Felder · Drohne: Radius 5, −1 DEF","Hide: 5 r · post-attack retreat: 3 tiles · drone: radius 5, −1 DEF"):cassianActionsAvailable?Localization.T("Gate-Manipulation: Radius 5 · Konvertierung: 50/25/10 % · Offiziere immun","Gate manipulation: radius 5 · conversion: 50/25/10% · officers immune"):kaelActionAvailable?Localization.T("Blitzkrieg · sofortige Bewegung bis zu 5 Felder · Abklingzeit 5 Runden","Blitzkrieg · immediate movement up to 5 tiles · cooldown 5 rounds"):varekActionAvailable?Localization.T("Doppelsalve · Gegner nur ein Rückschuss · einmalig 3 Artillerien im Radius 2","Double salvo · enemy fires back once · once per mission deploy 3 artillery within radius 2"):nyxActionsAvailable?Localization.T("Globaler Freeze: 2 Runden · Ghost-Cast: 4 zufällige Täuschkörper · jeweils einmal pro Mission","Global freeze: 2 rounds · ghost cast: 4 random decoys · each once per mission"):maraActionAvailable?Localization.T("Asset-Übernahme: 25 % bis Radius 5 · 15 % bei Radius 6–10 · Offiziere und HQ immun","Asset takeover: 25% within radius 5 · 15% at radius 6–10 · officers and HQ immune"):unitAbilityAvailable?UnitAbilityDescription(unit.Type):OfficerDescription(unit)+cargo+"\n"+TerrainName(model.Terrain[position.Row,position.Col]);
    GUI.Label(new Rect(info.x+12f,info.y+7f,info.width-24f,info.height-12f),text,boardDescriptionStyle);
    // Only the first available action row is drawn, in the same order that `HandleBoardPanelPress`
    // tests.
    if(marcusStrikeAvailable) DrawMarcusAirStrikeButton(unit,top);
    else if(jarekBreachingOrderAvailable) DrawJarekBreachingOrderButton(unit,position,top);
    else if(elaraDeploymentAvailable) DrawElaraDeploymentButton(position,top);
    else if(lyraGateAvailable) DrawLyraGateButton(top);
    else if(taliaActionsAvailable) DrawTaliaActionButtons(unit,top);
    else if(cassianActionsAvailable) DrawCassianActionButtons(unit,position,top,cassianGateActions);
    else if(kaelActionAvailable) DrawKaelBlitzkriegButton(unit,top,kaelBlitzkriegReady);
    else if(varekActionAvailable) DrawVarekArtilleryButton(unit,position,top,varekArtilleryReady);
    else if(nyxActionsAvailable) DrawNyxActionButtons(unit,top,nyxActionsReady);
    else if(maraActionAvailable) DrawMaraTakeoverButton(unit,position,top,maraTakeoverReady);
    else if(unitAbilityAvailable) DrawUnitAbilityButtons(unit,top);
    }
    /// <summary>
    /// The portrait frame is also the hit area for opening the officer dossier.
    /// </summary>
    private static Rect OfficerPortraitRect(float top){return new Rect(BoardExtent+16f,top+13f,124f,132f);}
    /// <summary>
    /// Story missions move the card up to 118, and the plain match card sits at 235.
    /// </summary>
    private float UnitInfoCardTop{get{return chapterOneMission.Active||activeStoryMission!=null?118f:235f;}}
    /// <summary>
    /// The action row sits 193 pixels below the card top, plus 71 on the plain match card.
    /// </summary>
    private float OfficerActionTop(float top){return top+193f+(chapterOneMission.Active||activeStoryMission!=null?0f:71f);}
    private Rect OfficerActionButtonRect(float top){return new Rect(BoardExtent+16f,OfficerActionTop(top),610f,27f);}
    private Rect MarcusAirStrikeButtonRect(float top){return OfficerActionButtonRect(top);}
    private Rect TaliaHideButtonRect(float top){return new Rect(BoardExtent+16f,OfficerActionTop(top),273f,27f);}
    /// <summary>
    /// Every two-button row uses the same pair of rectangles: a left one at the panel margin and a
    /// right one at x 921, both 273 wide.
    /// </summary>
    private Rect TaliaDroneButtonRect(float top){return new Rect(921f,OfficerActionTop(top),273f,27f);}
    private Rect CassianGateActionButtonRect(float top){return new Rect(BoardExtent+16f,OfficerActionTop(top),273f,27f);}
    private Rect CassianConvertButtonRect(float top){return new Rect(921f,OfficerActionTop(top),273f,27f);}
    private Rect NyxFreezeButtonRect(float top){return new Rect(BoardExtent+16f,OfficerActionTop(top),273f,27f);}
    private Rect NyxGhostButtonRect(float top){return new Rect(921f,OfficerActionTop(top),273f,27f);}
    private Rect UnitAbilityLeftButtonRect(float top){return new Rect(BoardExtent+16f,OfficerActionTop(top),273f,27f);}
    private Rect UnitAbilityRightButtonRect(float top){return new Rect(921f,OfficerActionTop(top),273f,27f);}
    /// <summary>
    /// Unit abilities are hidden for officers, aircraft and HQ, and for frozen units. They also
    /// need the current player's own unit to be the selected one, and they stay hidden once any
    /// unit ability has been used this turn.
    /// </summary>
    private bool CanShowUnitAbility(UnitState unit,GridPos position){
        return !model.UnitAbilityUsedThisTurn&&unit!=null&&!unit.IsOfficer&&unit.Type!=UnitType.Aircraft&&unit.Type!=UnitType.HQ&&
               unit.Owner==model.Turn&&hasSelection&&selected.Equals(position)&&!model.IsNyxFrozen(unit);
    }
    /// <summary>
    /// Mech and any type not listed here get None, so the mech's two abilities are resolved from
    /// its button halves instead.
    /// </summary>
    private static UnitAbilityType UnitAbilityFor(UnitType type){
        switch(type){case UnitType.Scout:return UnitAbilityType.MarkTarget;case UnitType.Soldier:return UnitAbilityType.Fortify;
        case UnitType.Tank:return UnitAbilityType.SupportFire;case UnitType.Artillery:return UnitAbilityType.Suppression;default:return UnitAbilityType.None;}
    }
    private void DrawUnitAbilityButtons(UnitState unit,float top){
        // While an ability is not ready, every button shows the remaining cooldown in rounds.
        bool ready=model.IsUnitAbilityReady(unit);string cooldown=Localization.T($"IN {model.UnitAbilityCooldownRemaining(unit)} R",$"IN {model.UnitAbilityCooldownRemaining(unit)} R");
        if(unit.Type==UnitType.Scout){DrawUnitAbilityButton(OfficerActionButtonRect(top),ready?Localization.T("ZIEL MARKIEREN","MARK TARGET"):cooldown,ready); return;}
        if(unit.Type==UnitType.Soldier){DrawUnitAbilityButton(OfficerActionButtonRect(top),ready?(unit.SoldierFortified?Localization.T("BEFESTIGT","FORTIFIED"):Localization.T("BEFESTIGEN","FORTIFY")):cooldown,ready); return;}
        // Any type that is not a scout, soldier, tank or artillery falls through to the two-button
        // melee and shield pair.
        if(unit.Type==UnitType.Tank){DrawUnitAbilityButton(OfficerActionButtonRect(top),ready?Localization.T("UNTERSTÜTZUNGSFEUER","SUPPORT FIRE"):cooldown,ready);return;}if(unit.Type==UnitType.Artillery){DrawUnitAbilityButton(OfficerActionButtonRect(top),ready?Localization.T("UNTERDRÜCKUNG","SUPPRESSION"):cooldown,ready);return;}DrawUnitAbilityButton(UnitAbilityLeftButtonRect(top),ready?Localization.T("NAHKAMPF","MELEE"):cooldown,ready);DrawUnitAbilityButton(UnitAbilityRightButtonRect(top),ready?Localization.T("SCHILD","SHIELD"):cooldown,ready);
    }
    private void DrawUnitAbilityButton(Rect rect,string label,bool ready){
        DrawChamferedFrame(rect,ready?new Color32(50,39,12,255):new Color32(22,35,44,255),ready?new Color32(255,211,82,255):new Color32(83,100,111,255),2f,6f);
        GUI.Label(rect,label,boardDescriptionStyle);
    }
    /// <summary>
    /// The air strike only needs the current player's selected officer; readiness is checked when
    /// the button is pressed.
    /// </summary>
    private bool CanActivateMarcusAirStrike(UnitState unit,GridPos position){
        return unit?.IsOfficer==true&&unit.Officer.OfficerId=="marcus-rhen"&&unit.Owner==model.Turn&&hasSelection&&selected.Equals(position);
    }
    private bool CanActivateJarekBreachingOrder(UnitState unit,GridPos position){
        return IsJarek(unit)&&unit.Owner==model.Turn&&hasSelection&&selected.Equals(position);
    }
    private bool CanActivateElaraDeployment(UnitState unit,GridPos position){
        return unit?.IsElaraTransport==true&&!model.IsNyxFrozen(unit)&&unit.HasCargo&&unit.Owner==model.Turn&&hasSelection&&selected.Equals(position);
    }
    private bool CanActivateLyraGate(UnitState unit,GridPos position){
        return unit?.IsOfficer==true&&unit.Officer.OfficerId=="lyra-sen"&&unit.Owner==model.Turn&&hasSelection&&selected.Equals(position)&&model.HasValidLyraGateTarget(position,unit);
    }
    private bool CanActivateTaliaActions(UnitState unit,GridPos position){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="talia-rourke"&&!model.IsNyxFrozen(unit)&&unit.Owner==model.Turn&&hasSelection&&selected.Equals(position);}
    /// <summary>
    /// Cassian's actions, like those of the other officers checked against Player.P2, are available
    /// only when he belongs to player two.
    /// </summary>
    private bool CanActivateCassianActions(UnitState unit,GridPos position){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="cassian-veyr"&&unit.Owner==Player.P2&&unit.Owner==model.Turn&&hasSelection&&selected.Equals(position);}
    private static bool IsCassian(UnitState unit){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="cassian-veyr";}
    private static bool IsLyra(UnitState unit){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="lyra-sen";}
    private static bool IsTalia(UnitState unit){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="talia-rourke";}
    private static bool IsJarek(UnitState unit){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="jarek-tal";}
    private static bool IsMarcus(UnitState unit){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="marcus-rhen";}
    private static bool IsDarius(UnitState unit){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="darius-kane";}
    private bool CanActivateKaelBlitzkrieg(UnitState unit,GridPos position){return IsKael(unit)&&unit.Owner==Player.P2&&unit.Owner==model.Turn&&hasSelection&&selected.Equals(position);}
    private static bool IsKael(UnitState unit){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="kael-draven";}
    private bool CanActivateVarekArtillery(UnitState unit,GridPos position){return IsVarek(unit)&&unit.Owner==Player.P2&&unit.Owner==model.Turn&&hasSelection&&selected.Equals(position);}
    private static bool IsVarek(UnitState unit){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="varek-thorne";}
    private bool CanActivateNyxActions(UnitState unit,GridPos position){return IsNyx(unit)&&unit.Owner==Player.P2&&unit.Owner==model.Turn&&hasSelection&&selected.Equals(position);}
    private static bool IsNyx(UnitState unit){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="nyx-var";}
    private bool CanActivateMaraTakeover(UnitState unit,GridPos position){return IsMara(unit)&&unit.Owner==Player.P2&&unit.Owner==model.Turn&&hasSelection&&selected.Equals(position);}
    private static bool IsMara(UnitState unit){return unit?.IsOfficer==true&&unit.Officer.OfficerId=="mara-vex";}
    private void DrawJarekBreachingOrderButton(UnitState unit,GridPos position,float top){
        Rect rect=OfficerActionButtonRect(top);
        // The button counts as ready only when the cooldown is over and at least one target
        // exists, which is the same condition the press handler checks.
        bool ready=model.IsJarekBreachingOrderReady(unit)&&model.HasJarekBreachingOrderTarget(position,unit);
        DrawChamferedFrame(rect,ready?new Color32(16,47,62,255):new Color32(22,35,44,255),
            ready?Cyan:(Color)new Color32(83,100,111,255),2f,6f);
        // The label priority is: waiting for a target, ready, remaining cooldown, and otherwise no
        // valid target.
        string label=awaitingJarekBreachingOrderTarget?Localization.T("BRESCHENBEFEHL: EINHEIT WÄHLEN","BREACHING ORDER: SELECT UNIT"):
            ready?Localization.T("BRESCHENBEFEHL","BREACHING ORDER"):
            model.JarekBreachingOrderCooldownRemaining(unit)>0?Localization.T($"BRESCHENBEFEHL IN {model.JarekBreachingOrderCooldownRemaining(unit)} R",
            $"BREACHING ORDER IN {model.JarekBreachingOrderCooldownRemaining(unit)} R"):
            Localization.T("KEIN GÜLTIGES ZIEL","NO VALID TARGET");
        GUI.Label(rect,label,boardDescriptionStyle);
    }
    }
}
