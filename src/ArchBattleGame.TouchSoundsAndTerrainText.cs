/*
 * Draws arena mechs, officer ability effects and touch controls with IMGUI, and maps terrain and
 * boost types to colours and localized text. It also picks unit textures and sound clips and
 * resets match state when the player returns to the menu. Unit textures are loaded on first use
 * and cached in unitTextures under string keys. Every clip plays through PlayClip, which does
 * nothing while sfxOn is false. The command-voice memory (commandVoiceByUnit, commandVoiceRound,
 * commandVoiceLanguage) is shared by PlayMovementConfirmation, ResetCommandVoiceMemory,
 * ToggleLanguage and AbandonMatchToMenu.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Picks one cell of a sprite sheet with 8 columns and 7 rows. Row 0 is idle, 1 is walk, 2
        /// is fire and 3 is hit. A hit takes priority over firing, and firing over walking.
        /// </summary>
        private static Rect PrototypeArenaMechAnimationUv(ArenaUnitVisualState visual, float now)
        {
            var row = 0;
            // Idle frame advances ten times per second, so at now = 1.23 the frame is floor(12.3)
            // % 8 = 4.
            var frame = Mathf.FloorToInt(now * 10f) % 8;
            var sinceHit = now - visual.HitStartedAt;
            var sinceFire = now - visual.FireStartedAt;
            // The hit animation lasts one third of a second at 12 frames per second and holds on
            // frame 3. For example, sinceHit = 0.3 gives floor(3.6) = 3. A negative value, meaning
            // a start time later than now, falls through to the next case.
            if (sinceHit >= 0f && sinceHit < 1f / 3f)
            {
                row = 3;
                frame = Mathf.Min(3, Mathf.FloorToInt(sinceHit * 12f));
            }
            else if (sinceFire >= 0f && sinceFire < 0.5f)
            {
                row = 2;
                // Fire lasts half a second and is capped at frame 5, so six frames play.
                frame = Mathf.Min(5, Mathf.FloorToInt(sinceFire * 12f));
            }
            else if (now - visual.WalkLastMovedAt < 0.12f)
            {
                row = 1;
                frame = Mathf.FloorToInt(visual.WalkDistance / 12f) % 8;
            }
            // Rows are counted from the top, but UV y starts at the bottom, so the row index is
            // flipped: row 0 maps to y = 6/7. Width 0.125 is one column out of eight.
            return new Rect(frame / 8f, (6 - row) / 7f, 0.125f, 1f / 7f);
        }

        private Texture2D PrototypeArenaMechTexture(Player owner, bool facesRight)
        {
            // Four sprite keys cover owner and facing. For P1 the key without a suffix is the
            // right-facing sprite, while for the other player it is the left-facing one.
            var key = owner == Player.P1
                ? facesRight ? "arena-mech-v1-blue" : "arena-mech-v1-blue-left"
                : facesRight ? "arena-mech-v1-red-right" : "arena-mech-v1-red";
            // A cached entry that is null also triggers a load, so a texture that failed to load
            // is tried again on each call.
            if (!unitTextures.TryGetValue(key, out var texture) || texture == null)
            {
                texture = LoadPixelUiTexture("Units/" + key);
                unitTextures[key] = texture;
            }
            return texture;
        }

        private static void DrawLyraArenaGate(Rect field, ArenaLyraGateState gate)
        {
            // Pulse swings between 0.64 and 1.0 and scales only the alpha of the glow layers.
            var pulse = 0.82f + Mathf.Sin(Time.time * 18f) * 0.18f;
            var violet = new Color(0.64f, 0.25f, 1f, 1f);
            if (gate.GateActive)
            {
                // Gate layers are drawn from largest to smallest at the same point, so each
                // smaller layer paints over the one before it.
                var x = field.x + gate.GatePosition.x + 17f;
                var y = field.y + gate.GatePosition.y + 34f;
                DrawEnergyRect(x, y, 46f, 80f, new Color(violet.r, violet.g, violet.b, 0.2f * pulse), 23f);
                DrawEnergyRect(x, y, 34f, 70f, new Color(0.15f, 0.92f, 1f, 0.9f), 17f);
                DrawEnergyRect(x, y, 25f, 60f, new Color(0.12f, 0.035f, 0.22f, 0.96f), 13f);
                DrawEnergyRect(x, y, 6f, 48f, new Color(0.42f, 0.92f, 1f, 0.2f * pulse), 3f);
            }
            // The exit rift stays visible only until ExitRiftUntil and does not depend on
            // GateActive.
            if (Time.time < gate.ExitRiftUntil)
            {
                var x = field.x + gate.ExitPosition.x + 24f;
                var y = field.y + gate.ExitPosition.y + 24f;
                DrawEnergyRect(x, y, 36f, 72f, new Color(violet.r, violet.g, violet.b, 0.2f * pulse), 18f);
                DrawEnergyRect(x, y, 22f, 62f, new Color(0.18f, 0.92f, 1f, 0.75f * pulse), 11f);
                DrawEnergyRect(x, y, 12f, 54f, new Color(0.1f, 0.02f, 0.2f, 0.92f), 6f);
            }
        }

        private void DrawTaliaArenaDrones(Rect field, bool attacker, ArenaTaliaDroneState drones)
        {
            if (!drones.Deployed)
                return;
            // Reveal fades the drones in from 0 to 1 over 0.55 s after deployment. At 0.275 s it
            // is 0.5, and it is clamped at 1 afterwards.
            var reveal = Mathf.Clamp01((Time.time - drones.DeployedAt) / 0.55f);
            // Each drone is drawn only while its own alive flag is set, so losing one leaves the
            // other on screen.
            if (drones.UpperAlive)
                DrawTaliaArenaDrone(field, GetTaliaDronePosition(attacker, true), reveal, true);
            if (drones.LowerAlive)
                DrawTaliaArenaDrone(field, GetTaliaDronePosition(attacker, false), reveal, false);
        }

        private static void DrawTaliaArenaDrone(Rect field, Vector2 position, float reveal, bool upper)
        {
            var x = field.x + position.x + 15f;
            var y = field.y + position.y + 13f;
            // The lower drone's pulse is phase-shifted by 2.4 radians so the two drones do not
            // glow in step.
            var pulse = 0.82f + Mathf.Sin(Time.time * 15f + (upper ? 0f : 2.4f)) * 0.18f;
            var rotor = new Color(0.1f, 0.88f, 1f, reveal);
            var hull = new Color(0.88f, 0.94f, 1f, reveal);
            var light = new Color(1f, 0.64f, 0.08f, reveal);
            // Reveal multiplies the alpha of every layer, so the whole drone fades in together.
            DrawEnergyRect(x, y, 38f, 32f, new Color(0.08f, 0.82f, 1f, 0.18f * reveal * pulse), 16f);
            DrawEnergyRect(x - 12f, y, 12f, 6f, rotor, 3f);
            DrawEnergyRect(x + 12f, y, 12f, 6f, rotor, 3f);
            DrawEnergyRect(x, y, 24f, 18f, hull, 9f);
            DrawEnergyRect(x, y, 14f, 14f, new Color(0.035f, 0.11f, 0.25f, reveal), 7f);
            DrawEnergyRect(x, y, 8f, 8f, rotor, 4f);
            DrawEnergyRect(x, y, 3f, 3f, Color.Lerp(light, hull, pulse * 0.45f), 1.5f);
            DrawEnergyRect(x - 8f, y - 8f, 4f, 4f, light, 2f);
            DrawEnergyRect(x + 8f, y - 8f, 4f, 4f, light, 2f);
        }

        private void DrawElaraFireLineUnits(Rect field, Vector2 position, UnitState elara)
        {
            // The two escort sprites reuse the regular soldier texture for Elara's side and share
            // the unitTextures cache with TextureFor.
            var key = (elara.Owner == Player.P1 ? "white" : "black") + "-soldier";
            if (!unitTextures.TryGetValue(key, out var texture) || texture == null)
            {
                texture = LoadPixelUiTexture("Units/" + key);
                unitTextures[key] = texture;
            }
            var x = field.x + position.x + 6f;
            // The escorts sit 54 above and 64 below Elara. Each y is clamped so the 38-pixel
            // sprite stays inside the field. For example, position.y = 20 gives -34, which is
            // clamped to 0.
            var upperY = field.y + Mathf.Clamp(position.y - 54f, 0f, field.height - 38f);
            var lowerY = field.y + Mathf.Clamp(position.y + 64f, 0f, field.height - 38f);
            DrawElaraFireLineUnit(new Rect(x, upperY, 38f, 38f), texture);
            DrawElaraFireLineUnit(new Rect(x, lowerY, 38f, 38f), texture);
        }

        private void DrawElaraFireLineUnit(Rect rect, Texture2D texture)
        {
            // A translucent cyan backdrop extends 4 px beyond the sprite on each side, with a
            // corner radius of 22.
            GUI.DrawTexture(new Rect(rect.x - 4f, rect.y - 4f, rect.width + 8f, rect.height + 8f), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0f, new Color(Cyan.r, Cyan.g, Cyan.b, 0.18f), 0f, 22f);
            if (texture != null)
            {
                GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
                return;
            }
            // If no texture loaded, the soldier's unit code is drawn as text instead.
            GUI.Label(rect, UnitRules.Code(UnitType.Soldier), subtitleStyle);
        }

        private void DrawTouchControls()
        {
            // Touch controls appear only in computer or online matches, and only when a
            // touchscreen device exists.
            if (!ArenaTouchControlsEnabled || Touchscreen.current == null)
                return;
            var stickCenter = new Vector2(390f, 625f);
            var movement = arenaTouch.Movement;
            // Positions are in design coordinates. The knob moves 55 units per unit of movement,
            // so a movement of (1, 0) puts it at x = 445.
            var knob = stickCenter + movement * 55f;
            GUI.DrawTexture(new Rect(stickCenter.x - 72f, stickCenter.y - 72f, 144f, 144f), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0f, new Color(0.12f, 0.32f, 0.42f, 0.65f), 0f, 72f);
            GUI.DrawTexture(new Rect(knob.x - 31f, knob.y - 31f, 62f, 62f), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0f, new Color(0.18f, 0.88f, 1f, 0.9f), 0f, 31f);
            var fireZone = new Rect(805f, 572f, 135f, 105f);
            GUI.DrawTexture(fireZone, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                arenaTouch.FireHeld ? Orange : new Color(1f, 0.45f, 0.18f, 0.72f), 0f, 52f);
            GUI.Label(fireZone, Localization.T("FEUER", "FIRE"), subtitleStyle);
            // Dash state is read from whichever side the local human controls, so the button shows
            // that side's cooldown.
            var dash = HumanControlsAttacker ? attackerDash : defenderDash;
            GUI.DrawTexture(TouchDashZone, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                dash.Cooldown <= 0f ? Cyan : new Color(0.12f, 0.25f, 0.3f, 0.8f), 0f, 20f);
            // While on cooldown, the button shows the remaining time with one decimal, for example
            // "1.3s", instead of the label.
            GUI.Label(TouchDashZone, dash.Cooldown <= 0f ? Localization.T("SCHUB", "DASH") : string.Format("{0:0.0}s", dash.Cooldown), subtitleStyle);
        }

        private Vector2 ScreenToDesign(Vector2 screenPoint)
        {
            // Converts a bottom-left screen point into top-left design space by flipping y,
            // removing the GUI offset and dividing by the scale. With Screen.height 1080, y = 80,
            // zero offset and scale 1, the result y is 1000.
            return new Vector2((screenPoint.x - guiOffset.x) / guiScale, (Screen.height - screenPoint.y - guiOffset.y) / guiScale);
        }

        private void AbandonMatchToMenu(bool leaveOnlineSession = true)
        {
            // The online flag is captured before it is cleared, so the leave check below still
            // sees whether this match was online.
            var wasOnline = onlineMatch;
            onlineMatch = false;
            onlineForfeitVictory = false;
            onlineForfeitVictoryUntil = 0f;
            onlinePlayerOneName = string.Empty;
            onlinePlayerTwoName = string.Empty;
            rankedFallbackMatchId = string.Empty;
            quickMatchBotActive = false;
            quickMatchBotOpponentName = string.Empty;
            quickMatchBotRating = 0L;
            onlinePopupOpen = false;
            // Passing false keeps the online session open while the local match state is still
            // wiped.
            if (leaveOnlineSession && wasOnline)
                onlineManager?.LeaveOnlineSession();
            // Removes the stored in-progress match for this player; PlayerId is passed as null
            // when no profile service exists.
            ActiveMatchStorage.Clear(playerProfileService?.PlayerId);
            chapterOneMission.Stop();
            genericMission.Stop();
            activeCustomMap = null;
            activeStoryMission = null;
            missionResultCommunication = string.Empty;
            boardPointerDown = false;
            CancelStoryMapDrag();
            ResetStoryPinchZoom();
            // Every pending targeting or choice mode is cleared, along with its selected officer.
            // This stops a half-finished ability prompt from carrying over into the next match.
            aiMoveAt = -1f;
            hasSelection = false;
            hasInspectedCell = false;
            awaitingAircraftDrop = false;
            awaitingAirStrikeTarget = false;
            airStrikeOfficer = null;
            awaitingLyraGateTarget = false;
            lyraGateOfficer = null;
            awaitingTaliaRetreat = false;
            taliaRetreatUnit = null;
            awaitingCassianGateTarget = false;
            awaitingCassianConversionTarget = false;
            cassianActionOfficer = null;
            cassianGateChoiceOpen = false;
            awaitingMaraTakeoverTarget = false;
            maraTakeoverOfficer = null;
            awaitingKaelBlitzkriegTarget = false;
            kaelBlitzkriegOfficer = null;
            awaitingJarekBreachingOrderTarget = false;
            jarekBreachingOrderOfficer = null;
            lyraGateChoiceOpen = false;
            factoryProductionPopupOpen = false;
            confirmationAction = ConfirmationAction.None;
            pendingOfficerStatus = string.Empty;
            arenaPaused = false;
            bullets.Clear();
            impactEffects.Clear();
            obstacles.Clear();
            arenaTouch.Reset();
            arenaAttacker = arenaDefender = null;
            model.ClearMatch();
            // Clears voice assignments so units in the next match get new random voices.
            ResetCommandVoiceMemory();
            status = Localization.T("Bereit.", "Ready.");
            // Switching screen is the last step, after all match state has been reset.
            screen = ScreenMode.Menu;
        }

        public void ToggleLanguage()
        {
            Localization.Current = Localization.Current == GameLanguage.German ? GameLanguage.English : GameLanguage.German;
            // Voice clips cached in the old language are dropped so the next confirmation uses the
            // new language.
            ResetCommandVoiceMemory();
            status = Localization.T("Sprache: Deutsch", "Language: English");
            if (screen == ScreenMode.Menu)
                PlayMainMenuUi();
        }

        private bool HumanControlsAttacker
        {
            get
            {
                // In hot-seat play (offline and not against the computer) the human always
                // controls the attacker. Against the computer, only a P1 attacker counts. A null
                // attacker gives false in both of these cases.
                if (!onlineMatch)
                    return !versusComputer || arenaAttacker != null && arenaAttacker.Owner == Player.P1;
                // Online, the attacker must belong to the local player.
                return arenaAttacker != null && arenaAttacker.Owner == onlineLocalPlayer;
            }
        }

        private bool ArenaTouchControlsEnabled => versusComputer || onlineMatch;

        public void RetreatFromMobile()
        {
            // Retreat is accepted only in an unpaused arena where the local human is the attacker.
            if (screen == ScreenMode.Arena && !arenaPaused && HumanControlsAttacker)
                RequestOnlineArenaRetreat();
        }

        private void RequestOnlineArenaRetreat()
        {
            // A client-only peer does not retreat locally. It sends an input with zero movement
            // and the third flag set, and leaves RetreatArena to the other side.
            if (onlineMatch && (onlineManager?.IsClientOnly ?? false))
            {
                onlineManager.SendArenaInput(Vector2.zero, false, true, 0);
                return;
            }
            RetreatArena();
        }

        private string LocalizedResult()
        {
            // model.Result is stored as German text, so German needs no conversion.
            if (Localization.Current == GameLanguage.German)
                return model.Result;
            // English text is chosen by substring match, and the draw with both HQs destroyed is
            // checked first. Any unmatched result is shown in German.
            if (model.Result.Contains("beide HQ"))
                return "Draw – both HQs were destroyed.";
            if (model.Result.Contains("Spieler 1 gewinnt"))
                return "Player 1 wins!";
            if (model.Result.Contains("Spieler 2 gewinnt"))
                return "Player 2 wins!";
            if (model.Result.Contains("keine legalen Züge"))
                return "Draw – no legal moves remain.";
            return model.Result;
        }

        private Texture2D TextureFor(UnitState unit)
        {
            // Officers with a sprite path load it straight from Resources. It is cached under an
            // "officer:" prefix so it cannot collide with the shared unit keys.
            if (unit?.IsOfficer == true && !string.IsNullOrWhiteSpace(unit.Officer.SpriteResourcePath))
            {
                var officerKey = "officer:" + unit.Officer.SpriteResourcePath;
                if (!unitTextures.TryGetValue(officerKey, out var officerTexture) || officerTexture == null)
                {
                    officerTexture = Resources.Load<Texture2D>(unit.Officer.SpriteResourcePath);
                    unitTextures[officerKey] = officerTexture;
                }
                if (officerTexture != null)
                    return officerTexture;
            }
            // An officer whose sprite did not load gets no texture rather than the regular unit
            // sprite.
            if (unit?.IsOfficer == true)
                return null;
            var side = unit.Owner == Player.P1 ? "white" : "black";
            string kind;
            // Each unit type maps to a sprite name. Any other type, including HQ, uses "hq".
            switch (unit.Type)
            {
                case UnitType.Mech:
                    kind = "mech";
                    break;
                case UnitType.Tank:
                    kind = "tank";
                    break;
                case UnitType.Scout:
                    kind = "scout";
                    break;
                case UnitType.Artillery:
                    kind = "artillary";
                    break;
                case UnitType.Aircraft:
                    kind = "aircraft";
                    break;
                case UnitType.Soldier:
                    kind = "soldier";
                    break;
                default:
                    kind = "hq";
                    break;
            }
            var key = side + "-" + kind;
            if (!unitTextures.TryGetValue(key, out var texture) || texture == null)
            {
                texture = LoadPixelUiTexture("Units/" + key);
                unitTextures[key] = texture;
            }
            return texture;
        }

        private void PlayShot(UnitType type)
        {
            // Unit types with no entry in shotClips play nothing.
            if (shotClips.TryGetValue(type, out var clip))
                PlayClip(clip, 0.9f);
        }

        private void PlayExplosion(UnitType type = UnitType.Mech)
        {
            string clipName;
            // HQ and Mech each have their own explosion; all other types share explosion1. The
            // clip is loaded from Resources on every call.
            switch (type)
            {
                case UnitType.HQ:
                    clipName = "explosion2";
                    break;
                case UnitType.Mech:
                    clipName = "explosion3";
                    break;
                default:
                    clipName = "explosion1";
                    break;
            }
            PlayClip(Resources.Load<AudioClip>("Audio/" + clipName), 1f);
        }

        private static void PlayUi()
        {
        }

        private static void PlayMainMenuUi()
        {
        }

        private void PlaySoundMenuUi()
        {
            // AudioEnabled is checked here as well as sfxOn inside PlayClip.
            if (AudioEnabled)
                PlayClip(Resources.Load<AudioClip>("Audio/menuselect"), 0.65f);
        }

        private void PlayMovementConfirmation(UnitState unit)
        {
            // Voice lines need both effects and speech turned on.
            if (!sfxOn || !speechOn || unit == null)
                return;
            // Voice assignments are dropped when the language changes, and during the chapter-one
            // mission at the start of each new round. Otherwise a unit keeps the same clip across
            // moves.
            if (commandVoiceLanguage != Localization.Current || chapterOneMission.Active && commandVoiceRound != model.Round)
            {
                commandVoiceByUnit.Clear();
                commandVoiceRound = model.Round;
                commandVoiceLanguage = Localization.Current;
            }
            if (!commandVoiceByUnit.TryGetValue(unit, out var clip))
            {
                var german = Localization.Current == GameLanguage.German;
                var clips = german ? germanCommandVoiceClips : englishCommandVoiceClips;
                // Officers listed in the catalog use gendered clips for the current language. An
                // empty gendered set falls back to the general clips.
                if (unit.IsOfficer && OfficerCatalog.TryGetFemale(unit.Officer.OfficerId, out var female))
                {
                    var officerClips = german
                        ? female ? germanFemaleCommandVoiceClips : germanMaleCommandVoiceClips
                        : female ? englishFemaleCommandVoiceClips : englishMaleCommandVoiceClips;
                    if (officerClips.Length != 0)
                        clips = officerClips;
                }
                if (clips.Length == 0)
                    return;
                // Random.Range with integers excludes the upper bound, so any index in the array
                // can be chosen.
                clip = clips[Random.Range(0, clips.Length)];
                commandVoiceByUnit[unit] = clip;
            }
            PlayClip(clip, 0.85f);
        }

        private void ResetCommandVoiceMemory()
        {
            commandVoiceByUnit.Clear();
            // A round of -1 marks that no round has been recorded yet.
            commandVoiceRound = -1;
            commandVoiceLanguage = Localization.Current;
        }

        private void PlayClip(AudioClip clip, float volume)
        {
            if (sfxOn && clip != null)
                sfxSource.PlayOneShot(clip, volume);
        }

        private static Rect Offset(Rect rect, Vector2 offset)
        {
            // Moves the rect by the offset and keeps its size.
            return new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height);
        }

        private static Color TerrainColor(TerrainType type)
        {
            switch (type)
            {
                case TerrainType.Road:
                    return new Color32(70, 75, 78, 255);
                case TerrainType.Forest:
                    return new Color32(31, 82, 58, 255);
                case TerrainType.Hill:
                    return new Color32(93, 76, 40, 255);
                case TerrainType.Swamp:
                    return new Color32(50, 67, 70, 255);
                case TerrainType.Stronghold:
                    return new Color32(78, 54, 92, 255);
                case TerrainType.Water:
                    return new Color32(18, 68, 76, 255);
                default:
                    // Plain and any type without its own case use this dark blue-grey.
                    return new Color32(24, 44, 55, 255);
            }
        }

        private static string TerrainCode(TerrainType type)
        {
            // Only Stronghold and Water have a cell code; all other terrain shows no code.
            switch (type)
            {
                case TerrainType.Stronghold:
                    return "ST";
                case TerrainType.Water:
                    return "WT";
                default:
                    return "";
            }
        }

        private static string TerrainName(TerrainType type)
        {
            // These names include the modifier hint. TerrainTitle gives the bare name, and
            // TerrainDescription gives the full uppercase explanation.
            switch (type)
            {
                case TerrainType.Road:
                    return Localization.T("Straße (+MOV)", "Road (+MOV)");
                case TerrainType.Forest:
                    return Localization.T("Wald (+DEF, -MOV)", "Forest (+DEF, -MOV)");
                case TerrainType.Hill:
                    return Localization.T("Hügel (+ATK, -MOV)", "Hill (+ATK, -MOV)");
                case TerrainType.Swamp:
                    return Localization.T("Sumpf (-MOV)", "Swamp (-MOV)");
                case TerrainType.Stronghold:
                    return Localization.T("Festung (+ATK)", "Stronghold (+ATK)");
                case TerrainType.Water:
                    return Localization.T("Kühlwasser (unpassierbar)", "Coolant water (impassable)");
                default:
                    return Localization.T("Ebene", "Plain");
            }
        }

        private static string TerrainTitle(TerrainType type)
        {
            switch (type)
            {
                case TerrainType.Road:
                    return Localization.T("Straße", "Road");
                case TerrainType.Forest:
                    return Localization.T("Wald", "Forest");
                case TerrainType.Hill:
                    return Localization.T("Hügel", "Hill");
                case TerrainType.Swamp:
                    return Localization.T("Sumpf", "Swamp");
                case TerrainType.Stronghold:
                    return Localization.T("Festung", "Stronghold");
                case TerrainType.Water:
                    return Localization.T("Kühlwasser", "Coolant water");
                default:
                    return Localization.T("Ebene", "Plain");
            }
        }

        private static string TerrainDescription(TerrainType type)
        {
            switch (type)
            {
                case TerrainType.Road:
                    return Localization.T("ERHÖHT DIE BEWEGUNGSREICHWEITE VON BODENEINHEITEN.", "INCREASES THE MOVEMENT RANGE OF GROUND UNITS.");
                case TerrainType.Forest:
                    return Localization.T("ERHÖHT DIE VERTEIDIGUNG, KOSTET ABER MEHR BEWEGUNG.", "INCREASES DEFENCE, BUT COSTS MORE MOVEMENT.");
                case TerrainType.Hill:
                    return Localization.T("ERHÖHT DEN ANGRIFF, KOSTET ABER MEHR BEWEGUNG.", "INCREASES ATTACK, BUT COSTS MORE MOVEMENT.");
                case TerrainType.Swamp:
                    return Localization.T("KOSTET BODENEINHEITEN MEHR BEWEGUNG.", "COSTS GROUND UNITS MORE MOVEMENT.");
                case TerrainType.Stronghold:
                    return Localization.T("BEFESTIGTE STELLUNG MIT ERHÖHTEM ANGRIFF.", "FORTIFIED POSITION WITH INCREASED ATTACK.");
                case TerrainType.Water:
                    return Localization.T("FÜR EINHEITEN UNPASSIERBAR.", "IMPASSABLE TO UNITS.");
                default:
                    return Localization.T("OFFENES GELÄNDE OHNE MODIFIKATOREN.", "OPEN TERRAIN WITHOUT MODIFIERS.");
            }
        }

        private static string BoostCode(BoostType type)
        {
            // Boost types without a case get an empty code, empty information text and a grey
            // badge.
            switch (type)
            {
                case BoostType.Attack:
                    return "A";
                case BoostType.Defence:
                    return "D";
                case BoostType.Speed:
                    return "S";
                default:
                    return "";
            }
        }

        private static string BoostInformation(BoostType type)
        {
            switch (type)
            {
                case BoostType.Attack:
                    return Localization.T("BESETZT: +1 ANGRIFF FÜR DAS TEAM", "OCCUPIED: +1 ATTACK FOR THE TEAM");
                case BoostType.Defence:
                    return Localization.T("BESETZT: +1 VERTEIDIGUNG FÜR DAS TEAM", "OCCUPIED: +1 DEFENCE FOR THE TEAM");
                case BoostType.Speed:
                    return Localization.T("BESETZT: +1 BEWEGUNG FÜR DAS TEAM", "OCCUPIED: +1 MOVEMENT FOR THE TEAM");
                default:
                    return string.Empty;
            }
        }

        private static Color BoostBadgeColor(BoostType type)
        {
            switch (type)
            {
                case BoostType.Attack:
                    return new Color32(255, 126, 43, 255);
                case BoostType.Defence:
                    return new Color32(35, 220, 255, 255);
                case BoostType.Speed:
                    return new Color32(255, 211, 70, 255);
                default:
                    return new Color32(125, 154, 170, 255);
            }
        }
    }
}
