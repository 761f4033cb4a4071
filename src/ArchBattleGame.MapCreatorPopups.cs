/*
 * Draws the map creator's modal popups in immediate-mode GUI: delete and overwrite confirmations,
 * special-tile settings, officer settings, the officer library and the mission-objective summary.
 * Each popup first dims the whole design-space screen with a translucent black rectangle, then
 * draws a framed window at fixed coordinates and fills it with labels and buttons whose text comes
 * from Localization.T with German and English variants. The popups read shared editor state such
 * as pendingCreatorDelete, pendingCreatorSave, the settings cells and mapCreatorOfficerId. The
 * only state these methods write is the open flags, the focused text field, the objective
 * selection and the objective scroll position. Button return values are never read here, so these
 * methods draw the buttons but don't act on clicks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// The message has two forms. One is for a saved override of a built-in definition, where
        /// deleting restores the template. The other is for a custom mission, where deleting is
        /// permanent.
        /// </summary>
        private void DrawCreatorDeleteConfirmationPopup()
        {
            // Immediate-mode GUI paints in call order, so the full-screen dimming rectangle must
            // come first for the window and text to sit on top of it.
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.8f));
            DrawSignalWindowFrame(new Rect(310f, 190f, 660f, 330f), new Color32(4, 18, 30, 255));
            GUI.Label(new Rect(350f, 218f, 580f, 45f), Localization.T("LÖSCHEN BESTÄTIGEN", "CONFIRM DELETE"), popupTitleStyle);
            // With no pending entry the name becomes empty rather than null, so the string
            // concatenation below still works.
            string missionName = pendingCreatorDelete?.DisplayName ?? string.Empty;
            // Comparing the nullable result with true turns a missing pending entry into false,
            // which selects the custom-mission wording.
            bool builtInOverride = pendingCreatorDelete?.IsSystemDefinition == true;
            string germanMessage = builtInOverride
                ? "Möchtest du die gespeicherte Überschreibung von „" + missionName + "“ wirklich löschen?\n\nDanach wird wieder die eingebaute Vorlage verwendet."
                : "Möchtest du „" + missionName + "“ wirklich löschen?\n\nDiese eigene Mission kann danach nicht wiederhergestellt werden.";
            string englishMessage = builtInOverride
                ? "Do you really want to delete the saved override for “" + missionName + "”?\n\nThe built-in template will be used again afterwards."
                : "Do you really want to delete “" + missionName + "”?\n\nThis custom mission cannot be restored afterwards.";
            GUI.Label(new Rect(365f, 282f, 550f, 105f), Localization.T(germanMessage, englishMessage), storyBodyStyle);
            // The return value is not read, so this call only paints the button. Clicking it
            // changes no state inside this method.
            GUI.Button(new Rect(365f, 430f, 245f, 50f), Localization.T("ABBRECHEN", "CANCEL"), difficultyButtonStyle);
            GUI.Button(new Rect(670f, 430f, 245f, 50f), Localization.T("JA, LÖSCHEN", "YES, DELETE"), difficultySelectedStyle);
        }

        /// <summary>
        /// The name falls back to mapCreatorName when no pending save entry exists.
        /// </summary>
        private void DrawCreatorSaveConfirmationPopup()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.78f));
            DrawSignalWindowFrame(new Rect(310f, 190f, 660f, 330f), new Color32(4, 18, 30, 255));
            GUI.Label(new Rect(350f, 218f, 580f, 45f), Localization.T("ÜBERSCHREIBEN BESTÄTIGEN", "CONFIRM OVERWRITE"), popupTitleStyle);
            string missionName = pendingCreatorSave?.DisplayName ?? mapCreatorName;
            GUI.Label(new Rect(365f, 282f, 550f, 100f), Localization.T(
                "„" + missionName + "“ existiert bereits.\n\nMöchtest du diesen Eintrag wirklich überschreiben?",
                "“" + missionName + "” already exists.\n\nDo you really want to overwrite this entry?"), storyBodyStyle);
            GUI.Button(new Rect(365f, 430f, 245f, 50f), Localization.T("ABBRECHEN", "CANCEL"), difficultyButtonStyle);
            GUI.Button(new Rect(670f, 430f, 245f, 50f), Localization.T("JA, ÜBERSCHREIBEN", "YES, OVERWRITE"), difficultySelectedStyle);
        }
        /// <summary>
        /// Shows the settings for the special tile at creatorSpecialSettingsCell. Which steppers
        /// appear, and in which rows, depends on the tile type.
        /// </summary>
        private void DrawCreatorSpecialSettingsPopup()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.8f));
            DrawSignalWindowFrame(new Rect(245f, 58f, 790f, 610f), new Color32(4, 18, 30, 255));
            // Row and column are only copied here. The board is not indexed until the bounds check
            // below has passed.
            int row = creatorSpecialSettingsCell.Row;
            int column = creatorSpecialSettingsCell.Col;
            // If the cell is off the board the popup closes itself for later frames. The dimming
            // and frame drawn above still appear for this one frame.
            if (!model.IsInside(creatorSpecialSettingsCell))
            {
                creatorSpecialSettingsOpen = false;
                return;
            }

            SpecialTileType type = model.Specials[row, column];
            SpecialTileSettings settings = model.GetSpecialSettings(row, column);
            // Spawner tiles are labelled by owner and get no BOTH option, so only Player 1 or
            // Player 2 can be shown as selected for them.
            bool spawner = IsCreatorSpawner(type);
            GUI.Label(new Rect(285f, 78f, 710f, 44f), Localization.T("MISSIONSFELD EINSTELLEN", "CONFIGURE MISSION TILE"), popupTitleStyle);
            // Coordinates are shown 1-based. For example, cell (0, 4) is displayed as "1/5".
            GUI.Label(new Rect(285f, 120f, 710f, 28f), string.Format("{0} · {1} {2}/{3}", SpecialTileTitle(type), Localization.T("Feld", "Tile"), row + 1, column + 1), controlHintStyle);

            GUI.Label(new Rect(285f, 164f, 190f, 32f), spawner ? Localization.T("BESITZER", "OWNER") : Localization.T("FRAKTION / ZUGANG", "FACTION / ACCESS"), popupLabelStyle);
            if (!spawner)
                DrawMapCreatorToolButton(new Rect(500f, 162f, 140f, 34f), Localization.T("BEIDE", "BOTH"), settings.Access == SpecialFactionAccess.Both);
            DrawMapCreatorToolButton(new Rect(650f, 162f, 140f, 34f), Localization.T("SPIELER 1", "PLAYER 1"), settings.Access == SpecialFactionAccess.Player1);
            DrawMapCreatorToolButton(new Rect(800f, 162f, 140f, 34f), Localization.T("SPIELER 2", "PLAYER 2"), settings.Access == SpecialFactionAccess.Player2);

            // Jump gates get a channel row at y 225. Gates that share a channel value are paired,
            // as the hint text states.
            if (type == SpecialTileType.JumpGate)
            {
                DrawCreatorSettingStepper(225f, Localization.T("GATE-KANAL", "GATE CHANNEL"), settings.GateChannel.ToString(),
                    Localization.T("Gates mit demselben Kanal werden miteinander verknüpft.", "Gates sharing a channel are linked."));
            }
            // Victory goals use rows at 225 and 305, while factory, spawner and supply tiles use
            // 285 and 365. All types share the usage-limit row at 445.
            if (type == SpecialTileType.VictoryGoal)
            {
                DrawCreatorSettingStepper(225f, Localization.T("ZIELLOGIK", "OBJECTIVE LOGIC"), MissionObjectiveLogicLabel(settings.ObjectiveLogic),
                    Localization.T("Bestimmt, wie dieses Missionsziel ausgewertet wird.", "Determines how this mission objective is evaluated."));
                DrawCreatorSettingStepper(305f, Localization.T("ANZAHL / ZÜGE", "COUNT / TURNS"), settings.ObjectiveTurns.ToString(),
                    Localization.T("Züge für HALTEN/VERTEIDIGEN oder Einheiten für EVAKUIEREN.", "Turns for HOLD/DEFEND or units for EVACUATE."));
            }
            else if (type == SpecialTileType.Factory)
            {
                DrawCreatorSettingStepper(285f, Localization.T("KI-STANDARDEINHEIT", "AI DEFAULT UNIT"), Localization.UnitName(settings.FactoryUnit).ToUpperInvariant(),
                    Localization.T("Die KI bestellt diese Einheit automatisch. Spieler wählen im Spiel selbst.", "AI orders this unit automatically. Players choose in game."));
                // The production-time hint is fixed text. It does not change with the selected
                // unit.
                GUI.Label(new Rect(550f, 365f, 387f, 52f), Localization.T(
                    "SOLDAT / SCOUT 2 ZÜGE · TANK / MECH / ART 3 ZÜGE · FLUGZEUG 4 ZÜGE",
                    "SOLDIER / SCOUT 2 TURNS · TANK / MECH / ART 3 TURNS · AIRCRAFT 4 TURNS"), controlHintStyle);
            }
            else if (spawner)
            {
                // Both language strings are built from the interval. For example, a
                // ProductionInterval of 3 gives "EVERY 3 ROUNDS".
                DrawCreatorSettingStepper(285f, Localization.T("SPAWNTAKT", "SPAWN INTERVAL"), Localization.T($"ALLE {settings.ProductionInterval} RUNDEN", $"EVERY {settings.ProductionInterval} ROUNDS"),
                    Localization.T("Bestimmt den Takt der neuen Einheiten.", "Sets the cadence for new units."));
                DrawCreatorSettingStepper(365f, Localization.T("EINHEIT", "UNIT"), Localization.UnitName(settings.FactoryUnit).ToUpperInvariant(),
                    Localization.T("Einheitentyp, der auf diesem Feld erscheint.", "Unit type spawned on this tile."));
            }
            else if (type == SpecialTileType.SupplyCrate)
            {
                DrawCreatorSettingStepper(285f, Localization.T("NACHSCHUBEINHEIT", "SUPPLY UNIT"), Localization.UnitName(settings.FactoryUnit).ToUpperInvariant(),
                    Localization.T("Einheitentyp, der durch den Nachschub erzeugt wird.", "Unit type spawned by this supply tile."));
                // Only OnEnter shows ENTER TILE. Any other trigger value is shown as APPROACH.
                DrawCreatorSettingStepper(365f, Localization.T("AUSLÖSER", "TRIGGER"), settings.SupplyTrigger == SupplyTriggerMode.OnEnter
                    ? Localization.T("BETRETEN", "ENTER TILE") : Localization.T("ANNÄHERUNG", "APPROACH"),
                    Localization.T("Betreten wirkt auf dem Feld; Annäherung auf einem direkten Nachbarfeld.", "Enter triggers on the tile; approach triggers from an adjacent tile."));
            }

            // Any limit of zero or below is shown as UNLIMITED. For example, 0 or -1 both show
            // UNLIMITED, while 2 shows "2".
            DrawCreatorSettingStepper(445f, Localization.T("ANZAHL NUTZUNGEN", "USAGE LIMIT"), settings.UsageLimit <= 0 ? Localization.T("UNBEGRENZT", "UNLIMITED") : settings.UsageLimit.ToString(),
                Localization.T("0 bedeutet unbegrenzt; jede erfolgreiche Aktivierung verbraucht eine Nutzung.", "0 means unlimited; each successful activation consumes one use."));

            // Hospitals use the bottom row for their healing stepper. Other types use that row for
            // a description instead, and victory goals take theirs from the objective logic in
            // their own settings.
            if (type == SpecialTileType.Hospital)
                DrawCreatorSettingStepper(525f, Localization.T("HEILUNG PRO RUNDE", "HEALING PER ROUND"), $"+{settings.HealingPerRound} HP",
                    Localization.T("Wirkt am Beginn jeder neuen vollen Runde.", "Applied at the beginning of every new full round."));
            else
                GUI.Label(new Rect(285f, 530f, 710f, 38f), type == SpecialTileType.VictoryGoal ? MissionObjectiveLogicDescription(settings) : SpecialTileDescription(type), controlHintStyle);

            // The return value is not read here, so this only draws the apply button.
            GUI.Button(new Rect(760f, 606f, 235f, 40f), Localization.T("ÜBERNEHMEN & SCHLIESSEN", "APPLY & CLOSE"), difficultySelectedStyle);
        }

        /// <summary>
        /// Shows the stats, entry and retreat options, defeat mode and retreat messages for the
        /// officer unit at creatorOfficerSettingsCell.
        /// </summary>
        private void DrawCreatorOfficerSettingsPopup()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.82f));
            DrawSignalWindowFrame(new Rect(190f, 38f, 900f, 642f), new Color32(4, 18, 30, 255));
            // Settings stay null when the cell is off the board, holds no unit, or holds a unit
            // that isn't an officer.
            UnitState officerUnit = CurrentCreatorOfficerUnit();
            OfficerUnitSettings settings = officerUnit?.IsOfficer == true ? officerUnit.Officer : null;
            // Closing the popup also clears creatorTextField, so no retreat-message box stays
            // focused after it closes.
            if (settings == null)
            {
                creatorOfficerSettingsOpen = false;
                creatorTextField = CreatorTextField.None;
                return;
            }

            GUI.Label(new Rect(230f, 56f, 820f, 44f), Localization.T("OFFIZIER EINSTELLEN", "CONFIGURE OFFICER"), popupTitleStyle);
            // The tile position is shown 1-based, in the same way as in the special-tile popup.
            GUI.Label(new Rect(230f, 96f, 820f, 26f), $"{settings.DisplayName} · {Localization.T("Feld", "Tile")} {creatorOfficerSettingsCell.Row + 1}/{creatorOfficerSettingsCell.Col + 1}", controlHintStyle);

            GUI.Label(new Rect(230f, 132f, 250f, 32f), Localization.T("BESITZER", "OWNER"), popupLabelStyle);
            // ALLIANCE is highlighted for Player.P1 and ENEMY for Player.P2.
            DrawMapCreatorToolButton(new Rect(550f, 130f, 180f, 34f), Localization.T("ALLIANZ", "ALLIANCE"), officerUnit.Owner == Player.P1);
            DrawMapCreatorToolButton(new Rect(750f, 130f, 180f, 34f), Localization.T("GEGNER", "ENEMY"), officerUnit.Owner == Player.P2);

            DrawCreatorSettingStepper(170f, "ATK", settings.Attack.ToString(),
                Localization.T("Angriffswert dieser Offizierseinheit in dieser Mission.", "Attack value of this officer unit in this mission."));
            DrawCreatorSettingStepper(228f, "DEF", settings.Defence.ToString(),
                Localization.T("Verteidigungswert dieser Offizierseinheit in dieser Mission.", "Defence value of this officer unit in this mission."));
            DrawCreatorSettingStepper(286f, "MOV", settings.Move.ToString(),
                Localization.T("Bewegungsreichweite pro Zug.", "Movement range per turn."));
            DrawCreatorSettingStepper(344f, "HP", settings.MaxHp.ToString(),
                Localization.T("Maximale Lebenspunkte; die Einheit startet vollständig repariert.", "Maximum hit points; the unit starts fully repaired."));
            // These exact id strings choose the officer-specific extra row. Any other id gets no
            // extra row, and the layout below moves up.
            bool marcus = settings.OfficerId == "marcus-rhen";
            bool elara = settings.OfficerId == "elara-voss";
            bool talia = settings.OfficerId == "talia-rourke";
            bool hasSpecialOfficerRow = marcus || elara || talia;
            // The entry round is shown as at least 1. For example, an EntryRound of 0 is displayed
            // as "1". Only the display is clamped; the stored value is not changed.
            DrawCreatorOfficerRoundStepper(405f, 285f,
                Localization.T("EINTRITT", "ENTRY"),
                Mathf.Max(1, settings.EntryRound).ToString());
            // For Elara this slot shows the return delay, at least 1, with an "R" suffix. For
            // every other officer it shows the retreat round, where zero or below means NEVER.
            DrawCreatorOfficerRoundStepper(405f, 625f,
                elara ? Localization.T("RÜCKKEHR NACH", "RETURN AFTER") : Localization.T("RÜCKZUGRUNDE", "RETREAT ROUND"),
                elara ? $"{Mathf.Max(1, settings.ElaraReturnDelay)} R" : settings.RetreatRound <= 0 ? Localization.T("NIE", "NEVER") : settings.RetreatRound.ToString());
            // When the extra row occupies y 444, the defeat buttons move from 444 to 486, the
            // message labels from 486 to 524, and the boxes from 512 to 548. The box height
            // shrinks from 82 to 54, so the boxes end at 594 or 602, both above the apply button
            // at 620.
            float defeatY = hasSpecialOfficerRow ? 486f : 444f;
            float retreatLabelY = hasSpecialOfficerRow ? 524f : 486f;
            float retreatBoxY = hasSpecialOfficerRow ? 548f : 512f;
            float retreatHeight = hasSpecialOfficerRow ? 54f : 82f;
            if (marcus)
            {
                DrawCreatorOfficerRoundStepper(444f, 285f,
                    Localization.T("LUFTSCHLAG ALLE", "AIR STRIKE EVERY"),
                    $"{Mathf.Max(1, settings.AirStrikeInterval)} R");
                // A limit of zero or below is shown as the infinity sign in both languages.
                DrawCreatorOfficerRoundStepper(444f, 625f,
                    Localization.T("MAX. IM LEVEL", "MAX PER LEVEL"),
                    settings.AirStrikeLimit <= 0 ? Localization.T("∞", "∞") : settings.AirStrikeLimit.ToString());
            }
            else if (elara)
            {
                // Infantry counts are clamped to 0–12 for display only. The settings object is not
                // modified here.
                DrawCreatorOfficerRoundStepper(444f, 285f,
                    Localization.T("INF. ERSTER EINTRITT", "INF. FIRST ENTRY"),
                    Mathf.Clamp(settings.ElaraFirstEntryInfantry, 0, 12).ToString());
                DrawCreatorOfficerRoundStepper(444f, 625f,
                    Localization.T("INF. WEITERE", "INF. LATER ENTRIES"),
                    Mathf.Clamp(settings.ElaraLaterEntryInfantry, 0, 12).ToString());
            }
            else if (talia)
            {
                DrawCreatorOfficerRoundStepper(444f, 285f,
                    Localization.T("DROHNEN-COOLDOWN", "DRONE COOLDOWN"),
                    $"{Mathf.Max(1, settings.TaliaDroneCooldown)} R");
                DrawCreatorOfficerRoundStepper(444f, 625f,
                    Localization.T("DEBUFF-DAUER", "DEBUFF DURATION"),
                    $"{Mathf.Max(1, settings.TaliaDroneDebuffDuration)} R");
            }

            // The defeat-mode label is offset 2 px down so it lines up vertically with the 34 px
            // buttons beside it.
            GUI.Label(new Rect(285f, defeatY + 2f, 250f, 32f), Localization.T("BEI NIEDERLAGE", "ON DEFEAT"), popupLabelStyle);
            DrawMapCreatorToolButton(new Rect(550f, defeatY, 180f, 34f), Localization.T("RÜCKZUG", "RETREAT"), settings.DefeatMode == OfficerDefeatMode.Retreat);
            DrawMapCreatorToolButton(new Rect(750f, defeatY, 180f, 34f), Localization.T("ZERSTÖRT", "DESTROYED"), settings.DefeatMode == OfficerDefeatMode.Destroyed);

            GUI.Label(new Rect(230f, retreatLabelY, 400f, 25f), Localization.T("RÜCKZUGSMELDUNG · DE", "RETREAT MESSAGE · DE"), popupLabelStyle);
            GUI.Label(new Rect(650f, retreatLabelY, 400f, 25f), Localization.T("RÜCKZUGSMELDUNG · EN", "RETREAT MESSAGE · EN"), popupLabelStyle);
            // Each box is tied to its CreatorTextField value, which is the same enum that
            // creatorTextField holds for focus.
            DrawCreatorTextBox(new Rect(230f, retreatBoxY, 400f, retreatHeight), CreatorTextField.OfficerRetreatGerman, settings.RetreatStatusGerman, true);
            DrawCreatorTextBox(new Rect(650f, retreatBoxY, 400f, retreatHeight), CreatorTextField.OfficerRetreatEnglish, settings.RetreatStatusEnglish, true);

            GUI.Button(new Rect(795f, 620f, 255f, 40f), Localization.T("ÜBERNEHMEN & SCHLIESSEN", "APPLY & CLOSE"), difficultySelectedStyle);
        }

        /// <summary>
        /// Lays out one row: a 150 px label at x, the minus button at x+155, a 96 px value at x+195
        /// and the plus button at x+295. The arguments take y before x, unlike
        /// DrawCreatorObjectiveStepper.
        /// </summary>
        private void DrawCreatorOfficerRoundStepper(float y, float x, string label, string value)
        {
            GUI.Label(new Rect(x, y, 150f, 32f), label, popupLabelStyle);
            GUI.Button(new Rect(x + 155f, y, 36f, 32f), "−", difficultyButtonStyle);
            GUI.Label(new Rect(x + 195f, y, 96f, 32f), value, difficultySelectedStyle);
            GUI.Button(new Rect(x + 295f, y, 36f, 32f), "+", difficultyButtonStyle);
        }

        /// <summary>
        /// Shows a grid of eight officer cards per side. Alliance cards are on the left and enemy
        /// cards on the right.
        /// </summary>
        private void DrawCreatorOfficerLibraryPopup()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.84f));
            DrawSignalWindowFrame(new Rect(90f, 36f, 1100f, 648f), new Color32(4, 18, 30, 255));
            GUI.Label(new Rect(130f, 52f, 1020f, 42f), Localization.T("OFFIZIER AUSWÄHLEN", "SELECT OFFICER"), popupTitleStyle);
            GUI.Label(new Rect(130f, 92f, 500f, 28f), Localization.T("ALLIANZ", "ALLIANCE"), popupLabelStyle);
            GUI.Label(new Rect(675f, 92f, 475f, 28f), Localization.T("GEGNER", "ENEMY"), popupLabelStyle);
            // Each pass draws one alliance card and one enemy card for the same catalog index.
            for (int index = 0; index < 8; index++)
            {
                DrawCreatorOfficerChoice(OfficerChoiceRect(false, index), false, index);
                DrawCreatorOfficerChoice(OfficerChoiceRect(true, index), true, index);
            }
            GUI.Label(new Rect(130f, 584f, 760f, 28f), Localization.T("Für Cassian, Darius, Marcus, Jarek, Elara, Lyra, Talia und Kael sind Spielfeld-Sprites verfügbar.", "Board sprites are available for Cassian, Darius, Marcus, Jarek, Elara, Lyra, Talia, and Kael."), controlHintStyle);
            GUI.Button(new Rect(925f, 620f, 225f, 40f), Localization.T("SCHLIESSEN", "CLOSE"), difficultyButtonStyle);
        }

        /// <summary>
        /// Arranges cards two per row and four rows deep: index % 2 picks the column and index / 2
        /// picks the row. For example, enemy index 5 lands at x 675 + 255 = 930 and y 126 + 2 × 112
        /// = 350. The last row ends at 562, above the hint at 584.
        /// </summary>
        private static Rect OfficerChoiceRect(bool enemy, int index)
        {
            float x = (enemy ? 675f : 130f) + (index % 2) * 255f;
            float y = 126f + (index / 2) * 112f;
            return new Rect(x, y, 240f, 100f);
        }

        private void DrawCreatorOfficerChoice(Rect card, bool enemy, int index)
        {
            string officerId = OfficerCatalog.Id(enemy, index);
            // A card is highlighted when its catalog id equals the creator's currently chosen
            // officer id.
            bool selected = mapCreatorOfficerId == officerId;
            Color accent = enemy ? Orange : Cyan;
            bool selectable = OfficerCatalog.IsSelectable(index);
            // Selected cards get the side's accent border at width 4. Other cards get width 2,
            // with a blue border if selectable and grey if not. The Color cast gives both ternary
            // branches a common type.
            DrawChamferedFrame(card, enemy ? new Color32(20, 7, 10, 255) : new Color32(3, 20, 32, 255), selected ? accent : (Color)(selectable ? new Color32(24, 76, 101, 255) : new Color32(45, 52, 57, 255)), selected ? 4 : 2, 7f);
            Rect portrait = new Rect(card.x + 8f, card.y + 8f, 78f, 84f);
            DrawPixelFrame(portrait, new Color32(1, 10, 17, 255), accent, 2f);
            // Only indices 0–5 have concept-art portraits. Indices 0–2 come from the male sheet
            // and 3–5 from the female sheet; higher indices show "OFF".
            if (index < 6)
            {
                Texture2D sheet = enemy
                    ? index < 3 ? enemyMaleConcepts : enemyFemaleConcepts
                    : index < 3 ? commanderMaleConcepts : commanderFemaleConcepts;
                if (sheet != null)
                {
                    // Each sheet holds three side-by-side frames, so the UV rectangle spans a
                    // third of the width. For example, index 4 gives localIndex 1 and u from 1/3
                    // to 2/3. The aspect ratio is one frame's width over the sheet's height.
                    int localIndex = index % 3;
                    Rect source = new Rect(localIndex / 3f, 0f, 1f / 3f, 1f);
                    float portraitAspect = sheet.width / 3f / sheet.height;
                    // The image is inset 2 px on every side so it sits inside the 2 px pixel
                    // frame, and it is aspect-fitted rather than stretched.
                    GUI.DrawTextureWithTexCoords(AspectFitRect(new Rect(portrait.x + 2f, portrait.y + 2f, portrait.width - 4f, portrait.height - 4f), portraitAspect), sheet, source, true);
                }
            }
            else
            {
                GUI.Label(portrait, "OFF", subtitleStyle);
            }
            // A copy of popupChoiceStyle is made so that changing the font, alignment and colour
            // does not alter the shared style.
            GUIStyle nameStyle = new GUIStyle(popupChoiceStyle) { fontSize = 13, alignment = TextAnchor.MiddleLeft, wordWrap = true };
            nameStyle.normal.textColor = selectable ? accent : Color.gray;
            GUI.Label(new Rect(card.x + 96f, card.y + 8f, 136f, 48f), OfficerCatalog.Name(enemy, index), nameStyle);
            // Board-sprite availability is a fixed list of ids. Any id not listed counts as having
            // no sprite.
            bool hasBoardSprite = officerId == "cassian-veyr"
                || officerId == "kael-draven"
                || officerId == "varek-thorne"
                || officerId == "nyx-var"
                || officerId == "selene-krynn"
                || officerId == "mara-vex"
                || officerId == "darius-kane"
                || officerId == "marcus-rhen"
                || officerId == "jarek-tal"
                || officerId == "elara-voss"
                || officerId == "lyra-sen"
                || officerId == "talia-rourke";
            // Non-selectable cards always read PLACEHOLDER. Selectable cards read SPRITE READY if
            // their id is in the list above, and SPRITE PENDING otherwise.
            GUI.Label(new Rect(card.x + 96f, card.y + 61f, 136f, 28f), selectable ? hasBoardSprite ? Localization.T("SPRITE BEREIT", "SPRITE READY") : Localization.T("SPRITE FOLGT", "SPRITE PENDING") : Localization.T("PLATZHALTER", "PLACEHOLDER"), controlHintStyle);
        }

        /// <summary>
        /// Returns null for an off-board cell. Otherwise it returns whatever the board holds at
        /// that cell, which may itself be null.
        /// </summary>
        private UnitState CurrentCreatorOfficerUnit()
        {
            if (!model.IsInside(creatorOfficerSettingsCell))
                return null;
            return model.Board[creatorOfficerSettingsCell.Row, creatorOfficerSettingsCell.Col];
        }

        /// <summary>
        /// Lists every objective tile in a scroll view and shows editable details for the selected
        /// one.
        /// </summary>
        private void DrawCreatorObjectiveSummaryPopup()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.82f));
            DrawSignalWindowFrame(new Rect(130f, 24f, 1020f, 672f), new Color32(4, 18, 30, 255));
            GUI.Label(new Rect(170f, 42f, 940f, 42f), Localization.T("MISSIONSZIELE DEFINIEREN", "DEFINE MISSION OBJECTIVES"), popupTitleStyle);

            // The list is rebuilt on every call, so the selection index is checked against its
            // current length before use.
            List<GridPos> objectives = CreatorObjectivePositions();
            // An empty list sets the selection to -1. Otherwise the selection is clamped into
            // range: for example, 5 with three objectives becomes 2, and -1 with any objectives
            // becomes 0.
            creatorObjectiveSelection = objectives.Count == 0
                ? -1
                : Mathf.Clamp(creatorObjectiveSelection, 0, objectives.Count - 1);
            string header = objectives.Count == 0
                ? Localization.T("Noch keine Ziele. Markiere auf der Karte ein Feld und füge es hier als Ziel hinzu.", "No objectives yet. Select a map tile and add it here as an objective.")
                : Localization.T($"{objectives.Count} definierte Ziele · Pflichtziele entscheiden über Sieg oder Fristniederlage.", $"{objectives.Count} defined objectives · Required objectives determine victory or deadline defeat.");
            GUI.Label(new Rect(170f, 86f, 940f, 38f), header, controlHintStyle);

            Rect listFrame = new Rect(170f, 126f, 940f, 270f);
            DrawChamferedFrame(listFrame, new Color32(2, 13, 23, 255), new Color32(24, 91, 139, 255), 2f, 7f);
            // Each row takes 48 px, plus a 12 px margin. The content is never shorter than the 262
            // px viewport, so 5 objectives (252) don't scroll but 6 (300) do.
            float contentHeight = Mathf.Max(listFrame.height - 8f, objectives.Count * 48f + 12f);
            // The content width is 28 px narrower than the frame, which leaves room for the
            // vertical scrollbar. The rows are narrower still.
            creatorObjectiveSummaryScroll = GUI.BeginScrollView(new Rect(listFrame.x + 4f, listFrame.y + 4f, listFrame.width - 8f, listFrame.height - 8f),
                creatorObjectiveSummaryScroll, new Rect(0f, 0f, listFrame.width - 28f, contentHeight));
            for (int index = 0; index < objectives.Count; index++)
            {
                GridPos position = objectives[index];
                SpecialTileSettings settings = model.GetSpecialSettings(position.Row, position.Col);
                Rect row = new Rect(6f, 6f + index * 48f, listFrame.width - 48f, 40f);
                // The row accent is cyan for Player 1 and orange for Player 2. Any other access
                // value falls through to green.
                Color accent = settings.Access == SpecialFactionAccess.Player1 ? Cyan : settings.Access == SpecialFactionAccess.Player2 ? Orange : (Color)new Color32(116, 255, 86, 255);
                DrawChamferedFrame(row, new Color32(5, 25, 39, 255), accent, 2f, 6f);
                // Only the row matching the clamped selection gets the white outline.
                if (index == creatorObjectiveSelection)
                    DrawCellOutline(row, Color.white, 2f);
                string code = ArchBattleModel.ObjectiveCode(settings);
                string faction = settings.Access == SpecialFactionAccess.Player1
                    ? Localization.T("ALLIANZ", "ALLIANCE")
                    : settings.Access == SpecialFactionAccess.Player2
                        ? Localization.T("GEGNER", "ENEMY")
                        : Localization.T("BEIDE", "BOTH");
                GUI.Label(new Rect(row.x + 12f, row.y + 8f, 120f, 24f), $"{code} · {position.Row + 1}/{position.Col + 1}", popupLabelStyle);
                GUI.Label(new Rect(row.x + 140f, row.y + 8f, 300f, 24f), $"{faction} · {MissionObjectiveLogicLabel(settings.ObjectiveLogic)}", popupLabelStyle);
                // A deadline round of zero or below is shown as NO DEADLINE.
                string deadline = settings.ObjectiveDeadlineRound <= 0
                    ? Localization.T("OHNE FRIST", "NO DEADLINE")
                    : Localization.T($"BIS RUNDE {settings.ObjectiveDeadlineRound}", $"BY ROUND {settings.ObjectiveDeadlineRound}");
                GUI.Label(new Rect(row.x + 450f, row.y + 8f, row.width - 462f, 24f), (settings.ObjectiveRequired ? Localization.T("PFLICHT", "REQUIRED") : Localization.T("OPTIONAL", "OPTIONAL")) + " · " + deadline, controlHintStyle);
            }
            // This closes the scroll view opened above. The buttons below are positioned in popup
            // coordinates again, not scroll coordinates.
            GUI.EndScrollView();

            GUI.Button(new Rect(170f, 406f, 280f, 36f), Localization.T("MARKIERTES FELD HINZUFÜGEN", "ADD SELECTED TILE"), difficultySelectedStyle);
            GUI.Button(new Rect(460f, 406f, 190f, 36f), Localization.T("ZIEL LÖSCHEN", "DELETE OBJECTIVE"), difficultyButtonStyle);

            // After the clamp above, a selection of 0 or more guarantees a non-empty list and a
            // valid index into it.
            if (creatorObjectiveSelection >= 0)
            {
                SpecialTileSettings selected = model.GetSpecialSettings(objectives[creatorObjectiveSelection].Row, objectives[creatorObjectiveSelection].Col);
                DrawCreatorObjectiveStepper(458f, Localization.T("TYP / CODE", "TYPE / CODE"), $"{MissionObjectiveTypeLabel(selected.ObjectiveType)} · {ArchBattleModel.ObjectiveCode(selected)}", 170f, 530f);
                DrawCreatorObjectiveStepper(504f, Localization.T("PRÜFUNG", "EVALUATION"), MissionObjectiveLogicLabel(selected.ObjectiveLogic), 170f, 530f);
                // The count or turns value is shown as at least 1, even when the stored value is
                // 0.
                DrawCreatorObjectiveStepper(550f, Localization.T("ANZAHL / ZÜGE", "COUNT / TURNS"), Mathf.Max(1, selected.ObjectiveTurns).ToString(), 170f, 530f);
                DrawCreatorObjectiveStepper(596f, Localization.T("FRIST", "DEADLINE"), selected.ObjectiveDeadlineRound <= 0 ? Localization.T("KEINE", "NONE") : Localization.T($"RUNDE {selected.ObjectiveDeadlineRound}", $"ROUND {selected.ObjectiveDeadlineRound}"), 170f, 530f);
                GUI.Button(new Rect(720f, 458f, 180f, 34f), selected.Access == SpecialFactionAccess.Player1 ? Localization.T("ALLIANZ", "ALLIANCE") : selected.Access == SpecialFactionAccess.Player2 ? Localization.T("GEGNER", "ENEMY") : Localization.T("BEIDE", "BOTH"), difficultyButtonStyle);
                GUI.Button(new Rect(910f, 458f, 200f, 34f), selected.ObjectiveRequired ? Localization.T("PFLICHTZIEL", "REQUIRED") : Localization.T("OPTIONALES ZIEL", "OPTIONAL"), selected.ObjectiveRequired ? difficultySelectedStyle : difficultyButtonStyle);
                GUI.Label(new Rect(720f, 508f, 390f, 94f), MissionObjectiveLogicDescription(selected), controlHintStyle);
            }

            GUI.Button(new Rect(870f, 640f, 240f, 40f), Localization.T("ÜBERNEHMEN & SCHLIESSEN", "APPLY & CLOSE"), difficultySelectedStyle);
        }

        /// <summary>
        /// Lays out one row: a 300 px label at x, the minus button at valueX, a 108 px value at
        /// valueX+44 and the plus button at valueX+158. With valueX 530 these sit at 530, 574–682
        /// and 688–726.
        /// </summary>
        private void DrawCreatorObjectiveStepper(float y, string label, string value, float x, float valueX)
        {
            GUI.Label(new Rect(x, y, 300f, 32f), label, popupLabelStyle);
            GUI.Button(new Rect(valueX, y, 38f, 32f), "−", difficultyButtonStyle);
            GUI.Label(new Rect(valueX + 44f, y, 108f, 32f), value, difficultySelectedStyle);
            GUI.Button(new Rect(valueX + 158f, y, 38f, 32f), "+", difficultyButtonStyle);
        }
    }
}
