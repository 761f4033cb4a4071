/*
 * Shared declarations and two runtime behaviours for the game. The file holds enums,
 * string-constant sets, a match-response model and a bot-administration service contract.
 * SafeAreaCanvas builds or reuses one persistent overlay canvas and keeps a child RectTransform
 * anchored to Screen.safeArea. StoryEnemyCatalog looks up story enemies by integer index and
 * stores the active one in PlayerPrefs. UnitSpriteAnimator moves only a child sprite transform
 * each LateUpdate, combining an idle sine wave with recoil and hit-shake timers that PlayFire and
 * PlayHit start. ApplyProfile and ApplyUnitIdentity copy per-type parameters and per-unit hashed
 * variation into the fields that LateUpdate reads.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace ArchBattle
{
    public enum AllianceFaction { HelionConfederation, DominionVeyra }

    public enum AllianceMemberRole { Leader, Officer, Member }

    public enum AllianceRecruitmentStatus { Open, Application, Closed }

    /// <summary>
    /// Four of the five calls return the full BotAdministrationData, so a caller can replace its
    /// whole view with the result of any read or change. The simulation call returns its own result
    /// type instead.
    /// </summary>
    public interface IArcBattleBotAdministrationService
    {
        Task<BotAdministrationData> GetAsync();
        Task<BotAdministrationData> UpdateConfigurationAsync(BotAdministrationConfiguration configuration);
        Task<BotAdministrationData> SetActiveAsync(string botId, bool active);
        Task<BotAdministrationData> RenameAsync(string botId, bool active, string displayName);
        Task<BotSimulationResult> RunSimulationAsync();
    }

    /// <summary>
    /// None is the first member, so default(BoostType) and an uninitialised BoostType field are
    /// None.
    /// </summary>
    public enum BoostType { None, Attack, Defence, Speed }

    /// <summary>
    /// These are plain string constants rather than an enum, so a value only matches under ordinary
    /// string comparison if it has exactly this spelling and case.
    /// </summary>
    public static class ArcBattleAnnouncementTypes
    {
        public const string News = "News";
        public const string Important = "Important";
        public const string Maintenance = "Maintenance";
    }

    public static class ArcBattleBugReportStatuses
    {
        public const string New = "New";
        public const string InProgress = "InProgress";
        public const string Resolved = "Resolved";
    }

    /// <summary>
    /// German is the first member, so default(GameLanguage) is German. StoryEnemyCatalog also
    /// treats every non-English value as German.
    /// </summary>
    public enum GameLanguage
    {
        German,
        English
    }

    public enum AwardCategory
    {
        Ranking,
        Combat,
        Alliance,
        Special
    }

    /// <summary>
    /// OldPlayerScore and NewPlayerScore are nullable, so a missing score stays different from a
    /// score of zero. The other value properties default to zero or false when absent.
    /// </summary>
    public sealed class ArcBattleFallbackMatchResponse
    {
        public string Status { get; set; }
        public string MatchId { get; set; }
        public string OpponentName { get; set; }
        public long OpponentRating { get; set; }
        public bool Processed { get; set; }
        public long? OldPlayerScore { get; set; }
        public long? NewPlayerScore { get; set; }
    }

    /// <summary>
    /// Unity adds these three components when SafeAreaCanvas is added and blocks their removal, so
    /// CreateOrFind can rely on GetComponent finding them.
    /// </summary>
    [RequireComponent(typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster))]
    public sealed class SafeAreaCanvas : MonoBehaviour
    {
        /// <summary>
        /// Parent UI under this rect rather than under the canvas root so that it stays inside the
        /// safe area. It is null until Awake has run.
        /// </summary>
        public RectTransform Content { get; private set; }

        /// <summary>
        /// Holds the Screen.safeArea last applied, so Update can detect changes by comparing rects.
        /// </summary>
        private Rect lastSafeArea;

        /// <summary>
        /// Returns whatever instance FindAnyObjectByType finds first, so repeated calls share one
        /// canvas. Otherwise it builds a new one. The new GameObject is active, so Unity runs Awake
        /// during construction, and Content already exists when this method returns.
        /// </summary>
        public static SafeAreaCanvas CreateOrFind()
        {
            var existing = FindAnyObjectByType<SafeAreaCanvas>();
            if (existing != null) return existing;

            var go = new GameObject("ArchBattle UI", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(SafeAreaCanvas));
            // Only the newly built canvas is kept across scene loads, so later calls in other
            // scenes find it instead of creating a second one.
            DontDestroyOnLoad(go);

            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Among screen-space overlay canvases, those with a lower sorting order draw beneath
            // this one.
            canvas.sortingOrder = 50;

            var scaler = go.GetComponent<CanvasScaler>();
            // With ScaleWithScreenSize and a match of 0.5, Unity blends the width and height
            // ratios logarithmically. For example, at 1920x1080 both ratios are 1.5, giving a
            // scale of 1.5. At 2560x1080 the ratios are 2 and 1.5, giving a scale of sqrt(2*1.5),
            // about 1.73.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            return go.GetComponent<SafeAreaCanvas>();
        }

        private void Awake()
        {
            // Makes the method a no-op if Content has already been assigned, so at most one Safe
            // Area child is created by this path.
            if (Content != null) return;

            var safeArea = new GameObject("Safe Area", typeof(RectTransform));
            // Passing false keeps the child's local values instead of preserving its world pose.
            // The rect therefore starts relative to the canvas, not offset by wherever it was
            // created.
            safeArea.transform.SetParent(transform, false);
            Content = safeArea.GetComponent<RectTransform>();
            ApplySafeArea();
        }

        private void Update()
        {
            // Polled every frame because no event reports safe-area changes. Rotation or
            // notch-related changes trigger a reapply on the next frame.
            if (Screen.safeArea != lastSafeArea) ApplySafeArea();
        }

        /// <summary>
        /// Converts the pixel safe area into normalized anchors. For example, on a 2400x1080 screen
        /// with a safe area at x=100, width 2200 and full height, anchorMin becomes (0.0417, 0) and
        /// anchorMax becomes (0.9583, 1).
        /// </summary>
        private void ApplySafeArea()
        {
            lastSafeArea = Screen.safeArea;
            var min = lastSafeArea.position;
            var max = lastSafeArea.position + lastSafeArea.size;
            min.x /= Screen.width;
            min.y /= Screen.height;
            max.x /= Screen.width;
            max.y /= Screen.height;
            Content.anchorMin = min;
            Content.anchorMax = max;
            // Zeroing both offsets makes the rect fill exactly the anchored region. Without this,
            // a new RectTransform would keep its default size around the anchors instead of
            // stretching to them.
            Content.offsetMin = Content.offsetMax = Vector2.zero;
        }
    }

    /// <summary>
    /// Enemy identity is the integer index 0 to 5. Each array below is indexed by these constants,
    /// so all arrays must keep Count entries in the same order.
    /// </summary>
    public static class StoryEnemyCatalog
    {
        public const int CassianVeyr = 0;
        public const int KaelDraven = 1;
        public const int VarekThorne = 2;
        public const int NyxVar = 3;
        public const int SeleneKrynn = 4;
        public const int MaraVex = 5;
        public const int Count = 6;
        public const string ActiveEnemyPrefKey = "ArchBattle.StoryEnemyCommander";

        /// <summary>
        /// Returned by Name(index) and by Name(index, language) for every non-English language.
        /// </summary>
        static readonly string[] Names =
        {
            "Cassian Veyr",
            "Kael Draven",
            "Varek Thorne",
            "Nyx Var",
            "Selene Krynn",
            "Mara Vex"
        };

        /// <summary>
        /// Used only when GameLanguage.English is requested. It must stay the same length and order
        /// as Names.
        /// </summary>
        static readonly string[] EnglishNames =
        {
            "Cassian Veyr",
            "Kael Draven",
            "Varek Thorne",
            "Nyx Var",
            "Selene Krynn",
            "Mara Vex"
        };

        /// <summary>
        /// Each profile contains Unity rich-text tags (size, b, i), so it must go into a text
        /// component with rich text enabled.
        /// </summary>
        static readonly string[] GermanProfiles =
        {
            "<size=28><b>Cassian Veyr</b></size>\n\n<b>Geschlecht:</b> männlich\n<b>Spezialgebiet:</b> Oberbefehl und Arc-Technologie\n\nVeyr führt das Dominion mit kontrollierter Härte. Für ihn sind Kolonien, Flotten und selbst seine eigenen Offiziere nur Elemente eines größeren Systems. Sein eigentliches Ziel ist nicht territoriale Eroberung, sondern die vollständige Kontrolle über das Arc-Netz und die darin verborgenen Kriegsmaschinen.\n\nEr meidet unnötige Risiken, bis ein Arc-Knoten in Reichweite ist. Dann setzt er sämtliche verfügbaren Kräfte ohne Rücksicht auf Verluste ein.\n\n<i>„Wer das Netz kontrolliert, braucht keine Grenzen mehr.“</i>",

            "<size=28><b>Kael Draven</b></size>\n\n<b>Geschlecht:</b> männlich\n<b>Spezialgebiet:</b> Blitzkrieg und schwere Offensive\n\nDraven setzt auf Geschwindigkeit, Schockwirkung und mechanisierte Durchbrüche. Landungsschiffe bringen seine Verbände hinter Verteidigungslinien, während schwere Panzer jede geordnete Gegenwehr zerschlagen.\n\nEr betrachtet Zögern als Schwäche und einen Rückzug nur dann als sinnvoll, wenn das eigentliche Operationsziel bereits erreicht wurde.\n\n<i>„Eine Front ist keine Mauer. Sie ist eine Tür, die noch niemand hart genug getroffen hat.“</i>",

            "<size=28><b>Varek Thorne</b></size>\n\n<b>Geschlecht:</b> männlich\n<b>Spezialgebiet:</b> Belagerung, Artillerie und Vernichtung\n\nThorne führt langwierige Belagerungen mit beinahe mathematischer Geduld. Er isoliert Ziele, zerstört Versorgung und Kommunikation und lässt konzentrierte Artillerie jeden Widerstand Abschnitt für Abschnitt auslöschen.\n\nWo Draven schnell siegen will, sorgt Thorne dafür, dass nach dem Sieg nichts mehr zurückschlagen kann.\n\n<i>„Jede Festung besitzt einen Zeitpunkt, an dem sie bereits gefallen ist. Die Besatzung weiß es nur noch nicht.“</i>",

            "<size=28><b>Nyx Var</b></size>\n\n<b>Geschlecht:</b> weiblich\n<b>Spezialgebiet:</b> Täuschung und elektronische Kriegsführung\n\nNyx Var bekämpft zuerst die Wahrnehmung des Gegners. Sie erzeugt falsche Signale, manipuliert Befehle und verwandelt sichere Versorgungswege in Fallen. Ihre tatsächlichen Verbände greifen erst an, wenn der Feind seinen eigenen Daten nicht mehr vertraut.\n\nSie gewinnt Schlachten, indem sie Entscheidungen vergiftet, lange bevor der erste Schuss fällt.\n\n<i>„Die wirksamste Lüge ist die, für die der Gegner selbst Beweise findet.“</i>",

            "<size=28><b>Selene Krynn</b></size>\n\n<b>Geschlecht:</b> weiblich\n<b>Spezialgebiet:</b> Jägerverbände und schnelle Angriffe\n\nKrynn kommandiert schnelle Raumjäger, Abfangverbände und atmosphärische Angriffsstaffeln. Sie vermeidet feste Fronten, trifft Nachschub, Aufklärung und Luftabwehr und verschwindet, bevor schwere Einheiten reagieren können.\n\nIhre Piloten handeln in kleinen Rudeln und wechseln Ziele noch während des Angriffs.\n\n<i>„Geschwindigkeit ist keine Flucht. Geschwindigkeit bestimmt, wer überhaupt kämpfen darf.“</i>",

            "<size=28><b>Mara Vex</b></size>\n\n<b>Geschlecht:</b> weiblich\n<b>Spezialgebiet:</b> Cyberkrieg, Drohnen und Systemübernahme\n\nVex führt Schwärme autonomer Drohnen und spezialisierte Einheiten zur Übernahme gegnerischer Systeme. Sie kapert Sensoren, Geschütze und Produktionsanlagen und zwingt dem Gegner seine eigene Infrastruktur als Waffe entgegen.\n\nFür sie ist eine Maschine nicht feindlich oder verbündet. Sie gehört nur demjenigen, der zuletzt ihren Code beherrscht.\n\n<i>„Du besitzt dein System nur so lange, bis ich antworte.“</i>"
        };

        static readonly string[] EnglishProfiles =
        {
            "<size=28><b>Cassian Veyr</b></size>\n\n<b>Gender:</b> male\n<b>Specialty:</b> supreme command and Arc technology\n\nVeyr leads the Dominion with controlled severity. To him, colonies, fleets, and even his own officers are merely elements of a greater system. His true objective is not territorial conquest, but complete control of the Arc Network and the war machines hidden within it.\n\nHe avoids needless risks until an Arc node is within reach. Then he commits every available force regardless of losses.\n\n<i>“Whoever controls the network no longer needs borders.”</i>",

            "<size=28><b>Kael Draven</b></size>\n\n<b>Gender:</b> male\n<b>Specialty:</b> blitzkrieg and heavy offensives\n\nDraven relies on speed, shock, and mechanized breakthroughs. Landing craft deploy his forces behind defensive lines while heavy armor shatters any organized response.\n\nHe considers hesitation a weakness and retreat worthwhile only when the true operational objective has already been achieved.\n\n<i>“A front is not a wall. It is a door no one has struck hard enough.”</i>",

            "<size=28><b>Varek Thorne</b></size>\n\n<b>Gender:</b> male\n<b>Specialty:</b> siege warfare, artillery, and annihilation\n\nThorne conducts prolonged sieges with almost mathematical patience. He isolates targets, destroys supply and communications, and lets concentrated artillery erase resistance sector by sector.\n\nWhere Draven seeks a swift victory, Thorne ensures that nothing remains capable of striking back.\n\n<i>“Every fortress has a moment when it has already fallen. Its garrison simply does not know it yet.”</i>",

            "<size=28><b>Nyx Var</b></size>\n\n<b>Gender:</b> female\n<b>Specialty:</b> deception and electronic warfare\n\nNyx Var attacks the enemy's perception first. She creates false signals, manipulates orders, and turns secure supply routes into traps. Her real forces strike only after the enemy can no longer trust its own data.\n\nShe wins battles by poisoning decisions long before the first shot is fired.\n\n<i>“The most effective lie is the one for which the enemy finds its own evidence.”</i>",

            "<size=28><b>Selene Krynn</b></size>\n\n<b>Gender:</b> female\n<b>Specialty:</b> fighter wings and rapid attacks\n\nKrynn commands fast starfighters, interceptor groups, and atmospheric strike squadrons. She avoids fixed fronts, strikes logistics, reconnaissance, and air defenses, and disappears before heavy units can respond.\n\nHer pilots operate in small packs and change targets in the middle of an attack.\n\n<i>“Speed is not escape. Speed decides who is allowed to fight at all.”</i>",

            "<size=28><b>Mara Vex</b></size>\n\n<b>Gender:</b> female\n<b>Specialty:</b> cyberwarfare, drones, and system takeover\n\nVex commands autonomous drone swarms and specialist units that seize enemy systems. She captures sensors, weapons, and production facilities, turning the enemy's own infrastructure against them.\n\nTo her, a machine is neither hostile nor allied. It belongs only to whoever last mastered its code.\n\n<i>“You own your system only until I answer.”</i>"
        };

        /// <summary>
        /// An out-of-range index yields an empty string rather than an exception.
        /// </summary>
        public static string Name(int index)
        {
            return IsValid(index) ? Names[index] : string.Empty;
        }

        public static string Name(int index, GameLanguage language)
        {
            if (!IsValid(index)) return string.Empty;
            // Any language value other than English falls through to Names.
            return language == GameLanguage.English ? EnglishNames[index] : Names[index];
        }

        public static string Profile(int index, GameLanguage language)
        {
            if (!IsValid(index)) return string.Empty;
            // Any language value other than English gets the German profile.
            return language == GameLanguage.English ? EnglishProfiles[index] : GermanProfiles[index];
        }

        /// <summary>
        /// This is a pure range check on indices 0 to 2 and does not use IsValid. Any other value,
        /// including -1 or 6, counts as not male.
        /// </summary>
        public static bool IsMale(int index) => index >= CassianVeyr && index <= VarekThorne;

        /// <summary>
        /// Gives the slot within a three-entry portrait sheet. For example, index 4 gives 4 % 3 =
        /// 1, the second slot of the sheet chosen by PortraitResourcePath for indices 3 to 5. An
        /// invalid index gives 0.
        /// </summary>
        public static int SheetIndex(int index) => IsValid(index) ? index % 3 : 0;

        /// <summary>
        /// Indices 0 to 2 select the first sheet. Every other value, valid or not, selects the
        /// second sheet, and SheetIndex picks the slot within it.
        /// </summary>
        public static string PortraitResourcePath(int index)
        {
            return IsMale(index)
                ? "StoryMode/enemy-male-concepts"
                : "StoryMode/enemy-female-concepts";
        }

        /// <summary>
        /// Read from PlayerPrefs on every access. Returns -1 when no enemy has ever been stored,
        /// which is the same sentinel that ChapterOpponent uses.
        /// </summary>
        public static int ActiveEnemy => PlayerPrefs.GetInt(ActiveEnemyPrefKey, -1);

        public static void SetActiveEnemy(int index)
        {
            // Invalid indices, including the -1 returned by ChapterOpponent, are ignored, so the
            // stored value always stays in range or unset.
            if (!IsValid(index)) return;
            PlayerPrefs.SetInt(ActiveEnemyPrefKey, index);
            // Save writes the preference to disk right away instead of waiting for the application
            // to quit.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Maps chapters 1 to 6 onto enemy indices 1, 3, 2, 4, 5 and 0, so each enemy appears in
        /// exactly one chapter. Any other chapter, including 0, returns -1.
        /// </summary>
        public static int ChapterOpponent(int chapter)
        {
            return chapter switch
            {
                1 => KaelDraven,
                2 => NyxVar,
                3 => VarekThorne,
                4 => SeleneKrynn,
                5 => MaraVex,
                6 => CassianVeyr,
                _ => -1
            };
        }

        static bool IsValid(int index) => index >= 0 && index < Count;
    }

    /// <summary>
    /// An asset created from the editor's Create menu. The Min attributes limit values entered in
    /// the Inspector only and do not constrain values assigned from code.
    /// </summary>
    [CreateAssetMenu(menuName = "ArchBattle/Unit Data", fileName = "UnitData")]
    public sealed class UnitData : ScriptableObject
    {
        public UnitType UnitType;
        public string DisplayName;
        [Min(1)] public int MaxHP = 3;
        [Min(0)] public int MovementRange = 1;
        [Min(0)] public int Attack = 1;
        [Min(0)] public int Defense = 1;
        [Min(0)] public int AttackRange = 1;

        [Header("Presentation (replaceable without gameplay changes)")]
        public GameObject BoardPrefab;
        public GameObject ArenaPrefab;
        public Sprite Player1Sprite;
        public Sprite Player2Sprite;
        public Sprite Icon;
        public RuntimeAnimatorController AnimatorController;
        public GameObject ProjectilePrefab;
        public GameObject HitEffectPrefab;
        public GameObject DestroyedEffectPrefab;
        public AudioClip AttackAudio;
        public AudioClip HitAudio;
        public AudioClip DestroyedAudio;

        [Header("Arena")]
        [Min(0)] public float ArenaMovementSpeed = 1.5f;
        [Min(0.01f)] public float ArenaFireRate = 0.3f;
        [Min(0)] public float ProjectileSpeed = 350f;
        [Min(0)] public float ProjectileDamage = 1f;
    }
    /// <summary>
    /// An immutable bundle with one value per tunable field of UnitSpriteAnimator. ApplyProfile
    /// copies each value across.
    /// </summary>
    public readonly struct UnitAnimationParameters
    {
        public readonly float IdleAmount;
        public readonly float IdleSpeed;
        public readonly float IdleOffset;
        public readonly float FireRecoil;
        public readonly float FireDuration;
        public readonly float HitShake;
        public readonly float HitDuration;
        public readonly float HitFrequency;
        public readonly float HitFlashDuration;
        public readonly Color HitFlashColor;

        public UnitAnimationParameters(
            float idleAmount, float idleSpeed, float idleOffset,
            float fireRecoil, float fireDuration,
            float hitShake, float hitDuration, float hitFrequency,
            float hitFlashDuration, Color hitFlashColor)
        {
            IdleAmount = idleAmount;
            IdleSpeed = idleSpeed;
            IdleOffset = idleOffset;
            FireRecoil = fireRecoil;
            FireDuration = fireDuration;
            HitShake = hitShake;
            HitDuration = hitDuration;
            HitFrequency = hitFrequency;
            HitFlashDuration = hitFlashDuration;
            HitFlashColor = hitFlashColor;
        }
    }

    /// <summary>
    /// Multipliers near 1 plus a phase in cycles. LateUpdate multiplies these into idle speed,
    /// offset and rotation, and adds the phase to the idle wave.
    /// </summary>
    public readonly struct UnitAnimationVariation
    {
        public readonly float IdleSpeedMultiplier;
        public readonly float IdleOffsetMultiplier;
        public readonly float IdleRotationMultiplier;
        public readonly float IdlePhase;

        public UnitAnimationVariation(
            float idleSpeedMultiplier,
            float idleOffsetMultiplier,
            float idleRotationMultiplier,
            float idlePhase)
        {
            IdleSpeedMultiplier = idleSpeedMultiplier;
            IdleOffsetMultiplier = idleOffsetMultiplier;
            IdleRotationMultiplier = idleRotationMultiplier;
            IdlePhase = idlePhase;
        }

        /// <summary>
        /// Multipliers of 1 and a phase of 0 leave the idle motion exactly as the fields define it.
        /// Unit ids of 0 or less use this value.
        /// </summary>
        public static readonly UnitAnimationVariation Neutral = new UnitAnimationVariation(1f, 1f, 1f, 0f);
    }

    /// <summary>
    /// Procedural sprite animator. Animates only a child visual transform and optional
    /// color flash, while architecture components own gameplay/network position.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ArchBattle/Unit Sprite Animator")]
    public sealed class UnitSpriteAnimator : MonoBehaviour
    {
        /// <summary>
        /// These defaults initialise the serialized fields and also make up the Default profile. A
        /// fresh component therefore matches ParametersFor(UnitAnimationProfile.Default).
        /// </summary>
        public const float DefaultIdleAmount = 0.6f;
        public const float DefaultIdleSpeed = 1.4f;
        public const float DefaultIdleOffset = 0.0036f;
        public const float DefaultFireRecoil = 0.08f;
        public const float DefaultFireDuration = 0.12f;
        public const float DefaultHitShake = 0.04f;
        public static readonly Color DefaultHitFlashColor = new Color(1f, 0.55f, 0.4f, 1f);
        public const float DefaultHitDuration = 0.1f;
        public const float DefaultHitFrequency = 1f;
        public const float DefaultHitFlashDuration = 0.05f;

        [Header("Visual Target")]
        [Tooltip("Sprite child to animate. Keep this separate from the unit root so gameplay movement is never affected.")]
        [SerializeField] private Transform visualTransform;
        [Tooltip("Optional renderer used for the hit flash.")]
        [SerializeField] private SpriteRenderer hitFlashRenderer;

        [Header("Profile")]
        public UnitAnimationProfile profile = UnitAnimationProfile.Default;
        [Tooltip("Stable UnitState.UnitId used only for deterministic visual variation. Zero disables variation.")]
        [Min(0)] public int stableUnitId;
        [SerializeField, HideInInspector] private UnitAnimationProfile appliedProfile = UnitAnimationProfile.Default;

        [Header("Idle")]
        [Min(0f)] public float idleAmount = DefaultIdleAmount;
        [Min(0f)] public float idleSpeed = DefaultIdleSpeed;
        [Min(0f)] public float idleOffset = DefaultIdleOffset;

        [Header("Fire")]
        [Min(0f)] public float fireRecoil = DefaultFireRecoil;
        [Min(0.001f)] public float fireDuration = DefaultFireDuration;

        [Header("Hit")]
        [Min(0f)] public float hitShake = DefaultHitShake;
        [Min(0.001f)] public float hitDuration = DefaultHitDuration;
        [Min(0f)] public float hitFrequency = DefaultHitFrequency;
        [Min(0f)] public float hitFlashDuration = DefaultHitFlashDuration;
        public Color hitFlashColor = DefaultHitFlashColor;

        /// <summary>
        /// The rest pose of the visual child. Every frame's pose is computed from these values, so
        /// offsets never accumulate.
        /// </summary>
        private Vector3 baseLocalPosition;
        private Quaternion baseLocalRotation;
        /// <summary>
        /// Recoil direction in the parent's local space. LateUpdate subtracts it, so the sprite
        /// moves backwards from the shot.
        /// </summary>
        private Vector3 fireLocalDirection = Vector3.right;
        /// <summary>
        /// The renderer colour captured before a flash starts, restored when the flash ends or the
        /// component is disabled.
        /// </summary>
        private Color flashBaseColor;
        private float idlePhase;
        /// <summary>
        /// Each beat timer counts down to zero in LateUpdate or UpdateFlash. A value above zero
        /// means the beat is running.
        /// </summary>
        private float fireTimeRemaining;
        private float hitTimeRemaining;
        private float flashTimeRemaining;
        private bool poseCached;
        private bool flashActive;
        private UnitAnimationVariation variation = UnitAnimationVariation.Neutral;

        /// <summary>
        /// References must be resolved before CacheBasePose, or there is no transform whose pose
        /// can be cached.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            CacheBasePose();
            variation = VariationFor(stableUnitId);
        }

        /// <summary>
        /// Unity runs Awake before the first OnEnable, so the pose is normally cached already. On
        /// later re-enables, poseCached stays true and the original rest pose is kept, which
        /// OnDisable has restored.
        /// </summary>
        private void OnEnable()
        {
            ResolveReferences();
            if (!poseCached) CacheBasePose();
        }

        /// <summary>
        /// Runs after Update, so this pose is written last in the frame and overwrites any other
        /// change to the visual child. Movement from gameplay should go on the root.
        /// </summary>
        private void LateUpdate()
        {
            if (visualTransform == null) return;

            float delta = Time.deltaTime;
            // Wraps the accumulated time at 1000 seconds so the float stays small enough for a
            // precise sine input.
            idlePhase = Mathf.Repeat(idlePhase + delta, 1000f);
            // Example with the defaults and neutral variation at 0.25 s: sin(0.25*1.4*2π) is about
            // 0.809. That gives an x offset of 0.809*0.0036, about 0.0029, and a tilt of
            // 0.809*0.6, about 0.49 degrees.
            float idleWave = EvaluateIdleWave(
                idlePhase,
                idleSpeed * variation.IdleSpeedMultiplier,
                variation.IdlePhase);
            Vector3 positionOffset = new Vector3(
                idleWave * idleOffset * variation.IdleOffsetMultiplier,
                0f,
                0f);

            if (fireTimeRemaining > 0f)
            {
                fireTimeRemaining = Mathf.Max(0f, fireTimeRemaining - delta);
                // Elapsed time is duration minus remaining. Example with the defaults, 0.03 s into
                // a 0.12 s beat: t=0.25, SmoothStep(1,0,0.25) is about 0.844, giving a recoil of
                // 0.08*0.844, about 0.068 units. On the frame the timer reaches zero, elapsed
                // equals duration and the decay is 0, so the pose settles back cleanly.
                float fireWave = EvaluateDecay(fireDuration - fireTimeRemaining, fireDuration);
                positionOffset -= fireLocalDirection * (fireRecoil * fireWave);
            }

            if (hitTimeRemaining > 0f)
            {
                hitTimeRemaining = Mathf.Max(0f, hitTimeRemaining - delta);
                // The shake adds to the idle and recoil offsets rather than replacing them, so a
                // unit hit while firing shows both movements.
                Vector2 hitOffset = EvaluateHitOffset(
                    hitDuration - hitTimeRemaining,
                    hitDuration,
                    hitShake,
                    hitFrequency);
                positionOffset.x += hitOffset.x;
                positionOffset.y += hitOffset.y;
            }

            visualTransform.localPosition = baseLocalPosition + positionOffset;
            // Euler angles are in degrees, so idleAmount is a peak tilt in degrees around the
            // sprite's Z axis.
            visualTransform.localRotation = baseLocalRotation *
                Quaternion.Euler(0f, 0f, idleWave * idleAmount * variation.IdleRotationMultiplier);
            UpdateFlash(delta);
        }

        /// <summary>Plays a short fire beat opposite the authored sprite-right firing direction.</summary>
        public void PlayFire()
        {
            // Each call restarts the beat at full strength, even if a previous recoil is still
            // running.
            fireLocalDirection = Vector3.right;
            fireTimeRemaining = fireDuration;
        }

        /// <summary>Plays a short fire beat using a world-space shot direction. The direction is converted
        /// into the sprite child's local space so sprites whose +X axis has been rotated visually recoil
        /// away from their actual firing barrel. A zero direction falls back to the sprite-right direction.</summary>
        public void PlayFire(Vector2 worldShotDirection)
        {
            // A squared length below 0.0001 means a length below 0.01. This treats zero or
            // near-zero directions as having no usable direction.
            if (worldShotDirection.sqrMagnitude < 0.0001f)
            {
                PlayFire();
                return;
            }

            Vector3 worldRecoil = new Vector3(worldShotDirection.x, worldShotDirection.y, 0f).normalized;
            // localPosition is expressed in the parent's space, so the recoil direction is
            // converted into that space. It is normalised again because parent scaling changes its
            // length. With no parent, local and world space coincide.
            Transform localSpace = visualTransform != null ? visualTransform.parent : null;
            fireLocalDirection = localSpace != null
                ? localSpace.InverseTransformDirection(worldRecoil).normalized
                : worldRecoil;
            fireTimeRemaining = fireDuration;
        }

        /// <summary>Plays a hit beat. Flash uses the optional renderer when assigned.</summary>
        public void PlayHit()
        {
            // The shake timer restarts on every call. The flash part is skipped when there is no
            // renderer or the flash duration is zero.
            hitTimeRemaining = hitDuration;
            if (hitFlashRenderer == null || hitFlashDuration <= 0f) return;

            // The base colour is captured only when no flash is active. Repeated hits during a
            // flash therefore never store the flash colour as the colour to restore.
            if (!flashActive) flashBaseColor = hitFlashRenderer.color;
            flashActive = true;
            flashTimeRemaining = hitFlashDuration;
            // Only RGB takes the flash colour. Alpha keeps the base value, so a faded sprite does
            // not suddenly become opaque.
            hitFlashRenderer.color = new Color(
                hitFlashColor.r,
                hitFlashColor.g,
                hitFlashColor.b,
                flashBaseColor.a);
        }

        /// <summary>Re-caches the visual child pose, useful after intentional design-time edits.</summary>
        public void CacheBasePose()
        {
            // With no visual target, poseCached stays false, and OnEnable will try again after
            // ResolveReferences.
            if (visualTransform == null) return;
            baseLocalPosition = visualTransform.localPosition;
            baseLocalRotation = visualTransform.localRotation;
            poseCached = true;
        }

        /// <summary>Applies a profile and copies its parameters into the animation fields.</summary>
        public void ApplyProfile(UnitAnimationProfile value)
        {
            // Overwrites any values tuned in the Inspector. Beats already running keep their
            // remaining time but are evaluated against the new durations from the next frame
            // onwards.
            var parameters = ParametersFor(value);
            profile = appliedProfile = value;
            idleAmount = parameters.IdleAmount;
            idleSpeed = parameters.IdleSpeed;
            idleOffset = parameters.IdleOffset;
            fireRecoil = parameters.FireRecoil;
            fireDuration = parameters.FireDuration;
            hitShake = parameters.HitShake;
            hitDuration = parameters.HitDuration;
            hitFrequency = parameters.HitFrequency;
            hitFlashDuration = parameters.HitFlashDuration;
            hitFlashColor = parameters.HitFlashColor;
        }

        /// <summary>Maps every formal unit type to an animation profile without changing unit data.</summary>
        public void ApplyProfile(UnitType type) => ApplyProfile(ProfileFor(type));

        /// <summary>Applies a deterministic visual signature while keeping the fixed defaults.</summary>
        public void ApplyUnitIdentity(int unitId)
        {
            // Negative ids are clamped to 0, which VariationFor maps to the neutral variation.
            stableUnitId = Mathf.Max(0, unitId);
            variation = VariationFor(stableUnitId);
        }

        public static UnitAnimationProfile ProfileFor(UnitType type)
        {
            // Unit types not listed here get the Default profile.
            switch (type)
            {
                case UnitType.HQ: case UnitType.Tank: case UnitType.Mech:
                    return UnitAnimationProfile.Heavy;
                case UnitType.Scout: case UnitType.Aircraft:
                    return UnitAnimationProfile.Light;
                case UnitType.Soldier:
                    return UnitAnimationProfile.Infantry;
                case UnitType.Artillery:
                    return UnitAnimationProfile.Artillery;
                default:
                    return UnitAnimationProfile.Default;
            }
        }

        public static UnitAnimationParameters ParametersFor(UnitType type)
        {
            return ParametersFor(ProfileFor(type));
        }

        /// <summary>
        /// Heavier profiles idle slower and recoil harder for longer. For example, Artillery
        /// recoils 0.17 over 0.26 s, while Infantry recoils 0.035 over 0.075 s. Every profile uses
        /// the same default flash colour.
        /// </summary>
        public static UnitAnimationParameters ParametersFor(UnitAnimationProfile value)
        {
            switch (value)
            {
                case UnitAnimationProfile.Heavy:
                    return new UnitAnimationParameters(
                        idleAmount: 0.22f,
                        idleSpeed: 0.55f,
                        idleOffset: 0.0015f,
                        fireRecoil: 0.13f,
                        fireDuration: 0.20f,
                        hitShake: 0.055f,
                        hitDuration: 0.085f,
                        hitFrequency: 0.75f,
                        hitFlashDuration: 0.045f,
                        hitFlashColor: DefaultHitFlashColor);
                case UnitAnimationProfile.Light:
                    return new UnitAnimationParameters(
                        idleAmount: 0.85f,
                        idleSpeed: 1.65f,
                        idleOffset: 0.0045f,
                        fireRecoil: 0.065f,
                        fireDuration: 0.085f,
                        hitShake: 0.045f,
                        hitDuration: 0.115f,
                        hitFrequency: 1.35f,
                        hitFlashDuration: 0.045f,
                        hitFlashColor: DefaultHitFlashColor);
                case UnitAnimationProfile.Infantry:
                    return new UnitAnimationParameters(
                        idleAmount: 0.12f,
                        idleSpeed: 0.95f,
                        idleOffset: 0.003f,
                        fireRecoil: 0.035f,
                        fireDuration: 0.075f,
                        hitShake: 0.022f,
                        hitDuration: 0.07f,
                        hitFrequency: 1.1f,
                        hitFlashDuration: 0.035f,
                        hitFlashColor: DefaultHitFlashColor);
                case UnitAnimationProfile.Artillery:
                    return new UnitAnimationParameters(
                        idleAmount: 0.06f,
                        idleSpeed: 0.35f,
                        idleOffset: 0.0005f,
                        fireRecoil: 0.17f,
                        fireDuration: 0.26f,
                        hitShake: 0.016f,
                        hitDuration: 0.085f,
                        hitFrequency: 0.65f,
                        hitFlashDuration: 0.04f,
                        hitFlashColor: DefaultHitFlashColor);
                default:
                    return new UnitAnimationParameters(
                        DefaultIdleAmount, DefaultIdleSpeed, DefaultIdleOffset,
                        DefaultFireRecoil, DefaultFireDuration,
                        DefaultHitShake, DefaultHitDuration, DefaultHitFrequency,
                        DefaultHitFlashDuration, DefaultHitFlashColor);
            }
        }
        /// <summary>
        /// Deterministic, so the same positive id always gives the same variation. Each of the four
        /// values comes from its own hash, made by XORing the id with a different constant. The
        /// ranges are speed [0.93, 1.07), offset [0.92, 1.08), rotation [0.94, 1.06) and phase [0,
        /// 1) cycles.
        /// </summary>
        public static UnitAnimationVariation VariationFor(int unitId)
        {
            if (unitId <= 0) return UnitAnimationVariation.Neutral;
            // The id is positive at this point, so the unchecked cast keeps its numeric value.
            uint id = unchecked((uint)unitId);
            float speed = 1f + SignedHash(id ^ 0xa511e9b3u) * 0.07f;
            float offset = 1f + SignedHash(id ^ 0x63d83595u) * 0.08f;
            float rotation = 1f + SignedHash(id ^ 0xc2b2ae35u) * 0.06f;
            float phase = Hash01(id ^ 0x9e3779b9u);
            return new UnitAnimationVariation(speed, offset, rotation, phase);
        }

        /// <summary>
        /// Maps Hash01's [0, 1) range onto [-1, 1), so the multipliers above vary symmetrically
        /// around 1.
        /// </summary>
        private static float SignedHash(uint value)
        {
            return Hash01(value) * 2f - 1f;
        }

        /// <summary>
        /// Alternating xor-shifts and multiplies spread every input bit across the word. The low 24
        /// bits are then divided by 2^24, which matches the float mantissa width, giving evenly
        /// spaced values in [0, 1).
        /// </summary>
        private static float Hash01(uint value)
        {
            value ^= value >> 16;
            value *= 0x7feb352du;
            value ^= value >> 15;
            value *= 0x846ca68bu;
            value ^= value >> 16;
            return (value & 0x00ffffffu) / 16777216f;
        }

        /// <summary>
        /// Speed is in cycles per second and phase is in cycles, so a phase of 0.5 starts the wave
        /// half a cycle later. The result lies in [-1, 1].
        /// </summary>
        public static float EvaluateIdleWave(float time, float speed, float phase = 0f)
        {
            return Mathf.Sin((time * speed + phase) * Mathf.PI * 2f);
        }

        /// <summary>
        /// Returns 1 at the start and eases smoothly to 0. Any elapsed time outside [0, duration)
        /// gives 0, so a finished or not-yet-started beat adds nothing. The Max guard only affects
        /// durations between 0 and 0.001.
        /// </summary>
        public static float EvaluateDecay(float elapsed, float duration)
        {
            if (elapsed < 0f || elapsed >= duration) return 0f;
            return Mathf.SmoothStep(1f, 0f, elapsed / Mathf.Max(0.001f, duration));
        }

        /// <summary>
        /// Two sines at different rates (83 and 61 radians per second, scaled by frequency) with a
        /// 1.7 radian offset keep x and y out of step, so the shake wobbles rather than moving in a
        /// line. The y amplitude is 0.55 of the x amplitude. Example with the defaults at 0.02 s:
        /// decay is about 0.896, so x = sin(1.66)*0.04*0.896, about 0.036.
        /// </summary>
        public static Vector2 EvaluateHitOffset(
            float elapsed, float duration, float amount, float frequency = 1f)
        {
            float decay = EvaluateDecay(elapsed, duration);
            return new Vector2(
                Mathf.Sin(elapsed * 83f * frequency) * amount * decay,
                Mathf.Sin(elapsed * 61f * frequency + 1.7f) * amount * 0.55f * decay);
        }

        private void ResolveReferences()
        {
            // GetComponentInChildren also searches this GameObject itself. If no SpriteRenderer
            // exists anywhere, the component's own transform becomes the visual target, so the
            // root itself is offset.
            if (hitFlashRenderer == null) hitFlashRenderer = GetComponentInChildren<SpriteRenderer>();
            if (visualTransform == null)
                visualTransform = hitFlashRenderer != null ? hitFlashRenderer.transform : transform;
        }

        /// <summary>
        /// The flash colour stays fixed until its timer runs out, then the captured base colour is
        /// restored in one step.
        /// </summary>
        private void UpdateFlash(float delta)
        {
            if (!flashActive || hitFlashRenderer == null) return;
            flashTimeRemaining = Mathf.Max(0f, flashTimeRemaining - delta);
            if (flashTimeRemaining > 0f) return;
            hitFlashRenderer.color = flashBaseColor;
            flashActive = false;
        }

        /// <summary>
        /// Clears the timers and restores the pose and colour, so a unit disabled mid-beat does not
        /// reappear offset, tilted or tinted.
        /// </summary>
        private void OnDisable()
        {
            fireTimeRemaining = 0f;
            hitTimeRemaining = 0f;
            if (poseCached && visualTransform != null)
            {
                visualTransform.localPosition = baseLocalPosition;
                visualTransform.localRotation = baseLocalRotation;
            }
            if (flashActive && hitFlashRenderer != null) hitFlashRenderer.color = flashBaseColor;
            flashActive = false;
            flashTimeRemaining = 0f;
        }
    }
}
