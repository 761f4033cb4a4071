/*
 * Routes one click or tap point through the map creator's popups and stops at the first open one,
 * in this order: officer library, objective summary, officer settings, special tile settings,
 * delete confirmation, save confirmation, text editor, story editor and mission library, then the
 * character list. Each branch hit-tests fixed screen rectangles and changes creator flags or the
 * settings stored on model tiles. Most branches play the UI sound and return, so a click acts on
 * only one popup. Numeric fields are clamped to fixed ranges. The mission library and the
 * character list share creatorLastClickIndex and creatorLastClickAt to detect double clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.CloudCode;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Exceptions;
using Object = UnityEngine.Object;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// The checks run in priority order, so a popup whose flag is tested earlier takes the
        /// click even if a later popup's flag is also set.
        /// </summary>
        void UpdateCreatorPopupInput(Vector2 point)
        {
            if (creatorOfficerLibraryOpen)
            {
                // Each of the 8 slots has a red choice, which sets Player.P1, and a blue choice,
                // which sets Player.P2; both rectangles are tested for the same index.
                for (int i = 0; i < 8; i++)
                {
                    bool selectRed = OfficerChoiceRect(true, i).Contains(point);
                    bool selectBlue = OfficerChoiceRect(false, i).Contains(point);

                    if (selectRed || selectBlue)
                    {
                        // A click on a slot that cannot be selected ends the handling right away,
                        // with no sound, and the library stays open.
                        if (!OfficerCatalog.IsSelectable(i))
                        {
                            return;
                        }

                        mapCreatorOfficerId = OfficerCatalog.Id(selectRed, i);
                        mapCreatorOwner = selectRed
                            ? Player.P1
                            : Player.P2;
                        // Picks the unit type for the placed officer from its id. For example,
                        // "varek-thorne" gives Artillery, "marcus-rhen" gives Aircraft and
                        // "talia-rourke" gives Tank. Any id not named here falls through to
                        // Soldier, so a new officer needs an entry here to get a different unit.
                        mapCreatorUnit = mapCreatorOfficerId == "varek-thorne"
                            ? UnitType.Artillery
                            : mapCreatorOfficerId == "selene-krynn"
                                ? UnitType.Aircraft
                            : mapCreatorOfficerId == "cassian-veyr" ||
                              mapCreatorOfficerId == "nyx-var" ||
                              mapCreatorOfficerId == "mara-vex" ||
                              mapCreatorOfficerId == "marcus-rhen"
                                ? UnitType.Aircraft
                                : mapCreatorOfficerId == "lyra-sen" || mapCreatorOfficerId == "talia-rourke"
                                    ? UnitType.Tank
                                    : UnitType.Soldier;
                        // Switching the tool to Unit means the next map click places the chosen
                        // officer's unit.
                        mapCreatorTool = MapCreatorTool.Unit;
                        creatorOfficerLibraryOpen = false;
                        // Localization.T gets both language variants of the message, each built
                        // from the catalog name of the chosen slot.
                        mapCreatorMessage = Localization.T(
                            OfficerCatalog.Name(selectRed, i) + " ausgewählt",
                            OfficerCatalog.Name(selectRed, i) + " selected");
                        PlayUi();
                        return;
                    }
                }

                // Close button. A click that hits neither a slot nor this button still plays the
                // sound and leaves the library open.
                if (new Rect(925f, 620f, 225f, 40f).Contains(point))
                {
                    creatorOfficerLibraryOpen = false;
                }
                PlayUi();
                return;
            }

            if (creatorObjectiveSummaryOpen)
            {
                // The list is read before the branches because it is needed for the row count and
                // for bounds checks on creatorObjectiveSelection.
                List<GridPos> objectives = CreatorObjectivePositions();
                if (new Rect(870f, 640f, 240f, 40f).Contains(point))
                {
                    creatorObjectiveSummaryOpen = false;
                }
                else if (new Rect(170f, 126f, 940f, 270f).Contains(point))
                {
                    // Turns the click height into a list row: rows start at y 136, are 48 high and
                    // move with the scroll offset. For example, y 200 with no scroll gives
                    // floor(64/48) = 1, and with scroll 48 gives floor(112/48) = 2. A click
                    // between y 126 and 136 gives -1, which the bounds check below ignores.
                    int itemIndex = Mathf.FloorToInt((point.y - 136f + creatorObjectiveSummaryScroll.y) / 48f);
                    if (itemIndex >= 0 && itemIndex < objectives.Count)
                    {
                        creatorObjectiveSelection = itemIndex;
                    }
                }
                else if (new Rect(170f, 406f, 280f, 36f).Contains(point) &&
                         mapCreatorHasSelectedTile &&
                         model.IsInside(mapCreatorSelectedTile))
                {
                    // Adds the tile selected on the map as a new objective. It needs a selected
                    // tile that lies inside the model.
                    GridPos selected = mapCreatorSelectedTile;
                    SpecialTileSettings settings = model.GetSpecialSettings(selected.Row, selected.Col);
                    // If the tile is already an objective, its settings are kept and only the list
                    // selection moves to it.
                    if (!model.IsMissionObjective(selected.Row, selected.Col))
                    {
                        // Only an empty tile is turned into a VictoryGoal. A tile that already has
                        // a special keeps its type and is just flagged as an objective.
                        if (model.Specials[selected.Row, selected.Col] == SpecialTileType.None)
                        {
                            model.Specials[selected.Row, selected.Col] = SpecialTileType.VictoryGoal;
                        }
                        settings.IsMissionObjective = true;
                        settings.Access = SpecialFactionAccess.Player1;
                        settings.ObjectiveType = MissionObjectiveType.Goal;
                        // New objectives start as a required Goal for Player1 with Reach logic, 1
                        // turn and a deadline round of 0. The index comes from
                        // NextCreatorObjectiveIndex for the Goal type.
                        settings.ObjectiveIndex = NextCreatorObjectiveIndex(
                            MissionObjectiveType.Goal,
                            selected);
                        settings.ObjectiveLogic = MissionObjectiveLogic.Reach;
                        settings.ObjectiveTurns = 1;
                        settings.ObjectiveRequired = true;
                        settings.ObjectiveDeadlineRound = 0;
                    }
                    // The list is read again because the new objective changes it. FindIndex gives
                    // -1 if the tile is not in the list.
                    objectives = CreatorObjectivePositions();
                    creatorObjectiveSelection = objectives.FindIndex(item => item.Equals(selected));
                }
                else if (new Rect(460f, 406f, 190f, 36f).Contains(point) &&
                         creatorObjectiveSelection >= 0 &&
                         creatorObjectiveSelection < objectives.Count)
                {
                    // Removes the selected objective by clearing its flag.
                    GridPos position = objectives[creatorObjectiveSelection];
                    model.GetSpecialSettings(position.Row, position.Col).IsMissionObjective = false;
                    // A VictoryGoal tile is cleared entirely, type and settings both. Any other
                    // special keeps its type and settings, with only the objective flag turned
                    // off.
                    if (model.Specials[position.Row, position.Col] == SpecialTileType.VictoryGoal)
                    {
                        model.Specials[position.Row, position.Col] = SpecialTileType.None;
                        model.SpecialSettings[position.Row, position.Col] = null;
                    }
                    // Clamps the selection to the shortened list. For example, with 3 objectives
                    // and selection 2, removing one gives Min(2, 1) = 1. Removing the only
                    // objective gives -1, which means no selection.
                    creatorObjectiveSelection = Mathf.Min(
                        creatorObjectiveSelection,
                        CreatorObjectivePositions().Count - 1);
                }
                else if (creatorObjectiveSelection >= 0 && creatorObjectiveSelection < objectives.Count)
                {
                    // The remaining buttons edit the selected objective and do nothing when no
                    // valid row is selected.
                    GridPos position = objectives[creatorObjectiveSelection];
                    SpecialTileSettings settings = model.GetSpecialSettings(position.Row, position.Col);
                    if (new Rect(530f, 458f, 38f, 32f).Contains(point) ||
                        new Rect(688f, 458f, 38f, 32f).Contains(point))
                    {
                        // The left arrow shifts the type by -1 and the right arrow by +1.
                        settings.ObjectiveType = ShiftMissionObjectiveType(
                            settings.ObjectiveType,
                            new Rect(530f, 458f, 38f, 32f).Contains(point) ? -1 : 1);
                        // A type change gives the objective a new index for that type and resets
                        // its logic to the type's default, so a logic value that fits only the old
                        // type is not kept.
                        settings.ObjectiveIndex = NextCreatorObjectiveIndex(settings.ObjectiveType, position);
                        settings.ObjectiveLogic = DefaultObjectiveLogic(settings.ObjectiveType);
                    }
                    else if (new Rect(530f, 504f, 38f, 32f).Contains(point) ||
                             new Rect(688f, 504f, 38f, 32f).Contains(point))
                    {
                        // Logic is stepped by ShiftObjectiveLogicForType, which is given the
                        // current type together with the current logic.
                        settings.ObjectiveLogic = ShiftObjectiveLogicForType(
                            settings.ObjectiveType,
                            settings.ObjectiveLogic,
                            new Rect(530f, 504f, 38f, 32f).Contains(point) ? -1 : 1);
                    }
                    else if (new Rect(530f, 550f, 38f, 32f).Contains(point))
                    {
                        // Required turns are kept between 1 and 99.
                        settings.ObjectiveTurns = Mathf.Max(1, settings.ObjectiveTurns - 1);
                    }
                    else if (new Rect(688f, 550f, 38f, 32f).Contains(point))
                    {
                        settings.ObjectiveTurns = Mathf.Min(
                            99,
                            settings.ObjectiveTurns + 1);
                    }
                    else if (new Rect(530f, 596f, 38f, 32f).Contains(point))
                    {
                        // The deadline round is kept between 0 and 99. New objectives start at 0.
                        settings.ObjectiveDeadlineRound = Mathf.Max(0, settings.ObjectiveDeadlineRound - 1);
                    }
                    else if (new Rect(688f, 596f, 38f, 32f).Contains(point))
                    {
                        settings.ObjectiveDeadlineRound = Mathf.Min(
                            99,
                            settings.ObjectiveDeadlineRound + 1);
                    }
                    else if (new Rect(720f, 458f, 180f, 34f).Contains(point))
                    {
                        // Access cycles Both → Player1 → Player2 → Both. Any other value goes to
                        // Both.
                        settings.Access = settings.Access == SpecialFactionAccess.Both
                            ? SpecialFactionAccess.Player1
                            : settings.Access == SpecialFactionAccess.Player1
                                ? SpecialFactionAccess.Player2 : SpecialFactionAccess.Both;
                    }
                    else if (new Rect(910f, 458f, 200f, 34f).Contains(point))
                    {
                        settings.ObjectiveRequired = !settings.ObjectiveRequired;
                    }
                }
                PlayUi();
                return;
            }

            if (creatorOfficerSettingsOpen)
            {
                // Settings exist only when a unit is found and it is an officer. A null unit gives
                // false from ?. with == true, so settings is null.
                UnitState unit = CurrentCreatorOfficerUnit();
                OfficerUnitSettings settings = unit?.IsOfficer == true ? unit.Officer : null;
                // With nothing to edit, the popup closes and text focus is dropped. This returns
                // without the UI sound.
                if (settings == null)
                {
                    creatorOfficerSettingsOpen = false;
                    creatorTextField = CreatorTextField.None;
                    return;
                }
                else if (new Rect(550f, 130f, 180f, 34f).Contains(point)) unit.Owner = Player.P1;
                else if (new Rect(750f, 130f, 180f, 34f).Contains(point)) unit.Owner = Player.P2;
                else if (new Rect(550f, 170f, 42f, 32f).Contains(point)) settings.Attack = Mathf.Max(0, settings.Attack - 1);
                else if (new Rect(895f, 170f, 42f, 32f).Contains(point)) settings.Attack = Mathf.Min(30, settings.Attack + 1);
                else if (new Rect(550f, 228f, 42f, 32f).Contains(point)) settings.Defence = Mathf.Max(0, settings.Defence - 1);
                else if (new Rect(895f, 228f, 42f, 32f).Contains(point)) settings.Defence = Mathf.Min(30, settings.Defence + 1);
                else if (new Rect(550f, 286f, 42f, 32f).Contains(point)) settings.Move = Mathf.Max(0, settings.Move - 1);
                else if (new Rect(895f, 286f, 42f, 32f).Contains(point)) settings.Move = Mathf.Min(12, settings.Move + 1);
                else if (new Rect(550f, 344f, 42f, 32f).Contains(point))
                {
                    // MaxHp is kept between 1 and 50. Current Hp is reset to the new maximum each
                    // time, so the edited unit starts at full health.
                    settings.MaxHp = Mathf.Max(1, settings.MaxHp - 1);
                    unit.Hp = settings.MaxHp;
                }
                else if (new Rect(895f, 344f, 42f, 32f).Contains(point))
                {
                    settings.MaxHp = Mathf.Min(50, settings.MaxHp + 1);
                    unit.Hp = settings.MaxHp;
                }
                else if (new Rect(440f, 405f, 36f, 32f).Contains(point))
                {
                    // Lowering the entry round stops at 1. If a retreat round is set (> 0), it is
                    // pushed to at least entry + 1.
                    settings.EntryRound = Mathf.Max(1, settings.EntryRound - 1);
                    if (settings.RetreatRound > 0)
                    {
                        settings.RetreatRound = Mathf.Max(settings.EntryRound + 1, settings.RetreatRound);
                    }
                }
                else if (new Rect(580f, 405f, 36f, 32f).Contains(point))
                {
                    // When a retreat round is set, entry stops at 98 so that retreat can still be
                    // entry + 1 within the 99 cap. For example, entry 98 with retreat 99 cannot be
                    // raised.
                    int maximumEntry = settings.RetreatRound > 0
                        ? 98
                        : 99;
                    // Max(1, …) treats a stored entry below 1 as 1 before adding one, so 0 becomes
                    // 2.
                    settings.EntryRound = Mathf.Min(
                        maximumEntry,
                        Mathf.Max(1, settings.EntryRound) + 1);
                    if (settings.RetreatRound > 0)
                    {
                        // Raising entry can push retreat up with it. For example, entry 5 → 6 with
                        // retreat 6 gives retreat 7.
                        settings.RetreatRound = Mathf.Max(settings.EntryRound + 1, settings.RetreatRound);
                    }
                }
                else if (settings.OfficerId == "elara-voss"
                         && new Rect(780f, 405f, 36f, 32f).Contains(point))
                    settings.ElaraReturnDelay = Mathf.Max(1, settings.ElaraReturnDelay - 1);
                else if (settings.OfficerId == "elara-voss"
                         && new Rect(920f, 405f, 36f, 32f).Contains(point))
                    settings.ElaraReturnDelay = Mathf.Min(99, Mathf.Max(1, settings.ElaraReturnDelay) + 1);
                else if (new Rect(780f, 405f, 36f, 32f).Contains(point)) settings.RetreatRound = settings.RetreatRound <= settings.EntryRound + 1 ? 0 : settings.RetreatRound - 1;
                else if (new Rect(920f, 405f, 36f, 32f).Contains(point))
                {
                    // Raising retreat from off sets it to entry + 1, and at least 2. It stays off
                    // if entry is already 99. Otherwise it goes up by one, up to 99. For example,
                    // entry 1 with retreat 0 gives 2.
                    int minimumRetreat = Mathf.Max(
                        2,
                        settings.EntryRound + 1);
                    settings.RetreatRound = settings.RetreatRound <= 0
                        ? settings.EntryRound >= 99 ? 0 : minimumRetreat
                        : Mathf.Min(99, settings.RetreatRound + 1);
                }
                else if (settings.OfficerId == "marcus-rhen"
                         && new Rect(440f, 444f, 36f, 32f).Contains(point))
                    settings.AirStrikeInterval = Mathf.Max(1, settings.AirStrikeInterval - 1);
                else if (settings.OfficerId == "marcus-rhen"
                         && new Rect(580f, 444f, 36f, 32f).Contains(point))
                    settings.AirStrikeInterval = Mathf.Min(99, Mathf.Max(1, settings.AirStrikeInterval) + 1);
                else if (settings.OfficerId == "marcus-rhen"
                         && new Rect(780f, 444f, 36f, 32f).Contains(point))
                    settings.AirStrikeLimit = Mathf.Max(0, settings.AirStrikeLimit - 1);
                else if (settings.OfficerId == "marcus-rhen"
                         && new Rect(920f, 444f, 36f, 32f).Contains(point))
                    settings.AirStrikeLimit = Mathf.Min(99, settings.AirStrikeLimit + 1);
                else if (settings.OfficerId == "elara-voss"
                         && new Rect(440f, 444f, 36f, 32f).Contains(point))
                {
                    // The two "elara-voss" infantry counts are kept between 0 and 12. Each change
                    // recomputes CargoCapacity as the larger count, but at least 1. For example,
                    // first 3 and later 5 gives 5, and both 0 gives 1.
                    settings.ElaraFirstEntryInfantry = Mathf.Max(
                        0,
                        settings.ElaraFirstEntryInfantry - 1);
                    settings.CargoCapacity = Mathf.Max(
                        1,
                        Mathf.Max(
                            settings.ElaraFirstEntryInfantry,
                            settings.ElaraLaterEntryInfantry));
                }
                else if (settings.OfficerId == "elara-voss"
                         && new Rect(580f, 444f, 36f, 32f).Contains(point))
                {
                    settings.ElaraFirstEntryInfantry = Mathf.Min(
                        12,
                        settings.ElaraFirstEntryInfantry + 1);
                    settings.CargoCapacity = Mathf.Max(
                        1,
                        Mathf.Max(
                            settings.ElaraFirstEntryInfantry,
                            settings.ElaraLaterEntryInfantry));
                }
                else if (settings.OfficerId == "elara-voss"
                         && new Rect(780f, 444f, 36f, 32f).Contains(point))
                {
                    settings.ElaraLaterEntryInfantry = Mathf.Max(
                        0,
                        settings.ElaraLaterEntryInfantry - 1);
                    settings.CargoCapacity = Mathf.Max(
                        1,
                        Mathf.Max(
                            settings.ElaraFirstEntryInfantry,
                            settings.ElaraLaterEntryInfantry));
                }
                else if (settings.OfficerId == "elara-voss"
                         && new Rect(920f, 444f, 36f, 32f).Contains(point))
                {
                    settings.ElaraLaterEntryInfantry = Mathf.Min(
                        12,
                        settings.ElaraLaterEntryInfantry + 1);
                    settings.CargoCapacity = Mathf.Max(
                        1,
                        Mathf.Max(
                            settings.ElaraFirstEntryInfantry,
                            settings.ElaraLaterEntryInfantry));
                }
                else if (settings.OfficerId == "talia-rourke"
                         && new Rect(440f, 444f, 36f, 32f).Contains(point))
                    settings.TaliaDroneCooldown = Mathf.Max(1, settings.TaliaDroneCooldown - 1);
                else if (settings.OfficerId == "talia-rourke"
                         && new Rect(580f, 444f, 36f, 32f).Contains(point))
                    settings.TaliaDroneCooldown = Mathf.Min(99, Mathf.Max(1, settings.TaliaDroneCooldown) + 1);
                else if (settings.OfficerId == "talia-rourke"
                         && new Rect(780f, 444f, 36f, 32f).Contains(point))
                    settings.TaliaDroneDebuffDuration = Mathf.Max(1, settings.TaliaDroneDebuffDuration - 1);
                else if (settings.OfficerId == "talia-rourke"
                         && new Rect(920f, 444f, 36f, 32f).Contains(point))
                    settings.TaliaDroneDebuffDuration = Mathf.Min(99, Mathf.Max(1, settings.TaliaDroneDebuffDuration) + 1);
                else if (new Rect(550f, settings.OfficerId == "marcus-rhen"
                                              || settings.OfficerId == "elara-voss"
                                              || settings.OfficerId == "talia-rourke" ? 486 : 444, 180f, 34f).Contains(point)) settings.DefeatMode = OfficerDefeatMode.Retreat;
                else if (new Rect(750f, settings.OfficerId == "marcus-rhen"
                                                || settings.OfficerId == "elara-voss"
                                                || settings.OfficerId == "talia-rourke" ? 486 : 444, 180f, 34f).Contains(point)) settings.DefeatMode = OfficerDefeatMode.Destroyed;
                else if (new Rect(230f, settings.OfficerId == "marcus-rhen" || settings.OfficerId == "elara-voss" || settings.OfficerId == "talia-rourke" ? 548 : 512, 400f, settings.OfficerId == "marcus-rhen" || settings.OfficerId == "elara-voss" || settings.OfficerId == "talia-rourke" ? 54 : 82).Contains(point)) FocusCreatorText(CreatorTextField.OfficerRetreatGerman);
                else if (new Rect(650f, settings.OfficerId == "marcus-rhen" || settings.OfficerId == "elara-voss" || settings.OfficerId == "talia-rourke" ? 548 : 512, 400f, settings.OfficerId == "marcus-rhen" || settings.OfficerId == "elara-voss" || settings.OfficerId == "talia-rourke" ? 54 : 82).Contains(point)) FocusCreatorText(CreatorTextField.OfficerRetreatEnglish);
                else if (new Rect(795f, 620f, 255f, 40f).Contains(point))
                {
                    creatorOfficerSettingsOpen = false;
                    creatorTextField = CreatorTextField.None;
                    mapCreatorMessage = Localization.T(
                        "Offizier-Einstellungen übernommen",
                        "Officer settings applied");
                }
                PlayUi();
                return;
            }

            if (creatorSpecialSettingsOpen)
            {
                // Row and column are read here but only used after the inside-the-model check
                // below.
                int row = creatorSpecialSettingsCell.Row;
                int col = creatorSpecialSettingsCell.Col;
                // A cell outside the model closes the popup without the UI sound.
                if (!model.IsInside(creatorSpecialSettingsCell))
                {
                    creatorSpecialSettingsOpen = false;
                    return;
                }
                SpecialTileType type = model.Specials[row, col];
                SpecialTileSettings settings = model.GetSpecialSettings(row, col);
                // Spawner tiles cannot choose Both. For them a click on that button matches no
                // branch and changes nothing.
                if (!IsCreatorSpawner(type) && new Rect(500f, 162f, 140f, 34f).Contains(point)) settings.Access = SpecialFactionAccess.Both;
                else if (new Rect(650f, 162f, 140f, 34f).Contains(point)) settings.Access = SpecialFactionAccess.Player1;
                else if (new Rect(800f, 162f, 140f, 34f).Contains(point)) settings.Access = SpecialFactionAccess.Player2;
                else if (type == SpecialTileType.JumpGate
                         && new Rect(550f, 225f, 42f, 32f).Contains(point))
                    settings.GateChannel = Mathf.Max(1, settings.GateChannel - 1);
                else if (type == SpecialTileType.JumpGate
                         && new Rect(895f, 225f, 42f, 32f).Contains(point))
                    settings.GateChannel = Mathf.Min(99, settings.GateChannel + 1);
                else if (type == SpecialTileType.VictoryGoal
                         && new Rect(550f, 225f, 42f, 32f).Contains(point))
                    settings.ObjectiveLogic = ShiftMissionObjectiveLogic(
                        settings.ObjectiveLogic,
                        -1);
                else if (type == SpecialTileType.VictoryGoal
                         && new Rect(895f, 225f, 42f, 32f).Contains(point))
                    settings.ObjectiveLogic = ShiftMissionObjectiveLogic(
                        settings.ObjectiveLogic,
                        1);
                else if (type == SpecialTileType.VictoryGoal
                         && new Rect(550f, 305f, 42f, 32f).Contains(point))
                    settings.ObjectiveTurns = Mathf.Max(1, settings.ObjectiveTurns - 1);
                else if (type == SpecialTileType.VictoryGoal
                         && new Rect(895f, 305f, 42f, 32f).Contains(point))
                    settings.ObjectiveTurns = Mathf.Min(20, settings.ObjectiveTurns + 1);
                else if (type == SpecialTileType.Factory
                         && new Rect(550f, 285f, 42f, 32f).Contains(point))
                    settings.FactoryUnit = ShiftCreatorFactoryUnit(settings.FactoryUnit, -1);
                else if (type == SpecialTileType.Factory
                         && new Rect(895f, 285f, 42f, 32f).Contains(point))
                    settings.FactoryUnit = ShiftCreatorFactoryUnit(settings.FactoryUnit, 1);
                else if (IsCreatorSpawner(type) && type != SpecialTileType.Factory
                         && new Rect(550f, 285f, 42f, 32f).Contains(point))
                    settings.ProductionInterval = Mathf.Max(1, settings.ProductionInterval - 1);
                else if (IsCreatorSpawner(type) && type != SpecialTileType.Factory
                         && new Rect(895f, 285f, 42f, 32f).Contains(point))
                    settings.ProductionInterval = Mathf.Min(20, settings.ProductionInterval + 1);
                else if (IsCreatorSpawner(type) && type != SpecialTileType.Factory
                         && new Rect(550f, 365f, 42f, 32f).Contains(point))
                    settings.FactoryUnit = ShiftCreatorFactoryUnit(
                        settings.FactoryUnit,
                        -1);
                else if (IsCreatorSpawner(type) && type != SpecialTileType.Factory
                         && new Rect(895f, 365f, 42f, 32f).Contains(point))
                    settings.FactoryUnit = ShiftCreatorFactoryUnit(
                        settings.FactoryUnit,
                        1);
                else if (type == SpecialTileType.SupplyCrate
                         && new Rect(550f, 285f, 42f, 32f).Contains(point))
                    settings.FactoryUnit = ShiftCreatorFactoryUnit(settings.FactoryUnit, -1);
                else if (type == SpecialTileType.SupplyCrate
                         && new Rect(895f, 285f, 42f, 32f).Contains(point))
                    settings.FactoryUnit = ShiftCreatorFactoryUnit(settings.FactoryUnit, 1);
                else if (type == SpecialTileType.SupplyCrate
                         && (new Rect(550f, 365f, 42f, 32f).Contains(point)
                             || new Rect(895f, 365f, 42f, 32f).Contains(point)))
                    settings.SupplyTrigger = settings.SupplyTrigger == SupplyTriggerMode.OnEnter
                        ? SupplyTriggerMode.OnApproach
                        : SupplyTriggerMode.OnEnter;
                else if (new Rect(550f, 445f, 42f, 32f).Contains(point)) settings.UsageLimit = Mathf.Max(0, settings.UsageLimit - 1);
                else if (new Rect(895f, 445f, 42f, 32f).Contains(point)) settings.UsageLimit = Mathf.Min(99, settings.UsageLimit + 1);
                else if (type == SpecialTileType.Hospital
                         && new Rect(550f, 525f, 42f, 32f).Contains(point))
                    settings.HealingPerRound = Mathf.Max(
                        1,
                        settings.HealingPerRound - 1);
                else if (type == SpecialTileType.Hospital
                         && new Rect(895f, 525f, 42f, 32f).Contains(point))
                    settings.HealingPerRound = Mathf.Min(
                        10,
                        settings.HealingPerRound + 1);
                else if (new Rect(760f, 606f, 235f, 40f).Contains(point))
                {
                    // As with officer settings, edits are already stored, and closing only posts
                    // the message.
                    creatorSpecialSettingsOpen = false;
                    mapCreatorMessage = Localization.T(
                        "Special-Einstellungen übernommen",
                        "Special tile settings applied");
                }
                PlayUi();
                return;
            }

            if (creatorDeleteConfirmationOpen)
            {
                // The left button cancels and drops the pending delete. The right button hands
                // over to CommitCreatorDelete.
                if (new Rect(365f, 430f, 245f, 50f).Contains(point))
                {
                    creatorDeleteConfirmationOpen = false;
                    pendingCreatorDelete = null;
                }
                else if (new Rect(670f, 430f, 245f, 50f).Contains(point))
                {
                    CommitCreatorDelete();
                }
                PlayUi();
                return;
            }

            if (creatorSaveConfirmationOpen)
            {
                // Cancelling clears the pending save and reports it. Confirming calls
                // CommitCreatorSave with true.
                if (new Rect(365f, 430f, 245f, 50f).Contains(point))
                {
                    creatorSaveConfirmationOpen = false;
                    pendingCreatorSave = null;
                    mapCreatorMessage = Localization.T("Speichern abgebrochen", "Save cancelled");
                }
                else if (new Rect(670f, 430f, 245f, 50f).Contains(point))
                {
                    CommitCreatorSave(true);
                }
                PlayUi();
                return;
            }

            if (creatorTextEditorOpen)
            {
                // Close button; a click in the text area moves the cursor to the clicked position.
                if (new Rect(945f, 92f, 150f, 36f).Contains(point)) CloseCreatorTextEditor();
                else if (new Rect(185f, 180f, 910f, 370f).Contains(point))
                {
                    SetCreatorTextEditorCursorFromPoint(point);
                    // On devices with an on-screen keyboard, it opens with the field's current
                    // text. Autocorrection and secure entry are off, and multiline is on for every
                    // field except Name.
                    if (TouchScreenKeyboard.isSupported)
                        creatorTouchKeyboard = TouchScreenKeyboard.Open(
                            GetCreatorText(creatorTextField), TouchScreenKeyboardType.Default, false, creatorTextField != CreatorTextField.Name, false);
                }
                PlayUi();
                return;
            }

            if (creatorStoryEditorOpen)
            {
                // The two top tabs switch between chapter and non-chapter text, and the next two
                // switch the language flag. Each one reselects the edited field and scrolls back
                // to the top.
                if (new Rect(625f, 50f, 180f, 36f).Contains(point))
                {
                    creatorStoryEditorChapter = true;
                    SelectCreatorStoryEditorField();
                    creatorStoryScroll = Vector2.zero;
                }
                else if (new Rect(815f, 50f, 180f, 36f).Contains(point))
                {
                    creatorStoryEditorChapter = false;
                    SelectCreatorStoryEditorField();
                    creatorStoryScroll = Vector2.zero;
                }
                else if (new Rect(105f, 98f, 180f, 36f).Contains(point))
                {
                    creatorStoryEditorGerman = true;
                    SelectCreatorStoryEditorField();
                    creatorStoryScroll = Vector2.zero;
                }
                else if (new Rect(295f, 98f, 180f, 36f).Contains(point))
                {
                    creatorStoryEditorGerman = false;
                    SelectCreatorStoryEditorField();
                    creatorStoryScroll = Vector2.zero;
                }
                else if (new Rect(1030f, 50f, 145f, 36f).Contains(point))
                {
                    creatorStoryEditorOpen = false;
                }
                else if (new Rect(105f, 148f, 1070f, 470f).Contains(point))
                {
                    // A click in the editor body selects the field first so that the cursor and
                    // the keyboard use the current tab's text. The story keyboard is always
                    // multiline.
                    SelectCreatorStoryEditorField();
                    SetCreatorStoryCursorFromPoint(point);
                    if (TouchScreenKeyboard.isSupported) creatorTouchKeyboard = TouchScreenKeyboard.Open(
                        GetCreatorText(creatorTextField), TouchScreenKeyboardType.Default, false, true);
                }
                PlayUi();
                return;
            }

            if (creatorLibraryOpen)
            {
                // The library shows 7 entries per page. The loop stops early on the last page, so
                // rows without an entry are not tested.
                int start = creatorLibraryPage * 7;
                for (int row = 0; row < 7 && start + row < creatorLibrary.Count; row++)
                {
                    int index = start + row;
                    if (new Rect(270f, 184f + row * 42f, 740f, 36f).Contains(point))
                    {
                        // A second click on the same entry within 0.48 s of unscaled time loads
                        // it. The click index and time are shared with the character list, so a
                        // click there and one here on the same index can count as a double click.
                        bool repeat = creatorLastClickIndex == index &&
                                      Time.unscaledTime - creatorLastClickAt <= 0.48f;
                        creatorLibrarySelection = index;
                        creatorLastClickIndex = index;
                        creatorLastClickAt = Time.unscaledTime;
                        if (repeat) LoadCreatorLibrarySelection();
                        PlayUi();
                        return;
                    }
                }
                // Page count rounds up and is at least 1. For example, 15 entries give 3 pages. An
                // empty library gives 1, so "next" stays on page 0.
                int page = Mathf.Max(1, Mathf.CeilToInt(creatorLibrary.Count / 7f));
                if (new Rect(385f, 488f, 70f, 32f).Contains(point)) creatorLibraryPage = Mathf.Max(0, creatorLibraryPage - 1);
                else if (new Rect(825f, 488f, 70f, 32f).Contains(point)) creatorLibraryPage = Mathf.Min(page - 1, creatorLibraryPage + 1);
                else if (new Rect(270f, 530f, 175f, 40f).Contains(point)) LoadCreatorLibrarySelection();
                else if (new Rect(455f, 530f, 175f, 40f).Contains(point)) OpenCreatorDeleteConfirmation();
                else if (new Rect(640f, 530f, 175f, 40f).Contains(point)) CreateBlankCreatorMission();
                else if (new Rect(825f, 530f, 185f, 40f).Contains(point)) creatorLibraryOpen = false;
                else if (new Rect(270f, 580f, 360f, 40f).Contains(point)) ExportCreatorLibrarySelection();
                else if (new Rect(650f, 580f, 360f, 40f).Contains(point)) ImportCreatorLibraryClipboard();
                // The library buttons return without playing the UI sound.
                return;
            }

            // With no other popup open, the click goes to the character list, which covers the
            // characters of both sides.
            int characterCount = CharacterCount(false) + CharacterCount(true);
            for (int index = 0; index < characterCount; index++)
            {
                // Entries fill columns of 8, each column 355 wide. For example, index 10 is in
                // column 1, row 2, at x 640, y 266.
                int column = index / 8;
                int row = index % 8;
                var entryRect = new Rect(
                    285f + column * 355f,
                    180f + row * 43f,
                    340f,
                    36f);
                if (entryRect.Contains(point))
                {
                    bool repeat = creatorLastClickIndex == index &&
                                  Time.unscaledTime - creatorLastClickAt <= 0.48f;
                    creatorCharacterSelection = index;
                    creatorLastClickIndex = index;
                    creatorLastClickAt = Time.unscaledTime;
                    // A double click, using the same 0.48 s rule as the library, inserts the
                    // character. A single click only selects it.
                    if (repeat) InsertCreatorCharacter(index);
                    PlayUi();
                    return;
                }
            }
            // This button clears creatorCharacterLibraryOpen. A click that hits nothing else does
            // nothing and plays no sound.
            if (new Rect(775f, 590f, 220f, 40f).Contains(point)) creatorCharacterLibraryOpen = false;
        }
    }
}
