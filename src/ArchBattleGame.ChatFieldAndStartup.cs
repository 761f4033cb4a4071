using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Multiplayer;
using Unity.Services.Leaderboards;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Only one chat field and one touch keyboard are ever active, because the previous field
        /// is blurred before the new one is taken. The cursor starts at the end of that field's
        /// current text. On touch platforms, the system keyboard opens prefilled with that text,
        /// with autocorrection, multiline, secure and alert all off. It shows a localized
        /// placeholder and uses the same 400 and 20 character limits that InsertChatText enforces.
        /// </summary>
        private void FocusChatField(ChatField field)
        {
            // Blurring first deactivates any keyboard already open before its reference is
            // replaced, so an earlier system keyboard is not left showing.
            BlurChatField();
            chatField = field;
            string draft = field == ChatField.Message ? chatDraft : chatRecipientInput;
            // The cursor goes after the last character; a draft of "hello" puts it at 5, so typed
            // text appends.
            chatCursor = draft.Length;
            if (TouchScreenKeyboard.isSupported)
            {
                chatTouchKeyboard = TouchScreenKeyboard.Open(
                    draft,
                    TouchScreenKeyboardType.Default,
                    false,
                    false,
                    false,
                    false,
                    field == ChatField.Message ? ArchBattle.Localization.T("Nachricht", "Message") : ArchBattle.Localization.T("Spielername", "Player name"),
                    field == ChatField.Message ? 400 : 20
                );
            }
        }

        /// <summary>
        /// Clears focus so InsertChatText ignores further input, and clears the select-all flag so
        /// it cannot wipe a field focused later.
        /// </summary>
        private void BlurChatField()
        {
            if (chatTouchKeyboard != null)
            {
                // Setting active to false closes the system keyboard; nulling the reference alone
                // would leave it on screen.
                chatTouchKeyboard.active = false;
            }
            chatTouchKeyboard = null;
            chatField = ChatField.None;
            chatSelectAll = false;
        }

        /// <summary>
        /// Does nothing while no field is focused or a chat action is busy. Otherwise it inserts at
        /// the cursor into the draft or the recipient name and moves the cursor past the inserted
        /// text. It writes the result through SetChatFieldValue, so a changed recipient also resets
        /// the conversation view.
        /// </summary>
        private void InsertChatText(string text)
        {
            if (chatField == ChatField.None || chatActionBusy)
            {
                return;
            }
            string target = chatField == ChatField.Message ? chatDraft : chatRecipientInput;
            // Null becomes empty, and control characters such as newline, tab or backspace are
            // removed, so only printable text reaches the field.
            text = new string((text ?? string.Empty).Where(c => !char.IsControl(c)).ToArray());
            // With select-all pending, the typed text replaces the whole value instead of being
            // inserted into it.
            if (chatSelectAll)
            {
                target = string.Empty;
                chatCursor = 0;
                chatSelectAll = false;
            }

            // With the recipient field holding 18 characters, available is 2, so pasting "abcde"
            // inserts only "ab".
            int maxLength = chatField == ChatField.Message ? 400 : 20;
            int available = maxLength - target.Length;
            if (text.Length > available)
            {
                // Mathf.Max keeps the length at 0 when the value already exceeds the limit: a
                // 402-character draft gives available -2, and nothing is inserted instead of
                // Substring throwing.
                text = text.Substring(0, Mathf.Max(0, available));
            }

            // Clamping protects the Insert call when the cursor points past the text, for example
            // after the value was shortened elsewhere.
            chatCursor = Mathf.Clamp(chatCursor, 0, target.Length);
            target = target.Insert(chatCursor, text);
            chatCursor += text.Length;
            SetChatFieldValue(target);
        }

        /// <summary>
        /// Stores into whichever field is focused; with no field focused, the value is dropped.
        /// </summary>
        private void SetChatFieldValue(string value)
        {
            if (chatField == ChatField.Message)
            {
                chatDraft = value;
                return;
            }
            if (chatField == ChatField.Recipient)
            {
                // A real change of the typed recipient drops the selected peer and message, resets
                // scrolling and unpins the view from the bottom, because the shown conversation no
                // longer matches the name. Writing an identical value keeps all of that.
                if (chatRecipientInput != value)
                {
                    chatPeer = null;
                    chatSelectedMessage = null;
                    chatScroll = 0;
                    chatAtBottom = false;
                }
                chatRecipientInput = value;
            }
        }

        /// <summary>
        /// Per-character text handler. It skips characters while a touch keyboard is open, since
        /// that keyboard supplies its own text. It also skips them while Ctrl or either Meta key is
        /// held, so shortcut chords do not insert their letter.
        /// </summary>
        private void OnChatTextInput(char character)
        {
            if (chatTouchKeyboard != null ||
                Keyboard.current?.ctrlKey.isPressed == true ||
                Keyboard.current?.leftMetaKey.isPressed == true ||
                Keyboard.current?.rightMetaKey.isPressed == true)
            {
                return;
            }
            InsertChatText(character.ToString());
        }

        /// <summary>
        /// Keeps the scroll offset within 0 and chatScrollMax.
        /// </summary>
        private void ScrollChat(float delta)
        {
            chatScroll = Mathf.Clamp(chatScroll + delta, 0, chatScrollMax);
            // The 2-unit tolerance counts near-bottom as bottom: with a maximum of 300, an offset
            // of 298.5 sets chatAtBottom.
            chatAtBottom = chatScroll >= chatScrollMax - 2f;
        }

        /// <summary>
        /// The menu is visible in the editor, in builds that are not set to hide it, or once
        /// RefreshAdminMenuAccess has confirmed a super administrator.
        /// </summary>
        private bool AdminMenuVisible => Application.isEditor || !hideAdminMenuInBuild || adminMenuAuthorized;
        public bool GameplayBlockedByMaintenance => gameplayBlocked;
        /// <summary>
        /// The turn clock runs only during an online match, on the board screen, and while the game
        /// is not over.
        /// </summary>
        public bool IsOnlineTurnClockActive => onlineMatch && screen == ScreenMode.Board && !model.GameOver;

        /// <summary>
        /// Builds services and components, then restores saved settings from PlayerPrefs with
        /// defaults for missing keys. Values that index enums or sizes are clamped, so out-of-range
        /// stored values cannot produce invalid states.
        /// </summary>
        private void Awake()
        {
            LoadBuildMenuSettings();
            matchActionExecutor = new MatchActionExecutor(model);
            matchResultBackend = new ArcBattleMatchResultBackend();
            onlineManager = gameObject.AddComponent<ArcBattleOnlineManager>();
            onlineManager.Initialize(this, matchResultBackend);
            // Localization must be initialized before the first T call, which sets the status text
            // two lines below.
            ArchBattle.Localization.Initialize();
            characterProfiles.AddRange(CharacterProfileStorage.LoadAll());
            status = ArchBattle.Localization.T("Bereit.", "Ready.");
            Application.targetFrameRate = 60;
            LoadAssets();
            // Both audio sources are created before ApplyAudioSettings runs, so it has sources to
            // apply the saved volumes and switches to.
            musicSource = gameObject.AddComponent<AudioSource>();
            musicSource.loop = true;
            musicSource.clip = Resources.Load<AudioClip>("Audio/archonsbattleisle");
            sfxSource = gameObject.AddComponent<AudioSource>();
            // The older combined sound switch is only a default: once separate music and effects
            // keys are stored, it no longer matters.
            bool legacySoundEnabled = PlayerPrefs.GetInt("ArchBattle.Sound", 1) == 1;
            musicOn = PlayerPrefs.GetInt("ArchBattle.MusicOn", legacySoundEnabled ? 1 : 0) == 1;
            sfxOn = PlayerPrefs.GetInt("ArchBattle.SfxOn", legacySoundEnabled ? 1 : 0) == 1;
            speechOn = PlayerPrefs.GetInt("ArchBattle.SpeechOn", 1) == 1;
            musicVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("ArchBattle.MusicVolume", 0.32f));
            sfxVolume = Mathf.Clamp01(PlayerPrefs.GetFloat("ArchBattle.SfxVolume", 1f));
            ApplyAudioSettings();
            versusComputer = PlayerPrefs.GetInt("ArchBattle.PvE", 1) == 1;
            arenaOn = PlayerPrefs.GetInt("ArchBattle.Arena", 1) == 1;
            arenaSpeed = PlayerPrefs.GetInt("ArchBattle.Speed", 2);
            randomMap = PlayerPrefs.GetInt("ArchBattle.Random", 0) == 1;
            playerProfileService = new ArcBattlePlayerProfileService();
            rankingService = new ArcBattleRankingService(playerProfileService);
            botAdministrationService = new ArcBattleBotAdministrationService();
            announcementService = new ArcBattleAnnouncementService();
            messagingService = new ArcBattleMessagingService();
            bugReportService = new ArcBattleBugReportService();
            // OR-ing with 1 forces an odd size before clamping: 10 becomes 11, 4 becomes 5 and
            // then 7, and 16 becomes 17 and then 15.
            randomMapSize = Mathf.Clamp(PlayerPrefs.GetInt("ArchBattle.RandomSize", 11) | 1, 7, 15);
            // The stored value is clamped to the range 0 to count minus 1 and then cast, so any
            // out-of-range saved biome falls back to the first or last enum value.
            randomMapBiome = (MapBiome)Mathf.Clamp(PlayerPrefs.GetInt("ArchBattle.RandomBiome", 0), 0, Enum.GetValues(typeof(MapBiome)).Length - 1);
            LoadOfficerSelection(allianceOfficerSelection, PlayerPrefs.GetInt("ArchBattle.AllianceOfficers", 0));
            LoadOfficerSelection(dominionOfficerSelection, PlayerPrefs.GetInt("ArchBattle.DominionOfficers", 0));
            // Difficulty is clamped to the three values 0 to 2, with 1 as the default.
            aiDifficulty = (AiDifficulty)Mathf.Clamp(PlayerPrefs.GetInt("ArchBattle.Difficulty", 1), 0, 2);
            storyIntroConfirmed = PlayerPrefs.GetInt(StoryIntroConfirmedPrefKey, 0) == 1;
            adminMissionsUnlocked = PlayerPrefs.GetInt(AdminMissionsUnlockedPrefKey, 0) == 1;
            adminStoryGerman = PlayerPrefs.GetString(GermanStoryTextPrefKey, GermanStoryText);
            adminStoryEnglishText = PlayerPrefs.GetString(EnglishStoryTextPrefKey, EnglishStoryText);
            chapterOneCompleted = PlayerPrefs.GetInt(ChapterOneCompletedPrefKey, 0) == 1;
            chapterTwoCompleted = PlayerPrefs.GetInt(ChapterTwoCompletedPrefKey, 0) == 1;
            chapterThreeCompleted = PlayerPrefs.GetInt(ChapterThreeCompletedPrefKey, 0) == 1;
            chapterFourCompleted = PlayerPrefs.GetInt(ChapterFourCompletedPrefKey, 0) == 1;
            chapterFiveCompleted = PlayerPrefs.GetInt(ChapterFiveCompletedPrefKey, 0) == 1;
            chapterSixCompleted = PlayerPrefs.GetInt(ChapterSixCompletedPrefKey, 0) == 1;
            epilogueSeen = PlayerPrefs.GetInt(EpilogueSeenPrefKey, 0) == 1;
            // Called last because it uses the profile service created above. It is async void, so
            // Awake returns before the profile is ready.
            InitializePlayerProfile();
        }

        /// <summary>
        /// Music starts only when enabled and the clip actually loaded. Keyboard.current is null
        /// where no keyboard is present, so the text handler is then never subscribed.
        /// </summary>
        private void Start()
        {
            if (musicOn && musicSource.clip != null)
            {
                musicSource.Play();
            }
            if (Keyboard.current != null)
            {
                Keyboard.current.onTextInput += OnCreatorTextInput;
            }
        }

        private void OnDestroy()
        {
            // The generation counter is advanced first, so a value captured earlier by an
            // in-flight request no longer equals it.
            rankingRequestGeneration++;
            SaveActiveMatch();
            if (Keyboard.current != null)
            {
                Keyboard.current.onTextInput -= OnCreatorTextInput;
            }
            // Unity objects created at runtime, such as generated textures and materials made with
            // new Material, are not freed by garbage collection, so they are destroyed explicitly
            // here.
            foreach (Texture2D texture in rotatedTerrainTileTextures.Values)
            {
                Destroy(texture);
            }
            foreach (Texture2D texture in normalizedRoadTileTextures.Values)
            {
                Destroy(texture);
            }
            foreach (Texture2D texture in characterPortraits.Values)
            {
                Destroy(texture);
            }
            if (menuParticleTexture != null)
            {
                Destroy(menuParticleTexture);
            }
            if (terrainRotationMaterial != null)
            {
                Destroy(terrainRotationMaterial);
            }
            if (terrainRoadNormalizationMaterial != null)
            {
                Destroy(terrainRoadNormalizationMaterial);
            }
            DisposeArmyDesignerTextures();
            armyColorTextureCache.Dispose();
        }

        /// <summary>
        /// Saving on pause covers mobile platforms, which can end a paused app without calling
        /// OnApplicationQuit. A save can therefore run more than once while shutting down.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                SaveActiveMatch();
            }
        }

        private void OnApplicationQuit()
        {
            SaveActiveMatch();
        }

        /// <summary>
        /// Initializes the remote profile, then opens the commander setup popup when a name or
        /// birth date is still needed. It then refreshes credits and admin access and reports the
        /// player online. A failure in any step logs a warning and skips the remaining steps in the
        /// try block.
        /// </summary>
        private async void InitializePlayerProfile()
        {
            try
            {
                await playerProfileService.InitializeAsync();
                LoadLocalArmyColorScheme();
                if (playerProfileService.NeedsProfileSetup || playerProfileService.NeedsAgeSetup)
                {
                    rankingPlayerName = playerProfileService.DisplayName;
                    // Known values are zero-padded for the popup, so month 3 shows as "03"; a
                    // month or year of 0 shows an empty field.
                    commanderBirthMonth = playerProfileService.Profile.BirthMonth > 0 ? playerProfileService.Profile.BirthMonth.ToString("00") : string.Empty;
                    commanderBirthYear = playerProfileService.Profile.BirthYear > 0 ? playerProfileService.Profile.BirthYear.ToString("0000") : string.Empty;
                    commanderNamePopupOpen = true;
                    // The popup focuses the name field when a name is needed; when only the age is
                    // missing, it starts at the birth month.
                    focusRankingPlayerName = playerProfileService.NeedsProfileSetup;
                    commanderSetupField = focusRankingPlayerName ? CommanderSetupField.Name : CommanderSetupField.BirthMonth;
                }
                await RefreshKickstarterCredits();
                await RefreshAdminMenuAccess();
                ReportPlayerOnlineAfterRankingReady();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[PROFILE] Initialization failed: " + exception.Message);
            }
            // Set whether or not the try block succeeded, and before announcements are fetched.
            profileInitializationComplete = true;
            await RefreshAnnouncementsAsync();
        }

        /// <summary>
        /// The flag is cleared before any check, so the menu stays hidden on every early return and
        /// every failed request.
        /// </summary>
        private async Task RefreshAdminMenuAccess()
        {
            adminMenuAuthorized = false;
            // No remote lookup is needed in the editor or when hiding is off, since
            // AdminMenuVisible is already true there; without a player id there is nothing to look
            // up.
            if (Application.isEditor || !hideAdminMenuInBuild || string.IsNullOrWhiteSpace(playerProfileService?.PlayerId))
            {
                return;
            }

            string playerId = playerProfileService.PlayerId;
            try
            {
                AdminPlayerAccountStatusData status = await playerProfileService.GetAdminAccountStatusAsync(playerId);
                // The id is captured before awaiting and compared afterwards, so a status fetched
                // for a previous account is not applied after the signed-in player changed.
                if (playerProfileService.PlayerId == playerId)
                {
                    adminMenuAuthorized = status != null && status.IsSuperAdministrator;
                }
            }
            catch (Exception)
            {
                // Keep hidden until the account status can be verified.
            }
        }

        /// <summary>
        /// Resources.Load returns null for a missing asset, so any of these fields or dictionary
        /// entries may hold null. Materials are created only when their shader loads.
        /// </summary>
        private void LoadAssets()
        {
            menuBackdrop = Resources.Load<Texture2D>("game_menu_screen_v2");
            menuLandscapeBackdrop = Resources.Load<Texture2D>("game_menu_screen_landscape");
            developmentLinkTexture = Resources.Load<Texture2D>("UI/arcbattle-development");
            discordLinkTexture = Resources.Load<Texture2D>("UI/discord-link");
            kickstarterLinkTexture = Resources.Load<Texture2D>("UI/kickstarter-justlaunched");
            youtubeLinkTexture = Resources.Load<Texture2D>("UI/youtube-logo");
            arcBattleWebsiteTexture = Resources.Load<Texture2D>("UI/arcbattle-social");
            reportBugTexture = Resources.Load<Texture2D>("UI/report-a-bug");
            deleteAccountTexture = Resources.Load<Texture2D>("UI/delete-account");
            menuParticleTexture = MakeSoftParticleTexture();
            pvpPopupButtonTexture = LoadPixelUiTexture("UI/player-vs-player-button");
            arenaBackdrop = Resources.Load<Texture2D>("arena-fight-background");
            soundPopupChrome = Resources.Load<Texture2D>("UI/sound-popup-chrome");
            // Icons are keyed by sprite name; a later sprite with the same name overwrites an
            // earlier one.
            foreach (Sprite icon in Resources.LoadAll<Sprite>("UI/iconset-server-messages"))
            {
                announcementIcons[icon.name] = icon;
            }
            // Produces keys "hel1" to "helN" and "dom1" to "domN", where N is AllianceEmblemCount.
            for (int emblem = 1; emblem <= AllianceEmblemCount; emblem++)
            {
                string helionName = "hel" + emblem;
                string dominionName = "dom" + emblem;
                allianceEmblemTextures[helionName] = Resources.Load<Texture2D>("alliance-emblem/" + helionName);
                allianceEmblemTextures[dominionName] = Resources.Load<Texture2D>("alliance-emblem/" + dominionName);
            }
            helionCommanderProfiles1 = Resources.Load<Texture2D>("commander-profile/helion-commander-1-10");
            helionCommanderProfiles2 = Resources.Load<Texture2D>("commander-profile/helion-commander-11-20");
            dominionCommanderProfiles1 = Resources.Load<Texture2D>("commander-profile/dominion-commander-1-10");
            dominionCommanderProfiles2 = Resources.Load<Texture2D>("commander-profile/dominion-commander-11-20");
            vanguardCommanderProfiles = Resources.Load<Texture2D>("commander-profile/vanguard-commander-1-10");
            signalFramePanelChrome = LoadSignalFrameTexture("UI/signal-frame-panel");
            signalFramePopupChrome = LoadSignalFrameTexture("UI/signal-frame-popup");
            signalFrameRosterChrome = LoadSignalFrameTexture("UI/signal-frame-popup-roster");
            signalOfficerFrameChrome = LoadSignalFrameTexture("UI/officer-overview-frame");
            commanderMaleConcepts = LoadPixelUiTexture("StoryMode/commander-male-concepts");
            commanderFemaleConcepts = LoadPixelUiTexture("StoryMode/commander-female-concepts");
            enemyMaleConcepts = LoadPixelUiTexture("StoryMode/enemy-male-concepts");
            enemyFemaleConcepts = LoadPixelUiTexture("StoryMode/enemy-female-concepts");
            boardFactionAtlas = LoadPixelUiTexture("UI/board-faction-atlas");
            boardStatIcons = LoadPixelUiTexture("UI/board-stat-icons");
            boardActionIcons = LoadPixelUiTexture("UI/board-action-icons");
            // Two teams times seven types gives 14 keys such as "white-mech". The keys keep the
            // resource file spelling "artillary", so lookups must use that spelling.
            string[] teams = new string[] { "white", "black" };
            string[] types = new string[] { "mech", "tank", "scout", "artillary", "aircraft", "soldier", "hq" };
            foreach (string team in teams)
            {
                foreach (string type in types)
                {
                    unitTextures[team + "-" + type] = Resources.Load<Texture2D>("Units/" + team + "-" + type);
                }
            }
            Shader rotationShader = Resources.Load<Shader>("Shaders/TerrainRotation");
            if (rotationShader != null)
            {
                terrainRotationMaterial = new Material(rotationShader);
            }
            Shader roadNormalizationShader = Resources.Load<Shader>("Shaders/TerrainRoadNormalize");
            if (roadNormalizationShader != null)
            {
                terrainRoadNormalizationMaterial = new Material(roadNormalizationShader);
            }
            LoadTerrainTileCatalog();
            terrainTextures[TerrainType.Forest] = Resources.Load<Texture2D>("Terrain/forest");
            terrainTextures[TerrainType.Swamp] = Resources.Load<Texture2D>("Terrain/swamp");
            terrainTextures[TerrainType.Hill] = Resources.Load<Texture2D>("Terrain/hill");
            // The generic road texture uses road id 12. The loops then request each of the 16 road
            // and street ids once at startup without keeping the results here.
            terrainTextures[TerrainType.Road] = GetRoadTileTexture(12);
            for (int roadId = 0; roadId < 16; roadId++)
            {
                GetRoadTileTexture(roadId);
            }
            for (int roadId = 0; roadId < 16; roadId++)
            {
                GetCyberstreetTileTexture(roadId);
            }
            // Water terrain and storyWaterTexture load the same resource path.
            terrainTextures[TerrainType.Water] = LoadPixelUiTexture("Terrain/asterion-coolant-water");
            storyPlainTexture = LoadPixelUiTexture("Terrain/asterion-basalt-plain");
            storyWaterTexture = LoadPixelUiTexture("Terrain/asterion-coolant-water");
            storyIndustrialTexture = LoadPixelUiTexture("Terrain/asterion-industrial-floor");
            storyLandingTexture = LoadPixelUiTexture("Terrain/asterion-dominion-landing-zone");
            storyArcTexture = LoadPixelUiTexture("Terrain/asterion-arc-access");
            storyBridgeTexture = LoadPixelUiTexture("Terrain/asterion-evacuation-bridge");
            obstacleTextures[ObstacleType.Wall] = Resources.Load<Texture2D>("Obstacles/arena-wall");
            obstacleTextures[ObstacleType.EnergyCrate] = Resources.Load<Texture2D>("Obstacles/energy-crate");
            obstacleTextures[ObstacleType.ShieldBarrier] = Resources.Load<Texture2D>("Obstacles/shield-barrier");
            obstacleTextures[ObstacleType.FuelRack] = Resources.Load<Texture2D>("Obstacles/fuel-rack");
            obstacleTextures[ObstacleType.DamagedBus] = Resources.Load<Texture2D>("Obstacles/damaged-bus");
            obstacleTextures[ObstacleType.CrashedShuttle] = Resources.Load<Texture2D>("Obstacles/crashed-shuttle");
            obstacleTextures[ObstacleType.Gate] = Resources.Load<Texture2D>("Obstacles/arena-gate");
            obstacleTextures[ObstacleType.Transformer] = Resources.Load<Texture2D>("Obstacles/arena-transformer");
            obstacleTextures[ObstacleType.Container] = Resources.Load<Texture2D>("Obstacles/arena-container");
            shotClips[UnitType.Mech] = Resources.Load<AudioClip>("Audio/mechshot");
            shotClips[UnitType.Tank] = Resources.Load<AudioClip>("Audio/tankshot");
            shotClips[UnitType.Scout] = Resources.Load<AudioClip>("Audio/scoutshot");
            shotClips[UnitType.Artillery] = Resources.Load<AudioClip>("Audio/artilleryshot");
            // Aircraft, soldier and HQ units reuse the mech, scout and tank shot clips.
            shotClips[UnitType.Aircraft] = Resources.Load<AudioClip>("Audio/mechshot");
            shotClips[UnitType.Soldier] = Resources.Load<AudioClip>("Audio/scoutshot");
            shotClips[UnitType.HQ] = Resources.Load<AudioClip>("Audio/tankshot");
            AudioClip[] commandVoices = Resources.LoadAll<AudioClip>("CommandVoices");
            // Prefixes are matched case-insensitively; clips with neither prefix land in no voice
            // list.
            germanCommandVoiceClips = Array.FindAll(commandVoices, (AudioClip clip) => clip.name.StartsWith("DE-", StringComparison.OrdinalIgnoreCase));
            englishCommandVoiceClips = Array.FindAll(commandVoices, (AudioClip clip) => clip.name.StartsWith("EN-", StringComparison.OrdinalIgnoreCase));
            germanFemaleCommandVoiceClips = Array.FindAll(germanCommandVoiceClips, IsFemaleCommandVoice);
            // Every clip without the female marker counts as male, including clips whose names
            // carry no gender marker at all.
            germanMaleCommandVoiceClips = Array.FindAll(germanCommandVoiceClips, (AudioClip clip) => !IsFemaleCommandVoice(clip));
            englishFemaleCommandVoiceClips = Array.FindAll(englishCommandVoiceClips, IsFemaleCommandVoice);
            englishMaleCommandVoiceClips = Array.FindAll(englishCommandVoiceClips, (AudioClip clip) => !IsFemaleCommandVoice(clip));
        }

        /// <summary>
        /// Case-insensitive match anywhere in the name, so "EN-Female-Attack" also counts.
        /// </summary>
        private static bool IsFemaleCommandVoice(AudioClip clip)
        {
            return clip.name.IndexOf("-female-", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Point filtering keeps the scaled pixel art crisp, and clamping stops edge pixels from
        /// sampling the opposite side. The settings are set on the loaded asset itself.
        /// </summary>
        private static Texture2D LoadPixelUiTexture(string path)
        {
            Texture2D texture = Resources.Load<Texture2D>(path);
            if (texture == null)
            {
                return null;
            }
            // Decorative artwork must remain crisp.
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        private static Texture2D LoadSignalFrameTexture(string path)
        {
            Texture2D texture = Resources.Load<Texture2D>(path);
            if (texture == null)
            {
                return null;
            }
            // Bilinear filtering lets the frame art scale smoothly, unlike the point-filtered
            // pixel art, while clamping still keeps the edges from wrapping.
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }
    }
}
