using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace ArchBattle
{
    public sealed partial class ArchBattleGame
    {
        private void DrawMapCreatorMapTab()
        {
            GUI.Label(new Rect(828f, 164f, 88f, 32f), Localization.T("GRÖSSE", "SIZE"), popupLabelStyle);
            bool previousGuiEnabled = GUI.enabled;
            if (creatingAdminQuickMatchTest)
            {
                GUI.enabled = false;
            }
            GUI.Button(new Rect(920f, 164f, 34f, 32f), "−", buttonStyle);
            GUI.Label(new Rect(956f, 164f, 52f, 32f), string.Format("{0}", model.Rows), difficultyButtonStyle);
            GUI.Button(new Rect(1008f, 164f, 34f, 32f), "+", buttonStyle);
            GUI.Button(new Rect(1056f, 164f, 34f, 32f), "−", buttonStyle);
            GUI.Label(new Rect(1092f, 164f, 52f, 32f), string.Format("{0}", model.Columns), difficultyButtonStyle);
            GUI.Button(new Rect(1144f, 164f, 34f, 32f), "+", buttonStyle);
            GUI.enabled = previousGuiEnabled;
            GUI.Label(new Rect(1180f, 164f, 68f, 32f), Localization.T("Z × S", "R × C"), controlHintStyle);

            GUI.Label(new Rect(828f, 202f, 250f, 22f), Localization.T("GELÄNDE", "TERRAIN"), popupLabelStyle);
            TerrainDropdownGroup[] groups = new TerrainDropdownGroup[] { TerrainDropdownGroup.General, TerrainDropdownGroup.City, TerrainDropdownGroup.Elements };
            for (int index = 0; index < groups.Length; index++)
            {
                string label = groups[index].ToString().ToUpperInvariant() + (mapCreatorTerrainDropdown == groups[index] ? " ▲" : " ▼");
                DrawMapCreatorToolButton(TerrainDropdownButtonRect(index), label, mapCreatorTerrainDropdown == groups[index]);
            }
            string selectedTerrainText = mapCreatorTool == MapCreatorTool.Terrain
                ? (string.IsNullOrEmpty(mapCreatorTerrainTile) ? TerrainTitle(mapCreatorTerrain) : TerrainTileLabel(mapCreatorTerrainTile))
                : "—";
            GUI.Label(new Rect(828f, 255f, 420f, 26f), Localization.T("AUSWAHL: ", "SELECTED: ") + selectedTerrainText, controlHintStyle);

            GUI.Label(new Rect(828f, 283f, 250f, 22f), "SPECIALS", popupLabelStyle);
            DrawMapCreatorToolButton(SpecialPaletteRect(0), "FORT", mapCreatorTool == MapCreatorTool.Terrain && mapCreatorTerrain == TerrainType.Stronghold && string.IsNullOrEmpty(mapCreatorTerrainTile));
            DrawMapCreatorToolButton(SpecialPaletteRect(1), "LANDING", mapCreatorTool == MapCreatorTool.Special && mapCreatorSpecial == SpecialTileType.LandingZone);
            SpecialTileType[] specials = new SpecialTileType[] { SpecialTileType.ArcObjective, SpecialTileType.VictoryGoal, SpecialTileType.Industrial, SpecialTileType.JumpGate, SpecialTileType.SupplyCrate, SpecialTileType.Recruitment, SpecialTileType.Factory, SpecialTileType.Hospital };
            string[] specialLabels = new string[] { "ARC", Localization.T("ZIEL", "GOAL"), "INDUSTRY", "JUMPGATE", Localization.T("NACHSCH.", "SUPPLY"), Localization.T("REKRUT", "RECRUIT"), "FACTORY", Localization.T("LAZARETT", "HOSPITAL") };
            for (int index = 0; index < specials.Length; index++)
            {
                Rect rect = SpecialPaletteRect(index + 2);
                DrawMapCreatorToolButton(rect, specialLabels[index], mapCreatorTool == MapCreatorTool.Special && mapCreatorSpecial == specials[index]);
            }

            GUI.Label(new Rect(828f, 365f, 250f, 22f), "BOOST", popupLabelStyle);
            BoostType[] boosts = new BoostType[] { BoostType.None, BoostType.Attack, BoostType.Defence, BoostType.Speed };
            string[] boostLabels = new string[] { "NONE", "ATK", "DEF", "MOV" };
            for (int index = 0; index < boosts.Length; index++)
            {
                Rect rect = new Rect(828f + index * 104f, 389f, 98f, 26f);
                DrawMapCreatorToolButton(rect, boostLabels[index], mapCreatorTool == MapCreatorTool.Boost && mapCreatorBoost == boosts[index]);
            }

            GUI.Label(new Rect(828f, 418f, 250f, 22f), Localization.T("EINHEITEN", "UNITS"), popupLabelStyle);
            UnitType[] units = new UnitType[] { UnitType.Mech, UnitType.Tank, UnitType.Scout, UnitType.Artillery, UnitType.HQ, UnitType.Aircraft, UnitType.Soldier };
            string[] unitLabels = new string[] { "MECH", "TANK", "SCOUT", "ART", "HQ", "AIR", "INF" };
            for (int index = 0; index < units.Length; index++)
            {
                Rect rect = new Rect(828f + (index % 4) * 104f, 442f + (index / 4) * 29f, 98f, 26f);
                DrawMapCreatorToolButton(rect, unitLabels[index], mapCreatorTool == MapCreatorTool.Unit && string.IsNullOrEmpty(mapCreatorOfficerId) && mapCreatorUnit == units[index]);
            }
            DrawMapCreatorToolButton(new Rect(1140f, 471f, 98f, 26f), "OFF", mapCreatorTool == MapCreatorTool.Unit && !string.IsNullOrEmpty(mapCreatorOfficerId));

            GUI.Button(new Rect(828f, 510f, 112f, 34f), mapCreatorOwner == Player.P1 ? "OWNER P1" : "OWNER P2", difficultyButtonStyle);
            DrawMapCreatorToolButton(new Rect(944f, 510f, 92f, 34f), "SELECT", mapCreatorTool == MapCreatorTool.Select);
            DrawMapCreatorToolButton(new Rect(1040f, 510f, 100f, 34f), Localization.T("SETUP", "CONFIG"), mapCreatorTool == MapCreatorTool.SpecialConfig);
            DrawMapCreatorToolButton(new Rect(1144f, 510f, 106f, 34f), Localization.T("LÖSCHEN", "ERASE"), mapCreatorTool == MapCreatorTool.Erase);
            GUI.Button(new Rect(828f, 552f, 34f, 30f), "−", difficultyButtonStyle);
            GUI.Label(new Rect(866f, 552f, 94f, 30f), string.Format("{0} %", Mathf.RoundToInt(mapCreatorZoom * 100f)), difficultySelectedStyle);
            GUI.Button(new Rect(964f, 552f, 34f, 30f), "+", difficultyButtonStyle);
            GUI.Button(new Rect(1008f, 552f, 242f, 30f), Localization.T("ANSICHT ZURÜCKSETZEN", "RESET VIEW"), difficultyButtonStyle);
            DrawTerrainDropdown();
        }

        private void DrawTerrainDropdown()
        {
            if (mapCreatorTerrainDropdown == TerrainDropdownGroup.None) return;
            List<TerrainTileOption> options = TerrainOptions(mapCreatorTerrainDropdown);
            int rows = (options.Count + 1) / 2;
            DrawChamferedFrame(new Rect(828f, 256f, 420f, 16f + rows * 31f), new Color32(4, 18, 30, 255), Cyan, 3f, 8f);
            for (int index = 0; index < options.Count; index++)
            {
                Rect rect = TerrainDropdownOptionRect(index);
                bool active = mapCreatorTool == MapCreatorTool.Terrain && mapCreatorTerrain == options[index].Terrain && string.Equals(mapCreatorTerrainTile, options[index].ResourceName, StringComparison.OrdinalIgnoreCase);
                DrawMapCreatorToolButton(rect, options[index].Label, active);
            }
        }

        private void DrawMapCreatorMissionTab()
        {
            EnsureCreatorMission();
            GUI.Label(new Rect(828f, 164f, 88f, 30f), Localization.T("KAPITEL", "CHAPTER"), popupLabelStyle);
            GUI.Button(new Rect(920f, 164f, 34f, 30f), "−", buttonStyle);
            GUI.Label(new Rect(956f, 164f, 52f, 30f), creatorMission.Chapter.ToString(), difficultyButtonStyle);
            GUI.Button(new Rect(1008f, 164f, 34f, 30f), "+", buttonStyle);
            GUI.Label(new Rect(1052f, 164f, 72f, 30f), "MISSION", popupLabelStyle);
            GUI.Button(new Rect(1128f, 164f, 34f, 30f), "−", buttonStyle);
            GUI.Label(new Rect(1164f, 164f, 52f, 30f), creatorMission.Mission.ToString(), difficultyButtonStyle);
            GUI.Button(new Rect(1216f, 164f, 34f, 30f), "+", buttonStyle);

            DrawCreatorPairLabel(204f, Localization.T("TITEL DE", "TITLE DE"), Localization.T("TITEL EN", "TITLE EN"));
            DrawCreatorTextBox(new Rect(828f, 214f, 205f, 32f), CreatorTextField.TitleGerman, creatorMission.TitleGerman, false);
            DrawCreatorTextBox(new Rect(1045f, 214f, 205f, 32f), CreatorTextField.TitleEnglish, creatorMission.TitleEnglish, false);
            DrawCreatorPairLabel(254f, "BRIEFING DE", "BRIEFING EN");
            DrawCreatorTextBox(new Rect(828f, 276f, 205f, 82f), CreatorTextField.BriefingGerman, creatorMission.BriefingGerman, true);
            DrawCreatorTextBox(new Rect(1045f, 276f, 205f, 82f), CreatorTextField.BriefingEnglish, creatorMission.BriefingEnglish, true);
            DrawCreatorPairLabel(366f, Localization.T("ZIELE DE", "OBJECTIVES DE"), "OBJECTIVES EN");
            DrawCreatorTextBox(new Rect(828f, 388f, 205f, 82f), CreatorTextField.ObjectivesGerman, creatorMission.ObjectivesGerman, true);
            DrawCreatorTextBox(new Rect(1045f, 388f, 205f, 82f), CreatorTextField.ObjectivesEnglish, creatorMission.ObjectivesEnglish, true);
            DrawCreatorPairLabel(476f, "STATUS DE", "STATUS EN");
            DrawCreatorTextBox(new Rect(828f, 498f, 205f, 34f), CreatorTextField.StatusGerman, creatorMission.StatusGerman, false);
            DrawCreatorTextBox(new Rect(1045f, 498f, 205f, 34f), CreatorTextField.StatusEnglish, creatorMission.StatusEnglish, false);
            GUI.Label(new Rect(828f, 534f, 422f, 20f), Localization.T("TRIGGER / REGELNOTIZEN", "TRIGGER / RULE NOTES"), controlHintStyle);
            DrawCreatorTextBox(new Rect(828f, 554f, 270f, 26f), CreatorTextField.TriggerNotes, creatorMission.TriggerNotes, false);
            GUI.Button(new Rect(1108f, 554f, 142f, 26f), Localization.T("ZIELE DEFIN.", "DEFINE GOALS"), difficultySelectedStyle);
        }

        private void DrawMapCreatorStoryTab()
        {
            EnsureCreatorMission();
            GUI.Label(new Rect(828f, 150f, 422f, 26f), Localization.T("KAPITELSTORY · DOPPELKLICK ZUM ÖFFNEN", "CHAPTER STORY · DOUBLE-CLICK TO OPEN"), popupLabelStyle);
            DrawCreatorStoryCard(new Rect(828f, 180f, 205f, 135f), CreatorTextField.ChapterStoryGerman, "DEUTSCH", creatorMission.ChapterStoryGerman);
            DrawCreatorStoryCard(new Rect(1045f, 180f, 205f, 135f), CreatorTextField.ChapterStoryEnglish, "ENGLISH", creatorMission.ChapterStoryEnglish);
            GUI.Label(new Rect(828f, 325f, 422f, 26f), Localization.T("MISSIONSSTORY · DOPPELKLICK ZUM ÖFFNEN", "MISSION STORY · DOUBLE-CLICK TO OPEN"), popupLabelStyle);
            DrawCreatorStoryCard(new Rect(828f, 355f, 205f, 135f), CreatorTextField.StoryGerman, "DEUTSCH", creatorMission.StoryGerman);
            DrawCreatorStoryCard(new Rect(1045f, 355f, 205f, 135f), CreatorTextField.StoryEnglish, "ENGLISH", creatorMission.StoryEnglish);
            GUI.Button(new Rect(828f, 524f, 422f, 38f), Localization.T("CHARAKTER EINFÜGEN", "INSERT CHARACTER"), difficultyButtonStyle);
            GUI.Label(new Rect(828f, 564f, 422f, 22f), Localization.T("Charaktere werden in den aktuell gewählten Text eingefügt", "Characters are inserted into the selected text"), controlHintStyle);
        }

        private void DrawCreatorStoryCard(Rect rect, CreatorTextField field, string language, string value)
        {
            Color frame = creatorTextField == field ? Orange : (Color)new Color32(22, 92, 126, 255);
            DrawChamferedFrame(rect, new Color32(5, 22, 34, 255), frame, 2f, 5f);
            GUI.Label(new Rect(rect.x + 8f, rect.y + 5f, rect.width - 16f, 22f), language, popupLabelStyle);
            string text = StripRichTextForCreator(value ?? string.Empty).Replace("\n", " ").Trim();
            if (text.Length > 150) text = text.Substring(0, 147) + "…";
            GUIStyle previewStyle = new GUIStyle(controlHintStyle) { alignment = TextAnchor.UpperLeft, wordWrap = true, clipping = TextClipping.Clip };
            GUI.Label(new Rect(rect.x + 8f, rect.y + 32f, rect.width - 16f, rect.height - 40f), string.IsNullOrEmpty(text) ? Localization.T("Noch kein Text", "No text yet") : text, previewStyle);
        }

        private void DrawCreatorTextEditorPopup()
        {
            DrawSolidRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0, 0, 0, 0.82f));
            DrawSignalWindowFrame(new Rect(150, 70, 980, 580), new Color32(4, 18, 30, 255));
            GUI.Label(new Rect(185, 90, 650, 42), Localization.T("TEXT BEARBEITEN", "EDIT TEXT"), popupTitleStyle);
            GUI.Button(new Rect(945, 92, 150, 36), Localization.T("SCHLIESSEN", "CLOSE"), difficultyButtonStyle);
            GUI.Label(new Rect(185, 142, 910, 30), CreatorTextFieldLabel(creatorTextField), popupLabelStyle);
            Rect box = new Rect(185, 180, 910, 370);
            DrawChamferedFrame(box, new Color32(2, 13, 23, 255), Cyan, 2f, 5f);
            string raw = GetCreatorText(creatorTextField);
            string display = CreatorTextWithCursor(creatorTextField, raw);
            GUIStyle editorStyle = CreatorTextEditorStyle();
            float viewHeight = Mathf.Max(box.height - 8f, editorStyle.CalcHeight(new GUIContent(display + "\n"), box.width - 42f));
            creatorTextEditorScroll = GUI.BeginScrollView(new Rect(box.x + 3f, box.y + 3f, box.width - 6f, box.height - 6f), creatorTextEditorScroll, new Rect(0f, 0f, box.width - 28f, viewHeight));
            GUI.Label(new Rect(0f, 0f, box.width - 32f, viewHeight), display, editorStyle);
            GUI.EndScrollView();
            GUI.Label(new Rect(185, 564, 650, 30), Localization.T("Strg+A · Strg+C/V · Pfeiltasten · Esc zum Schließen", "Ctrl+A · Ctrl+C/V · arrow keys · Esc to close"), controlHintStyle);
            GUI.Label(new Rect(865, 564, 230, 30), Localization.T(raw.Length + " ZEICHEN", raw.Length + " CHARACTERS"), controlHintStyle);
        }

        private GUIStyle CreatorTextEditorStyle()
        {
            return new GUIStyle(storyBodyStyle) { alignment = TextAnchor.UpperLeft, wordWrap = true, richText = false, padding = new RectOffset(14, 14, 12, 12) };
        }

        private string CreatorTextFieldLabel(CreatorTextField field)
        {
            switch (field)
            {
                case CreatorTextField.Name: return Localization.T("NAME", "NAME");
                case CreatorTextField.TitleGerman: return Localization.T("TITEL DE", "TITLE DE");
                case CreatorTextField.TitleEnglish: return Localization.T("TITEL EN", "TITLE EN");
                case CreatorTextField.BriefingGerman: return "BRIEFING DE";
                case CreatorTextField.BriefingEnglish: return "BRIEFING EN";
                case CreatorTextField.ObjectivesGerman: return Localization.T("ZIELE DE", "OBJECTIVES DE");
                case CreatorTextField.ObjectivesEnglish: return "OBJECTIVES EN";
                case CreatorTextField.StatusGerman: return "STATUS DE";
                case CreatorTextField.StatusEnglish: return "STATUS EN";
                case CreatorTextField.TriggerNotes: return Localization.T("TRIGGER / REGELNOTIZEN", "TRIGGER / RULE NOTES");
                default: return Localization.T("TEXT", "TEXT");
            }
        }

        private void DrawCreatorStoryEditorPopup()
        {
            DrawSolidRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0, 0, 0, 0.82f));
            DrawSignalWindowFrame(new Rect(70, 34, 1140, 652), new Color32(4, 18, 30, 255));
            GUI.Label(new Rect(105, 48, 500, 42), Localization.T("STORY-EDITOR", "STORY EDITOR"), popupTitleStyle);
            DrawMapCreatorToolButton(new Rect(625, 50, 180, 36), Localization.T("KAPITELSTORY", "CHAPTER STORY"), creatorStoryEditorChapter);
            DrawMapCreatorToolButton(new Rect(815, 50, 180, 36), Localization.T("MISSIONSSTORY", "MISSION STORY"), !creatorStoryEditorChapter);
            GUI.Button(new Rect(1030, 50, 145, 36), Localization.T("SCHLIESSEN", "CLOSE"), difficultyButtonStyle);
            DrawMapCreatorToolButton(new Rect(105, 98, 180, 36), "DEUTSCH", creatorStoryEditorGerman);
            DrawMapCreatorToolButton(new Rect(295, 98, 180, 36), "ENGLISH", !creatorStoryEditorGerman);
            GUI.Label(new Rect(500, 100, 675, 32), string.Format("Chapter {0} · Mission {1} · {2}", creatorMission.Chapter, creatorMission.Mission, mapCreatorName), controlHintStyle);
            Rect box = new Rect(105, 148, 1070, 470);
            DrawChamferedFrame(box, new Color32(2, 13, 23, 255), Cyan, 2f, 5f);
            string raw = GetCreatorText(creatorTextField);
            string display = CreatorTextWithCursor(creatorTextField, raw);
            GUIStyle editorStyle = new GUIStyle(storyBodyStyle) { alignment = TextAnchor.UpperLeft, wordWrap = true, richText = false, padding = new RectOffset(14, 14, 12, 12) };
            float viewHeight = Mathf.Max(box.height - 8f, editorStyle.CalcHeight(new GUIContent(display + "\n"), box.width - 42f));
            creatorStoryScroll = GUI.BeginScrollView(new Rect(box.x + 3f, box.y + 3f, box.width - 6f, box.height - 6f), creatorStoryScroll, new Rect(0f, 0f, box.width - 28f, viewHeight));
            GUI.Label(new Rect(0f, 0f, box.width - 32f, viewHeight), display, editorStyle);
            GUI.EndScrollView();
            GUI.Label(new Rect(105, 628, 790, 30), Localization.T("Strg+A · Shift/Strg+Pfeile markieren/springen · Strg+C/V · PageUp/PageDown", "Ctrl+A · Shift/Ctrl+arrows select/jump · Ctrl+C/V · PageUp/PageDown"), controlHintStyle);
            GUI.Label(new Rect(930, 628, 245, 30), Localization.T(raw.Length + " ZEICHEN", raw.Length + " CHARACTERS"), controlHintStyle);
        }

        private static string StripRichTextForCreator(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            System.Text.StringBuilder builder = new System.Text.StringBuilder(value.Length);
            bool inTag = false;
            foreach (char character in value)
            {
                if (character == '<') inTag = true;
                else if (character == '>' && inTag) inTag = false;
                else if (!inTag) builder.Append(character);
            }
            return builder.ToString();
        }

        private string ResolveCreatorStoryReferences(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            for (int i = 0; i < CharacterCount(false); i++) value = value.Replace(string.Format("{{ALLY:{0}}}", i), CharacterName(false, i));
            for (int i = 0; i < CharacterCount(true); i++) value = value.Replace(string.Format("{{ENEMY:{0}}}", i), CharacterName(true, i));
            return value;
        }

        private void DrawCreatorPairLabel(float y, string left, string right)
        {
            GUI.Label(new Rect(828f, y, 205f, 22f), left, controlHintStyle);
            GUI.Label(new Rect(1045f, y, 205f, 22f), right, controlHintStyle);
        }

        private void DrawCreatorTextBox(Rect rect, CreatorTextField field, string value, bool multiline)
        {
            Color frame = creatorTextField == field ? Orange : (Color)new Color32(22, 92, 126, 255);
            DrawChamferedFrame(rect, new Color32(5, 22, 34, 255), frame, 2f, 4f);
            string shown = value ?? string.Empty;
            if (multiline && shown.Length > 480) shown = shown.Substring(0, 477) + "…";
            GUIStyle style = new GUIStyle(controlHintStyle) { alignment = multiline ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, wordWrap = multiline, clipping = TextClipping.Clip, richText = false, padding = new RectOffset(7, 7, 5, 5) };
            GUI.Label(rect, CreatorTextWithCursor(field, shown), style);
        }

        private string CreatorTextWithCursor(CreatorTextField field, string value)
        {
            if (value == null) value = string.Empty;
            if (creatorTextField != field) return value;
            int cursor = Mathf.Clamp(creatorTextCursor, 0, value.Length);
            int selectionAnchor = creatorTextSelectionAnchor < 0 ? -1 : Mathf.Clamp(creatorTextSelectionAnchor, 0, value.Length);
            if (HasTextSelection(selectionAnchor, cursor))
            {
                int selectionStart, selectionEnd;
                TextSelectionRange(selectionAnchor, cursor, out selectionStart, out selectionEnd);
                return value.Insert(selectionEnd, "▐").Insert(selectionStart, "▌");
            }
            return value.Insert(cursor, Time.unscaledTime % 1f < 0.55f ? "|" : " ");
        }

        private void DrawCreatorLibraryPopup()
        {
            DrawSolidRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0, 0, 0, 0.68f));
            DrawSignalWindowFrame(new Rect(230, 88, 820, 554), new Color32(4, 18, 30, 255));
            GUI.Label(new Rect(270f, 105f, 740f, 44f), Localization.T("MISSIONEN & KARTEN", "MISSIONS & MAPS"), popupTitleStyle);
            string status = string.IsNullOrWhiteSpace(mapCreatorMessage) ? Localization.T("Doppelklick lädt · Löschen fragt immer nach", "Double-click to load · deletion always asks first") : mapCreatorMessage;
            GUI.Label(new Rect(270f, 146f, 740f, 28f), status, controlHintStyle);
            int perPage = 7;
            int first = creatorLibraryPage * perPage;
            for (int slot = 0; slot < perPage && first + slot < creatorLibrary.Count; slot++)
            {
                int index = first + slot;
                Rect rect = new Rect(270f, 184f + slot * 42f, 740f, 36f);
                bool systemDefinition = creatorLibrary[index].IsSystemDefinition;
                DrawMapCreatorToolButton(rect, (systemDefinition ? "◆ " : "  ") + creatorLibrary[index].DisplayName, creatorLibrarySelection == index);
            }
            int pages = Mathf.Max(1, Mathf.CeilToInt(creatorLibrary.Count / (float)perPage));
            GUI.Button(new Rect(385f, 488f, 70f, 32f), "◀", difficultyButtonStyle);
            GUI.Label(new Rect(465f, 488f, 350f, 32f), Localization.T(string.Format("SEITE {0} / {1}", creatorLibraryPage + 1, pages), string.Format("PAGE {0} / {1}", creatorLibraryPage + 1, pages)), difficultyButtonStyle);
            GUI.Button(new Rect(825f, 488f, 70f, 32f), "▶", difficultyButtonStyle);
            GUI.Button(new Rect(270f, 530f, 175f, 40f), Localization.T("LADEN", "LOAD"), difficultySelectedStyle);
            GUI.Button(new Rect(455f, 530f, 175f, 40f), Localization.T("LÖSCHEN", "DELETE"), difficultyButtonStyle);
            GUI.Button(new Rect(640f, 530f, 175f, 40f), Localization.T("NEUE MISSION", "NEW MISSION"), difficultyButtonStyle);
            GUI.Button(new Rect(825f, 530f, 185f, 40f), Localization.T("SCHLIESSEN", "CLOSE"), difficultyButtonStyle);
            GUI.Button(new Rect(270f, 580f, 360f, 40f), Localization.T("AUSWAHL KOPIEREN", "COPY SELECTION"), difficultyButtonStyle);
            GUI.Button(new Rect(650f, 580f, 360f, 40f), Localization.T("AUS ZWISCHENABLAGE IMPORTIEREN", "IMPORT FROM CLIPBOARD"), difficultyButtonStyle);
        }
    }
}
