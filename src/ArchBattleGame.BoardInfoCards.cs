/*
 * Draws the board's side-panel info cards, the faction header, top action buttons, the scrolling
 * status panel and the stat rows, all with immediate-mode GUI calls at fixed pixel positions. The
 * terrain and arc cards share one layout: a framed icon at x 636, three text lines starting at x
 * 778, and a wide detail box below. Several methods set the text colour of shared GUIStyle fields
 * before drawing, so whatever colour was set last carries into later draws that do not set their
 * own. Each icon drawer first tries an atlas texture through DrawAtlasCell and draws rectangle art
 * only when that atlas is null.
 */
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Builds an officer's tooltip text as "capability · defeat behaviour", passing German and
        /// English text to Localization.T for every string.
        /// </summary>
        private static string OfficerDescription(UnitState unit)
        {
            // A null unit also passes this test, because unit?.IsOfficer gives null and null !=
            // true; it then falls back to the plain Soldier description instead of dereferencing
            // null.
            if (unit?.IsOfficer != true) return UnitDescription(unit != null ? unit.Type : UnitType.Soldier);
            // Only OfficerDefeatMode.Retreat gets the withdrawal text; every other defeat mode
            // gets the permanent-destruction text.
            string loss = unit.Officer.DefeatMode == OfficerDefeatMode.Retreat ? Localization.T("Zieht sich bei einer Niederlage aus der Mission zurück.", "Withdraws from the mission when defeated.") : Localization.T("Kann in dieser Mission endgültig zerstört werden.", "Can be permanently destroyed in this mission.");
            // This is the default capability, and the officer-id branches below overwrite it. A
            // transport text appears only when capacity is above 1, so a capacity of 0 or 1 reads
            // as a generic officer unit.
            string capability = unit.CargoCapacity > 1 ? Localization.T($"Transportiert bis zu {unit.CargoCapacity} Bodeneinheiten; keine Flugzeuge.", $"Carries up to {unit.CargoCapacity} ground units; no aircraft.") : Localization.T("Offizierseinheit", "Officer unit");
            if (unit.Officer.OfficerId == "marcus-rhen")
            {
                // A limit of zero or below is shown as unlimited, for example 0 becomes the word
                // for "unlimited" and 2 stays "2".
                string limit = unit.Officer.AirStrikeLimit <= 0 ? Localization.T("unbegrenzt", "unlimited") : unit.Officer.AirStrikeLimit.ToString();
                // Mathf.Max keeps the displayed cooldown at 1 or more, so an interval of 0 still
                // reads "cooldown 1 rounds".
                capability = Localization.T($"Manueller Luftschlag · Abklingzeit {Mathf.Max(1, unit.Officer.AirStrikeInterval)} Runden · max. {limit} im Level · 1–3 Schaden", $"Manual air strike · cooldown {Mathf.Max(1, unit.Officer.AirStrikeInterval)} rounds · max {limit} per level · 1–3 damage");
            }
            else if (unit.Officer.OfficerId == "cassian-veyr")
                capability = Localization.T("Übernimmt oder zerstört Gate-Verbindungen im Radius 5 · konvertiert eine gewöhnliche Allianz-Einheit mit 50/25/10 % Chance je nach Entfernung · Abklingzeit 3 Runden", "Captures or destroys gate connections within radius 5 · converts one regular Alliance unit with a 50/25/10% chance based on distance · cooldown 3 rounds");
            else if (unit.Officer.OfficerId == "kael-draven")
                capability = Localization.T("Blitzkrieg: sofortige Bewegung auf ein freies Feld in bis zu 5 Feldern Entfernung · Abklingzeit 5 Runden", "Blitzkrieg: immediately moves to a free tile up to 5 tiles away · cooldown 5 rounds");
            else if (unit.Officer.OfficerId == "varek-thorne")
                capability = Localization.T("Feuert bei jedem Angriff zwei Salven, während der Gegner nur einmal zurückschießt · fordert einmal pro Mission 3 gewöhnliche Artillerieeinheiten im Radius 2 an", "Fires two salvos with every attack while the enemy fires back only once · calls in 3 regular artillery units within radius 2 once per mission");
            else if (unit.Officer.OfficerId == "nyx-var")
                capability = Localization.T("Friert einmal pro Mission alle aktuellen Allianz-Einheiten für 2 Runden ein · beschwört einmal pro Mission 4 zufällig verteilte, kampflose Ghost-Täuschkörper", "Freezes all current Alliance units for 2 rounds once per mission · summons 4 randomly distributed, non-combat ghost decoys once per mission");
            else if (unit.Officer.OfficerId == "selene-krynn")
                capability = Localization.T("Fighter mit Flugreichweite 10 ohne Weg- oder Geländekosten · Angriffsstärke einer Soldateneinheit · 50 % Ausweichchance gegen jeden Treffer · andere Dominion-Einheiten im Radius 5 erhalten für einen Zug +1 ATK", "Fighter with flight range 10 ignoring paths and terrain · soldier-level attack · 50% chance to evade every hit · other Dominion units within radius 5 gain +1 ATK for one turn");
            else if (unit.Officer.OfficerId == "mara-vex")
                capability = Localization.T("Versucht statt Angriff oder Bewegung ein Allianz-Asset zu übernehmen · 25 % Chance bis Radius 5, 15 % bei Radius 6–10 · Offiziere und HQ sind immun", "Attempts to take over an Alliance asset instead of attacking or moving · 25% chance within radius 5, 15% at radius 6–10 · officers and HQ are immune");
            else if (unit.Officer.OfficerId == "elara-voss")
                capability = Localization.T($"Setzt alle {unit.CargoCount} Infanterieeinheiten im Umkreis von 2 Feldern ab · Rückkehr nach {Mathf.Max(1, unit.Officer.ElaraReturnDelay)} Runden", $"Deploys all {unit.CargoCount} infantry units within 2 tiles · returns after {Mathf.Max(1, unit.Officer.ElaraReturnDelay)} rounds");
            else if (unit.Officer.OfficerId == "lyra-sen")
                capability = Localization.T("Platziert ein Allianz-Gate-Paar mit frei wählbarem Ziel; mit ausgewählter Lyra ein Gate anklicken, um beide abzubauen.", "Places an Alliance gate pair with a freely chosen destination; select Lyra and click a gate to remove both.");
            else if (unit.Officer.OfficerId == "talia-rourke")
                capability = Localization.T($"Tarnt sich 5 Runden, greift einmal verborgen an und zieht sich bis zu 3 Felder zurück · Tarn-Abklingzeit 3 Runden · Drohnen-Angriff Radius 5, −1 DEF für {Mathf.Max(1, unit.Officer.TaliaDroneDebuffDuration)} Runden", $"Hides for 5 rounds, attacks once while hidden and retreats up to 3 tiles · hide cooldown 3 rounds · drone strike radius 5, −1 DEF for {Mathf.Max(1, unit.Officer.TaliaDroneDebuffDuration)} rounds");
            // An id that matches none of the branches keeps the default text from above, for
            // example "Officer unit · Can be permanently destroyed in this mission."
            return $"{capability} · {loss}";
        }

        /// <summary>
        /// Fills the info card for one board cell. The title, subtitle, status line and detail text
        /// each pick their source in the same order: active mission goal first, then special tile,
        /// then plain terrain.
        /// </summary>
        private void DrawTerrainInfoCard(GridPos position, float top)
        {
            // Terrain, boost and special type come from parallel model grids that are all indexed
            // [Row, Col].
            TerrainType terrain = model.Terrain[position.Row, position.Col];
            BoostType boost = model.Boosts[position.Row, position.Col];
            SpecialTileType special = model.Specials[position.Row, position.Col];
            Color yellow = new Color32(255, 211, 82, 255);
            // Outside the chapter-one mission and story missions, the detail box grows by 71, from
            // 62 to 133 pixels tall.
            float extraDetailHeight = chapterOneMission.Active || activeStoryMission != null ? 0f : 71f;
            DrawChamferedFrame(new Rect(636f, top + 13f, 124f, 132f), new Color32(4, 24, 38, 255), yellow, 2f, 9f);
            Rect icon = new Rect(645f, top + 21f, 106f, 116f);
            // The background uses the first available source: a special-tile background, a
            // connected road for street tiles, a cataloged tile texture, a per-terrain custom
            // texture, and finally a flat rounded TerrainColor fill.
            if (special != SpecialTileType.None)
                DrawSpecialTileBackground(icon, special, position);
            else if (IsCyberstreetTile(position.Row, position.Col))
                DrawConnectedRoad(icon, position.Row, position.Col);
            else if (TerrainTileTexture(position.Row, position.Col) is Texture2D cataloged)
                DrawTerrainTileTexture(icon, cataloged);
            else if (terrainTextures.TryGetValue(terrain, out Texture2D custom) && custom != null)
                GUI.DrawTexture(icon, custom, ScaleMode.StretchToFill, true);
            else
                GUI.DrawTexture(icon, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, TerrainColor(terrain), 0f, 4f);
            // The signal overlay is drawn on top of the chosen background whatever background was
            // used, including when special is None.
            DrawSpecialTileSignal(icon, special, position);
            // This sets the shared title style to yellow and does not restore it; DrawArcInfoCard
            // sets its own cyan in the same way.
            boardUnitNameStyle.normal.textColor = yellow;
            string catalogTitle = model.TerrainTiles[position.Row, position.Col];
            // These three get initial values because the && below can skip TryGetActiveStoryGoal,
            // and C# requires them to be definitely assigned before they are read.
            string goalId = string.Empty;
            string goalLabel = string.Empty;
            SpecialTileSettings goal = null;
            // A cell counts as a mission goal only if the model marks it as an objective and an
            // active story goal is also found for the position.
            bool missionGoal = model.IsMissionObjective(position.Row, position.Col) && TryGetActiveStoryGoal(position, out goalId, out goalLabel, out goal);
            // For a non-goal, non-special cell, the catalog tile label is used when a catalog
            // entry exists; otherwise the generic terrain title is used.
            string title = missionGoal ? goalId + " · " + goalLabel : special != SpecialTileType.None ? SpecialTileTitle(special) : (string.IsNullOrEmpty(catalogTitle) ? TerrainTitle(terrain) : TerrainTileLabel(catalogTitle));
            GUI.Label(new Rect(778f, top + 13f, 454f, 36f), title.ToUpperInvariant(), boardUnitNameStyle);
            string subtitle = missionGoal ? MissionObjectiveLogicDescription(goal) : (special == SpecialTileType.None ? TerrainName(terrain) : SpecialTileName(special));
            GUI.Label(new Rect(778f, top + 55f, 454f, 53f), subtitle, labelStyle);
            // The target is at least 1, so a goal with ObjectiveTurns 0 shows progress out of 1
            // instead of out of 0.
            int target = missionGoal ? Mathf.Max(1, goal.ObjectiveTurns) : 0;
            // A completed goal shows full progress, and otherwise progress is capped at the
            // target. For example, with ObjectiveTurns 3 and stored progress 5 it shows 3/3, and
            // with progress 2 it shows 2/3. Only player one's progress grids are read.
            int progress = missionGoal ? (model.ObjectiveCompletedP1[position.Row, position.Col] ? target : Mathf.Min(model.ObjectiveProgressP1[position.Row, position.Col], target)) : 0;
            // The status line shows the goal progress first; then a special tile's editor note;
            // then an empty-tile note when there is no boost; and otherwise the boost information.
            string line = missionGoal ? Localization.T($"MISSIONSZIEL {goalId} · FORTSCHRITT {progress}/{target}", $"MISSION GOAL {goalId} · PROGRESS {progress}/{target}") : special != SpecialTileType.None ? Localization.T("MISSIONSFELD · IM EDITOR KONFIGURIERBAR", "MISSION TILE · CONFIGURABLE IN THE EDITOR") : boost == BoostType.None ? Localization.T("LEERES FELD · KEIN TEAM-BONUS", "EMPTY TILE · NO TEAM BONUS") : BoostInformation(boost);
            GUI.Label(new Rect(778f, top + 111f, 454f, 26f), line, controlHintStyle);
            Rect detail = new Rect(636f, top + 162f, 610f, 62f + extraDetailHeight);
            DrawChamferedFrame(detail, new Color32(4, 24, 37, 255), new Color32(18, 53, 72, 255), 2f, 6f);
            string text = missionGoal ? Localization.T(goalLabel.ToUpperInvariant() + ": Dieses Feld gehört zu den Pflichtzielen der Mission.", goalLabel.ToUpperInvariant() + ": This tile is one of the mission's mandatory objectives.") : special == SpecialTileType.None ? TerrainDescription(terrain) : SpecialTileDescription(special);
            GUI.Label(new Rect(detail.x + 12f, detail.y + 7f, detail.width - 24f, detail.height - 12f), text, boardDescriptionStyle);
        }

        /// <summary>
        /// Draws a fixed card for the arc complex. Unlike the terrain card, it also draws its own
        /// 642×238 outer frame starting at BoardExtent.
        /// </summary>
        private void DrawArcInfoCard(float top)
        {
            Color cyan = new Color32(37, 221, 255, 255);
            DrawChamferedFrame(new Rect(BoardExtent, top, 642f, 238f), new Color32(3, 20, 32, 255), new Color32(23, 64, 86, 255), 3f, 10f);
            DrawChamferedFrame(new Rect(636f, top + 13f, 124f, 132f), new Color32(4, 24, 38, 255), cyan, 2f, 9f);
            Rect icon = new Rect(645f, top + 21f, 106f, 116f);
            // Without storyArcTexture, a dark rounded fill stands in for the picture, and the
            // signal overlay is still drawn over it.
            if (storyArcTexture != null)
                GUI.DrawTexture(icon, storyArcTexture, ScaleMode.StretchToFill, true);
            else
                GUI.DrawTexture(icon, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color32(6, 32, 44, 255), 0f, 4f);
            DrawArcSignal(icon);
            // This sets the shared title style to cyan; the colour stays set after this method
            // returns.
            boardUnitNameStyle.normal.textColor = cyan;
            GUI.Label(new Rect(778f, top + 13f, 454f, 36f), Localization.T("ARC-KOMPLEX X", "ARC COMPLEX X"), boardUnitNameStyle);
            GUI.Label(new Rect(778f, top + 62f, 454f, 40f), Localization.T("Uralter Zugang zum Arc-Netz", "Ancient Arc Network access"), labelStyle);
            // After discovery, the status shows the remaining WithdrawalTurns countdown from
            // chapterOneMission; before it, the card only marks a hidden objective.
            string status = chapterOneMission.ArcDiscovered ? Localization.T($"ENTDECKT · RÜCKZUG IN {chapterOneMission.WithdrawalTurns}", $"DISCOVERED · WITHDRAWAL IN {chapterOneMission.WithdrawalTurns}") : Localization.T("VERBORGENES MISSIONSZIEL", "HIDDEN MISSION OBJECTIVE");
            GUI.Label(new Rect(778f, top + 111f, 454f, 26f), status, controlHintStyle);
            Rect detail = new Rect(636f, top + 162f, 610f, 62f);
            DrawChamferedFrame(detail, new Color32(4, 24, 37, 255), new Color32(18, 53, 72, 255), 2f, 6f);
            string text = chapterOneMission.ArcDiscovered ? Localization.T("DER ARC-KOMPLEX IST AKTIV. DAS DOMINION ZIEHT SICH NACH ABLAUF DES COUNTDOWNS MIT DEN ARC-DATEN ZURÜCK.", "THE ARC COMPLEX IS ACTIVE. THE DOMINION WITHDRAWS WITH THE ARC DATA WHEN THE COUNTDOWN EXPIRES.") : Localization.T("ERREICHT EINE DOMINION-EINHEIT X, WIRD DER ARC-KOMPLEX ENTDECKT UND DER FINALE RÜCKZUGS-COUNTDOWN BEGINNT.", "WHEN A DOMINION UNIT REACHES X, THE ARC COMPLEX IS DISCOVERED AND THE FINAL WITHDRAWAL COUNTDOWN BEGINS.");
            GUI.Label(new Rect(detail.x + 12f, detail.y + 7f, detail.width - 24f, detail.height - 12f), text, boardDescriptionStyle);
        }

        /// <summary>
        /// Draws the two participant names at opposite ends of the header with a centred VS badge,
        /// and underlines whichever side model.Turn says is to move.
        /// </summary>
        private void DrawBoardFactionHeader(Rect rect)
        {
            // Both name areas are 280 wide and inset 12 from their edge, so the enemy area starts
            // 292 from the right edge.
            Rect player = new Rect(rect.x + 12f, rect.y, 280f, rect.height);
            Rect enemy = new Rect(rect.xMax - 292f, rect.y, 280f, rect.height);
            GUI.Label(ExpandedButtonBackgroundRect(player, 0.35f), GUIContent.none, GetPvpPopupButtonStyle());
            GUI.Label(ExpandedButtonBackgroundRect(enemy, 0.35f), GUIContent.none, GetPvpPopupButtonStyle());

            // The active side's name gets the full Cyan or Orange, while the waiting side gets a
            // dimmer fixed shade.
            Color playerOneColor = model.Turn == Player.P1 ? Cyan : new Color32(32, 142, 182, 255);
            Color playerTwoColor = model.Turn == Player.P2 ? Orange : new Color32(181, 93, 25, 255);
            // The shared header style is recoloured before each label because both names use the
            // same style object.
            boardHeaderStyle.normal.textColor = playerOneColor;
            GUI.Label(player, MatchParticipantName(Player.P1), boardHeaderStyle);
            boardHeaderStyle.normal.textColor = playerTwoColor;
            GUI.Label(enemy, MatchParticipantName(Player.P2), boardHeaderStyle);

            // The badge is 70×36, centred horizontally and placed 7 below the header top.
            Rect badge = new Rect(rect.center.x - 35f, rect.y + 7f, 70f, 36f);
            GUI.Label(ExpandedButtonBackgroundRect(badge, 0.45f), GUIContent.none, GetPvpPopupButtonStyle());
            GUI.Label(badge, "VS", boardRoundStyle);
            // The 190-wide, 2-pixel underline sits 45 into the active side's name area and 6 above
            // the header bottom.
            DrawSolidRect(model.Turn == Player.P1 ? new Rect(player.x + 45f, rect.yMax - 6f, 190f, 2f) : new Rect(enemy.x + 45f, rect.yMax - 6f, 190f, 2f), model.Turn == Player.P1 ? Cyan : Orange);
        }

        /// <summary>
        /// Returns a rect with the same width and x whose height grows by the given fraction while
        /// its vertical centre stays in place. For example, height 36 with 0.45 adds 16.2, so y
        /// moves up by 8.1 and the height becomes 52.2.
        /// </summary>
        private static Rect ExpandedButtonBackgroundRect(Rect rect, float extraHeightFraction)
        {
            float extra = rect.height * extraHeightFraction;
            return new Rect(rect.x, rect.y - extra * 0.5f, rect.width, rect.height + extra);
        }

        /// <summary>
        /// Draws three pieces, each 40 wide and 50 apart. From the atlas it uses cell 0 of 3 for
        /// rooks and cell 2 otherwise; without the atlas it draws rectangle pieces in the given
        /// colour.
        /// </summary>
        private void DrawFactionArmy(Rect rect, Color color, bool rooks)
        {
            for (int i = 0; i < 3; i++)
            {
                Rect piece = new Rect(rect.x + i * 50f, rect.y, 40f, rect.height);
                if (boardFactionAtlas != null) DrawAtlasCell(piece, boardFactionAtlas, rooks ? 0 : 2, 3, false);
                else DrawArmyPiece(piece, color, rooks);
            }
        }
        /// <summary>
        /// Draws one equal-sized cell of an atlas strip by computing its normalized
        /// texture-coordinate rect. A null atlas or a count of zero or below draws nothing, which
        /// also avoids dividing by zero.
        /// </summary>
        private static void DrawAtlasCell(Rect destination, Texture2D atlas, int index, int count, bool vertical)
        {
            if (atlas == null || count <= 0) return;
            // Texture coordinates start at the bottom, so the vertical case counts cells from the
            // top. For example, count 3 and index 0 gives y 2/3 with height 1/3, which is the top
            // cell. The horizontal case uses x index/count with width 1/count.
            Rect source = vertical ? new Rect(0f, 1f - (index + 1f) / count, 1f, 1f / count) : new Rect((float)index / count, 0f, 1f / count, 1f);
            GUI.DrawTextureWithTexCoords(destination, atlas, source, true);
        }
        /// <summary>
        /// Builds a piece from solid rectangles inside a 40-wide, 45-tall area, either a rook or a
        /// rounded-head piece, standing on a common base.
        /// </summary>
        private static void DrawArmyPiece(Rect rect, Color color, bool rook)
        {
            // The darker shade is 32% of each colour channel at full alpha and is used for the
            // strip between the piece and its base.
            Color dark = new Color(color.r * 0.32f, color.g * 0.32f, color.b * 0.32f, 1f);
            if (rook)
            {
                // The rook is a 24-wide bar with three 6-wide merlons rising above it and a 16×22
                // body below.
                DrawSolidRect(new Rect(rect.x + 8f, rect.y + 5f, 24f, 7f), color);
                DrawSolidRect(new Rect(rect.x + 8f, rect.y + 1f, 6f, 7f), color);
                DrawSolidRect(new Rect(rect.x + 17f, rect.y + 1f, 6f, 7f), color);
                DrawSolidRect(new Rect(rect.x + 26f, rect.y + 1f, 6f, 7f), color);
                DrawSolidRect(new Rect(rect.x + 12f, rect.y + 12f, 16f, 22f), color);
            }
            else
            {
                // A 14×14 quad with corner radius 7 renders as a circle, which forms the head
                // above the neck and foot rectangles.
                GUI.DrawTexture(new Rect(rect.x + 13f, rect.y + 1f, 14f, 14f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 0f, 7f);
                DrawSolidRect(new Rect(rect.x + 15f, rect.y + 14f, 10f, 18f), color);
                DrawSolidRect(new Rect(rect.x + 10f, rect.y + 28f, 20f, 7f), color);
            }
            // Both piece shapes end here: a dark 26-wide strip at y+34 and a wider 32-wide base at
            // y+39.
            DrawSolidRect(new Rect(rect.x + 7f, rect.y + 34f, 26f, 5f), dark);
            DrawSolidRect(new Rect(rect.x + 4f, rect.y + 39f, 32f, 6f), color);
        }

        /// <summary>
        /// Draws the main-menu and sound buttons; the sound button's label and accent follow
        /// AudioEnabled, using Cyan when it is on and Orange when it is off.
        /// </summary>
        private void DrawBoardTopActions()
        {
            DrawBoardActionButton(BoardMainMenuRect, Localization.T("HAUPTMENÜ", "MAIN MENU"), BoardButtonIcon.Castle, Cyan);
            DrawBoardActionButton(BoardSoundRect, AudioEnabled ? Localization.T("SOUND: AN", "SOUND: ON") : Localization.T("SOUND: AUS", "SOUND: OFF"), BoardButtonIcon.Speaker, AudioEnabled ? Cyan : Orange);
        }

        /// <summary>
        /// Draws a headed panel whose body scrolls only when the text is taller than the space
        /// below the heading.
        /// </summary>
        private void DrawBoardStatusPanel(Rect rect, string heading, string text, Color accent, bool drawFrame = true)
        {
            if (drawFrame) DrawChamferedFrame(rect, new Color32(4, 24, 37, 255), new Color32(18, 53, 72, 255), 2f, 7f);
            // The popup style's colour is saved and restored around the heading, so other users of
            // popupLabelStyle keep their colour.
            Color originalPopupColor = popupLabelStyle.normal.textColor;
            popupLabelStyle.normal.textColor = accent;
            GUI.Label(new Rect(rect.x + 14f, rect.y + 6f, rect.width - 28f, 25f), heading, popupLabelStyle);
            popupLabelStyle.normal.textColor = originalPopupColor;
            Rect viewport = new Rect(rect.x + 14f, rect.y + 34f, rect.width - 28f, rect.height - 43f);
            // Null, empty or whitespace-only text is replaced by a "no further guidance" line, so
            // the panel never shows an empty body.
            string body = string.IsNullOrWhiteSpace(text) ? Localization.T("Keine weiteren Hinweise.", "No further guidance.") : text;
            // boardStatusScrollContent stores the last body drawn, and the scroll position returns
            // to the top only when the text changes. Identical text on every frame keeps the
            // user's scroll position.
            if (body != boardStatusScrollContent) { boardStatusScrollContent = body; boardStatusScroll = Vector2.zero; }
            // The height is measured at 18 less than the viewport width, which leaves room for the
            // vertical scrollbar.
            float height = storyObjectiveStyle.CalcHeight(new GUIContent(body), viewport.width - 18f);
            // Text that fits is drawn as a plain label, and the scroll offset is cleared so a
            // later overflow starts at the top.
            if (height <= viewport.height) { boardStatusScroll = Vector2.zero; GUI.Label(viewport, body, storyObjectiveStyle); return; }
            Rect content = new Rect(0f, 0f, viewport.width - 18f, height + 4f);
            // The scroll view always shows a vertical bar and never a horizontal one; the content
            // rect is 4 taller than the measured text.
            boardStatusScroll = GUI.BeginScrollView(viewport, boardStatusScroll, content, false, true);
            GUI.Label(new Rect(0f, 0f, content.width, height), body, storyObjectiveStyle);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws a button face as an expanded background, an icon and a label. These are only drawn
        /// here; the method itself handles no click.
        /// </summary>
        private void DrawBoardActionButton(Rect rect, string text, BoardButtonIcon icon, Color accent)
        {
            GUI.Label(ExpandedButtonBackgroundRect(rect, 0.45f), GUIContent.none, GetPvpPopupButtonStyle());
            // Buttons under 400 wide use a 44-wide icon with 16 and 12 gaps, while wider ones use
            // a 62-wide icon with 24 and 26 gaps.
            bool compact = rect.width < 400f;
            Rect iconRect = new Rect(rect.x + (compact ? 16 : 24), rect.y + 10f, compact ? 44 : 62, rect.height - 18f);
            DrawBoardButtonIcon(iconRect, icon);
            float labelX = iconRect.xMax + (compact ? 12 : 26);
            // The label fills the rest of the button to the right of the icon and stops 10 short
            // of the right edge.
            GUI.Label(new Rect(labelX, rect.y, rect.xMax - labelX - 10f, rect.height), text, boardButtonLabelStyle);
        }
        private void DrawBoardButtonIcon(Rect rect, BoardButtonIcon icon)
        {
            // With an atlas, the enum value selects one of 3 vertically stacked cells; the
            // rectangle art below is only the fallback.
            if (boardActionIcons != null) { DrawAtlasCell(rect, boardActionIcons, (int)icon, 3, true); return; }
            Color steel = new Color32(194, 213, 221, 255), dark = new Color32(63, 82, 94, 255), orange = new Color32(255, 161, 39, 255);
            // The speaker and the castle each return early, so the drawing after the castle block
            // applies to any other icon value.
            if (icon == BoardButtonIcon.Speaker) { DrawSpeakerIcon(new Rect(rect.x + 9f, rect.y + 2f, 31f, 32f), true); return; }
            if (icon == BoardButtonIcon.Castle)
            {
                DrawSolidRect(new Rect(rect.x + 10f, rect.y + 9f, 10f, 25f), dark);
                DrawSolidRect(new Rect(rect.x + 42f, rect.y + 9f, 10f, 25f), dark);
                DrawSolidRect(new Rect(rect.x + 18f, rect.y + 16f, 28f, 18f), steel);
                DrawSolidRect(new Rect(rect.x + 9f, rect.y + 5f, 6f, 7f), steel);
                DrawSolidRect(new Rect(rect.x + 17f, rect.y + 5f, 6f, 7f), steel);
                DrawSolidRect(new Rect(rect.x + 39f, rect.y + 5f, 6f, 7f), steel);
                DrawSolidRect(new Rect(rect.x + 47f, rect.y + 5f, 6f, 7f), steel);
                DrawSolidRect(new Rect(rect.x + 27f, rect.y + 23f, 9f, 11f), new Color32(8, 22, 32, 255));
                return;
            }
            // Two runs of seven 7×5 squares step 6 right each time, one moving down and one moving
            // up by 4 per step, so they cross in the middle as an X; orange bars then mark the two
            // left ends.
            for (int i = 0; i < 7; i++) { DrawSolidRect(new Rect(rect.x + 8f + i * 6, rect.y + 3f + i * 4, 7f, 5f), steel); DrawSolidRect(new Rect(rect.x + 8f + i * 6, rect.y + 29f - i * 4, 7f, 5f), steel); }
            DrawSolidRect(new Rect(rect.x + 7f, rect.y + 29f, 15f, 5f), orange);
            DrawSolidRect(new Rect(rect.x + 7f, rect.y + 4f, 15f, 5f), orange);
        }

        /// <summary>
        /// Draws one stat row: an icon, a caption, a 10-segment bar at x+78 and a value label at
        /// x+316.
        /// </summary>
        private void DrawBoardStat(Rect rect, BoardStatIcon icon, string caption, float value, float maximum, Color color, bool showMaximum, int teamBonus)
        {
            DrawBoardStatIcon(new Rect(rect.x, rect.y + 2f, 22f, 21f), icon);
            GUI.Label(new Rect(rect.x + 28f, rect.y, 48f, rect.height), caption, boardStatLabelStyle);
            Rect bar = new Rect(rect.x + 78f, rect.y + 7f, 230f, 12f);
            GUI.DrawTexture(bar, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0.02f, 0.04f, 0.055f, 1f), 0f, 1f);
            // The maximum is floored at 1 to avoid dividing by zero, and the ratio is clamped to
            // 0–1. Each segment is (230−18)/10 = 21.2 wide, and with nine 2-pixel gaps the
            // segments fill the bar exactly.
            float ratio = Mathf.Clamp01(value / Mathf.Max(1f, maximum)); float segmentWidth = (bar.width - 18f) / 10f;
            for (int i = 0; i < 10; i++)
            {
                // Lit segments round up: value 3 of maximum 8 gives a ratio of 0.375, which lights
                // ceil(3.75) = 4 segments, and any value above zero lights at least one.
                Color segment = i < Mathf.CeilToInt(ratio * 10f) ? color : new Color(0.08f, 0.13f, 0.16f, 1f);
                GUI.DrawTexture(new Rect(bar.x + i * (segmentWidth + 2f), bar.y + 1f, segmentWidth, bar.height - 2f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, segment, 0f, 0f);
            }
            // Numbers use "0.#", so they show at most one decimal. With showMaximum it reads "3 /
            // 8"; otherwise a positive teamBonus adds "  +1", and a zero or negative bonus shows
            // the value alone.
            string text = showMaximum ? $"{value:0.#} / {maximum:0.#}" : teamBonus > 0 ? $"{value:0.#}  +{teamBonus}" : $"{value:0.#}";
            GUI.Label(new Rect(rect.x + 316f, rect.y, 89f, rect.height), text, boardStatValueStyle);
        }
        /// <summary>
        /// With an atlas, the enum value selects one of 4 vertical cells. Otherwise heart, sword
        /// and shield are drawn from rectangles and each returns early, so any other value falls
        /// through to the boot shape.
        /// </summary>
        private void DrawBoardStatIcon(Rect rect, BoardStatIcon icon)
        {
            if (boardStatIcons != null) { DrawAtlasCell(rect, boardStatIcons, (int)icon, 4, true); return; }
            Color steel = new Color32(200, 214, 220, 255), dark = new Color32(64, 82, 91, 255);
            if (icon == BoardStatIcon.Heart)
            {
                Color heart = new Color32(238, 58, 37, 255);
                DrawSolidRect(new Rect(rect.x + 3f, rect.y + 4f, 7f, 7f), heart); DrawSolidRect(new Rect(rect.x + 12f, rect.y + 4f, 7f, 7f), heart);
                DrawSolidRect(new Rect(rect.x + 1f, rect.y + 8f, 20f, 6f), heart); DrawSolidRect(new Rect(rect.x + 5f, rect.y + 14f, 12f, 4f), heart); DrawSolidRect(new Rect(rect.x + 9f, rect.y + 18f, 4f, 3f), heart); return;
            }
            if (icon == BoardStatIcon.Sword)
            {
                // Five 5×5 squares stepping 3 left and 3 down make the diagonal blade, with an
                // orange guard and a dark grip below it.
                for (int i = 0; i < 5; i++) DrawSolidRect(new Rect(rect.x + 14f - i * 3, rect.y + 1f + i * 3, 5f, 5f), steel);
                DrawSolidRect(new Rect(rect.x + 3f, rect.y + 14f, 12f, 4f), new Color32(255, 164, 38, 255));
                DrawSolidRect(new Rect(rect.x + 2f, rect.y + 17f, 5f, 4f), dark); return;
            }
            if (icon == BoardStatIcon.Shield) { DrawSolidRect(new Rect(rect.x + 3f, rect.y + 2f, 16f, 4f), steel); DrawSolidRect(new Rect(rect.x + 4f, rect.y + 6f, 14f, 9f), dark); DrawSolidRect(new Rect(rect.x + 7f, rect.y + 15f, 8f, 4f), steel); DrawSolidRect(new Rect(rect.x + 10f, rect.y + 19f, 2f, 2f), steel); return; }
            Color boot = new Color32(191, 121, 53, 255);
            DrawSolidRect(new Rect(rect.x + 8f, rect.y + 2f, 8f, 12f), boot);
            DrawSolidRect(new Rect(rect.x + 4f, rect.y + 12f, 12f, 5f), boot);
            DrawSolidRect(new Rect(rect.x + 2f, rect.y + 17f, 17f, 4f), boot);
        }
    }
}
