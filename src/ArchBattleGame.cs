using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using Unity.Services.Leaderboards;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// A fixed page size of six. At this size 13 entries split into pages of 6, 6 and 1, so the
        /// last page can hold fewer rows than the constant.
        /// </summary>
        private const int AccountManagementPageSize = 6;
        /// <summary>
        /// Defaults to false. Like the other busy flags in this class, it is a plain bool with no
        /// counter, so two overlapping operations share one flag and the first to finish clears it
        /// for both.
        /// </summary>
        private bool accountManagementBusy;
        private bool focusAccountManagementSearch;

        /// <summary>
        /// Remaining shield amount for the attacking side of an arena duel, kept apart from the
        /// defender's so each side's value changes independently. Both start at 0.
        /// </summary>
        private float attackerShieldRemaining;
        private float defenderShieldRemaining;
        /// <summary>
        /// The local and remote sides keep separate int sequence counters for dashes. Both start at
        /// 0, and their values only mean something when compared with the matching counter on the
        /// same side.
        /// </summary>
        private int localArenaDashSequence;
        private int remoteArenaDashSequence;
        /// <summary>
        /// Starts false. Together with remoteArenaDashSequence, it records a dash from the other
        /// side that has not yet been acted on.
        /// </summary>
        private bool remoteArenaDashPending;
        private float arenaActionTime;
        /// <summary>
        /// The time values ending in "At" here hold points in time rather than durations, so they
        /// are compared against a current time rather than counted down.
        /// </summary>
        private float nextArenaSupplyAt;
        private float arenaSupplyExpiresAt;
        /// <summary>
        /// Per-side supply claim progress, declared as a pair like the shield values.
        /// ArenaSupplyClaimDuration below is 0.65, the span such a claim is measured against by its
        /// name.
        /// </summary>
        private float attackerSupplyClaim;
        private float defenderSupplyClaim;
        /// <summary>
        /// Running count of supplies. It is an int starting at 0, so it cannot go negative from its
        /// default.
        /// </summary>
        private int arenaSupplyCount;
        /// <summary>
        /// Supply kind and variant are both plain ints with no enum type, so 0 is their default
        /// value and has no name attached here.
        /// </summary>
        private int arenaSupplyKind;
        private int arenaSupplyVariant;
        /// <summary>
        /// Position of the current supply drop as a Vector2, which defaults to the zero vector
        /// until set.
        /// </summary>
        private Vector2 arenaSupplyPosition;
        private float arenaCriticalZoneRemaining;
        /// <summary>
        /// The bool marks whether the critical zone is in effect. The float beside it holds the
        /// remaining amount, so the two must be kept in agreement when either changes.
        /// </summary>
        private bool arenaCriticalZoneActive;
        /// <summary>
        /// Hazard state spans several fields: a phase int, the affected Rect, the remaining time,
        /// the time left before impact, whether an impact is due, and which side it targets. The
        /// constants ArenaHazardWarning, ArenaHazardDuration, ArenaHazardInterval,
        /// ArenaHazardFlight and ArenaHazardCell give the spans and cell size named for it.
        /// </summary>
        private int arenaHazardPhase;
        private Rect arenaHazardArea;
        private float arenaHazardRemaining;
        private float arenaHazardImpactRemaining;
        private bool arenaHazardImpactDue;
        /// <summary>
        /// True means the hazard targets the attacker and false the defender, so the default of
        /// false points at the defender.
        /// </summary>
        private bool arenaHazardTargetAttacker;
        private float arenaSupplyArrival;
        private float arenaSpecialSupplyLife;
        /// <summary>
        /// Remaining time for showing a supply result. The result code and its on-screen position
        /// are stored in the two fields that follow.
        /// </summary>
        private float arenaSupplyResultRemaining;
        private int arenaSupplyResult;
        private Vector2 arenaSupplyResultPosition;
        /// <summary>
        /// Army colour schemes for the two online seats, held separately from armyDesignerDraft.
        /// Edits to the draft stay in the draft field until it is assigned over one of these.
        /// </summary>
        private ArmyColorSchemeData onlinePlayerOneArmyColors;
        private ArmyColorSchemeData onlinePlayerTwoArmyColors;
        private ArmyColorSchemeData armyDesignerDraft;
        /// <summary>
        /// Unit and region indices into the army designer. Both start at 0, so the first unit and
        /// first region are the initial selection if these are used as list indices.
        /// </summary>
        private int armyDesignerUnitIndex;
        private int armyDesignerRegionIndex;
        /// <summary>
        /// Two independent switches for the designer. One decides whether an override is being
        /// edited, the other whether the second colour rather than the first is the target.
        /// </summary>
        private bool armyDesignerEditOverride;
        private bool armyDesignerEditSecondColor;
        private bool armyDesignerHexFocused;
        private bool armyDesignerSaving;
        /// <summary>
        /// Runtime textures for the colour picker. A Texture2D is a Unity engine object, so
        /// clearing this reference alone does not release it; that needs Object.Destroy.
        /// </summary>
        private Texture2D armyDesignerHueTexture;
        private Texture2D armyDesignerSvTexture;

        /// <summary>
        /// Chat popup state starts fully closed and idle, since every bool here defaults to false.
        /// </summary>
        private bool chatPopupOpen;
        private bool chatRefreshBusy;
        private bool chatActionBusy;
        private bool chatDragging;
        /// <summary>
        /// Selected chat tab, text field and conversation partner. Enum fields start at their
        /// zero-valued member and the ChatPlayer reference starts null.
        /// </summary>
        private ChatTab chatTab;
        private ChatField chatField;
        private ChatPlayer chatPeer;
        private ChatMessage chatSelectedMessage;
        /// <summary>
        /// Text, id and recipient of one chat message kept together for a retry. Only one such
        /// message can be held at a time, because a new one overwrites all three strings.
        /// </summary>
        private string chatRetryId;
        private string chatRetryText;
        private string chatRetryRecipient;
        /// <summary>
        /// Caret index into the chat input text. Any code that shortens the text has to clamp it to
        /// the text length, or a later Substring or Insert with it would throw.
        /// </summary>
        private int chatCursor;
        /// <summary>
        /// Revision counter, starting at 0. It is a 32-bit int, so incrementing past int.MaxValue
        /// wraps to int.MinValue in an unchecked context.
        /// </summary>
        private int chatRevision;
        private bool chatSelectAll;
        /// <summary>
        /// The next chat poll time and the earliest next send time are both absolute times. A value
        /// of 0 is already in the past once play starts, so the first poll and send are not held
        /// back.
        /// </summary>
        private float nextChatPollAt;
        /// <summary>
        /// Current scroll offset and the largest allowed offset. An offset outside 0 to
        /// chatScrollMax would show empty space past the messages.
        /// </summary>
        private float chatScroll;
        private float chatScrollMax;
        private float chatNextSendAt;
        /// <summary>
        /// Point where a drag of the chat window began, paired with chatDragging.
        /// </summary>
        private Vector2 chatDragPoint;
        /// <summary>
        /// Handle for Unity's on-screen keyboard on touch devices. It stays null until a keyboard
        /// is opened, and each text area in this class keeps its own handle.
        /// </summary>
        private TouchScreenKeyboard chatTouchKeyboard;
        /// <summary>
        /// Chat text styles have no initializer and stay null until built. Unity only lets GUI.skin
        /// be read inside OnGUI, so styles copied from the skin cannot be made in a field
        /// initializer.
        /// </summary>
        private GUIStyle chatBodyStyle;
        private GUIStyle chatNameStyle;
        private GUIStyle chatInputStyle;

        /// <summary>
        /// Name string for the build settings resource, in lowercase with hyphens. The lookup
        /// matches this text exactly, so renaming the asset requires changing the string too.
        /// </summary>
        private const string BuildMenuSettingsResource = "archbattle-build-settings";
        /// <summary>
        /// External link constants, one per destination, with two separate invite constants, one
        /// named for development. As const strings they are fixed when the assembly is built.
        /// </summary>
        private const string DiscordInviteUrl = "https://discord.gg/exampleinvite1";
        private const string DevelopmentDiscordInviteUrl = "https://discord.gg/exampleinvite2";
        private const string YoutubeUrl = "https://www.youtube.com/@example-channel";
        private const string ArcBattleWebsiteUrl = "https://www.studio.example/arcbattle/";
        /// <summary>
        /// Both hide switches start false, so the menus are not hidden until these are set.
        /// </summary>
        private bool hideAdminMenuInBuild;
        private bool hideBotAdministrationMenuInBuild;
        /// <summary>
        /// Starts false: admin access is not granted on a fresh instance.
        /// </summary>
        private bool adminMenuAuthorized;
        /// <summary>
        /// Design canvas size, 1280 by 720, a 16:9 ratio. A 1920 by 1080 screen is exactly 1.5
        /// times this in both axes, so one uniform factor of 1.5 would map design coordinates onto
        /// it without distortion.
        /// </summary>
        private const float DesignWidth = 1280f;
        private const float DesignHeight = 720f;
        /// <summary>
        /// Small fixed shifts for board content and the board panel, in the same design units as
        /// DesignWidth and DesignHeight.
        /// </summary>
        private const float BoardContentXOffset = -20f;
        private const float BoardContentYOffset = 14f;
        private const float BoardPanelYOffset = 22f;
        /// <summary>
        /// Board origin and extent. A square of BoardExtent placed at (BoardX, BoardY) ends at
        /// (624, 658), inside the 1280 by 720 design area, with 62 units left below it.
        /// </summary>
        private const float BoardX = 4f;
        private const float BoardY = 38f;
        private const float BoardExtent = 620f;
        /// <summary>
        /// Story board height of 644. Placed at BoardY 38 it would end at 682, still within the
        /// 720-unit design height.
        /// </summary>
        private const float StoryBoardHeight = 644f;
        /// <summary>
        /// Movement threshold for telling a map drag from a tap. Measured as a straight-line
        /// distance, a move of 12 across and 14 down is about 18.4 and would pass it, while 10 and
        /// 10 is about 14.1 and would not.
        /// </summary>
        private const float StoryMapDragThreshold = 18f;
        /// <summary>
        /// Pinch change needed per zoom step, plus the least time between steps. With a 0.18
        /// cooldown, at most about five and a half steps fit into one unit of time however fast the
        /// fingers move.
        /// </summary>
        private const float StoryPinchZoomThreshold = 64f;
        private const float StoryPinchZoomCooldown = 0.18f;
        /// <summary>
        /// Terrain tile identifier compared as a string, so a spelling or case difference in the
        /// stored tile name would not match it.
        /// </summary>
        private const string CyberstreetTerrainTile = "cyberstreet";
        /// <summary>
        /// Starts null and must be assigned before anything calls into it.
        /// </summary>
        private MatchActionExecutor matchActionExecutor;
        /// <summary>
        /// Offset used for the hidden board panel, 645, just past BoardExtent plus BoardX (624).
        /// </summary>
        private const float BoardPanelHiddenOffset = 645f;
        /// <summary>
        /// Horizontal scale of 0.97 around an x pivot of 1266. With the usual pivot formula x' =
        /// pivot + (x − pivot) × scale, x = 646 maps to 1266 − 0.97 × 620 = 664.6, so points left
        /// of the pivot move right and the pivot itself stays put.
        /// </summary>
        private const float BoardPanelHorizontalScale = 0.97f;
        private const float BoardPanelScalePivotX = 1266f;
        /// <summary>
        /// Fixed index 3. As a const it is the same for every instance.
        /// </summary>
        private const int StoryCommanderIndex = 3;
        /// <summary>
        /// Key strings, all sharing the "ArchBattle." prefix: one for the intro confirmation, one
        /// for each story language, one for each of six chapters, one for the epilogue and one for
        /// admin missions. Any value stored under a key's old text is no longer found if the string
        /// is edited.
        /// </summary>
        private const string StoryIntroConfirmedPrefKey = "ArchBattle.StoryIntroConfirmed";
        private const string GermanStoryTextPrefKey = "ArchBattle.StoryText.German";
        private const string EnglishStoryTextPrefKey = "ArchBattle.StoryText.English";
        private const string ChapterOneCompletedPrefKey = "ArchBattle.StoryChapter1Completed";
        private const string ChapterTwoCompletedPrefKey = "ArchBattle.StoryChapter2Completed";
        private const string ChapterThreeCompletedPrefKey = "ArchBattle.StoryChapter3Completed";
        private const string ChapterFourCompletedPrefKey = "ArchBattle.StoryChapter4Completed";
        private const string ChapterFiveCompletedPrefKey = "ArchBattle.StoryChapter5Completed";
        private const string ChapterSixCompletedPrefKey = "ArchBattle.StoryChapter6Completed";
        private const string EpilogueSeenPrefKey = "ArchBattle.StoryEpilogueSeen";
        private const string AdminMissionsUnlockedPrefKey = "ArchBattle.AdminMissionsUnlocked";
        /// <summary>
        /// German prologue in Unity rich text. The &lt;size&gt; and &lt;b&gt; tags only take effect
        /// in a GUIStyle whose richText is enabled; otherwise they print literally. Paragraphs are
        /// separated by a blank line (two newlines). Its paragraphs run in the same order as
        /// EnglishStoryText, and it contains neither {COMMANDER} nor {ANALYST}.
        /// </summary>
        private const string GermanStoryText =
            "<size=30><b>ArcBattle</b></size>\n\n" +
            "<size=25><b>Der Bruch von Helion</b></size>\n\n" +
            "<size=21><b>Vorgeschichte</b></size>\n\n" +
            "Im Jahr 3187 war Krieg für die Menschheit nur noch eine Erinnerung.\n\n" +
            "Nach Jahrhunderten der Expansion hatten sich die Kolonien der <b>Helion-Konföderation</b> " +
            "über Dutzende Sternensysteme ausgebreitet. Gewaltige Terraformer hatten tote Welten bewohnbar gemacht. " +
            "Automatisierte Fabriken produzierten Nahrung, Maschinen und Energie. Die alten Staaten der Erde " +
            "existierten nur noch in Geschichtsdatenbanken.\n\n" +
            "Das Rückgrat dieser Zivilisation bildete das <b>Arc-Netz</b>.\n\n" +
            "Ein Netz aus uralten Sprungtoren verband die besiedelten Systeme miteinander. " +
            "Niemand wusste mehr genau, wer die Tore ursprünglich erbaut hatte. Die Menschheit hatte " +
            "lediglich gelernt, sie zu benutzen.\n\n" +
            "Dann verstummte Helion.\n\n" +
            "Innerhalb weniger Stunden brach die Verbindung zu zwölf Kolonien zusammen.\n\n" +
            "Handelsschiffe verschwanden.\n\n" +
            "Militärstationen sendeten verstümmelte Notrufe.\n\n" +
            "Und aus den verlassen geglaubten Randsektoren erschienen Kriegsschiffe mit einem Symbol, " +
            "das seit mehr als hundert Jahren nicht mehr gesehen worden war:\n\n" +
            "<b>ein schwarzer Kreis, durchzogen von drei roten Linien.</b>\n\n" +
            "Das Zeichen des <b>Dominion Veyra</b>.\n\n" +
            "Einer Militärmacht, die während der letzten Kolonialkriege vernichtet worden sein sollte.\n\n" +
            "Doch Veyra war nicht vernichtet worden.\n\n" +
            "Es hatte gewartet.\n\n" +
            "Und jemand hatte ihm Zugang zum Arc-Netz verschafft.";

        /// <summary>
        /// English prologue, paragraph for paragraph with GermanStoryText: size-30 title, size-25
        /// subtitle, size-21 heading, then the body. An edit to one language needs the matching
        /// edit in the other to keep the two versions alike.
        /// </summary>
        private const string EnglishStoryText =
            "<size=30><b>ArcBattle</b></size>\n\n" +
            "<size=25><b>The Fracture of Helion</b></size>\n\n" +
            "<size=21><b>Prologue</b></size>\n\n" +
            "In the year 3187, war had become little more than a memory for humanity.\n\n" +
            "After centuries of expansion, the colonies of the <b>Helion Confederation</b> stretched across dozens of star systems. " +
            "Colossal terraformers had made dead worlds habitable. Automated factories produced food, machinery, and energy. " +
            "The old nations of Earth existed only in historical databases.\n\n" +
            "The backbone of this civilization was the <b>Arc Network</b>.\n\n" +
            "A network of ancient jump gates connected the settled systems. " +
            "No one knew exactly who had originally built the gates. Humanity had merely learned how to use them.\n\n" +
            "Then Helion fell silent.\n\n" +
            "Within hours, contact with twelve colonies collapsed.\n\n" +
            "Trade ships vanished.\n\n" +
            "Military stations transmitted garbled distress calls.\n\n" +
            "And from frontier sectors thought long abandoned came warships bearing a symbol unseen for more than a century:\n\n" +
            "<b>a black circle crossed by three red lines.</b>\n\n" +
            "The mark of the <b>Dominion Veyra</b>.\n\n" +
            "A military power believed to have been destroyed during the last colonial wars.\n\n" +
            "But Veyra had not been destroyed.\n\n" +
            "It had waited.\n\n" +
            "And someone had granted it access to the Arc Network.";

        private const string GermanChapterOneText =
            "<size=30><b>Kapitel I</b></size>\n\n" +
            "<size=25><b>Der Fall von Asterion</b></size>\n\n" +
            "Die Kampagne beginnt auf <b>Asterion</b>, einer abgelegenen Industriewelt am Rand der Konföderation.\n\n" +
            "Der Planet ist strategisch unbedeutend.\n\n" +
            "Zumindest scheint es so.\n\n" +
            "Als Commander {COMMANDER} auf Asterion eintrifft, beginnt der Angriff des Dominion.\n\n" +
            "Marshal Kael Draven setzt auf eine schnelle Offensive.\n\n" +
            "Landungsschiffe setzen mechanisierte Verbände hinter den Verteidigungslinien ab. " +
            "Kommunikationsstationen werden ausgeschaltet. Energieanlagen fallen.\n\n" +
            "{COMMANDER} verfügt zunächst nur über leichte Panzer, Infanterie, Aufklärer und eine einzelne Artilleriestellung. " +
            "Eine Vernichtung des Dominion ist mit diesen Kräften unmöglich.\n\n" +
            "<size=22><b>Einsatzauftrag: Zeit gewinnen</b></size>\n\n" +
            "Der Einsatz ist nur erfolgreich, wenn alle drei Pflichtziele erfüllt werden:\n\n" +
            "<b>1 · Sektor Lumen retten</b>\n" +
            "Erreiche Q1 mit einer freien Einheit. Die dort eingeschlossene Infanterie und der Aufklärer schließen sich anschließend dem Verband an.\n\n" +
            "<b>2 · Die Verteidigung stabilisieren</b>\n" +
            "Halte mindestens zwei der drei Stellungen H1 Nordwall, H2 Energieanlage und H3 Evakuierungsbrücke jeweils zwei aufeinanderfolgende Runden.\n\n" +
            "<b>3 · Den Rückzug sichern</b>\n" +
            "Bringe mindestens vier eigene Einheiten zu R1 Westtor oder R2 Frachthof. Einheiten auf diesen Feldern werden sofort aus dem Kampfgebiet evakuiert.\n\n" +
            "Die Punkte P1 bis P3 sind freiwillig, aber wertvoll: Der Versorgungspunkt stellt Infanterie bereit, die Artilleriehöhe aktiviert eine verlassene Batterie und die Raffinerie liefert einen leichten Reservepanzer.\n\n" +
            "Draven wird während des Einsatzes weitere Verbände an L1 bis L3 landen. Sobald sein Bergungsteam den alten Arc-Komplex erreicht, beginnt der letzte Rückzugs-Countdown. " +
            "Sind Rettung, Stabilisierung und Evakuierung bis zu dessen Ablauf nicht abgeschlossen, ist Asterion verloren.\n\n" +
            "Die Karte ist größer als der sichtbare Ausschnitt. Auf Tablets kann sie festgehalten und gezogen werden; außerdem stehen Richtungsschaltflächen, Pfeiltasten und Mausrad zur Verfügung.\n\n" +
            "Dabei zeigt sich erstmals das besondere Prinzip von ArcBattle:\n\n" +
            "Treffen mächtige Einheiten direkt aufeinander, kann der Konflikt in einen <b>direkten taktischen Kampf</b> wechseln.\n\n" +
            "Nicht jede Schlacht wird durch Zahlen entschieden.\n\n" +
            "Ein einzelner erfahrener Pilot kann einen scheinbar überlegenen Gegner ausschalten.\n\n" +
            "{COMMANDER} gelingt es schließlich, Dravens Vormarsch zu stoppen.\n\n" +
            "Doch der Sieg fühlt sich falsch an.\n\n" +
            "Denn das Dominion zieht sich freiwillig zurück.\n\n" +
            "Es hat gefunden, wonach es gesucht hat.\n\n" +
            "Unter den Ruinen einer alten Mine liegt ein Teil eines gigantischen Arc-Komplexes.\n\n" +
            "Ein Bauwerk, das Millionen Jahre älter ist als jede menschliche Kolonie.\n\n" +
            "Kurz bevor Draven verschwindet, sendet er eine Nachricht an {COMMANDER}:\n\n" +
            "<i>„Asterion war nie das Ziel.“</i>";

        /// <summary>
        /// English Chapter I, with the same four {COMMANDER} tokens and the same numbered
        /// objectives as GermanChapterOneText. If the mission's counts or tile labels (Q1, H1 to
        /// H3, R1, R2, P1 to P3, L1 to L3) change, both texts have to be updated by hand.
        /// </summary>
        private const string EnglishChapterOneText =
            "<size=30><b>Chapter I</b></size>\n\n" +
            "<size=25><b>The Fall of Asterion</b></size>\n\n" +
            "The campaign begins on <b>Asterion</b>, a remote industrial world on the edge of the Confederation.\n\n" +
            "The planet is strategically insignificant.\n\n" +
            "At least, so it seems.\n\n" +
            "As Commander {COMMANDER} arrives on Asterion, the Dominion attack begins.\n\n" +
            "Marshal Kael Draven launches a rapid offensive.\n\n" +
            "Landing craft deploy mechanized forces behind the defensive lines. Communications stations are disabled. Power facilities fall.\n\n" +
            "{COMMANDER} initially commands only light tanks, infantry, scouts and a single artillery position. " +
            "Destroying the Dominion with these forces is impossible.\n\n" +
            "<size=22><b>Mission Briefing: Buying Time</b></size>\n\n" +
            "The operation succeeds only if all three mandatory objectives are completed:\n\n" +
            "<b>1 · Rescue Sector Lumen</b>\n" +
            "Reach Q1 with a free unit. The trapped infantry and scout will then join the task force.\n\n" +
            "<b>2 · Stabilise the defence</b>\n" +
            "Hold at least two of the three positions—H1 North Wall, H2 Power Plant and H3 Evacuation Bridge—" +
            "for two consecutive rounds each.\n\n" +
            "<b>3 · Secure the withdrawal</b>\n" +
            "Move at least four friendly units to R1 West Gate or R2 Freight Yard. Units entering these tiles are evacuated from the combat zone immediately.\n\n" +
            "Points P1 to P3 are optional but valuable: the supply point provides infantry, the artillery ridge activates an abandoned battery, " +
            "and the refinery delivers a reserve light tank.\n\n" +
            "Draven will land additional forces at L1 to L3 during the operation. Once his recovery team reaches the ancient Arc complex, " +
            "the final withdrawal countdown begins. If rescue, stabilisation and evacuation are not complete when it expires, Asterion is lost.\n\n" +
            "The map is larger than the visible area. On tablets, hold and drag it; direction controls, arrow keys and the mouse wheel are also available.\n\n" +
            "This is where ArcBattle's defining principle first emerges:\n\n" +
            "When powerful units clash directly, the conflict can shift into a <b>direct tactical battle</b>.\n\n" +
            "Not every battle is decided by numbers.\n\n" +
            "A single experienced pilot can defeat an apparently superior opponent.\n\n" +
            "{COMMANDER} eventually succeeds in stopping Draven's advance.\n\n" +
            "But the victory feels wrong.\n\n" +
            "The Dominion withdraws voluntarily.\n\n" +
            "It has found what it was looking for.\n\n" +
            "Beneath the ruins of an old mine lies part of a colossal Arc complex.\n\n" +
            "A structure millions of years older than any human colony.\n\n" +
            "Shortly before Draven disappears, he sends a message to {COMMANDER}:\n\n" +
            "<i>“Asterion was never the target.”</i>";

        /// <summary>
        /// German Chapter II. It is the only chapter pair that uses {ANALYST} (three times) besides
        /// one {COMMANDER}. The bullet list ends each item with a single newline and the last with
        /// two, so the list reads as one block before the next paragraph.
        /// </summary>
        private const string GermanChapterTwoText =
            "<size=30><b>Kapitel II</b></size>\n\n" +
            "<size=25><b>Die Schatten von Nereid</b></size>\n\n" +
            "Die Spur des Dominion führt in das <b>Nereid-System</b>.\n\n" +
            "Commander Jarek Tal übernimmt die militärische Offensive.\n\n" +
            "Der Krieg verändert sich.\n\n" +
            "Der Spieler verfügt nun über größere Armeen:\n\n" +
            "• schwere Kampfpanzer,\n" +
            "• Raketenartillerie,\n" +
            "• Luftunterstützung,\n" +
            "• mobile Schildgeneratoren,\n" +
            "• spezialisierte Kampfeinheiten.\n\n" +
            "Doch das Nereid-System ist bereits vorbereitet.\n\n" +
            "Strategin Nyx Var hat ganze Planeten in ein Netz aus Sensorstörungen und falschen Signalen verwandelt.\n\n" +
            "Einheiten verschwinden vom Radar.\n\n" +
            "Versorgungsbasen entpuppen sich als Fallen.\n\n" +
            "Manche gegnerischen Verbände existieren nur als Projektionen.\n\n" +
            "Während Tal versucht, die planetaren Verteidigungsstellungen zu durchbrechen, entdeckt {ANALYST} etwas Entscheidendes.\n\n" +
            "Die Angriffe des Dominion folgen einem Muster.\n\n" +
            "Asterion.\n\n" +
            "Nereid.\n\n" +
            "Davor mehrere verschwundene Kolonien.\n\n" +
            "Alle liegen entlang einer uralten Linie im Arc-Netz.\n\n" +
            "Das Dominion aktiviert keine Tore.\n\n" +
            "Es aktiviert <b>Teile einer Maschine</b>.\n\n" +
            "Nyx Var versucht währenddessen, die Allianz zu zerschlagen.\n\n" +
            "Sie sendet manipulierte Befehle.\n\n" +
            "Einheiten greifen falsche Ziele an.\n\n" +
            "Versorgungskonvois werden umgeleitet.\n\n" +
            "Der Spieler muss zunehmend entscheiden, welche Informationen vertrauenswürdig sind.\n\n" +
            "Die letzte Schlacht des Kapitels findet auf <b>Nereid IV</b> statt.\n\n" +
            "Tal durchbricht schließlich die Verteidigung.\n\n" +
            "Nyx Var wird besiegt.\n\n" +
            "Doch bevor ihre Kommandoanlage zerstört wird, aktiviert sie einen weiteren Teil des Arc-Netzes.\n\n" +
            "Ein Signal breitet sich durch die Galaxis aus.\n\n" +
            "Tausende bislang unbekannte Sprungpunkte erscheinen auf den Sternkarten.\n\n" +
            "{ANALYST} erkennt, was geschehen ist.\n\n" +
            "Das bekannte Arc-Netz war nur ein Fragment.\n\n" +
            "<i>„Wir haben nie ein Verkehrsnetz benutzt.“</i>\n\n" +
            "{COMMANDER} sieht sie an.\n\n" +
            "„Was dann?“\n\n" +
            "{ANALYST} antwortet:\n\n" +
            "<i>„Eine Kontrollstruktur.“</i>";

        /// <summary>
        /// English Chapter II, with the same token counts as the German: {ANALYST} three times and
        /// {COMMANDER} once. Both versions start sentences with the tokens, so whatever replaces
        /// them appears at the start of a sentence.
        /// </summary>
        private const string EnglishChapterTwoText =
            "<size=30><b>Chapter II</b></size>\n\n" +
            "<size=25><b>The Shadows of Nereid</b></size>\n\n" +
            "The Dominion's trail leads into the <b>Nereid System</b>.\n\n" +
            "Commander Jarek Tal takes command of the military offensive.\n\n" +
            "The war is changing.\n\n" +
            "The player now commands larger armies:\n\n" +
            "• heavy battle tanks,\n" +
            "• missile artillery,\n" +
            "• air support,\n" +
            "• mobile shield generators,\n" +
            "• specialized combat units.\n\n" +
            "But the Nereid System is already prepared.\n\n" +
            "Strategist Nyx Var has turned entire planets into a web of sensor interference and false signals.\n\n" +
            "Units vanish from radar.\n\n" +
            "Supply bases reveal themselves as traps.\n\n" +
            "Some enemy formations exist only as projections.\n\n" +
            "While Tal attempts to breach the planetary defenses, {ANALYST} discovers something decisive.\n\n" +
            "The Dominion's attacks follow a pattern.\n\n" +
            "Asterion.\n\n" +
            "Nereid.\n\n" +
            "Before them, several vanished colonies.\n\n" +
            "All lie along an ancient line in the Arc Network.\n\n" +
            "The Dominion is not activating gates.\n\n" +
            "It is activating <b>parts of a machine</b>.\n\n" +
            "Meanwhile, Nyx Var attempts to tear the alliance apart.\n\n" +
            "She transmits manipulated orders.\n\n" +
            "Units attack false targets.\n\n" +
            "Supply convoys are diverted.\n\n" +
            "The player must increasingly decide which information can be trusted.\n\n" +
            "The chapter's final battle takes place on <b>Nereid IV</b>.\n\n" +
            "Tal finally breaks through the defenses.\n\n" +
            "Nyx Var is defeated.\n\n" +
            "But before her command facility is destroyed, she activates another section of the Arc Network.\n\n" +
            "A signal spreads across the galaxy.\n\n" +
            "Thousands of previously unknown jump points appear on the star charts.\n\n" +
            "{ANALYST} realizes what has happened.\n\n" +
            "The known Arc Network was only a fragment.\n\n" +
            "<i>“We were never using a transportation network.”</i>\n\n" +
            "{COMMANDER} looks at her.\n\n" +
            "“Then what was it?”\n\n" +
            "{ANALYST} replies:\n\n" +
            "<i>“A control structure.”</i>";

        /// <summary>
        /// German Chapter III, with one {COMMANDER}, wrapped in &lt;b&gt; tags. Anything
        /// substituted for the token is shown bold along with it.
        /// </summary>
        private const string GermanChapterThreeText =
            "<size=30><b>Kapitel III</b></size>\n\n" +
            "<size=25><b>Die Belagerung von Kharon</b></size>\n\n" +
            "Die neuen Sprungpunkte führen die Allianz nach <b>Kharon</b>, einer befestigten Bergbauwelt zwischen den bekannten Routen des Arc-Netzes.\n\n" +
            "Tief unter ihrer Oberfläche liegt ein uraltes Arc-Relais. Seine Archive könnten zeigen, welche Teile der gewaltigen Maschine das Dominion bereits aktiviert hat.\n\n" +
            "Commander Varek Thorne erwartet den Angriff.\n\n" +
            "Er umschließt die Kolonien mit Belagerungsringen, kappt jede Versorgung und verwandelt die Ebenen vor dem Relais in vermessene Artilleriezonen.\n\n" +
            "Unter dem Kommando von <b>{COMMANDER}</b> muss die Allianz einen Krieg gewinnen, in dem jede verlorene Nachschubroute die Front schwächt.\n\n" +
            "Der Spieler muss:\n\n" +
            "• mobile Versorgungsdepots schützen,\n" +
            "• Thornes Artilleriebeobachter ausschalten,\n" +
            "• beschädigte Befestigungen reparieren,\n" +
            "• mehrere Angriffsachsen gleichzeitig offenhalten.\n\n" +
            "Marcus Rhen organisiert aus verlassenen Industrieanlagen ein neues Verteidigungsnetz. Talia Rourke führt kleine Einsatzgruppen durch alte Fördertunnel hinter Thornes Linien.\n\n" +
            "Die Belagerung endet erst, als die Allianz Thornes mobile Geschützzentrale in einem direkten taktischen Angriff zerstört.\n\n" +
            "Thorne fällt, doch ein Teil seiner Daten wird im letzten Moment aus dem System übertragen.\n\n" +
            "Im Arc-Relais findet Lyra Sen eine Karte aus Energieströmen. Sie zeigt, dass alle aktivierten Knoten ihre Leistung zu einem einzigen verborgenen Ziel weiterleiten.\n\n" +
            "Der nächste Energiepfad führt durch den Eos-Sektor.\n\n" +
            "Und dort wartet bereits eine Dominion-Flotte unter Commander Selene Krynn.";

        /// <summary>
        /// English Chapter III, matching the German in its single bold {COMMANDER} and its
        /// four-item bullet list.
        /// </summary>
        private const string EnglishChapterThreeText =
            "<size=30><b>Chapter III</b></size>\n\n" +
            "<size=25><b>The Siege of Kharon</b></size>\n\n" +
            "The new jump points lead the alliance to <b>Kharon</b>, a fortified mining world between the known routes of the Arc Network.\n\n" +
            "Deep beneath its surface lies an ancient Arc relay. Its archives may reveal which parts of the immense machine the Dominion has already activated.\n\n" +
            "Commander Varek Thorne is waiting for the assault.\n\n" +
            "He surrounds the colonies with siege rings, cuts every supply route, and turns the plains before the relay into precisely measured artillery zones.\n\n" +
            "Under the command of <b>{COMMANDER}</b>, the alliance must win a war in which every lost supply route weakens the front.\n\n" +
            "The player must:\n\n" +
            "• protect mobile supply depots,\n" +
            "• eliminate Thorne's artillery observers,\n" +
            "• repair damaged fortifications,\n" +
            "• keep several attack corridors open at once.\n\n" +
            "Marcus Rhen builds a new defensive network from abandoned industrial facilities. Talia Rourke leads small teams through old mining tunnels behind Thorne's lines.\n\n" +
            "The siege ends only when the alliance destroys Thorne's mobile artillery command in a direct tactical assault.\n\n" +
            "Thorne falls, but part of his data is transmitted out of the system at the last moment.\n\n" +
            "Inside the Arc relay, Lyra Sen discovers a map formed from energy currents. It shows that every activated node is channeling power toward a single hidden destination.\n\n" +
            "The next energy path runs through the Eos Sector.\n\n" +
            "And a Dominion fleet under Commander Selene Krynn is already waiting there.";

        /// <summary>
        /// German Chapter IV, with one bold {COMMANDER} at the start of a sentence and a four-item
        /// list.
        /// </summary>
        private const string GermanChapterFourText =
            "<size=30><b>Kapitel IV</b></size>\n\n" +
            "<size=25><b>Sturm über Eos</b></size>\n\n" +
            "Der Eos-Sektor besteht aus Gasriesen, schmalen Rohstoffrouten und hunderten schwebenden Raffinerien. Ohne ihre Energie kann die Allianz den verborgenen Arc-Pfad nicht weiterverfolgen.\n\n" +
            "Commander Selene Krynn kontrolliert den Himmel.\n\n" +
            "Ihre Jägerverbände greifen niemals dort an, wo die Allianz sie erwartet. Sie zerstören Sensorbojen, schneiden Tanker aus Konvois heraus und locken Abfangjäger in vorbereitete Hinterhalte.\n\n" +
            "<b>{COMMANDER}</b> übernimmt die Koordination der verstreuten Flottenverbände. Darius Kane führt die schnellen Eingreifstaffeln und muss auf Angriffe reagieren, bevor Krynn wieder verschwindet.\n\n" +
            "Die Missionen des Kapitels verlangen Bewegung und Zeitdruck:\n\n" +
            "• Konvois durch wechselnde Gefahrenzonen eskortieren,\n" +
            "• beschädigte Träger retten,\n" +
            "• mobile Luftabwehr rechtzeitig verlegen,\n" +
            "• Krynns Täuschungsmanöver von echten Angriffen unterscheiden.\n\n" +
            "Im Orbit von Eos VII stellt Kane Krynns Flaggschiff. Der strategische Kampf zerfällt in mehrere schnelle Duelle zwischen Jägern, Trägern und Luftabwehreinheiten.\n\n" +
            "Krynn wird besiegt. In ihrem Navigationskern findet die Allianz die Daten, die Thorne aus Kharon übertragen hatte.\n\n" +
            "Der Energiepfad endet an einem stillgelegten Wartungsknoten des Arc-Netzes: dem <b>Orpheus-Relais</b>.\n\n" +
            "Doch noch bevor Lyra die Daten sichern kann, antwortet das Relais mit einer fremden Stimme.\n\n" +
            "Commander Mara Vex hat das System bereits übernommen.";

        /// <summary>
        /// English Chapter IV, paragraph for paragraph with the German version, with one bold
        /// {COMMANDER}.
        /// </summary>
        private const string EnglishChapterFourText =
            "<size=30><b>Chapter IV</b></size>\n\n" +
            "<size=25><b>Storm over Eos</b></size>\n\n" +
            "The Eos Sector consists of gas giants, narrow resource lanes, and hundreds of floating refineries. Without their energy, the alliance cannot continue following the hidden Arc path.\n\n" +
            "Commander Selene Krynn controls the skies.\n\n" +
            "Her fighter wings never attack where the alliance expects them. They destroy sensor buoys, cut tankers out of convoys, and lure interceptors into prepared ambushes.\n\n" +
            "<b>{COMMANDER}</b> takes command of the scattered fleet groups. Darius Kane leads the rapid-response squadrons and must answer each attack before Krynn disappears again.\n\n" +
            "The chapter's missions emphasize movement and time pressure:\n\n" +
            "• escort convoys through shifting danger zones,\n" +
            "• rescue damaged carriers,\n" +
            "• reposition mobile air defenses in time,\n" +
            "• distinguish Krynn's feints from real attacks.\n\n" +
            "In orbit above Eos VII, Kane corners Krynn's flagship. The strategic battle breaks into several rapid duels between fighters, carriers, and anti-air units.\n\n" +
            "Krynn is defeated. In her navigation core, the alliance finds the data Thorne transmitted from Kharon.\n\n" +
            "The energy path ends at a decommissioned maintenance node of the Arc Network: the <b>Orpheus Relay</b>.\n\n" +
            "But before Lyra can secure the data, the relay answers in an unfamiliar voice.\n\n" +
            "Commander Mara Vex has already taken control of the system.";

        /// <summary>
        /// German Chapter V, with one bold {COMMANDER} and a four-item list. It ends on the bold
        /// line naming the central world followed by one closing paragraph.
        /// </summary>
        private const string GermanChapterFiveText =
            "<size=30><b>Kapitel V</b></size>\n\n" +
            "<size=25><b>Das Geisternetz</b></size>\n\n" +
            "Das Orpheus-Relais war einst eine automatische Wartungsstation. Nun ist es das Zentrum eines Krieges, dessen Frontlinien durch Maschinen und Daten verlaufen.\n\n" +
            "Commander Mara Vex kontrolliert Schwärme alter Reparaturdrohnen, gekaperte Verteidigungssysteme und Teile der Allianzflotte, deren Steuerungen sie übernommen hat.\n\n" +
            "Jede vernetzte Einheit kann zur Gefahr werden.\n\n" +
            "Unter dem Kommando von <b>{COMMANDER}</b> trennt die Allianz ihre Verbände in unabhängige Kampfgruppen. Talia Rourke infiltriert die physischen Kontrollräume, während Lyra Sen versucht, Vex aus dem Arc-Kern zu verdrängen.\n\n" +
            "Der Spieler muss:\n\n" +
            "• infizierte Einheiten isolieren oder zurückerobern,\n" +
            "• Drohnenzentren zerstören, bevor sie neue Schwärme produzieren,\n" +
            "• analoge Relais sichern, die nicht ferngesteuert werden können,\n" +
            "• entscheiden, wann wertvolle eigene Systeme abgeschaltet werden müssen.\n\n" +
            "Vex versucht, Misstrauen zwischen den Kommandeuren zu säen. Gefälschte Funksprüche melden Verrat, Niederlagen und Befehle, die nie erteilt wurden.\n\n" +
            "Talia erreicht schließlich Vex' Drohnenkern. Gleichzeitig zwingt Lyra sie aus den äußeren Netzschichten. Im direkten Kampf wird Vex' Kommandoeinheit zerstört.\n\n" +
            "Im bereinigten Relais erscheint die vollständige Struktur des Arc-Netzes. Alle aktivierten Pfade treffen sich an einem Ort außerhalb der bekannten Sternkarten.\n\n" +
            "<b>Arc Prime.</b>\n\n" +
            "Mit der Entschlüsselung der Koordinaten erwacht jedoch auch die zentrale Verteidigung. Lord Cassian Veyr weiß nun, dass die Allianz kommt.";

        /// <summary>
        /// English Chapter V, matching the German in structure and in its single {COMMANDER} token.
        /// </summary>
        private const string EnglishChapterFiveText =
            "<size=30><b>Chapter V</b></size>\n\n" +
            "<size=25><b>The Ghost Network</b></size>\n\n" +
            "The Orpheus Relay was once an automated maintenance station. It is now the center of a war whose front lines run through machines and data.\n\n" +
            "Commander Mara Vex controls swarms of ancient repair drones, captured defense systems, and parts of the alliance fleet whose controls she has seized.\n\n" +
            "Every networked unit can become a threat.\n\n" +
            "Under the command of <b>{COMMANDER}</b>, the alliance divides its forces into independent battle groups. Talia Rourke infiltrates the physical control rooms while Lyra Sen attempts to drive Vex out of the Arc core.\n\n" +
            "The player must:\n\n" +
            "• isolate or reclaim infected units,\n" +
            "• destroy drone centers before they produce new swarms,\n" +
            "• secure analog relays that cannot be controlled remotely,\n" +
            "• decide when valuable allied systems must be shut down.\n\n" +
            "Vex attempts to sow mistrust among the commanders. Forged transmissions report betrayal, defeats, and orders that were never given.\n\n" +
            "Talia finally reaches Vex's drone core. At the same time, Lyra forces her out of the outer network layers. Vex's command unit is destroyed in direct combat.\n\n" +
            "The cleansed relay reveals the complete structure of the Arc Network. All activated paths converge at a location beyond the known star charts.\n\n" +
            "<b>Arc Prime.</b>\n\n" +
            "But decrypting the coordinates also awakens the central defenses. Lord Cassian Veyr now knows that the alliance is coming.";

        /// <summary>
        /// German Chapter VI, the longest chapter text. It has two {COMMANDER} tokens, one bold and
        /// one plain, and six size-21 name headings, each followed by a one-line role description.
        /// </summary>
        private const string GermanChapterSixText =
            "<size=30><b>Kapitel VI</b></size>\n\n" +
            "<size=25><b>Das Herz des Arc</b></size>\n\n" +
            "Die letzte Spur führt in einen Raumsektor, der auf keiner Karte der Konföderation existiert.\n\n" +
            "Dort befindet sich <b>Arc Prime</b>.\n\n" +
            "Eine künstliche Welt.\n\n" +
            "Größer als ein Planet.\n\n" +
            "Umgeben von gewaltigen Maschinenringen.\n\n" +
            "Im Zentrum wartet Lord Cassian Veyr.\n\n" +
            "Nun wird sein Plan deutlich.\n\n" +
            "Vor Millionen Jahren erschuf eine unbekannte Zivilisation das Arc-Netz, um autonome Kriegsmaschinen kontrollieren zu können.\n\n" +
            "Diese Maschinen wurden nach einem galaktischen Krieg deaktiviert.\n\n" +
            "Das Netz blieb zurück.\n\n" +
            "Cassian Veyr will die Kontrolle übernehmen.\n\n" +
            "Nicht über einige Kolonien.\n\n" +
            "Sondern über eine Armee, die seit Jahrmillionen schläft.\n\n" +
            "Die Allianz startet ihren letzten Angriff.\n\n" +
            "Unter dem Kommando von <b>{COMMANDER}</b> kämpfen zum ersten Mal alle sechs Kommandeure gemeinsam.\n\n" +
            "<size=21><b>Elara Voss</b></size>\n\n" +
            "führt schnelle Einheiten durch die äußeren Verteidigungsringe.\n\n" +
            "<size=21><b>Jarek Tal</b></size>\n\n" +
            "greift die befestigten Produktionszentren frontal an.\n\n" +
            "<size=21><b>Lyra Sen</b></size>\n\n" +
            "versucht gleichzeitig, Zugang zum Kern des Arc-Netzes zu erhalten.\n\n" +
            "<size=21><b>Darius Kane</b></size>\n\n" +
            "hält die Flottenkorridore offen und sichert den Nachschub der Allianz.\n\n" +
            "<size=21><b>Marcus Rhen</b></size>\n\n" +
            "hält die Verteidigungslinien stabil und organisiert Reparatur sowie Nachschub.\n\n" +
            "<size=21><b>Talia Rourke</b></size>\n\n" +
            "infiltriert die inneren Maschinenringe und markiert verborgene Arc-Knoten.\n\n" +
            "Der Spieler muss auf einer großen strategischen Karte mehrere Ziele gleichzeitig kontrollieren.\n\n" +
            "Energie.\n\n" +
            "Nachschub.\n\n" +
            "Produktionsanlagen.\n\n" +
            "Arc-Knoten.\n\n" +
            "Jeder verlorene Abschnitt verändert die Kräfteverhältnisse.\n\n" +
            "Schließlich erreichen die Truppen den zentralen Arc-Kern.\n\n" +
            "Dort wartet Cassian Veyr.\n\n" +
            "Doch Veyr hat längst erkannt, dass er den Krieg militärisch nicht mehr gewinnen kann.\n\n" +
            "Deshalb verbindet er sein eigenes Kommandosystem direkt mit Arc Prime.\n\n" +
            "Die letzte Schlacht beginnt.\n\n" +
            "Nicht zwischen zwei Armeen.\n\n" +
            "Sondern zwischen den mächtigsten Einheiten beider Seiten.\n\n" +
            "Der strategische Krieg wird zu einem direkten Duell.\n\n" +
            "Als Veyrs Kommandoeinheit schließlich fällt, beginnt Arc Prime zu kollabieren.\n\n" +
            "Lyra entdeckt nur noch eine Möglichkeit:\n\n" +
            "Das gesamte Netzwerk muss abgeschaltet werden.\n\n" +
            "Für immer.\n\n" +
            "{COMMANDER} gibt den Befehl.\n\n" +
            "Die Arc-Tore erlöschen.\n\n" +
            "Eines nach dem anderen.\n\n" +
            "In tausenden Sternensystemen verschwinden die künstlichen Horizonte.\n\n" +
            "Zum ersten Mal seit Jahrhunderten sind die Kolonien wieder voneinander getrennt.\n\n" +
            "Der Krieg ist gewonnen.\n\n" +
            "Doch die Menschheit hat den Preis ihres Sieges noch nicht verstanden.";

        /// <summary>
        /// English Chapter VI, with the same two {COMMANDER} tokens and six size-21 headings as the
        /// German, in the same order.
        /// </summary>
        private const string EnglishChapterSixText =
            "<size=30><b>Chapter VI</b></size>\n\n" +
            "<size=25><b>The Heart of the Arc</b></size>\n\n" +
            "The final trail leads to a sector of space that exists on no Confederation chart.\n\n" +
            "There lies <b>Arc Prime</b>.\n\n" +
            "An artificial world.\n\n" +
            "Larger than a planet.\n\n" +
            "Surrounded by immense machine rings.\n\n" +
            "At its center waits Lord Cassian Veyr.\n\n" +
            "His plan is now clear.\n\n" +
            "Millions of years ago, an unknown civilization created the Arc Network to control autonomous war machines.\n\n" +
            "Those machines were deactivated after a galactic war.\n\n" +
            "The network remained.\n\n" +
            "Cassian Veyr intends to seize control.\n\n" +
            "Not over a handful of colonies.\n\n" +
            "But over an army that has slept for millions of years.\n\n" +
            "The alliance launches its final assault.\n\n" +
            "Under the command of <b>{COMMANDER}</b>, all six commanders fight together for the first time.\n\n" +
            "<size=21><b>Elara Voss</b></size>\n\n" +
            "leads fast units through the outer defensive rings.\n\n" +
            "<size=21><b>Jarek Tal</b></size>\n\n" +
            "launches a frontal assault on the fortified production centers.\n\n" +
            "<size=21><b>Lyra Sen</b></size>\n\n" +
            "simultaneously attempts to gain access to the core of the Arc Network.\n\n" +
            "<size=21><b>Darius Kane</b></size>\n\n" +
            "keeps the fleet corridors open and secures the alliance's supply lines.\n\n" +
            "<size=21><b>Marcus Rhen</b></size>\n\n" +
            "keeps the defensive lines stable and organizes repairs and supplies.\n\n" +
            "<size=21><b>Talia Rourke</b></size>\n\n" +
            "infiltrates the inner machine rings and marks hidden Arc nodes.\n\n" +
            "On a vast strategic map, the player must control several objectives simultaneously.\n\n" +
            "Energy.\n\n" +
            "Supplies.\n\n" +
            "Production facilities.\n\n" +
            "Arc nodes.\n\n" +
            "Every lost sector shifts the balance of power.\n\n" +
            "Eventually, the troops reach the central Arc core.\n\n" +
            "Cassian Veyr is waiting there.\n\n" +
            "But Veyr has long understood that he can no longer win the war by military force.\n\n" +
            "So he connects his own command system directly to Arc Prime.\n\n" +
            "The final battle begins.\n\n" +
            "Not between two armies.\n\n" +
            "But between the most powerful units on either side.\n\n" +
            "The strategic war becomes a direct duel.\n\n" +
            "When Veyr's command unit finally falls, Arc Prime begins to collapse.\n\n" +
            "Lyra finds only one remaining option:\n\n" +
            "The entire network must be shut down.\n\n" +
            "Forever.\n\n" +
            "{COMMANDER} gives the order.\n\n" +
            "The Arc gates go dark.\n\n" +
            "One after another.\n\n" +
            "Across thousands of star systems, the artificial horizons disappear.\n\n" +
            "For the first time in centuries, the colonies are separated from one another again.\n\n" +
            "The war is won.\n\n" +
            "But humanity has yet to understand the price of its victory.";

        /// <summary>
        /// German epilogue. Unlike the chapters it has only a size-30 title and no size-25
        /// subtitle, and it contains no placeholder tokens.
        /// </summary>
        private const string GermanEpilogueText =
            "<size=30><b>Epilog</b></size>\n\n" +
            "Drei Monate später.\n\n" +
            "Asterion.\n\n" +
            "Auf einem stillgelegten Horchposten sitzt ein Techniker vor einem alten Empfangssystem.\n\n" +
            "Seit dem Zusammenbruch des Arc-Netzes empfängt die Station nur statisches Rauschen.\n\n" +
            "Dann erscheint ein Signal.\n\n" +
            "Ein einzelner Datenimpuls.\n\n" +
            "Nicht aus einem bekannten Sternensystem.\n\n" +
            "Nicht aus dem ehemaligen Arc-Netz.\n\n" +
            "Sondern aus dem Raum zwischen den Sternen.\n\n" +
            "Der Techniker öffnet die Nachricht.\n\n" +
            "Sie besteht aus nur vier Worten:\n\n" +
            "<b>ARC NETWORK SECONDARY ONLINE</b>\n\n" +
            "Dann erscheinen auf der Sternkarte sieben neue Punkte.\n\n" +
            "Der Techniker starrt auf den Bildschirm.\n\n" +
            "Und irgendwo weit außerhalb des bekannten Raumes beginnt sich etwas zu bewegen.";

        /// <summary>
        /// English epilogue, with the same layout as the German: a single title, no tokens, and one
        /// bold line in the middle.
        /// </summary>
        private const string EnglishEpilogueText =
            "<size=30><b>Epilogue</b></size>\n\n" +
            "Three months later.\n\n" +
            "Asterion.\n\n" +
            "At a decommissioned listening post, a technician sits before an old receiver array.\n\n" +
            "Since the collapse of the Arc Network, the station has received nothing but static.\n\n" +
            "Then a signal appears.\n\n" +
            "A single data pulse.\n\n" +
            "Not from any known star system.\n\n" +
            "Not from the former Arc Network.\n\n" +
            "But from the space between the stars.\n\n" +
            "The technician opens the message.\n\n" +
            "It consists of only four words:\n\n" +
            "<b>ARC NETWORK SECONDARY ONLINE</b>\n\n" +
            "Then seven new points appear on the star chart.\n\n" +
            "The technician stares at the screen.\n\n" +
            "And somewhere far beyond known space, something begins to move.";
        /// <summary>
        /// Current screen. An enum field starts at its zero-valued member, so a fresh instance
        /// shows whichever ScreenMode member has the value 0 until this is assigned.
        /// </summary>
        private ScreenMode screen;
        private bool usePrototypeArenaSoldiers;
        private bool prototypeWinterArenaActive;
        /// <summary>
        /// False by default, so a new instance is in offline play until an online match sets it.
        /// </summary>
        private bool onlineMatch;
        /// <summary>
        /// Forfeit win flag plus a time limit. The flag alone does not end anything;
        /// onlineForfeitVictoryUntil gives the point in time it is tied to.
        /// </summary>
        private bool onlineForfeitVictory;
        private float onlineForfeitVictoryUntil;
        /// <summary>
        /// Which Player this side controls online. It also starts at the enum's zero member, which
        /// is a real player value rather than "none".
        /// </summary>
        private Player onlineLocalPlayer;
        /// <summary>
        /// Online manager reference, null until assigned. Online work cannot run through it before
        /// then.
        /// </summary>
        private ArcBattleOnlineManager onlineManager;
        private bool onlinePopupOpen;
        /// <summary>
        /// Whether the join code box has focus, with its own on-screen keyboard handle, separate
        /// from the chat keyboard.
        /// </summary>
        private bool onlineJoinCodeFocused;
        private TouchScreenKeyboard onlineJoinCodeTouchKeyboard;

        private bool rankingsPopupOpen;
        private bool alliancesPanelOpen;
        /// <summary>
        /// League and period filters for the ranking view. Both start at their enum's zero member.
        /// </summary>
        private PlayerLeague rankingLeague;
        private RankingPeriod rankingPeriod;
        /// <summary>
        /// Year and month for the ranking history. Both start at 0, and 0 is outside the 1 to 12
        /// month range that DateTime accepts, so they must be set before being used to build a
        /// DateTime.
        /// </summary>
        private int rankingHistoryYear;
        private int rankingHistoryMonth;
        /// <summary>
        /// Ranking list scroll offset, with the drag pointer id and last pointer position for
        /// scrolling by drag.
        /// </summary>
        private Vector2 rankingScroll;
        private int rankingScrollDragPointer;
        private Vector2 rankingScrollLastPointer;
        private bool focusRankingPlayerName;
        /// <summary>
        /// Commander name popup state. The setup field enum selects which input is active, and a
        /// separate keyboard handle belongs to it.
        /// </summary>
        private bool commanderNamePopupOpen;
        private bool commanderNameSaving;
        private CommanderSetupField commanderSetupField;
        private TouchScreenKeyboard commanderSetupTouchKeyboard;
        private bool focusRankingSearch;
        /// <summary>
        /// Starts false, so no confirmation for a name change is shown until requested.
        /// </summary>
        private bool rankingNameChangeConfirmationOpen;
        /// <summary>
        /// Profile popup state is spread across many independent bools: open, editing, loading,
        /// saving, admin busy, account busy, and several dialogs. Each starts false.
        /// </summary>
        private bool playerProfileOpen;
        private bool playerProfileEditing;
        private bool playerProfileLoading;
        private bool playerProfileSaving;
        private bool playerProfileAdminBusy;
        private bool playerAccountBusy;
        private bool playerProfileDeleteConfirmationOpen;
        /// <summary>
        /// Distinguishes a delete confirmation for one's own account from one for another player,
        /// within the same confirmation dialog.
        /// </summary>
        private bool playerProfileOwnDeleteConfirmation;
        private bool playerProfileBanDialogOpen;
        private bool playerRewardsPopupOpen;
        /// <summary>
        /// Admin view of a player's account status, null until loaded.
        /// </summary>
        private AdminPlayerAccountStatusData playerProfileAdminStatus;
        private bool playerHonorsOpen;
        /// <summary>
        /// Honors list scrolling supports both mouse drag and touch. Touch keeps its start point
        /// and a moved flag, so a touch that never moved can be treated differently from one that
        /// did.
        /// </summary>
        private Vector2 playerHonorsScroll;
        private bool playerHonorsScrollDragging;
        private Vector2 playerHonorsScrollLastPointer;
        private bool playerHonorsTouchScrolling;
        private bool playerHonorsTouchMoved;
        private Vector2 playerHonorsTouchStart;
        private Vector2 playerHonorsTouchLastPointer;
        /// <summary>
        /// The award whose details are shown, null when none is selected.
        /// </summary>
        private PlayerAwardData playerAwardDetail;
        private bool playerPrestigeSelection;
        /// <summary>
        /// Profile currently being viewed, which need not be the local player's own. It starts
        /// null.
        /// </summary>
        private PlayerProfileData viewedPlayerProfile;
        private bool focusPlayerProfileBio;
        private bool playerProfileDiscordConsentOpen;
        /// <summary>
        /// Faction and start index for the commander row on the profile, plus swipe tracking. The
        /// swipe start point is only meaningful while profileCommanderSwipeActive is true.
        /// </summary>
        private int profileCommanderFaction;
        private int profileCommanderStart;
        private bool profileCommanderSwipeActive;
        private Vector2 profileCommanderSwipeStart;
        /// <summary>
        /// Reward and credits administration state. The credits cursor is a caret index and must
        /// stay within the length of the edited text.
        /// </summary>
        private bool rewardAdministrationSearching;
        private bool focusRewardAdministrationSearch;
        private bool creditsAdministrationBusy;
        private bool creditsAdministrationFocused;
        private int creditsAdministrationCursor;
        private Vector2 creditsAdministrationScroll;
        /// <summary>
        /// Service references are declared by interface where one exists, so any class implementing
        /// IPlayerProfileService, IRankingService, IArcBattleBotAdministrationService or
        /// IArcBattleMatchResultBackend can be assigned. All start null.
        /// </summary>
        private IPlayerProfileService playerProfileService;
        private IRankingService rankingService;
        private IArcBattleBotAdministrationService botAdministrationService;
        private ArcBattleAnnouncementService announcementService;
        private ArcBattleMessagingService messagingService;
        private ArcBattleBugReportService bugReportService;
        private IArcBattleMatchResultBackend matchResultBackend;
        /// <summary>
        /// Rating of the quick match bot as a long, paired with quickMatchBotActive. The rating
        /// only matters while that flag is true.
        /// </summary>
        private long quickMatchBotRating;
        private bool quickMatchBotActive;
        /// <summary>
        /// The loaded ranking page, search results and the local player's own entry. All start
        /// null, so they need null checks before first load.
        /// </summary>
        private RankingDataPage rankingPage;
        private IReadOnlyList<PlayerRankingEntry> rankingSearchResults;
        private PlayerRankingEntry currentPlayerRanking;
        /// <summary>
        /// Zero-based page index by its default of 0, with loading and refresh-pending flags and a
        /// request generation counter that starts at 0.
        /// </summary>
        private int rankingPageIndex;
        private bool rankingLoading;
        private bool rankingRefreshPending;
        private int rankingRequestGeneration;
        /// <summary>
        /// A received direct challenge, null when there is none.
        /// </summary>
        private DirectChallengeResponse incomingDirectChallenge;
        /// <summary>
        /// Ranking page size of 100. Rank 250 falls on page (250 − 1) / 100 = 2 in zero-based
        /// integer division, which covers ranks 201 to 300.
        /// </summary>
        private const int RankingPageSize = 100;
        /// <summary>
        /// Search results are capped at 50, half a ranking page.
        /// </summary>
        private const int RankingSearchLimit = 50;
        /// <summary>
        /// Rank distance of 5 for direct challenges. Read as five on each side, rank 20 would reach
        /// ranks 15 to 25, eleven ranks including its own.
        /// </summary>
        private const int DirectChallengeRankRange = 5;
        /// <summary>
        /// Retry settings for a pending match result: 6 tries spaced 3000 ms apart add up to 18000
        /// ms, 18 seconds of waiting if every try waits the full delay.
        /// </summary>
        private const int MatchResultPendingRetryCount = 6;
        private const int MatchResultPendingRetryDelayMilliseconds = 3000;
        /// <summary>
        /// Alliance history loading flag with its own request generation counter, separate from the
        /// ranking counter.
        /// </summary>
        private bool allianceHistoryLoading;
        private int allianceHistoryRequestGeneration;
        /// <summary>
        /// Alliance list filter, the selected alliance, the player's own alliance and the loaded
        /// details, kept as separate references so browsing another alliance does not replace the
        /// player's own.
        /// </summary>
        private AllianceFilter allianceFilter;
        private AllianceData selectedAlliance;
        private AllianceData playerAlliance;
        private AllianceData allianceDetails;
        /// <summary>
        /// Alliance list, application, member and detail areas each keep their own scroll offset
        /// and drag pointer, so one area's drag does not move another.
        /// </summary>
        private Vector2 allianceScroll;
        private Vector2 allianceScrollLastPointer;
        private int allianceScrollDragPointer;
        private Vector2 allianceApplicationScroll;
        private Vector2 allianceDetailMemberScroll;
        private Vector2 allianceMemberScrollLastPointer;
        private Vector2 allianceDetailScrollLastPointer;
        private int allianceMemberScrollDragPointer;
        private int allianceDetailScrollDragPointer;
        /// <summary>
        /// Emblem choice for a new alliance. With AllianceEmblemCount at 10, valid indices are 0
        /// through 9 if the count bounds it.
        /// </summary>
        private int allianceCreateEmblem;
        /// <summary>
        /// Recruitment setting and bot permission for a new alliance; the enum starts at its zero
        /// member and the bool at false.
        /// </summary>
        private AllianceRecruitmentStatus allianceCreateRecruitment;
        private bool allianceAllowBots;
        private bool allianceLoading;
        private bool allianceCreating;
        private bool allianceOperationBusy;
        private bool allianceApplicationsView;
        private bool allianceInvitationsView;
        private bool allianceMembersView;
        /// <summary>
        /// Alliance popup and view switches. The applications, invitations and members views are
        /// separate bools, so nothing in their types forces only one of them to be on.
        /// </summary>
        private bool allianceDescriptionPopupOpen;
        private bool allianceDetailsPopupOpen;
        private bool allianceDetailsLoading;
        private int allianceDetailsRequestGeneration;
        /// <summary>
        /// One focus request flag per alliance text field: search, name, tag, description and
        /// message to all.
        /// </summary>
        private bool focusAllianceSearch;
        private bool focusAllianceName;
        private bool focusAllianceTag;
        private bool focusAllianceDescription;
        private bool focusAllianceMessageToAll;
        /// <summary>
        /// Number of alliance emblems, 10.
        /// </summary>
        private const int AllianceEmblemCount = 10;
        /// <summary>
        /// Story and popup switches, one bool per popup, including one for each of the six chapters
        /// and the epilogue. Each starts false.
        /// </summary>
        private bool soundPopupOpen;
        private bool storyIntroPopupOpen;
        private bool storyPopupOpen;
        /// <summary>
        /// The chapter for the mission popup as an int. It starts at 0, which matches none of
        /// chapters one to six.
        /// </summary>
        private int storyMissionPopupChapter;
        private bool commanderBioPopupOpen;
        private bool enemyBioPopupOpen;
        private bool enemyRosterPopupOpen;
        private bool profileOpenedFromBoard;
        /// <summary>
        /// A pending enemy chapter number, also an int defaulting to 0.
        /// </summary>
        private int pendingEnemyChapter;
        private bool chapterOnePopupOpen;
        private bool chapterTwoPopupOpen;
        private bool chapterThreePopupOpen;
        private bool chapterFourPopupOpen;
        private bool chapterFivePopupOpen;
        private bool chapterSixPopupOpen;
        private bool epiloguePopupOpen;
        private MissionDefinition selectedChapterOneMission;
        /// <summary>
        /// Progress flags paired by name with the key strings declared earlier. They start false on
        /// each new instance whatever was saved before, so they need to be read back from storage
        /// to reflect earlier progress.
        /// </summary>
        private bool storyIntroConfirmed;
        private bool adminMissionsUnlocked;
        private bool chapterOneCompleted;
        private bool chapterTwoCompleted;
        private bool chapterThreeCompleted;
        private bool chapterFourCompleted;
        private bool chapterFiveCompleted;
        private bool chapterSixCompleted;
        private bool epilogueSeen;
        /// <summary>
        /// Intro text scroll position and its maximum, with the drag pointer and last drag point
        /// for touch scrolling.
        /// </summary>
        private Vector2 storyIntroScrollPosition;
        private float storyIntroMaxScroll;
        private int storyIntroDragPointer;
        private Vector2 storyIntroLastDragPoint;
        /// <summary>
        /// Working copies of the sound settings for the sound popup, kept apart from the live
        /// AudioSource fields so changes can be applied or dropped together.
        /// </summary>
        private bool draftMusicOn;
        private bool draftSfxOn;
        private bool draftSpeechOn;
        private float draftMusicVolume;
        private float draftSfxVolume;
        /// <summary>
        /// Random map switch and its biome. The biome only matters while randomMap is true.
        /// </summary>
        private bool randomMap;
        private bool matchSetupOpen;
        private MapBiome randomMapBiome;
        /// <summary>
        /// GridPos must be a value type, since it appears as GridPos? further down. So selected
        /// always holds some position, and hasSelection decides whether it counts; the same pairing
        /// applies to hasInspectedCell and inspectedCell.
        /// </summary>
        private bool hasSelection;
        private GridPos selected;
        private bool hasInspectedCell;
        private GridPos inspectedCell;
        /// <summary>
        /// Collapse state and current offset of the board side panel, plus the pointer-down state,
        /// start point and starting offset of a drag on its tab.
        /// </summary>
        private bool boardPanelCollapsed;
        private float boardPanelOffset;
        private bool boardPanelTabPointerDown;
        private Vector2 boardPanelTabPointerStart;
        private float boardPanelTabOffsetStart;
        /// <summary>
        /// Awaiting an aircraft drop target, with the cell the aircraft came from.
        /// </summary>
        private bool awaitingAircraftDrop;
        private GridPos dropAircraft;
        /// <summary>
        /// Each targeted action below keeps its own waiting flag, the acting UnitState and usually
        /// its origin cell. The flag says whether a target is wanted; the unit and origin fields
        /// are only meaningful while their flag is true.
        /// </summary>
        private bool awaitingAirStrikeTarget;
        private UnitState airStrikeOfficer;
        private bool awaitingLyraGateTarget;
        private UnitState lyraGateOfficer;
        private GridPos lyraGateOrigin;
        private bool awaitingTaliaRetreat;
        private UnitState taliaRetreatUnit;
        private GridPos taliaRetreatOrigin;
        /// <summary>
        /// Two waiting flags share one officer and origin pair for the gate action and the
        /// conversion action. Both actions read the same stored unit and origin, so setting one
        /// overwrites what the other stored.
        /// </summary>
        private bool awaitingCassianGateTarget;
        private bool awaitingCassianConversionTarget;
        private UnitState cassianActionOfficer;
        private GridPos cassianActionOrigin;
        private bool awaitingMaraTakeoverTarget;
        private UnitState maraTakeoverOfficer;
        private GridPos maraTakeoverOrigin;
        /// <summary>
        /// Gate choice dialog state: whether it is open and which gate cell it concerns.
        /// </summary>
        private bool cassianGateChoiceOpen;
        private GridPos cassianGateChoiceGate;
        private bool awaitingKaelBlitzkriegTarget;
        private UnitState kaelBlitzkriegOfficer;
        private GridPos kaelBlitzkriegOrigin;
        private bool awaitingJarekBreachingOrderTarget;
        private UnitState jarekBreachingOrderOfficer;
        private GridPos jarekBreachingOrderOrigin;
        /// <summary>
        /// Generic pending unit ability: the unit, its origin and which UnitAbilityType it is. The
        /// enum starts at its zero member even when nothing is pending.
        /// </summary>
        private bool awaitingUnitAbilityTarget;
        private UnitState unitAbilityUnit;
        private GridPos unitAbilityOrigin;
        private UnitAbilityType pendingUnitAbility;
        /// <summary>
        /// Gate choice dialog for the Lyra gate action, holding both the gate cell and the cell of
        /// the acting unit.
        /// </summary>
        private bool lyraGateChoiceOpen;
        private GridPos lyraGateChoiceGate;
        private GridPos lyraGateChoiceLyra;
        /// <summary>
        /// Nullable cell of an air strike impact; null means no impact is marked.
        /// airStrikeImpactUntil gives the time limit for the marked cell.
        /// </summary>
        private GridPos? airStrikeImpactCell;
        private float airStrikeImpactUntil;
        /// <summary>
        /// Texture, board position and start time for the tactical drop animation. Elapsed time is
        /// the current time minus tacticalDropAnimationStartedAt.
        /// </summary>
        private Texture2D tacticalDropAircraftTexture;
        private GridPos tacticalDropAnimationPosition;
        private float tacticalDropAnimationStartedAt;
        /// <summary>
        /// Separate AudioSources for music and sound effects, so each can have its own volume and
        /// be stopped without affecting the other.
        /// </summary>
        private AudioSource musicSource;
        private AudioSource sfxSource;
        /// <summary>
        /// Menu, arena, link and popup textures, all null until loaded. Unity's overloaded ==
        /// reports a destroyed texture as null even while the C# reference is still set.
        /// </summary>
        private Texture2D menuBackdrop;
        private Texture2D menuParticleTexture;
        private Texture2D pvpPopupButtonTexture;
        private Texture2D tacticalMapPanelHandleTexture;
        private Material terrainRotationMaterial;
        private Material terrainRoadNormalizationMaterial;
        private Texture2D menuLandscapeBackdrop;
        private Texture2D developmentLinkTexture;
        private Texture2D discordLinkTexture;
        private Texture2D kickstarterLinkTexture;
        private Texture2D youtubeLinkTexture;
        private Texture2D arcBattleWebsiteTexture;
        private Texture2D reportBugTexture;
        private Texture2D deleteAccountTexture;
        private Texture2D arenaBackdrop;
        private Texture2D terrainArenaBackdrop;
        private Texture2D soundPopupChrome;
        /// <summary>
        /// Static textures are shared by every ArchBattleGame instance and outlive any single
        /// component. If one instance destroys such a texture, every other instance sees it as
        /// null.
        /// </summary>
        private static Texture2D signalFramePanelChrome;
        private static Texture2D signalFramePopupChrome;
        private static Texture2D signalFrameRosterChrome;
        /// <summary>
        /// Commander profile sheets, two for each of the first two factions and one for the third.
        /// Each is a separate texture reference starting null.
        /// </summary>
        private Texture2D helionCommanderProfiles1;
        private Texture2D helionCommanderProfiles2;
        private Texture2D dominionCommanderProfiles1;
        private Texture2D dominionCommanderProfiles2;
        private Texture2D vanguardCommanderProfiles;
        /// <summary>
        /// A fourth static frame texture, shared in the same way as the three signal frames above.
        /// </summary>
        private static Texture2D signalOfficerFrameChrome;
        /// <summary>
        /// Concept art sheets for commanders and enemies, split by figure type.
        /// </summary>
        private Texture2D commanderMaleConcepts;
        private Texture2D commanderFemaleConcepts;
        private Texture2D enemyMaleConcepts;
        private Texture2D enemyFemaleConcepts;
        /// <summary>
        /// Board atlas and icon sheets, plus terrain textures for the story map.
        /// </summary>
        private Texture2D boardFactionAtlas;
        private Texture2D boardStatIcons;
        private Texture2D boardActionIcons;
        private Texture2D storyPlainTexture;
        private Texture2D storyWaterTexture;
        private Texture2D storyIndustrialTexture;
        private Texture2D storyLandingTexture;
        private Texture2D storyArcTexture;
        private Texture2D storyBridgeTexture;

        /// <summary>
        /// GUI styles start null and are filled in before use. Any OnGUI code that reaches them
        /// first must create them or it hits a null reference.
        /// </summary>
        private GUIStyle titleStyle;
        private GUIStyle brandTitleStyle;
        private GUIStyle brandShadowStyle;
        private GUIStyle victoryTitleStyle;
        private GUIStyle subtitleStyle;
        private GUIStyle labelStyle;
        private GUIStyle smallStyle;
        private GUIStyle controlHintStyle;
        private GUIStyle versionStyle;
        private GUIStyle buttonStyle;
        private GUIStyle victoryRestartButtonStyle;
        private GUIStyle difficultyButtonStyle;
        private GUIStyle difficultyLabelStyle;
        private GUIStyle difficultySelectedStyle;
        private GUIStyle soundOnSelectedStyle;
        private GUIStyle soundOffSelectedStyle;
        private GUIStyle cellStyle;
        private GUIStyle badgeStyle;
        private GUIStyle boostBadgeStyle;
        private GUIStyle menuHotspotStyle;
        private GUIStyle popupTitleStyle;
        private GUIStyle popupLabelStyle;
        private GUIStyle popupChoiceStyle;
        private GUIStyle popupActionStyle;
        private GUIStyle storyBodyStyle;
        private GUIStyle boardButtonLabelStyle;
        private GUIStyle joinCodeInputStyle;
        private GUIStyle pvpPopupButtonStyle;
        private GUIStyle directChallengeButtonStyle;
        private GUIStyle boardPanelFrameStyle;
        private GUIStyle rankingTitleStyle;
        private GUIStyle rankingHeaderStyle;
        private GUIStyle rankingRowStyle;
        private GUIStyle rankingMutedStyle;
        private GUIStyle rankingInputStyle;
        private GUIStyle boardHeaderStyle;
        private GUIStyle boardRoundStyle;
        private GUIStyle boardUnitNameStyle;
        private GUIStyle boardDescriptionStyle;
        private GUIStyle storyObjectiveStyle;
        private GUIStyle boardStatLabelStyle;
        private GUIStyle boardStatValueStyle;

        /// <summary>
        /// Arena duel participants: source and target cells, their UnitState objects, per-side
        /// configs, positions and visual state, declared as matching attacker and defender pairs.
        /// </summary>
        private GridPos arenaFrom;
        private GridPos arenaTo;
        private UnitState arenaAttacker;
        private UnitState arenaDefender;
        private ArenaUnitConfig attackerConfig;
        private ArenaUnitConfig defenderConfig;
        private Vector2 attackerPosition;
        private Vector2 defenderPosition;
        private ArenaUnitVisualState attackerUnitVisual;
        private ArenaUnitVisualState defenderUnitVisual;
        /// <summary>
        /// Hit points for each side as floats, so damage can take fractional values.
        /// </summary>
        private float attackerHp;
        private float defenderHp;
        /// <summary>
        /// Shot counts and last-shot times for each side. The difference between the current time
        /// and attackerShotAt gives the time since that side last fired.
        /// </summary>
        private int attackerShots;
        private int defenderShots;
        private float attackerShotAt;
        private float defenderShotAt;
        /// <summary>
        /// Per-side ready times and active windows for special abilities. A "ReadyAt" value of 0 is
        /// already in the past, so each ability counts as ready at the start of a duel unless set
        /// otherwise.
        /// </summary>
        private float attackerElaraFireLineReadyAt;
        private float defenderElaraFireLineReadyAt;
        private float attackerElaraFireLineUntil;
        private float defenderElaraFireLineUntil;
        /// <summary>
        /// Number of salvos in the active fire line per side, an int starting at 0.
        /// </summary>
        private int attackerElaraFireLineSalvos;
        private int defenderElaraFireLineSalvos;
        private float attackerCassianLargeNetReadyAt;
        private float defenderCassianLargeNetReadyAt;
        private float attackerJarekBreacherReadyAt;
        private float defenderJarekBreacherReadyAt;
        private float attackerDariusInterceptorReadyAt;
        private float defenderDariusInterceptorReadyAt;
        private float attackerNyxSignalReadyAt;
        private float defenderNyxSignalReadyAt;
        private float attackerMaraTakeoverReadyAt;
        private float defenderMaraTakeoverReadyAt;
        private float attackerKaelRamReadyAt;
        private float defenderKaelRamReadyAt;
        /// <summary>
        /// Per-side switch between upper and lower barrel by its name, so alternate shots can come
        /// from alternating positions.
        /// </summary>
        private bool attackerDariusUpperBarrel;
        private bool defenderDariusUpperBarrel;
        /// <summary>
        /// Breaching order state exists for the attacker only; there is no defender counterpart.
        /// </summary>
        private bool attackerJarekBreachingOrderActive;
        /// <summary>
        /// Countdown timings: a 3-unit delay before action and a 0.75 fight display, 3.75 together.
        /// </summary>
        private const float ArenaCountdownActionDelay = 3f;
        private const float ArenaCountdownFightDuration = 0.75f;
        /// <summary>
        /// Dash settings: 125 distance over 0.16 is an average rate of about 781 per unit of time.
        /// The 3.5 cooldown is about 22 times the dash length, so most of the cycle is spent
        /// waiting.
        /// </summary>
        private const float ArenaDashCooldown = 3.5f;
        private const float ArenaDashDuration = 0.16f;
        private const float ArenaDashDistance = 125f;
        /// <summary>
        /// Supply claim span of 0.65, shorter than one hazard interval of 0.75.
        /// </summary>
        private const float ArenaSupplyClaimDuration = 0.65f;
        /// <summary>
        /// Shield span of 4, less than the 5 of a hazard.
        /// </summary>
        private const float ArenaShieldDuration = 4f;
        /// <summary>
        /// Taken as a circle radius, 65 gives a 130-wide zone. A point offset by (60, 30) is about
        /// 67.1 away and falls just outside.
        /// </summary>
        private const float ArenaCriticalZoneRadius = 65f;
        /// <summary>
        /// Hazard timing: 2 of warning, then 5 of duration split into 0.75 intervals. Six full
        /// intervals take 4.5 and leave 0.5. The 0.3 flight fits inside one interval.
        /// </summary>
        private const float ArenaHazardWarning = 2f;
        private const float ArenaHazardDuration = 5f;
        private const float ArenaHazardInterval = 0.75f;
        private const float ArenaHazardFlight = 0.3f;
        /// <summary>
        /// Hazard cell size of 50, so a 200-wide area spans four cells per row.
        /// </summary>
        private const float ArenaHazardCell = 50f;
        /// <summary>
        /// Special supply arrival span of 2, equal to the hazard warning.
        /// </summary>
        private const float SpecialSupplyArrivalDuration = 2f;
        /// <summary>
        /// Explosion radius of 100, larger than the critical zone radius of 65.
        /// </summary>
        private const float MysteryExplosionRadius = 100f;
        /// <summary>
        /// Pause flag and remaining countdown for the arena.
        /// </summary>
        private bool arenaPaused;
        private float arenaCountdownRemaining;
        /// <summary>
        /// Latest movement, fire state and receipt time of the remote side's input. The receipt
        /// time allows the age of the input to be worked out against the current time.
        /// </summary>
        private Vector2 remoteArenaMovement;
        private bool remoteArenaFire;
        private float remoteArenaInputReceivedAt;
        /// <summary>
        /// Offset applied to GUI drawing as a Vector2, zero by default.
        /// </summary>
        private Vector2 guiOffset;
        private bool boardPointerDown;
        private Vector2 boardStatusScroll;
        /// <summary>
        /// Story map view origin as row and column, both starting at 0.
        /// </summary>
        private int storyViewRow;
        private int storyViewColumn;
        /// <summary>
        /// Story map drag tracking. storyMapDragMoved separates a drag from a tap once
        /// StoryMapDragThreshold is passed, and the remainder keeps sub-step movement so small
        /// moves add up rather than being lost.
        /// </summary>
        private bool storyMapDragActive;
        private bool storyMapDragMoved;
        private Vector2 storyMapDragStart;
        private Vector2 storyMapDragLast;
        private Vector2 storyMapDragRemainder;
        /// <summary>
        /// Pinch tracking: the last finger distance, a zoom remainder that carries leftover change
        /// between steps, and the next time a zoom step is allowed, spaced by
        /// StoryPinchZoomCooldown.
        /// </summary>
        private bool storyPinchGestureActive;
        private float storyPinchLastDistance;
        private float storyPinchZoomRemainder;
        private float storyPinchNextZoomAt;
        /// <summary>
        /// The action waiting on the current confirmation dialog; the enum starts at its zero
        /// member.
        /// </summary>
        private ConfirmationAction confirmationAction;
        /// <summary>
        /// Factory production popup and the cell it belongs to, plus the cell where the board
        /// pointer went down.
        /// </summary>
        private bool factoryProductionPopupOpen;
        private GridPos factoryProductionCell;
        private GridPos boardPointerDownCell;
        /// <summary>
        /// Shot, hit and loss counters for each player. An accuracy figure such as 6 hits from 8
        /// shots (75 percent) needs shots above 0 before dividing.
        /// </summary>
        private int shotsP1;
        private int shotsP2;
        private int hitsP1;
        private int hitsP2;
        private int lossesP1;
        private int lossesP2;
        /// <summary>
        /// Map creator tool, terrain, terrain dropdown group, boost, unit, owner and slot
        /// selections. All enum values start at their zero members.
        /// </summary>
        private MapCreatorTool mapCreatorTool;
        private TerrainType mapCreatorTerrain;
        private TerrainDropdownGroup mapCreatorTerrainDropdown;
        private BoostType mapCreatorBoost;
        private UnitType mapCreatorUnit;
        private Player mapCreatorOwner;
        private int mapCreatorSlot;
        /// <summary>
        /// True while painting tiles; the selected tile pairs with mapCreatorHasSelectedTile in the
        /// same way as hasSelection and selected.
        /// </summary>
        private bool mapCreatorPainting;
        private bool mapCreatorHasSelectedTile;
        private GridPos mapCreatorSelectedTile;
        /// <summary>
        /// Pan offset of the creator map, zero by default.
        /// </summary>
        private Vector2 mapCreatorPan;
        /// <summary>
        /// Latch for right-button erase, so one held press is handled as one action.
        /// </summary>
        private bool mapCreatorRightEraseLatch;
        /// <summary>
        /// Special and officer settings dialogs, each tied to the cell it opened for.
        /// </summary>
        private bool creatorSpecialSettingsOpen;
        private GridPos creatorSpecialSettingsCell;
        private bool creatorOfficerSettingsOpen;
        private GridPos creatorOfficerSettingsCell;
        private bool creatorOfficerLibraryOpen;
        /// <summary>
        /// The custom map or story mission being played, each null when not in use, and the next
        /// autosave time for a running match.
        /// </summary>
        private CustomMapDefinition activeCustomMap;
        private MissionDefinition activeStoryMission;
        private float nextActiveMatchAutosaveAt;
        /// <summary>
        /// Creator tab, active text field and caret index, plus the mission being edited.
        /// </summary>
        private MapCreatorTab mapCreatorTab;
        private CreatorTextField creatorTextField;
        private int creatorTextCursor;
        private MissionDefinition creatorMission;
        /// <summary>
        /// Creator modes for editing a standard map and for building an admin quick match test,
        /// with the test map kept until it is used.
        /// </summary>
        private bool creatorEditingStandardMap;
        private bool creatingAdminQuickMatchTest;
        private CustomMapDefinition pendingAdminQuickMatchTestMap;
        /// <summary>
        /// Creator library, editors and dialogs. Save and delete confirmations each hold the
        /// mission they refer to, so confirming acts on that stored mission rather than on the
        /// current selection.
        /// </summary>
        private bool creatorLibraryOpen;
        private bool creatorCharacterLibraryOpen;
        private bool creatorTextEditorOpen;
        private Vector2 creatorTextEditorScroll;
        private bool creatorStoryEditorOpen;
        private bool creatorSaveConfirmationOpen;
        private MissionDefinition pendingCreatorSave;
        private bool creatorDeleteConfirmationOpen;
        private MissionDefinition pendingCreatorDelete;
        private bool creatorObjectiveSummaryOpen;
        private Vector2 creatorObjectiveSummaryScroll;
        private Vector2 creatorStoryScroll;
        /// <summary>
        /// Library page index, zero-based by its default.
        /// </summary>
        private int creatorLibraryPage;
        private TouchScreenKeyboard creatorTouchKeyboard;
        /// <summary>
        /// Character editor state: language switch, selected index, a draft copy of the profile,
        /// scroll positions, text field and caret, and a delete confirmation.
        /// </summary>
        private bool adminCharacterEditorOpen;
        private bool adminCharacterEnglish;
        private int adminCharacterSelection;
        private CharacterProfileData adminCharacterDraft;
        private Vector2 adminCharacterStoryScroll;
        private Vector2 adminCharacterListScroll;
        private AdminCharacterTextField adminCharacterTextField;
        private int adminCharacterTextCursor;
        private bool adminCharacterDeleteConfirmationOpen;
        /// <summary>
        /// Story text editor state with its own language switch, scroll, focus and caret.
        /// </summary>
        private bool adminStoryEditorOpen;
        private bool adminStoryEnglish;
        private Vector2 adminStoryScroll;
        private bool adminStoryTextFocused;
        private int adminStoryTextCursor;
        /// <summary>
        /// Month for the admin ranking action. A DateTime field defaults to DateTime.MinValue,
        /// which is not a meaningful month and has to be assigned before use.
        /// </summary>
        private DateTime adminRankingMonth;
        /// <summary>
        /// Confirmation and busy flags for the monthly admin action.
        /// </summary>
        private bool adminMonthlyConfirmationOpen;
        private bool adminMonthlyBusy;
        /// <summary>
        /// Bot administration data, scroll, busy state, text field, caret, select-all flag,
        /// keyboard handle, scroll drag state and the bot being renamed.
        /// </summary>
        private BotAdministrationData botAdministrationData;
        private Vector2 botAdministrationScroll;
        private bool botAdministrationBusy;
        private bool botAdminEnabled;
        private BotAdministrationField botAdministrationField;
        private int botAdministrationTextCursor;
        private bool botAdministrationSelectAll;
        private TouchScreenKeyboard botAdministrationTouchKeyboard;
        private bool botAdministrationScrollDragging;
        private Vector2 botAdministrationLastPointer;
        private BotAdministrationEntry botAdministrationRenameBot;
        /// <summary>
        /// Award overview open state and its scroll with drag tracking.
        /// </summary>
        private bool awardOverviewOpen;
        private Vector2 awardOverviewScroll;
        private bool awardOverviewScrollDragging;
        private Vector2 awardOverviewLastPointer;
        /// <summary>
        /// The current announcement, any maintenance notice that blocks play, and an admin draft,
        /// each null when absent.
        /// </summary>
        private ArcBattleAnnouncement currentAnnouncement;
        private ArcBattleAnnouncement blockingMaintenance;
        private ArcBattleAnnouncement adminAnnouncementDraft;
        /// <summary>
        /// Scrolling for the announcement message, with its maximum and drag state.
        /// </summary>
        private Vector2 announcementPopupMessageScroll;
        private float announcementPopupMessageMaxScroll;
        private bool announcementPopupMessageScrollDragging;
        private Vector2 announcementPopupMessageLastPointer;
        private Vector2 adminAnnouncementListScroll;
        /// <summary>
        /// Announcement busy and initialization flags, plus the next poll time.
        /// </summary>
        private bool announcementBusy;
        private bool announcementsInitialized;
        /// <summary>
        /// Start-up progress flags. Each starts false, so profile set-up and login continuation
        /// count as not done until set.
        /// </summary>
        private bool profileInitializationComplete;
        private bool loginContinuationCompleted;
        /// <summary>
        /// Starts false, so gameplay is not blocked until something sets it.
        /// </summary>
        private bool gameplayBlocked;
        private float nextAnnouncementPollAt;
        /// <summary>
        /// Announcement admin text field, caret, message scroll and keyboard handle.
        /// </summary>
        private AnnouncementAdministrationField announcementAdministrationField;
        private int announcementAdministrationCursor;
        private Vector2 announcementAdministrationMessageScroll;
        private TouchScreenKeyboard announcementAdministrationTouchKeyboard;
        /// <summary>
        /// Bug report popup state: submitted and busy flags, text field, caret and keyboard handle.
        /// </summary>
        private bool bugReportPopupOpen;
        private bool bugReportSubmitted;
        private bool bugReportBusy;
        private BugReportField bugReportField;
        private int bugReportTextCursor;
        private TouchScreenKeyboard bugReportTouchKeyboard;
        /// <summary>
        /// Admin bug report view: the selected report, scroll, busy flag, unread count, next poll
        /// time and delete confirmation.
        /// </summary>
        private ArcBattleBugReport selectedAdminBugReport;
        private Vector2 adminBugReportScroll;
        private bool adminBugReportBusy;
        private int unreadAdminBugReportCount;
        private float nextAdminBugReportPollAt;
        private bool adminBugReportDeleteConfirmationOpen;
        /// <summary>
        /// Online messaging settings and editing state: enabled, world chat posting, webhook
        /// configured, busy, field, caret, select-all and keyboard handle.
        /// </summary>
        private bool onlineMessagingEnabled;
        private bool onlineMessagingPostToWorldChat;
        private bool onlineMessagingWebhookConfigured;
        private bool onlineMessagingBusy;
        private OnlineMessagingField onlineMessagingField;
        private int onlineMessagingCursor;
        private bool onlineMessagingSelectAll;
        private TouchScreenKeyboard onlineMessagingTouchKeyboard;
        /// <summary>
        /// Options for a global system message, with its own busy flag.
        /// </summary>
        private bool globalSystemMessageToDiscord;
        private bool globalSystemMessageBusy;
        /// <summary>
        /// Honors grid of six columns at 116 by 110 per cell, 696 wide. Thirteen honors would take
        /// three rows, 330 high.
        /// </summary>
        private const int PlayerHonorsColumns = 6;
        private const float PlayerHonorsCellWidth = 116f;
        private const float PlayerHonorsCellHeight = 110f;
    }

}
