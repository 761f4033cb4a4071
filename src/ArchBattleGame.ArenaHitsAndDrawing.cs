/*
 * Resolves arena bullet hits into damage, ends or abandons an arena fight by writing the result
 * back to the board model, and draws the arena screen with its HUD and unit sprites. Hit turns one
 * bullet into a damage value by multiplying terrain, team boosts, unit buffs, tactical modifiers
 * and cover. It then lowers the arena HP of the side that was struck. When that HP reaches zero it
 * calls EndArena, which copies HP back to the units, moves or removes them on the board and either
 * starts a Talia retreat or finishes the turn. DrawArena runs as a single IMGUI pass, layering the
 * backdrop, obstacles, effects, units, projectiles, HUD and the pause or countdown overlays in
 * that order.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// FromAttacker means the attacker fired the shot, so hitAttacker true means the defender
        /// is the one struck. Every ternary below picks the target's values on the defender side
        /// and the shooter's values on the attacker side.
        /// </summary>
        void Hit(Bullet shot)
        {
            bool hitAttacker = shot.FromAttacker;
            // An active shield on the struck side cancels the hit entirely, before any impact
            // effect is drawn.
            float targetShield = hitAttacker ? defenderShieldRemaining : attackerShieldRemaining;
            if (targetShield > 0f)
            {
                return;
            }
            UnitType attackerType = hitAttacker ? arenaAttacker.Type : arenaDefender.Type;
            ArenaUnitConfig shooterConfig = hitAttacker ? attackerConfig : defenderConfig;
            Vector2 targetPosition = hitAttacker ? defenderPosition : attackerPosition;
            // The impact effect is spawned before the Selene dodge roll. A dodged shot therefore
            // still shows an impact but plays no hit animation and deals no damage.
            SpawnImpact(shot.Position, shot.Type, hitAttacker, shot.Owner == Player.P1 ? Cyan : Orange);
            bool targetNearDestructibleCover = IsNearCover(targetPosition);
            TerrainType attackerTerrain = hitAttacker ? model.Terrain[arenaFrom.Row, arenaFrom.Col] : model.Terrain[arenaTo.Row, arenaTo.Col];
            TerrainType defenderTerrain = hitAttacker ? model.Terrain[arenaTo.Row, arenaTo.Col] : model.Terrain[arenaFrom.Row, arenaFrom.Col];
            Player attackingPlayer = hitAttacker ? arenaAttacker.Owner : arenaDefender.Owner;
            Player defendingPlayer = hitAttacker ? arenaDefender.Owner : arenaAttacker.Owner;
            // Each team boost adds 10%. For example, two Attack boosts give 1.2 and no boosts give
            // 1.0.
            float attackMultiplier = 1f + model.TeamBoostCount(attackingPlayer, BoostType.Attack) * 0.1f;
            float defenceMultiplier = 1f + model.TeamBoostCount(defendingPlayer, BoostType.Defence) * 0.1f;
            UnitState targetUnit = hitAttacker ? arenaDefender : arenaAttacker;
            // A Selene fighter that is struck has a 50% chance to ignore the hit.
            if (targetUnit.IsSeleneFighter && UnityEngine.Random.value < 0.5f)
            {
                return;
            }
            if (hitAttacker)
            {
                defenderUnitVisual.PlayHit(Time.time);
            }
            else
            {
                attackerUnitVisual.PlayHit(Time.time);
            }
            UnitState attackingUnit = hitAttacker ? arenaAttacker : arenaDefender;
            // When the shooter's Selene buff is active, this equals one extra attack point as a
            // ratio. For example, effective Attack 4 gives (4+1)/4 = 1.25. The Mathf.Max keeps a
            // zero Attack from dividing by zero.
            float seleneAttackMultiplier = model.IsSeleneAttackBuffed(attackingUnit)
                ? (UnitRules.For(attackingUnit).Attack + 1f) / Mathf.Max(1f, UnitRules.For(attackingUnit).Attack)
                : 1f;
            // The breaching order only applies to shots from the attacker. It removes the
            // defender's terrain defence and the cover reduction in the formula below.
            bool jarekActive = hitAttacker && attackerJarekBreachingOrderActive;
            UnitStats targetStats = UnitRules.For(targetUnit.Type);
            UnitStats targetEffectiveStats = UnitRules.For(targetUnit);
            // Compares base Defence with effective Defence. Base 2 with effective 4 gives 3/5 =
            // 0.6, so defence buffs reduce damage. The factor is floored at 0.35.
            float defenceBuffFactor = UnityEngine.Mathf.Max(0.35f, (targetStats.Defence + 1f) / (targetEffectiveStats.Defence + 1f));
            // Tactical attack modifier as a ratio of effective Attack, floored at 0.25. Attack 4
            // with a +1 modifier gives 5/4 = 1.25.
            float attackAdvantage = UnityEngine.Mathf.Max(
                0.25f,
                (UnitRules.For(attackingUnit).Attack + model.TacticalAttackModifier(attackingUnit))
                    / UnityEngine.Mathf.Max(1f, UnitRules.For(attackingUnit).Attack));
            // A positive tactical defence modifier lowers damage. Defence 2 with a +1 modifier
            // gives 3/4 = 0.75. The result is floored at 0.25, and the denominator is kept at
            // least 1.
            float tacticalDefenceFactor = UnityEngine.Mathf.Max(
                0.25f,
                (targetEffectiveStats.Defence + 1f)
                    / UnityEngine.Mathf.Max(1f, targetEffectiveStats.Defence + model.TacticalDefenceModifier(targetUnit) + 1f));
            // Worked example, with every buff factor at 1 and no breaching order: shooter on Hill
            // (1.12) and target in Forest (1.10) give 1.018. One Attack boost raises this to about
            // 1.12, and the target being near cover scales it to about 0.87.
            float damageMultiplier = TerrainDamage(attackerTerrain) / (jarekActive ? 1f : TerrainDefence(defenderTerrain))
                * attackMultiplier / defenceMultiplier * defenceBuffFactor * attackAdvantage * tacticalDefenceFactor
                * seleneAttackMultiplier
                * (targetNearDestructibleCover && !jarekActive ? 0.78f : 1f);
            // Damage never drops below 0.1, however many reducing factors stack. With config
            // Damage 10 and the example multiplier above, a shot at DamageScale 1 deals about 8.7.
            float damage = UnityEngine.Mathf.Max(
                0.1f,
                shooterConfig.Damage * damageMultiplier * shot.DamageScale);
            if (hitAttacker)
            {
                defenderHp -= damage;
                // The hit counter is credited to the shooter's owner, not to the unit that was
                // struck.
                if (arenaAttacker.Owner == Player.P1) hitsP1++; else hitsP2++;
                if (defenderHp <= 0f)
                {
                    defenderHp = 0f;
                    // A null onlineManager counts as not client-only, so offline games end the
                    // arena here. A client-only peer only clamps HP to zero at this point.
                    if (onlineManager?.IsClientOnly != true)
                    {
                        EndArena(true);
                    }
                }
            }
            else
            {
                attackerHp -= damage;
                if (arenaDefender.Owner == Player.P1) hitsP1++; else hitsP2++;
                if (attackerHp <= 0f)
                {
                    attackerHp = 0f;
                    if (onlineManager?.IsClientOnly != true)
                    {
                        EndArena(false);
                    }
                }
            }
            // EndArena switches screen to Board, so a killing shot does not apply the ram push.
            if (shot.KaelRamShot
                && screen == ScreenMode.Arena)
            {
                // The push moves the unit that was struck, which is the opposite side of the
                // shooter.
                ApplyKaelRamPush(!hitAttacker, shot.Direction);
            }
            // The explosion sound or effect is chosen by the shooter's unit type.
            PlayExplosion(attackerType);
        }

        /// <summary>
        /// Pushes one arena unit along x by up to 88 units in steps of at most 8, which is eleven
        /// full steps. Each step goes through MoveArenaUnit, so obstacles and bounds limit the
        /// push. The loop stops early once a step moves the unit by less than 0.1 (squared length
        /// under 0.01). Without that check a blocked unit would keep looping until the whole 88
        /// units had been spent. The final position is written back to the matching position field.
        /// </summary>
        void ApplyKaelRamPush(bool targetAttacker, float direction)
        {
            Vector2 target = targetAttacker ? attackerPosition : defenderPosition;
            float remaining = 88f;
            while (remaining > 0f)
            {
                float step = Mathf.Min(8f, remaining);
                Vector2 next = MoveArenaUnit(target, new Vector2(direction, 0f), step);
                if ((next - target).sqrMagnitude < 0.01f) break;
                target = next;
                remaining -= step;
            }
            if (targetAttacker) attackerPosition = target; else defenderPosition = target;
        }

        /// <summary>
        /// Returns true when the unit's centre lies within 36 units of any obstacle's rectangle.
        /// The +24 offsets turn the top-left position of a 48-unit unit box into its centre.
        /// Example: centre (124,124) and an obstacle with xMin 150 whose y-range covers 124 give a
        /// nearest point of (150,124). The distance is then 26, so the unit counts as near cover.
        /// </summary>
        bool IsNearCover(Vector2 point)
        {
            // Obstacles are AABBs; point-to-centre distance is wrong along long walls.
            foreach (Obstacle obstacle in obstacles)
            {
                // Clamping each coordinate into the rectangle gives the closest point on or inside
                // it. A centre inside an obstacle therefore has distance 0.
                float nearestX = Mathf.Clamp(point.x + 24f, obstacle.Rect.xMin, obstacle.Rect.xMax);
                float nearestY = Mathf.Clamp(point.y + 24f, obstacle.Rect.yMin, obstacle.Rect.yMax);
                if (Vector2.Distance(new Vector2(nearestX, nearestY), point + new Vector2(24f, 24f)) < 36f) return true;
            }
            return false;
        }

        /// <summary>
        /// Multiplier for damage dealt from a terrain. Hill and Stronghold raise it, Forest and
        /// Swamp lower it, and every other terrain gives 1.
        /// </summary>
        static float TerrainDamage(TerrainType terrain)
        {
            switch (terrain)
            {
                case TerrainType.Forest:    return 0.88f;
                case TerrainType.Hill:      return 1.12f;
                case TerrainType.Stronghold:return 1.08f;
                case TerrainType.Swamp:     return 0.95f;
                default:                    return 1f;
            }
        }

        /// <summary>
        /// Divisor applied to damage taken on a terrain. Values above 1 (Forest, Stronghold)
        /// protect the unit, while Road at 0.95 makes it take slightly more.
        /// </summary>
        static float TerrainDefence(TerrainType terrain)
        {
            switch (terrain)
            {
                case TerrainType.Forest:    return 1.10f;
                case TerrainType.Stronghold:return 1.12f;
                case TerrainType.Road:      return 0.95f;
                default:                    return 1f;
            }
        }

        /// <summary>
        /// Applies the arena result to the board model. The defeated unit either retreats as an
        /// officer or counts as a loss for its owner. The board cells are then updated for the
        /// winner. The arena HP fields are copied back to the units, clamped at zero.
        /// </summary>
        void EndArena(bool attackerWon)
        {
            // This is read before any board or HP change, so the Talia check sees the attacker's
            // state from the fight.
            bool taliaDelayCanStart = model.IsTaliaHidden(arenaAttacker) && arenaAttacker.TaliaHiddenAttackAvailable;
            arenaAttacker.Hp = Mathf.Max(0f, attackerHp);
            arenaDefender.Hp = Mathf.Max(0f, defenderHp);
            GridPos arenaJumpGateResolution;
            if (attackerWon)
            {
                // A retreating officer is not counted as a loss and gets a queued status message
                // instead.
                if (TryRetreatDefeatedOfficer(arenaDefender))
                {
                    QueueOfficerRetreatStatus(arenaDefender);
                }
                else if (arenaDefender.Owner == Player.P1)
                {
                    lossesP1++;
                }
                else
                {
                    lossesP2++;
                }
                // The attacker takes the defender's cell and its own cell is emptied. The defender
                // is no longer referenced by the board, even when it retreated as an officer.
                model.Board[arenaTo.Row, arenaTo.Col] = arenaAttacker;
                model.Board[arenaFrom.Row, arenaFrom.Col] = null;
                GridPos landedCell = arenaTo;
                // When the landing cell resolves through a jump gate, the supply reinforcement
                // check uses the resolved cell instead of arenaTo.
                if (model.TryResolveJumpGate(landedCell, out arenaJumpGateResolution))
                {
                    landedCell = arenaJumpGateResolution;
                }
                model.TryResolveSupplyReinforcement(landedCell);
            }
            else
            {
                if (TryRetreatDefeatedOfficer(arenaAttacker))
                {
                    QueueOfficerRetreatStatus(arenaAttacker);
                }
                else if (arenaAttacker.Owner == Player.P1)
                {
                    lossesP1++;
                }
                else
                {
                    lossesP2++;
                }
                // A losing attacker is removed from its origin cell, and the defender keeps its
                // own cell.
                model.Board[arenaFrom.Row, arenaFrom.Col] = null;
                model.Board[arenaTo.Row, arenaTo.Col] = arenaDefender;
            }
            screen = ScreenMode.Board;
            if (taliaDelayCanStart)
            {
                model.EndTaliaHiddenAttack(arenaAttacker);
                // If a Talia retreat starts, it takes over, and FinishTurn is not called here.
                if (BeginTaliaRetreat(arenaAttacker))
                {
                    return;
                }
            }

            FinishTurn();
        }

        /// <summary>
        /// Officers whose defeat mode is Retreat survive with 0.1 HP and are flagged as retreated.
        /// A null unit, a non-officer or any other defeat mode returns false and leaves the unit
        /// unchanged.
        /// </summary>
        static bool TryRetreatDefeatedOfficer(UnitState unit)
        {
            if (unit?.IsOfficer != true
                || unit.Officer.DefeatMode != OfficerDefeatMode.Retreat)
            {
                return false;
            }
            unit.Hp = 0.1f;
            unit.OfficerRetreated = true;
            return true;
        }

        /// <summary>
        /// Picks the officer's German or English retreat text by the current language. When that
        /// text is blank, it uses a generic localized line built from DisplayName. Non-officer or
        /// null units queue nothing.
        /// </summary>
        void QueueOfficerRetreatStatus(UnitState unit)
        {
            OfficerUnitSettings settings = unit?.IsOfficer == true ? unit.Officer : null;
            if (settings == null) return;
            string message = Localization.Current == GameLanguage.German
                ? settings.RetreatStatusGerman
                : settings.RetreatStatusEnglish;
            AppendPendingOfficerStatus(string.IsNullOrWhiteSpace(message)
                ? Localization.T(settings.DisplayName + " zieht sich aus der Mission zurück.",
                    settings.DisplayName + " withdraws from the mission.")
                : message);
        }

        /// <summary>
        /// Blank messages are dropped. Further messages are joined to the pending text with a
        /// newline, so several officer retreats in one turn are all kept.
        /// </summary>
        void AppendPendingOfficerStatus(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            pendingOfficerStatus = string.IsNullOrWhiteSpace(pendingOfficerStatus)
                ? message
                : pendingOfficerStatus + "\n" + message;
        }

        /// <summary>
        /// Ends the fight early without a winner. Both units keep their current arena HP and their
        /// board cells. No loss is counted. Only a human-controlled attacker can trigger this, and
        /// only while both arena units exist.
        /// </summary>
        void RetreatArena()
        {
            if (!HumanControlsAttacker || arenaAttacker == null || arenaDefender == null) return;
            arenaAttacker.Hp = attackerHp;
            arenaDefender.Hp = defenderHp;
            screen = ScreenMode.Board;
            status = Localization.T(
                "Angreifer hat sich zurückgezogen.",
                "Attacker retreated.");
            // Uses the same Talia path as EndArena. A started Talia retreat replaces the normal
            // FinishTurn.
            bool taliaDelayCanStart = model.IsTaliaHidden(arenaAttacker)
                && arenaAttacker.TaliaHiddenAttackAvailable;
            if (taliaDelayCanStart)
            {
                model.EndTaliaHiddenAttack(arenaAttacker);
                if (BeginTaliaRetreat(arenaAttacker))
                {
                    return;
                }
            }

            FinishTurn();
        }

        /// <summary>
        /// Maps a terrain tile name (case-insensitive, null treated as empty) to an arena backdrop
        /// resource name. The checks run in order, so the first match wins. For example,
        /// "forest-road" matches "road" before "forest", and "hill-forest" matches "forest" before
        /// "hill". Road terrain picks the street arena for any tile name. An empty name falls back
        /// to the terrain type. Any other unmatched name returns null.
        /// </summary>
        static string ArenaBackdropResource(string tile, TerrainType terrain)
        {
            string normalized = (tile ?? string.Empty).ToLowerInvariant();
            if (normalized == CyberstreetTerrainTile || normalized == "city-street")
            {
                return "cybercity-cyberstreet-arena";
            }
            if (terrain == TerrainType.Road || normalized.Contains("road")
                || normalized.StartsWith("normal-street"))
            {
                return "normal-street-arena";
            }
            if (normalized.StartsWith("ice-")
                || normalized == "asterion-coolant-water")
            {
                return "ice arctic-ice frozen-asterion coolent water";
            }
            if (normalized.StartsWith("snow") || normalized.StartsWith("winter"))
            {
                return "winter-arena";
            }
            if (normalized.Contains("swamp"))
            {
                return "swamp-arena";
            }
            if (normalized.StartsWith("cyber-city") || normalized.StartsWith("powerplant")
                || normalized == "city-block" || normalized == "ecumenopolis-hub")
            {
                return "cybercity-and-powerplant-arena";
            }
            if (normalized.Contains("forest"))
            {
                return "forrest-arena";
            }
            if (normalized.Contains("hill"))
            {
                return "hill-forrest-arena";
            }
            if (normalized.StartsWith("scrapyard") || normalized.StartsWith("gravel"))
            {
                return "scrapyard-gravel-arena";
            }
            if (normalized.StartsWith("lavaland") || normalized.StartsWith("volcano-"))
            {
                return "lavaland-volcano-rock";
            }
            if (normalized.Length == 0)
            {
                return terrain == TerrainType.Swamp ? "swamp-arena"
                    : terrain == TerrainType.Forest ? "forrest-arena"
                    : terrain == TerrainType.Hill ? "hill-forrest-arena"
                    : null;
            }
            return null;
        }

        void DrawArena()
        {
            // The terrain-specific backdrop takes priority over the generic arena backdrop. When
            // both are null, the plain field with a checker pattern is drawn instead.
            Texture2D backdrop = terrainArenaBackdrop != null ? terrainArenaBackdrop : arenaBackdrop;
            if (backdrop != null)
                GUI.DrawTexture(new Rect(0, 0, DesignWidth, DesignHeight), backdrop, ScaleMode.StretchToFill);
            // Games with a single local human (versus computer or online) show one merged control
            // scheme. Local two-player games list each player's keys.
            string hint = versusComputer || onlineMatch
                ? Localization.T("WASD/PFEILE + LEER/ENTER\nSCHUB: jeweilige SHIFT-Taste",
                    "WASD/ARROWS + SPACE/ENTER\nDASH: corresponding SHIFT key")
                : Localization.T("P1 WASD + LEER + L-SHIFT\nP2 PFEILE + ENTER + R-SHIFT",
                    "P1 WASD + SPACE + L-SHIFT\nP2 ARROWS + ENTER + R-SHIFT");
            // The control hint appears only once the numeric countdown has finished, while the
            // game is not paused, and when a keyboard device exists.
            if (!arenaPaused && arenaCountdownRemaining <= ArenaCountdownFightDuration
                && Keyboard.current != null)
            {
                Rect hintPanel = new Rect(480f, 600f, 305f, 64f);
                DrawChamferedFrame(
                    hintPanel,
                    new Color32(12, 26, 40, 245),
                    new Color32(24, 112, 157, 255),
                    3f,
                    8f);
                GUI.Label(
                    new Rect(
                        hintPanel.x + 10f,
                        hintPanel.y + 5f,
                        hintPanel.width - 20f,
                        hintPanel.height - 10f),
                    hint,
                    controlHintStyle);
            }
            Rect field = new Rect(190f, 155f, 900f, 465f);
            if (backdrop == null)
            {
                GUI.DrawTexture(field, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                    new Color32(24, 31, 35, 255), 0, 4f);
                // Since x and y step by 50, this condition holds where the column and row indices
                // add up to an even number. That draws a checkerboard of faint cells over the
                // field.
                for (int x = 0; x < 900; x += 50)
                for (int y = 0; y < 465; y += 50)
                    if (((x + y) / 50) % 2 == 0)
                        GUI.DrawTexture(new Rect(field.x + x, field.y + y, ArenaHazardCell, ArenaHazardCell),
                            Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                            new Color(1f, 1f, 1f, 0.025f), 0, 0);
            }
            foreach (Obstacle item in obstacles)
            {
                // Obstacle rectangles are in field-local coordinates and are shifted by the field
                // origin for drawing.
                Rect position = Offset(item.Rect, field.position);
                float life = Mathf.Clamp01(item.Hp / item.MaxHp);
                bool hasSprite = obstacleTextures.TryGetValue(item.Type, out Texture2D sprite) && sprite != null;
                if (hasSprite)
                {
                    Color previous = GUI.color;
                    // The tint moves from 45% toward white at zero HP to full white at full HP, so
                    // damaged obstacles look reddish.
                    GUI.color = Color.Lerp(new Color(1f, 0.48f, 0.42f, 1f), Color.white, 0.45f + life * 0.55f);
                    GUI.DrawTexture(position, sprite, ScaleMode.ScaleToFit);
                    GUI.color = previous;
                }
                else
                {
                    Color color = Color.Lerp(new Color(0.22f, 0.14f, 0.1f), new Color(0.48f, 0.48f, 0.48f), life);
                    GUI.DrawTexture(position, Texture2D.whiteTexture, ScaleMode.StretchToFill,
                        true, 0, color, 0, 5f);
                }
                // The health bar is at least 20 wide even for narrow obstacles. Its fill shifts
                // from Orange to Cyan as life rises.
                Rect bar = new Rect(position.x + 8f, position.yMax - 8f,
                    Mathf.Max(20f, position.width - 16f), 5f);
                GUI.DrawTexture(bar, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                    new Color(0f, 0f, 0f, 0.78f), 0, 2f);
                GUI.DrawTexture(new Rect(bar.x + 1f, bar.y + 1f, (bar.width - 2f) * life, 3f),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                    Color.Lerp(Orange, Cyan, life), 0, 1f);
            }
            // Drawing order sets the layering: zones and gates first, then units, then bullets and
            // impacts, so projectiles appear above units.
            DrawArenaCriticalZone(field);
            DrawArenaHazard(field);
            DrawArenaAction(field);
            DrawLyraArenaGate(field, attackerLyraGate);
            DrawLyraArenaGate(field, defenderLyraGate);
            DrawTaliaArenaDrones(
                field,
                true,
                attackerTaliaDrones);
            DrawTaliaArenaDrones(
                field,
                false,
                defenderTaliaDrones);
            if (IsElaraFireLineVisible(true))
            {
                DrawElaraFireLineUnits(field, attackerPosition, arenaAttacker);
            }
            if (IsElaraFireLineVisible(false))
            {
                DrawElaraFireLineUnits(field, defenderPosition, arenaDefender);
            }
            // A unit is hidden while its Lyra gate teleport is pending.
            if (!attackerLyraGate.TeleportPending)
                DrawArenaUnit(field, attackerPosition, arenaAttacker, attackerHp, true);
            if (!defenderLyraGate.TeleportPending)
                DrawArenaUnit(field, defenderPosition, arenaDefender, defenderHp, false);
            foreach (Bullet shot in bullets)
                DrawArenaProjectile(field, shot);
            foreach (ImpactEffect effect in impactEffects)
                DrawImpactEffect(field, effect);
            DrawArenaHud();
            GUI.Button(new Rect(22f, 620f, 210f, 70f), GUIContent.none, menuHotspotStyle);
            if (HumanControlsAttacker)
                GUI.Button(new Rect(1048f, 620f, 210f, 70f), GUIContent.none, menuHotspotStyle);
            DrawTouchControls();
            // The pause overlay returns early, so the countdown is never drawn over it.
            if (arenaPaused)
            {
                GUI.DrawTexture(field, Texture2D.whiteTexture, ScaleMode.StretchToFill,
                    true, 0, new Color(0f, 0f, 0f, 0.68f), 0, 0);
                GUI.Label(new Rect(410f, 320f, 460f, 100f), Localization.T("PAUSE", "PAUSED"), titleStyle);
                return;
            }
            if (arenaCountdownRemaining > 0f)
            {
                GUI.DrawTexture(field, Texture2D.whiteTexture, ScaleMode.StretchToFill,
                    true, 0, new Color(0f, 0f, 0f, 0.46f), 0, 0);
                // Above the fight duration, the count shows the remaining seconds rounded up. For
                // example, 2.3 seconds beyond the fight duration shows "3". Within the last fight
                // duration it shows "FIGHT!".
                string count = arenaCountdownRemaining <= ArenaCountdownFightDuration ? "FIGHT!"
                    : Mathf.CeilToInt(arenaCountdownRemaining - ArenaCountdownFightDuration).ToString(CultureInfo.InvariantCulture);
                GUI.Label(new Rect(field.center.x - 230f, field.center.y - 58f, 460f, 116f), count, titleStyle);
            }
        }

        /// <summary>
        /// Draws the name, HP, ammo and dash panels, with the attacker on the left in Cyan and the
        /// defender on the right in Orange.
        /// </summary>
        void DrawArenaHud()
        {
            string attackerName = ArenaOwnerName(arenaAttacker.Owner);
            string defenderName = ArenaOwnerName(arenaDefender.Owner);
            GUI.Label(new Rect(24f, 121f, 202f, 45f), attackerName, difficultyButtonStyle);
            GUI.Label(
                new Rect(1054f, 121f, 202f, 45f),
                defenderName,
                difficultyButtonStyle);
            // The HP meters are scaled to the unit's effective maximum from UnitRules.For(unit),
            // not to its base type stats.
            DrawArenaMeter(new Rect(40f, 212f, 170f, 36f), attackerHp, UnitRules.For(arenaAttacker).Hp, string.Format("HP {0:0.0}", attackerHp), Cyan);
            DrawArenaMeter(new Rect(1072f, 212f, 166f, 36f), defenderHp, UnitRules.For(arenaDefender).Hp, string.Format("HP {0:0.0}", defenderHp), Orange);
            // The Marcus reserve is shown only while it still holds shots.
            string attackerAmmo = attackerMarcusReserve.Shots > 0
                ? Localization.T(
                    $"MUN {attackerShots} · RES {attackerMarcusReserve.Shots}",
                    $"AMMO {attackerShots} · RES {attackerMarcusReserve.Shots}")
                : Localization.T(
                    $"MUN {attackerShots}",
                    $"AMMO {attackerShots}");
            string defenderAmmo = defenderMarcusReserve.Shots > 0
                ? Localization.T(
                    $"MUN {defenderShots} · RES {defenderMarcusReserve.Shots}",
                    $"AMMO {defenderShots} · RES {defenderMarcusReserve.Shots}")
                : Localization.T(
                    $"MUN {defenderShots}",
                    $"AMMO {defenderShots}");
            DrawArenaMeter(new Rect(40f, 318f, 170f, 34f), attackerShots, attackerConfig.Shots, attackerAmmo, Cyan);
            DrawArenaMeter(
                new Rect(1072f, 318f, 166f, 34f),
                defenderShots,
                defenderConfig.Shots,
                defenderAmmo,
                Orange);
            DrawArenaDashMeter(new Rect(40f, 396f, 170f, 30f), attackerDash, Cyan);
            DrawArenaDashMeter(
                new Rect(1072f, 396f, 166f, 30f),
                defenderDash,
                Orange);
        }

        string ArenaOwnerName(Player owner)
        { return MatchParticipantName(owner); }

        /// <summary>
        /// Name priority runs online names first, then quick-match player and bot names, then local
        /// labels. In local play, P2 is labelled COMPUTER in versus-computer mode and PLAYER 2
        /// otherwise.
        /// </summary>
        string MatchParticipantName(Player owner)
        {
            if (onlineMatch)
            {
                return owner == Player.P1
                    ? onlinePlayerOneName
                    : onlinePlayerTwoName;
            }
            if (quickMatchBotActive)
            {
                return owner == Player.P1
                    ? CurrentPlayerDisplayName()
                    : CurrentQuickMatchBotName();
            }
            if (owner == Player.P1)
            {
                return Localization.T("SPIELER 1", "PLAYER 1");
            }
            return versusComputer
                ? Localization.T("COMPUTER", "COMPUTER")
                : Localization.T("SPIELER 2", "PLAYER 2");
        }

        /// <summary>
        /// Uses the profile display name, then the ranking name, then the localized PLAYER 1 label.
        /// The first non-blank name is returned trimmed.
        /// </summary>
        string CurrentPlayerDisplayName()
        {
            string name = playerProfileService?.DisplayName;
            if (string.IsNullOrWhiteSpace(name))
                name = rankingPlayerName;
            return string.IsNullOrWhiteSpace(name)
                ? Localization.T("SPIELER 1", "PLAYER 1")
                : name.Trim();
        }

        string CurrentQuickMatchBotName()
        {
            return string.IsNullOrWhiteSpace(quickMatchBotOpponentName)
                ? Localization.T("BOT", "BOT")
                : quickMatchBotOpponentName.Trim();
        }

        /// <summary>
        /// Returns the trimmed name when it is not blank. Otherwise it returns the localized
        /// default label for that player slot.
        /// </summary>
        static string ParticipantNameOrFallback(string playerName, Player player)
        {
            if (!string.IsNullOrWhiteSpace(playerName))
                return playerName.Trim();
            return Localization.T(
                player == Player.P1 ? "SPIELER 1" : "SPIELER 2",
                player == Player.P1 ? "PLAYER 1" : "PLAYER 2");
        }

        /// <summary>
        /// The fill is zero when maximum is zero or negative and is otherwise clamped to 0..1. It
        /// sits 4 units inside the background panel.
        /// </summary>
        void DrawArenaMeter(Rect rect, float value, float maximum, string caption, Color color)
        {
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill,
                true, 0, new Color(0.015f, 0.02f, 0.035f, 0.96f), 0, 3f);
            float fraction = maximum <= 0f ? 0f : Mathf.Clamp01(value / maximum);
            GUI.DrawTexture(new Rect(rect.x + 4f, rect.y + 4f, (rect.width - 8f) * fraction, rect.height - 8f),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                new Color(color.r, color.g, color.b, 0.72f), 0, 2f);
            GUI.Label(rect, caption, smallStyle);
        }

        /// <summary>
        /// Draws one arena unit in its 48-unit cell, plus an HP bar below it. Non-officer soldiers
        /// and tanks in the prototype winter arena get special sprites with walk tracking, while
        /// other units use their normal texture. Idle sway, fire recoil and hit shake are applied
        /// as offsets and rotation. The mech atlas is drawn without them.
        /// </summary>
        void DrawArenaUnit(Rect field, Vector2 position, UnitState unit, float hp, bool attacker)
        {
            Rect rect = new Rect(field.x + position.x, field.y + position.y, 48f, 48f);
            // Each unit faces its opponent. When both share the same x, the unit faces right.
            bool facesRight = (attacker ? defenderPosition.x : attackerPosition.x) >= position.x;
            bool prototypeWinterSoldier = prototypeWinterArenaActive
                && unit.Type == UnitType.Soldier
                && !unit.IsOfficer;
            bool prototypeWinterMech = prototypeWinterArenaActive
                && unit.Type == UnitType.Tank
                && !unit.IsOfficer;
            Texture2D mechAtlas = prototypeWinterMech
                ? PrototypeArenaMechAtlas(unit.Owner, facesRight)
                : null;
            bool hasMechAtlas = mechAtlas != null;
            // For the mech, a missing atlas falls back to a single mech texture. Soldiers use
            // their own prototype texture.
            Texture2D prototypeWinterTexture = prototypeWinterMech
                ? (mechAtlas ?? PrototypeArenaMechTexture(unit.Owner, facesRight))
                : (prototypeWinterSoldier
                    ? PrototypeArenaSoldierTexture(unit.Owner, facesRight)
                    : null);
            Texture2D texture = prototypeWinterTexture != null
                ? prototypeWinterTexture
                : TextureFor(unit);
            ArenaUnitVisualState visual = attacker ? attackerUnitVisual : defenderUnitVisual;
            // Walk distance is sampled once per rendered frame. Jumps of 50 units or more
            // are not counted as walking. The mech atlas counts almost any movement, while
            // soldiers ignore movement under 0.5.
            if ((prototypeWinterSoldier || hasMechAtlas) && prototypeWinterTexture != null)
            {
                int frameCount = Time.frameCount;
                if (visual.WalkSampleFrame != frameCount)
                {
                    // The position from the previous rendered frame is compared with the current
                    // one. Guarding by frameCount keeps repeated IMGUI calls within one frame from
                    // counting the movement twice.
                    float distance = Vector2.Distance(position, visual.LastWalkPosition);
                    if (distance > (hasMechAtlas ? 0.001f : 0.5f) && distance < 50f)
                    {
                        visual.WalkDistance += distance;
                        visual.WalkLastMovedAt = Time.time;
                    }
                    visual.LastWalkPosition = position;
                    visual.WalkSampleFrame = frameCount;
                }
                if (prototypeWinterSoldier
                    && Time.time - visual.WalkLastMovedAt < 0.12f)
                {
                    // One of eight walk frames advances every 12 units walked. For example, 30
                    // units gives frame 2. The walk frame shows only if the unit moved within the
                    // last 0.12 seconds. A missing frame texture keeps the standing sprite.
                    int frame = Mathf.FloorToInt(visual.WalkDistance / 12f) % 8;
                    Texture2D walk = PrototypeArenaSoldierWalkTexture(unit.Owner, facesRight, frame);
                    if (walk != null) texture = walk;
                }
                if (hasMechAtlas && !arenaPaused)
                {
                    visual.MechFrameUv = PrototypeArenaMechAnimationUv(visual, Time.time);
                }
                // The updated sample state is stored back in this side's field so the next frame
                // compares against it.
                if (attacker) attackerUnitVisual = visual; else defenderUnitVisual = visual;
            }
            UnitAnimationParameters animation = UnitSpriteAnimator.ParametersFor(unit.Type);
            float now = Time.time;
            float idleWave = UnitSpriteAnimator.EvaluateIdleWave(
                now,
                animation.IdleSpeed * visual.Variation.IdleSpeedMultiplier,
                visual.Variation.IdlePhase);
            Vector2 drawOffset = new Vector2(
                idleWave * animation.IdleOffset * visual.Variation.IdleOffsetMultiplier * 50f,
                0f);
            float fireElapsed = now - visual.FireStartedAt;
            // Recoil pushes the sprite against FireDirection and fades over the fire duration.
            drawOffset.x -= visual.FireDirection
                * animation.FireRecoil
                * 50f
                * UnitSpriteAnimator.EvaluateDecay(fireElapsed, animation.FireDuration);
            drawOffset += UnitSpriteAnimator.EvaluateHitOffset(
                now - visual.HitStartedAt,
                animation.HitDuration,
                animation.HitShake * 50f,
                animation.HitFrequency);
            // The mech atlas ignores every animation offset. It also skips the rotation below and
            // uses a fixed anchor relative to the cell's centre and bottom.
            if (hasMechAtlas) drawOffset = Vector2.zero;
            // The prototype mech box is 112 wide and shifted left by 32, which centres it on the
            // 48 cell. The soldier box is 72 wide and shifted left by 12, which also centres it.
            Rect animatedRect = hasMechAtlas
                ? new Rect(
                    rect.center.x - 46.327312f,
                    rect.yMax - 91.79616f,
                    112f,
                    112f)
                : prototypeWinterMech && prototypeWinterTexture != null
                    ? new Rect(
                        rect.x + drawOffset.x - 32f,
                        rect.y + drawOffset.y - 52f,
                        112f,
                        112f)
                    : prototypeWinterSoldier && prototypeWinterTexture != null
                        ? new Rect(
                            rect.x + drawOffset.x - 12f,
                            rect.y + drawOffset.y - 21f,
                            72f,
                            72f)
                        : new Rect(rect.x + drawOffset.x, rect.y + drawOffset.y, rect.width, rect.height);
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previous = GUI.color;
            if (!hasMechAtlas)
            {
                RotateGuiAroundDesignPivot(idleWave * animation.IdleAmount
                    * visual.Variation.IdleRotationMultiplier, animatedRect.center);
            }
            // During the hit flash, the sprite is tinted with the animation's flash colour.
            if (now - visual.HitStartedAt < animation.HitFlashDuration)
                GUI.color = animation.HitFlashColor;
            if (hasMechAtlas)
            {
                GUI.DrawTextureWithTexCoords(
                    animatedRect,
                    ArmyColorTextureFor(unit, mechAtlas),
                    visual.MechFrameUv,
                    true);
            }
            else if (texture != null)
            {
                GUI.DrawTexture(animatedRect, ArmyColorTextureFor(unit, texture), ScaleMode.ScaleToFit);
            }
            else
            {
                // With no texture available, a text label stands in: OFF for officers, otherwise
                // the unit type code.
                GUI.Label(animatedRect, unit.IsOfficer ? "OFF" : UnitRules.Code(unit.Type), subtitleStyle);
            }
            // The GUI matrix and colour are restored so that the rotation and flash tint do not
            // leak into later drawing.
            GUI.matrix = previousMatrix;
            GUI.color = previous;

            float fraction = Mathf.Clamp01(hp / UnitRules.For(unit).Hp);
            GUI.DrawTexture(new Rect(rect.x - 4f, rect.y + 52f, 56f, 7f),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                new Color(0.1f, 0.1f, 0.1f), 0, 2f);
            GUI.DrawTexture(new Rect(rect.x - 4f, rect.y + 52f, 56f * fraction, 7f),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                attacker ? Cyan : Orange, 0, 2f);
        }

        /// <summary>
        /// Resource key for the prototype soldier sprite. P1's default art faces right and P2's
        /// faces left, so each uses a suffix only for the opposite direction.
        /// </summary>
        static string PrototypeArenaSoldierKey(Player owner, bool facesRight)
        {
            if (owner == Player.P1)
                return facesRight ? "arena-soldier-v3-blue" : "arena-soldier-v3-blue-left";
            return facesRight ? "arena-soldier-v3-red-right" : "arena-soldier-v3-red";
        }

        /// <summary>
        /// Loads from Units/ on first use and caches the texture in unitTextures. A cached null
        /// entry is loaded again on the next call.
        /// </summary>
        Texture2D PrototypeArenaSoldierTexture(Player owner, bool facesRight)
        {
            string key = PrototypeArenaSoldierKey(owner, facesRight);
            if (!unitTextures.TryGetValue(key, out Texture2D texture) || texture == null)
            {
                texture = LoadPixelUiTexture("Units/" + key);
                unitTextures[key] = texture;
            }
            return texture;
        }

        Texture2D PrototypeArenaSoldierWalkTexture(Player owner, bool facesRight, int frame)
        {
            // The frame number is padded to two digits. For example, frame 3 appends "-walk-03".
            string key = PrototypeArenaSoldierKey(owner, facesRight) + $"-walk-{frame:D2}";
            if (!unitTextures.TryGetValue(key, out Texture2D texture) || texture == null)
            {
                texture = LoadPixelUiTexture("Units/" + key);
                unitTextures[key] = texture;
            }
            return texture;
        }

        /// <summary>
        /// Unlike the soldier loaders, a key already in the cache is returned as is, even when it
        /// holds null. A missing atlas is therefore loaded only once, and DrawArenaUnit falls back
        /// to the single mech texture.
        /// </summary>
        Texture2D PrototypeArenaMechAtlas(Player owner, bool facesRight)
        {
            string colour = owner == Player.P1 ? "blue" : "red";
            string direction = facesRight ? "right" : "left";
            string key = "arena-mech-v2-" + colour + "-" + direction + "-atlas";
            if (!unitTextures.TryGetValue(key, out Texture2D texture))
            {
                texture = LoadPixelUiTexture("Units/" + key);
                unitTextures[key] = texture;
            }
            return texture;
        }
    }
}
