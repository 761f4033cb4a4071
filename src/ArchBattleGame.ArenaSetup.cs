/*
 * Runs the real-time arena duel fought when one board unit attacks another, plus the
 * victory-screen buttons. StartArena copies both units' stats, ability timers and a random
 * obstacle layout into shared fields; UpdateArena then advances input, AI, abilities and bullets
 * each frame until a hit, a retreat or ammunition exhaustion leaves the Arena screen. Online, the
 * host simulates and publishes state, while a client-only peer sends its input and blends in the
 * host's positions, HP and shot counts. The `screen` field doubles as the exit signal, so many
 * steps recheck it before continuing.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.Core;
using Unity.Services.Leaderboards;
using Unity.Services.Multiplayer;

namespace ArchBattle
{
public sealed partial class ArchBattleGame : MonoBehaviour
{
    /// <summary>
    /// Hit-tests one pointer press against fixed design-space rectangles; arena-ranking results
    /// show a single rankings button, other results show replay and menu buttons.
    /// </summary>
    private void UpdateVictoryInput()
    {
        if (!TryGetPointerPress(out var p)) return;
        // Ranked arena results offer no replay: the button leaves to the menu and then opens the
        // rankings popup.
        if (IsArenaRankingResult)
        {
            if (new Rect(515f, 505f, 250f, 56f).Contains(p))
            {
                PlayUi();
                AbandonMatchToMenu(true);
                OpenRankingsPopup();
            }
            return;
        }
        // Replay restarts whatever produced this result, checked in priority order: chapter-one
        // mission, story mission, custom map, then a plain match.
        if (new Rect(365f, 505f, 250f, 56f).Contains(p))
        {
            if (chapterOneMission.Active) StartChapterOneMission();
            else if (activeStoryMission != null) StartStoryMission(activeStoryMission);
            else if (activeCustomMap != null) StartCustomMap(activeCustomMap, 4, false);
            else StartMatch(false);
        }
        else if (new Rect(665f, 505f, 250f, 56f).Contains(p))
        {
            PlayUi();
            AbandonMatchToMenu(true);
        }
    }

    /// <summary>
    /// True for arena matches that are online or use the quick-match bot, the only results routed
    /// to rankings.
    /// </summary>
    private bool IsArenaRankingResult => arenaOn && (onlineMatch || quickMatchBotActive);

    /// <summary>
    /// The local side counts as player 2 only in an online match where the local player is P2;
    /// offline and host-as-P1 cases compare against 1.
    /// </summary>
    private bool LocalPlayerWonMatch =>
        GetWinningPlayerNumber() == (onlineMatch && onlineLocalPlayer == Player.P2 ? 2 : 1);

    /// <summary>
    /// A nonzero arenaSeed rebuilds a known obstacle layout; zero keeps the current random
    /// sequence.
    /// </summary>
    private void StartArena(GridPos from, GridPos to, int arenaSeed = 0)
    {
        // The match is saved before any arena field changes, and the board press flag is cleared
        // so the click that started the fight does not carry over.
        SaveActiveMatch();
        boardPointerDown = false;
        arenaFrom = from;
        arenaTo = to;
        string terrainBackdrop = ArenaBackdropResource(
            model.TerrainTiles[to.Row, to.Col],
            model.Terrain[to.Row, to.Col]);
        // The prototype winter arena needs both the prototype-soldier option and a "winter-arena"
        // backdrop; a null resource name leaves no terrain backdrop.
        prototypeWinterArenaActive = usePrototypeArenaSoldiers && terrainBackdrop == "winter-arena";
        terrainArenaBackdrop = terrainBackdrop == null ? null : Resources.Load<Texture2D>(terrainBackdrop);
        arenaAttacker = model.Board[from.Row, from.Col];
        arenaDefender = model.Board[to.Row, to.Col];
        attackerConfig = ArenaConfig(arenaAttacker); defenderConfig = ArenaConfig(arenaDefender);
        // The breaching order is consumed here: its state moves to an arena flag and is cleared on
        // the unit, so it applies to one fight only.
        attackerJarekBreachingOrderActive = arenaAttacker.JarekBreachingOrder;
        arenaAttacker.JarekBreachingOrder = false;
        if (attackerJarekBreachingOrderActive)
        {
            // Scales damage as if attack were one point higher; with attack 3 the factor is 4/3.
            // Max(1) keeps the divisor positive.
            float attackerAttack = Mathf.Max(1f, UnitRules.For(arenaAttacker).Attack);
            attackerConfig.Damage *= (attackerAttack + 1f) / attackerAttack;
        }
        attackerHp = arenaAttacker.Hp; defenderHp = arenaDefender.Hp;
        // A Nyx-frozen unit enters with zero shots, so it cannot fire this fight.
        attackerShots = model.IsNyxFrozen(arenaAttacker) ? 0 : attackerConfig.Shots;
        defenderShots = model.IsNyxFrozen(arenaDefender) ? 0 : defenderConfig.Shots;
        attackerPosition = new Vector2(90f, 215f); defenderPosition = new Vector2(730f, 215f);
        attackerUnitVisual.Reset(arenaAttacker.UnitId, attackerPosition);
        defenderUnitVisual.Reset(arenaDefender.UnitId, defenderPosition);
        // Placing the last shot time 10 seconds in the past lets either fighter fire at once.
        attackerShotAt = defenderShotAt = -10f;
        // Elara fire lines become ready six seconds after entry; units without the ability get
        // infinity so the ready check never passes.
        attackerElaraFireLineReadyAt = arenaAttacker.IsElaraTransport
            ? Time.time + 3f + 3f
            : float.PositiveInfinity;
        defenderElaraFireLineReadyAt = arenaDefender.IsElaraTransport
            ? Time.time + 3f + 3f
            : float.PositiveInfinity;
        attackerElaraFireLineUntil = defenderElaraFireLineUntil = 0f;
        attackerElaraFireLineSalvos = defenderElaraFireLineSalvos = 0;
        // Every other named ability below shares the same pattern: ready nine seconds after entry,
        // or never when the unit lacks it.
        attackerLyraGate.Reset(IsLyra(arenaAttacker) ? Time.time + 3f + 6f : float.PositiveInfinity);
        defenderLyraGate.Reset(IsLyra(arenaDefender) ? Time.time + 3f + 6f : float.PositiveInfinity);
        attackerTaliaDrones.Reset(IsTalia(arenaAttacker) ? Time.time + 3f + 6f : float.PositiveInfinity);
        defenderTaliaDrones.Reset(IsTalia(arenaDefender) ? Time.time + 3f + 6f : float.PositiveInfinity);
        attackerCassianLargeNetReadyAt = IsCassian(arenaAttacker) ? Time.time + 3f + 6f : float.PositiveInfinity;
        defenderCassianLargeNetReadyAt = IsCassian(arenaDefender) ? Time.time + 3f + 6f : float.PositiveInfinity;
        attackerJarekBreacherReadyAt = IsJarek(arenaAttacker) ? Time.time + 3f + 6f : float.PositiveInfinity;
        defenderJarekBreacherReadyAt = IsJarek(arenaDefender) ? Time.time + 3f + 6f : float.PositiveInfinity;
        attackerMarcusReserve.Reset(IsMarcus(arenaAttacker) ? Time.time + 3f + 6f : float.PositiveInfinity);
        defenderMarcusReserve.Reset(IsMarcus(arenaDefender) ? Time.time + 3f + 6f : float.PositiveInfinity);
        attackerDariusInterceptorReadyAt = IsDarius(arenaAttacker) ? Time.time + 3f + 6f : float.PositiveInfinity;
        defenderDariusInterceptorReadyAt = IsDarius(arenaDefender) ? Time.time + 3f + 6f : float.PositiveInfinity;
        attackerNyxSignalReadyAt = IsNyx(arenaAttacker) ? Time.time + 3f + 6f : float.PositiveInfinity;
        defenderNyxSignalReadyAt = IsNyx(arenaDefender) ? Time.time + 3f + 6f : float.PositiveInfinity;
        attackerMaraTakeoverReadyAt = IsMara(arenaAttacker) ? Time.time + 3f + 6f : float.PositiveInfinity;
        defenderMaraTakeoverReadyAt = IsMara(arenaDefender) ? Time.time + 3f + 6f : float.PositiveInfinity;
        attackerKaelRamReadyAt = IsKael(arenaAttacker) ? Time.time + 3f + 6f : float.PositiveInfinity;
        defenderKaelRamReadyAt = IsKael(arenaDefender) ? Time.time + 3f + 6f : float.PositiveInfinity;
        attackerDariusUpperBarrel = defenderDariusUpperBarrel = true;
        // Projectiles, effects and obstacles from a previous arena are dropped before the new
        // layout is built.
        bullets.Clear(); impactEffects.Clear();
        obstacles.Clear();
        // The global Random state is saved so a seeded rebuild does not change later random draws;
        // it is restored only when a seed was applied.
        Random.State hazardBoardAndObstacleState = Random.state;
        // A match may reconstruct the arena from its persisted terrain seed.
        // Any other arena gets a fresh board of random obstacles.
        if (arenaSeed != 0) Random.InitState(arenaSeed);
        BuildArenaObstacles();
        ResetArenaAction();
        if (arenaSeed != 0) Random.state = hazardBoardAndObstacleState;
        arenaPaused = false;
        // The countdown spans both the pre-action delay and the fight phase.
        arenaCountdownRemaining = ArenaCountdownActionDelay + ArenaCountdownFightDuration;
        // Clearing touch and remote input stops a held stick, fire or stale network message from
        // the last arena from moving the new fighters.
        arenaTouch.Reset();
        remoteArenaMovement = Vector2.zero;
        remoteArenaFire = false;
        remoteArenaInputReceivedAt = 0f;
        screen = ScreenMode.Arena;
    }

    /// <summary>
    /// Picks obstacle types by shuffling every enum value, then one of three fixed layouts that
    /// read the first shuffled entries.
    /// </summary>
    private void BuildArenaObstacles()
    {
        var types = (ObstacleType[])System.Enum.GetValues(typeof(ObstacleType));
        // Full Fisher-Yates shuffle of the obstacle types.
        for (int i = types.Length - 1; i > 0; i--)
        {
            // j ranges over 0..i inclusive, which keeps each permutation equally likely.
            int j = Random.Range(0, i + 1);
            (types[i], types[j]) = (types[j], types[i]);
        }
        // Layout 0 places two different types on the vertical centre line, layout 1 places two
        // copies of one type diagonally, and layout 2 places two types in a four-corner cross
        // pattern.
        switch (Random.Range(0, 3))
        {
            case 0:
                AddArenaObstacle(types[0], 450f, 92f);
                AddArenaObstacle(types[2], 450f, 373f);
                break;
            case 1:
                AddArenaObstacle(types[1], 315f, 105f);
                AddArenaObstacle(types[1], 585f, 360f);
                break;
            default:
                AddArenaObstacle(types[0], 325f, 112f);
                AddArenaObstacle(types[0], 575f, 353f);
                AddArenaObstacle(types[1], 325f, 353f);
                AddArenaObstacle(types[1], 575f, 112f);
                break;
        }
    }

    /// <summary>
    /// Positions are centres; the rect is shifted by half the size, so a 155x72 wall at (450, 92)
    /// spans x 372.5–527.5 and y 56–128.
    /// </summary>
    private void AddArenaObstacle(ObstacleType type, float centreX, float centreY)
    {
        var size = ObstacleSize(type);
        Rect rect = new Rect(centreX - size.x * 0.5f, centreY - size.y * 0.5f, size.x, size.y);
        obstacles.Add(new Obstacle(type, rect, ObstacleHp(type)));
    }

    /// <summary>
    /// Width and height in design units for each type; unlisted types fall back to 170x118.
    /// </summary>
    private static Vector2 ObstacleSize(ObstacleType type)
    {
        switch (type)
        {
            case ObstacleType.Wall: return new Vector2(155f, 72f);
            case ObstacleType.EnergyCrate: return new Vector2(86f, 86f);
            case ObstacleType.ShieldBarrier: return new Vector2(155f, 82f);
            case ObstacleType.FuelRack: return new Vector2(92f, 92f);
            case ObstacleType.DamagedBus: return new Vector2(175f, 96f);
            case ObstacleType.Gate: return new Vector2(165f, 96f);
            case ObstacleType.Transformer: return new Vector2(165f, 100f);
            case ObstacleType.Container: return new Vector2(175f, 104f);
            default: return new Vector2(170f, 118f);
        }
    }

    /// <summary>
    /// The integer overload returns 3, 4 or 5; the type does not affect the result.
    /// </summary>
    private static float ObstacleHp(ObstacleType type) => Random.Range(3, 6);

    /// <summary>
    /// Base arena tuning per unit type; the fields read in this file are Damage, Shots, Speed and
    /// ProjectileSpeed. Unlisted types get the last, slowest entry.
    /// </summary>
    private static ArenaUnitConfig ArenaConfig(UnitType type)
    {
        switch (type)
        {
            case UnitType.Scout: return new ArenaUnitConfig(2.6f, 14, 0.16f, 470f, 6f, 0.9f);
            case UnitType.Soldier: return new ArenaUnitConfig(2.2f, 14, 0.18f, 430f, 6f, 1f);
            case UnitType.Aircraft: return new ArenaUnitConfig(3f, 9, 0.22f, 520f, 7f, 1.35f);
            case UnitType.Mech: return new ArenaUnitConfig(1.9f, 12, 0.26f, 390f, 8f, 1.25f);
            case UnitType.Tank: return new ArenaUnitConfig(1.2f, 8, 0.38f, 340f, 11f, 1.85f);
            case UnitType.Artillery: return new ArenaUnitConfig(1.0f, 6, 0.52f, 265f, 14f, 2.5f);
            default: return new ArenaUnitConfig(0.65f, 5, 0.52f, 250f, 9f, 0.8f);
        }
    }

    /// <summary>
    /// Officers keep their type's tuning but scale damage and speed by how their stats compare with
    /// the plain type's.
    /// </summary>
    private static ArenaUnitConfig ArenaConfig(UnitState unit)
    {
        ArenaUnitConfig config = ArenaConfig(unit.Type);
        if (!unit.IsOfficer) return config;
        UnitStats baseStats = UnitRules.For(unit.Type);
        UnitStats officerStats = UnitRules.For(unit);
        // Selene fighters scale from Soldier arena damage regardless of their own type: officer
        // attack 6 against soldier attack 4 gives 1.5 times Soldier damage.
        if (unit.IsSeleneFighter)
        {
            UnitStats soldierStats = UnitRules.For(UnitType.Soldier);
            config.Damage = ArenaConfig(UnitType.Soldier).Damage * officerStats.Attack
                / Mathf.Max(1f, soldierStats.Attack);
        }
        else
        {
            // Other officers scale their own type's damage; attack 5 against base 4 gives 1.25
            // times. Max(1) avoids dividing by zero.
            config.Damage *= officerStats.Attack / Mathf.Max(1f, baseStats.Attack);
        }
        // Move ratio is clamped to 0.5–2, so an officer is never under half or over double its
        // type's arena speed.
        config.Speed *= Mathf.Clamp(officerStats.Move / Mathf.Max(1f, baseStats.Move), 0.5f, 2f);
        return config;
    }

    /// <summary>
    /// One arena frame: touch input, abilities, effect expiry, movement and firing, supply and
    /// hazard, then bullet flight and the out-of-ammunition check.
    /// </summary>
    private void UpdateArena(float delta)
    {
        if (ArenaTouchControlsEnabled && Touchscreen.current != null)
        {
            arenaTouch.Update(TouchJoystickZone, TouchFireZone, ScreenToDesign, TouchDashZone);
        }
        else arenaTouch.Reset();
        UpdateElaraFireLines();
        UpdateLyraArenaGates();
        UpdateTaliaArenaDrones();
        UpdateMarcusArenaReserves();
        for (int i = impactEffects.Count - 1; i >= 0; i--)
            if (Time.time - impactEffects[i].StartedAt >= impactEffects[i].Duration) impactEffects.RemoveAt(i);
        // Arena speed 1 runs at 0.72, 2 at 1, and any other value at 1.38; fighter and bullet
        // motion are multiplied by it.
        float speedScale = arenaSpeed == 1 ? 0.72f : arenaSpeed == 2 ? 1f : 1.38f;
        // Action timers get both the scaled and the real delta, while the hazard ticks on real
        // time only.
        TickArenaAction(delta * speedScale, delta);
        TickArenaHazard(delta);
        if (onlineMatch)
            UpdateOnlineArenaControls(delta, speedScale);
        else
        {
            // Against the computer, whichever side is not owned by P1 is AI-driven.
            bool attackerIsAi = versusComputer && arenaAttacker.Owner != Player.P1;
            bool defenderIsAi = versusComputer && arenaDefender.Owner != Player.P1;
            bool humanIsAttacker = HumanControlsAttacker;
            // Frozen units and units mid-teleport neither move nor fire; otherwise a human side
            // reads keyboard keys for its owner, plus touch if that side is the human's.
            if (!model.IsNyxFrozen(arenaAttacker) && !attackerLyraGate.TeleportPending && !attackerIsAi)
            {
                Keyboard k = Keyboard.current;
                Vector2 m = KeyboardMovement(arenaAttacker.Owner, k);
                if (Touchscreen.current != null && humanIsAttacker) m = Vector2.ClampMagnitude(m + arenaTouch.Movement, 1f);
                if (KeyboardDash(arenaAttacker.Owner, k) || (humanIsAttacker && arenaTouch.DashPressed)) TryArenaDash(true, m);
                // Distance is Speed times 90 times scale times delta; a speed of 2.6 at scale 1
                // and 1/60 s moves about 3.9 units.
                attackerPosition = MoveArenaFighter(true, m, attackerConfig.Speed * 90f * speedScale * delta, delta * speedScale);
                if (KeyboardFire(arenaAttacker.Owner, k) || (Touchscreen.current != null && humanIsAttacker && arenaTouch.FireHeld)) Shoot(true);
                // Only the attacking side has a retreat key, and the frame stops at once after
                // retreating.
                if (k?.rKey.wasPressedThisFrame == true)
                {
                    RetreatArena();
                    return;
                }
            }
            else if (!model.IsNyxFrozen(arenaAttacker) && !attackerLyraGate.TeleportPending)
                UpdateArenaAi(true, delta, speedScale);

            if (!model.IsNyxFrozen(arenaDefender) && !defenderLyraGate.TeleportPending && !defenderIsAi)
            {
                Keyboard k = Keyboard.current;
                Vector2 m = KeyboardMovement(arenaDefender.Owner, k);
                if (Touchscreen.current != null && !humanIsAttacker) m = Vector2.ClampMagnitude(m + arenaTouch.Movement, 1f);
                if (KeyboardDash(arenaDefender.Owner, k) || (!humanIsAttacker && arenaTouch.DashPressed)) TryArenaDash(false, m);
                defenderPosition = MoveArenaFighter(false, m, defenderConfig.Speed * 90f * speedScale * delta, delta * speedScale);
                if (KeyboardFire(arenaDefender.Owner, k) || (Touchscreen.current != null && !humanIsAttacker && arenaTouch.FireHeld)) Shoot(false);
            }
            else if (!model.IsNyxFrozen(arenaDefender) && !defenderLyraGate.TeleportPending)
                UpdateArenaAi(false, delta, speedScale);
        }
        // Earlier steps can leave the arena, so each of the next stages first confirms the screen
        // is still the Arena.
        if (screen != ScreenMode.Arena) return;
        // Update the arena supply drop before bullets move.
        UpdateArenaSupply(delta);
        if (screen != ScreenMode.Arena) return;
        ResolveArenaHazardImpact();
        if (screen != ScreenMode.Arena) return;
        // Iterates backwards so RemoveAt does not skip the next bullet; bullets whose LaunchAt is
        // still in the future do not move.
        for (int i = bullets.Count - 1; i >= 0; i--)
        {
            Bullet b = bullets[i];
            if (Time.time < b.LaunchAt) continue;
            if (b.DariusInterceptorShot)
            {
                Vector2 interceptorTarget = b.FromAttacker ? defenderPosition : attackerPosition;
                // Interceptors steer vertically toward the target's centre (position plus 24 of
                // its 48-unit box) at 2.2 times the gap, capped at 155 and changed by at most 360
                // per second.
                float desiredVerticalSpeed = Mathf.Clamp((interceptorTarget.y + 24f - b.Position.y) * 2.2f, -155f, 155f);
                b.VerticalSpeed = Mathf.MoveTowards(
                    b.VerticalSpeed, desiredVerticalSpeed, 360f * delta);
            }
            if (b.KaelRamShot)
            {
                ArenaUnitConfig ramConfig = b.FromAttacker ? attackerConfig : defenderConfig;
                // Ram shots accelerate by 1.15 times their projectile speed per second up to 1.55
                // times it.
                b.Speed = Mathf.Min(ramConfig.ProjectileSpeed * 1.55f,
                    b.Speed + ramConfig.ProjectileSpeed * 1.15f * delta);
            }
            float step = speedScale * delta * (b.CriticalZoneBoost ? 1.25f : 1f);
            b.Position.x += b.Direction * b.Speed * step;
            b.Position.y += b.VerticalSpeed * step;
            // Checks run in order: Mara hijack, Talia drone block (phantoms pass drones),
            // obstacles, then the opposing fighter; the first match removes the bullet.
            if (b.MaraTakeoverShot && TryMaraHijack(b))
            {
                bullets.RemoveAt(i);
                continue;
            }
            if (!b.NyxPhantom && BulletHitsTaliaDrone(b))
            {
                bullets.RemoveAt(i);
                continue;
            }
            bool obstructed = b.NyxPhantom ? BulletTouchesObstacle(b) : BulletHitsObstacle(b);
            if (obstructed)
            {
                bullets.RemoveAt(i);
                continue;
            }
            Vector2 fighterPosition = b.FromAttacker ? defenderPosition : attackerPosition;
            // A target mid-teleport cannot be hit; the bullet keeps flying past it.
            bool targetShielded = b.FromAttacker ? defenderLyraGate.TeleportPending : attackerLyraGate.TeleportPending;
            Rect target = new Rect(fighterPosition.x, fighterPosition.y, 48, 48);
            if (!targetShielded && target.Contains(b.Position))
            {
                // Phantom bullets vanish on contact without dealing a hit; a real hit may end the
                // arena, so the loop stops if the screen changed.
                if (!b.NyxPhantom) Hit(b);
                bullets.RemoveAt(i);
                if (screen != ScreenMode.Arena) return;
                continue;
            }
            // Only horizontal bounds remove bullets, with 20 units of margin each side.
            if (b.Position.x < -20f || b.Position.x > 940f) bullets.RemoveAt(i);
        }
        // The fight ends without a winner only when both sides are out of shots and no projectile,
        // Marcus reserve or collectible ammo could still change it.
        if (attackerShots <= 0 && defenderShots <= 0 && !HasNonDroneProjectiles()
            && !HasPendingOrAvailableMarcusReserve()
            && !HasCollectibleArenaAmmo())
        {
            // A client-only peer waits for the host to end the arena rather than ending it
            // locally.
            if (onlineManager?.IsClientOnly == true) return;
            EndArenaWithoutWinner();
            return;
        }
        // The host publishes the full arena state every frame for clients to apply.
        if (onlineManager?.IsHost == true)
            onlineManager.PublishArenaState(attackerPosition, defenderPosition, attackerHp, defenderHp, attackerShots, defenderShots, CaptureArenaAction());
    }

    /// <summary>
    /// Both peers simulate both fighters from local plus latest remote input; the local side is
    /// whichever unit onlineLocalPlayer owns.
    /// </summary>
    private void UpdateOnlineArenaControls(float delta, float speedScale)
    {
        Keyboard keyboard = Keyboard.current;
        Vector2 local = KeyboardMovement(onlineLocalPlayer, keyboard);
        if (Touchscreen.current != null) local = Vector2.ClampMagnitude(local + arenaTouch.Movement, 1f);
        bool localFire = KeyboardFire(onlineLocalPlayer, keyboard) || (Touchscreen.current != null && arenaTouch.FireHeld);
        bool localRetreat = arenaAttacker.Owner == onlineLocalPlayer && keyboard?.rKey.wasPressedThisFrame == true;
        bool localDash = KeyboardDash(onlineLocalPlayer, keyboard) || arenaTouch.DashPressed;
        // Dashes travel as a rising counter rather than a one-frame flag, so the receiver can
        // detect a new press even if a frame's message is skipped.
        if (localDash) localArenaDashSequence++;
        onlineManager?.SendArenaInput(local, localFire, localRetreat, localArenaDashSequence);
        // Remote input older than 0.3 seconds of unscaled time is treated as idle,
        // so a stalled connection stops the remote fighter instead of repeating its last input.
        bool remoteInputIsCurrent = Time.unscaledTime - remoteArenaInputReceivedAt <= 0.3f;
        // A pending remote dash is honoured even when the movement input is stale, and is cleared
        // at the end of this method so it fires once.
        bool remoteDash = remoteArenaDashPending;
        Vector2 remote = remoteInputIsCurrent ? remoteArenaMovement : Vector2.zero;
        bool remoteFire = remoteInputIsCurrent && remoteArenaFire;
        Vector2 attackerMove = arenaAttacker.Owner == onlineLocalPlayer ? local : remote;
        Vector2 defenderMove = arenaDefender.Owner == onlineLocalPlayer ? local : remote;
        bool attackerFire = arenaAttacker.Owner == onlineLocalPlayer ? localFire : remoteFire;
        bool defenderFire = arenaDefender.Owner == onlineLocalPlayer ? localFire : remoteFire;
        if (!model.IsNyxFrozen(arenaAttacker) && !attackerLyraGate.TeleportPending)
        {
            if (arenaAttacker.Owner == onlineLocalPlayer ? localDash : remoteDash) TryArenaDash(true, attackerMove);
            attackerPosition = MoveArenaFighter(true, attackerMove, attackerConfig.Speed * 90f * speedScale * delta, delta * speedScale);
            if (attackerFire) Shoot(true);
        }
        if (!model.IsNyxFrozen(arenaDefender) && !defenderLyraGate.TeleportPending)
        {
            if (arenaDefender.Owner == onlineLocalPlayer ? localDash : remoteDash) TryArenaDash(false, defenderMove);
            defenderPosition = MoveArenaFighter(false, defenderMove, defenderConfig.Speed * 90f * speedScale * delta, delta * speedScale);
            if (defenderFire) Shoot(false);
        }
        remoteArenaDashPending = false;
        // Local retreat is sent to the other peer but only takes effect here on the host.
        if (localRetreat && onlineManager?.IsHost == true) RetreatArena();
    }

    /// <summary>
    /// Stores the other peer's latest input; messages claiming to be the local player or arriving
    /// outside an online arena are ignored.
    /// </summary>
    public void ReceiveOnlineArenaInput(Player player, Vector2 movement, bool fire, bool retreat, int dashSequence = 0)
    {
        if (!onlineMatch || screen != ScreenMode.Arena || player == onlineLocalPlayer) return;
        remoteArenaMovement = Vector2.ClampMagnitude(movement, 1f);
        remoteArenaFire = fire;
        remoteArenaInputReceivedAt = Time.unscaledTime;
        // Only a higher dash counter than the last one seen triggers a dash, so repeated messages
        // do not dash twice.
        if (dashSequence > remoteArenaDashSequence)
        {
            remoteArenaDashSequence = dashSequence;
            remoteArenaDashPending = true;
        }
        // The host retreats only when the sender owns the attacking unit.
        if (retreat && onlineManager?.IsHost == true && arenaAttacker?.Owner == player) RetreatArena();
    }

    /// <summary>
    /// Applies on client-only peers; positions move 65% toward the host's values each update to
    /// soften corrections, while HP and shots are replaced outright.
    /// </summary>
    public void ApplyOnlineArenaState(Vector2 authoritativeAttackerPosition, Vector2 authoritativeDefenderPosition,
        float authoritativeAttackerHp, float authoritativeDefenderHp, int authoritativeAttackerShots, int authoritativeDefenderShots,
        ArenaActionSnapshot action = null)
    {
        if (!onlineMatch || screen != ScreenMode.Arena || onlineManager?.IsClientOnly != true) return;
        attackerPosition = Vector2.Lerp(attackerPosition, authoritativeAttackerPosition, 0.65f);
        defenderPosition = Vector2.Lerp(defenderPosition, authoritativeDefenderPosition, 0.65f);
        attackerHp = authoritativeAttackerHp; defenderHp = authoritativeDefenderHp;
        attackerShots = authoritativeAttackerShots; defenderShots = authoritativeDefenderShots;
        ApplyArenaAction(action);
    }

    /// <summary>
    /// HP is floored at 0.1 so neither unit dies from running the fight to zero ammo.
    /// </summary>
    private void EndArenaWithoutWinner()
    {
        arenaAttacker.Hp = Mathf.Max(0.1f, attackerHp);
        arenaDefender.Hp = Mathf.Max(0.1f, defenderHp);
        bullets.Clear(); impactEffects.Clear(); arenaTouch.Reset();
        screen = ScreenMode.Board;
        // A hidden Talia attacker that still had its hidden attack ends it; if a retreat begins,
        // the turn is not finished here.
        if (model.IsTaliaHidden(arenaAttacker) && arenaAttacker.TaliaHiddenAttackAvailable)
        {
            model.EndTaliaHiddenAttack(arenaAttacker);
            if (BeginTaliaRetreat(arenaAttacker)) return;
        }
        FinishTurn();
        status = Localization.T(
            "Arena beendet – keine Munition. Beide Einheiten bleiben auf ihren Feldern.",
            "Arena ended – out of ammunition. Both units remain on their original tiles.");
    }

    /// <summary>
    /// Returns true when the press hit the pause or retreat button so callers can treat it as
    /// consumed.
    /// </summary>
    private bool UpdateArenaPanelInput()
    {
        if (!TryGetPointerPress(out Vector2 p)) return false;
        if (new Rect(22f, 620f, 210f, 70f).Contains(p))
        {
            arenaPaused = !arenaPaused;
            PlayUi();
            return true;
        }
        // The retreat button only responds when the human controls the attacking unit.
        if (HumanControlsAttacker && new Rect(1048f, 620f, 210f, 70f).Contains(p))
        {
            RequestOnlineArenaRetreat();
            return true;
        }
        return false;
    }

    /// <summary>
    /// P1 uses WASD and every other player the arrow keys; y grows downward, so S or Down gives +1.
    /// </summary>
    private static Vector2 KeyboardMovement(Player player, Keyboard keyboard)
    {
        if (keyboard == null) return Vector2.zero;
        return player == Player.P1
            ? new Vector2((keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f),
                (keyboard.sKey.isPressed ? 1f : 0f) - (keyboard.wKey.isPressed ? 1f : 0f))
            : new Vector2((keyboard.rightArrowKey.isPressed ? 1f : 0f) - (keyboard.leftArrowKey.isPressed ? 1f : 0f),
                (keyboard.downArrowKey.isPressed ? 1f : 0f) - (keyboard.upArrowKey.isPressed ? 1f : 0f));
    }
    /// <summary>
    /// P1 fires with Space, every other player with Enter; with no keyboard neither fires.
    /// </summary>
    private static bool KeyboardFire(Player player, Keyboard keyboard)
    {
        if (keyboard == null) return false;
        return player == Player.P1 ? keyboard.spaceKey.isPressed : keyboard.enterKey.isPressed;
    }
}
}
