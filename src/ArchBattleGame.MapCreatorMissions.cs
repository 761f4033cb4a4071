/*
 * Runs the mission side of the map creator. Static helpers step through fixed lists of unit types
 * and objective settings, and turn objective enums into labels and descriptions. Instance methods
 * load, create, resize, clear, save and delete the mission being edited. The three load methods
 * follow the same order: close the transient popups, put a MissionDefinition snapshot in
 * creatorMission, apply its map to the shared model, reset the view, then set mapCreatorName and
 * mapCreatorMessage. The model is the working copy, and creatorMission.Map only matches it again
 * after CustomMapDefinition.Capture. System missions come from a stored override first, then
 * built-in storage, then a template built in code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Steps forward or backward through a fixed cycle of seven factory unit types and wraps at
        /// both ends. Example: Soldier is index 6, so direction +1 gives (6 + 1 + 7) % 7 = 0, which
        /// is Mech. Mech with -1 gives (0 - 1 + 7) % 7 = 6, which is Soldier.
        /// </summary>
        private static UnitType ShiftCreatorFactoryUnit(UnitType current, int direction)
        {
            var values = new[]
            {
                UnitType.Mech,
                UnitType.Tank,
                UnitType.Scout,
                UnitType.Artillery,
                UnitType.HQ,
                UnitType.Aircraft,
                UnitType.Soldier
            };
            // A value not in the list starts from index 0, so an unknown unit type with direction
            // +1 yields Tank.
            var index = Array.IndexOf(values, current);
            if (index < 0)
                index = 0;
            // Adding Length keeps the dividend non-negative only while direction is greater than
            // -Length. C#'s % keeps the dividend's sign, so steps of -1, 0 and +1 are the safe
            // range.
            return values[(index + direction + values.Length) % values.Length];
        }

        /// <summary>
        /// Cycles through all six objective logics with the same wrap-around rule as
        /// ShiftCreatorFactoryUnit. It ignores the objective type; ShiftObjectiveLogicForType is
        /// the variant limited to one type.
        /// </summary>
        private static MissionObjectiveLogic ShiftMissionObjectiveLogic(MissionObjectiveLogic current, int direction)
        {
            var values = new[]
            {
                MissionObjectiveLogic.InstantVictory,
                MissionObjectiveLogic.Reach,
                MissionObjectiveLogic.Hold,
                MissionObjectiveLogic.Capture,
                MissionObjectiveLogic.Evacuate,
                MissionObjectiveLogic.Defend
            };
            // An unknown current logic is treated as InstantVictory, the first entry, before the
            // step is applied.
            var index = Array.IndexOf(values, current);
            if (index < 0)
                index = 0;
            return values[(index + direction + values.Length) % values.Length];
        }

        /// <summary>
        /// Cycles through the six objective types in a fixed order and wraps at both ends. Example:
        /// Priority (index 5) with +1 returns to Goal.
        /// </summary>
        private static MissionObjectiveType ShiftMissionObjectiveType(MissionObjectiveType current, int direction)
        {
            var values = new[]
            {
                MissionObjectiveType.Goal,
                MissionObjectiveType.Hold,
                MissionObjectiveType.Rescue,
                MissionObjectiveType.Landing,
                MissionObjectiveType.Support,
                MissionObjectiveType.Priority
            };
            var index = Array.IndexOf(values, current);
            if (index < 0)
                index = 0;
            return values[(index + direction + values.Length) % values.Length];
        }

        /// <summary>
        /// Gives the logic a freshly chosen objective type starts with. Goal, and any unlisted
        /// type, fall to Reach. Each value returned here also appears in that type's list in
        /// ShiftObjectiveLogicForType, so cycling starts from a valid position.
        /// </summary>
        private static MissionObjectiveLogic DefaultObjectiveLogic(MissionObjectiveType type)
        {
            switch (type)
            {
                case MissionObjectiveType.Hold:
                    return MissionObjectiveLogic.Hold;
                case MissionObjectiveType.Rescue:
                    return MissionObjectiveLogic.Reach;
                case MissionObjectiveType.Landing:
                    return MissionObjectiveLogic.Evacuate;
                case MissionObjectiveType.Support:
                    return MissionObjectiveLogic.Defend;
                case MissionObjectiveType.Priority:
                    return MissionObjectiveLogic.Capture;
                default:
                    return MissionObjectiveLogic.Reach;
            }
        }

        /// <summary>
        /// Cycles only through the logics this method allows for the given type. Rescue and any
        /// unlisted type get the one-entry default list, so every step returns Reach.
        /// </summary>
        private static MissionObjectiveLogic ShiftObjectiveLogicForType(MissionObjectiveType type, MissionObjectiveLogic current, int direction)
        {
            MissionObjectiveLogic[] values;
            switch (type)
            {
                case MissionObjectiveType.Goal:
                    values = new[] { MissionObjectiveLogic.Reach, MissionObjectiveLogic.Capture, MissionObjectiveLogic.InstantVictory, MissionObjectiveLogic.Evacuate };
                    break;
                case MissionObjectiveType.Hold:
                    values = new[] { MissionObjectiveLogic.Hold, MissionObjectiveLogic.Defend };
                    break;
                case MissionObjectiveType.Landing:
                    values = new[] { MissionObjectiveLogic.Reach, MissionObjectiveLogic.Evacuate };
                    break;
                case MissionObjectiveType.Support:
                    values = new[] { MissionObjectiveLogic.Reach, MissionObjectiveLogic.Capture, MissionObjectiveLogic.Defend };
                    break;
                case MissionObjectiveType.Priority:
                    values = new[] { MissionObjectiveLogic.Reach, MissionObjectiveLogic.Capture };
                    break;
                default:
                    values = new[] { MissionObjectiveLogic.Reach };
                    break;
            }

            // If the current logic is not allowed for this type, the step starts from the list's
            // first entry. Example: type Hold with current Capture gives index -1, which becomes 0
            // (Hold), and +1 then gives Defend.
            var index = Array.IndexOf(values, current);
            if (index < 0)
                index = 0;
            return values[(index + direction + values.Length) % values.Length];
        }

        /// <summary>
        /// Proposes the next free number for an objective type: one past the highest ObjectiveIndex
        /// already used by that type, and at least 1. Example: existing Hold objectives numbered 1
        /// and 3 give 4. The excluded position is skipped so that a tile being renumbered or
        /// retyped does not count its own index.
        /// </summary>
        private int NextCreatorObjectiveIndex(MissionObjectiveType type, GridPos excluded)
        {
            var next = 1;
            // Settings from every listed position are read, but only those whose type matches
            // count toward the maximum.
            foreach (var position in CreatorObjectivePositions())
            {
                if (position.Equals(excluded))
                    continue;
                var settings = model.GetSpecialSettings(position.Row, position.Col);
                if (settings.ObjectiveType == type)
                    next = Mathf.Max(next, settings.ObjectiveIndex + 1);
            }
            return next;
        }

        /// <summary>
        /// Gives fixed uppercase English labels that are not passed through Localization, unlike
        /// the logic labels below. Goal and any unknown type read "GOAL".
        /// </summary>
        private static string MissionObjectiveTypeLabel(MissionObjectiveType type)
        {
            switch (type)
            {
                case MissionObjectiveType.Hold: return "HOLD";
                case MissionObjectiveType.Rescue: return "RESCUE";
                case MissionObjectiveType.Landing: return "LANDING";
                case MissionObjectiveType.Support: return "SUPPORT";
                case MissionObjectiveType.Priority: return "PRIORITY";
                default: return "GOAL";
            }
        }

        /// <summary>
        /// Maps an objective type to the kind used by the story. Support, Goal and any unlisted
        /// type all map to Priority, so Priority is the only kind that several types share.
        /// </summary>
        private static StoryObjectiveKind StoryObjectiveKindFor(MissionObjectiveType type)
        {
            switch (type)
            {
                case MissionObjectiveType.Hold: return StoryObjectiveKind.Hold;
                case MissionObjectiveType.Rescue: return StoryObjectiveKind.Rescue;
                case MissionObjectiveType.Landing: return StoryObjectiveKind.Landing;
                case MissionObjectiveType.Priority: return StoryObjectiveKind.Priority;
                default: return StoryObjectiveKind.Priority;
            }
        }

        /// <summary>
        /// Returns the localized name of a logic. The German text comes first and the English text
        /// second, as in every Localization.T call in this file. An unknown value falls back to the
        /// Reach label.
        /// </summary>
        private static string MissionObjectiveLogicLabel(MissionObjectiveLogic logic)
        {
            switch (logic)
            {
                case MissionObjectiveLogic.InstantVictory: return Localization.T("SOFORTIGER SIEG", "INSTANT VICTORY");
                case MissionObjectiveLogic.Reach: return Localization.T("ERREICHEN", "REACH");
                case MissionObjectiveLogic.Hold: return Localization.T("HALTEN", "HOLD");
                case MissionObjectiveLogic.Capture: return Localization.T("EINNEHMEN", "CAPTURE");
                case MissionObjectiveLogic.Evacuate: return Localization.T("EVAKUIEREN", "EVACUATE");
                case MissionObjectiveLogic.Defend: return Localization.T("VERTEIDIGEN", "DEFEND");
                default: return Localization.T("ERREICHEN", "REACH");
            }
        }

        /// <summary>
        /// Builds the one-line rule text shown for an objective. Only Hold and Defend include
        /// ObjectiveTurns. Example: Hold with ObjectiveTurns 2 reads "HOLD THE TILE FOR 2
        /// CONSECUTIVE TURNS."
        /// </summary>
        private static string MissionObjectiveLogicDescription(SpecialTileSettings settings)
        {
            switch (settings.ObjectiveLogic)
            {
                case MissionObjectiveLogic.InstantVictory:
                    return Localization.T(
                        "ERLAUBTE EINHEIT ERREICHT DAS FELD: SOFORTIGER MISSIONSERFOLG.",
                        "ALLOWED UNIT REACHES THE TILE: IMMEDIATE MISSION SUCCESS.");
                case MissionObjectiveLogic.Reach:
                    return Localization.T(
                        "ZIEL IST ERFÜLLT, SOBALD EINE ERLAUBTE EINHEIT DAS FELD ERREICHT.",
                        "OBJECTIVE COMPLETES WHEN AN ALLOWED UNIT REACHES THE TILE.");
                case MissionObjectiveLogic.Hold:
                    return Localization.T(
                        $"FELD {settings.ObjectiveTurns} AUFEINANDERFOLGENDE ZÜGE HALTEN.",
                        $"HOLD THE TILE FOR {settings.ObjectiveTurns} CONSECUTIVE TURNS.");
                case MissionObjectiveLogic.Capture:
                    return Localization.T(
                        "FELD EINNEHMEN UND UNTER KONTROLLE BRINGEN.",
                        "CAPTURE THE TILE AND BRING IT UNDER CONTROL.");
                case MissionObjectiveLogic.Evacuate:
                    return Localization.T(
                        "ERLAUBTE EINHEITEN ÜBER DIESES ZIELFELD EVAKUIEREN.",
                        "EVACUATE ALLOWED UNITS THROUGH THIS OBJECTIVE TILE.");
                case MissionObjectiveLogic.Defend:
                    return Localization.T(
                        $"ZIEL {settings.ObjectiveTurns} ZÜGE LANG GEGEN DEN GEGNER VERTEIDIGEN.",
                        $"DEFEND THE OBJECTIVE AGAINST THE ENEMY FOR {settings.ObjectiveTurns} TURNS.");
                // Unknown logics give an empty string, not the Reach text that the label method
                // falls back to.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// True for exactly three special tile types: Factory, Recruitment and LandingZone.
        /// </summary>
        private static bool IsCreatorSpawner(SpecialTileType special)
        {
            return special == SpecialTileType.Factory || special == SpecialTileType.Recruitment || special == SpecialTileType.LandingZone;
        }

        /// <summary>
        /// Opening the confirmation only records what will be deleted. Nothing is removed from
        /// storage until CommitCreatorDelete runs.
        /// </summary>
        private void OpenCreatorDeleteConfirmation()
        {
            // A selection of -1 (nothing selected), or one past the end of the list, leaves the
            // dialog closed.
            if (creatorLibrarySelection < 0 || creatorLibrarySelection >= creatorLibrary.Count)
                return;

            // The pending entry is a snapshot taken now. The commit step works from its Id and
            // DisplayName, not from whatever is selected when the user confirms.
            pendingCreatorDelete = MissionDefinition.Snapshot(creatorLibrary[creatorLibrarySelection]);
            creatorDeleteConfirmationOpen = true;
            PlayUi();
        }

        /// <summary>
        /// A null pending entry, such as after CloseCreatorTransientPopups, makes this a no-op.
        /// </summary>
        private void CommitCreatorDelete()
        {
            if (pendingCreatorDelete == null)
                return;

            // The name is read before pendingCreatorDelete is cleared, because the message at the
            // end still needs it.
            var deletedName = pendingCreatorDelete.DisplayName;
            // The standard map also has an override in CustomMapStorage, which must be removed
            // along with the mission entries.
            if (pendingCreatorDelete.Id == "system.standard-map")
                CustomMapStorage.DeleteStandardOverride();
            // The id is removed from built-in and library storage in turn, so one delete clears
            // whichever copies exist.
            BuiltInMissionStorage.DeleteForBuild(pendingCreatorDelete.Id);
            MissionLibraryStorage.Delete(pendingCreatorDelete.Id);
            creatorDeleteConfirmationOpen = false;
            pendingCreatorDelete = null;
            // The library is reopened after the storage calls so that it lists what remains. The
            // message is set after this call.
            OpenCreatorLibrary();
            mapCreatorMessage = Localization.T(deletedName + " gelöscht", deletedName + " deleted");
        }

        /// <summary>
        /// Turns a click point into a character index in the story text. The click is shifted by
        /// fixed offsets, then the current scroll is added, so it is measured in the same space as
        /// the Rect given to GetCursorStringIndex.
        /// </summary>
        private void SetCreatorStoryCursorFromPoint(Vector2 point)
        {
            var text = GetCreatorText(creatorTextField);
            // Word wrap, padding and alignment change where each line breaks, and so which
            // character a given point falls on. The style is copied from storyBodyStyle with these
            // settings changed.
            var style = new GUIStyle(storyBodyStyle)
            {
                alignment = TextAnchor.UpperLeft,
                wordWrap = true,
                richText = false,
                padding = new RectOffset(14, 14, 12, 12)
            };

            var localPoint = new Vector2(
                point.x - 108f + creatorStoryScroll.x,
                point.y - 151f + creatorStoryScroll.y);
            // Clamping to 0..text.Length keeps the cursor a valid position for the string Insert
            // used by InsertCreatorCharacter.
            creatorTextCursor = Mathf.Clamp(
                style.GetCursorStringIndex(new Rect(0f, 0f, 1038f, 20000f), new GUIContent(text), localPoint),
                0,
                text.Length);
            // -1 clears any selection, so a click only moves the caret.
            creatorTextSelectionAnchor = -1;
        }

        /// <summary>
        /// Same hit test as SetCreatorStoryCursorFromPoint, but for the text editor. It uses that
        /// editor's own offsets, scroll, style and 878-wide layout rect.
        /// </summary>
        private void SetCreatorTextEditorCursorFromPoint(Vector2 point)
        {
            var text = GetCreatorText(creatorTextField);
            var style = CreatorTextEditorStyle();
            var localPoint = new Vector2(
                point.x - 188f + creatorTextEditorScroll.x,
                point.y - 183f + creatorTextEditorScroll.y);
            creatorTextCursor = Mathf.Clamp(
                style.GetCursorStringIndex(new Rect(0f, 0f, 878f, 20000f), new GUIContent(text), localPoint),
                0,
                text.Length);
            creatorTextSelectionAnchor = -1;
        }

        /// <summary>
        /// Loads the highlighted library entry into the editor. An out-of-range selection returns
        /// before any popup is closed.
        /// </summary>
        private void LoadCreatorLibrarySelection()
        {
            if (creatorLibrarySelection < 0 || creatorLibrarySelection >= creatorLibrary.Count)
                return;
            CloseCreatorTransientPopups();

            var selected = creatorLibrary[creatorLibrarySelection];
            // The editor works on a snapshot, so the creatorLibrary entry is not the object being
            // edited.
            creatorMission = MissionDefinition.Snapshot(selected);
            // A chapter of 0 or below counts as the standard map even when its Id differs.
            // SaveCreatorMap later forces such a mission back to the standard-map id with chapter
            // 0 and mission 0.
            creatorEditingStandardMap = selected.Id == "system.standard-map"
                || selected.Chapter <= 0;
            creatorMission.Map.ApplyTo(model, 4);
            // The chapter 1, mission 1 id gets its fixed objectives and markers added to any free
            // tiles after the map is applied.
            if (creatorMission.Id == "system.chapter-1.mission-1")
                EnsureChapterOneEditorSpecials();
            ResetMapCreatorView();
            mapCreatorName = creatorMission.Name;
            creatorLibraryOpen = false;
            // The message uses the same chapter test as the standard-map flag above.
            mapCreatorMessage = creatorMission.Chapter <= 0
                ? Localization.T("Standardkarte zum Bearbeiten geladen", "Standard map loaded for editing")
                : Localization.T("Mission zum Bearbeiten geladen", "Mission loaded for editing");
            PlayUi();
        }

        /// <summary>
        /// The new mission stays in the current chapter, or chapter 1 when none or the standard map is loaded, and
        /// takes one past the highest mission number in that chapter. Example: missions 1 and 4 in
        /// chapter 2 give mission 5.
        /// </summary>
        private void CreateBlankCreatorMission()
        {
            // A chapter of 0 or below, such as the standard map's 0, is raised to 1.
            var chapter = Mathf.Max(1, creatorMission?.Chapter ?? 1);
            var nextMission = 1;
            foreach (var definition in creatorLibrary)
            {
                if (definition.Chapter == chapter)
                    nextMission = Mathf.Max(nextMission, definition.Mission + 1);
            }

            // The model is reset to a blank 8 by 7 map before Capture, so the new mission's map is
            // that empty grid.
            model.NewCustomMap(8, 7);
            ResetMapCreatorView();
            mapCreatorName = Localization.T("Neue Mission", "New Mission");
            creatorMission = MissionDefinition.Create(chapter, nextMission, mapCreatorName, CustomMapDefinition.Capture(model, mapCreatorName));
            creatorEditingStandardMap = false;
            creatorLibraryOpen = false;
            mapCreatorTab = MapCreatorTab.Mission;
            mapCreatorMessage = Localization.T(
                $"Kapitel {chapter}, Mission {nextMission} erstellt",
                $"Chapter {chapter}, Mission {nextMission} created");
            PlayUi();
        }

        /// <summary>
        /// combinedIndex counts the custom (non-enemy) characters first and then the enemy ones.
        /// Example: with 3 custom characters, index 4 is enemy catalog entry 1, and index 2 is
        /// custom entry 2.
        /// </summary>
        private void InsertCreatorCharacter(int combinedIndex)
        {
            var customCount = CharacterCount(false);
            var isEnemy = combinedIndex >= customCount;
            var catalogIndex = isEnemy ? combinedIndex - customCount : combinedIndex;
            var reference = new MissionCharacterReference { IsEnemy = isEnemy, CatalogIndex = catalogIndex };

            var text = GetCreatorText(creatorTextField);
            // The cursor is clamped again here because the text may have changed since the cursor
            // was last set.
            creatorTextCursor = Mathf.Clamp(creatorTextCursor, 0, text.Length);
            SetCreatorText(creatorTextField, text.Insert(creatorTextCursor, reference.Token));
            // Moving the cursor past the inserted token means the next insert follows it instead
            // of landing inside it.
            creatorTextCursor += reference.Token.Length;

            // The mission keeps one reference per side and catalog index. Inserting the same
            // character twice adds a second token to the text but no duplicate to Characters.
            if (creatorMission.Characters.Find(item => item.IsEnemy == isEnemy && item.CatalogIndex == catalogIndex) == null)
                creatorMission.Characters.Add(reference);

            creatorCharacterLibraryOpen = false;
            mapCreatorMessage = Localization.T("Charakterreferenz eingefügt", "Character reference inserted");
        }

        /// <summary>
        /// Builds the fallback standard map from a fresh model set up by NewGame, with id
        /// "system.standard-map" and chapter and mission 0. The definition's Name is localized, but
        /// the captured map is always named "Standard Map".
        /// </summary>
        private MissionDefinition BuildStandardTemplate()
        {
            var standard = new ArchBattleModel();
            standard.NewGame(false, null);
            return new MissionDefinition
            {
                Id = "system.standard-map",
                Chapter = 0,
                Mission = 0,
                Name = Localization.T("Standardkarte", "Standard Map"),
                Map = CustomMapDefinition.Capture(standard, "Standard Map")
            };
        }

        /// <summary>
        /// Looks for a stored system override first, then the built-in copy. A result whose Map is
        /// null is rejected, so a definition without a map falls through to the next source.
        /// </summary>
        private static bool TryResolveSystemMission(string id, out MissionDefinition definition)
        {
            if (MissionLibraryStorage.TryLoadSystemOverride(id, out definition)
                && definition.Map != null)
                return true;

            return BuiltInMissionStorage.TryLoad(id, out definition) && definition.Map != null;
        }

        /// <summary>
        /// The fallback is an argument, so callers build it before the call even when a stored
        /// definition is found and the fallback goes unused.
        /// </summary>
        private static MissionDefinition ResolveSystemTemplate(string id, MissionDefinition fallback)
        {
            return TryResolveSystemMission(id, out var definition)
                ? definition
                : fallback;
        }

        /// <summary>
        /// Builds the chapter 1, mission 1 definition by starting ChapterOneMission on a throwaway
        /// model and copying its layout into tiles.
        /// </summary>
        private MissionDefinition BuildChapterOneTemplate()
        {
            var missionModel = new ArchBattleModel();
            var mission = new ChapterOneMission();
            mission.Start(missionModel);
            for (var row = 0; row < missionModel.Rows; row++)
            {
                for (var col = 0; col < missionModel.Columns; col++)
                {
                    var position = new GridPos(row, col);
                    // Landing zones win over Arc tiles, and both win over industrial ground.
                    // Industrial floor is only painted where base terrain is 0.
                    if (mission.IsLandingZone(position))
                        missionModel.Specials[row, col] = SpecialTileType.LandingZone;
                    else if (mission.IsArcTile(position))
                        missionModel.Specials[row, col] = SpecialTileType.ArcObjective;
                    else if (mission.IsIndustrial(position)
                        && missionModel.Terrain[row, col] == 0)
                    {
                        missionModel.TerrainTiles[row, col] = "asterion-industrial-floor";
                    }
                }
            }

            // Nine objectives: three optional Holds of 2 turns, three optional Priority Captures
            // of 1 turn, one required Rescue Reach, and two required Goal Evacuates of 4 turns.
            // EnsureChapterOneEditorSpecials and ConfigureChapterOneObjectives use the same list.
            SetMissionObjective(missionModel, ChapterOneMission.NorthWall, MissionObjectiveType.Hold, 1, MissionObjectiveLogic.Hold, 2, false);
            SetMissionObjective(missionModel, ChapterOneMission.EnergyPlant, MissionObjectiveType.Hold, 2, MissionObjectiveLogic.Hold, 2, false);
            SetMissionObjective(missionModel, ChapterOneMission.EvacuationBridge, MissionObjectiveType.Hold, 3, MissionObjectiveLogic.Hold, 2, false);
            SetMissionObjective(missionModel, ChapterOneMission.SupplyPoint, MissionObjectiveType.Priority, 1, MissionObjectiveLogic.Capture, 1, false);
            SetMissionObjective(missionModel, ChapterOneMission.ArtilleryHill, MissionObjectiveType.Priority, 2, MissionObjectiveLogic.Capture, 1, false);
            SetMissionObjective(missionModel, ChapterOneMission.Refinery, MissionObjectiveType.Priority, 3, MissionObjectiveLogic.Capture, 1, false);
            SetMissionObjective(missionModel, ChapterOneMission.RescuePoint, MissionObjectiveType.Rescue, 1, MissionObjectiveLogic.Reach, 1, true);
            SetMissionObjective(missionModel, ChapterOneMission.WestGate, MissionObjectiveType.Goal, 1, MissionObjectiveLogic.Evacuate, 4, true);
            SetMissionObjective(missionModel, ChapterOneMission.FreightYard, MissionObjectiveType.Goal, 2, MissionObjectiveLogic.Evacuate, 4, true);

            // The map is captured before mission.Stop(). The status texts further down are read
            // from mission after Stop.
            var map = CustomMapDefinition.Capture(missionModel, "Asterion Line");
            mission.Stop();
            return new MissionDefinition
            {
                Id = "system.chapter-1.mission-1",
                Chapter = 1,
                Mission = 1,
                Name = Localization.T("Zeit gewinnen", "Buying Time"),
                TitleGerman = "Der Fall von Asterion",
                TitleEnglish = "The Fall of Asterion",
                BriefingGerman = "Asterion wird vom Dominion überrannt. Stabilisiere die Verteidigung und sichere den Rückzug.",
                BriefingEnglish = "The Dominion is overrunning Asterion. Stabilise the defence and secure the withdrawal.",
                ObjectivesGerman = "Sektor Lumen retten; zwei Verteidigungsstellungen halten; vier Einheiten evakuieren.",
                ObjectivesEnglish = "Rescue Sector Lumen; hold two defensive positions; evacuate four units.",
                StatusGerman = mission.StatusGerman,
                StatusEnglish = mission.StatusEnglish,
                TriggerNotes = "Q1 rescue; hold H1/H2/H3 for 2 rounds; evacuate 4 units at R1/R2; landing waves L1-L3; Arc discovery starts countdown.",
                ChapterStoryGerman = GermanChapterOneText.Replace("{COMMANDER}", "{ALLY:0}"),
                ChapterStoryEnglish = EnglishChapterOneText.Replace("{COMMANDER}", "{ALLY:0}"),
                StoryGerman = "<size=25><b>Mission 1 · Zeit gewinnen</b></size>\n\n{ALLY:0} erreicht Asterion während Dravens Angriff. Rette die Eingeschlossenen in Sektor Lumen, stabilisiere mindestens zwei Verteidigungsstellungen und evakuiere vier Einheiten, bevor das Dominion den Arc-Komplex birgt.\n\nGegnerischer Befehlshaber: {ENEMY:1}.",
                StoryEnglish = "<size=25><b>Mission 1 · Buying Time</b></size>\n\n{ALLY:0} reaches Asterion during Draven's assault. Rescue the trapped forces in Sector Lumen, stabilise at least two defensive positions, and evacuate four units before the Dominion recovers the Arc complex.\n\nEnemy commander: {ENEMY:1}.",
                Characters = new List<MissionCharacterReference>
                {
                    new MissionCharacterReference { IsEnemy = false, CatalogIndex = 0 },
                    new MissionCharacterReference { IsEnemy = true, CatalogIndex = 1 }
                },
                Map = map
            };
        }

        /// <summary>
        /// Resizes by capturing the current model, changing only Rows and Columns, and applying the
        /// definition back. Each side is clamped to 4..24. Example: a request for 30 by 2 becomes
        /// 24 by 4.
        /// </summary>
        private void ResizeCreatorMap(int rows, int columns)
        {
            var definition = CustomMapDefinition.Capture(model, mapCreatorName);
            definition.Rows = Mathf.Clamp(rows, 4, 24);
            definition.Columns = Mathf.Clamp(columns, 4, 24);
            definition.ApplyTo(model, 4);
            ResetMapCreatorView();
            mapCreatorMessage = Localization.T("Kartengröße geändert", "Map resized");
        }

        private void LoadStandardIntoCreator()
        {
            // Leaving any quick match test mode first means the standard map is edited as a normal
            // creator session.
            creatingAdminQuickMatchTest = false;
            CloseCreatorTransientPopups();
            chapterOneMission.Stop();
            // Uses the stored or built-in standard map when one exists. Otherwise it uses the
            // template built from a new game.
            var template = ResolveSystemTemplate("system.standard-map", BuildStandardTemplate());
            creatorMission = MissionDefinition.Snapshot(template);
            // This flag makes SaveCreatorMap write under the standard-map id with chapter and
            // mission 0.
            creatorEditingStandardMap = true;
            creatorMission.Map.ApplyTo(model, 4);
            ResetMapCreatorView();
            mapCreatorName = creatorMission.Name;
            mapCreatorMessage = Localization.T("Standardkarte zum Bearbeiten geladen", "Standard map loaded for editing");
        }

        /// <summary>
        /// Sets up a blank 3 by 3 map with the unit tool selected and switches straight to the map
        /// creator screen. It does not return to the library.
        /// </summary>
        private void OpenAdminQuickMatchTestCreator()
        {
            CloseCreatorTransientPopups();
            chapterOneMission.Stop();
            creatingAdminQuickMatchTest = true;
            // Any map left from an earlier test is dropped, so only what is placed in this session
            // counts.
            pendingAdminQuickMatchTestMap = null;
            model.NewCustomMap(3, 3);
            ResetMapCreatorView();
            mapCreatorName = "Quick Match Test 3x3";
            // The placeholder mission is created so that code which expects creatorMission has
            // one. It is chapter 1, mission 1.
            creatorMission = MissionDefinition.Create(1, 1, mapCreatorName, CustomMapDefinition.Capture(model, mapCreatorName));
            creatorEditingStandardMap = false;
            mapCreatorTab = MapCreatorTab.Map;
            mapCreatorTool = MapCreatorTool.Unit;
            mapCreatorMessage = Localization.T("HQ und Einheiten für beide Spieler platzieren", "Place HQs and units for both players");
            screen = ScreenMode.MapCreator;
        }

        /// <summary>
        /// Clears the local test state and resets the online manager's test map to an empty string
        /// before a normal quick match starts. The null-conditional calls let this run when
        /// onlineManager is null.
        /// </summary>
        private void JoinAdminQuickMatchTest()
        {
            creatingAdminQuickMatchTest = false;
            pendingAdminQuickMatchTestMap = null;
            onlineManager?.SetAdminQuickMatchTestMap(string.Empty);
            screen = ScreenMode.Menu;
            onlinePopupOpen = true;
            onlineJoinCodeFocused = false;
            onlineManager?.StartQuickMatch();
            PlayUi();
        }

        /// <summary>
        /// Loads chapter 1, mission 1 with a fixed repair order: apply the map, convert old
        /// Industrial specials to floor tiles, then add the fixed objectives and markers.
        /// </summary>
        private void LoadChapterOneIntoCreator()
        {
            CloseCreatorTransientPopups();
            var template = ResolveSystemTemplate("system.chapter-1.mission-1", BuildChapterOneTemplate());
            creatorMission = MissionDefinition.Snapshot(template);
            creatorEditingStandardMap = false;
            creatorMission.Map.ApplyTo(model, 4);
            // Conversion runs before EnsureChapterOneEditorSpecials, so converted tiles are
            // already None when the objectives are checked.
            ConvertLegacyChapterOneIndustrialTiles();
            EnsureChapterOneEditorSpecials();
            ResetMapCreatorView();
            mapCreatorName = creatorMission.Name;
            mapCreatorMessage = Localization.T("Kapitel 1 / Mission 1 bearbeitbar geladen", "Chapter 1 / Mission 1 loaded for editing");
        }
        /// <summary>
        /// Closes every creator popup and drops both pending save and delete snapshots. This stops
        /// a confirmation from acting on a mission that has since been replaced.
        /// </summary>
        private void CloseCreatorTransientPopups()
        {
            creatorSpecialSettingsOpen = false;
            creatorOfficerSettingsOpen = false;
            creatorOfficerLibraryOpen = false;
            creatorLibraryOpen = false;
            creatorCharacterLibraryOpen = false;
            creatorTextEditorOpen = false;
            creatorStoryEditorOpen = false;
            creatorSaveConfirmationOpen = false;
            creatorDeleteConfirmationOpen = false;
            creatorObjectiveSummaryOpen = false;
            pendingCreatorSave = null;
            pendingCreatorDelete = null;
            mapCreatorPainting = false;
            // -1 means no cell has been painted yet, so the next paint stroke starts fresh.
            mapCreatorLastPaintedCell = -1;
        }
        /// <summary>
        /// Restores the chapter 1 layout without overwriting edits. Objectives are added only to
        /// tiles that are free or already a goal, and markers are placed only when none exist.
        /// </summary>
        private void EnsureChapterOneEditorSpecials()
        {
            EnsureChapterOneObjective(ChapterOneMission.NorthWall, MissionObjectiveType.Hold, 1, MissionObjectiveLogic.Hold, 2, false);
            EnsureChapterOneObjective(ChapterOneMission.EnergyPlant, MissionObjectiveType.Hold, 2, MissionObjectiveLogic.Hold, 2, false);
            EnsureChapterOneObjective(ChapterOneMission.EvacuationBridge, MissionObjectiveType.Hold, 3, MissionObjectiveLogic.Hold, 2, false);
            EnsureChapterOneObjective(ChapterOneMission.SupplyPoint, MissionObjectiveType.Priority, 1, MissionObjectiveLogic.Capture, 1, false);
            EnsureChapterOneObjective(ChapterOneMission.ArtilleryHill, MissionObjectiveType.Priority, 2, MissionObjectiveLogic.Capture, 1, false);
            EnsureChapterOneObjective(ChapterOneMission.Refinery, MissionObjectiveType.Priority, 3, MissionObjectiveLogic.Capture, 1, false);
            EnsureChapterOneObjective(ChapterOneMission.RescuePoint, MissionObjectiveType.Rescue, 1, MissionObjectiveLogic.Reach, 1, true);
            EnsureChapterOneObjective(ChapterOneMission.WestGate, MissionObjectiveType.Goal, 1, MissionObjectiveLogic.Evacuate, 4, true);
            EnsureChapterOneObjective(ChapterOneMission.FreightYard, MissionObjectiveType.Goal, 2, MissionObjectiveLogic.Evacuate, 4, true);

            // If even one landing zone or Arc marker remains at the four fixed positions, all four
            // are left alone, so a partly edited layout is not refilled.
            var hasTemplateMarkers = false;
            foreach (var position in new[]
            {
                ChapterOneMission.LandingOne,
                ChapterOneMission.LandingTwo,
                ChapterOneMission.LandingThree,
                ChapterOneMission.ArcMine
            })
            {
                if (!model.IsInside(position))
                    continue;
                var special = model.Specials[position.Row, position.Col];
                if (special == SpecialTileType.LandingZone || special == SpecialTileType.ArcObjective)
                {
                    hasTemplateMarkers = true;
                    break;
                }
            }
            if (!hasTemplateMarkers)
            {
                foreach (var position in new[]
                {
                    ChapterOneMission.LandingOne,
                    ChapterOneMission.LandingTwo,
                    ChapterOneMission.LandingThree,
                    ChapterOneMission.ArcMine
                })
                {
                    if (!model.IsInside(position))
                        continue;

                    var landing = position.Equals(ChapterOneMission.LandingOne)
                        || position.Equals(ChapterOneMission.LandingTwo)
                        || position.Equals(ChapterOneMission.LandingThree);
                    // The three landing positions get LandingZone with Player2 access. ArcMine
                    // gets ArcObjective with Player1 access. Each gets a new settings object, so
                    // any settings already on the tile are replaced.
                    model.Specials[position.Row, position.Col] =
                        landing ? SpecialTileType.LandingZone : SpecialTileType.ArcObjective;
                    model.SpecialSettings[position.Row, position.Col] = new SpecialTileSettings
                    {
                        Access = landing ? SpecialFactionAccess.Player2 : SpecialFactionAccess.Player1
                    };
                }
            }
            // The model has been changed directly, so creatorMission.Map is captured again to keep
            // the mission in step with it. creatorMission must be non-null here.
            creatorMission.Map = CustomMapDefinition.Capture(model, creatorMission.Name);
        }

        /// <summary>
        /// Replaces every Industrial special on the map with no special and clears its settings.
        /// </summary>
        private void ConvertLegacyChapterOneIndustrialTiles()
        {
            for (var row = 0; row < model.Rows; row++)
            {
                for (var column = 0; column < model.Columns; column++)
                {
                    if (model.Specials[row, column] != SpecialTileType.Industrial)
                        continue;

                    model.Specials[row, column] = SpecialTileType.None;
                    model.SpecialSettings[row, column] = null;
                    // The floor tile is only added on base terrain 0 with no tile already set, so
                    // custom tiles are kept.
                    if (model.Terrain[row, column] == 0
                        && string.IsNullOrEmpty(model.TerrainTiles[row, column]))
                    {
                        model.TerrainTiles[row, column] = "asterion-industrial-floor";
                    }
                }
            }
        }

        /// <summary>
        /// Unlike SetMissionObjective, this leaves any tile that holds another special alone, as
        /// well as any tile already marked as an objective. That keeps settings edited in the
        /// creator.
        /// </summary>
        private void EnsureChapterOneObjective(GridPos position, MissionObjectiveType type, int index, MissionObjectiveLogic logic, int turns, bool required)
        {
            if (!model.IsInside(position))
                return;
            var special = model.Specials[position.Row, position.Col];
            if (special != SpecialTileType.None
                && special != SpecialTileType.Industrial
                && special != SpecialTileType.VictoryGoal)
                return;

            // The tile is set to VictoryGoal before the objective check. Because of that, an
            // Industrial tile that already carries objective settings is still converted.
            model.Specials[position.Row, position.Col] = SpecialTileType.VictoryGoal;
            var settings = model.GetSpecialSettings(position.Row, position.Col);
            if (settings.IsMissionObjective)
                return;
            settings.Access = SpecialFactionAccess.Player1;
            settings.IsMissionObjective = true;
            settings.ObjectiveType = type;
            // Index and turn counts are raised to at least 1. Example: index 0 with turns 0 is
            // stored as index 1 with turns 1.
            settings.ObjectiveIndex = Mathf.Max(1, index);
            settings.ObjectiveLogic = logic;
            settings.ObjectiveTurns = Mathf.Max(1, turns);
            settings.ObjectiveRequired = required;
        }

        /// <summary>
        /// Always overwrites the tile with a Player1 VictoryGoal objective, whatever was there. The
        /// only case skipped is a position outside the target model.
        /// </summary>
        private static void SetMissionObjective(ArchBattleModel targetModel, GridPos position, MissionObjectiveType type, int index, MissionObjectiveLogic logic, int turns, bool required)
        {
            if (!targetModel.IsInside(position))
                return;
            targetModel.Specials[position.Row, position.Col] = SpecialTileType.VictoryGoal;
            var settings = targetModel.GetSpecialSettings(position.Row, position.Col);
            settings.Access = SpecialFactionAccess.Player1;
            settings.IsMissionObjective = true;
            settings.ObjectiveType = type;
            settings.ObjectiveIndex = Mathf.Max(1, index);
            settings.ObjectiveLogic = logic;
            settings.ObjectiveTurns = Mathf.Max(1, turns);
            settings.ObjectiveRequired = required;
        }

        /// <summary>
        /// Writes the same nine chapter 1 objectives as BuildChapterOneTemplate into any model,
        /// overwriting those tiles.
        /// </summary>
        private static void ConfigureChapterOneObjectives(ArchBattleModel targetModel)
        {
            SetMissionObjective(targetModel, ChapterOneMission.NorthWall, MissionObjectiveType.Hold, 1, MissionObjectiveLogic.Hold, 2, false);
            SetMissionObjective(targetModel, ChapterOneMission.EnergyPlant, MissionObjectiveType.Hold, 2, MissionObjectiveLogic.Hold, 2, false);
            SetMissionObjective(targetModel, ChapterOneMission.EvacuationBridge, MissionObjectiveType.Hold, 3, MissionObjectiveLogic.Hold, 2, false);
            SetMissionObjective(targetModel, ChapterOneMission.SupplyPoint, MissionObjectiveType.Priority, 1, MissionObjectiveLogic.Capture, 1, false);
            SetMissionObjective(targetModel, ChapterOneMission.ArtilleryHill, MissionObjectiveType.Priority, 2, MissionObjectiveLogic.Capture, 1, false);
            SetMissionObjective(targetModel, ChapterOneMission.Refinery, MissionObjectiveType.Priority, 3, MissionObjectiveLogic.Capture, 1, false);
            SetMissionObjective(targetModel, ChapterOneMission.RescuePoint, MissionObjectiveType.Rescue, 1, MissionObjectiveLogic.Reach, 1, true);
            SetMissionObjective(targetModel, ChapterOneMission.WestGate, MissionObjectiveType.Goal, 1, MissionObjectiveLogic.Evacuate, 4, true);
            SetMissionObjective(targetModel, ChapterOneMission.FreightYard, MissionObjectiveType.Goal, 2, MissionObjectiveLogic.Evacuate, 4, true);
        }

        /// <summary>
        /// Keeps the current dimensions but blanks the map, and starts a new chapter 1, mission 1
        /// definition that is not tied to the standard map.
        /// </summary>
        private void ClearCreatorMap()
        {
            model.NewCustomMap(model.Rows, model.Columns);
            ResetMapCreatorView();
            mapCreatorName = Localization.T("Neue Karte", "New Map");
            creatorMission = MissionDefinition.Create(1, 1, mapCreatorName, CustomMapDefinition.Capture(model, mapCreatorName));
            creatorEditingStandardMap = false;
            mapCreatorMessage = Localization.T("Leere Karte erstellt", "Blank map created");
        }

        /// <summary>
        /// Prepares a save. Overwriting a system definition, or a library entry with the same id,
        /// waits for confirmation. Anything else is committed at once.
        /// </summary>
        private void SaveCreatorMap()
        {
            EnsureCreatorMission();
            // A blank or whitespace name falls back to the localized "Untitled Mission", and other
            // names are trimmed.
            creatorMission.Name = string.IsNullOrWhiteSpace(mapCreatorName)
                ? Localization.T("Unbenannte Mission", "Untitled Mission")
                : mapCreatorName.Trim();
            // The map is captured from the model, so unsaved edits on the grid are what gets
            // saved.
            creatorMission.Map = CustomMapDefinition.Capture(model, creatorMission.Name);
            if (creatorEditingStandardMap)
            {
                creatorMission.Id = "system.standard-map";
                creatorMission.Chapter = 0;
                creatorMission.Mission = 0;
            }
            // The pending copy is a snapshot, so later edits in the creator do not change what the
            // confirmation writes.
            pendingCreatorSave = MissionDefinition.Snapshot(creatorMission);
            if (pendingCreatorSave.IsSystemDefinition
                || MissionLibraryStorage.LoadAll().Exists(item => item.Id == pendingCreatorSave.Id))
            {
                creatorSaveConfirmationOpen = true;
                PlayUi();
                return;
            }

            CommitCreatorSave(false);
        }
    }
}
