/*
 * Runs the environmental side of an arena fight: a dash trail and cooldown meter, a critical zone
 * that switches on and off on a timer, an air-strike hazard with telegraph and bombardment phases,
 * and special supply drops and mystery crates. Tick methods advance timers by the frame delta. On
 * a client-only online peer, the zone and hazard ticks still count down but never change state,
 * and impact damage is skipped. TickArenaHazard raises a one-frame impact flag that
 * ResolveArenaHazardImpact consumes, so the resolve call must come after the tick in the same
 * frame, because the next tick clears the flag. Hazard damage and mystery explosions both end in
 * ResolveArenaEnvironmentalDefeat, and the Draw methods read the same fields every frame.
 */
using UnityEngine;
using static UnityEngine.Mathf;

namespace ArchBattle;

public sealed partial class ArchBattleGame
{
    /// <summary>
    /// Draws three fading afterimages behind the unit along its dash direction: i = 3 sits 39 px
    /// back at alpha 0.1, and i = 1 sits 13 px back at alpha 0.3.
    /// </summary>
    private void DrawArenaDashTrail(Rect field, bool attacker)
    {
        var d = attacker ? attackerDash : defenderDash;
        // No trail once the dash has no time remaining.
        if (d.Remaining <= 0f) return;
        var unit = field.position + (attacker ? attackerPosition : defenderPosition);
        var color = attacker ? Cyan : Orange;
        for (var i = 3; i >= 1; i--)
        {
            var p = unit - d.Direction * (i * 13f);
            // A 28 px square offset by 10 is centred at +24, the unit centre used elsewhere, and
            // corner radius 14 turns it into a circle.
            GUI.DrawTexture(new Rect(p.x + 10, p.y + 10, 28, 28), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(color.r, color.g, color.b, 0.3f / i), 0, 14f);
        }
    }

    // Shows cooldowns rather than unexplained availability; bar length mirrors recovery progress.
    private void DrawArenaDashMeter(Rect rect, ArenaDashState dash, Color color)
    {
        var label = dash.Cooldown <= 0f ? Localization.T("SCHUB BEREIT", "DASH READY") : Localization.T($"SCHUB {dash.Cooldown:0.0}s", $"DASH {dash.Cooldown:0.0}s");
        // The fill is the recovered time, so the bar is empty right after a dash (Cooldown equal
        // to ArenaDashCooldown) and full when Cooldown reaches 0.
        DrawArenaMeter(rect, ArenaDashCooldown - dash.Cooldown, ArenaDashCooldown, label, color);
    }

    // Only the host or an offline game toggles the zone.
    private void TickArenaCriticalZone(float delta)
    {
        // The countdown runs on every peer and is clamped at 0, so the drawn seconds stay
        // non-negative.
        arenaCriticalZoneRemaining = Max(0f, arenaCriticalZoneRemaining - delta);
        // Client-only peers stop here, and the zone only flips on a peer that owns the state once
        // the timer has run out.
        if (onlineManager?.IsClientOnly == true || arenaCriticalZoneRemaining > 0f) return;
        arenaCriticalZoneActive = !arenaCriticalZoneActive;
        // The zone is active for 6 s, then inactive for 10 s, giving a 16 s cycle.
        arenaCriticalZoneRemaining = arenaCriticalZoneActive ? 6f : 10f;
    }

    // Distance is measured from the unit centre so edge-only overlaps do not grant the boost.
    private bool IsInArenaCriticalZone(Vector2 unitPosition) =>
        arenaCriticalZoneActive && (unitPosition + Vector2.one * 24f - ArenaCriticalZoneCentre).sqrMagnitude <= 4225f;

    /// <summary>
    /// Draws nothing while inactive; the pulse, the slowly turning tick marks and the label all
    /// follow the zone's remaining time.
    /// </summary>
    private void DrawArenaCriticalZone(Rect field)
    {
        if (!arenaCriticalZoneActive) return;
        var centre = field.position + ArenaCriticalZoneCentre;
        // The pulse stays in [0, 1] and oscillates as the timer counts down, driving the alpha of
        // the fill and the inner ring.
        var pulse = 0.5f + 0.5f * Sin(arenaCriticalZoneRemaining * 5f);
        var color = new Color(1f, 0.83f, 0.18f, 0.9f);
        DrawEnergyRect(centre.x, centre.y, 130f, 130f, new Color(1f, 0.75f, 0.08f, 0.1f + pulse * 0.07f), ArenaCriticalZoneRadius);
        DrawArenaVfxRing(centre, ArenaCriticalZoneRadius, 2f, color);
        DrawArenaVfxRing(centre, 58f, 1f, new Color(1f, 0.9f, 0.45f, 0.25f + pulse * 0.3f));
        // Four tick marks sit a quarter turn apart between radii 49 and 59 and rotate by 0.3 rad
        // for each second that elapses.
        for (var i = 0; i < 4; i++)
        {
            var a = i * PI * 0.5f + arenaCriticalZoneRemaining * 0.3f;
            var dir = new Vector2(Cos(a), Sin(a));
            DrawArenaVfxLine(centre + dir * 49f, centre + dir * 59f, 3f, color);
        }
        var label = new Rect(centre.x - 155f, centre.y - 108f, 310f, 38f);
        GUI.DrawTexture(label, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(0.06f, 0.045f, 0.015f, 0.9f), 0f, 5f);
        GUI.Label(label, Localization.T($"CRITICAL ZONE · {arenaCriticalZoneRemaining:0.0}s\n+25 % PROJEKTILGESCHWINDIGKEIT", $"CRITICAL ZONE · {arenaCriticalZoneRemaining:0.0}s\n+25% PROJECTILE SPEED"), smallStyle);
        // The badge uses the same test as the gameplay check: unit centre (position + 24) within
        // 65 px of the zone centre, since 4225 = 65².
        if (IsInArenaCriticalZone(attackerPosition)) DrawArenaCriticalBonus(field.position + attackerPosition);
        if (IsInArenaCriticalZone(defenderPosition)) DrawArenaCriticalBonus(field.position + defenderPosition);
    }

    /// <summary>
    /// Rings the unit centre at radius 31 and places the "+25 %" text below the 48 px unit.
    /// </summary>
    private void DrawArenaCriticalBonus(Vector2 position)
    {
        DrawArenaVfxRing(position + Vector2.one * 24f, 31f, 1.5f, new Color(1f, 0.9f, 0.4f, 0.8f));
        GUI.Label(new Rect(position.x - 16f, position.y + 62f, 80f, 22f), "+25 %", smallStyle);
    }

    /// <summary>
    /// Returns to the waiting phase with the longer 30 s first delay and picks the first target
    /// unit at random.
    /// </summary>
    private void ResetArenaHazard()
    {
        arenaHazardPhase = 0; arenaHazardArea = default; arenaHazardRemaining = 30f; arenaHazardImpactRemaining = 0f; arenaHazardImpactDue = false;
        arenaHazardTargetAttacker = Random.value < 0.5f;
    }

    // Phases: wait (30s at first, then 3s) -> 2s area telegraph -> 5s bombardment with repeated impacts -> repeat.
    private void TickArenaHazard(float delta)
    {
        // The impact flag lasts only one tick; it is set again below only in the frame an impact
        // falls due.
        arenaHazardImpactDue = false;
        arenaHazardRemaining = Max(0f, arenaHazardRemaining - delta);
        // The impact countdown runs only during bombardment and may go negative until the check
        // below resets it.
        if (arenaHazardPhase == 2) arenaHazardImpactRemaining -= delta;
        // Clients keep the countdowns running for drawing but never advance phases or raise
        // impacts.
        if (onlineManager?.IsClientOnly == true) return;
        if (arenaHazardRemaining <= 0f)
        {
            // Leaving the wait phase aims at the current target's centre and then alternates the
            // target, so strikes take turns between the two units.
            if (arenaHazardPhase == 0)
            {
                var point = (arenaHazardTargetAttacker ? attackerPosition : defenderPosition) + Vector2.one * 24f;
                arenaHazardTargetAttacker = !arenaHazardTargetAttacker;
                var vertical = Random.value < 0.5f;
                var width = vertical ? 150f : ArenaHazardCell;
                var height = vertical ? ArenaHazardCell : 150f;
                // The strip starts one cell before the cell that contains the target's centre
                // along its long axis, and the long axis is chosen at random.
                var x = Floor(point.x / ArenaHazardCell) * ArenaHazardCell - (vertical ? ArenaHazardCell : 0f);
                var y = Floor(point.y / ArenaHazardCell) * ArenaHazardCell - (vertical ? 0f : ArenaHazardCell);
                // Clamp the three-cell area to the field.
                arenaHazardArea = new Rect(Clamp(x, 0f, 900f - width), Clamp(y, 0f, 450f - height), width, height);
                // The telegraph phase lasts ArenaHazardWarning, during which the area is already
                // marked and counts as a threat.
                arenaHazardPhase = 1; arenaHazardRemaining = ArenaHazardWarning;
            }
            else if (arenaHazardPhase == 1) { arenaHazardPhase = 2; arenaHazardRemaining = ArenaHazardDuration; arenaHazardImpactRemaining = ArenaHazardFlight; }
            else { arenaHazardPhase = 0; arenaHazardRemaining = 3f; }
        }
        // The first impact comes ArenaHazardFlight after bombardment starts and each later one
        // ArenaHazardInterval after that, until ArenaHazardDuration ends the phase and a 3 s wait
        // follows.
        if (arenaHazardPhase == 2 && arenaHazardImpactRemaining <= 0f)
        { arenaHazardImpactDue = true; arenaHazardImpactRemaining = ArenaHazardInterval; }
    }

    /// <summary>
    /// Both the telegraph and the bombardment phases count, and the unit is treated as a 48×48 box
    /// at its position.
    /// </summary>
    private bool ArenaHazardThreatens(Vector2 position) => arenaHazardPhase != 0 && arenaHazardArea.Overlaps(new Rect(position, Vector2.one * 48f));

    /// <summary>
    /// Steers a unit away from the strike area and returns the movement to use. Input passes
    /// through unchanged when there is no hazard, or when neither the current spot nor a point 65
    /// px along the movement is threatened.
    /// </summary>
    private Vector2 AvoidArenaHazard(bool attacker, Vector2 position, Vector2 movement)
    {
        if (arenaHazardPhase == 0) return movement;
        var dash = attacker ? attackerDash : defenderDash;
        // Probes the active dash heading at 65 px and at the full ArenaDashDistance.
        if (dash.Remaining > 0f && (ArenaHazardThreatens(position + dash.Direction * 65f)
            || ArenaHazardThreatens(position + dash.Direction * ArenaDashDistance))) dash.Remaining = 0f;
        if (!ArenaHazardThreatens(position) && !ArenaHazardThreatens(position + movement * 65f))
            return movement;
        var avoid = Vector2.zero;
        var best = float.NegativeInfinity;
        // Tries the eight compass directions 45° apart. Each one simulates ten 8 px steps through
        // MoveArenaUnit, so travel is at most 80 px.
        for (var i = 0; i < 8; i++)
        {
            var angle = i * PI / 4f;
            var dir = new Vector2(Cos(angle), Sin(angle));
            var trial = position;
            var hitsWhileEscaping = false;
            for (var step = 0; step < 10; step++)
            {
                trial = MoveArenaUnit(trial, dir, 8f);
                if (ArenaHazardThreatens(trial)) hitsWhileEscaping = true;
            }
            // A unit that is still outside the area rejects any route that would cross it.
            if (!ArenaHazardThreatens(position) && hitsWhileEscaping) continue;
            var distanceGained = (trial - position).sqrMagnitude;
            // Directions that gain under 1 px of squared travel, such as against a wall, are
            // skipped.
            if (distanceGained < 1f) continue;
            // The score is the squared distance of the end centre from the area centre plus the
            // squared travel. The bonus below weights safe endings heavily: ending 60 px from the
            // centre after 80 px of travel scores 3600 + 6400 + 100000 = 110000.
            var distance = (trial + Vector2.one * 24f - arenaHazardArea.center).sqrMagnitude + distanceGained;
            if (!ArenaHazardThreatens(trial)) distance += 100000f;
            if (distance > best) { best = distance; avoid = dir; }
        }
        // A dash is tried only from inside the area, only with a chosen direction, and only when
        // the dash landing point is itself clear.
        if (ArenaHazardThreatens(position) && avoid.sqrMagnitude > 0.01f && !ArenaHazardThreatens(position + avoid * ArenaDashDistance))
            TryArenaDash(attacker, avoid);
        // Returns the zero vector when every direction was skipped, so the unit stops instead of
        // moving.
        return avoid;
    }

    // Only the host or an offline game resolves impact damage.
    private void ResolveArenaHazardImpact()
    {
        // Consumes the flag so each due impact is resolved once.
        if (!arenaHazardImpactDue || onlineManager?.IsClientOnly == true) return;
        arenaHazardImpactDue = false;
        // An active shield or a pending teleport spares a unit in the area.
        var attackerHit = ArenaHazardThreatens(attackerPosition) && attackerShieldRemaining <= 0f && !attackerLyraGate.TeleportPending;
        var defenderHit = ArenaHazardThreatens(defenderPosition) && defenderShieldRemaining <= 0f && !defenderLyraGate.TeleportPending;
        // Each impact removes exactly 1 HP, clamped at 0.
        if (attackerHit) { attackerHp = Max(0f, attackerHp - 1f); attackerUnitVisual.PlayHit(Time.time); }
        if (defenderHit) { defenderHp = Max(0f, defenderHp - 1f); defenderUnitVisual.PlayHit(Time.time); }
        // The explosion is played for every impact, whether or not a unit was hit.
        PlayExplosion(UnitType.Artillery);
        // Called after both hits are applied so that a simultaneous knockout is detected as one.
        ResolveArenaEnvironmentalDefeat();
    }

    // If both units fall at once, both are removed and the turn ends.
    private void ResolveArenaEnvironmentalDefeat()
    {
        // The double knockout is checked first; otherwise the first EndArena branch would handle
        // it as a single defeat.
        if (attackerHp <= 0f && defenderHp <= 0f)
        {
            arenaAttacker.Hp = arenaDefender.Hp = 0f;
            // A defeated officer that can retreat queues a status instead of counting a loss, and
            // an Owner equal to default counts as a player 1 loss.
            if (TryRetreatDefeatedOfficer(arenaAttacker)) QueueOfficerRetreatStatus(arenaAttacker);
            else if (arenaAttacker.Owner == default) lossesP1++; else lossesP2++;
            if (TryRetreatDefeatedOfficer(arenaDefender)) QueueOfficerRetreatStatus(arenaDefender);
            else if (arenaDefender.Owner == default) lossesP1++; else lossesP2++;
            // Both squares of the fight are emptied and play returns to the board before the turn
            // ends.
            model.Board[arenaFrom.Row, arenaFrom.Col] = null; model.Board[arenaTo.Row, arenaTo.Col] = null;
            screen = ScreenMode.Board; FinishTurn();
        }
        else if (attackerHp <= 0f) EndArena(false);
        else if (defenderHp <= 0f) EndArena(true);
    }

    /// <summary>
    /// Draws nothing while waiting. The telegraph is a pulsing amber outline and the bombardment is
    /// solid red with falling bombs, and both use the area moved into screen space.
    /// </summary>
    private void DrawArenaHazard(Rect field)
    {
        if (arenaHazardPhase == 0) return;
        var telegraph = arenaHazardPhase == 1;
        var pulse = 0.5f + 0.5f * Sin(arenaHazardRemaining * 9f);
        var warningColor = telegraph ? new Color(1f, 0.65f, 0.08f, 0.12f + pulse * 0.12f) : new Color(1f, 0.15f, 0.05f, 0.2f);
        var area = Offset(arenaHazardArea, field.position);
        var lineColor = telegraph ? new Color(1f, 0.72f, 0.2f, 0.8f) : new Color(1f, 0.28f, 0.08f, 0.95f);
        DrawArenaVfxLine(new Vector2(area.x, area.y), new Vector2(area.xMax, area.y), 2f, lineColor);
        DrawArenaVfxLine(new Vector2(area.x, area.yMax), new Vector2(area.xMax, area.yMax), 2f, lineColor);
        DrawArenaVfxLine(new Vector2(area.x, area.y), new Vector2(area.x, area.yMax), 2f, lineColor);
        DrawArenaVfxLine(new Vector2(area.xMax, area.y), new Vector2(area.xMax, area.yMax), 2f, lineColor);
        for (var i = 0; i < 3; i++)
        {
            // A strip wider than one cell is laid out along x, and otherwise along y, three cells
            // in all.
            var column = arenaHazardArea.width > ArenaHazardCell;
            var rect = new Rect(area.x + (column ? i * ArenaHazardCell : 0f), area.y + (column ? 0f : i * ArenaHazardCell), ArenaHazardCell, ArenaHazardCell);
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, warningColor, 0, 0);
            DrawArenaVfxRing(rect.center, 17f + (telegraph ? pulse * 2f : 0f), 1.3f, lineColor);
            // Four short spokes at quarter turns form a crosshair in each cell.
            for (var r = 0; r < 4; r++) { var a = r * PI * 0.5f; var d = new Vector2(Cos(a), Sin(a)); DrawArenaVfxLine(rect.center + d * 12f, rect.center + d * 23f, 1.5f, lineColor); }
            if (!telegraph)
            {
                // A projectile with a flame trail falls onto each cell before its impact.
                var remaining = arenaHazardImpactRemaining;
                // The bomb is in flight while the impact countdown lies in (0, ArenaHazardFlight],
                // and it falls on all three cells at once.
                if (remaining > 0f && remaining <= ArenaHazardFlight)
                {
                    // Progress goes from 0 to 1 as the countdown runs out. Squaring it makes the
                    // fall speed up: at progress 0.5 the bomb has covered 0.25 of its path.
                    var progress = 1f - remaining / ArenaHazardFlight;
                    // The fall starts 45 px above the field and 20 px left of the cell, so it
                    // comes in slightly slanted.
                    var start = new Vector2(rect.center.x - 20f, field.y - 45f);
                    var bomb = Vector2.Lerp(start, rect.center, progress * progress);
                    var direction = (rect.center - start).normalized;
                    var angle = Atan2(direction.y, direction.x) * Rad2Deg;
                    // Five trail puffs behind the bomb shrink from 5 to 9 px towards the bomb and
                    // fade with 0.5 / trail alpha.
                    for (var trail = 5; trail >= 1; trail--)
                    {
                        var p = bomb - direction * (trail * 7f);
                        DrawEnergyRect(p.x, p.y, 10f - trail, 10f - trail, new Color(1f, 0.23f + trail * 0.05f, 0.025f, 0.5f / trail), 5f);
                    }
                    DrawRotatedEnergyRect(bomb.x - direction.x * 13f, bomb.y - direction.y * 13f, 25f, 8f, new Color(1f, 0.25f, 0.02f, 0.25f), 4f, angle);
                    DrawRotatedEnergyRect(bomb.x - direction.x * 8f, bomb.y - direction.y * 8f, 15f, 3f, new Color(1f, 0.8f, 0.25f, 0.95f), 1.5f, angle);
                    DrawRotatedEnergyRect(bomb.x, bomb.y, 14f, 6f, new Color(0.2f, 0.25f, 0.3f, 1f), 3f, angle);
                    DrawRotatedEnergyRect(bomb.x + direction.x * 4f, bomb.y + direction.y * 4f, 5f, 4f, new Color(1f, 0.94f, 0.72f, 1f), 2f, angle);
                }
                else
                {
                    // After an impact resets the countdown, age grows as it falls: at 0.6 s
                    // remaining the age is 0.15, which gives an impact visibility of about 0.67.
                    var age = remaining <= 0f ? 0f : 0.75f - remaining;
                    DrawArenaBombImpact(rect.center, age, i);
                }
            }
        }
        var label = telegraph ? Localization.T($"LUFTSCHLAG IN {arenaHazardRemaining:0.0}s", $"AIR STRIKE IN {arenaHazardRemaining:0.0}s") : Localization.T("BESCHUSS · 1 HP / TREFFER", "BOMBARDMENT · 1 HP / HIT");
        // The label is centred on the area, 30 px above it, clamped to the field's horizontal span
        // and never above the field top.
        var labelRect = new Rect(Clamp(area.center.x - 140f, field.x, field.xMax - 280f), Max(field.y, area.y - 30f), 280f, 26f);
        GUI.DrawTexture(labelRect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(0.04f, 0.025f, 0.02f, 0.9f), 0, 4f); GUI.Label(labelRect, label, smallStyle);
    }

    /// <summary>
    /// Visibility falls linearly from 1 at age 0 to 0 at age 0.45 s, after which nothing is drawn.
    /// The seed, which is the cell index, changes the angles so the three cells differ.
    /// </summary>
    private static void DrawArenaBombImpact(Vector2 centre, float age, int seed)
    {
        var visibility = Clamp01(1f - age / 0.45f);
        if (visibility <= 0f) return;
        // Dust/debris are deliberately coarse because they are explanatory tactical feedback.
        for (var i = 0; i < 4; i++)
        {
            // Dust puffs spread outward and drift up the screen while they grow from 12 px.
            var angle = seed + i * 2.4f; var dirt = centre + new Vector2(Cos(angle), Sin(angle)) * (8f + age * 24f) - Vector2.up * age * 20f;
            var size = 12f + age * 36f;
            DrawEnergyRect(dirt.x, dirt.y, size, size, new Color(0.13f, 0.12f, 0.11f, visibility * 0.4f), size * 0.5f);
        }
        // The shock ring expands from radius 8 by 75 px per second of age and thins out as it
        // fades.
        DrawArenaVfxRing(centre, 8f + age * 75f, 2f * visibility, new Color(1f, 0.65f, 0.2f, visibility * 0.85f));
        DrawEnergyRect(centre.x, centre.y, 34f * visibility, 34f * visibility, new Color(1f, 0.18f, 0.015f, visibility * 0.5f), 17f);
        DrawEnergyRect(centre.x, centre.y, 22f * visibility, 22f * visibility, new Color(1f, 0.65f, 0.06f, visibility), 11f);
        // The innermost core scales with visibility squared, so it vanishes before the outer
        // layers.
        DrawEnergyRect(centre.x, centre.y, 12f * visibility * visibility, 12f * visibility * visibility, new Color(1f, 0.98f, 0.83f, visibility), 6f);
        // Directional fragments sell the bomb as the local source instead of another generic burst.
        for (var i = 0; i < 7; i++) { var a = seed * 0.8f + i * PI * 2f / 7f; var d = new Vector2(Cos(a), Sin(a)); var end = centre + d * (10f + age * (65f + i * 3f)); DrawArenaVfxLine(end - d * (7f * visibility), end, 1.5f, new Color(1f, 0.8f, 0.24f, visibility)); }
    }

    /// <summary>
    /// Approximates a circle with 20 straight segments of the given thickness.
    /// </summary>
    private static void DrawArenaVfxRing(Vector2 centre, float radius, float thickness, Color color)
    {
        for (var i = 0; i < 20; i++)
        {
            var a = i * PI * 2f / 20f; var b = (i + 1) * PI * 2f / 20f;
            DrawArenaVfxLine(centre + new Vector2(Cos(a), Sin(a)) * radius, centre + new Vector2(Cos(b), Sin(b)) * radius, thickness, color);
        }
    }

    /// <summary>
    /// A line is a rotated rectangle centred at the midpoint, as long as the segment, with a corner
    /// radius of half its thickness.
    /// </summary>
    private static void DrawArenaVfxLine(Vector2 from, Vector2 to, float thickness, Color color)
    {
        var mid = (from + to) * 0.5f; var d = to - from;
        DrawRotatedEnergyRect(mid.x, mid.y, d.magnitude, thickness, color, thickness * 0.5f, Atan2(d.y, d.x) * Rad2Deg);
    }

    // Clears supply timers and any shown result.
    private void ResetSpecialArenaSupply()
    {
        // The crate kind and position are not cleared here.
        arenaSupplyArrival = arenaSpecialSupplyLife = arenaSupplyResultRemaining = 0f; arenaSupplyResult = 0; arenaSupplyResultPosition = Vector2.zero;
    }

    private void TickSpecialArenaSupply(float delta)
    {
        // The result popup timer counts down for every kind, including after the crate is gone.
        arenaSupplyResultRemaining = Max(0f, arenaSupplyResultRemaining - delta);
        // Only kinds 4 and above have arrival and lifetime timers.
        if (arenaSupplyKind < 4) return;
        // Time goes to the arrival first, and any leftover in the same tick counts against the
        // lifetime. With 0.1 s of arrival left and a delta of 0.25, arrival ends at 0 and the
        // lifetime loses 0.15.
        var dropDelta = Min(delta, arenaSupplyArrival);
        arenaSupplyArrival = Max(0f, arenaSupplyArrival - delta);
        arenaSpecialSupplyLife = Max(0f, arenaSpecialSupplyLife - (delta - dropDelta));
    }

    // A mystery crate may explode; otherwise it grants two bonuses, an ordinary drop one.
    private void CollectSpecialArenaSupply(bool attacker)
    {
        var mystery = arenaSupplyKind == 4;
        // Setting the kind to 0 removes the crate, and the outcome is shown at the crate spot for
        // 2.2 s.
        arenaSupplyKind = 0; arenaSupplyResultPosition = arenaSupplyPosition; arenaSupplyResultRemaining = 2.2f;
        // Explodes in one of 10 rolls.
        if (mystery && Random.Range(0, 10) == 0)
        {
            // The explosion can hit both units.
            arenaSupplyResult = -1; ApplyMysteryExplosion(true); ApplyMysteryExplosion(false);
            SpawnImpact(arenaSupplyPosition, UnitType.Artillery, attacker, Orange);
            PlayExplosion(UnitType.Artillery); ResolveArenaEnvironmentalDefeat(); return;
        }
        // The integer Range excludes its upper bound, so roll is 0, 1 or 2.
        var roll = Random.Range(0, 3);
        // The result is a bitmask: 1 is +5 shots, 2 is +2 HP and 4 is a shield. Ordinary drops
        // give one bit (1, 2 or 4), mystery crates give two (3, 5 or 6), and −1 marks an
        // explosion.
        arenaSupplyResult = mystery ? (roll == 0 ? 3 : roll == 1 ? 5 : 6) : 1 << roll;
        if ((arenaSupplyResult & 1) != 0) { if (attacker) attackerShots += 5; else defenderShots += 5; }
        // Healing is capped at the unit type's rule HP, so a unit with 4 of 5 HP ends at 5.
        if ((arenaSupplyResult & 2) != 0) { if (attacker) attackerHp = Min(UnitRules.For(arenaAttacker).Hp, attackerHp + 2f); else defenderHp = Min(UnitRules.For(arenaDefender).Hp, defenderHp + 2f); }
        if ((arenaSupplyResult & 4) != 0) { if (attacker) attackerShieldRemaining = ArenaShieldDuration; else defenderShieldRemaining = ArenaShieldDuration; }
        PlayUi();
    }

    private void ApplyMysteryExplosion(bool attacker)
    {
        // A unit is hit when its centre lies within 100 px of the crate position, since 10000 =
        // 100².
        var hit = ((attacker ? attackerPosition : defenderPosition) + Vector2.one * 24f - arenaSupplyPosition).sqrMagnitude <= 10000f;
        var shield = attacker ? attackerShieldRemaining : defenderShieldRemaining;
        var gate = attacker ? attackerLyraGate : defenderLyraGate;
        // A shield or a pending teleport blocks the blast, and a hit costs exactly 1 HP.
        if (!hit || shield > 0f || gate.TeleportPending) return;
        if (attacker) { attackerHp = Max(0f, attackerHp - 1f); attackerUnitVisual.PlayHit(Time.time); }
        else { defenderHp = Max(0f, defenderHp - 1f); defenderUnitVisual.PlayHit(Time.time); }
    }

    private void DrawSpecialArenaSupply(Rect field)
    {
        // The crate is drawn while it is incoming or still collectable; the result popup below is
        // handled separately.
        if (arenaSupplyKind >= 4) { if (arenaSupplyArrival > 0f || arenaSpecialSupplyLife > 0f)
            {
            var mystery = arenaSupplyKind == 4; var incoming = arenaSupplyArrival > 0f;
            var col = mystery ? new Color(0.75f, 0.25f, 1f, 1f) : Orange;
            var fixedAt = field.position + arenaSupplyPosition;
            // The landing spot is marked.
            GUI.DrawTexture(new Rect(fixedAt.x - 40f, fixedAt.y - 12f, 80f, 24f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(col.r, col.g, col.b, 0.3f), 0, 12f);
            var crate = fixedAt; var size = 70f;
            // Progress rises from 0 to 1 as the arrival countdown reaches 0.
            var progress = Clamp01(1f - arenaSupplyArrival / SpecialSupplyArrivalDuration);
            // Ordinary drops descend on a parachute; mystery crates grow in place below a highlighted column.
            if (incoming && !mystery) { crate.y = Lerp(field.y + 70f, fixedAt.y, progress); crate.x += Sin(progress * PI * 4f) * 12f * (1f - progress); DrawArenaSupplyParachute(crate); }
            else if (incoming)
            {
                // A mystery crate grows from 15% to full size while a beam from the field top
                // marks its spot.
                size *= Lerp(0.15f, 1f, progress);
                var remainingHeight = fixedAt.y - field.y;
                GUI.DrawTexture(new Rect(fixedAt.x - 25f, field.y, 50f, remainingHeight), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(col.r, col.g, col.b, 0.12f + progress * 0.15f), 0, 0);
            }
            var icon = GetArenaSupplyTexture(mystery ? 5 : 6);
            // GUI.color is saved and restored so the fade-in alpha does not leak into later
            // drawing.
            if (icon != null) { var old = GUI.color; if (incoming && mystery) GUI.color = new Color(1, 1, 1, progress); GUI.DrawTexture(new Rect(crate.x - size * 0.5f, crate.y - size * 0.5f, size, size), icon, ScaleMode.ScaleToFit, true); GUI.color = old; }
            else DrawArenaSupplyFallback(new Rect(crate.x - size * 0.5f, crate.y - size * 0.5f, size, size), col, incoming && mystery ? progress : 1f);
            var name = mystery ? Localization.T("MYSTERY-KISTE", "MYSTERY CRATE") : Localization.T("VERSORGUNGSABWURF", "SUPPLY DROP");
            if (incoming) GUI.Label(new Rect(field.center.x - 240f, field.y + 6f, 480f, 30f), Localization.T($"{name} LANDET IN {arenaSupplyArrival:0.0}s", $"{name} ARRIVES IN {arenaSupplyArrival:0.0}s"), smallStyle);
            else
            {
                GUI.Label(new Rect(fixedAt.x - 150f, fixedAt.y - 60f, 300f, 26f), $"{name} · {arenaSpecialSupplyLife:0.0}s", smallStyle);
                GUI.Label(new Rect(fixedAt.x - 150f, fixedAt.y + 42f, 300f, 25f), mystery ? Localization.T("DOPPELBONUS · 10% EXPLOSION", "DOUBLE BONUS · 10% EXPLOSION") : Localization.T("ZUFALL: MEDI / AMMO / SCHILD", "RANDOM: MED / AMMO / SHIELD"), smallStyle);
                // The lifetime bar is 60 px at 5 s of life, so 2.5 s left draws 30 px.
                GUI.DrawTexture(new Rect(fixedAt.x - 30f, fixedAt.y + 36f, 60f * arenaSpecialSupplyLife / 5f, 3f), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, col, 0, 0);
            }
            DrawArenaSupplyClaim(fixedAt, 69f);
        } }
        if (arenaSupplyResultRemaining <= 0f) return;
        var pos = field.position + arenaSupplyResultPosition;
        string text;
        if (arenaSupplyResult < 0)
        {
            text = Localization.T("EXPLOSION · 1 HP · RADIUS 2 FELDER", "EXPLOSION · 1 HP · 2-CELL RADIUS");
            // The blast flash shows only in the first 0.7 s of the 2.2 s popup, with alpha going
            // from 1 at 2.2 s to 0 at 1.5 s.
            var visible = Clamp01((arenaSupplyResultRemaining - 1.5f) / 0.7f); GUI.DrawTexture(new Rect(pos.x - MysteryExplosionRadius, pos.y - MysteryExplosionRadius, 200, 200), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(1, 0.35f, 0.05f, visible * 0.4f), 0, MysteryExplosionRadius);
        }
        else
        {
            text = "";
            if ((arenaSupplyResult & 1) != 0) text = Localization.T("+5 SCHUSS", "+5 SHOTS");
            // Bonuses are joined with " + ", so result 5 reads "+5 SHOTS + SHIELD 4s".
            if ((arenaSupplyResult & 2) != 0) text += (text.Length > 0 ? " + " : "") + "2 HP";
            if ((arenaSupplyResult & 4) != 0) text += (text.Length > 0 ? " + " : "") + Localization.T("SCHILD 4s", "SHIELD 4s");
        }
        GUI.Label(new Rect(pos.x - 200f, pos.y - 65f, 400f, 30f), text, smallStyle);
    }

    private void DrawArenaSupplyParachute(Vector2 crate)
    {
        // The canopy sits 70 px above the crate, with two ropes from its lower corners to the
        // crate's upper corners.
        var parachute = crate + new Vector2(0, -70f); DrawArenaSupplyRope(parachute + new Vector2(-44, 12), crate + new Vector2(-20, -20)); DrawArenaSupplyRope(parachute + new Vector2(44, 12), crate + new Vector2(20, -20));
        GUI.DrawTexture(new Rect(parachute.x - 50f, parachute.y - 14f, 100f, 32), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(0.85f, 0.88f, 0.75f, 1), 0, 16);
        GUI.DrawTexture(new Rect(parachute.x - 12, parachute.y - 14f, 24, 32), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Orange, 0, 8);
    }

    /// <summary>
    /// Rotates the GUI matrix about the rope start, draws a 2 px strip as long as the rope, then
    /// restores the saved matrix.
    /// </summary>
    private void DrawArenaSupplyRope(Vector2 from, Vector2 to) { var old = GUI.matrix; var d = to - from; RotateGuiAroundDesignPivot(Atan2(d.y, d.x) * Rad2Deg, from); GUI.DrawTexture(new Rect(from.x, from.y, d.magnitude, 2), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Color.white, 0, 0); GUI.matrix = old; }
}
