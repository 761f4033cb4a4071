/*
 * Handles the map creator's tile editing and its text editing. ApplyMapCreatorTool writes the
 * active tool's choice into the model's per-cell grids. All mission and officer texts share one
 * cursor and one selection anchor, where -1 means no selection. They are read and written through
 * GetCreatorText and SetCreatorText, which first create creatorMission if it is missing.
 * OnCreatorTextInput passes each typed character to whichever popup or screen has focus before it
 * falls back to the creator. UpdateCreatorKeyboard reads the current frame's key presses for
 * navigation, clipboard, deletion, Enter and Escape, and mirrors the touch keyboard into the
 * focused field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Marks the cell as selected, then branches on mapCreatorTool. Select and SpecialConfig
        /// return early without the "updated" message, while every other tool ends at the shared
        /// message below. Row and column are zero-based and the messages show them one-based, so
        /// row 0, column 2 reads "1/3".
        /// </summary>
        void ApplyMapCreatorTool(int row, int column, bool playFeedback)
        {
            mapCreatorSelectedTile = new GridPos(row, column);
            mapCreatorHasSelectedTile = true;
            if (mapCreatorTool == MapCreatorTool.Select)
            {
                // The select tool clears mapCreatorPainting, so no paint state carries on past a
                // selection click.
                mapCreatorPainting = false;
                mapCreatorMessage = Localization.T($"Tile {row + 1}/{column + 1} markiert · R = Drehen", $"Tile {row + 1}/{column + 1} selected · R = Rotate");
                if (playFeedback) PlayUi();
                return;
            }
            if (mapCreatorTool == MapCreatorTool.Terrain)
            {
                model.Terrain[row, column] = mapCreatorTerrain;
                model.TerrainTiles[row, column] = mapCreatorTerrainTile;
                // New terrain starts unrotated, so it does not inherit the rotation of the tile it
                // replaces.
                model.TerrainTileRotations[row, column] = 0;
                // Water removes any unit on the cell. The Unit branch does the reverse and clears
                // water, so the two tools never leave a unit standing on water.
                if (mapCreatorTerrain == TerrainType.Water) model.Board[row, column] = null;
            }
            else if (mapCreatorTool == MapCreatorTool.Special)
            {
                // Settings are rebuilt only when the special type changes, so repainting the same
                // special keeps any settings already configured for that cell.
                if (model.Specials[row, column] != mapCreatorSpecial)
                {
                    // FactoryUnit takes the currently chosen unit for every special type, not just
                    // factories.
                    var settings = new SpecialTileSettings { FactoryUnit = mapCreatorUnit };
                    // Owner-bound specials take their access from mapCreatorOwner. P1 maps to
                    // Player1 and any other owner maps to Player2.
                    if (mapCreatorSpecial == SpecialTileType.Factory || mapCreatorSpecial == SpecialTileType.Recruitment || mapCreatorSpecial == SpecialTileType.LandingZone)
                        settings.Access = mapCreatorOwner == Player.P1 ? SpecialFactionAccess.Player1 : SpecialFactionAccess.Player2;
                    // A new supply crate is limited to one use.
                    if (mapCreatorSpecial == SpecialTileType.SupplyCrate) settings.UsageLimit = 1;
                    if (mapCreatorSpecial == SpecialTileType.VictoryGoal)
                    {
                        settings.IsMissionObjective = true;
                        settings.Access = mapCreatorOwner == Player.P1 ? SpecialFactionAccess.Player1 : SpecialFactionAccess.Player2;
                        settings.ObjectiveType = MissionObjectiveType.Goal;
                        // The goal index comes from NextCreatorObjectiveIndex, which is given the
                        // Goal type and this cell's position.
                        settings.ObjectiveIndex = NextCreatorObjectiveIndex(MissionObjectiveType.Goal, new GridPos(row, column));
                        settings.ObjectiveLogic = MissionObjectiveLogic.Reach;
                    }
                    model.SpecialSettings[row, column] = settings;
                }
                // The special type is written even when it is unchanged, which leaves the existing
                // settings in place.
                model.Specials[row, column] = mapCreatorSpecial;
            }
            else if (mapCreatorTool == MapCreatorTool.SpecialConfig)
            {
                // On a cell that holds an officer, the officer settings panel wins over any
                // special on the same cell. Text focus and painting are dropped before the panel
                // opens.
                if (model.Board[row, column]?.IsOfficer == true)
                {
                    creatorOfficerSettingsCell = new GridPos(row, column);
                    creatorOfficerSettingsOpen = true;
                    creatorTextField = CreatorTextField.None;
                    mapCreatorPainting = false;
                    // The last-painted marker is reset to -1 together with the painting flag.
                    mapCreatorLastPaintedCell = -1;
                    if (playFeedback) PlayUi();
                    return;
                }
                // Without an officer, only cells that carry a special can be configured. Any other
                // cell just gets an explanatory message.
                if (model.Specials[row, column] == SpecialTileType.None)
                {
                    mapCreatorMessage = Localization.T(
                        "Dieses Feld enthält kein konfigurierbares Special oder einen Offizier",
                        "This tile contains no configurable special or officer");
                    if (playFeedback) PlayUi();
                    return;
                }
                creatorSpecialSettingsCell = new GridPos(row, column);
                SpecialTileSettings settings = model.GetSpecialSettings(row, column);
                // Spawner specials are not left open to both factions. An access of Both is
                // narrowed to Player1 on the settings object returned by GetSpecialSettings before
                // the panel opens.
                if (IsCreatorSpawner(model.Specials[row, column]) &&
                    settings.Access == SpecialFactionAccess.Both)
                    settings.Access = SpecialFactionAccess.Player1;
                creatorSpecialSettingsOpen = true;
                mapCreatorPainting = false;
                mapCreatorLastPaintedCell = -1;
                if (playFeedback) PlayUi();
                return;
            }
            else if (mapCreatorTool == MapCreatorTool.Boost)
            {
                // The boost replaces whatever boost the cell had, including with BoostType.None.
                model.Boosts[row, column] = mapCreatorBoost;
            }
            else if (mapCreatorTool == MapCreatorTool.Unit)
            {
                // Placing a unit on water first turns the cell into plain terrain with no tile and
                // no rotation.
                if (model.Terrain[row, column] == TerrainType.Water)
                {
                    model.Terrain[row, column] = TerrainType.None;
                    model.TerrainTiles[row, column] = string.Empty;
                    model.TerrainTileRotations[row, column] = 0;
                }
                UnitState unit = new UnitState(mapCreatorOwner, mapCreatorUnit);
                // An officer is attached only when mapCreatorOfficerId is non-empty.
                if (!string.IsNullOrEmpty(mapCreatorOfficerId)) unit.ApplyOfficer(OfficerCatalog.Create(mapCreatorOfficerId));
                model.Board[row, column] = unit;
            }
            else
            {
                // Any tool not handled above erases every layer of the cell: terrain, tile,
                // rotation, boost, special, special settings and unit.
                model.Terrain[row, column] = TerrainType.None;
                model.TerrainTiles[row, column] = string.Empty;
                model.TerrainTileRotations[row, column] = 0;
                model.Boosts[row, column] = BoostType.None;
                model.Specials[row, column] = SpecialTileType.None;
                model.SpecialSettings[row, column] = null;
                model.Board[row, column] = null;
            }
            mapCreatorMessage = Localization.T($"Feld {row + 1}/{column + 1} geändert", $"Cell {row + 1}/{column + 1} updated");
            if (playFeedback) PlayUi();
        }

        /// <summary>
        /// Creates creatorMission only when it is null, built from the map name and a snapshot of
        /// the current model. Every text getter and setter calls this first, so creatorMission is
        /// never null inside them.
        /// </summary>
        void EnsureCreatorMission()
        {
            if (creatorMission == null)
                creatorMission = MissionDefinition.Create(1, 1, mapCreatorName, CustomMapDefinition.Capture(model, mapCreatorName));
        }

        /// <summary>
        /// Moves the cursor to the end of the field's text and clears any selection. On touch
        /// platforms it also opens the system keyboard prefilled with that text, with
        /// autocorrection off and multiline on for every field except Name.
        /// </summary>
        void FocusCreatorText(CreatorTextField field)
        {
            EnsureCreatorMission();
            creatorTextField = field;
            creatorTextCursor = GetCreatorText(field).Length;
            creatorTextSelectionAnchor = -1;
            if (TouchScreenKeyboard.isSupported)
                creatorTouchKeyboard = TouchScreenKeyboard.Open(
                    GetCreatorText(field), TouchScreenKeyboardType.Default, false,
                    field != CreatorTextField.Name, false, false);
            PlayUi();
        }

        void OpenCreatorTextEditor(CreatorTextField field)
        {
            FocusCreatorText(field);
            // The editor always opens scrolled to the top.
            creatorTextEditorScroll = Vector2.zero;
            creatorTextEditorOpen = true;
        }

        void CloseCreatorTextEditor()
        {
            // Closing clears focus and selection but leaves creatorTextCursor unchanged.
            // FocusCreatorText repositions it on the next open.
            creatorTextEditorOpen = false;
            creatorTextField = CreatorTextField.None;
            creatorTextSelectionAnchor = -1;
        }

        /// <summary>
        /// Routes one typed character to the first focused target in a fixed order, and that target
        /// consumes it. Earlier branches therefore win when several popups or screens are focused
        /// at once.
        /// </summary>
        void OnCreatorTextInput(char character)
        {
            if (commanderNamePopupOpen)
            {
                OnCommanderSetupTextInput(character);
                return;
            }
            if (chatPopupOpen)
            {
                // While an announcement or direct challenge is showing, chat input is swallowed
                // instead of passed on.
                if (currentAnnouncement == null && incomingDirectChallenge == null)
                    OnChatTextInput(character);
                return;
            }
            if (onlinePopupOpen && onlineJoinCodeFocused)
            {
                // The join code accepts only letters and digits, up to 12 characters, stored in
                // upper case, so typing "ab" yields "AB".
                if (!char.IsLetterOrDigit(character) || onlineJoinCodeInput.Length >= 12) return;
                onlineJoinCodeInput += char.ToUpperInvariant(character).ToString();
                return;
            }
            if (bugReportPopupOpen && bugReportField != BugReportField.None)
            {
                OnBugReportTextInput(character);
                return;
            }
            if (screen == ScreenMode.Admin && adminStoryEditorOpen && adminStoryTextFocused)
            {
                OnAdminStoryTextInput(character);
                return;
            }
            if (screen == ScreenMode.Admin && adminCharacterEditorOpen && adminCharacterTextField != AdminCharacterTextField.None)
            {
                OnAdminCharacterTextInput(character);
                return;
            }
            if (screen == ScreenMode.BotAdministration && botAdministrationField != BotAdministrationField.None)
            {
                OnBotAdministrationTextInput(character);
                return;
            }
            if ((screen == ScreenMode.OnlineMessagingAdministration ||
                screen == ScreenMode.GlobalSystemMessageAdministration) &&
                onlineMessagingField != OnlineMessagingField.None)
            {
                OnOnlineMessagingTextInput(character);
                return;
            }
            if (screen == ScreenMode.AnnouncementAdministration &&
                announcementAdministrationField != AnnouncementAdministrationField.None)
            {
                OnAnnouncementAdministrationTextInput(character);
                return;
            }
            if (screen == ScreenMode.CreditsAdministration &&
                creditsAdministrationFocused && !char.IsControl(character))
            {
                Keyboard keyboard = Keyboard.current;
                // A held Ctrl key blocks insertion, so Ctrl shortcuts do not also type their
                // letter into the credits text.
                if (keyboard != null && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)) return;
                InsertCreditsAdministrationText(character.ToString());
                return;
            }
            if (screen == ScreenMode.ArmyDesigner && armyDesignerHexFocused)
            {
                OnArmyDesignerTextInput(character);
                return;
            }
            // The map creator field is the fallback target. It needs the MapCreator screen, a
            // focused field and a non-control character.
            if (screen != ScreenMode.MapCreator || creatorTextField == CreatorTextField.None || char.IsControl(character)) return;
            Keyboard current = Keyboard.current;
            if (current != null && (current.leftCtrlKey.isPressed || current.rightCtrlKey.isPressed)) return;
            string value = GetCreatorText(creatorTextField);
            // Name is capped at 64 characters and every other creator field at 12000.
            int max = creatorTextField == CreatorTextField.Name ? 64 : 12000;
            // The selection is removed before the length check, so typing replaces it. A full
            // 64-character name with 3 characters selected shrinks to 61 and still accepts the new
            // character.
            value = DeleteCreatorTextSelection(value);
            if (value.Length >= max) return;
            creatorTextCursor = Mathf.Clamp(creatorTextCursor, 0, value.Length);
            // The post-increment inserts at the old cursor and leaves the cursor just after the
            // new character.
            SetCreatorText(creatorTextField, value.Insert(creatorTextCursor++, character.ToString()));
        }

        /// <summary>
        /// Runs the creator's per-frame text handling. Touch keyboard text overwrites the focused
        /// field on every call and pins the cursor to the end. The keyboard reference is dropped
        /// once it is no longer visible.
        /// </summary>
        void UpdateCreatorKeyboard()
        {
            if (creatorTouchKeyboard != null)
            {
                SetCreatorText(creatorTextField, creatorTouchKeyboard.text ?? string.Empty);
                creatorTextCursor = GetCreatorText(creatorTextField).Length;
                creatorTextSelectionAnchor = -1;
                if (creatorTouchKeyboard.status != TouchScreenKeyboard.Status.Visible)
                    creatorTouchKeyboard = null;
            }
            if (creatorStoryEditorOpen && Mouse.current != null)
            {
                float scroll = Mouse.current.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                    creatorStoryScroll.y = Mathf.Max(0f, creatorStoryScroll.y - scroll * 0.7f);
            }
            if (creatorTextEditorOpen && Mouse.current != null)
            {
                float scroll = Mouse.current.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                    creatorTextEditorScroll.y = Mathf.Max(0f, creatorTextEditorScroll.y - scroll * 0.7f);
            }
            Keyboard keyboard = Keyboard.current;
            // Key handling below needs a keyboard device and a focused field. value is read once,
            // before any edits made in this frame.
            if (keyboard == null || creatorTextField == CreatorTextField.None) return;
            string value = GetCreatorText(creatorTextField);
            bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            bool shift = keyboard.shiftKey.isPressed;
            if (ctrl && keyboard.aKey.wasPressedThisFrame)
            {
                // Ctrl+A selects everything by anchoring at 0 and moving the cursor to the end.
                creatorTextSelectionAnchor = 0;
                creatorTextCursor = value.Length;
                return;
            }
            if (ctrl && keyboard.vKey.wasPressedThisFrame)
            {
                // Paste replaces the selection and is cut to the space left. A 60-character Name
                // with 10 characters pasted keeps only 4, and Max(0, ...) yields an empty paste if
                // the text is already at or over the cap.
                string pasted = GUIUtility.systemCopyBuffer ?? string.Empty;
                value = DeleteCreatorTextSelection(value);
                int max = creatorTextField == CreatorTextField.Name ? 64 : 12000;
                if (pasted.Length > max - value.Length) pasted = pasted.Substring(0, Mathf.Max(0, max - value.Length));
                creatorTextCursor = Mathf.Clamp(creatorTextCursor, 0, value.Length);
                SetCreatorText(creatorTextField, value.Insert(creatorTextCursor, pasted));
                creatorTextCursor += pasted.Length;
                return;
            }
            if (ctrl && keyboard.cKey.wasPressedThisFrame)
            {
                GUIUtility.systemCopyBuffer = SelectedText(value, creatorTextSelectionAnchor, creatorTextCursor, true);
                return;
            }
            // Ctrl turns the arrow keys into word jumps and, for up and down, paragraph jumps.
            // Shift extends the selection. These checks are not exclusive, so several keys pressed
            // in the same frame are all applied in order.
            if (keyboard.leftArrowKey.wasPressedThisFrame)
                MoveCreatorTextCursor(ctrl ? PreviousWordBoundary(value, creatorTextCursor) : Mathf.Max(0, creatorTextCursor - 1), shift);
            if (keyboard.rightArrowKey.wasPressedThisFrame)
                MoveCreatorTextCursor(ctrl ? NextWordBoundary(value, creatorTextCursor) : Mathf.Min(value.Length, creatorTextCursor + 1), shift);
            if (ctrl && keyboard.upArrowKey.wasPressedThisFrame)
                MoveCreatorTextCursor(PreviousParagraphBoundary(value, creatorTextCursor), shift);
            if (ctrl && keyboard.downArrowKey.wasPressedThisFrame)
                MoveCreatorTextCursor(NextParagraphBoundary(value, creatorTextCursor), shift);
            if (keyboard.homeKey.wasPressedThisFrame)
                MoveCreatorTextCursor(0, shift);
            if (keyboard.endKey.wasPressedThisFrame)
                MoveCreatorTextCursor(value.Length, shift);
            if (keyboard.pageUpKey.wasPressedThisFrame)
            {
                // Page Up and Page Down move the cursor 1000 characters and scroll
                // creatorStoryScroll by 400. They do not touch the separate text editor scroll.
                MoveCreatorTextCursor(Mathf.Max(0, creatorTextCursor - 1000), shift);
                creatorStoryScroll.y = Mathf.Max(0f, creatorStoryScroll.y - 400f);
            }
            if (keyboard.pageDownKey.wasPressedThisFrame)
            {
                MoveCreatorTextCursor(Mathf.Min(value.Length, creatorTextCursor + 1000), shift);
                creatorStoryScroll.y += 400f;
            }
            if (keyboard.backspaceKey.wasPressedThisFrame || keyboard.deleteKey.wasPressedThisFrame)
            {
                // With a selection, both keys just delete the selection. Otherwise Backspace
                // removes the character before the cursor and steps back, and Delete removes the
                // character after it.
                if (HasTextSelection(creatorTextSelectionAnchor, creatorTextCursor))
                {
                    SetCreatorText(creatorTextField, DeleteCreatorTextSelection(value));
                }
                else if (keyboard.backspaceKey.wasPressedThisFrame && creatorTextCursor > 0)
                {
                    SetCreatorText(creatorTextField, value.Remove(creatorTextCursor - 1, 1));
                    creatorTextCursor--;
                }
                else if (keyboard.deleteKey.wasPressedThisFrame && creatorTextCursor < value.Length)
                {
                    SetCreatorText(creatorTextField, value.Remove(creatorTextCursor, 1));
                }
            }
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                // In single-line fields (the name and both titles), Enter ends editing, closing
                // the text editor if it is open. Every other field gets a newline at the cursor
                // that replaces any selection.
                if (creatorTextField == CreatorTextField.Name ||
                    creatorTextField == CreatorTextField.TitleGerman ||
                    creatorTextField == CreatorTextField.TitleEnglish)
                {
                    if (creatorTextEditorOpen) CloseCreatorTextEditor();
                    else creatorTextField = CreatorTextField.None;
                }
                else
                {
                    // The text is re-read here because earlier keys in this frame may already have
                    // changed it.
                    value = GetCreatorText(creatorTextField);
                    value = DeleteCreatorTextSelection(value);
                    creatorTextCursor = Mathf.Clamp(creatorTextCursor, 0, value.Length);
                    SetCreatorText(creatorTextField, value.Insert(creatorTextCursor++, "\n"));
                }
            }
            // Escape closes only the innermost open layer: the delete confirmation, then the save
            // confirmation, then the text editor, then the story editor, and otherwise it just
            // unfocuses the field.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                if (creatorDeleteConfirmationOpen)
                {
                    creatorDeleteConfirmationOpen = false;
                    pendingCreatorDelete = null;
                }
                else if (creatorSaveConfirmationOpen)
                {
                    creatorSaveConfirmationOpen = false;
                    pendingCreatorSave = null;
                }
                else if (creatorTextEditorOpen) CloseCreatorTextEditor();
                else if (creatorStoryEditorOpen) creatorStoryEditorOpen = false;
                else creatorTextField = CreatorTextField.None;
            }
        }

        /// <summary>
        /// When selecting, the existing anchor is kept, or pinned at the current cursor if there is
        /// none. Otherwise the selection is cleared. With the cursor at 5 and no selection,
        /// Shift+Right gives anchor 5 and cursor 6. The target is clamped to the text length.
        /// </summary>
        void MoveCreatorTextCursor(int target, bool selecting)
        {
            if (selecting)
            {
                if (creatorTextSelectionAnchor < 0) creatorTextSelectionAnchor = creatorTextCursor;
            }
            else creatorTextSelectionAnchor = -1;
            creatorTextCursor = Mathf.Clamp(target, 0, GetCreatorText(creatorTextField).Length);
        }

        /// <summary>
        /// Returns the text without the selected range and, as a side effect, moves the cursor to
        /// the range start and clears the anchor. Callers therefore insert at creatorTextCursor
        /// after calling it. With anchor 8 and cursor 3, five characters are removed starting at
        /// index 3 and the cursor stays at 3.
        /// </summary>
        string DeleteCreatorTextSelection(string value)
        {
            if (!HasTextSelection(creatorTextSelectionAnchor, creatorTextCursor)) return value;
            TextSelectionRange(
                creatorTextSelectionAnchor, creatorTextCursor,
                out int min, out int max);
            // Both ends are clamped into the string, with max never below min, so stale indices
            // after an outside text change cannot make Remove throw.
            min = Mathf.Clamp(min, 0, value.Length);
            max = Mathf.Clamp(max, min, value.Length);
            creatorTextCursor = min;
            creatorTextSelectionAnchor = -1;
            return value.Remove(min, max - min);
        }

        /// <summary>
        /// Returns the focused field's text, with nulls read as empty. The officer retreat fields
        /// come from the unit returned by CurrentCreatorOfficerUnit and are empty when that unit is
        /// missing or is not an officer. None and any unlisted field also read as empty.
        /// </summary>
        string GetCreatorText(CreatorTextField field)
        {
            EnsureCreatorMission();
            UnitState selectedOfficerUnit = CurrentCreatorOfficerUnit();
            OfficerUnitSettings selectedOfficer =
                selectedOfficerUnit?.IsOfficer == true ? selectedOfficerUnit.Officer : null;
            return field switch
            {
                CreatorTextField.Name => mapCreatorName ?? string.Empty,
                CreatorTextField.TitleGerman => creatorMission.TitleGerman ?? string.Empty,
                CreatorTextField.TitleEnglish => creatorMission.TitleEnglish ?? string.Empty,
                CreatorTextField.BriefingGerman => creatorMission.BriefingGerman ?? string.Empty,
                CreatorTextField.BriefingEnglish => creatorMission.BriefingEnglish ?? string.Empty,
                CreatorTextField.ObjectivesGerman => creatorMission.ObjectivesGerman ?? string.Empty,
                CreatorTextField.ObjectivesEnglish => creatorMission.ObjectivesEnglish ?? string.Empty,
                CreatorTextField.StatusGerman => creatorMission.StatusGerman ?? string.Empty,
                CreatorTextField.StatusEnglish => creatorMission.StatusEnglish ?? string.Empty,
                CreatorTextField.TriggerNotes => creatorMission.TriggerNotes ?? string.Empty,
                CreatorTextField.ChapterStoryGerman => creatorMission.ChapterStoryGerman ?? string.Empty,
                CreatorTextField.ChapterStoryEnglish => creatorMission.ChapterStoryEnglish ?? string.Empty,
                CreatorTextField.StoryGerman => creatorMission.StoryGerman ?? string.Empty,
                CreatorTextField.StoryEnglish => creatorMission.StoryEnglish ?? string.Empty,
                CreatorTextField.OfficerRetreatGerman => selectedOfficer?.RetreatStatusGerman ?? string.Empty,
                CreatorTextField.OfficerRetreatEnglish => selectedOfficer?.RetreatStatusEnglish ?? string.Empty,
                _ => string.Empty
            };
        }

        /// <summary>
        /// Writes null as empty. Name updates both mapCreatorName and the mission's Name so they
        /// stay equal. The officer fields are ignored when no officer unit is selected, and None
        /// writes nothing.
        /// </summary>
        void SetCreatorText(CreatorTextField field, string value)
        {
            EnsureCreatorMission();
            if (value == null) value = string.Empty;
            switch (field)
            {
                case CreatorTextField.Name: mapCreatorName = value; creatorMission.Name = value; break;
                case CreatorTextField.TitleGerman: creatorMission.TitleGerman = value; break;
                case CreatorTextField.TitleEnglish: creatorMission.TitleEnglish = value; break;
                case CreatorTextField.BriefingGerman: creatorMission.BriefingGerman = value; break;
                case CreatorTextField.BriefingEnglish: creatorMission.BriefingEnglish = value; break;
                case CreatorTextField.ObjectivesGerman: creatorMission.ObjectivesGerman = value; break;
                case CreatorTextField.ObjectivesEnglish: creatorMission.ObjectivesEnglish = value; break;
                case CreatorTextField.StatusGerman: creatorMission.StatusGerman = value; break;
                case CreatorTextField.StatusEnglish: creatorMission.StatusEnglish = value; break;
                case CreatorTextField.TriggerNotes: creatorMission.TriggerNotes = value; break;
                case CreatorTextField.ChapterStoryGerman: creatorMission.ChapterStoryGerman = value; break;
                case CreatorTextField.ChapterStoryEnglish: creatorMission.ChapterStoryEnglish = value; break;
                case CreatorTextField.StoryGerman: creatorMission.StoryGerman = value; break;
                case CreatorTextField.StoryEnglish: creatorMission.StoryEnglish = value; break;
                case CreatorTextField.OfficerRetreatGerman:
                {
                    UnitState selectedOfficerUnit = CurrentCreatorOfficerUnit();
                    if (selectedOfficerUnit != null && selectedOfficerUnit.IsOfficer)
                        selectedOfficerUnit.Officer.RetreatStatusGerman = value;
                    break;
                }
                case CreatorTextField.OfficerRetreatEnglish:
                {
                    UnitState selectedOfficerUnit = CurrentCreatorOfficerUnit();
                    if (selectedOfficerUnit != null && selectedOfficerUnit.IsOfficer)
                        selectedOfficerUnit.Officer.RetreatStatusEnglish = value;
                    break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the library in a fixed order: the standard template, the chapter one template,
        /// then every non-system built-in mission, each replaced by a stored override when
        /// TryLoadSystemOverride finds one. It ends with non-system entries from
        /// MissionLibraryStorage whose Id is not already in the list.
        /// </summary>
        void OpenCreatorLibrary()
        {
            creatorTextField = CreatorTextField.None;
            creatorLibrary.Clear();
            MissionDefinition standardTemplate = ResolveSystemTemplate(
                "system.standard-map",
                BuildStandardTemplate());
            MissionDefinition chapterOneTemplate = ResolveSystemTemplate(
                "system.chapter-1.mission-1",
                BuildChapterOneTemplate());
            List<MissionDefinition> builtIns = MissionLibraryStorage.LoadAll();
            creatorLibrary.Add(standardTemplate);
            creatorLibrary.Add(chapterOneTemplate);
            foreach (MissionDefinition definition in BuiltInMissionStorage.LoadAll()
                .FindAll(item => !item.IsSystemDefinition))
            {
                MissionDefinition resolved = MissionLibraryStorage.TryLoadSystemOverride(
                    definition.Id,
                    out MissionDefinition overridden)
                        ? overridden
                        : definition;
                creatorLibrary.Add(resolved);
            }
            creatorLibrary.AddRange(builtIns.FindAll(item =>
                !item.IsSystemDefinition &&
                !creatorLibrary.Exists(existing => existing.Id == item.Id)));
            // Selection and page are reset to the first entry, and the last-click index is cleared
            // to -1.
            creatorLibrarySelection = 0;
            creatorLibraryPage = 0;
            creatorLibraryOpen = true;
            creatorLastClickIndex = -1;
            PlayUi();
        }

        void OpenCreatorCharacterLibrary()
        {
            // The character library needs a story field in focus. If neither is focused, it picks
            // the story field for the current language.
            if (creatorTextField != CreatorTextField.StoryGerman &&
                creatorTextField != CreatorTextField.StoryEnglish)
                creatorTextField = Localization.Current == GameLanguage.German
                    ? CreatorTextField.StoryGerman : CreatorTextField.StoryEnglish;
            // The cursor moves to the end of that story text and no character is preselected.
            creatorTextCursor = GetCreatorText(creatorTextField).Length;
            creatorCharacterSelection = -1;
            creatorCharacterLibraryOpen = true;
            creatorLastClickIndex = -1;
            PlayUi();
        }

        /// <summary>
        /// Remembers the chapter and language flags, focuses the matching story field with the
        /// cursor at its end, and opens the editor scrolled to the top.
        /// </summary>
        void OpenCreatorStoryEditor(bool chapterStory, bool german)
        {
            creatorStoryEditorChapter = chapterStory;
            creatorStoryEditorGerman = german;
            SelectCreatorStoryEditorField();
            creatorTextCursor = GetCreatorText(creatorTextField).Length;
            creatorStoryScroll = Vector2.zero;
            creatorStoryEditorOpen = true;
            PlayUi();
        }

        /// <summary>
        /// Maps the chapter and language flags to one of four story fields. The cursor is clamped
        /// rather than reset, so switching language keeps its position where it fits: a cursor at
        /// 500 over a 120-character text becomes 120. The selection is always cleared.
        /// </summary>
        void SelectCreatorStoryEditorField()
        {
            creatorTextField = creatorStoryEditorChapter
                ? (creatorStoryEditorGerman
                    ? CreatorTextField.ChapterStoryGerman
                    : CreatorTextField.ChapterStoryEnglish)
                : (creatorStoryEditorGerman
                    ? CreatorTextField.StoryGerman
                    : CreatorTextField.StoryEnglish);
            creatorTextCursor = Mathf.Clamp(creatorTextCursor, 0, GetCreatorText(creatorTextField).Length);
            creatorTextSelectionAnchor = -1;
        }
    }
}
