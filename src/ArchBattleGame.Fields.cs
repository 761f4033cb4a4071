/*
 * Declares the instance state of the ArchBattleGame MonoBehaviour, and every member of this
 * partial class reads and writes it directly instead of passing it around. The fields fall into
 * groups: account and admin pages, the army color designer, chat, the battle model and missions,
 * texture and audio caches, per-side arena states, menu and ranking drafts, settings, the map and
 * story creators, and the support forms. Most text fields start empty, and most selection, click
 * and round trackers start at -1. Readonly fields fix which container or object is held, but its
 * contents can still change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Services.Authentication;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        private string accountManagementSearch = string.Empty;
        private string accountManagementMessage = string.Empty;
        /// <summary>
        /// Starts as an empty page object rather than null, so it can be read before any account
        /// data has been stored in it.
        /// </summary>
        private AdminPlayerAccountPageData accountManagementPage = new();
        /// <summary>
        /// Each side gets its own dash state object, so attacker and defender never share dash
        /// data. The same attacker/defender pairing repeats for the Lyra gate, Talia drone, Marcus
        /// reserve and arena AI states further down.
        /// </summary>
        private readonly ArenaDashState attackerDash = new();
        private readonly ArenaDashState defenderDash = new();
        /// <summary>
        /// Fixed length of seven, so valid indexes are 0 to 6, and every slot holds null until a
        /// texture is assigned.
        /// </summary>
        private readonly Texture2D[] arenaSupplyTextures = new Texture2D[7];
        private readonly ArmyColorTextureCache armyColorTextureCache = new();
        /// <summary>
        /// Begins from the scheme that CreateDefault returns, so the local scheme is never null at
        /// startup.
        /// </summary>
        private ArmyColorSchemeData localArmyColorScheme = ArmyColorSchemeData.CreateDefault();
        /// <summary>
        /// The hex text draft and the three HSV floats below start as independent defaults. Nothing
        /// here keeps them in sync.
        /// </summary>
        private string armyDesignerHexDraft = "#1976D2";
        private string armyDesignerMessage = string.Empty;
        private float armyDesignerHue = 0.58f;
        private float armyDesignerSaturation = 0.85f;
        private float armyDesignerValue = 0.82f;
        /// <summary>
        /// Starts at -1, which lies outside the 0 to 1 hue range used by Unity's HSV color helpers,
        /// so it cannot equal armyDesignerHue's starting value of 0.58.
        /// </summary>
        private float armyDesignerSvTextureHue = -1f;
        private readonly ArcBattleChatService chatService = new();
        /// <summary>
        /// Each entry pairs a screen rectangle with the action stored for it. The list instance is
        /// fixed, but its entries can be cleared and refilled.
        /// </summary>
        private readonly List<(Rect, Action)> chatActions = new();
        private ChatFeed chatFeed = new();
        /// <summary>
        /// Starts true, while the draft, recipient and status strings below start empty.
        /// </summary>
        private bool chatAtBottom = true;
        private string chatDraft = string.Empty;
        private string chatRecipientInput = string.Empty;
        private string chatStatus = string.Empty;
        private readonly ArchBattleModel model = new();
        private readonly ChapterOneMission chapterOneMission = new();
        private readonly GenericMissionRuntime genericMission = new();
        /// <summary>
        /// A string key with no comparer given uses the default string equality, which is
        /// case-sensitive. For example, "Tank" and "tank" would be two separate entries.
        /// </summary>
        private readonly Dictionary<string, Texture2D> unitTextures = new();
        /// <summary>
        /// Ordinal comparison matches keys by exact character codes, independent of culture and
        /// case.
        /// </summary>
        private readonly Dictionary<string, Sprite> announcementIcons = new(StringComparer.Ordinal);
        private readonly Dictionary<ObstacleType, Texture2D> obstacleTextures = new();
        private readonly Dictionary<TerrainType, Texture2D> terrainTextures = new();
        /// <summary>
        /// This cache and the rotated and normalized road caches below use OrdinalIgnoreCase. For
        /// example, "Grass" and "grass" resolve to the same texture entry.
        /// </summary>
        private readonly Dictionary<string, Texture2D> terrainTileTextures = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Texture2D> rotatedTerrainTileTextures = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Texture2D> normalizedRoadTileTextures = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<TerrainTileOption> terrainTileOptions = new();
        /// <summary>
        /// The road and cyberstreet tile caches are keyed by int rather than by name.
        /// </summary>
        private readonly Dictionary<int, Texture2D> roadTileTextures = new();
        private readonly Dictionary<int, Texture2D> cyberstreetTileTextures = new();
        private readonly Dictionary<UnitType, AudioClip> shotClips = new();
        private readonly List<Bullet> bullets = new();
        private readonly List<ImpactEffect> impactEffects = new();
        private readonly List<Obstacle> obstacles = new();
        private readonly ArenaTouchController arenaTouch = new();

        /// <summary>
        /// Defaults to a match against the computer. The online player names and join code below
        /// start empty.
        /// </summary>
        private bool versusComputer = true;
        private string onlinePlayerOneName = string.Empty;
        private string onlinePlayerTwoName = string.Empty;
        private string onlineJoinCodeInput = string.Empty;
        private string rankingSearch = string.Empty;
        private string rankingPlayerName = string.Empty;
        private string commanderNameError = string.Empty;
        private string commanderBirthMonth = string.Empty;
        private string commanderBirthYear = string.Empty;
        private string pendingRankingPlayerName = string.Empty;
        private readonly List<string> playerPrestigeTitleDraft = new();
        private string profileCommanderDraft = string.Empty;
        private string profileBioDraft = string.Empty;
        private readonly List<string> profileTagsDraft = new();
        private string playerProfileMessage = string.Empty;
        private string rewardAdministrationSearch = string.Empty;
        private string rewardAdministrationMessage = string.Empty;
        private readonly List<string> kickstarterCreditNames = new();
        private string creditsAdministrationDraft = string.Empty;
        private string creditsAdministrationMessage = string.Empty;
        private string rankedFallbackMatchId = string.Empty;
        private string quickMatchBotOpponentName = string.Empty;
        /// <summary>
        /// Uses ordinal comparison. Adding a match id that is already present leaves the set
        /// unchanged, and HashSet.Add returns false in that case.
        /// </summary>
        private readonly HashSet<string> reportedMatchIds = new(StringComparer.Ordinal);
        private string rankingError = string.Empty;
        private string rankingNotice = string.Empty;
        private readonly AllianceDataSource allianceDataSource = new();
        /// <summary>
        /// Array.Empty gives a shared zero-length array, so the history and member lists have Count
        /// 0 rather than null before any data is assigned.
        /// </summary>
        private IReadOnlyList<AllianceRankingEntryData> allianceHistory = Array.Empty<AllianceRankingEntryData>();
        private string allianceHistoryError = string.Empty;
        private readonly Dictionary<string, Texture2D> allianceEmblemTextures = new(StringComparer.Ordinal);
        private IReadOnlyList<AllianceMemberData> allianceDetailMembers = Array.Empty<AllianceMemberData>();
        private string allianceSearch = string.Empty;
        private string allianceCreateName = string.Empty;
        private string allianceCreateTag = string.Empty;
        private string allianceCreateDescription = string.Empty;
        private string allianceCreateMessageToAll = string.Empty;
        private string allianceDescriptionDraft = string.Empty;
        private string allianceMessageToAllDraft = string.Empty;
        /// <summary>
        /// Starts at -1, which no zero-based index can hold. The bot limit next to it starts at 3.
        /// </summary>
        private int allianceCreateFaction = -1;
        private int allianceMaxBots = 3;
        private string allianceDetailsError = string.Empty;
        private string allianceError = string.Empty;
        private bool musicOn = true;
        private bool sfxOn = true;
        private bool speechOn = true;
        /// <summary>
        /// Music starts at 0.32 and effects at 1, and all three audio toggles above start on.
        /// </summary>
        private float musicVolume = 0.32f;
        private float sfxVolume = 1f;
        private int previewStoryCommander = -1;
        private int previewEnemyCommander = -1;
        private bool arenaOn = true;
        private bool onlineArenaCombat = true;
        /// <summary>
        /// The random map size starts at 11.
        /// </summary>
        private int randomMapSize = 11;
        /// <summary>
        /// Both officer selection arrays have eight entries, all false at creation.
        /// </summary>
        private readonly bool[] allianceOfficerSelection = new bool[8];
        private readonly bool[] dominionOfficerSelection = new bool[8];
        /// <summary>
        /// Arena speed starts at 2, and difficulty starts at Medium.
        /// </summary>
        private int arenaSpeed = 2;
        private AiDifficulty aiDifficulty = AiDifficulty.Medium;
        private int tacticalDropAnimationRound = -1;
        private string status = "";
        /// <summary>
        /// Starts at -1f, below any non-negative time value, with tacticalDropAnimationRound also
        /// starting at -1.
        /// </summary>
        private float aiMoveAt = -1f;
        /// <summary>
        /// All six voice clip arrays start as the shared empty array, so their Length is 0 and not
        /// null until clips are assigned.
        /// </summary>
        private AudioClip[] germanCommandVoiceClips = Array.Empty<AudioClip>();
        private AudioClip[] englishCommandVoiceClips = Array.Empty<AudioClip>();
        private AudioClip[] germanFemaleCommandVoiceClips = Array.Empty<AudioClip>();
        private AudioClip[] germanMaleCommandVoiceClips = Array.Empty<AudioClip>();
        private AudioClip[] englishFemaleCommandVoiceClips = Array.Empty<AudioClip>();
        private AudioClip[] englishMaleCommandVoiceClips = Array.Empty<AudioClip>();
        /// <summary>
        /// Keyed by UnitState using that type's default equality.
        /// </summary>
        private readonly Dictionary<UnitState, AudioClip> commandVoiceByUnit = new();
        /// <summary>
        /// Starts at -1, and the voice language starts as English.
        /// </summary>
        private int commandVoiceRound = -1;
        private GameLanguage commandVoiceLanguage = GameLanguage.English;
        private readonly ArenaLyraGateState attackerLyraGate = new();
        private readonly ArenaLyraGateState defenderLyraGate = new();
        private readonly ArenaTaliaDroneState attackerTaliaDrones = new();
        private readonly ArenaTaliaDroneState defenderTaliaDrones = new();
        private readonly ArenaMarcusReserveState attackerMarcusReserve = new();
        private readonly ArenaMarcusReserveState defenderMarcusReserve = new();
        private readonly ArenaAiState attackerArenaAi = new();
        private readonly ArenaAiState defenderArenaAi = new();
        private float guiScale = 1f;
        private string boardStatusScrollContent = string.Empty;
        /// <summary>
        /// The story zoom level starts at 4, and the map creator zoom below starts at 1.
        /// </summary>
        private int storyZoomLevel = 4;
        private string mapCreatorTerrainTile = string.Empty;
        private SpecialTileType mapCreatorSpecial = SpecialTileType.LandingZone;
        private string mapCreatorOfficerId = string.Empty;
        private string mapCreatorName = "Custom Map";
        private string mapCreatorMessage = string.Empty;
        /// <summary>
        /// Starts at -1, so no real cell index can match it initially.
        /// </summary>
        private int mapCreatorLastPaintedCell = -1;
        private float mapCreatorZoom = 1f;
        private string missionResultCommunication = string.Empty;
        private int creatorTextSelectionAnchor = -1;
        private int creatorObjectiveSelection = -1;
        private bool creatorStoryEditorChapter = true;
        private bool creatorStoryEditorGerman = true;
        private readonly List<MissionDefinition> creatorLibrary = new();
        private int creatorLibrarySelection = -1;
        private int creatorCharacterSelection = -1;
        /// <summary>
        /// The time and the index of the last creator click both start at -1.
        /// </summary>
        private float creatorLastClickAt = -1f;
        private int creatorLastClickIndex = -1;
        private string pendingOfficerStatus = string.Empty;
        private readonly List<CharacterProfileData> characterProfiles = new();
        private readonly Dictionary<string, Texture2D> characterPortraits = new();
        private string adminCharacterImagePath = string.Empty;
        private string adminCharacterMessage = string.Empty;
        private int adminCharacterTextSelectionAnchor = -1;
        private string adminStoryGerman = string.Empty;
        private string adminStoryEnglishText = string.Empty;
        private string adminStoryMessage = string.Empty;
        private int adminStoryTextSelectionAnchor = -1;
        private string adminMonthlyMessage = string.Empty;
        private string botAdministrationMessage = string.Empty;
        /// <summary>
        /// The bot administration inputs are stored as text, not numbers, so any typed value can be
        /// held here, including text that is not a number. The defaults are count "60", matches
        /// "12", skill "1" to "100", distribution "Normal" and both faction weights "0.5". The
        /// rating ceiling starts empty.
        /// </summary>
        private string botAdminCount = "60";
        private string botAdminMatches = "12";
        private string botAdminMinSkill = "1";
        private string botAdminMaxSkill = "100";
        private string botAdminSkillDistribution = "Normal";
        private string botAdminHelionWeight = "0.5";
        private string botAdminDominionWeight = "0.5";
        private string botAdminRatingCeiling = string.Empty;
        private string botAdministrationSearch = string.Empty;
        private string botAdministrationRenameDraft = string.Empty;
        private string botAdministrationRenameMessage = string.Empty;
        private readonly List<ArcBattleAnnouncement> adminAnnouncements = new();
        /// <summary>
        /// A Queue returns announcements in the order they were enqueued. The shown id set next to
        /// it matches ids ordinally, so an id is only recorded once.
        /// </summary>
        private readonly Queue<ArcBattleAnnouncement> pendingAnnouncements = new();
        private readonly HashSet<string> shownAnnouncementIds = new(StringComparer.Ordinal);
        private string adminAnnouncementStart = string.Empty;
        private string adminAnnouncementEnd = string.Empty;
        private string adminAnnouncementMessage = string.Empty;
        /// <summary>
        /// The selection anchor, last visible cursor and last visible message length all start at
        /// -1.
        /// </summary>
        private int announcementAdministrationSelectionAnchor = -1;
        private int announcementAdministrationLastVisibleCursor = -1;
        private int announcementAdministrationLastVisibleMessageLength = -1;
        private string bugReportPlayerName = string.Empty;
        private string bugReportEmail = string.Empty;
        /// <summary>
        /// The category starts as "Gameplay", and all other bug report inputs start empty.
        /// </summary>
        private string bugReportCategory = "Gameplay";
        private string bugReportSubject = string.Empty;
        private string bugReportDescription = string.Empty;
        private string bugReportSteps = string.Empty;
        private string bugReportExpected = string.Empty;
        private string bugReportActual = string.Empty;
        private string bugReportMessage = string.Empty;
        private string submittedBugReportReference = string.Empty;
        private readonly List<ArcBattleBugReport> adminBugReports = new();
        private string adminBugReportMessage = string.Empty;
        private string onlineMessagingWebhook = string.Empty;
        /// <summary>
        /// The German and English templates both contain the literal token {player} and a non-ASCII
        /// dash. Text handling for them has to keep Unicode intact.
        /// </summary>
        private string onlineMessagingTemplateGerman = "Kommandant {player} ist jetzt online – fordere ihn heraus!";
        private string onlineMessagingTemplateEnglish = "Commander {player} is online now – challenge them!";
        private string onlineMessagingMessage = string.Empty;
        /// <summary>
        /// The German and English system message texts are stored separately, with a shared status
        /// string.
        /// </summary>
        private string globalSystemMessageGerman = string.Empty;
        private string globalSystemMessageEnglish = string.Empty;
        private string globalSystemMessageStatus = string.Empty;

    }
}
