/*
 * Runs a scripted mission on top of ArchBattleModel. Start builds a fixed 14×24 map and the
 * starting forces. ResolveAfterAction settles what happens after each action, and BeginPlayerRound
 * settles what happens at each round start. Objective tiles configured on the model (rescue,
 * evacuate, hold/defend, capture, plus access, turn counts and deadlines) drive the model's
 * ObjectiveProgressP1 and ObjectiveCompletedP1 arrays, while this class keeps the mission flags,
 * hold streaks, evacuation count, spawned waves and locked rescue units. Enemy waves land at fixed
 * rounds, and finding the arc mine starts a withdrawal countdown that decides success or failure.
 * CaptureState and RestoreState carry all of this through a snapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    public sealed class ChapterOneMission
    {
        /// <summary>
        /// Both ResolveAfterAction and BeginPlayerRound do nothing while this is false. Stop clears
        /// it but leaves the other flags and result texts as they were.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// RequiredHoldPoints is how many completed hold tiles AllRequiredObjectivesCompleted
        /// demands. RequiredEvacuations is used only when no usable evacuate tile sets a positive
        /// ObjectiveTurns.
        /// </summary>
        public const int Rows = 14, Columns = 24, RequiredHoldPoints = 2, RequiredEvacuations = 4;

        /// <summary>
        /// Fixed coordinates, given as (row, col), used for terrain, starting forces, wave
        /// landings, marker labels and priority-point fallbacks. Rescue, evacuate and hold tiles at
        /// run time come from the model's configured objective tiles instead.
        /// </summary>
        public static readonly GridPos NorthWall = new GridPos(4, 6);
        public static readonly GridPos EnergyPlant = new GridPos(8, 10);
        public static readonly GridPos EvacuationBridge = new GridPos(8, 14);
        public static readonly GridPos SupplyPoint = new GridPos(8, 6);
        public static readonly GridPos ArtilleryHill = new GridPos(3, 18);
        public static readonly GridPos Refinery = new GridPos(6, 10);
        public static readonly GridPos RescuePoint = new GridPos(3, 4);
        public static readonly GridPos WestGate = new GridPos(8, 0);
        public static readonly GridPos FreightYard = new GridPos(11, 6);
        public static readonly GridPos ArcMine = new GridPos(5, 21);
        public static readonly GridPos LandingOne = new GridPos(2, 8);
        public static readonly GridPos LandingTwo = new GridPos(10, 12);
        public static readonly GridPos LandingThree = new GridPos(7, 16);

        public bool RescueCompleted { get; private set; }
        public bool SupplySecured { get; private set; }
        public bool RefinerySecured { get; private set; }
        public bool ArtillerySecured { get; private set; }
        public bool ArcDiscovered { get; private set; }
        /// <summary>
        /// A value of -1 means no countdown. DiscoverArc sets it to 5, and BeginPlayerRound counts
        /// it down; reaching 0 ends the mission.
        /// </summary>
        public int WithdrawalTurns { get; private set; } = -1;
        public int EvacuatedUnits { get; private set; }
        public bool Ended { get; private set; }
        public bool Success { get; private set; }
        /// <summary>
        /// Counts between 0 and 3 completed holds; only holds with ObjectiveIndex 1–3 reach these
        /// flags.
        /// </summary>
        public int CompletedHoldPoints => (northWallComplete?1:0) + (energyPlantComplete?1:0) + (bridgeComplete?1:0);
        /// <summary>
        /// A completed hold reports RequiredHoldPoints rather than its streak. A tile configured
        /// with ObjectiveTurns 3 therefore shows 2, not 3, once it is done.
        /// </summary>
        public int NorthWallProgress => northWallComplete ? RequiredHoldPoints : northWallStreak;
        public int EnergyPlantProgress => energyPlantComplete ? RequiredHoldPoints : energyPlantStreak;
        public int BridgeProgress => bridgeComplete ? RequiredHoldPoints : bridgeStreak;

        public string StatusGerman { get; private set; } = string.Empty;
        public string StatusEnglish { get; private set; } = string.Empty;
        public string ResultGerman { get; private set; } = string.Empty;
        public string ResultEnglish { get; private set; } = string.Empty;

        /// <summary>
        /// These mirror the model's hold-tile progress and are written only through
        /// SynchronizeHoldState.
        /// </summary>
        int northWallStreak, energyPlantStreak, bridgeStreak;
        bool northWallComplete, energyPlantComplete, bridgeComplete;

        /// <summary>
        /// Holds the tiles of the two trapped units placed by BuildForces. While a tile is listed,
        /// the unit on it can neither be evacuated nor count toward the rescue; completing the
        /// rescue empties the set.
        /// </summary>
        readonly HashSet<GridPos> lockedRescueUnits = new HashSet<GridPos>();
        /// <summary>
        /// Holds the wave ids (3, 5, 7, 9) already spawned. HashSet.Add returning false is what
        /// keeps each wave from spawning twice.
        /// </summary>
        readonly HashSet<int> spawnedWaves = new HashSet<int>();

        /// <summary>
        /// Resets every flag, streak and set before rebuilding, so calling it again restarts the
        /// mission. NewScenario runs first so that the terrain and forces are written onto the new
        /// 14×24 grid.
        /// </summary>
        public void Start(ArchBattleModel model)
        {
            Active=true; Ended=false; Success=false; RescueCompleted=false; SupplySecured=false;
            RefinerySecured=false; ArtillerySecured=false;
            ArcDiscovered=false; WithdrawalTurns=-1; EvacuatedUnits=0;
            northWallStreak=energyPlantStreak=bridgeStreak=0; northWallComplete=energyPlantComplete=bridgeComplete=false;
            lockedRescueUnits.Clear(); spawnedWaves.Clear();
            model.NewScenario(Rows,Columns); BuildTerrain(model); BuildForces(model);
            model.SetAiObjective(ArcMine);
            StatusGerman="Asterion: Nordwall stabilisieren, Eingeschlossene retten und Rückzug vorbereiten.";
            StatusEnglish="Asterion: stabilise the north wall, rescue the trapped troops, and prepare the withdrawal.";
        }

        public void Stop() { Active=false; lockedRescueUnits.Clear(); }

        /// <summary>
        /// Locked tiles are packed as Row*100+Col, so (3,5) becomes 305. RestoreState unpacks them
        /// with /100 and %100, which works while columns stay below 100; this map has 24.
        /// </summary>
        public ChapterOneMissionSnapshot CaptureState()
        {
            var state=new ChapterOneMissionSnapshot
            {
                Active=Active, RescueCompleted=RescueCompleted, SupplySecured=SupplySecured,
                RefinerySecured=RefinerySecured, ArtillerySecured=ArtillerySecured,
                ArcDiscovered=ArcDiscovered, WithdrawalTurns=WithdrawalTurns,
                EvacuatedUnits=EvacuatedUnits, Ended=Ended, Success=Success,
                StatusGerman=StatusGerman, StatusEnglish=StatusEnglish,
                ResultGerman=ResultGerman, ResultEnglish=ResultEnglish,
                NorthWallStreak=northWallStreak, EnergyPlantStreak=energyPlantStreak, BridgeStreak=bridgeStreak,
                NorthWallComplete=northWallComplete, EnergyPlantComplete=energyPlantComplete, BridgeComplete=bridgeComplete
            };
            foreach(int wave in spawnedWaves) state.SpawnedWaves.Add(wave);
            foreach(GridPos position in lockedRescueUnits) state.LockedRescueCoordinates.Add(position.Row*100+position.Col);
            return state;
        }

        /// <summary>
        /// A null snapshot stops the mission. Counts and streaks are clamped to at least 0, and
        /// null strings or lists become empty. WithdrawalTurns is taken unchanged, so -1 still
        /// means no countdown. The model's objective arrays are not touched here.
        /// </summary>
        public void RestoreState(ChapterOneMissionSnapshot state)
        {
            if(state==null) { Stop(); return; }
            Active=state.Active; RescueCompleted=state.RescueCompleted; SupplySecured=state.SupplySecured;
            RefinerySecured=state.RefinerySecured; ArtillerySecured=state.ArtillerySecured;
            ArcDiscovered=state.ArcDiscovered; WithdrawalTurns=state.WithdrawalTurns;
            EvacuatedUnits=Mathf.Max(0,state.EvacuatedUnits); Ended=state.Ended; Success=state.Success;
            StatusGerman=state.StatusGerman??string.Empty; StatusEnglish=state.StatusEnglish??string.Empty;
            ResultGerman=state.ResultGerman??string.Empty; ResultEnglish=state.ResultEnglish??string.Empty;
            northWallStreak=Mathf.Max(0,state.NorthWallStreak); energyPlantStreak=Mathf.Max(0,state.EnergyPlantStreak); bridgeStreak=Mathf.Max(0,state.BridgeStreak);
            northWallComplete=state.NorthWallComplete; energyPlantComplete=state.EnergyPlantComplete; bridgeComplete=state.BridgeComplete;
            spawnedWaves.Clear(); if(state.SpawnedWaves!=null) foreach(int wave in state.SpawnedWaves) spawnedWaves.Add(wave);
            lockedRescueUnits.Clear(); if(state.LockedRescueCoordinates!=null) foreach(int value in state.LockedRescueCoordinates) lockedRescueUnits.Add(new GridPos(value/100,value%100));
        }

        public bool IsLocked(GridPos position) { return lockedRescueUnits.Contains(position); }
        public bool IsLandingZone(GridPos position) { return position.Equals(LandingOne)||position.Equals(LandingTwo)||position.Equals(LandingThree); }
        public bool IsArcTile(GridPos position) { return position.Equals(ArcMine); }
        /// <summary>
        /// Both tiles are where the roads on rows 4 and 8 cross the water column 14.
        /// </summary>
        public bool IsBridgeTile(GridPos position){return position.Equals(EvacuationBridge)||position.Equals(new GridPos(4,14));}
        /// <summary>
        /// Covers an inclusive rectangle of rows 4–10 and columns 5–13, which is 63 tiles.
        /// </summary>
        public bool IsIndustrial(GridPos position){return position.Row>=4&&position.Row<=10&&position.Col>=5&&position.Col<=13;}

        /// <summary>User-visible letter/number labels are derived from the same authoritative coordinates.</summary>
        public bool TryGetMarker(GridPos position,out string code,out StoryObjectiveKind kind)
        {
            // The anchor positions are all distinct, so at most one test matches. When none
            // matches, the method returns false with an empty code and Hold as a placeholder kind.
            if(position.Equals(NorthWall)){code="H1";kind=StoryObjectiveKind.Hold;return true;}
            if(position.Equals(EnergyPlant)){code="H2";kind=StoryObjectiveKind.Hold;return true;}
            if(position.Equals(EvacuationBridge)){code="H3";kind=StoryObjectiveKind.Hold;return true;}
            if(position.Equals(SupplyPoint)){code="P1";kind=StoryObjectiveKind.Priority;return true;}
            if(position.Equals(ArtilleryHill)){code="P2";kind=StoryObjectiveKind.Priority;return true;}
            if(position.Equals(Refinery)){code="P3";kind=StoryObjectiveKind.Priority;return true;}
            if(position.Equals(RescuePoint)){code="Q1";kind=StoryObjectiveKind.Rescue;return true;}
            if(position.Equals(WestGate)){code="R1";kind=StoryObjectiveKind.Retreat;return true;}
            if(position.Equals(FreightYard)){code="R2";kind=StoryObjectiveKind.Retreat;return true;}
            if(position.Equals(LandingOne)){code="L1";kind=StoryObjectiveKind.Landing;return true;}
            if(position.Equals(LandingTwo)){code="L2";kind=StoryObjectiveKind.Landing;return true;}
            if(position.Equals(LandingThree)){code="L3";kind=StoryObjectiveKind.Landing;return true;}
            if(position.Equals(ArcMine)){code="X";kind=StoryObjectiveKind.Arc;return true;}
            code=string.Empty;kind=StoryObjectiveKind.Hold;return false;
        }

        /// <summary>
        /// Runs in this order: configured objectives first, then priority rewards, then arc
        /// discovery, then the collapse check. The collapse check therefore sees any reinforcement
        /// spawned by this same action.
        /// </summary>
        public void ResolveAfterAction(ArchBattleModel model)
        {
            if(!Active||Ended) return;
            ResolveConfiguredObjectivesAfterAction(model);
            ResolvePriorityPoints(model);
            // This path uses the fixed ArcMine tile rather than a configured one, and it fires
            // only when a P2 unit stands on that tile.
            if(!ArcDiscovered&&IsOwnedBy(model,ArcMine,Player.P2)) DiscoverArc();
            // Losing every P1 combat unit fails the mission only while objectives are still open.
            // If they are all done, the result waits for the withdrawal countdown.
            if(model.RemainingCombatUnits(Player.P1)==0 && !AllRequiredObjectivesCompleted(model))
                End(false,"Die Verteidigung von Asterion ist zusammengebrochen.","Asterion's defence has collapsed.");
        }

        /// <summary>
        /// Works in two directions. Rescue and evacuate progress is pushed from this class into the
        /// model arrays, while hold progress is pulled from the model into the streak fields.
        /// </summary>
        public void SynchronizeConfiguredState(ArchBattleModel model)
        {
            if(!Active) return;
            int required=ConfiguredEvacuationRequirement(model);
            for(int row=0;row<model.Rows;row++)
            for(int col=0;col<model.Columns;col++)
            {
                if(!model.IsMissionObjective(row,col)) continue;
                SpecialTileSettings settings=model.GetSpecialSettings(row,col);
                if(!CanAllianceUse(settings)) continue;
                // A tile is handled by the first test it matches: ObjectiveType Rescue, then
                // ObjectiveLogic Evacuate, then ObjectiveType Hold.
                if(settings.ObjectiveType==MissionObjectiveType.Rescue)
                {
                    model.ObjectiveProgressP1[row,col]=RescueCompleted?1:0;
                    model.ObjectiveCompletedP1[row,col]=RescueCompleted;
                }
                else if(settings.ObjectiveLogic==MissionObjectiveLogic.Evacuate)
                {
                    model.ObjectiveProgressP1[row,col]=EvacuatedUnits;
                    model.ObjectiveCompletedP1[row,col]=EvacuatedUnits>=required;
                }
                else if(settings.ObjectiveType==MissionObjectiveType.Hold)
                    SynchronizeHoldState(settings.ObjectiveIndex,model.ObjectiveProgressP1[row,col],model.ObjectiveCompletedP1[row,col]);
            }
        }

        /// <summary>
        /// Runs in this order: hold streaks advance, waves spawn, deadlines are checked, the arc
        /// may be found by round, then the countdown runs. Updating holds before the deadline check
        /// lets a hold that completes at this round start count in time.
        /// </summary>
        public void BeginPlayerRound(ArchBattleModel model)
        {
            if(!Active||Ended) return;
            UpdateConfiguredRoundObjectives(model);
            SpawnWave(model,model.Round);
            if(HasExpiredRequiredObjective(model))
            {
                End(false,"Ein verpflichtendes Missionsziel wurde nicht rechtzeitig erfüllt.","A required mission objective was not completed in time.");
                return;
            }
            bool discoveredNow=false;
            // Finds the arc by round alone once model.Round reaches 14, even if P2 never
            // takes the mine tile.
            if(!ArcDiscovered&&model.Round>=14)
            {
                DiscoverArc(); discoveredNow=true;
                StatusGerman="Dravens Bergungsteam hat die alte Mine lokalisiert. Vier Runden bis zum Dominion-Abzug.";
                StatusEnglish="Draven's recovery team has located the old mine. Four rounds until the Dominion withdrawal.";
            }
            // The round that discovers the arc skips the decrement. Found at round 14, the counter
            // goes 5, then 4 in round 15, and so on down to 0 in round 19, when the mission ends.
            // Found by P2 during round r, it reaches 0 at the start of round r+5.
            if(ArcDiscovered&&!discoveredNow&&WithdrawalTurns>0) WithdrawalTurns--;
            if(ArcDiscovered&&WithdrawalTurns==0)
            {
                // Success is decided only here, once the countdown reaches 0.
                if(AllRequiredObjectivesCompleted(model))
                    End(true,"Asterion wurde geräumt und Dravens Vormarsch gestoppt. Das Dominion zieht sich nach dem Fund des Arc-Komplexes freiwillig zurück.","Asterion was evacuated and Draven's advance was stopped. The Dominion withdraws voluntarily after finding the Arc complex.");
                else End(false,"Das Dominion zieht sich mit den Arc-Daten zurück, bevor die Allianz ihre Rettungs- und Stabilisierungsziele erfüllen konnte.","The Dominion withdraws with the Arc data before the Alliance can complete its rescue and stabilisation objectives.");
            }
        }

        /// <summary>
        /// Completes action-driven objectives. Tiles the alliance can't use, and tiles already
        /// completed, are skipped, so each effect happens at most once.
        /// </summary>
        void ResolveConfiguredObjectivesAfterAction(ArchBattleModel model)
        {
            bool evacuatedThisAction=false;
            for(int row=0;row<model.Rows;row++)
            for(int col=0;col<model.Columns;col++)
            {
                if(!model.IsMissionObjective(row,col)) continue;
                SpecialTileSettings settings=model.GetSpecialSettings(row,col);
                if(!CanAllianceUse(settings)||model.ObjectiveCompletedP1[row,col]) continue;
                GridPos position=new GridPos(row,col);
                if(settings.ObjectiveType==MissionObjectiveType.Rescue)
                {
                    // Any P1 unit on the rescue tile or next to it counts, unless it is locked. If
                    // the tile is at RescuePoint (3,4), the locked units at (3,4) and (3,5) don't
                    // count, so another unit must reach (2,4), (4,4) or (3,3).
                    if(HasAllianceUnitAtOrAdjacent(model,position))
                    {
                        RescueCompleted=true; lockedRescueUnits.Clear();
                        model.ObjectiveProgressP1[row,col]=1;
                        model.ObjectiveCompletedP1[row,col]=true;
                        StatusGerman="Rettungsziel erreicht: Die eingeschlossenen Einheiten schließen sich dem Verband an.";
                        StatusEnglish="Rescue objective reached: the trapped units join the task force.";
                    }
                    continue;
                }
                if(settings.ObjectiveLogic==MissionObjectiveLogic.Evacuate)
                {
                    UnitState unit=model.Board[row,col];
                    // At most one unit is evacuated per action, even with several occupied
                    // evacuation tiles. The HQ and still-locked rescue units never leave.
                    if(!evacuatedThisAction && unit!=null && unit.Owner==Player.P1 && unit.Type!=UnitType.HQ && !lockedRescueUnits.Contains(position))
                    {
                        // The unit is removed from the board, so evacuating also shrinks P1's
                        // forces for the collapse check.
                        model.Board[row,col]=null; EvacuatedUnits++; evacuatedThisAction=true;
                        StatusGerman=$"Einheit evakuiert ({EvacuatedUnits}/{ConfiguredEvacuationRequirement(model)}).";
                        StatusEnglish=$"Unit evacuated ({EvacuatedUnits}/{ConfiguredEvacuationRequirement(model)}).";
                    }
                    continue;
                }
                // Hold and Defend tiles advance only once per round in
                // UpdateConfiguredRoundObjectives.
                if(settings.ObjectiveLogic==MissionObjectiveLogic.Hold||settings.ObjectiveLogic==MissionObjectiveLogic.Defend) continue;
                // Any other objective logic completes as soon as P1 occupies the tile. Progress is
                // set to max(1, ObjectiveTurns), so 0 becomes 1.
                if(IsOwnedBy(model,position,Player.P1))
                {
                    model.ObjectiveProgressP1[row,col]=Mathf.Max(1,settings.ObjectiveTurns);
                    model.ObjectiveCompletedP1[row,col]=true;
                }
            }
            // The first pass skips completed tiles, so this second pass writes the shared
            // evacuation count to every evacuate tile, done or not. With a requirement of 4, the
            // fourth evacuation completes every evacuate tile together.
            int required=ConfiguredEvacuationRequirement(model);
            for(int row=0;row<model.Rows;row++)
            for(int col=0;col<model.Columns;col++)
            {
                if(!model.IsMissionObjective(row,col)) continue;
                SpecialTileSettings settings=model.GetSpecialSettings(row,col);
                if(settings.ObjectiveLogic!=MissionObjectiveLogic.Evacuate||!CanAllianceUse(settings)) continue;
                model.ObjectiveProgressP1[row,col]=EvacuatedUnits;
                model.ObjectiveCompletedP1[row,col]=EvacuatedUnits>=required;
            }
        }

        /// <summary>
        /// Each round a held tile gains 1 and a lost tile resets to 0. With ObjectiveTurns 2, two
        /// rounds held in a row complete it, while held, lost, held leaves it at 1. Completed tiles
        /// are skipped, so losing one later does not undo it.
        /// </summary>
        void UpdateConfiguredRoundObjectives(ArchBattleModel model)
        {
            for(int row=0;row<model.Rows;row++)
            for(int col=0;col<model.Columns;col++)
            {
                if(!model.IsMissionObjective(row,col)) continue;
                SpecialTileSettings settings=model.GetSpecialSettings(row,col);
                if(!CanAllianceUse(settings)||model.ObjectiveCompletedP1[row,col]) continue;
                if(settings.ObjectiveLogic==MissionObjectiveLogic.Hold||settings.ObjectiveLogic==MissionObjectiveLogic.Defend)
                {
                    bool holds=IsOwnedBy(model,new GridPos(row,col),Player.P1);
                    model.ObjectiveProgressP1[row,col]=holds?model.ObjectiveProgressP1[row,col]+1:0;
                    model.ObjectiveCompletedP1[row,col]=model.ObjectiveProgressP1[row,col]>=Mathf.Max(1,settings.ObjectiveTurns);
                    SynchronizeHoldState(settings.ObjectiveIndex,model.ObjectiveProgressP1[row,col],model.ObjectiveCompletedP1[row,col]);
                }
            }
        }

        /// <summary>
        /// Fails at once if any required non-hold objective is open. Otherwise it needs at least
        /// one required non-hold objective, plus at least RequiredHoldPoints completed hold tiles,
        /// whether or not those holds are marked required.
        /// </summary>
        static bool AllRequiredObjectivesCompleted(ArchBattleModel model)
        {
            int requiredCount=0, completedHolds=0;
            for(int row=0;row<model.Rows;row++)
            for(int col=0;col<model.Columns;col++)
            {
                if(!model.IsMissionObjective(row,col)) continue;
                SpecialTileSettings settings=model.GetSpecialSettings(row,col);
                if(!CanAllianceUse(settings)) continue;
                if(settings.ObjectiveType==MissionObjectiveType.Hold)
                {
                    if(model.ObjectiveCompletedP1[row,col]) completedHolds++;
                    continue;
                }
                if(!settings.ObjectiveRequired) continue;
                requiredCount++;
                if(!model.ObjectiveCompletedP1[row,col]) return false;
            }
            return requiredCount>0 && completedHolds>=RequiredHoldPoints;
        }

        /// <summary>
        /// Index 1 maps to the north wall, 2 to the energy plant and 3 to the bridge; other indices
        /// are ignored. Negative progress is stored as 0.
        /// </summary>
        void SynchronizeHoldState(int index,int progress,bool complete)
        {
            progress=Mathf.Max(0,progress);
            if(index==1){ northWallStreak=progress; northWallComplete=complete; }
            else if(index==2){ energyPlantStreak=progress; energyPlantComplete=complete; }
            else if(index==3){ bridgeStreak=progress; bridgeComplete=complete; }
        }

        /// <summary>
        /// A deadline of 0 or less means none. The deadline round itself is still allowed: with
        /// deadline 6, an open required objective fails at the start of round 7.
        /// </summary>
        static bool HasExpiredRequiredObjective(ArchBattleModel model)
        {
            for(int row=0;row<model.Rows;row++)
            for(int col=0;col<model.Columns;col++)
            {
                if(!model.IsMissionObjective(row,col)) continue;
                SpecialTileSettings settings=model.GetSpecialSettings(row,col);
                if(settings.ObjectiveRequired && CanAllianceUse(settings) && !model.ObjectiveCompletedP1[row,col]
                    && settings.ObjectiveDeadlineRound>0 && model.Round>settings.ObjectiveDeadlineRound) return true;
            }
            return false;
        }

        /// <summary>
        /// Takes the largest ObjectiveTurns among usable evacuate tiles, so tiles set to 3 and 5
        /// require 5. If none is positive, it falls back to 4.
        /// </summary>
        static int ConfiguredEvacuationRequirement(ArchBattleModel model)
        {
            int required=0;
            for(int row=0;row<model.Rows;row++)
            for(int col=0;col<model.Columns;col++)
            {
                if(!model.IsMissionObjective(row,col)) continue;
                SpecialTileSettings settings=model.GetSpecialSettings(row,col);
                if(settings.ObjectiveLogic==MissionObjectiveLogic.Evacuate && CanAllianceUse(settings))
                    required=Mathf.Max(required,settings.ObjectiveTurns);
            }
            return required>0?required:RequiredEvacuations;
        }

        /// <summary>
        /// Scans the whole board for an unlocked P1 unit within Manhattan distance 1 of the target.
        /// </summary>
        bool HasAllianceUnitAtOrAdjacent(ArchBattleModel model,GridPos target)
        {
            for(int row=0;row<model.Rows;row++)
            for(int col=0;col<model.Columns;col++)
            {
                GridPos position=new GridPos(row,col); UnitState unit=model.Board[row,col];
                if(unit!=null&&unit.Owner==Player.P1&&!lockedRescueUnits.Contains(position)&&Manhattan(position,target)<=1) return true;
            }
            return false;
        }

        /// <summary>
        /// Access Both or Player1 lets the alliance use a tile; any other value excludes it from
        /// every objective check above.
        /// </summary>
        static bool CanAllianceUse(SpecialTileSettings settings)
        { return settings.Access==SpecialFactionAccess.Both||settings.Access==SpecialFactionAccess.Player1; }

        /// <summary>
        /// Each priority point pays out once, when P1 first occupies it. The flag is set even if
        /// SpawnNearest finds no free tile, so a reward that had no room is not retried.
        /// </summary>
        void ResolvePriorityPoints(ArchBattleModel model)
        {
            var supply=ConfiguredObjectivePosition(model,MissionObjectiveType.Priority,1,SupplyPoint);
            var artillery=ConfiguredObjectivePosition(model,MissionObjectiveType.Priority,2,ArtilleryHill);
            var refinery=ConfiguredObjectivePosition(model,MissionObjectiveType.Priority,3,Refinery);
            if(!SupplySecured && IsOwnedBy(model,supply,Player.P1))
            {
                SupplySecured=true; SpawnNearest(model,supply,Player.P1,UnitType.Soldier);
                StatusGerman="Versorgungspunkt gesichert: Eine Infanteriereserve ist eingetroffen.";
                StatusEnglish="Supply point secured: an infantry reserve has arrived.";
            }
            if(!RefinerySecured && IsOwnedBy(model,refinery,Player.P1))
            {
                RefinerySecured=true; SpawnNearest(model,refinery,Player.P1,UnitType.Tank);
                StatusGerman="Raffinerie reaktiviert: Ein leichter Reservepanzer wurde fertiggestellt.";
                StatusEnglish="Refinery reactivated: a reserve light tank has been completed.";
            }
            if(!ArtillerySecured && IsOwnedBy(model,artillery,Player.P1))
            {
                ArtillerySecured=true; SpawnNearest(model,artillery,Player.P1,UnitType.Artillery);
                StatusGerman="Artilleriehöhe gesichert: Die verlassene Batterie ist wieder einsatzbereit.";
                StatusEnglish="Artillery ridge secured: the abandoned battery is operational again.";
            }

        }

        /// <summary>
        /// Returns the first tile matching type and index in row-major order, ignoring access. With
        /// no match, it uses the fixed fallback.
        /// </summary>
        static GridPos ConfiguredObjectivePosition(ArchBattleModel model,MissionObjectiveType type,int index,GridPos fallback)
        {
            for(int row=0;row<model.Rows;row++)
            for(int col=0;col<model.Columns;col++)
            {
                if(!model.IsMissionObjective(row,col)) continue;
                SpecialTileSettings settings=model.GetSpecialSettings(row,col);
                if(settings.ObjectiveType==type && settings.ObjectiveIndex==index) return new GridPos(row,col);
            }
            return fallback;
        }

        /// <summary>
        /// Uses &gt;= so that a round reached late still spawns every earlier wave. A first call at
        /// round 7 lands waves 3, 5 and 7 together, and the status shows only the last one.
        /// </summary>
        void SpawnWave(ArchBattleModel model,int round)
        {
            if(round>=3 && spawnedWaves.Add(3))
            {
                SpawnNearest(model,LandingTwo,Player.P2,UnitType.Scout);
                SpawnNearest(model,LandingTwo,Player.P2,UnitType.Soldier);
                StatusGerman="Neue Dominion-Kontakte bei L2: Späher und Infanterie gelandet.";
                StatusEnglish="New Dominion contacts at L2: scouts and infantry have landed.";
            }
            if(round>=5 && spawnedWaves.Add(5))
            {
                // LandingThree (7,16) starts with a P2 mech on it. While the mech is there, the
                // tank goes to the first free ring-1 tile, checked in the order (6,16), (7,15),
                // (7,17), (8,16).
                SpawnNearest(model,LandingThree,Player.P2,UnitType.Tank);
                StatusGerman="Draven verstärkt L3 mit einem Brecherpanzer.";
                StatusEnglish="Draven reinforces L3 with a breacher tank.";
            }
            if(round>=7 && spawnedWaves.Add(7))
            {
                // LandingOne (2,8) starts with a P2 tank, so this unit also lands nearby if that
                // tile is still occupied.
                SpawnNearest(model,LandingOne,Player.P2,UnitType.Artillery);
                StatusGerman="Dominion-Artillerie ist hinter dem Nordwall gelandet.";
                StatusEnglish="Dominion artillery has landed behind the north wall.";
            }
            if(round>=9 && spawnedWaves.Add(9))
            {
                SpawnNearest(model,LandingThree,Player.P2,UnitType.Mech);
                StatusGerman="Dravens letzter mechanisierter Stoßtrupp ist eingetroffen.";
                StatusEnglish="Draven's final mechanised assault group has arrived.";
            }
        }

        void DiscoverArc()
        {
            // Starts the countdown at 5 turns; see BeginPlayerRound for how it runs down.
            ArcDiscovered=true; WithdrawalTurns=5;
            StatusGerman="Das Dominion hat den Arc-Komplex entdeckt. Der Rückzug muss jetzt abgeschlossen werden.";
            StatusEnglish="The Dominion has discovered the Arc complex. The withdrawal must now be completed.";
        }

        void End(bool success,string german,string english)
        {
            // The result text is also copied into the status, so the status shows the outcome
            // after the end.
            Ended=true; Success=success; ResultGerman=german; ResultEnglish=english;
            StatusGerman=german; StatusEnglish=english;
        }

        static bool IsOwnedBy(ArchBattleModel model,GridPos position,Player player)
        { return model.Board[position.Row,position.Col]?.Owner==player; }

        static int Manhattan(GridPos a,GridPos b)
        { return Math.Abs(a.Row-b.Row)+Math.Abs(a.Col-b.Col); }

        /// <summary>
        /// Searches rings of growing Manhattan radius from 0 to 4, rows before columns within a
        /// ring, and places the unit on the first tile that is on the board, empty and not water.
        /// It returns false when nothing within 4 qualifies.
        /// </summary>
        static bool SpawnNearest(ArchBattleModel model,GridPos origin,Player owner,UnitType type)
        {
            for(int radius=0;radius<=4;radius++)
            for(int rowDelta=-radius;rowDelta<=radius;rowDelta++)
            for(int colDelta=-radius;colDelta<=radius;colDelta++)
            {
                // Keeps only cells exactly on the current ring, so nearer tiles always win over
                // farther ones.
                if(Math.Abs(rowDelta)+Math.Abs(colDelta)!=radius) continue;
                GridPos target=new GridPos(origin.Row+rowDelta,origin.Col+colDelta);
                if(!model.IsInside(target)||model.Board[target.Row,target.Col]!=null||model.Terrain[target.Row,target.Col]==TerrainType.Water) continue;
                model.Board[target.Row,target.Col]=model.CreateUnit(owner,type); return true;
            }
            return false;
        }

        /// <summary>
        /// Places fixed units for both sides. P1's scout and soldier at (3,4) and (3,5) start
        /// locked until the rescue completes.
        /// </summary>
        void BuildForces(ArchBattleModel model)
        {
            Place(model,8,2,Player.P1,UnitType.HQ);
            Place(model,8,5,Player.P1,UnitType.Tank);
            Place(model,7,6,Player.P1,UnitType.Scout);
            Place(model,9,6,Player.P1,UnitType.Soldier);
            Place(model,4,6,Player.P1,UnitType.Artillery);
            Place(model,3,4,Player.P1,UnitType.Scout); Place(model,3,5,Player.P1,UnitType.Soldier);
            lockedRescueUnits.Add(new GridPos(3,4)); lockedRescueUnits.Add(new GridPos(3,5));

            Place(model,2,8,Player.P2,UnitType.Tank);
            Place(model,2,9,Player.P2,UnitType.Soldier);
            Place(model,7,16,Player.P2,UnitType.Mech);
            Place(model,6,17,Player.P2,UnitType.Scout);
        }

        /// <summary>
        /// Later writes overwrite earlier ones, so the order matters. Forest, swamp and hill come
        /// first, then the water column, roads, strongholds and boosts. Any tile not written keeps
        /// whatever the model's new scenario holds.
        /// </summary>
        static void BuildTerrain(ArchBattleModel model)
        {
            SetCells(model,TerrainType.Forest,"0,0 0,1 0,2 0,3 0,4 0,5 1,0 1,1 1,2 1,3 1,4 1,5 2,0 2,1 2,2 2,3 2,4 3,1 3,2 3,3 3,4 3,5");
            SetCells(model,TerrainType.Swamp,"10,0 10,1 10,2 10,3 10,4 11,0 11,1 11,2 11,3 11,4 11,5 12,0 12,1 12,2 12,3 12,4 12,5 13,0 13,1 13,2 13,3 13,4 13,5");
            SetCells(model,TerrainType.Hill,"0,17 0,18 0,19 0,20 0,21 0,22 0,23 1,17 1,18 1,19 1,20 1,21 1,22 1,23 2,18 2,19 2,20 2,21 2,22 2,23 3,18 3,19 3,20 3,21 3,22 3,23 4,20 4,21 4,22 4,23 5,21 5,22 5,23 11,19 11,20 11,21 11,22 11,23 12,18 12,19 12,20 12,21 12,22 12,23 13,18 13,19 13,20 13,21 13,22 13,23");
            // Column 14 becomes water except at rows 4 and 8, where the roads cross it.
            for(int row=0;row<Rows;row++) if(row!=4&&row!=8) model.Terrain[row,14]=TerrainType.Water;
            // Row 8 becomes road across the whole width, including (8,14), which the water loop
            // left dry.
            for(int col=0;col<Columns;col++) model.Terrain[8,col]=TerrainType.Road;
            // The road on row 4 runs to column 14, so it crosses the water column.
            for(int col=3;col<=14;col++) model.Terrain[4,col]=TerrainType.Road;
            for(int row=4;row<=11;row++) model.Terrain[row,6]=TerrainType.Road;
            // The loop variable indexes rows here, so this lays road down column 10 from row 4 to
            // row 8, through Refinery (6,10) and EnergyPlant (8,10).
            for(int col=4;col<=8;col++) model.Terrain[col,10]=TerrainType.Road;
            // Overwrites swamp at (11,0) through (11,5) with road.
            for(int col=0;col<=6;col++) model.Terrain[11,col]=TerrainType.Road;
            for(int col=15;col<=21;col++) model.Terrain[6,col]=TerrainType.Road;
            for(int row=6;row<=11;row++) model.Terrain[row,18]=TerrainType.Road;

            // Set after the roads, so the road at NorthWall (4,6), EnergyPlant (8,10) and
            // EvacuationBridge (8,14) becomes Stronghold.
            model.Terrain[NorthWall.Row,NorthWall.Col]=TerrainType.Stronghold;
            model.Terrain[EnergyPlant.Row,EnergyPlant.Col]=TerrainType.Stronghold;
            model.Terrain[EvacuationBridge.Row,EvacuationBridge.Col]=TerrainType.Stronghold;
            model.Boosts[NorthWall.Row,NorthWall.Col]=BoostType.Defence;
            model.Boosts[EnergyPlant.Row,EnergyPlant.Col]=BoostType.Defence;
            model.Boosts[EvacuationBridge.Row,EvacuationBridge.Col]=BoostType.Defence;
            model.Boosts[SupplyPoint.Row,SupplyPoint.Col]=BoostType.Speed;
            model.Boosts[ArtilleryHill.Row,ArtilleryHill.Col]=BoostType.Attack;
            model.Boosts[Refinery.Row,Refinery.Col]=BoostType.Attack;
        }

        /// <summary>
        /// Expects space-separated "row,col" pairs. A malformed number makes int.Parse throw, and
        /// an out-of-range pair throws on the array write.
        /// </summary>
        static void SetCells(ArchBattleModel model,TerrainType terrain,string coordinates)
        {
            foreach(string pair in coordinates.Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts=pair.Split(',');
                model.Terrain[int.Parse(parts[0]),int.Parse(parts[1])]=terrain;
            }
        }

        /// <summary>
        /// Overwrites whatever unit was already on the tile.
        /// </summary>
        static void Place(ArchBattleModel model,int row,int col,Player owner,UnitType type)
        { model.Board[row,col]=model.CreateUnit(owner,type); }
    }
}
