/*
 * Starts local matches of four kinds (standard or random map, custom map, story mission,
 * chapter-one mission), autosaves the running offline match, draws the help screen and runs the
 * bot administration screen. Every match start clears the previous match's mission state, effects,
 * statistics and pending targeting modes, sets up the model, switches to the board and saves at
 * once. The bot administration screen loads, edits and saves a server-side bot configuration
 * through async service calls. One shared busy flag keeps those calls from overlapping. The draw
 * method only paints the widgets; presses and scrolling are handled in the input method, which
 * tests the same rectangles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Writes a snapshot of the running match under the player's id. The snapshot holds the
        /// model, both mission runtimes, the custom map, the story mission id, quick-match bot
        /// data, arena settings, per-player shot, hit and loss counts, any pending Talia retreat
        /// and the status line.
        /// </summary>
        private void SaveActiveMatch()
        {
            // The next autosave time moves 5 seconds past unscaled time before any early return,
            // so a skipped save still reschedules the timer.
            nextActiveMatchAutosaveAt = Time.unscaledTime + 5f;
            // Only offline matches that are on the board and not yet over are saved here.
            if (onlineMatch || screen != ScreenMode.Board || model.GameOver) { return; }
            string playerId = playerProfileService?.PlayerId;
            // Storage is keyed by player id, so without one nothing is written.
            if (string.IsNullOrWhiteSpace(playerId)) { return; }
            // With no story mission the id is stored as an empty string. The custom map goes
            // through CaptureSnapshot, the difficulty is stored as an int, and the retreat origin
            // is split into row and column.
            ActiveMatchStorage.Save(playerId, new ActiveMatchData
            {
                Model = model.CaptureState(),
                ChapterOne = chapterOneMission.CaptureState(),
                GenericMission = genericMission.CaptureState(),
                ActiveCustomMap = activeCustomMap == null ? null : CustomMapDefinition.CaptureSnapshot(activeCustomMap),
                ActiveStoryMissionId = activeStoryMission?.Id ?? string.Empty,
                VersusComputer = versusComputer,
                QuickMatchBotActive = quickMatchBotActive,
                QuickMatchBotOpponentName = quickMatchBotOpponentName,
                QuickMatchBotRating = quickMatchBotRating,
                RankedFallbackMatchId = rankedFallbackMatchId,
                ArenaOn = arenaOn, ArenaSpeed = arenaSpeed, RandomMap = randomMap, AiDifficulty = (int)aiDifficulty,
                ShotsP1 = shotsP1, ShotsP2 = shotsP2, HitsP1 = hitsP1, HitsP2 = hitsP2, LossesP1 = lossesP1, LossesP2 = lossesP2,
                AwaitingTaliaRetreat = awaitingTaliaRetreat, TaliaRetreatRow = taliaRetreatOrigin.Row, TaliaRetreatColumn = taliaRetreatOrigin.Col,
                Status = status
            });
        }

        /// <summary>
        /// Begins a standard or random-map match and does nothing while maintenance blocks
        /// gameplay. It resets the previous match's state, builds a fresh model, places the map and
        /// the selected officers, initialises officer timings, moves to the board and saves.
        /// </summary>
        private void StartMatch(bool quickMatchBot = false)
        {
            if (BlockGameplayIfMaintenance()) { return; }
            // Clears any online forfeit victory left over from an earlier match.
            onlineForfeitVictory = false; onlineForfeitVictoryUntil = 0f;
            quickMatchBotActive = quickMatchBot;
            // A quick-match bot start keeps the bot's name, rating and ranked fallback id already
            // held in these fields. Every other start wipes them, so a later save carries no bot
            // data from before.
            if (!quickMatchBot)
            {
                quickMatchBotOpponentName = string.Empty;
                quickMatchBotRating = 0;
                rankedFallbackMatchId = string.Empty;
            }
            activeCustomMap = null; activeStoryMission = null; chapterOneMission.Stop(); genericMission.Stop(); missionResultCommunication = string.Empty; CancelStoryMapDrag(); ResetStoryPinchZoom();
            soundPopupOpen = false;
            confirmationAction = ConfirmationAction.None;
            SaveOptions();
            boardPointerDown = false;
            shotsP1 = shotsP2 = hitsP1 = hitsP2 = lossesP1 = lossesP2 = 0;
            aiMoveAt = -1f; bullets.Clear(); impactEffects.Clear(); obstacles.Clear(); arenaTouch.Reset();
            // With randomMap set, a runtime map is built from the chosen size and biome. Otherwise
            // null is passed and the standard system map is applied after NewGame, if it resolves.
            MapConfig runtimeMap = randomMap ? MapConfig.RuntimeRandom(randomMapSize, randomMapBiome) : null;
            model.NewGame(randomMap, runtimeMap);
            // Tactical drops are turned off whenever arena combat is on.
            model.TacticalDropsEnabled = !arenaOn;
            // If the standard mission does not resolve, the model keeps the layout that NewGame
            // produced.
            if (!randomMap && TryResolveSystemMission("system.standard-map", out MissionDefinition standard))
            {
                standard.Map.ApplyTo(model);
            }
            // Officers are applied only after the map is in place, and their timings are
            // initialised only after that. The false and true arguments select the two sides'
            // officer lists.
            BoardGenerator.ApplySelectedOfficers(model, SelectedOfficerIds(false), SelectedOfficerIds(true));
            model.InitializeOfficerTimings();
            ResetCommandVoiceMemory();
            storyZoomLevel = 3; storyViewRow = 0; storyViewColumn = 0; ResetStoryPinchZoom();
            hasSelection = false; hasInspectedCell = false; awaitingAircraftDrop = false; awaitingLyraGateTarget = false; lyraGateOfficer = null;
            // Every officer and unit targeting prompt is cleared together with its officer or unit
            // reference, so no prompt from the previous match carries over.
            awaitingTaliaRetreat = false; taliaRetreatUnit = null; awaitingCassianGateTarget = false; awaitingCassianConversionTarget = false; cassianActionOfficer = null; cassianGateChoiceOpen = false; awaitingMaraTakeoverTarget = false; maraTakeoverOfficer = null; awaitingKaelBlitzkriegTarget = false; kaelBlitzkriegOfficer = null; awaitingJarekBreachingOrderTarget = false; jarekBreachingOrderOfficer = null; lyraGateChoiceOpen = false;
            awaitingUnitAbilityTarget = false; unitAbilityUnit = null; pendingUnitAbility = UnitAbilityType.None;
            pendingOfficerStatus = string.Empty;
            status = Localization.T("Neue Partie – Spieler 1 beginnt.", "New match – Player 1 starts.");
            // PlayMainMenuUi is called only when the start comes from the menu screen.
            if (screen == ScreenMode.Menu) { PlayMainMenuUi(); }
            screen = ScreenMode.Board;
            // Saves at once, so the new match is on disk and the autosave timer restarts.
            SaveActiveMatch();
        }

        /// <summary>
        /// Starts a match on a custom map definition, applied with the given minimum size (4 by
        /// default). It resets the same match state as StartMatch, but it does not call NewGame or
        /// apply the selected officers; the map's ApplyTo builds the board. PlayMainMenuUi is
        /// called on every start here.
        /// </summary>
        private void StartCustomMap(CustomMapDefinition definition, int minimumSize = 4, bool quickMatchBot = false)
        {
            if (BlockGameplayIfMaintenance()) { return; }
            quickMatchBotActive = quickMatchBot;
            // Same bot-data rule as StartMatch: only a quick-match bot start keeps the name,
            // rating and fallback match id.
            if (!quickMatchBot)
            {
                quickMatchBotOpponentName = string.Empty;
                quickMatchBotRating = 0;
                rankedFallbackMatchId = string.Empty;
            }
            chapterOneMission.Stop(); genericMission.Stop(); activeStoryMission = null; missionResultCommunication = string.Empty; CancelStoryMapDrag(); ResetStoryPinchZoom();
            soundPopupOpen = false;
            confirmationAction = ConfirmationAction.None;
            SaveOptions();
            boardPointerDown = false;
            shotsP1 = shotsP2 = hitsP1 = hitsP2 = lossesP1 = lossesP2 = 0;
            aiMoveAt = -1f; bullets.Clear(); impactEffects.Clear(); obstacles.Clear(); arenaTouch.Reset();
            // The definition passes through CaptureSnapshot, and that result, not the caller's
            // object, is applied and kept as activeCustomMap. SaveActiveMatch snapshots it again
            // when saving.
            activeCustomMap = CustomMapDefinition.CaptureSnapshot(definition);
            activeCustomMap.ApplyTo(model, minimumSize);
            model.InitializeOfficerTimings();
            ResetCommandVoiceMemory();
            storyZoomLevel = 3; storyViewRow = 0; storyViewColumn = 0;
            hasSelection = false; hasInspectedCell = false; awaitingAircraftDrop = false; awaitingLyraGateTarget = false; lyraGateOfficer = null;
            awaitingTaliaRetreat = false; taliaRetreatUnit = null; awaitingCassianGateTarget = false; awaitingCassianConversionTarget = false; cassianActionOfficer = null; cassianGateChoiceOpen = false; awaitingMaraTakeoverTarget = false; maraTakeoverOfficer = null; awaitingKaelBlitzkriegTarget = false; kaelBlitzkriegOfficer = null; awaitingJarekBreachingOrderTarget = false; jarekBreachingOrderOfficer = null;
            lyraGateChoiceOpen = false;
            awaitingUnitAbilityTarget = false; unitAbilityUnit = null; pendingUnitAbility = UnitAbilityType.None;
            pendingOfficerStatus = string.Empty;
            // The status shows the map's name in either language.
            status = Localization.T("Testkarte: " + activeCustomMap.Name, "Test map: " + activeCustomMap.Name);
            PlayMainMenuUi();
            screen = ScreenMode.Board;
            SaveActiveMatch();
        }

        /// <summary>
        /// Runs a story mission on its map. A null mission, or one without a map, is ignored. The
        /// mission is snapshotted and its map is started through StartCustomMap. Only then is the
        /// mission attached, because StartCustomMap sets activeStoryMission to null and stops
        /// genericMission. The generic mission runtime then starts on the new model.
        /// </summary>
        private void StartStoryMission(MissionDefinition mission)
        {
            if (mission?.Map == null) { return; }
            MissionDefinition runtimeMission = MissionDefinition.Snapshot(mission);
            StartCustomMap(runtimeMission.Map);
            activeStoryMission = runtimeMission;
            genericMission.Start(runtimeMission, model);
            // The status comes from the mission's text for the current language.
            status = Localization.Current == GameLanguage.German ? runtimeMission.StatusGerman : runtimeMission.StatusEnglish;
            // When that text is blank, the status falls back to the chapter and mission numbers,
            // e.g. chapter 2, mission 3 gives "Chapter 2 · Mission 3".
            if (string.IsNullOrWhiteSpace(status)) { status = Localization.T($"Kapitel {runtimeMission.Chapter} · Mission {runtimeMission.Mission}", $"Chapter {runtimeMission.Chapter} · Mission {runtimeMission.Mission}"); }
            // Any pending mission notices replace the status set above.
            ApplyGenericMissionNotices();
            // A second save is needed: the one inside StartCustomMap ran before the mission was
            // attached, so it had no story mission id and a stopped generic mission.
            SaveActiveMatch();
        }

        /// <summary>
        /// Turns the notices taken from the generic mission into one status text, or returns an
        /// empty string when there are none. Each notice's text is chosen by language and passed
        /// through ResolveCreatorStoryReferences, and blank results are dropped. Notices with a
        /// speaker get a "Speaker: " prefix. For example, a narrator notice "Hold the bridge"
        /// followed by a Dominion notice "We advance" with a blank character reference gives "Hold
        /// the bridge\nDominion: We advance".
        /// </summary>
        private string ConsumeGenericMissionNotices()
        {
            if (!genericMission.TryConsumeNotices(out List<MissionRuntimeNotice> notices)) { return string.Empty; }
            List<string> blocks = new List<string>();
            foreach (MissionRuntimeNotice notice in notices)
            {
                string message = Localization.Current == GameLanguage.German ? notice.German : notice.English;
                message = ResolveCreatorStoryReferences(message);
                if (string.IsNullOrWhiteSpace(message)) { continue; }
                if (!notice.HasSpeaker)
                {
                    blocks.Add(message);
                    continue;
                }
                string speaker = ResolveCreatorStoryReferences(notice.CharacterReference);
                // A blank resolved speaker falls back to the side name; any side other than
                // Dominion is shown as the Alliance.
                if (string.IsNullOrWhiteSpace(speaker)) { speaker = notice.SpeakerSide == MissionSpeakerSide.Dominion ? Localization.T("Dominion", "Dominion") : Localization.T("Allianz", "Alliance"); }
                blocks.Add(speaker + ": " + message);
            }
            return string.Join("\n", blocks);
        }

        /// <summary>
        /// Leaves the status unchanged when the notices come out empty or blank.
        /// </summary>
        private void ApplyGenericMissionNotices()
        {
            string notices = ConsumeGenericMissionNotices();
            if (!string.IsNullOrWhiteSpace(notices)) { status = notices; }
        }

        /// <summary>
        /// Starts the chapter-one mission, which is always played against the computer. It resets
        /// the previous match state much like the other starts. It does not check maintenance or
        /// reset the quick-match bot fields.
        /// </summary>
        private void StartChapterOneMission()
        {
            activeCustomMap = null; activeStoryMission = null; genericMission.Stop(); missionResultCommunication = string.Empty; CancelStoryMapDrag();
            soundPopupOpen = false;
            confirmationAction = ConfirmationAction.None;
            boardPointerDown = false;
            shotsP1 = shotsP2 = hitsP1 = hitsP2 = lossesP1 = lossesP2 = 0;
            aiMoveAt = -1f; bullets.Clear(); impactEffects.Clear(); obstacles.Clear(); arenaTouch.Reset();
            versusComputer = true;
            // The mission runtime starts on the model before the system map is applied over it.
            chapterOneMission.Start(model);
            // If the system mission does not resolve, activeStoryMission stays null and the model
            // keeps what chapterOneMission.Start produced.
            if (TryResolveSystemMission("system.chapter-1.mission-1", out MissionDefinition chapterOne))
            {
                chapterOne.Map.ApplyTo(model);
                // The stored story mission is a snapshot, so its id is what SaveActiveMatch
                // records.
                activeStoryMission = MissionDefinition.Snapshot(chapterOne);
            }
            // Objectives are configured after the map is applied, and the mission's runtime state
            // is then synchronised to that configured model. Officer timings are initialised last.
            ConfigureChapterOneObjectives(model);
            chapterOneMission.SynchronizeConfiguredState(model);
            model.InitializeOfficerTimings();
            ResetCommandVoiceMemory();
            // The view opens at zoom 4, row 3, column 0, unlike the zoom 3, row 0, column 0 used
            // by the other starts.
            storyZoomLevel = 4; storyViewRow = 3; storyViewColumn = 0;
            ResetStoryPinchZoom();
            hasSelection = false; hasInspectedCell = false; awaitingAircraftDrop = false; awaitingLyraGateTarget = false; lyraGateOfficer = null;
            awaitingTaliaRetreat = false; taliaRetreatUnit = null; awaitingCassianGateTarget = false; awaitingCassianConversionTarget = false; cassianActionOfficer = null; cassianGateChoiceOpen = false; awaitingMaraTakeoverTarget = false; maraTakeoverOfficer = null; awaitingKaelBlitzkriegTarget = false; kaelBlitzkriegOfficer = null; awaitingJarekBreachingOrderTarget = false; jarekBreachingOrderOfficer = null; lyraGateChoiceOpen = false;
            awaitingUnitAbilityTarget = false; unitAbilityUnit = null; pendingUnitAbility = UnitAbilityType.None;
            pendingOfficerStatus = string.Empty;
            status = Localization.T(chapterOneMission.StatusGerman, chapterOneMission.StatusEnglish);
            if (screen == ScreenMode.Menu) { PlayMainMenuUi(); }
            screen = ScreenMode.Board;
            SaveActiveMatch();
        }

        /// <summary>
        /// Draws the how-to-play window at fixed design coordinates, with the text chosen by the
        /// current language. The back button returns to the menu on the frame it is clicked.
        /// </summary>
        private void DrawHelp()
        {
            DrawSignalWindowFrame(new Rect(90f, 35f, 1100f, 650f), new Color32(12, 26, 40, 245));
            GUI.Label(new Rect(130f, 85f, 1020f, 55f), Localization.T("SO WIRD GESPIELT", "HOW TO PLAY"), titleStyle);
            string text = Localization.Current == GameLanguage.German
                ? "ZIEL\nZerstöre das gegnerische HQ. Ein HQ kann sich auf dem Board nicht bewegen, verteidigt sich aber im Arena-Kampf langsam.\n\nTAKTIKBRETT\nTippe oder klicke eine eigene Einheit an und danach ein grün markiertes Zielfeld. Mit der Maus kannst du die Einheit auch direkt auf das Zielfeld ziehen. Grün bedeutet: Bewegung, Beladen oder Angriff ist erlaubt. Cyan markiert die Auswahl. Bewegung ist orthogonal.\n\nFELDER\nRD Straße: +Bewegung. FR Wald: +Verteidigung, aber langsamer. HL Hügel: +Angriff, aber langsamer. SW Sumpf: langsamer. ST Festung: +Angriff. A Angriff-Boost, D Verteidigungs-Boost, S Tempo-Boost. Besetzte Bonusfelder verstärken das gesamte eigene Team; Gelände gilt nur lokal.\n\nARENA\nTouch: Bewege den linken Analog-Stick und halte rechts FEUER. Tastatur: Spieler 1 steuert mit WASD + Leertaste, Spieler 2 im lokalen Zweispielermodus mit Pfeiltasten + Enter. R zieht den Angreifer zurück, Esc pausiert. Deckungen blockieren Projektile und reduzieren Schaden in ihrer Nähe. Die KI-Stufe LEICHT, MITTEL oder SCHWER stellst du im Hauptmenü ein.\n\nEINHEITEN\nSoldat: vielseitig, mittlere Reichweite. Späher: schnell, fragil. Flugzeug: transportiert eine Boden-Kampfeinheit. Darius Kanes Truppentransporter nimmt bis zu vier Bodeneinheiten auf, aber keine Flugzeuge. Fliege zum Beladen auf eine eigene Einheit. Ein beladener Transporter darf nur zu einem freien Absetzpunkt fliegen; wähle danach ein grünes Nachbarfeld zum Absetzen. Die kleine Zahl zeigt die Frachtmenge. Mech: ausgewogen und robust. Tank: sehr zäh und stark. Artillerie: höchster Schaden und Reichweite 2, aber langsam. HQ: stark befestigt und stationär. Ein HQ wird erst angreifbar, wenn sein Team höchstens zwei andere Einheiten besitzt."
                : "GOAL\nDestroy the enemy HQ. An HQ cannot move on the board, but can defend itself slowly in arena combat.\n\nTACTICAL BOARD\nTap or click one of your units, then a green target tile. With a mouse you can also drag the unit directly to its target. Green means that moving, loading or attacking is legal. Cyan marks the selected unit. Movement is orthogonal.\n\nTILES\nRD Road: +movement. FR Forest: +defence, but slower. HL Hill: +attack, but slower. SW Swamp: slower. ST Stronghold: +attack. A attack boost, D defence boost, S speed boost. Occupied boost tiles strengthen the entire team; terrain applies locally.\n\nARENA\nTouch: move the left analogue stick and hold FIRE on the right. Keyboard: Player 1 uses WASD + Space; Player 2 in local multiplayer uses the arrow keys + Enter. R retreats the attacker and Esc pauses. Cover blocks projectiles and reduces nearby damage. Select LOW, MEDIUM or HARD AI difficulty in the main menu.\n\nUNITS\nSoldier: versatile, medium range. Scout: fast and fragile. Aircraft: carries one ground combat unit. Darius Kane's troop transport carries up to four ground units, but no aircraft. Fly a transport onto a friendly unit to load it. A loaded transport may only fly to an open drop point; then choose a green adjacent tile to deploy cargo. The small number shows the cargo count. Mech: balanced and robust. Tank: very tough and strong. Artillery: highest damage and range 2, but slow. HQ: heavily fortified and stationary. An HQ becomes attackable only when its team has no more than two other units.";
            GUI.Label(new Rect(140f, 120f, 1000f, 500f), text, smallStyle);
            if (GUI.Button(new Rect(500f, 560f, 280f, 45f), Localization.T("ZURÜCK", "BACK"), buttonStyle)) { screen = ScreenMode.Menu; }
        }

        /// <summary>
        /// Opens the bot screen with the scroll at the top, an empty search and no rename popup,
        /// then starts loading the data.
        /// </summary>
        private void OpenBotAdministration()
        {
            screen = ScreenMode.BotAdministration;
            botAdministrationScroll = Vector2.zero;
            botAdministrationSearch = string.Empty;
            CloseBotAdministrationRename();
            LoadBotAdministration();
        }

        /// <summary>
        /// Fetches the bot data and configuration and fills the edit fields. The busy flag drops
        /// any call made while another request runs. The finally block clears the flag whether the
        /// request succeeds or fails. Any exception is shown as a message together with its text
        /// instead of escaping this async void method.
        /// </summary>
        private async void LoadBotAdministration()
        {
            if (botAdministrationBusy) { return; }
            botAdministrationBusy = true;
            botAdministrationMessage = Localization.T("Botdaten werden geladen …", "Loading bot data …");
            try
            {
                ApplyBotAdministrationData(await botAdministrationService.GetAsync());
                botAdministrationMessage = string.Empty;
            }
            catch (Exception exception)
            {
                botAdministrationMessage = Localization.T("Zugriff fehlgeschlagen: ", "Access failed: ") + exception.Message;
            }
            finally { botAdministrationBusy = false; }
        }

        /// <summary>
        /// Validates the fields before setting busy, so a parse error skips the request. The
        /// ArgumentException thrown by ParseBotAdministrationConfiguration is caught below and
        /// shown as "Save failed: " with its message. On success the server's reply replaces the
        /// data and the fields.
        /// </summary>
        private async void SaveBotAdministrationConfiguration()
        {
            if (botAdministrationBusy) { return; }
            try
            {
                BotAdministrationConfiguration configuration = ParseBotAdministrationConfiguration();
                botAdministrationBusy = true;
                botAdministrationMessage = Localization.T("Konfiguration wird gespeichert …", "Saving configuration …");
                ApplyBotAdministrationData(await botAdministrationService.UpdateConfigurationAsync(configuration));
                botAdministrationMessage = Localization.T("Konfiguration gespeichert.", "Configuration saved.");
            }
            catch (Exception exception)
            {
                botAdministrationMessage = Localization.T("Speichern fehlgeschlagen: ", "Save failed: ") + exception.Message;
            }
            finally { botAdministrationBusy = false; }
        }

        /// <summary>
        /// Sends the inverse of the bot's current Active flag, so each call switches the bot. A
        /// null bot, or a call while another request runs, is ignored. The reply replaces the whole
        /// data set, not only this bot.
        /// </summary>
        private async void SetBotAdministrationActive(BotAdministrationEntry bot)
        {
            if (botAdministrationBusy || bot == null) { return; }
            botAdministrationBusy = true;
            botAdministrationMessage = Localization.T("Botstatus wird gespeichert …", "Saving bot status …");
            try
            {
                ApplyBotAdministrationData(await botAdministrationService.SetActiveAsync(bot.Id, !bot.Active));
                botAdministrationMessage = string.Empty;
            }
            catch (Exception exception)
            {
                botAdministrationMessage = Localization.T("Änderung fehlgeschlagen: ", "Change failed: ") + exception.Message;
            }
            finally { botAdministrationBusy = false; }
        }

        /// <summary>
        /// Runs a server simulation and then fetches the data again, so the statistics and fields
        /// reflect the run.
        /// </summary>
        private async void RunBotAdministrationSimulation()
        {
            if (botAdministrationBusy) { return; }
            botAdministrationBusy = true;
            botAdministrationMessage = Localization.T("Simulation läuft …", "Simulation running …");
            try
            {
                BotSimulationResult result = await botAdministrationService.RunSimulationAsync();
                // The data is assigned here without the empty-object fallback that
                // ApplyBotAdministrationData uses. A null reply leaves botAdministrationData null
                // and the fields unchanged.
                botAdministrationData = await botAdministrationService.GetAsync();
                PopulateBotAdministrationFields();
                // A null result shows 0 matches and an empty status. For example, a result of 12
                // matches reads "12 matches simulated (" followed by its status and ")".
                botAdministrationMessage = string.Format(CultureInfo.InvariantCulture, Localization.T("{0} Matches simuliert ({1}).", "{0} matches simulated ({1})."), result?.MatchesSimulated ?? 0, result?.Status ?? string.Empty);
            }
            catch (Exception exception)
            {
                botAdministrationMessage = Localization.T("Simulation fehlgeschlagen: ", "Simulation failed: ") + exception.Message;
            }
            finally { botAdministrationBusy = false; }
        }

        /// <summary>
        /// A null reply becomes an empty data object, so the draw method still shows its statistics
        /// block.
        /// </summary>
        private void ApplyBotAdministrationData(BotAdministrationData data)
        {
            botAdministrationData = data ?? new BotAdministrationData();
            PopulateBotAdministrationFields();
        }

        /// <summary>
        /// Copies the configuration into the text fields that the user edits. With no
        /// configuration, the fields keep their current text.
        /// </summary>
        private void PopulateBotAdministrationFields()
        {
            BotAdministrationConfiguration configuration = botAdministrationData?.Configuration;
            if (configuration == null) { return; }
            botAdminEnabled = configuration.Enabled;
            // Numbers are written with the invariant culture, matching the invariant parse in
            // ParseBotAdministrationConfiguration.
            botAdminCount = configuration.BotCount.ToString(CultureInfo.InvariantCulture);
            botAdminMatches = configuration.MatchesPerInterval.ToString(CultureInfo.InvariantCulture);
            botAdminMinSkill = configuration.MinSkill.ToString(CultureInfo.InvariantCulture);
            botAdminMaxSkill = configuration.MaxSkill.ToString(CultureInfo.InvariantCulture);
            // A missing distribution is shown as "Normal".
            botAdminSkillDistribution = configuration.SkillDistribution ?? "Normal";
            // The weights use format "0.###", so 0.5 shows as "0.5", 1 as "1" and 0.33333 as
            // "0.333". That rounding is sent back if the user saves.
            botAdminHelionWeight = AllianceWeight(configuration, "Helion").ToString("0.###", CultureInfo.InvariantCulture);
            botAdminDominionWeight = AllianceWeight(configuration, "Dominion").ToString("0.###", CultureInfo.InvariantCulture);
            // A null ceiling shows as an empty field, which parses back to null.
            botAdminRatingCeiling = configuration.BotRatingCeiling?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Returns 0 when the distribution is missing or has no entry for the alliance.
        /// </summary>
        private static double AllianceWeight(BotAdministrationConfiguration configuration, string alliance)
        {
            return configuration.AllianceDistribution != null &&
                   configuration.AllianceDistribution.TryGetValue(alliance, out double value) ? value : 0d;
        }

        /// <summary>
        /// Builds a configuration from the text fields or throws ArgumentException with a localised
        /// message. Any of the four integers or two weights failing to parse gives one shared
        /// error. The alliance dictionary always holds exactly the Helion and Dominion keys. The
        /// skill distribution is trimmed.
        /// </summary>
        private BotAdministrationConfiguration ParseBotAdministrationConfiguration()
        {
            if (!int.TryParse(botAdminCount, NumberStyles.Integer, CultureInfo.InvariantCulture, out int botCount) ||
                !int.TryParse(botAdminMatches, NumberStyles.Integer, CultureInfo.InvariantCulture, out int matches) ||
                !int.TryParse(botAdminMinSkill, NumberStyles.Integer, CultureInfo.InvariantCulture, out int minimumSkill) ||
                !int.TryParse(botAdminMaxSkill, NumberStyles.Integer, CultureInfo.InvariantCulture, out int maximumSkill) ||
                !TryParseBotAdminDouble(botAdminHelionWeight, out double helionWeight) ||
                !TryParseBotAdminDouble(botAdminDominionWeight, out double dominionWeight))
            {
                throw new ArgumentException(Localization.T("Bitte gültige Zahlen eingeben.", "Enter valid numbers."));
            }
            // The lower bound depends on the Enabled toggle. Enabled with 20 bots fails, disabled
            // with 0 passes, and more than 500 fails either way.
            if (botCount < (botAdminEnabled ? 30 : 0) || botCount > 500)
            {
                throw new ArgumentException(Localization.T(
                    botAdminEnabled
                        ? "BotCount muss zwischen 30 und 500 liegen."
                        : "BotCount muss zwischen 0 und 500 liegen.",
                    botAdminEnabled
                        ? "BotCount must be between 30 and 500."
                        : "BotCount must be between 0 and 500."));
            }
            long? ceiling = null;
            // A blank ceiling means no ceiling (null). Any other text must parse as a long, or an
            // error is thrown.
            if (!string.IsNullOrWhiteSpace(botAdminRatingCeiling))
            {
                if (!long.TryParse(botAdminRatingCeiling, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedCeiling))
                { throw new ArgumentException(Localization.T("Das Rating-Limit ist ungültig.", "The rating ceiling is invalid.")); }
                ceiling = parsedCeiling;
            }
            return new BotAdministrationConfiguration
            {
                Enabled = botAdminEnabled,
                BotCount = botCount,
                MatchesPerInterval = matches,
                MinSkill = minimumSkill,
                MaxSkill = maximumSkill,
                SkillDistribution = botAdminSkillDistribution?.Trim(),
                AllianceDistribution = new Dictionary<string, double>
                {
                    ["Helion"] = helionWeight,
                    ["Dominion"] = dominionWeight
                },
                BotRatingCeiling = ceiling
            };
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture. NumberStyles.Float allows
        /// no thousands separator, so "0,5" fails the invariant parse. Under a comma-decimal
        /// culture it then parses as 0.5, while "0.5" succeeds on the first try.
        /// </summary>
        private static bool TryParseBotAdminDouble(string value, out double parsed)
        {
            const NumberStyles styles = NumberStyles.Float;
            return double.TryParse(value, styles, CultureInfo.InvariantCulture, out parsed) ||
                   double.TryParse(value, styles, CultureInfo.CurrentCulture, out parsed);
        }

        /// <summary>
        /// Paints the bot screen: config fields, search box, action buttons, statistics, status
        /// message, column header, bot list, back button and, when open, the rename popup. The
        /// values returned by the toggle, text field and buttons are not used. Presses and typing
        /// are handled in UpdateBotAdministrationInput, which tests the same rectangles.
        /// </summary>
        private void DrawBotAdministration()
        {
            DrawSignalWindowFrame(new Rect(30f, 20f, 1220f, 680f), new Color32(3, 17, 28, 252));
            GUI.Label(new Rect(60f, 32f, 1160f, 42f), Localization.T("BOTVERWALTUNG", "BOT ADMINISTRATION"), popupTitleStyle);

            bool previousEnabled = GUI.enabled;
            // Editing widgets are greyed out while a request runs. ANDing with the previous value
            // keeps any outer disabled state, and that value is restored afterwards.
            GUI.enabled = previousEnabled && !botAdministrationBusy;
            GUI.Toggle(new Rect(70f, 92f, 210f, 28f), botAdminEnabled, "Enabled", smallStyle);
            // Rows start at y 125 and step by 33, the same grid TryGetBotAdministrationField uses
            // for hit-testing.
            DrawBotAdministrationField("BotCount", BotAdministrationField.BotCount, botAdminCount, 125f);
            DrawBotAdministrationField("MatchesPerInterval", BotAdministrationField.MatchesPerInterval, botAdminMatches, 158f);
            DrawBotAdministrationField("MinSkill", BotAdministrationField.MinSkill, botAdminMinSkill, 191f);
            DrawBotAdministrationField("MaxSkill", BotAdministrationField.MaxSkill, botAdminMaxSkill, 224f);
            DrawBotAdministrationField("SkillDistribution", BotAdministrationField.SkillDistribution, botAdminSkillDistribution, 257f);
            DrawBotAdministrationField("Alliance Helion", BotAdministrationField.HelionWeight, botAdminHelionWeight, 290f);
            DrawBotAdministrationField("Alliance Dominion", BotAdministrationField.DominionWeight, botAdminDominionWeight, 323f);
            DrawBotAdministrationField("BotRatingCeiling", BotAdministrationField.RatingCeiling, botAdminRatingCeiling, 356f);
            GUI.Label(new Rect(660f, 356f, 150f, 28f), Localization.T("BOT SUCHEN", "SEARCH BOT"), smallStyle);
            // The search text is shown through BotAdministrationTextDisplay, with a 42-character
            // limit.
            GUI.TextField(BotAdministrationSearchRect, BotAdministrationTextDisplay(BotAdministrationField.Search, botAdministrationSearch), 42);
            // A copy of buttonStyle with font size 20 is built on each draw call.
            GUIStyle wrappingButtonStyle = new GUIStyle(buttonStyle) { fontSize = 20 };
            GUI.Button(BotAdministrationSaveRect, Localization.T("SPEICHERN", "SAVE"), wrappingButtonStyle);
            GUI.Button(BotAdministrationSimulationRect, Localization.T("SIMULATION JETZT AUSFÜHREN", "RUN SIMULATION NOW"), wrappingButtonStyle);
            GUI.Button(BotAdministrationRefreshRect, Localization.T("AKTUALISIEREN", "REFRESH"), wrappingButtonStyle);
            GUI.enabled = previousEnabled;

            if (botAdministrationData != null)
            {
                // A present last-run time is converted to local time and shown in the current
                // culture's short date-time pattern; otherwise a dash is shown.
                string lastRun = botAdministrationData.LastSimulationAt?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "–";
                GUI.Label(new Rect(660f, 92f, 520f, 130f),
                    string.Format(CultureInfo.CurrentCulture, Localization.T(
                        "Bots: {0}   Aktiv: {1}\nRating min./max./Ø: {2} / {3} / {4:0.0}\nLetzter Lauf: {5}",
                        "Bots: {0}   Active: {1}\nRating min/max/avg: {2} / {3} / {4:0.0}\nLast run: {5}"),
                        botAdministrationData.BotCount, botAdministrationData.ActiveBots,
                        botAdministrationData.MinRating, botAdministrationData.MaxRating,
                        botAdministrationData.AverageRating, lastRun), smallStyle);
            }
            GUI.Label(new Rect(660f, 235f, 520f, 30f), botAdministrationMessage, smallStyle);
            GUI.Label(new Rect(60f, 462f, 1130f, 24f), Localization.T(
                "Name                         Allianz       Skill   Aktivität   Rating   W/L       Matches   Status",
                "Name                         Alliance      Skill   Activity   Rating   W/L       Matches   Status"), smallStyle);
            DrawBotAdministrationList();
            GUI.Button(BotAdministrationBackRect, Localization.T("ZURÜCK", "BACK"), buttonStyle);
            // The popup is drawn last so it appears above the list and buttons.
            if (botAdministrationRenameBot != null) { DrawBotRenamePopup(); }
        }

        /// <summary>
        /// Handles keyboard and pointer input for the bot screen once per call. While the rename
        /// popup is open, only its input, save and cancel rectangles react, and cancel is ignored
        /// while busy. Otherwise the list scrolls by wheel or drag. A press is then routed to a
        /// field, the search box, the back button, the list or the action buttons, in that order.
        /// </summary>
        private void UpdateBotAdministrationInput()
        {
            UpdateBotAdministrationKeyboard();
            Vector2 point;
            if (botAdministrationRenameBot != null)
            {
                if (!TryGetPointerPress(out point)) return;
                if (BotRenameInputRect.Contains(point)) FocusBotAdministrationField(BotAdministrationField.Rename);
                else if (BotRenameSaveRect.Contains(point)) ChangeBotAdministrationName();
                else if (BotRenameCancelRect.Contains(point) && !botAdministrationBusy) CloseBotAdministrationRename();
                return;
            }
            // The list scrolls by wheel over it and by dragging it; DrawBotAdministrationList
            // clamps the offset.
            UnityEngine.InputSystem.Mouse mouse = UnityEngine.InputSystem.Mouse.current;
            if (mouse != null && BotAdministrationListRect.Contains(ScreenToDesign(mouse.position.ReadValue())) && Mathf.Abs(mouse.scroll.ReadValue().y) > 0.01f)
                botAdministrationScroll.y = Mathf.Max(0f, botAdministrationScroll.y - Mathf.Sign(mouse.scroll.ReadValue().y) * 30f);
            if (botAdministrationScrollDragging)
            {
                // The offset grows by the upward pointer movement, e.g. a last y of 400 and a held
                // y of 380 scroll 20 further down.
                if (TryGetHeldPointer(out Vector2 held)) { botAdministrationScroll.y = Mathf.Max(0f, botAdministrationScroll.y + botAdministrationLastPointer.y - held.y); botAdministrationLastPointer = held; }
                if (TryGetPointerRelease(out _)) botAdministrationScrollDragging = false;
            }
            if (!TryGetPointerPress(out point)) return;
            // Focusing is refused while busy, but the press is still consumed so it reaches
            // nothing else.
            if (TryGetBotAdministrationField(point, out BotAdministrationField field)) { if (!botAdministrationBusy) FocusBotAdministrationField(field); return; }
            if (BotAdministrationSearchRect.Contains(point)) { if (!botAdministrationBusy) FocusBotAdministrationField(BotAdministrationField.Search); return; }
            // Any other press drops field focus, including presses on buttons.
            BlurBotAdministrationField();
            // Back switches to the Admin screen even while a request runs.
            if (BotAdministrationBackRect.Contains(point)) { screen = ScreenMode.Admin; return; }
            if (BotAdministrationListRect.Contains(point))
            {
                // Rows are 30 units apart; the name button (x 4 to 239 in the list) opens the
                // rename and the status button (x 755 to 935) switches the bot on or off.
                List<BotAdministrationEntry> bots = VisibleBotAdministrationEntries();
                // The press lies inside the list and the scroll is never negative, so the index is
                // never negative. For example, a press 70 units below the list top with a scroll
                // of 45 gives floor(115 / 30) = 3, the fourth visible bot.
                int index = Mathf.FloorToInt((point.y - BotAdministrationListRect.y + botAdministrationScroll.y) / 30f);
                float x = point.x - BotAdministrationListRect.x;
                // Renaming is refused while busy; the status switch checks busy itself inside
                // SetBotAdministrationActive. A press elsewhere in the list, or past the last row,
                // starts a drag instead.
                if (index < bots.Count && x >= 4f && x < 239f && !botAdministrationBusy)
                {
                    botAdministrationRenameBot = bots[index];
                    botAdministrationRenameDraft = bots[index].DisplayName;
                    botAdministrationRenameMessage = string.Empty;
                    FocusBotAdministrationField(BotAdministrationField.Rename);
                }
                else if (index < bots.Count && x >= 755f && x < 935f) SetBotAdministrationActive(bots[index]);
                else { botAdministrationScrollDragging = true; botAdministrationLastPointer = point; }
                return;
            }
            // The toggle and the three action buttons react only when no request is running.
            if (botAdministrationBusy) return;
            // This rectangle matches the one the Enabled toggle is drawn in.
            if (new Rect(70f, 92f, 210f, 28f).Contains(point)) botAdminEnabled = !botAdminEnabled;
            else if (BotAdministrationSaveRect.Contains(point)) SaveBotAdministrationConfiguration();
            else if (BotAdministrationSimulationRect.Contains(point)) RunBotAdministrationSimulation();
            else if (BotAdministrationRefreshRect.Contains(point)) LoadBotAdministration();
        }

        /// <summary>
        /// Finds which of the eight config field boxes contains the point. Box i spans x 280 to 610
        /// and y 125 + 33i over 28 units, and maps to enum value i + 1. For example, y 200 falls in
        /// box 2 (191 to 219) and gives (BotAdministrationField)3. The 5-unit gaps between boxes
        /// match no field.
        /// </summary>
        private static bool TryGetBotAdministrationField(Vector2 point, out BotAdministrationField field)
        {
            for (int index = 0; index < 8; index++)
            {
                if (new Rect(280f, 125f + index * 33f, 330f, 28f).Contains(point))
                {
                    field = (BotAdministrationField)(index + 1);
                    return true;
                }
            }
            field = BotAdministrationField.None;
            return false;
        }

        /// <summary>
        /// Moves focus to a field and puts the cursor after its current text. It also sets the
        /// select-all flag. Where a touch keyboard is supported, it opens one holding the field's
        /// text; the new keyboard reference replaces any earlier one.
        /// </summary>
        private void FocusBotAdministrationField(BotAdministrationField field)
        {
            botAdministrationField = field; botAdministrationTextCursor = GetBotAdministrationField(field).Length;
            botAdministrationSelectAll = true;
            if (TouchScreenKeyboard.isSupported)
            {
                botAdministrationTouchKeyboard = TouchScreenKeyboard.Open(GetBotAdministrationField(field), TouchScreenKeyboardType.Default, false, false, false, false);
            }
        }

        /// <summary>
        /// Clears the focused field, the select-all flag and the touch keyboard reference.
        /// </summary>
        private void BlurBotAdministrationField()
        {
            botAdministrationField = BotAdministrationField.None;
            botAdministrationSelectAll = false;
            botAdministrationTouchKeyboard = null;
        }

        /// <summary>
        /// Maps a field to the string that backs it. None, or any value not listed, gives an empty
        /// string, so focusing None puts the cursor at 0.
        /// </summary>
        private string GetBotAdministrationField(BotAdministrationField field)
        {
            switch (field)
            {
                case BotAdministrationField.BotCount: return botAdminCount;
                case BotAdministrationField.MatchesPerInterval: return botAdminMatches;
                case BotAdministrationField.MinSkill: return botAdminMinSkill;
                case BotAdministrationField.MaxSkill: return botAdminMaxSkill;
                case BotAdministrationField.SkillDistribution: return botAdminSkillDistribution;
                case BotAdministrationField.HelionWeight: return botAdminHelionWeight;
                case BotAdministrationField.DominionWeight: return botAdminDominionWeight;
                case BotAdministrationField.RatingCeiling: return botAdminRatingCeiling;
                case BotAdministrationField.Search: return botAdministrationSearch;
                case BotAdministrationField.Rename: return botAdministrationRenameDraft;
                default: return string.Empty;
            }
        }
    }
}
