/*
 * Runs one arena duel between an attacker and a defender. It covers a bot that moves, dodges,
 * dashes and fires; sliding movement against obstacles; a Shoot routine that turns each officer's
 * ready ability into differently sized, paced or aimed bullets; and timed officer abilities: the
 * Elara fire line, Lyra gates, Talia drones and the Marcus reserve. Every routine takes a side
 * flag and picks that side's twin fields. They share state through the two positions, the bullets
 * list and many per-side timers compared against Time.time. Shoot reads the Elara window and the
 * Lyra surprise flag that the update routines set, and it spends and re-arms them in turn.
 */
using System;
using UnityEngine;
namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Bot for one side, once per frame. Both its timers run on delta * speedScale. The phase
        /// cycles 0, 1, 2, 0. Phase 2 lasts 0.65–1.1 s; it heads for cover and never fires. Phases
        /// 0 and 1 last 1.2–2 s. In phase 0 the unit closes from farther away and may dash. Phase 1
        /// raises the firing chance by 1.6.
        /// </summary>
        void UpdateArenaAi(bool attacker, float delta, float speedScale)
        {
            Vector2 unit = attacker ? attackerPosition : defenderPosition;
            Vector2 target = attacker ? defenderPosition : attackerPosition;
            // While the opposing side has a live Talia drone, the bot moves toward and aims at
            // that drone rather than the enemy fighter.
            if (TryGetTaliaDroneAiTarget(attacker, out Vector2 taliaDroneTarget))
            {
                target = taliaDroneTarget;
            }
            ArenaUnitConfig config = attacker ? attackerConfig : defenderConfig;
            // The Marcus reserve is added in, so a unit with an empty magazine but reserve shots
            // left still counts as armed. It then keeps lane-seeking and firing.
            int reserveShots = (attacker ? attackerShots : defenderShots)
                + MarcusReserveShots(attacker);
            ArenaAiState ai = attacker ? attackerArenaAi : defenderArenaAi;
            ai.PhaseTimer -= delta * speedScale;
            if (ai.PhaseTimer <= 0f)
            {
                ai.Phase = (ai.Phase + 1) % 3;
                ai.PhaseTimer = ai.Phase == 2
                    ? UnityEngine.Random.Range(0.65f, 1.1f)
                    : UnityEngine.Random.Range(1.2f, 2f);
                // Zeroing the decision timer forces a new movement choice on this same frame,
                // because the decision block runs after this one.
                ai.DecisionTimer = 0f;
            }
            // The special kinds, 4 and later, are always worth
            // collecting. Earlier kinds are sought only once shots fall to half or less, using
            // integer division, so Shots 5 means at most 2 remaining.
            bool seekingSupply = arenaSupplyKind != 0
                && CanCollectArenaSupply(attacker)
                && (arenaSupplyKind >= 4 || reserveShots <= config.Shots / 2);
            // Mathf.Lerp clamps skill to 0..1. For example, skill 0.5 gives inaccuracy 140,
            // preferred range 312.5, move factor 0.92, dodge skill 0.32 and 4.25 fire attempts per
            // second.
            float skill = CurrentBotSkill();
            float inaccuracy = Mathf.Lerp(190f, 90f, skill);
            float preferred = Mathf.Lerp(390f, 235f, skill);
            float movementSkill = Mathf.Lerp(0.5f, 1f, skill);
            float routeSkill = Mathf.Lerp(0.48f, 0.82f, skill);
            float moveSpeedFactor = Mathf.Lerp(0.76f, 1.08f, skill);
            float dodgeSkill = Mathf.Lerp(0.12f, 0.52f, skill);
            float fireRate = Mathf.Lerp(2.7f, 5.8f, skill);
            ai.DecisionTimer -= delta * speedScale;
            if (ai.DecisionTimer <= 0f)
            {
                ai.DecisionTimer = UnityEngine.Random.Range(0.28f, 0.55f);
                // Horizontal choice, traced with skill 0.5. At a distance of 100 (under 140) the
                // unit backs away at 0.72. At 300 in phase 0 (over 234.4) it closes at
                // movementSkill 0.75. At 300 in phase 1 (under 312.5) it only jitters. Unity's
                // Mathf.Sign returns 1 for zero, so equal x counts as the target lying ahead.
                float distance = Mathf.Abs(target.x - unit.x);
                float desiredSide = Mathf.Sign(target.x - unit.x);
                float horizontalDirection = distance < inaccuracy
                    ? -desiredSide * 0.72f
                    : distance > (ai.Phase == 0 ? preferred * 0.75f : preferred)
                        ? desiredSide * movementSkill
                        : UnityEngine.Random.Range(-0.35f, 0.35f);
                // With no shots left the unit stays 85–150 off the target's row. Otherwise, with
                // probability routeSkill, it lines up within ±24 of that row, which suits the
                // 30-unit firing lane below. In the other cases it shifts 48–105 to either side.
                float laneOffset = reserveShots <= 0
                    ? UnityEngine.Random.Range(85f, 150f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f)
                    : UnityEngine.Random.value < routeSkill
                        ? UnityEngine.Random.Range(-24f, 24f)
                        : UnityEngine.Random.Range(48f, 105f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                // The lane goal is clamped to rows 30..385 first. Within 14 units of it the
                // vertical step becomes a small jitter instead of a full ±1.
                float targetOffsetY = Mathf.Clamp(target.y + laneOffset, 30f, 385f) - unit.y;
                float verticalDirection = Mathf.Abs(targetOffsetY) < 14f
                    ? UnityEngine.Random.Range(-0.3f, 0.3f) : Mathf.Sign(targetOffsetY);
                // ClampMagnitude caps length at 1. For example, (0.72, 1) has length 1.23 and
                // becomes about (0.58, 0.81).
                ai.Direction = Vector2.ClampMagnitude(
                    new Vector2(horizontalDirection, verticalDirection), 1f);
                // Override priority: supply first, then cover in phase 2, then the critical zone
                // while armed. Dividing by 35 gives full speed beyond 35 units and a proportional
                // slow-down closer in. Subtracting (24, 24) brings the centre of the 48-unit box
                // onto the target point.
                if (seekingSupply)
                {
                    ai.Direction = Vector2.ClampMagnitude((arenaSupplyPosition - new Vector2(24f, 24f) - unit) / 35f, 1f);
                }
                else if (ai.Phase == 2)
                {
                    ai.Direction = Vector2.ClampMagnitude((ArenaAiCoverTarget(unit, target) - unit) / 35f, 1f);
                }
                else if (arenaCriticalZoneActive && reserveShots > 0)
                {
                    // x sits 24 left of the zone centre so the box is centred on it. y follows the
                    // target's row but stays within 54 above to 6 below the centre.
                    Vector2 criticalTarget = new Vector2(
                        ArenaCriticalZoneCentre.x - 24f,
                        Mathf.Clamp(target.y, ArenaCriticalZoneCentre.y - 54f, ArenaCriticalZoneCentre.y + 6f));
                    ai.Direction = Vector2.ClampMagnitude(
                        (criticalTarget - unit) / 35f, 1f);
                }
                // A dash is tried only in phase 0, beyond 350 units, at skill 0.3 or higher, and
                // when the landing spot is free of hazard. Its chance per decision rises from 8%
                // to 28% with skill.
                if (ai.Phase == 0 && distance > 350f && skill >= 0.3f
                    && !ArenaHazardThreatens(unit + ai.Direction * ArenaDashDistance)
                    && UnityEngine.Random.value < Mathf.Lerp(0.08f, 0.28f, skill))
                {
                    TryArenaDash(attacker, ai.Direction);
                }
            }
            // A dodge replaces the planned direction for this frame, and hazard avoidance is
            // applied to whichever won. A dodge also tries a dash whenever the dash end point is
            // hazard free, with no skill or random gate.
            Vector2 dodge = IncomingBulletDodge(attacker, unit, dodgeSkill, delta);
            Vector2 movement = dodge.sqrMagnitude > 0.01f ? dodge : ai.Direction;
            movement = AvoidArenaHazard(attacker, unit, movement);
            if (dodge.sqrMagnitude > 0.01f
                && !ArenaHazardThreatens(unit + movement * ArenaDashDistance))
            {
                TryArenaDash(attacker, movement);
            }
            // Step length example: Speed 3, move factor 1, speedScale 1, delta 0.02 gives 3 × 72 ×
            // 0.02 = 4.32 units this frame.
            Vector2 newPosition = MoveArenaFighter(
                attacker,
                movement,
                config.Speed * 72f * moveSpeedFactor * speedScale * delta,
                delta * speedScale);
            if (attacker)
            {
                attackerPosition = newPosition;
            }
            else
            {
                defenderPosition = newPosition;
            }
            // Firing is treated as a per-frame chance of delta * fireRate * aimWindow. For
            // example, 0.02 × 4.25 × 1.6 = 0.136 in phase 1. Shoot still enforces ammo and
            // cooldown, so a passing roll can do nothing.
            float targetLane = Mathf.Abs(target.y - newPosition.y);
            float aimWindow = ai.Phase == 1 ? 1.6f : 1f;

            if (ai.Phase != 2 && reserveShots > 0 && targetLane < 30f
                && HasClearArenaShot(newPosition, target)
                && UnityEngine.Random.value < delta * fireRate * aimWindow)
            {
                Shoot(attacker);
            }
        }
        /// <summary>
        /// Returns a dodge vector for the first enemy bullet that is launched, within 230 units
        /// horizontally, within 48 of the unit's centre row, and heading toward the unit. Each such
        /// bullet gets one roll at dodgeChance * delta * 8. A zero vector means no dodge. The
        /// result moves away from the bullet in y: toward larger y when the bullet's y is at or
        /// below the centre. A small x jitter is added and the result normalised.
        /// </summary>
        Vector2 IncomingBulletDodge(
            bool aiIsAttacker,
            Vector2 aiPosition,
            float dodgeChance,
            float delta)
        {
            float aiCentreY = aiPosition.y + 24f;
            foreach (Bullet bullet in bullets)
            {
                if (Time.time < bullet.LaunchAt
                    || bullet.FromAttacker == aiIsAttacker
                    || Mathf.Abs(bullet.Position.x - aiPosition.x) > 230f
                    || Mathf.Abs(bullet.Position.y - aiCentreY) > 48f)
                {
                    continue;
                }
                // Direction is a horizontal sign. A positive value is approaching only while the
                // bullet is still left of the unit's x.
                bool movingTowardUnit = bullet.Direction > 0f
                    ? bullet.Position.x < aiPosition.x
                    : bullet.Position.x > aiPosition.x;

                if (!movingTowardUnit
                    || UnityEngine.Random.value > dodgeChance * delta * 8f)
                {
                    continue;
                }
                float verticalDirection = bullet.Position.y <= aiCentreY ? 1f : -1f;
                return new Vector2(UnityEngine.Random.Range(-0.18f, 0.18f), verticalDirection).normalized;
            }
            return Vector2.zero;
        }
        /// <summary>
        /// Tests only the horizontal line along the shooter's centre row, from source x to target
        /// x. A rock blocks it when its y span contains that row and its x span overlaps the
        /// interval. Rocks on the target's row but off this line are not considered.
        /// </summary>
        bool HasClearArenaShot(Vector2 source, Vector2 target)
        {
            float shotY = source.y + 24f;
            float minX = Mathf.Min(source.x, target.x);
            float maxX = Mathf.Max(source.x, target.x);

            foreach (Obstacle obstacle in obstacles)
            {
                if (shotY >= obstacle.Rect.yMin && shotY <= obstacle.Rect.yMax
                    && obstacle.Rect.xMax > minX
                    && obstacle.Rect.xMin < maxX)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Moves a 48×48 box and clamps its corner to x 10..842 and y 25..392. If the box hits any
        /// rock, it first tries the new x with the old y, then the old x with the new y. Each is
        /// checked against all rocks. If both are blocked it stays put. This lets a diagonal move
        /// slide along a wall instead of stopping.
        /// </summary>
        Vector2 MoveArenaUnit(Vector2 old, Vector2 direction, float amount)
        {
            if (direction.sqrMagnitude > 1f)
            {
                direction.Normalize();
            }
            Vector2 position = old + direction * amount;
            position.x = Mathf.Clamp(position.x, 10f, 842f);
            position.y = Mathf.Clamp(position.y, 25f, 392f);
            Rect player = new Rect(position.x, position.y, 48f, 48f);
            foreach (Obstacle rock in obstacles)
            {
                if (!player.Overlaps(rock.Rect))
                {
                    continue;
                }
                Vector2 horizontal = new Vector2(position.x, old.y);
                bool horizontalClear = true;
                foreach (Obstacle check in obstacles)
                {
                    if (new Rect(horizontal.x, horizontal.y, 48f, 48f).Overlaps(check.Rect))
                    {
                        horizontalClear = false;
                    }
                }
                if (horizontalClear)
                {
                    return horizontal;
                }
                Vector2 vertical = new Vector2(old.x, position.y);
                foreach (Obstacle check in obstacles)
                {
                    if (new Rect(vertical.x, vertical.y, 48f, 48f).Overlaps(check.Rect))
                    {
                        return old;
                    }
                }
                return vertical;
            }
            return position;
        }
        /// <summary>
        /// Fires one volley for a side. It needs either magazine shots or Marcus reserve shots, and
        /// the class cooldown measured from the last shot. The reserve is drawn only once the
        /// magazine is empty.
        /// </summary>
        void Shoot(bool attacker)
        {
            ArenaUnitConfig c = attacker ? attackerConfig : defenderConfig;
            int attackerReserveShots = attacker ? attackerShots : defenderShots;
            ArenaMarcusReserveState reserve = attacker ? attackerMarcusReserve : defenderMarcusReserve;
            bool usingMarcusReserve = attackerReserveShots <= 0 && reserve.Shots > 0;
            float firedAt = attacker ? attackerShotAt : defenderShotAt;
            if ((attackerReserveShots <= 0 && !usingMarcusReserve)
                || Time.time - firedAt < c.Cooldown)
            {
                return;
            }
            // The bullet count before this volley lets the critical-zone boost below mark only the
            // bullets added here, Elara support shots included.
            int before = bullets.Count;
            Vector2 source = attacker ? attackerPosition : defenderPosition;
            // Aims horizontally toward the opponent. With equal x, Mathf.Sign gives 1.
            float shotDirection = attacker
                ? Mathf.Sign(defenderPosition.x - source.x)
                : Mathf.Sign(attackerPosition.x - source.x);
            UnitState firingUnit = attacker ? arenaAttacker : arenaDefender;
            bool varekShot = IsVarek(firingUnit);
            // A Varek unit fires two bullets, offset 5 above and below the barrel row.
            int barrels = varekShot ? 2 : 1;
            bool storyElaraSupport = IsElaraFireLineActive(attacker) && firingUnit.IsElaraTransport;
            ArenaLyraGateState lyraGate = attacker ? attackerLyraGate : defenderLyraGate;
            bool lyraSurpriseShot = IsLyra(firingUnit) && lyraGate.SurpriseShotReady;
            // Each special shot is ready once Time.time reaches its side's ready time. After
            // firing it is pushed 6 s ahead, further down. Lyra's surprise shot is instead a
            // one-use flag set when a gate teleport completes.
            bool cassianNetShot = IsCassian(firingUnit)
                && Time.time >= (attacker ? attackerCassianLargeNetReadyAt : defenderCassianLargeNetReadyAt);
            bool jarekShot = IsJarek(firingUnit);
            bool jarekBreacherShot = jarekShot
                && Time.time >= (attacker ? attackerJarekBreacherReadyAt : defenderJarekBreacherReadyAt);
            bool marcusShot = IsMarcus(firingUnit);
            bool dariusShot = IsDarius(firingUnit);
            bool dariusInterceptorShot = dariusShot
                && Time.time >= (attacker ? attackerDariusInterceptorReadyAt : defenderDariusInterceptorReadyAt);
            bool nyxShot = IsNyx(firingUnit);
            bool nyxSignalShot = nyxShot
                && Time.time >= (attacker ? attackerNyxSignalReadyAt : defenderNyxSignalReadyAt);
            bool maraShot = IsMara(firingUnit);
            bool maraTakeoverShot = maraShot
                && Time.time >= (attacker ? attackerMaraTakeoverReadyAt : defenderMaraTakeoverReadyAt);
            bool kaelShot = IsKael(firingUnit);
            bool kaelRamShot = kaelShot
                && Time.time >= (attacker ? attackerKaelRamReadyAt : defenderKaelRamReadyAt);
            bool dariusUpperBarrel = attacker ? attackerDariusUpperBarrel : defenderDariusUpperBarrel;
            // Plain Darius shots alternate 6 units above and below by flipping the barrel flag
            // after each shot. The interceptor shot has no offset and does not flip the flag.
            float barrelVerticalNudge = dariusShot && !dariusInterceptorShot
                ? (dariusUpperBarrel ? -6f : 6f)
                : 0f;
            float elaraDamageScale = storyElaraSupport ? 0.6f : 1f;
            // The chains take the first match in order. For example, a Jarek breacher shot gets
            // 0.78 speed and 1.3 size, whatever the later flags say.
            float bulletSpeed = jarekBreacherShot ? c.ProjectileSpeed * 0.78f : dariusInterceptorShot ? c.ProjectileSpeed * 0.82f
                : kaelRamShot ? c.ProjectileSpeed * 0.68f : c.ProjectileSpeed;
            float bulletSize = jarekBreacherShot ? c.ProjectileSize * 1.3f
                : dariusInterceptorShot ? c.ProjectileSize * 1.35f
                : cassianNetShot ? c.ProjectileSize * 1.65f
                : kaelRamShot ? c.ProjectileSize * 1.45f
                : maraTakeoverShot ? c.ProjectileSize * 1.4f
                : c.ProjectileSize;
            // The Nyx signal fires three bullets, from rows 28 apart, each aimed at the opponent's
            // centre by giving it a vertical speed. Random.Range(-1, 2) on ints picks -1, 0 or 1,
            // so exactly one is not a phantom. Example: 280 units to cover at speed 400 takes 0.7
            // s, and a 28-unit drop gives 40 per second vertically. Max(1, speed) keeps the
            // division finite.
            if (nyxSignalShot)
            {
                int safeLane = UnityEngine.Random.Range(-1, 2);
                Vector2 target = (attacker ? defenderPosition : attackerPosition) + new Vector2(24f, 24f);
                for (int i = -1; i <= 1; i++)
                {
                    Vector2 signalSource = source + new Vector2(
                        shotDirection > 0f ? 50f : -4f, 24f + i * 28f);
                    float travelTime = Mathf.Abs(target.x - signalSource.x)
                        / Mathf.Max(1f, bulletSpeed);
                    bullets.Add(new Bullet
                    {
                        Position = signalSource,
                        Direction = shotDirection,
                        Speed = bulletSpeed,
                        VerticalSpeed = travelTime > 0f
                            ? (target.y - signalSource.y) / travelTime : 0f,
                        Size = bulletSize,
                        DamageScale = elaraDamageScale,
                        LaunchAt = Time.time,
                        Type = firingUnit.Type,
                        OfficerId = firingUnit.Officer.OfficerId,
                        Owner = firingUnit.Owner,
                        NyxShot = true,
                        NyxSignalShot = true,
                        NyxPhantom = i != safeLane,
                        FromAttacker = attacker
                    });
                }
            }
            else
            {
                for (int i = 0; i < barrels; i++)
                {
                    bullets.Add(new Bullet
                    {
                        Position = source + new Vector2(shotDirection > 0f ? 50 : -4, 24f + barrelVerticalNudge + (barrels == 1 ? 0 : i == 0 ? -5 : 5)),
                        Direction = shotDirection,
                        Speed = bulletSpeed,
                        Size = bulletSize,
                        DamageScale = elaraDamageScale,
                        LaunchAt = Time.time,
                        Type = firingUnit.Type,
                        OfficerId = firingUnit.IsOfficer ? firingUnit.Officer.OfficerId : null,
                        Owner = firingUnit.Owner,
                        LyraSurpriseShot = lyraSurpriseShot,
                        CassianLargeArcNet = cassianNetShot,
                        JarekShot = jarekShot,
                        JarekBreacherShot = jarekBreacherShot,
                        MarcusShot = marcusShot,
                        MarcusReserveShot = usingMarcusReserve,
                        DariusShot = dariusShot,
                        DariusInterceptorShot = dariusInterceptorShot,
                        NyxShot = nyxShot,
                        MaraShot = maraShot,
                        MaraTakeoverShot = maraTakeoverShot,
                        KaelShot = kaelShot,
                        KaelRamShot = kaelRamShot,
                        FromAttacker = attacker
                    });
                }
            }
            // Spend the abilities that were used. Each timed one waits 6 s before its next use.
            if (lyraSurpriseShot)
            {
                lyraGate.SurpriseShotReady = false;
            }
            if (cassianNetShot)
            {
                if (attacker)
                {
                    attackerCassianLargeNetReadyAt = Time.time + 6f;
                }
                else
                {
                    defenderCassianLargeNetReadyAt = Time.time + 6f;
                }
            }
            if (jarekBreacherShot)
            {
                if (attacker)
                {
                    attackerJarekBreacherReadyAt = Time.time + 6f;
                }
                else
                {
                    defenderJarekBreacherReadyAt = Time.time + 6f;
                }
            }
            if (dariusInterceptorShot)
            {
                if (attacker)
                {
                    attackerDariusInterceptorReadyAt = Time.time + 6f;
                }
                else
                {
                    defenderDariusInterceptorReadyAt = Time.time + 6f;
                }
            }
            else if (dariusShot)
            {
                if (attacker)
                {
                    attackerDariusUpperBarrel = !attackerDariusUpperBarrel;
                }
                else
                {
                    defenderDariusUpperBarrel = !defenderDariusUpperBarrel;
                }
            }
            if (nyxSignalShot)
            {
                if (attacker)
                {
                    attackerNyxSignalReadyAt = Time.time + 6f;
                }
                else
                {
                    defenderNyxSignalReadyAt = Time.time + 6f;
                }
            }
            if (maraTakeoverShot)
            {
                if (attacker)
                {
                    attackerMaraTakeoverReadyAt = Time.time + 6f;
                }
                else
                {
                    defenderMaraTakeoverReadyAt = Time.time + 6f;
                }
            }
            if (kaelRamShot)
            {
                if (attacker)
                {
                    attackerKaelRamReadyAt = Time.time + 6f;
                }
                else
                {
                    defenderKaelRamReadyAt = Time.time + 6f;
                }
            }
            // During an Elara fire line, each volley adds two soldier bullets from 54 above and
            // below, delayed 0.09 s and 0.18 s. Spending the last salvo cuts the window to at most
            // 0.55 s more. IsElaraFireLineActive turns false at once, while IsElaraFireLineVisible
            // stays true until then.
            if (storyElaraSupport)
            {
                AddElaraSupportShot(attacker, source, shotDirection, -54f, 0.09f);
                AddElaraSupportShot(attacker, source, shotDirection, 54f, 0.18f);
                if (attacker)
                {
                    attackerElaraFireLineSalvos--;
                    if (attackerElaraFireLineSalvos <= 0)
                    {
                        attackerElaraFireLineUntil = Mathf.Min(attackerElaraFireLineUntil, Time.time + 0.55f);
                    }
                }
                else
                {
                    defenderElaraFireLineSalvos--;
                    if (defenderElaraFireLineSalvos <= 0)
                    {
                        defenderElaraFireLineUntil = Mathf.Min(defenderElaraFireLineUntil, Time.time + 0.55f);
                    }
                }
            }
            // This total is what the owner's shot tally gains. Barrel count plus two support shots
            // is added even when the signal branch added three bullets.
            int fired = barrels + (storyElaraSupport ? 2 : 0);
            if (IsInArenaCriticalZone(source))
            {
                for (int i = before; i < bullets.Count; i++)
                {
                    bullets[i].CriticalZoneBoost = true;
                }
            }
            // Takes the shot from the reserve or the magazine, stamps the cooldown time and
            // credits the shot tally of whichever player owns the firing unit.
            if (attacker) { if (usingMarcusReserve) attackerMarcusReserve.Shots--; else attackerShots--; attackerShotAt = Time.time; if (arenaAttacker.Owner == Player.P1) shotsP1 += fired; else shotsP2 += fired; } else { if (usingMarcusReserve) defenderMarcusReserve.Shots--; else defenderShots--; defenderShotAt = Time.time; if (arenaDefender.Owner == Player.P1) shotsP1 += fired; else shotsP2 += fired; }
            if (attacker) attackerUnitVisual.PlayFire(Time.time, shotDirection); else defenderUnitVisual.PlayFire(Time.time, shotDirection);
            PlayShot(attacker ? arenaAttacker.Type : arenaDefender.Type);
        }
        /// <summary>
        /// Adds one delayed support bullet aimed at the opponent's centre, using the side's
        /// projectile speed, soldier projectile size and a fixed 0.3 damage. IncomingBulletDodge
        /// ignores it until its LaunchAt passes.
        /// </summary>
        void AddElaraSupportShot(
            bool attacker, Vector2 source, float direction, float verticalOffset, float delay)
        {
            var config = attacker ? attackerConfig : defenderConfig;
            var target = (attacker ? defenderPosition : attackerPosition)
                + new Vector2(24f, 24f);
            var shotSource = source + new Vector2(
                direction > 0f ? 50f : -4f, 24f + verticalOffset);
            var travelTime = Mathf.Abs(target.x - shotSource.x)
                / Mathf.Max(1f, config.ProjectileSpeed);
            bullets.Add(new Bullet
            {
                Position = shotSource, Direction = direction,
                Speed = config.ProjectileSpeed,
                VerticalSpeed = travelTime > 0f ? (target.y - shotSource.y) / travelTime : 0f,
                Size = ArenaConfig(UnitType.Soldier).ProjectileSize,
                DamageScale = 0.3f, LaunchAt = Time.time + delay,
                Type = UnitType.Soldier, Owner = (attacker ? arenaAttacker : arenaDefender).Owner, FromAttacker = attacker
            });
        }
        void UpdateElaraFireLines()
        {
            UpdateElaraFireLine(true, arenaAttacker);
            UpdateElaraFireLine(false, arenaDefender);
        }
        /// <summary>
        /// Only for Elara transports. Nothing changes while a window is open with salvos left. Once
        /// the ready time passes, it opens a 5 s window with 3 salvos and sets the next ready time
        /// 10 s ahead. For example, opened at t = 20, the window lasts until 25 and the next may
        /// open at 30.
        /// </summary>
        void UpdateElaraFireLine(bool attacker, UnitState unit)
        {
            if (unit?.IsElaraTransport != true) return;
            float activeUntil = attacker ? attackerElaraFireLineUntil : defenderElaraFireLineUntil;
            int salvosRemaining = attacker ? attackerElaraFireLineSalvos : defenderElaraFireLineSalvos;
            if (activeUntil > Time.time && salvosRemaining > 0) return;
            float readyAt = attacker ? attackerElaraFireLineReadyAt : defenderElaraFireLineReadyAt;
            if (Time.time < readyAt) return;
            if (attacker)
            {
                attackerElaraFireLineUntil = Time.time + 5f;
                attackerElaraFireLineReadyAt = Time.time + 10f;
                attackerElaraFireLineSalvos = 3;
            }
            else
            {
                defenderElaraFireLineUntil = Time.time + 5f;
                defenderElaraFireLineReadyAt = Time.time + 10f;
                defenderElaraFireLineSalvos = 3;
            }
        }
        /// <summary>
        /// Bonus shots apply only while the window is open and a salvo remains.
        /// </summary>
        bool IsElaraFireLineActive(bool attacker)
        {
            float activeUntil = attacker ? attackerElaraFireLineUntil : defenderElaraFireLineUntil;
            int salvosRemaining = attacker ? attackerElaraFireLineSalvos : defenderElaraFireLineSalvos;
            return activeUntil > Time.time && salvosRemaining > 0;
        }
        bool IsElaraFireLineVisible(bool attacker)
        {
            return (attacker ? attackerElaraFireLineUntil : defenderElaraFireLineUntil) > Time.time;
        }
        void UpdateLyraArenaGates()
        {
            UpdateLyraArenaGate(true, arenaAttacker, attackerLyraGate);
            UpdateLyraArenaGate(false, arenaDefender, defenderLyraGate);
        }
        /// <summary>
        /// Per-frame Lyra gate cycle. A pending teleport waits for EmergeAt, then moves Lyra to the
        /// exit, arms the surprise shot and shows the exit rift for 0.55 s. An open gate closes
        /// after 3 s, or when Lyra's 48×48 box touches the 34×68 gate. A touch schedules a teleport
        /// 0.3 s later, with the exit chosen at that moment. A new gate opens every 10 s while none
        /// is active.
        /// </summary>
        void UpdateLyraArenaGate(
            bool attacker, UnitState unit, ArenaLyraGateState gate)
        {
            if (!IsLyra(unit)) return;

            if (gate.TeleportPending)
            {
                if (Time.time < gate.EmergeAt) return;
                if (attacker) attackerPosition = gate.ExitPosition;
                else defenderPosition = gate.ExitPosition;
                gate.TeleportPending = false;
                gate.SurpriseShotReady = true;
                gate.ExitRiftUntil = Time.time + 0.55f;
                return;
            }

            if (gate.GateActive)
            {
                if (Time.time >= gate.GateExpiresAt)
                {
                    gate.GateActive = false;
                }
                else
                {
                    Vector2 position = attacker ? attackerPosition : defenderPosition;
                    if (new Rect(gate.GatePosition.x, gate.GatePosition.y, 34f, 68f)
                        .Overlaps(new Rect(position.x, position.y, 48f, 48f)))
                    {
                        gate.GateActive = false;
                        gate.ExitPosition = FindLyraArenaExit(attacker);
                        gate.EmergeAt = Time.time + 0.3f;
                        gate.ExitRiftUntil = gate.EmergeAt + 0.5f;
                        gate.TeleportPending = true;
                    }
                }
            }

            if (!gate.GateActive && Time.time >= gate.NextGateAt)
            {
                Vector2 lyra = attacker ? attackerPosition : defenderPosition;
                Vector2 opponent = attacker ? defenderPosition : attackerPosition;
                // The sign points from Lyra toward the opponent, so the gate opens on that side of
                // Lyra.
                float behind = Mathf.Sign(opponent.x - lyra.x);
                if (behind == 0f) behind = attacker ? 1f : -1f;
                gate.GatePosition = FindLyraArenaGatePosition(lyra, behind);
                gate.GateActive = true;
                gate.GateExpiresAt = Time.time + 3f;
                gate.NextGateAt = Time.time + 10f;
            }
        }
        /// <summary>
        /// Picks an exit beyond the opponent, on the side away from Lyra. It tries 76 then 112
        /// units past the opponent, with y offsets in order 0, -70, 70, -125, 125, and takes the
        /// first clamped spot free of the opponent and rocks. For example, Lyra at x 100 and the
        /// opponent at 500 tries x 576, then 612. If none is free it returns Lyra's own position.
        /// </summary>
        Vector2 FindLyraArenaExit(bool attacker)
        {
            Vector2 lyra = attacker ? attackerPosition : defenderPosition;
            Vector2 opponent = attacker ? defenderPosition : attackerPosition;
            float preferredSide = Mathf.Sign(opponent.x - lyra.x);
            if (preferredSide == 0f) preferredSide = attacker ? 1f : -1f;
            float[] sideDistances = { 76f, 112f };
            float[] verticalOffsets = { 0f, -70f, 70f, -125f, 125f };
            foreach (float sideDistance in sideDistances)
            {
                foreach (float offset in verticalOffsets)
                {
                    Vector2 candidate = new Vector2(
                        Mathf.Clamp(opponent.x + preferredSide * sideDistance, 10f, 842f),
                        Mathf.Clamp(opponent.y + offset, 25f, 392f));
                    if (IsFreeLyraArenaExit(candidate, opponent)) return candidate;
                }
            }
            return lyra;
        }
        /// <summary>
        /// The right offset 58 clears Lyra's 48-wide box plus 10. The left offset -44 clears the
        /// 34-wide gate plus 10. At y offset -10 the 68-tall gate spans Lyra's whole box. Only
        /// rocks are checked. With every candidate blocked, the first one is used anyway. The
        /// clamps keep the gate's far edges within 900 by 465.
        /// </summary>
        Vector2 FindLyraArenaGatePosition(Vector2 lyraPosition, float direction)
        {
            float[] sideDistances = direction > 0f
                ? new[] { 58f, 88f } : new[] { -44f, -74f };
            float[] verticalOffsets = { -10f, -66f, 46f };
            foreach (float sideDistance in sideDistances)
            {
                foreach (float offset in verticalOffsets)
                {
                    Vector2 candidate = new Vector2(
                        Mathf.Clamp(lyraPosition.x + sideDistance, 0f, 866f),
                        Mathf.Clamp(lyraPosition.y + offset, 0f, 397f));
                    Rect candidateRect = new Rect(
                        candidate.x, candidate.y, 34f, 68f);
                    bool overlapsRock = false;
                    foreach (Obstacle rock in obstacles)
                    {
                        if (candidateRect.Overlaps(rock.Rect))
                        {
                            overlapsRock = true;
                            break;
                        }
                    }
                    if (!overlapsRock) return candidate;
                }
            }
            return new Vector2(
                Mathf.Clamp(lyraPosition.x + (direction > 0f ? 58f : -44f), 0f, 866f),
                Mathf.Clamp(lyraPosition.y - 10f, 0f, 397f));
        }
        /// <summary>
        /// Arena bounds are not checked here; the caller clamps candidates before asking.
        /// </summary>
        bool IsFreeLyraArenaExit(Vector2 candidate, Vector2 opponentPosition)
        {
            Rect candidateRect = new Rect(candidate.x, candidate.y, 48f, 48f);
            if (candidateRect.Overlaps(new Rect(
                opponentPosition.x, opponentPosition.y, 48f, 48f)))
                return false;
            foreach (Obstacle rock in obstacles)
            {
                if (candidateRect.Overlaps(rock.Rect)) return false;
            }
            return true;
        }
        void UpdateTaliaArenaDrones()
        {
            UpdateTaliaArenaDrones(true, arenaAttacker, attackerTaliaDrones);
            UpdateTaliaArenaDrones(false, arenaDefender, defenderTaliaDrones);
        }
        /// <summary>
        /// Until DeployAt, nothing happens. Then both drones go live together and the first shot
        /// comes 0.45 s later. After that, turns alternate upper and lower every 0.7 s. A destroyed
        /// drone's turn passes without a shot, so a lone survivor fires every 1.4 s. Nothing here
        /// brings drones back.
        /// </summary>
        void UpdateTaliaArenaDrones(
            bool attacker, UnitState talia, ArenaTaliaDroneState drones)
        {
            if (!IsTalia(talia)) return;

            if (!drones.Deployed)
            {
                if (Time.time < drones.DeployAt) return;
                drones.Deployed = drones.UpperAlive = drones.LowerAlive = true;
                drones.DeployedAt = Time.time;
                drones.NextShotAt = Time.time + 0.45f;
                drones.FireUpperNext = true;
                return;
            }

            if ((!drones.UpperAlive && !drones.LowerAlive) || Time.time < drones.NextShotAt) return;
            bool upper = drones.FireUpperNext;
            drones.FireUpperNext = !drones.FireUpperNext;
            drones.NextShotAt = Time.time + 0.7f;
            if ((upper && drones.UpperAlive) || (!upper && drones.LowerAlive))
                AddTaliaDroneShot(attacker, upper);
        }
        /// <summary>
        /// Fires from the drone's centre, half of its 30×26 box, at the opponent's centre. It uses
        /// a fixed speed of 360 and 0.2 damage, and counts one shot for Talia's owner. The
        /// critical-zone boost depends on Talia's position, not the drone's.
        /// </summary>
        void AddTaliaDroneShot(bool attacker, bool upper)
        {
            var talia = attacker ? arenaAttacker : arenaDefender;
            var source = GetTaliaDronePosition(attacker, upper)
                + new Vector2(15f, 13f);
            var target = (attacker ? defenderPosition : attackerPosition)
                + new Vector2(24f, 24f);
            float sign = Mathf.Sign(target.x - source.x);
            if (sign == 0f) sign = attacker ? 1f : -1f;
            float time = Mathf.Abs(target.x - source.x) / 360f;
            float vertical = time > 0f ? (target.y - source.y) / time : 0f;
            bullets.Add(new Bullet {
                Position = source, Direction = sign, Speed = 360f,
                VerticalSpeed = vertical, Size = 4f,
                DamageScale = 0.2f, LaunchAt = Time.time,
                Type = UnitType.Scout, Owner = talia.Owner, TaliaDroneShot = true,
                CriticalZoneBoost = IsInArenaCriticalZone(attacker ? attackerPosition : defenderPosition),
                FromAttacker = attacker
            });
            if (talia.Owner == Player.P1) shotsP1++; else shotsP2++;
            PlayShot(UnitType.Scout);
        }
        /// <summary>
        /// Gives the top-left of a drone box orbiting the unit. The two drones are π apart in
        /// phase, with a ±8 sway in x and a ±5 wobble in y. The upper drone sits 48 above and the
        /// lower 70 below. The clamps keep the 30×26 box within 900 by 465.
        /// </summary>
        Vector2 GetTaliaDronePosition(bool attacker, bool upper)
        {
            Vector2 unit = attacker ? attackerPosition : defenderPosition;
            float phase = Time.time * 2.6f + (upper ? 0f : Mathf.PI);
            return new Vector2(
                Mathf.Clamp(unit.x + 9f + Mathf.Sin(phase) * 8f, 0f, 870f),
                Mathf.Clamp(unit.y + (upper ? -48f : 70f)
                    + Mathf.Cos(phase * 0.83f) * 5f,
                    0f, 439f));
        }
        /// <summary>
        /// The offset (-9, -11) is the drone centre (15, 13) minus half the bot's box (24, 24).
        /// This puts the bot's centre on the drone. The upper drone is chosen first while alive.
        /// </summary>
        bool TryGetTaliaDroneAiTarget(bool aiIsAttacker, out Vector2 target)
        {
            bool opponentIsAttacker = !aiIsAttacker;
            var drones = opponentIsAttacker ? attackerTaliaDrones : defenderTaliaDrones;
            target = Vector2.zero;
            if (!drones.Deployed) return false;
            if (drones.UpperAlive)
            {
                target = GetTaliaDronePosition(opponentIsAttacker, true)
                    + new Vector2(-9f, -11f);
                return true;
            }
            if (!drones.LowerAlive) return false;
            target = GetTaliaDronePosition(opponentIsAttacker, false)
                + new Vector2(-9f, -11f);
            return true;
        }
        /// <summary>
        /// Checks a bullet against the drones of the side that did not fire it. Bullets owned by
        /// Talia's player are ignored. The upper drone is tested first, and a bullet can destroy at
        /// most one drone. True means a drone was destroyed.
        /// </summary>
        bool BulletHitsTaliaDrone(Bullet bullet)
        {
            bool droneOwnerIsAttacker = !bullet.FromAttacker;
            var talia = droneOwnerIsAttacker ? arenaAttacker : arenaDefender;
            var drones = droneOwnerIsAttacker ? attackerTaliaDrones : defenderTaliaDrones;
            if (!IsTalia(talia) || !drones.Deployed || bullet.Owner == talia.Owner) return false;
            if (drones.UpperAlive)
            {
                Vector2 position = GetTaliaDronePosition(droneOwnerIsAttacker, true);
                if (new Rect(position, new Vector2(30f, 26f))
                    .Contains(bullet.Position))
                {
                    drones.UpperAlive = false;
                    DestroyTaliaDrone(bullet, talia, position);
                    return true;
                }
            }
            if (drones.LowerAlive)
            {
                Vector2 position = GetTaliaDronePosition(droneOwnerIsAttacker, false);
                if (new Rect(position, new Vector2(30f, 26f))
                    .Contains(bullet.Position))
                {
                    drones.LowerAlive = false;
                    DestroyTaliaDrone(bullet, talia, position);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Shows the impact at the drone's centre, coloured by the drone owner's player, and
        /// credits a hit to the bullet's owner.
        /// </summary>
        void DestroyTaliaDrone(Bullet bullet, UnitState targetUnit, Vector2 dronePosition)
        {
            SpawnImpact(
                dronePosition + new Vector2(15f, 13f),
                UnitType.Scout, bullet.FromAttacker,
                targetUnit.Owner == Player.P1 ? Cyan : Orange);
            if (bullet.Owner == Player.P1) hitsP1++; else hitsP2++;
            PlayExplosion(UnitType.Scout);
        }
        /// <summary>
        /// True if any bullet is not a Talia drone shot, so drone fire alone reads as no
        /// projectiles.
        /// </summary>
        bool HasNonDroneProjectiles()
        {
            foreach (Bullet bullet in bullets)
            {
                if (!bullet.TaliaDroneShot) return true;
            }
            return false;
        }
        void UpdateMarcusArenaReserves()
        {
            UpdateMarcusArenaReserve(arenaAttacker, attackerMarcusReserve);
            UpdateMarcusArenaReserve(arenaDefender, defenderMarcusReserve);
        }
        /// <summary>
        /// One-time refill. Once its time arrives a Marcus unit gets exactly 2 reserve shots, and
        /// the Supplied flag prevents any second refill.
        /// </summary>
        static void UpdateMarcusArenaReserve(
            UnitState marcus, ArenaMarcusReserveState reserve)
        {
            if (!IsMarcus(marcus) || reserve.Supplied
                || Time.time < reserve.SupplyAt) return;
            reserve.Supplied = true;
            reserve.Shots = 2;
        }
        int MarcusReserveShots(bool attacker)
        {
            return (attacker ? attackerMarcusReserve : defenderMarcusReserve).Shots;
        }
        /// <summary>
        /// True when either side's pair passes the two-argument check.
        /// </summary>
        bool HasPendingOrAvailableMarcusReserve()
        {
            return HasPendingOrAvailableMarcusReserve(
                    arenaAttacker, attackerMarcusReserve)
                || HasPendingOrAvailableMarcusReserve(
                    arenaDefender, defenderMarcusReserve);
        }
    }
}
