/*
 * Renders one board cell per DrawCell call with Unity's immediate-mode GUI, and animates supply
 * crates as they arrive. DrawCell paints layers in a fixed order: background, tile signals, frame,
 * targeting outlines, code and boost/factory badges, story markers, air-strike flash, then the
 * unit, its status labels and its HP bar. The animation uses three shared fields:
 * PrepareTacticalDropAnimation writes tacticalDropAnimationRound, tacticalDropAnimationPosition
 * and tacticalDropAnimationStartedAt, and IsTacticalDropArriving and DrawTacticalDropEffects read
 * them. While that animation runs, the static crate in the cell is hidden. The road helpers turn
 * the four neighbours of a cell into a 4-bit mask that picks a road or cyberstreet texture.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame
    {
        /// <summary>
        /// Later draws cover earlier ones. For an empty cell the method stops after drawing its
        /// crate. A revealed ghost also ends the method early, so that unit gets no modifier label,
        /// cargo badge, HP bar or trapped marker.
        /// </summary>
        private void DrawCell(Rect rect, int row, int col)
        {
            var position = new GridPos(row, col);
            // The green legal highlight appears only when no targeting mode is waiting. A pending
            // aircraft drop decides legality instead of the current selection.
            // awaitingAirStrikeTarget is not part of this check, so the legal highlight can show
            // together with the air-strike forecast outline.
            bool legal = !awaitingLyraGateTarget && !awaitingTaliaRetreat && !awaitingCassianGateTarget
                && !awaitingCassianConversionTarget && !awaitingKaelBlitzkriegTarget
                && !awaitingMaraTakeoverTarget && !awaitingJarekBreachingOrderTarget && !awaitingUnitAbilityTarget
                && (awaitingAircraftDrop
                ? model.IsLegalDrop(dropAircraft, position)
                : hasSelection && model.IsLegal(selected, position));
            // The && short-circuits, so each model check runs only while its own targeting mode is
            // active.
            bool isAirStrikeForecastTarget = awaitingAirStrikeTarget
                && model.CanExecuteMarcusAirStrike(airStrikeOfficer, position);
            bool isLyraGateTarget = awaitingLyraGateTarget
                && model.IsValidLyraGateTarget(lyraGateOrigin, position, lyraGateOfficer);
            bool isTaliaRetreatTarget = awaitingTaliaRetreat
                && model.IsValidTaliaRetreat(taliaRetreatOrigin, position, taliaRetreatUnit);
            bool isCassianGateTarget = awaitingCassianGateTarget
                && model.CanCassianAffectGate(cassianActionOrigin, position, cassianActionOfficer);
            // Any chance above zero counts as a target, however small.
            bool isCassianConversionTarget = awaitingCassianConversionTarget
                && model.CassianConversionChance(cassianActionOrigin, position, cassianActionOfficer) > 0f;
            bool isKaelBlitzkriegTarget = awaitingKaelBlitzkriegTarget
                && model.IsValidKaelBlitzkriegMove(kaelBlitzkriegOrigin, position, kaelBlitzkriegOfficer);
            bool isMaraTakeoverTarget = awaitingMaraTakeoverTarget
                && model.MaraTakeoverChance(maraTakeoverOrigin, position, maraTakeoverOfficer) > 0f;
            bool isJarekBreachingOrderTarget = awaitingJarekBreachingOrderTarget
                && model.IsValidJarekBreachingOrderTarget(jarekBreachingOrderOrigin, position, jarekBreachingOrderOfficer);
            bool isUnitAbilityTarget = awaitingUnitAbilityTarget
                && model.IsValidUnitAbilityTarget(unitAbilityOrigin, position, unitAbilityUnit, pendingUnitAbility);
            bool selectedCell = hasSelection && selected.Equals(position);
            bool inspectedCell = hasInspectedCell && this.inspectedCell.Equals(position);
            var terrain = model.Terrain[row, col];
            var special = model.Specials[row, col];
            // A terrain tile texture is looked up only for cells without a special tile; a special
            // tile always overrides it.
            Texture2D terrainTileTexture = special == SpecialTileType.None ? TerrainTileTexture(row, col) : null;
            Texture2D texture = terrainTileTexture;
            bool hasSpecialTile = special != SpecialTileType.None;
            // Story textures apply only in an active chapter-one mission, to cells with no special
            // tile and no terrain tile texture. The order is landing zone, arc, bridge, water,
            // industrial, plain. Other terrain types keep a null texture here and fall through to
            // the dictionary lookup below.
            if (texture == null && !hasSpecialTile && chapterOneMission.Active)
            {
                if (chapterOneMission.IsLandingZone(position)) texture = storyLandingTexture;
                else if (chapterOneMission.IsArcTile(position)) texture = storyArcTexture;
                else if (chapterOneMission.IsBridgeTile(position)) texture = storyBridgeTexture;
                else if (terrain == TerrainType.Water) texture = storyWaterTexture;
                else if (terrain == TerrainType.None && chapterOneMission.IsIndustrial(position)) texture = storyIndustrialTexture;
                else if (terrain == TerrainType.None) texture = storyPlainTexture;
            }
            else if (hasSpecialTile)
            {
                texture = TextureForSpecial(special);
            }
            // TryGetValue leaves texture null when the terrain has no entry, which leads to the
            // flat TerrainColor fill.
            if (texture == null) terrainTextures.TryGetValue(terrain, out texture);
            // A cell counts as road when its terrain is Road, or when it is a Stronghold next to
            // Road terrain. This holds only when the cell has neither a special tile nor a terrain
            // tile texture.
            bool roadTile = special == SpecialTileType.None && TerrainTileTexture(row, col) == null
                && (terrain == TerrainType.Road || (terrain == TerrainType.Stronghold && HasAdjacentRoad(row, col)));
            // Background priority is: special tile, connected road, terrain tile texture,
            // looked-up texture, flat colour. A chapter-one bridge tile on Road terrain therefore
            // goes to DrawConnectedRoad, not to the story bridge texture.
            if (hasSpecialTile)
                DrawSpecialTileBackground(rect, special, position);
            else if (roadTile)
                DrawConnectedRoad(rect, row, col);
            else if (terrainTileTexture != null)
                DrawTerrainTileTexture(rect, terrainTileTexture);
            else if (texture != null)
                GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
            else
                GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, TerrainColor(terrain), 0f, 0f);
            if (hasSpecialTile)
                DrawSpecialTileSignal(rect, special, position);
            else
            {
                if (chapterOneMission.Active && chapterOneMission.IsArcTile(position)) DrawArcSignal(rect);
                if (chapterOneMission.Active && chapterOneMission.IsLandingZone(position)) DrawLandingZoneSignal(rect, position);
            }
            // The button result is thrown away here. The call only draws cellStyle over the
            // background as the cell frame.
            GUI.Button(rect, GUIContent.none, cellStyle);
            // A 2-pixel light strip along the top and a 2-pixel dark strip along the bottom give
            // the cell a bevel.
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 2f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(1f, 1f, 1f, 0.16f), 0f, 0f);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 2f, rect.width, 2f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0f, 0f, 0f, 0.48f), 0f, 0f);
            if (legal)
            {
                // The green fill is inset 3 pixels on each side and has corner radius 3, so the
                // outline drawn next stays visible.
                GUI.DrawTexture(new Rect(rect.x + 3f, rect.y + 3f, rect.width - 6f, rect.height - 6f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0.15f, 1f, 0.42f, 0.32f), 0f, 3f);
                DrawCellOutline(rect, new Color32(112, 255, 75, 255), 3f);
            }
            // The target outlines are all 4 pixels wide and drawn one after another. When several
            // modes mark the same cell, the one drawn last is on top.
            if (isAirStrikeForecastTarget)
            {
                DrawCellOutline(rect, new Color32(255, 132, 44, 255), 4f);
            }
            if (isLyraGateTarget)
            {
                DrawCellOutline(rect, new Color32(181, 91, 255, 255), 4f);
            }
            if (isTaliaRetreatTarget)
            {
                DrawCellOutline(rect, new Color32(72, 230, 186, 255), 4f);
            }
            if (isCassianGateTarget)
            {
                DrawCellOutline(rect, new Color32(255, 142, 45, 255), 4f);
            }
            if (isCassianConversionTarget)
            {
                DrawCellOutline(rect, new Color32(255, 82, 52, 255), 4f);
            }
            if (isKaelBlitzkriegTarget)
            {
                DrawCellOutline(rect, new Color32(255, 174, 42, 255), 4f);
            }
            if (isJarekBreachingOrderTarget)
            {
                DrawCellOutline(rect, Cyan, 4f);
            }
            if (isMaraTakeoverTarget)
            {
                DrawCellOutline(rect, new Color32(224, 67, 104, 255), 4f);
            }
            if (isUnitAbilityTarget)
            {
                DrawCellOutline(rect, new Color32(255, 211, 82, 255), 4f);
            }
            // The cell the Talia retreat starts from gets a yellow outline, so the origin stays
            // visible next to its teal targets.
            if (awaitingTaliaRetreat && taliaRetreatOrigin.Equals(position))
            {
                DrawCellOutline(rect, new Color32(255, 211, 82, 255), 4f);
            }
            // The selection outline wins over the inspection outline; an inspected cell that is
            // also selected shows only cyan.
            if (selectedCell)
                DrawCellOutline(rect, Cyan, 4f);
            else if (inspectedCell)
                DrawCellOutline(rect, new Color32(255, 211, 82, 255), 3f);
            // Plain cells show their terrain code. A special tile that is a mission objective
            // shows the story goal code, but only while a story mission is active and the goal
            // lookup succeeds. Any other special tile shows its special code.
            string code = special == SpecialTileType.None ? TerrainCode(terrain)
                : activeStoryMission != null && model.IsMissionObjective(row, col) && TryGetActiveStoryGoal(position, out string storyCode, out _, out _) ? storyCode
                : SpecialTileCode(special);
            string boost = BoostCode(model.Boosts[row, col]);
            var boostColor = BoostBadgeColor(model.Boosts[row, col]);
            bool hasBoostBadge = boost.Length > 0;
            // The factory badge needs a cell at least 38 wide: the badge is 33 wide and sits 4
            // pixels in from the right edge.
            bool hasFactoryBadge = special == SpecialTileType.Factory && model.FactoryHasOrder[row, col] && rect.width >= 38f;
            if (code.Length > 0)
                GUI.Label(new Rect(rect.x + 5f, rect.y + 3f, 42f, 20f), code, badgeStyle);
            if (hasBoostBadge)
            {
                // The 25×23 badge sits 4 pixels in from the top-right corner. The glow behind it
                // is 2 pixels larger on every side and drawn at 0.18 alpha of the boost colour.
                var badge = new Rect(rect.xMax - 29f, rect.y + 4f, 25f, 23f);
                GUI.DrawTexture(new Rect(badge.x - 2f, badge.y - 2f, badge.width + 4f, badge.height + 4f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(boostColor.r, boostColor.g, boostColor.b, 0.18f), 0f, 6f);
                DrawChamferedFrame(badge, new Color32(5, 24, 37, 245), boostColor, 2f, 5f);
                DrawSolidRect(new Rect(badge.x + 6f, badge.y + 4f, badge.width - 12f, 2f), new Color(1f, 1f, 1f, 0.22f));
                DrawSolidRect(new Rect(badge.x + 5f, badge.yMax - 5f, badge.width - 10f, 2f), new Color(boostColor.r, boostColor.g, boostColor.b, 0.55f));
                GUI.Label(badge, boost, boostBadgeStyle);
            }
            if (hasFactoryBadge)
            {
                int turns = model.FactoryTurnsRemaining[row, col];
                var factoryBadge = new Rect(rect.xMax - 37f, rect.yMax - 22f, 33f, 18f);
                DrawChamferedFrame(factoryBadge, new Color32(12, 25, 31, 245), FactoryAccent(row, col), 1f, 3f);
                // A count of zero or less shows "OK" in place of the turns left.
                GUI.Label(factoryBadge, turns > 0 ? turns + "T" : "OK", boostBadgeStyle);
            }
            string objectiveLabel = string.Empty;
            var objectiveKind = StoryObjectiveKind.Hold;
            bool hasStoryMarker = false;
            // For mission objective cells the marker comes from the tile's special settings, and
            // the mission's own marker lookup is skipped. Other cells ask the mission, which may
            // give no marker at all.
            if (chapterOneMission.Active && model.IsMissionObjective(row, col))
            {
                var settings = model.GetSpecialSettings(row, col);
                objectiveLabel = ArchBattleModel.ObjectiveCode(settings);
                objectiveKind = StoryObjectiveKindFor(settings.ObjectiveType);
                hasStoryMarker = true;
            }
            else if (chapterOneMission.Active)
            {
                hasStoryMarker = chapterOneMission.TryGetMarker(position, out objectiveLabel, out objectiveKind);
            }
            if (hasStoryMarker)
            {
                var markerColor = StoryMarkerColor(objectiveKind);
                DrawCellOutline(new Rect(rect.x + 2f, rect.y + 2f, rect.width - 4f, rect.height - 4f), markerColor, 2f);
                var markerBound = new Rect(rect.x + 4f, rect.yMax - 23f, 32f, 19f);
                DrawChamferedFrame(markerBound, new Color32(3, 15, 24, 235), markerColor, 1f, 3f);
                GUI.Label(markerBound, objectiveLabel, boostBadgeStyle);
            }
            // The flash plays during the last 0.45 s before airStrikeImpactUntil. Progress is 1
            // minus the clamped share of that window still left: 0.45 s left gives 0, 0.225 s
            // gives 0.5, and with more time left it stays at 0. At 0.5 the outer blast is
            // lerp(0.18, 0.82, 0.5) = 0.5 of the cell width and the core is 0.22. Both fade out as
            // progress reaches 1.
            if (airStrikeImpactCell.HasValue)
            {
                if (airStrikeImpactCell.Value.Equals(position) && Time.time < airStrikeImpactUntil)
                {
                    float impactProgress = 1f - Mathf.Clamp01((airStrikeImpactUntil - Time.time) / 0.45f);
                    float blastSize = Mathf.Lerp(rect.width * 0.18f, rect.width * 0.82f, impactProgress);
                    GUI.DrawTexture(new Rect(rect.center.x - blastSize * 0.5f, rect.center.y - blastSize * 0.5f, blastSize, blastSize), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(1f, 0.28f, 0.04f, 0.55f * (1f - impactProgress)), 0f, 12f);
                    float coreSize = Mathf.Lerp(rect.width * 0.34f, rect.width * 0.1f, impactProgress);
                    GUI.DrawTexture(new Rect(rect.center.x - coreSize * 0.5f, rect.center.y - coreSize * 0.5f, coreSize, coreSize), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(1f, 0.9f, 0.38f, 0.9f * (1f - impactProgress)), 0f, 4f);
                }
            }
            // An empty cell only shows its crate, full size and centred, before the method
            // returns.
            var piece = model.Board[row, col];
            if (piece == null)
            {
                DrawTacticalDrop(rect, model.TacticalDrops[row, col], false, position);
                return;
            }
            var unitTexture = TextureFor(piece);
            // The unit takes 90% of the width and 79% of the height from near the top, which
            // leaves the band from 87% down for the HP bar.
            var unitRect = new Rect(rect.x + rect.width * 0.05f, rect.y + rect.height * 0.04f, rect.width * 0.9f, rect.height * 0.79f);
            var ownerAccent = piece.Owner == Player.P1 ? Cyan : Orange;
            // Behind the unit sits a glow 4 pixels larger, cyan for P1 and orange for any other
            // owner.
            GUI.DrawTexture(new Rect(unitRect.x - 4f, unitRect.y - 4f, unitRect.width + 8f, unitRect.height + 8f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(ownerAccent.r, ownerAccent.g, ownerAccent.b, 0.16f), 0f, 12f);
            if (unitTexture != null)
                GUI.DrawTexture(unitRect, ArmyColorTextureFor(piece, unitTexture), ScaleMode.ScaleToFit, true);
            else
                GUI.Label(unitRect, piece.IsOfficer ? "OFF" : UnitRules.Code(piece.Type), subtitleStyle);
            // With a unit present, the crate is drawn small in the bottom-right corner over the
            // unit.
            DrawTacticalDrop(rect, model.TacticalDrops[row, col], true, position);
            // A revealed ghost gets a purple wash and the GHOST label, then the method returns.
            // The status branches below never run for it.
            bool revealGhost = ShouldRevealNyxGhost(piece);
            if (revealGhost)
            {
                GUI.DrawTexture(unitRect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0.48f, 0.22f, 0.72f, 0.48f), 0f, 7f);
                GUI.Label(new Rect(rect.x + 3f, rect.yMax - 23f, rect.width - 6f, 19f), "GHOST", boostBadgeStyle);
                return;
            }
            else if (model.IsNyxFrozen(piece))
            {
                GUI.DrawTexture(unitRect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0.32f, 0.72f, 1f, 0.42f), 0f, 7f);
                GUI.Label(new Rect(rect.x + 3f, rect.yMax - 23f, rect.width - 6f, 19f), "FREEZE · " + model.NyxFrozenRoundsRemaining(piece) + "R", boostBadgeStyle);
            }
            else if (model.IsTaliaHidden(piece))
            {
                GUI.DrawTexture(unitRect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0.03f, 0.22f, 0.21f, 0.48f), 0f, 7f);
                GUI.Label(new Rect(rect.x + 3f, rect.yMax - 23f, rect.width - 6f, 19f), Localization.T("TARN " + model.TaliaHiddenRoundsRemaining(piece), "HIDE " + model.TaliaHiddenRoundsRemaining(piece)), boostBadgeStyle);
            }
            else if (model.IsDroneDefenceDebuffed(piece))
            {
                GUI.Label(new Rect(rect.x + 3f, rect.yMax - 23f, rect.width - 6f, 19f), "DEF −1 · " + model.DroneDebuffRoundsRemaining(piece) + "R", boostBadgeStyle);
            }
            // The tactical modifier label sits at yMax − 42, one 19-pixel row above the status
            // label, so both can show at once.
            string tacticalModifier = TacticalModifierLabel(piece);
            if (!string.IsNullOrEmpty(tacticalModifier))
                GUI.Label(new Rect(rect.x + 3f, rect.yMax - 42f, rect.width - 6f, 19f), tacticalModifier, boostBadgeStyle);
            if (piece.IsTransport && piece.HasCargo)
            {
                // The cargo badge is a quarter of the cell width, clamped to 14–20. A 64-wide cell
                // gives 16, a 100-wide cell gives 20.
                float cargoSize = Mathf.Clamp(rect.width * 0.25f, 14f, 20f);
                var cargoRect = new Rect(unitRect.xMax - cargoSize, unitRect.yMax - cargoSize, cargoSize, cargoSize);
                DrawChamferedFrame(cargoRect, new Color32(4, 22, 34, 250), ownerAccent, 2f, 4f);
                GUI.Label(cargoRect, piece.CargoCount.ToString(), boostBadgeStyle);
            }
            // An unrevealed ghost reports its rules maximum HP, so its bar looks full. Every other
            // unit shows its real HP.
            float displayedHp = piece.IsNyxGhost && !revealGhost ? UnitRules.For(piece).Hp : piece.Hp;
            float maxHp = UnitRules.For(piece).Hp;
            // Clamping keeps the fill inside the bar: 3 of 6 HP fills half the width, and HP above
            // the rules maximum fills it fully.
            float hpRatio = Mathf.Clamp01(displayedHp / maxHp);
            // The bar is 7.5% of the cell height but never thinner than 3 pixels.
            var hpBar = new Rect(rect.x + rect.width * 0.1f, rect.y + rect.height * 0.87f, rect.width * 0.8f, Mathf.Max(3f, rect.height * 0.075f));
            GUI.DrawTexture(hpBar, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0.1f, 0.1f, 0.1f), 0f, 2f);
            GUI.DrawTexture(new Rect(hpBar.x, hpBar.y, hpBar.width * hpRatio, hpBar.height), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, piece.Owner == Player.P1 ? Cyan : Orange, 0f, 2f);
            // Locked cells in the chapter-one mission get a purple outline and a localized trapped
            // label, drawn last so they sit over the unit.
            if (chapterOneMission.Active && chapterOneMission.IsLocked(position))
            {
                DrawCellOutline(rect, new Color32(190, 110, 255, 255), 3f);
                GUI.Label(new Rect(rect.x + 2f, rect.yMax - 22f, rect.width - 4f, 20f), Localization.T("EINGESCHL.", "TRAPPED"), boostBadgeStyle);
            }
        }

        /// <summary>
        /// Scans row by row for the first crate whose spawn round equals the current round. Only
        /// that one cell is animated; other crates spawned in the same round are drawn statically.
        /// The start time is reset only when the round or position changes, so calling this every
        /// frame does not restart the animation. If no crate spawned this round, the round is set
        /// to −1, which turns the animation off.
        /// </summary>
        private void PrepareTacticalDropAnimation()
        {
            for (int row = 0; row < model.Rows; row++)
            {
                for (int col = 0; col < model.Columns; col++)
                {
                    if (model.TacticalDrops[row, col] == TacticalDropType.None) continue;
                    if (model.TacticalDropSpawnRounds[row, col] != model.Round) continue;
                    var position = new GridPos(row, col);
                    if (tacticalDropAnimationRound != model.Round || !tacticalDropAnimationPosition.Equals(position))
                    {
                        tacticalDropAnimationRound = model.Round;
                        tacticalDropAnimationPosition = position;
                        tacticalDropAnimationStartedAt = Time.unscaledTime;
                    }
                    return;
                }
            }
            tacticalDropAnimationRound = -1;
        }

        /// <summary>
        /// True for 2.25 s after the animation starts, and only for the animated cell in the
        /// current round. It uses unscaled time, so Time.timeScale does not slow or stop it.
        /// </summary>
        private bool IsTacticalDropArriving(GridPos position)
            => tacticalDropAnimationRound == model.Round
                && tacticalDropAnimationPosition.Equals(position)
                && Time.unscaledTime - tacticalDropAnimationStartedAt < 2.25f;

        private void DrawTacticalDropEffects(int firstRow, int firstColumn, int visibleRows, int visibleColumns, float gap, float cellSize, Vector2 gridOrigin)
        {
            // A pending drop whose cell is on screen gets a spinning ring that marks where the
            // next crate will land.
            if (model.HasPendingTacticalDrop
                && TryGetVisibleBoardCell(model.PendingTacticalDropPosition, firstRow, firstColumn,
                    visibleRows, visibleColumns, gap, cellSize, gridOrigin, out var incomingCell))
            {
                DrawTacticalArcRing(incomingCell);
            }

            if (tacticalDropAnimationRound != model.Round
                || !TryGetVisibleBoardCell(tacticalDropAnimationPosition, firstRow, firstColumn,
                    visibleRows, visibleColumns, gap, cellSize, gridOrigin, out var visibleCell))
            {
                return;
            }

            float elapsed = Time.unscaledTime - tacticalDropAnimationStartedAt;
            // The animation stops at the same 2.25 s cutoff as IsTacticalDropArriving, and from
            // then on DrawTacticalDrop shows the static crate.
            if (elapsed >= 2.25f) return;

            // The aircraft texture is loaded on first use. If the load returns null, it is tried
            // again on later frames and the aircraft is not drawn.
            if (tacticalDropAircraftTexture == null)
                tacticalDropAircraftTexture = Resources.Load<Texture2D>("Units/white-aircraft");
            const float passDuration = 1.45f;
            float aircraftSize = cellSize * 0.78f;
            // The direction flips every three rounds, because integer division groups the rounds:
            // rounds 3–5 give 1 (odd, flag true) and rounds 6–8 give 2 (flag false). When the flag
            // is true the aircraft crosses from the left edge of the board to the right; otherwise
            // from right to left.
            bool eastToWest = model.Round / 3 % 2 == 1;
            float entryX = CurrentBoardX - aircraftSize;
            float exitX = CurrentBoardX + CurrentBoardExtent + aircraftSize;
            float startX = eastToWest ? entryX : exitX;
            float endX = eastToWest ? exitX : entryX;
            // The x position of the aircraft centre moves linearly from start to end over the 1.45
            // s pass. It starts and ends one aircraft width outside the board.
            float progress = Mathf.Lerp(startX, endX, Mathf.Clamp01(elapsed / passDuration));
            var aircraftRect = new Rect(progress - aircraftSize * 0.5f,
                visibleCell.center.y - aircraftSize * 0.72f, aircraftSize, aircraftSize);
            if (tacticalDropAircraftTexture != null)
            {
                // The GUI matrix is saved before the rotation and restored after the draw, so the
                // tilt does not affect later GUI calls.
                var oldMatrix = GUI.matrix;
                RotateGuiAroundDesignPivot(eastToWest ? 45f : -135f, aircraftRect.center);
                GUI.DrawTexture(aircraftRect, tacticalDropAircraftTexture,
                    ScaleMode.ScaleToFit, true);
                GUI.matrix = oldMatrix;
            }

            // The crate is released when the aircraft passes the target cell's centre. The release
            // time is that centre's share of the flight path times the pass duration. With start
            // 0, end 1000 and a centre at 250, that is 0.25 × 1.45 = 0.3625 s. Until then only the
            // aircraft is drawn.
            float releaseTime = Mathf.Clamp01((visibleCell.center.x - startX) / (endX - startX)) * passDuration;
            if (elapsed < releaseTime) return;

            // The descent takes 0.85 s. It is eased with SmoothStep from 0.75 of a cell above the
            // cell's top down to the cell centre.
            float descentProgress = Mathf.Clamp01((elapsed - releaseTime) / 0.85f);
            float crateSize = cellSize * 0.25f;
            var containerCenter = new Vector2(visibleCell.center.x,
                Mathf.Lerp(visibleCell.y - cellSize * 0.75f, visibleCell.center.y,
                    Mathf.SmoothStep(0f, 1f, descentProgress)));
            float canopyWidth = cellSize * 0.56f;
            float canopyHeight = cellSize * 0.18f;
            // The canopy starts 0.42 of a cell above the crate. The gap shrinks to 65% of that,
            // about 0.27 of a cell, as the crate lands.
            var canopyCenter = containerCenter + new Vector2(0f,
                -cellSize * 0.42f * (1f - descentProgress * 0.35f));
            // Two ropes run from the canopy sides to the upper corners of the crate.
            DrawArenaSupplyRope(canopyCenter + new Vector2(-canopyWidth * 0.38f, canopyHeight * 0.25f),
                containerCenter + new Vector2(-crateSize * 0.32f, -crateSize * 0.40f));
            DrawArenaSupplyRope(canopyCenter + new Vector2(canopyWidth * 0.38f, canopyHeight * 0.25f),
                containerCenter + new Vector2(crateSize * 0.32f, -crateSize * 0.40f));
            GUI.DrawTexture(new Rect(canopyCenter.x - canopyWidth * 0.5f,
                    canopyCenter.y - canopyHeight * 0.5f, canopyWidth, canopyHeight),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                new Color(0.85f, 0.88f, 0.75f, 1f), 0f, canopyHeight * 0.45f);
            GUI.DrawTexture(new Rect(canopyCenter.x - canopyWidth * 0.1f,
                    canopyCenter.y - canopyHeight * 0.5f, canopyWidth * 0.2f, canopyHeight),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, Orange, 0f,
                canopyHeight * 0.3f);
            // The crate type is read from the model at the animated position. If no texture is
            // found, the canopy and ropes still show without a crate.
            var crate = model.TacticalDrops[tacticalDropAnimationPosition.Row, tacticalDropAnimationPosition.Col];
            var texture = TacticalDropTexture(crate);
            if (texture != null)
            {
                GUI.DrawTexture(new Rect(containerCenter.x - crateSize * 0.5f,
                        containerCenter.y - crateSize * 0.5f, crateSize, crateSize),
                    texture, ScaleMode.ScaleToFit, true);
            }
        }

        /// <summary>
        /// Converts a board position into its screen rectangle inside the visible window. Each cell
        /// step is cellSize + gap. For example, with firstRow 2, firstColumn 3, position (4, 5),
        /// cellSize 40 and gap 2, the visible index is (2, 2) and the rect starts 84 pixels right
        /// of and below gridOrigin. Positions outside the window return false with a default rect.
        /// </summary>
        private static bool TryGetVisibleBoardCell(GridPos position, int firstRow, int firstColumn,
            int visibleRows, int visibleColumns, float gap, float cellSize, Vector2 gridOrigin, out Rect cell)
        {
            int visibleRow = position.Row - firstRow;
            int visibleColumn = position.Col - firstColumn;
            if (visibleRow < 0 || visibleColumn < 0 || visibleRow >= visibleRows || visibleColumn >= visibleColumns)
            {
                cell = default;
                return false;
            }
            cell = new Rect(gridOrigin.x + visibleColumn * (cellSize + gap),
                gridOrigin.y + visibleRow * (cellSize + gap), cellSize, cellSize);
            return true;
        }

        /// <summary>
        /// Draws 12 short arcs evenly spaced around the cell centre at 39% of the width. Each arc
        /// covers 0.1125π of its 2π/12 slot, and the ring turns at 2.2 radians per second. A
        /// fainter inner ring at 78% of the radius sits beneath. Line widths have fixed minimums,
        /// so small cells still show them.
        /// </summary>
        private static void DrawTacticalArcRing(Rect cell)
        {
            float radius = cell.width * 0.39f;
            float rotation = Time.unscaledTime * 2.2f;
            var flame = new Color(1f, 0.37f, 0.08f, 0.92f);
            const int spokes = 12;
            for (int spoke = 0; spoke < spokes; spoke++)
            {
                float angle = rotation + spoke * Mathf.PI * 2f / spokes;
                float next = angle + Mathf.PI * 0.1125f;
                DrawArenaVfxLine(
                    cell.center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius,
                    cell.center + new Vector2(Mathf.Cos(next), Mathf.Sin(next)) * radius,
                    Mathf.Max(1.5f, cell.width * 0.025f), flame);
            }
            DrawArenaVfxRing(cell.center, radius * 0.78f, Mathf.Max(1f, cell.width * 0.014f),
                new Color(1f, 0.72f, 0.18f, 0.45f));
        }

        private Texture2D TacticalDropTexture(TacticalDropType drop)
        {
            // Only indices 0, 2, 4 and 6 of the cache are used, so arenaSupplyTextures needs at
            // least seven entries. Any type other than Ammo, Healing or Shield, None included,
            // maps to the general supply texture at index 6.
            int index = drop == TacticalDropType.Ammo ? 0
                : drop == TacticalDropType.Healing ? 2
                : drop == TacticalDropType.Shield ? 4
                : 6;
            // A texture is loaded on first request and cached. If the load returns null, it is
            // tried again on the next call.
            if (arenaSupplyTextures[index] == null)
            {
                string name = index == 0 ? "ArenaSupplies/ammo1"
                    : index == 2 ? "ArenaSupplies/medi1"
                    : index == 4 ? "ArenaSupplies/shield"
                    : "ArenaSupplies/supply-drop";
                arenaSupplyTextures[index] = Resources.Load<Texture2D>(name);
            }
            return arenaSupplyTextures[index];
        }

        private void DrawTacticalDrop(Rect cell, TacticalDropType drop, bool compact, GridPos position)
        {
            // The static crate is hidden while its arrival animation plays, so it does not show
            // before the parachute lands.
            if (drop == TacticalDropType.None || IsTacticalDropArriving(position)) return;
            // The compact crate is 32% of the width and sits in the bottom-right corner next to a
            // unit. The full crate is 58% of the width and centred in an empty cell.
            float size = compact ? cell.width * 0.32f : cell.width * 0.58f;
            var crate = compact
                ? new Rect(cell.xMax - size - 3f, cell.yMax - size - 5f, size, size)
                : new Rect(cell.center.x - size * 0.5f, cell.center.y - size * 0.5f, size, size);
            Color accent = drop == TacticalDropType.Ammo ? Orange
                : drop == TacticalDropType.Healing ? new Color32(76, 235, 125, 255)
                : drop == TacticalDropType.Shield ? Cyan : MenuYellow;
            GUI.DrawTexture(new Rect(crate.x - 2f, crate.y - 2f, crate.width + 4f, crate.height + 4f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0f, 0f, 0f, 0.72f), 0f, 5f);
            DrawCellOutline(crate, accent, Mathf.Max(1f, cell.width * 0.025f));
            var texture = TacticalDropTexture(drop);
            if (texture != null)
                GUI.DrawTexture(crate, texture, ScaleMode.ScaleToFit, true);
        }

        private void DrawConnectedRoad(Rect rect, int row, int col)
        {
            // This method only builds the mask from IsRoadConnection; it does not check the range
            // of the neighbour coordinates itself.
            bool left = IsRoadConnection(row, col - 1);
            bool right = IsRoadConnection(row, col + 1);
            bool above = IsRoadConnection(row - 1, col);
            bool below = IsRoadConnection(row + 1, col);
            // On chapter-one bridge tiles the connections are forced to left and right only,
            // whatever the neighbours are.
            if (chapterOneMission.Active && chapterOneMission.IsBridgeTile(new GridPos(row, col)))
            {
                left = right = true;
                above = below = false;
            }
            // Each side sets one bit: left 1, right 2, above 4, below 8. For example, left plus
            // below gives 9, and a bridge tile always gives 3.
            int connections = (left ? 1 : 0)
                | (right ? 2 : 0)
                | (above ? 4 : 0)
                | (below ? 8 : 0);

            var texture = IsCyberstreetTile(row, col)
                ? GetCyberstreetTileTexture(connections)
                : GetRoadTileTexture(connections);

            GUI.DrawTexture(rect, texture, ScaleMode.StretchToFill, true);
        }

        private bool IsCyberstreetTile(int row, int col)
        {
            // The bounds check runs first, so an outside position returns false before
            // TerrainTiles is indexed. The name comparison ignores case.
            return model.IsInside(new GridPos(row, col))
                && string.Equals(model.TerrainTiles[row, col], CyberstreetTerrainTile, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only Road terrain counts here, so a stronghold is not drawn as road when its only
        /// neighbours are other strongholds.
        /// </summary>
        private bool HasAdjacentRoad(int row, int col)
        {
            return IsRoadTerrain(row, col - 1) || IsRoadTerrain(row, col + 1)
                || IsRoadTerrain(row - 1, col) || IsRoadTerrain(row + 1, col);
        }

        private bool IsRoadTerrain(int row, int col)
        {
            var position = new GridPos(row, col);
            // Neighbours off the board count as non-road, because IsInside is checked before
            // Terrain is indexed.
            return model.IsInside(position) && model.Terrain[row, col] == TerrainType.Road;
        }
    }
}
