/*
 * Holds the fixed layout and content tables for the game's menus, dialogs, admin screens and touch
 * controls, as static readonly fields of the partial ArchBattleGame class that the rest of the
 * class reads. Each Rect is built as (x, y, width, height) in one shared coordinate space. In this
 * file the largest right edge is 1250 and the touch zones reach down to 720. Many panels are
 * centred on x = 640, and several on (640, 360). Beside the rectangles sit supply texture paths,
 * chat smiley tables, story zoom steps, commander names with German and English biographies, the
 * palette colours and the unit types for factory production.
 */
using System;
using Unity.Collections;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.CloudCode;
using Unity.Services.CloudSave;
using Unity.Services.Core;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Exceptions;
using Unity.Services.Leaderboards.Models;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Random = System.Random;
using Key = UnityEngine.InputSystem.Key;
using Keyboard = UnityEngine.InputSystem.Keyboard;
using Mouse = UnityEngine.InputSystem.Mouse;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// The search box spans x 150 to 850. The search button spans 870 to 990 and the refresh
        /// button 1010 to 1130. This leaves 20-unit gaps, with all three on the same row at y 180,
        /// 48 high.
        /// </summary>
        private static readonly Rect AccountManagementSearchRect = new Rect(150f, 180f, 700f, 48f);
        private static readonly Rect AccountManagementSearchButtonRect = new Rect(870f, 180f, 120f, 48f);
        private static readonly Rect AccountManagementRefreshButtonRect = new Rect(1010f, 180f, 120f, 48f);
        /// <summary>
        /// Previous (445 to 500) and Next (780 to 835) share the row at y 570. The back button
        /// below at y 625 spans 490 to 790, which puts its centre at x 640.
        /// </summary>
        private static readonly Rect AccountManagementPreviousRect = new Rect(445f, 570f, 55f, 44f);
        private static readonly Rect AccountManagementNextRect = new Rect(780f, 570f, 55f, 44f);
        private static readonly Rect AccountManagementBackRect = new Rect(490f, 625f, 300f, 48f);
        /// <summary>
        /// The dash zone spans x 610 to 740 and y 540 to 594. It lies in the gap between the
        /// joystick zone, which ends at 545, and the fire zone, which starts at 745. As a result,
        /// no point is inside two touch zones.
        /// </summary>
        private static readonly Rect TouchDashZone = new Rect(610f, 540f, 130f, 54f);
        /// <summary>
        /// Seven relative paths, all under one folder and without file extensions. The initialiser
        /// fixes their index order from 0 to 6. Any lookup by index depends on this order and
        /// count. Here and for the other arrays, readonly only stops the field from being
        /// re-pointed; the elements themselves can still be overwritten.
        /// </summary>
        private static readonly string[] ArenaSupplyTexturePaths =
        {
            "ArenaSupplies/ammo1",
            "ArenaSupplies/ammo2",
            "ArenaSupplies/medi1",
            "ArenaSupplies/medi2",
            "ArenaSupplies/shield",
            "ArenaSupplies/mystery-crate",
            "ArenaSupplies/supply-drop"
        };
        /// <summary>
        /// This is stored as a Vector2 point, not a Rect, so it marks a single position rather than
        /// an area. Any size or radius around it has to come from the code that reads it.
        /// </summary>
        private static readonly Vector2 ArenaCriticalZoneCentre = new Vector2(450f, 232.5f);
        /// <summary>
        /// Spans x 590 to 1020 and y 490 to 524, a 34-unit strip.
        /// </summary>
        private static readonly Rect PlayerArmyDesignerRect = new Rect(590f, 490f, 430f, 34f);
        /// <summary>
        /// The designer's bottom row sits at y 630, 48 high. Back runs 125 to 335, Original 365 to
        /// 620, ResetUnit 650 to 915 and Save 945 to 1155, each separated by a 30-unit gap.
        /// </summary>
        private static readonly Rect ArmyDesignerBackRect = new Rect(125f, 630f, 210f, 48f);
        private static readonly Rect ArmyDesignerSaveRect = new Rect(945f, 630f, 210f, 48f);
        private static readonly Rect ArmyDesignerOriginalRect = new Rect(365f, 630f, 255f, 48f);
        private static readonly Rect ArmyDesignerResetUnitRect = new Rect(650f, 630f, 265f, 48f);
        /// <summary>
        /// The preview spans x 120 to 570 and y 205 to 600. The unit arrows at y 145 sit flush with
        /// its edges: Previous runs 120 to 190 and Next runs 500 to 570.
        /// </summary>
        private static readonly Rect ArmyDesignerPreviewRect = new Rect(120f, 205f, 450f, 395f);
        private static readonly Rect ArmyDesignerPreviousUnitRect = new Rect(120f, 145f, 70f, 44f);
        private static readonly Rect ArmyDesignerNextUnitRect = new Rect(500f, 145f, 70f, 44f);
        /// <summary>
        /// Global runs 625 to 870 and Override runs 885 to 1130, with a 15-unit gap. The right edge
        /// at 1130 matches the right edges of the hex, gradient and direction fields.
        /// </summary>
        private static readonly Rect ArmyDesignerGlobalRect = new Rect(625f, 145f, 245f, 44f);
        private static readonly Rect ArmyDesignerOverrideRect = new Rect(885f, 145f, 245f, 44f);
        /// <summary>
        /// One row at y 250 holds ColorA (625 to 780), ColorB (790 to 945) and the hex field (955
        /// to 1130), with 10-unit gaps between them.
        /// </summary>
        private static readonly Rect ArmyDesignerColorARect = new Rect(625f, 250f, 155f, 42f);
        private static readonly Rect ArmyDesignerColorBRect = new Rect(790f, 250f, 155f, 42f);
        private static readonly Rect ArmyDesignerHexRect = new Rect(955f, 250f, 175f, 42f);
        /// <summary>
        /// ArmyDesignerSvRect and ArmyDesignerHueRect share top 310 and height 240, so their
        /// bottoms line up at 550. If one is moved or resized without the other, the pair no longer
        /// aligns.
        /// </summary>
        private static readonly Rect ArmyDesignerSvRect = new Rect(625f, 310f, 255f, 240f);
        private static readonly Rect ArmyDesignerHueRect = new Rect(895f, 310f, 34f, 240f);
        /// <summary>
        /// Gradient sits at y 320 and Direction at y 375, 55 apart. Both span 955 to 1130, to the
        /// right of the hue strip, which ends at 929.
        /// </summary>
        private static readonly Rect ArmyDesignerGradientRect = new Rect(955f, 320f, 175f, 42f);
        private static readonly Rect ArmyDesignerDirectionRect = new Rect(955f, 375f, 175f, 42f);
        /// <summary>
        /// The chat viewport spans x 105 to 1175 and y 215 to 515. The recipient field sits above
        /// it (y 166 to 204) and the message field below it (y 575 to 630). Both fields start at x
        /// 110, 5 units inside the viewport's left edge.
        /// </summary>
        private static readonly Rect ChatViewport = new Rect(105f, 215f, 1070f, 300f);
        private static readonly Rect ChatRecipientRect = new Rect(110f, 166f, 765f, 38f);
        private static readonly Rect ChatMessageRect = new Rect(110f, 575f, 915f, 55f);
        /// <summary>
        /// Both arrays hold six entries in matching order. For example, index 3 gives "♥" and
        /// "&lt;3", and index 5 gives "♫" and "~music~". Indexes 1 and 2 are the same in both
        /// arrays. If an entry is added to one array but not the other, the pairing breaks, and
        /// indexing the shorter array with the same index throws.
        /// </summary>
        private static readonly string[] ChatSmileys = { "☺", ";)", ":D", "♥", "★", "♫" };
        private static readonly string[] ChatSmileyFallbacks = { ":)", ";)", ":D", "<3", "*", "~music~" };
        /// <summary>
        /// Both arrays hold ten strictly increasing entries and must stay the same length if read
        /// by a shared index. Index 0 gives 4 and 4. The rows skip 5, so index 1 gives 6 and 5.
        /// From index 1 on, each row value is the column value plus one, ending at 14 and 13.
        /// </summary>
        private static readonly int[] StoryZoomRows = { 4, 6, 7, 8, 9, 10, 11, 12, 13, 14 };
        private static readonly int[] StoryZoomColumns = { 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 };
        /// <summary>
        /// The joystick zone spans x 245 to 545 and the fire zone spans 745 to 1030. Both run from
        /// y 540 to 720, the lowest edge in this file.
        /// </summary>
        private static readonly Rect TouchJoystickZone = new Rect(245f, 540f, 300f, 180f);
        private static readonly Rect TouchFireZone = new Rect(745f, 540f, 285f, 180f);
        /// <summary>
        /// The panel spans x 390 to 890 and y 105 to 615, so its centre is (640, 360).
        /// </summary>
        private static readonly Rect SoundPopupPanelRect = new Rect(390f, 105f, 500f, 510f);
        /// <summary>
        /// On/Off pairs span 632 to 718 and 728 to 814, with a 10-unit gap. The music, sfx and
        /// speech rows step by 60, at y 202, 262 and 322.
        /// </summary>
        private static readonly Rect SoundMusicOnRect = new Rect(632f, 202f, 86f, 48f);
        private static readonly Rect SoundMusicOffRect = new Rect(728f, 202f, 86f, 48f);
        private static readonly Rect SoundSfxOnRect = new Rect(632f, 262f, 86f, 48f);
        private static readonly Rect SoundSfxOffRect = new Rect(728f, 262f, 86f, 48f);
        private static readonly Rect SoundSpeechOnRect = new Rect(632f, 322f, 86f, 48f);
        private static readonly Rect SoundSpeechOffRect = new Rect(728f, 322f, 86f, 48f);
        /// <summary>
        /// The sliders span x 455 to 785. They sit at y 414 and 484, 70 apart.
        /// </summary>
        private static readonly Rect SoundMusicSliderRect = new Rect(455f, 414f, 330f, 22f);
        private static readonly Rect SoundSfxSliderRect = new Rect(455f, 484f, 330f, 22f);
        /// <summary>
        /// Apply spans 438 to 648 and Close spans 670 to 850. Both sit at y 535 to 593, inside the
        /// panel's bottom edge at 615.
        /// </summary>
        private static readonly Rect SoundApplyRect = new Rect(438f, 535f, 210f, 58f);
        private static readonly Rect SoundCloseRect = new Rect(670f, 535f, 180f, 58f);
        private static readonly Rect BoardNewGameRect = new Rect(791f, 68f, 300f, 44f);
        private static readonly Rect BoardMainMenuRect = new Rect(632f, 26f, 276f, 44f);
        /// <summary>
        /// The sound button ends at x 1250, the largest right edge in this file.
        /// </summary>
        private static readonly Rect BoardSoundRect = new Rect(974f, 26f, 276f, 44f);
        private static readonly Rect BoardPanelTabLocalRect = new Rect(618f, 286f, 30f, 118f);
        /// <summary>
        /// The pause button spans 1025 to 1250 at y 666. Accept (450 to 630) and Decline (650 to
        /// 830) are 20 apart, and as a pair they are centred on x 640.
        /// </summary>
        private static readonly Rect OnlinePauseButtonRect = new Rect(1025f, 666f, 225f, 36f);
        private static readonly Rect OnlinePauseAcceptRect = new Rect(450f, 410f, 180f, 46f);
        private static readonly Rect OnlinePauseDeclineRect = new Rect(650f, 410f, 180f, 46f);
        /// <summary>
        /// The right-hand menu column spans x 1080 to 1250. The admin entry sits at y 20, Online at
        /// 228 and Exit at 280. Online and Exit are 52 apart, which leaves an 8-unit gap.
        /// </summary>
        private static readonly Rect AdminMenuEntryRect = new Rect(1080f, 20f, 170f, 44f);
        /// <summary>
        /// A 28-unit square placed 10 units left of the admin entry. Its vertical centre, 28 + 14 =
        /// 42, matches the entry's centre, 20 + 22 = 42.
        /// </summary>
        private static readonly Rect AdminBuildToggleRect = new Rect(1042f, 28f, 28f, 28f);
        private static readonly Rect OnlineMenuEntryRect = new Rect(1080f, 228f, 170f, 44f);
        private static readonly Rect ExitMenuEntryRect = new Rect(1080f, 280f, 170f, 44f);
        /// <summary>
        /// The panel spans 45 to 1235 and 25 to 695, centred on (640, 360). The list sits 25 units
        /// inside it on each side, spanning 70 to 1210. The close button sits in the top right,
        /// spanning 1095 to 1195.
        /// </summary>
        private static readonly Rect AwardOverviewPanelRect = new Rect(45f, 25f, 1190f, 670f);
        private static readonly Rect AwardOverviewListRect = new Rect(70f, 125f, 1140f, 515f);
        private static readonly Rect AwardOverviewCloseRect = new Rect(1095f, 55f, 100f, 42f);
        /// <summary>
        /// The popup spans 350 to 930 and 105 to 615, centred on (640, 360).
        /// </summary>
        private static readonly Rect OnlinePopupRect = new Rect(350f, 105f, 580f, 510f);
        /// <summary>
        /// These buttons span 526 to 754, centred on 640. They step down by 72 at y 238, 310 and
        /// 382. OnlineStartRect also sits at y 382, and at 510 to 770 it is centred on the same x.
        /// </summary>
        private static readonly Rect OnlineQuickMatchRect = new Rect(526f, 238f, 228f, 53f);
        private static readonly Rect OnlineCreateRect = new Rect(526f, 310f, 228f, 53f);
        private static readonly Rect OnlineLocalPvpRect = new Rect(526f, 382f, 228f, 53f);
        /// <summary>
        /// The join-code field spans 405 to 655. The connect button starts 4 units to its right and
        /// ends at 887.
        /// </summary>
        private static readonly Rect OnlineJoinCodeRect = new Rect(405f, 480f, 250f, 48f);
        private static readonly Rect OnlineConnectRect = new Rect(659f, 475f, 228f, 53f);
        private static readonly Rect OnlineStartRect = new Rect(510f, 382f, 260f, 62f);
        private static readonly Rect OnlineCloseRect = new Rect(526f, 545f, 228f, 53f);
        /// <summary>
        /// The admin menu uses two columns, x 150 to 620 and x 660 to 1130. Half-width buttons are
        /// 225 wide with a 20 gap, at 150 and 395 or at 660 and 905. The rows sit at y 210 (54
        /// high), then 274, 334 and 394 (50 high), each with a 10-unit gap below. For example, 210
        /// + 54 + 10 = 274.
        /// </summary>
        private static readonly Rect AdminCreatorRect = new Rect(150f, 210f, 470f, 54f);
        private static readonly Rect AdminQuickMatchCreateRect = new Rect(150f, 274f, 225f, 50f);
        private static readonly Rect AdminQuickMatchJoinRect = new Rect(395f, 274f, 225f, 50f);
        private static readonly Rect AdminCharactersRect = new Rect(150f, 334f, 225f, 50f);
        private static readonly Rect AdminStoryRect = new Rect(395f, 334f, 225f, 50f);
        private static readonly Rect AdminUnlockMissionsRect = new Rect(150f, 394f, 470f, 50f);
        /// <summary>
        /// Spans 500 to 780, centred on x 640.
        /// </summary>
        private static readonly Rect AdminBackRect = new Rect(500f, 630f, 280f, 44f);
        private static readonly Rect AdminAnnouncementsRect = new Rect(660f, 210f, 470f, 54f);
        private static readonly Rect AdminBotRect = new Rect(660f, 274f, 225f, 50f);
        private static readonly Rect AdminAwardsRect = new Rect(905f, 274f, 225f, 50f);
        private static readonly Rect AdminRewardsRect = new Rect(660f, 334f, 225f, 50f);
        private static readonly Rect AdminCreditsRect = new Rect(905f, 334f, 225f, 50f);
        private static readonly Rect AdminAccountManagementRect = new Rect(660f, 394f, 470f, 50f);
        /// <summary>
        /// The back button is centred on 640. The search field spans 260 to 860, and its button
        /// spans 880 to 1040 after a 20-unit gap.
        /// </summary>
        private static readonly Rect RewardAdministrationBackRect = new Rect(500f, 610f, 280f, 48f);
        private static readonly Rect RewardAdministrationSearchRect = new Rect(260f, 286f, 600f, 48f);
        private static readonly Rect RewardAdministrationSearchButtonRect = new Rect(880f, 286f, 160f, 48f);
        /// <summary>
        /// The text area spans 260 to 1020 and y 220 to 520. Back (395 to 625) and Save (655 to
        /// 885) sit 30 apart at y 560, and as a pair they are centred on 640.
        /// </summary>
        private static readonly Rect CreditsAdministrationTextRect = new Rect(260f, 220f, 760f, 300f);
        private static readonly Rect CreditsAdministrationSaveRect = new Rect(655f, 560f, 230f, 48f);
        private static readonly Rect CreditsAdministrationBackRect = new Rect(395f, 560f, 230f, 48f);
        private static readonly Rect AdminBugReportsRect = new Rect(660f, 334f, 470f, 50f);
        /// <summary>
        /// The four entries run from x 180 to 1100, centred on 640. They sit at y 175, 255, 335 and
        /// 415: an 80-unit step, 60 high, which leaves 20 between rows.
        /// </summary>
        private static readonly Rect MessagingOnlineRect = new Rect(180f, 175f, 920f, 60f);
        private static readonly Rect MessagingSystemRect = new Rect(180f, 255f, 920f, 60f);
        private static readonly Rect MessagingAnnouncementsRect = new Rect(180f, 335f, 920f, 60f);
        private static readonly Rect MessagingBugReportsRect = new Rect(180f, 415f, 920f, 60f);
        private static readonly Rect MessagingBackRect = new Rect(500f, 610f, 280f, 48f);
        /// <summary>
        /// The settings fields start at x 245. The webhook and message fields end at 1035. The
        /// bottom row splits the same width: Save runs 245 to 480, Test 500 to 780 and Back 800 to
        /// 1035, with 20-unit gaps.
        /// </summary>
        private static readonly Rect MessagingEnabledRect = new Rect(245f, 180f, 300f, 38f);
        private static readonly Rect MessagingWorldChatRect = new Rect(625f, 180f, 410f, 38f);
        private static readonly Rect MessagingWebhookRect = new Rect(245f, 270f, 790f, 36f);
        private static readonly Rect MessagingMessageGermanRect = new Rect(245f, 350f, 790f, 36f);
        private static readonly Rect MessagingMessageEnglishRect = new Rect(245f, 430f, 790f, 36f);
        private static readonly Rect MessagingSaveRect = new Rect(245f, 535f, 235f, 48f);
        private static readonly Rect MessagingTestRect = new Rect(500f, 535f, 280f, 48f);
        private static readonly Rect MessagingSettingsBackRect = new Rect(800f, 535f, 235f, 48f);
        /// <summary>
        /// The German and English boxes span 245 to 1035 and are 65 high. Send (245 to 615) and
        /// Back (665 to 1035) are flush with those edges, with a 50-unit gap.
        /// </summary>
        private static readonly Rect SystemMessageGermanRect = new Rect(245f, 215f, 790f, 65f);
        private static readonly Rect SystemMessageEnglishRect = new Rect(245f, 325f, 790f, 65f);
        private static readonly Rect SystemMessageDiscordRect = new Rect(245f, 410f, 390f, 42f);
        private static readonly Rect SystemMessageSendRect = new Rect(245f, 525f, 370f, 52f);
        private static readonly Rect SystemMessageBackRect = new Rect(665f, 525f, 370f, 52f);
        /// <summary>
        /// The month arrows span 660 to 708 and 1082 to 1130, which is flush with the admin right
        /// column (660 + 470 = 1130). Finalize spans the whole column at y 540, 10 units below the
        /// arrows' bottom edge at 530.
        /// </summary>
        private static readonly Rect AdminMonthPreviousRect = new Rect(660f, 486f, 48f, 44f);
        private static readonly Rect AdminMonthNextRect = new Rect(1082f, 486f, 48f, 44f);
        private static readonly Rect AdminMonthFinalizeRect = new Rect(660f, 540f, 470f, 50f);
        /// <summary>
        /// Confirm spans 410 to 620 and Cancel spans 660 to 870, 40 apart, with the pair centred on
        /// 640.
        /// </summary>
        private static readonly Rect AdminMonthConfirmRect = new Rect(410f, 390f, 210f, 50f);
        private static readonly Rect AdminMonthCancelRect = new Rect(660f, 390f, 210f, 50f);
        /// <summary>
        /// The announcement list fills the left side, x 50 to 400 and y 120 to 605. The editor
        /// fields start at x 540. The title runs to 1205, and the message box sits 8 units below
        /// the title.
        /// </summary>
        private static readonly Rect AnnouncementListRect = new Rect(50f, 120f, 350f, 485f);
        private static readonly Rect AnnouncementTitleRect = new Rect(540f, 90f, 665f, 30f);
        private static readonly Rect AnnouncementMessageRect = new Rect(540f, 128f, 665f, 145f);
        /// <summary>
        /// Start spans 540 to 790 and End spans 910 to 1160, on one row at y 330.
        /// </summary>
        private static readonly Rect AnnouncementStartRect = new Rect(540f, 330f, 250f, 30f);
        private static readonly Rect AnnouncementEndRect = new Rect(910f, 330f, 250f, 30f);
        /// <summary>
        /// The row at y 380 packs Block (540 to 790), EveryLogin (795 to 1075) and Active (1080 to
        /// 1205) with 5-unit gaps. It ends at the title's right edge, 1205.
        /// </summary>
        private static readonly Rect AnnouncementBlockRect = new Rect(540f, 380f, 250f, 30f);
        private static readonly Rect AnnouncementEveryLoginRect = new Rect(795f, 380f, 280f, 30f);
        private static readonly Rect AnnouncementActiveRect = new Rect(1080f, 380f, 125f, 30f);
        private static readonly Rect AnnouncementIconGridRect = new Rect(540f, 420f, 220f, 132f);
        private static readonly Rect AnnouncementInsertIconRect = new Rect(780f, 442f, 260f, 32f);
        /// <summary>
        /// New (800 to 920), Save (930 to 1070) and Delete (1080 to 1205) sit at y 480 with 10-unit
        /// gaps. Refresh sits below them at y 535.
        /// </summary>
        private static readonly Rect AnnouncementNewRect = new Rect(800f, 480f, 120f, 45f);
        private static readonly Rect AnnouncementSaveRect = new Rect(930f, 480f, 140f, 45f);
        private static readonly Rect AnnouncementDeleteRect = new Rect(1080f, 480f, 125f, 45f);
        private static readonly Rect AnnouncementRefreshRect = new Rect(800f, 535f, 160f, 44f);
        private static readonly Rect AnnouncementBackRect = new Rect(1025f, 625f, 180f, 44f);
        /// <summary>
        /// The panel spans 160 to 1120 and 20 to 700, centred on (640, 360). The input fields span
        /// 405 to 1060. The free-text fields are taller: description 82, steps 74, expected and
        /// actual 54.
        /// </summary>
        private static readonly Rect BugReportPanelRect = new Rect(160f, 20f, 960f, 680f);
        private static readonly Rect BugReportPlayerNameRect = new Rect(405f, 102f, 655f, 34f);
        private static readonly Rect BugReportEmailRect = new Rect(405f, 146f, 655f, 34f);
        private static readonly Rect BugReportSubjectRect = new Rect(405f, 234f, 655f, 34f);
        private static readonly Rect BugReportDescriptionRect = new Rect(405f, 282f, 655f, 82f);
        private static readonly Rect BugReportStepsRect = new Rect(405f, 378f, 655f, 74f);
        private static readonly Rect BugReportExpectedRect = new Rect(405f, 466f, 655f, 54f);
        private static readonly Rect BugReportActualRect = new Rect(405f, 534f, 655f, 54f);
        private static readonly Rect BugReportEmailScreenshotRect = new Rect(195f, 625f, 285f, 45f);
        /// <summary>
        /// Send (710 to 880) and Close (890 to 1060) end flush with the fields' right edge at 1060.
        /// </summary>
        private static readonly Rect BugReportSendRect = new Rect(710f, 625f, 170f, 45f);
        private static readonly Rect BugReportCloseRect = new Rect(890f, 625f, 170f, 45f);
        /// <summary>
        /// The list spans 45 to 410 and 110 to 610. Refresh sits under its left edge, while Delete
        /// (835 to 1005) and Back (1020 to 1235) sit bottom right with a 15-unit gap.
        /// </summary>
        private static readonly Rect BugReportAdminListRect = new Rect(45f, 110f, 365f, 500f);
        private static readonly Rect BugReportAdminRefreshRect = new Rect(45f, 625f, 210f, 44f);
        private static readonly Rect BugReportAdminBackRect = new Rect(1020f, 625f, 215f, 44f);
        private static readonly Rect BugReportAdminDeleteRect = new Rect(835f, 625f, 170f, 44f);
        /// <summary>
        /// Save (70 to 300), Simulation (315 to 645) and Refresh (660 to 910) sit at y 398 with
        /// 15-unit gaps.
        /// </summary>
        private static readonly Rect BotAdministrationSaveRect = new Rect(70f, 398f, 230f, 45f);
        private static readonly Rect BotAdministrationSimulationRect = new Rect(315f, 398f, 330f, 45f);
        private static readonly Rect BotAdministrationRefreshRect = new Rect(660f, 398f, 250f, 45f);
        /// <summary>
        /// The list spans 55 to 1200 and y 488 to 628. The back button below it ends flush at 1200.
        /// </summary>
        private static readonly Rect BotAdministrationListRect = new Rect(55f, 488f, 1145f, 140f);
        private static readonly Rect BotAdministrationBackRect = new Rect(1010f, 640f, 190f, 42f);
        private static readonly Rect BotAdministrationSearchRect = new Rect(820f, 356f, 360f, 28f);
        /// <summary>
        /// The rename panel spans 350 to 930, centred on x 640. The input spans 405 to 875. Save
        /// (405 to 625) and Cancel (655 to 875) are flush with the input's edges, with a 30-unit
        /// gap.
        /// </summary>
        private static readonly Rect BotRenamePanelRect = new Rect(350f, 220f, 580f, 245f);
        private static readonly Rect BotRenameInputRect = new Rect(405f, 310f, 470f, 38f);
        private static readonly Rect BotRenameSaveRect = new Rect(405f, 385f, 220f, 48f);
        private static readonly Rect BotRenameCancelRect = new Rect(655f, 385f, 220f, 48f);
        /// <summary>
        /// Worked centring: x 405 + 470 / 2 = 640 and y 225 + 270 / 2 = 360. Yes (440 to 620) and
        /// No (660 to 840) are 40 apart, and as a pair they are centred on 640.
        /// </summary>
        private static readonly Rect ConfirmPanelRect = new Rect(405f, 225f, 470f, 270f);
        private static readonly Rect ConfirmYesRect = new Rect(440f, 410f, 180f, 58f);
        private static readonly Rect ConfirmNoRect = new Rect(660f, 410f, 180f, 58f);
        /// <summary>
        /// The panel spans 330 to 950 and 170 to 550, centred on (640, 360). Accept, Decline and
        /// Block sit 20 units in from each side at 350, 560 and 770, each 160 wide, with 50-unit
        /// gaps.
        /// </summary>
        private static readonly Rect DirectChallengePanelRect = new Rect(330f, 170f, 620f, 380f);
        private static readonly Rect DirectChallengeAcceptRect = new Rect(350f, 475f, 160f, 48f);
        private static readonly Rect DirectChallengeDeclineRect = new Rect(560f, 475f, 160f, 48f);
        private static readonly Rect DirectChallengeBlockRect = new Rect(770f, 475f, 160f, 48f);
        /// <summary>
        /// The Lyra and Cassian gate panels have identical values, and so do their three buttons
        /// (370 to 540, 555 to 725, 740 to 910). The two dialogs therefore take the same screen
        /// area, and they stay matched only if both sets are changed together.
        /// </summary>
        private static readonly Rect LyraGateChoicePanelRect = new Rect(335f, 218f, 610f, 284f);
        private static readonly Rect LyraGateThroughRect = new Rect(370f, 408f, 170f, 58f);
        private static readonly Rect LyraGateRemoveRect = new Rect(555f, 408f, 170f, 58f);
        private static readonly Rect LyraGateCancelRect = new Rect(740f, 408f, 170f, 58f);
        private static readonly Rect CassianGateChoicePanelRect = new Rect(335f, 218f, 610f, 284f);
        private static readonly Rect CassianGateCaptureRect = new Rect(370f, 408f, 170f, 58f);
        private static readonly Rect CassianGateDestroyRect = new Rect(555f, 408f, 170f, 58f);
        private static readonly Rect CassianGateCancelRect = new Rect(740f, 408f, 170f, 58f);
        /// <summary>
        /// The popup spans 65 to 1215 and 62 to 658, centred on (640, 360). Its close button (545
        /// to 735) has the same values as ChapterOneCloseRect.
        /// </summary>
        private static readonly Rect StoryPopupPanelRect = new Rect(65f, 62f, 1150f, 596f);
        private static readonly Rect StoryPopupCloseRect = new Rect(545f, 600f, 190f, 54f);
        /// <summary>
        /// The intro panel spans 185 to 1095 and 38 to 682, centred on (640, 360). The intro scroll
        /// area sits 40 units inside it.
        /// </summary>
        private static readonly Rect StoryIntroPanelRect = new Rect(185f, 38f, 910f, 644f);
        private static readonly Rect StoryIntroScrollRect = new Rect(225f, 132f, 830f, 438f);
        /// <summary>
        /// Shares the intro scroll area's top, bottom and right edge, but starts at x 490, which
        /// leaves 265 units free on the left.
        /// </summary>
        private static readonly Rect EnemyBioScrollRect = new Rect(490f, 132f, 565f, 438f);
        /// <summary>
        /// Close (405 to 595) and Confirm (685 to 875) are 90 apart, with the pair centred on 640.
        /// </summary>
        private static readonly Rect StoryIntroCloseRect = new Rect(405f, 600f, 190f, 54f);
        private static readonly Rect StoryIntroConfirmRect = new Rect(685f, 600f, 190f, 54f);
        private static readonly Rect ChapterOneCloseRect = new Rect(545f, 600f, 190f, 54f);
        /// <summary>
        /// Six names. Each biography at index i in both bio arrays opens with a bold, size-28
        /// heading of the name at index i here. All three arrays must keep the same count and
        /// order.
        /// </summary>
        private static readonly string[] StoryCommanderNames =
        {
            "Darius Kane",
            "Marcus Rhen",
            "Jarek Tal",
            "Elara Voss",
            "Lyra Sen",
            "Talia Rourke"
        };
        /// <summary>
        /// The entries use Unity rich-text tags (size, b, i) with \n line breaks. They only render
        /// as formatting where rich text is enabled on the style used to draw them. Each entry
        /// follows the same pattern: name heading, labelled gender and specialty lines, paragraphs,
        /// then an italic quote.
        /// </summary>
        private static readonly string[] GermanCommanderBios =
        {
            "<size=28><b>Darius Kane</b></size>\n\n<b>Geschlecht:</b> männlich\n<b>Spezialgebiet:</b> Luftstreitkräfte und schnelle Eingreifverbände\n\nKane ist ein erfahrener Flottenpilot, der später das Kommando über kombinierte Luft- und Bodenoperationen übernahm. Er ist risikofreudiger als Voss, aber deutlich disziplinierter als Tal. Seine Stärke liegt darin, gegnerische Linien zu umgehen, Nachschub abzuschneiden und angeschlagene Verbände schnell zu verstärken.\n\n<i>„Wer den Himmel kontrolliert, entscheidet, wo der Bodenkrieg stattfindet.“</i>",
            "<size=28><b>Marcus Rhen</b></size>\n\n<b>Geschlecht:</b> männlich\n<b>Spezialgebiet:</b> Verteidigung, Logistik und schwere Unterstützung\n\nRhen ist der ruhige Gegenpol zu den offensiveren Kommandeuren. Er plant Verteidigungsräume, organisiert Nachschub und verwandelt scheinbar unhaltbare Positionen in Festungen. Seine Einheiten profitieren besonders von Reparatur, Versorgung und defensiven Formationen.\n\nEr wirkt im Verlauf der Kampagne zunächst eher unscheinbar, wird später aber entscheidend dafür, dass die Allianz überhaupt durchhalten kann.\n\n<i>„Eine Armee verliert nicht, wenn ihr die Munition ausgeht. Sie hat schon vorher verloren.“</i>",
            "<size=28><b>Jarek Tal</b></size>\n\n<b>Geschlecht:</b> männlich\n<b>Spezialgebiet:</b> Panzerverbände und planetare Offensive\n\nTal ist das genaue Gegenteil von Voss. Direkt, aggressiv und überzeugt davon, dass ein Krieg nur gewonnen werden kann, wenn man irgendwann aufhört, sich zurückzuziehen.\n\nSeine schweren Einheiten sind langsam, aber gefürchtet. Tal war früher Ausbilder der planetaren Verteidigungsstreitkräfte und kennt viele der heute eingesetzten Kampffahrzeuge besser als ihre Piloten.\n\n<i>„Eine Stellung ist erst dann uneinnehmbar, wenn ich versucht habe, sie einzunehmen.“</i>",
            "<size=28><b>Elara Voss</b></size>\n\n<b>Geschlecht:</b> weiblich\n<b>Spezialgebiet:</b> Taktik und mobile Verbände\n\nVoss ist eine ehemalige Grenzflotten-Kommandantin. Ruhig, analytisch und selten beeindruckt von militärischen Drohgebärden.\n\nSie glaubt nicht an große Armeen. Sie glaubt daran, <b>am richtigen Ort die richtige Einheit einzusetzen</b>.\n\nVoss übernimmt zu Beginn der Kampagne das Kommando über die letzten kampffähigen Einheiten der Kolonie <b>Asterion</b>.\n\n<i>„Wir müssen nicht stärker sein als sie. Nur dort stärker, wo es zählt.“</i>",
            "<size=28><b>Lyra Sen</b></size>\n\n<b>Geschlecht:</b> weiblich\n<b>Spezialgebiet:</b> Aufklärung, Technologie und Arc-Systeme\n\nLyra Sen ist keine klassische Soldatin. Sie ist Wissenschaftsoffizierin und Expertin für die Technologie der Sprungtore.\n\nSie erkennt als Erste, dass der Angriff des Dominion kein gewöhnlicher Eroberungsfeldzug ist. Veyra sucht etwas. Etwas, das tief im Arc-Netz verborgen liegt.\n\n<i>„Diese Tore verbinden nicht nur Welten. Sie verbinden etwas, das wir nie hätten wecken dürfen.“</i>",
            "<size=28><b>Talia Rourke</b></size>\n\n<b>Geschlecht:</b> weiblich\n<b>Spezialgebiet:</b> Spezialoperationen, Sabotage und Infiltration\n\nRourke führte früher verdeckte Einsätze in den Randkolonien. Sie arbeitet mit kleinen, hochbeweglichen Verbänden, Aufklärungseinheiten und elektronischer Sabotage.\n\nSie ist pragmatisch, trocken im Umgang und deutlich weniger idealistisch als Lyra Sen. Dadurch entsteht zwischen beiden immer wieder Spannung: Lyra will die Geheimnisse des Arc-Netzes verstehen, während Talia vor allem fragt, <b>wie man sie gegen den Gegner einsetzen kann</b>.\n\n<i>„Wenn der Gegner weiß, dass wir da sind, war der Einsatz schlecht geplant.“</i>"
        };
        /// <summary>
        /// The English counterparts follow the same six-entry order and layout as the German array.
        /// Index i in either array describes the same commander.
        /// </summary>
        private static readonly string[] EnglishCommanderBios =
        {
            "<size=28><b>Darius Kane</b></size>\n\n<b>Gender:</b> male\n<b>Specialty:</b> air forces and rapid-response units\n\nKane is a veteran fleet pilot who later assumed command of combined air and ground operations. He takes more risks than Voss, but is considerably more disciplined than Tal. His strength lies in bypassing enemy lines, cutting supply routes, and rapidly reinforcing damaged formations.\n\n<i>“Whoever controls the sky decides where the ground war takes place.”</i>",
            "<size=28><b>Marcus Rhen</b></size>\n\n<b>Gender:</b> male\n<b>Specialty:</b> defense, logistics, and heavy support\n\nRhen is the calm counterweight to the more offensive commanders. He plans defensive zones, organizes supplies, and turns seemingly untenable positions into fortresses. His units benefit particularly from repairs, logistics, and defensive formations.\n\nHe may appear inconspicuous early in the campaign, but later becomes essential to the alliance's ability to endure.\n\n<i>“An army does not lose when it runs out of ammunition. It lost before that.”</i>",
            "<size=28><b>Jarek Tal</b></size>\n\n<b>Gender:</b> male\n<b>Specialty:</b> armored formations and planetary offensives\n\nTal is the complete opposite of Voss. Direct, aggressive, and convinced that a war can only be won when one eventually stops retreating.\n\nHis heavy units are slow, but feared. Tal once trained the planetary defense forces and knows many of their combat vehicles better than their pilots do.\n\n<i>“A position is only impregnable after I have tried to take it.”</i>",
            "<size=28><b>Elara Voss</b></size>\n\n<b>Gender:</b> female\n<b>Specialty:</b> tactics and mobile formations\n\nVoss is a former frontier-fleet commander. Calm, analytical, and rarely impressed by military displays of force.\n\nShe does not believe in large armies. She believes in <b>deploying the right unit at the right place</b>.\n\nAt the start of the campaign, Voss assumes command of the last combat-ready units on the colony of <b>Asterion</b>.\n\n<i>“We do not have to be stronger than they are. Only stronger where it matters.”</i>",
            "<size=28><b>Lyra Sen</b></size>\n\n<b>Gender:</b> female\n<b>Specialty:</b> reconnaissance, technology, and Arc systems\n\nLyra Sen is not a conventional soldier. She is a science officer and an expert on jump-gate technology.\n\nShe is the first to realize that the Dominion attack is no ordinary campaign of conquest. Veyra is searching for something. Something hidden deep within the Arc Network.\n\n<i>“These gates connect more than worlds. They connect something we should never have awakened.”</i>",
            "<size=28><b>Talia Rourke</b></size>\n\n<b>Gender:</b> female\n<b>Specialty:</b> special operations, sabotage, and infiltration\n\nRourke formerly led covert operations in the frontier colonies. She works with small, highly mobile formations, reconnaissance units, and electronic sabotage.\n\nShe is pragmatic, dry in manner, and far less idealistic than Lyra Sen. This repeatedly creates tension between them: Lyra wants to understand the secrets of the Arc Network, while Talia mainly asks <b>how they can be used against the enemy</b>.\n\n<i>“If the enemy knows we are there, the operation was badly planned.”</i>"
        };
        /// <summary>
        /// The colours are given as Color32 byte channels (0 to 255) and converted implicitly to
        /// Color floats in the range 0 to 1. For example, Cyan (45, 225, 255) becomes about (0.176,
        /// 0.882, 1.0). All six use alpha 255, so they are fully opaque.
        /// </summary>
        private static readonly Color Background = new Color32(8, 14, 24, 255);
        private static readonly Color Cyan = new Color32(45, 225, 255, 255);
        private static readonly Color Orange = new Color32(255, 141, 55, 255);
        private static readonly Color MenuText = new Color32(255, 238, 188, 255);
        private static readonly Color MenuYellow = new Color32(255, 202, 72, 255);
        private static readonly Color MenuRed = new Color32(255, 92, 64, 255);
        /// <summary>
        /// Continues the admin left column: the last row at 394, plus 50 high, plus a 10-unit gap,
        /// gives 454.
        /// </summary>
        private static readonly Rect ArenaGraphicsToggleRect = new Rect(150f, 454f, 470f, 50f);
        /// <summary>
        /// The panel spans 35 to 1245 and 38 to 682, centred on (640, 360). The close button sits
        /// near its top-right corner at 1174 to 1220.
        /// </summary>
        private static readonly Rect RankingsPanelRect = new Rect(35f, 38f, 1210f, 644f);
        /// <summary>
        /// The panel spans 300 to 980 and 105 to 615, centred on (640, 360). The name input (420 to
        /// 860) and Save (515 to 765) are both centred on 640. The birth-year field ends at 860,
        /// flush with the input.
        /// </summary>
        private static readonly Rect CommanderNamePanelRect = new Rect(300f, 105f, 680f, 510f);
        private static readonly Rect CommanderNameInputRect = new Rect(420f, 245f, 440f, 46f);
        private static readonly Rect CommanderBirthMonthRect = new Rect(500f, 350f, 105f, 46f);
        private static readonly Rect CommanderBirthYearRect = new Rect(710f, 350f, 150f, 46f);
        private static readonly Rect CommanderNameSaveRect = new Rect(515f, 530f, 250f, 52f);
        private static readonly Rect RankingsCloseRect = new Rect(1174f, 55f, 46f, 42f);
        /// <summary>
        /// The row at y 137 holds name (350 to 560) and save (568 to 668), then profile (925 to
        /// 1033) and MyRank (1041 to 1161), with 8-unit gaps inside each pair.
        /// </summary>
        private static readonly Rect RankingsPlayerNameRect = new Rect(350f, 137f, 210f, 38f);
        private static readonly Rect RankingsSaveNameRect = new Rect(568f, 137f, 100f, 38f);
        private static readonly Rect RankingsProfileRect = new Rect(925f, 137f, 108f, 38f);
        private static readonly Rect RankingsMyRankRect = new Rect(1041f, 137f, 120f, 38f);
        /// <summary>
        /// The search box spans 858 to 1184. The clear button (1145 to 1184) lies inside its right
        /// end, sharing the same right edge.
        /// </summary>
        private static readonly Rect RankingsSearchRect = new Rect(858f, 223f, 326f, 40f);
        private static readonly Rect RankingsClearSearchRect = new Rect(1145f, 223f, 39f, 40f);
        /// <summary>
        /// The list spans 352 to 1184. The page buttons at y 642 are Previous (860 to 948) and Next
        /// (1096 to 1184), with Next ending flush with the list.
        /// </summary>
        private static readonly Rect RankingsListRect = new Rect(352f, 305f, 832f, 327f);
        private static readonly Rect RankingsPreviousPageRect = new Rect(860f, 642f, 88f, 28f);
        private static readonly Rect RankingsNextPageRect = new Rect(1096f, 642f, 88f, 28f);
        private static readonly Rect RankingsDiscordRect = new Rect(65f, 615f, 93f, 44f);
        /// <summary>
        /// The tabs at y 63 are Rankings (846 to 992) and, 8 units later, Alliances (1000 to 1166).
        /// </summary>
        private static readonly Rect RankingsTabRect = new Rect(846f, 63f, 146f, 42f);
        /// <summary>
        /// The year and month steppers share x positions 65 to 113 and 272 to 320, with their rows
        /// at y 327 and 425.
        /// </summary>
        private static readonly Rect RankingsPeriodYearPreviousRect = new Rect(65f, 327f, 48f, 42f);
        private static readonly Rect RankingsPeriodYearNextRect = new Rect(272f, 327f, 48f, 42f);
        private static readonly Rect RankingsPeriodMonthPreviousRect = new Rect(65f, 425f, 48f, 42f);
        private static readonly Rect RankingsPeriodMonthNextRect = new Rect(272f, 425f, 48f, 42f);
        private static readonly Rect AlliancesTabRect = new Rect(1000f, 63f, 166f, 42f);
        /// <summary>
        /// The profile panel spans 210 to 1070 and 65 to 655, centred on (640, 360). The
        /// delete-account icon sits 8 units left of the close button.
        /// </summary>
        private static readonly Rect PlayerProfilePanelRect = new Rect(210f, 65f, 860f, 590f);
        private static readonly Rect PlayerProfileCloseRect = new Rect(1000f, 82f, 46f, 42f);
        private static readonly Rect PlayerProfileDeleteAccountIconRect = new Rect(946f, 82f, 46f, 42f);
        /// <summary>
        /// The panel spans 300 to 980, centred on x 640. Confirm (365 to 610) and Cancel (670 to
        /// 915) are 60 apart, with the pair centred on 640.
        /// </summary>
        private static readonly Rect PlayerOwnDeletePanelRect = new Rect(300f, 130f, 680f, 460f);
        private static readonly Rect PlayerOwnDeleteConfirmRect = new Rect(365f, 500f, 245f, 58f);
        private static readonly Rect PlayerOwnDeleteCancelRect = new Rect(670f, 500f, 245f, 58f);
        private static readonly Rect PlayerProfileChatRect = new Rect(825f, 150f, 220f, 42f);
        private static readonly Rect PlayerProfileEditRect = new Rect(800f, 585f, 220f, 48f);
        /// <summary>
        /// Honors (590 to 870) and ViewEdit (880 to 1020) sit at y 535 with a 10-unit gap.
        /// </summary>
        private static readonly Rect PlayerHonorsButtonRect = new Rect(590f, 535f, 280f, 29f);
        private static readonly Rect PlayerProfileViewEditRect = new Rect(880f, 535f, 140f, 29f);
        /// <summary>
        /// Rewards, Ban, Moderator and Delete run along y 585 from 250 to 1020, separated by
        /// 10-unit gaps. For example, 440 + 180 = 620 for Ban, and Moderator starts at 630.
        /// </summary>
        private static readonly Rect PlayerProfileRewardsRect = new Rect(250f, 585f, 180f, 48f);
        private static readonly Rect PlayerProfileBanRect = new Rect(440f, 585f, 180f, 48f);
        private static readonly Rect PlayerProfileModeratorRect = new Rect(630f, 585f, 190f, 48f);
        private static readonly Rect PlayerProfileDeleteRect = new Rect(830f, 585f, 190f, 48f);
        /// <summary>
        /// The popup spans 350 to 930, centred on x 640. The three choices span 390 to 890 at y
        /// 195, 305 and 415, a 110-unit step. Close (530 to 750) is centred on 640.
        /// </summary>
        private static readonly Rect PlayerRewardsPopupRect = new Rect(350f, 100f, 580f, 530f);
        private static readonly Rect PlayerRewardsVanguardRect = new Rect(390f, 195f, 500f, 50f);
        private static readonly Rect PlayerRewardsFounderRect = new Rect(390f, 305f, 500f, 50f);
        private static readonly Rect PlayerRewardsArmyColorsRect = new Rect(390f, 415f, 500f, 50f);
        private static readonly Rect PlayerRewardsCloseRect = new Rect(530f, 555f, 220f, 48f);
        /// <summary>
        /// The ban dialog spans 350 to 930. Its buttons form two columns, 390 to 610 and 670 to
        /// 890, on rows at y 310, 375 and 440, a 65-unit step. The last row pairs Cancel on the
        /// left with Unban on the right.
        /// </summary>
        private static readonly Rect PlayerProfileBanDialogRect = new Rect(350f, 190f, 580f, 330f);
        private static readonly Rect PlayerProfileBanOneDayRect = new Rect(390f, 310f, 220f, 48f);
        private static readonly Rect PlayerProfileBanTwoDaysRect = new Rect(670f, 310f, 220f, 48f);
        private static readonly Rect PlayerProfileBanThreeDaysRect = new Rect(390f, 375f, 220f, 48f);
        private static readonly Rect PlayerProfileBanPermanentRect = new Rect(670f, 375f, 220f, 48f);
        private static readonly Rect PlayerProfileBanCancelRect = new Rect(390f, 440f, 220f, 48f);
        private static readonly Rect PlayerProfileUnbanRect = new Rect(670f, 440f, 220f, 48f);
        /// <summary>
        /// PlayerAccountAccessRect and PlayerPrestigeTitlesRect have identical values.
        /// </summary>
        private static readonly Rect PlayerAccountAccessRect = new Rect(250f, 585f, 280f, 48f);
        /// <summary>
        /// In the honors bottom row, titles run 250 to 530, founder visibility 540 to 790 after a
        /// 10-unit gap, and back 800 to 1020.
        /// </summary>
        private static readonly Rect PlayerHonorsBackRect = new Rect(800f, 585f, 220f, 48f);
        private static readonly Rect PlayerPrestigeTitlesRect = new Rect(250f, 585f, 280f, 48f);
        private static readonly Rect PlayerFounderVisibilityRect = new Rect(540f, 585f, 250f, 48f);
        /// <summary>
        /// The viewport spans 250 to 1010 and y 140 to 520. The tooltip starts 8 units below it,
        /// and the bottom button row at y 585 starts 7 units below the tooltip.
        /// </summary>
        private static readonly Rect PlayerHonorsViewportRect = new Rect(250f, 140f, 760f, 380f);
        private static readonly Rect PlayerHonorsTooltipRect = new Rect(250f, 528f, 770f, 50f);
        private static readonly Rect PlayerAwardDetailCloseRect = new Rect(884f, 178f, 42f, 38f);
        private static readonly Rect PlayerProfileCancelRect = new Rect(560f, 585f, 200f, 48f);
        /// <summary>
        /// The bio box spans 500 to 1020. Above it, the commander Previous arrow (500 to 536),
        /// strip (544 to 976) and Next arrow (984 to 1020) use 8-unit gaps to cover the same
        /// horizontal span.
        /// </summary>
        private static readonly Rect PlayerProfileBioRect = new Rect(500f, 306f, 520f, 140f);
        private static readonly Rect PlayerProfileCommanderPreviousRect = new Rect(500f, 190f, 36f, 48f);
        private static readonly Rect PlayerProfileCommanderNextRect = new Rect(984f, 190f, 36f, 48f);
        private static readonly Rect PlayerProfileCommanderStripRect = new Rect(544f, 172f, 432f, 80f);
        /// <summary>
        /// Find (995 to 1161) ends at 1161, as MyRank does in the rankings row.
        /// </summary>
        private static readonly Rect AllianceFindRect = new Rect(995f, 137f, 166f, 34f);
        /// <summary>
        /// The search box (575 to 897) sits above the list (282 to 903). The action button at y 574
        /// sits under the list, whose bottom edge is at 545.
        /// </summary>
        private static readonly Rect AllianceSearchRect = new Rect(575f, 211f, 322f, 36f);
        private static readonly Rect AllianceListRect = new Rect(282f, 282f, 621f, 263f);
        private static readonly Rect AllianceCreateRect = new Rect(940f, 625f, 230f, 36f);
        private static readonly Rect AllianceActionRect = new Rect(738f, 574f, 150f, 40f);
        /// <summary>
        /// The right-hand column spans 940 to 1170. Name and tag sit at y 298 and 348, a 50-unit
        /// step. The application list and the member exit button below also span that column.
        /// </summary>
        private static readonly Rect AllianceNameRect = new Rect(940f, 298f, 230f, 32f);
        private static readonly Rect AllianceTagRect = new Rect(940f, 348f, 230f, 32f);
        private static readonly Rect AllianceApplicationListRect = new Rect(940f, 310f, 230f, 237f);
        private static readonly Rect AllianceMemberExitRect = new Rect(940f, 590f, 230f, 42f);
        /// <summary>
        /// The settings tab (940 to 1050) and description tab (1060 to 1170) fill the right-hand
        /// column with a 10-unit gap.
        /// </summary>
        private static readonly Rect AllianceSettingsTabRect = new Rect(940f, 210f, 110f, 30f);
        private static readonly Rect AllianceDescriptionTabRect = new Rect(1060f, 210f, 110f, 30f);
        /// <summary>
        /// The four leader tabs at y 137 are each 110 wide with 5-unit gaps: 706, 821, 936 and
        /// 1051. The last one ends at 1161, like AllianceFindRect.
        /// </summary>
        private static readonly Rect AllianceLeaderSettingsTabRect = new Rect(706f, 137f, 110f, 34f);
        private static readonly Rect AllianceLeaderDescriptionTabRect = new Rect(821f, 137f, 110f, 34f);
        private static readonly Rect AllianceLeaderMembersTabRect = new Rect(936f, 137f, 110f, 34f);
        private static readonly Rect AllianceLeaderApplicationsTabRect = new Rect(1051f, 137f, 110f, 34f);
        /// <summary>
        /// The popup spans 370 to 910, centred on x 640. Both text boxes sit 30 units inside it, at
        /// 400 to 880. Cancel (400 to 625) and Apply (655 to 880) sit flush with those edges.
        /// </summary>
        private static readonly Rect AllianceDescriptionPopupRect = new Rect(370f, 118f, 540f, 482f);
        private static readonly Rect AllianceDescriptionTextRect = new Rect(400f, 198f, 480f, 112f);
        private static readonly Rect AllianceMessageToAllTextRect = new Rect(400f, 382f, 480f, 92f);
        private static readonly Rect AllianceDescriptionCancelRect = new Rect(400f, 526f, 225f, 42f);
        private static readonly Rect AllianceDescriptionApplyRect = new Rect(655f, 526f, 225f, 42f);
        /// <summary>
        /// The popup spans 190 to 1090 and 68 to 652, centred on (640, 360). The member list spans
        /// 235 to 1045, and the action button ends flush with it at 1045.
        /// </summary>
        private static readonly Rect AllianceDetailsPopupRect = new Rect(190f, 68f, 900f, 584f);
        private static readonly Rect AllianceDetailsCloseRect = new Rect(1028f, 86f, 42f, 38f);
        private static readonly Rect AllianceDetailsMemberListRect = new Rect(235f, 382f, 810f, 194f);
        private static readonly Rect AllianceDetailsActionRect = new Rect(805f, 594f, 240f, 42f);
        /// <summary>
        /// Allow-bots (1035 to 1093), minus (1098 to 1120) and plus (1148 to 1170) share y 566 and
        /// height 27. This leaves 28 units between minus and plus. Plus ends at 1170, the alliance
        /// right-column edge.
        /// </summary>
        private static readonly Rect AllianceAllowBotsRect = new Rect(1035f, 566f, 58f, 27f);
        private static readonly Rect AllianceBotLimitMinusRect = new Rect(1098f, 566f, 22f, 27f);
        private static readonly Rect AllianceBotLimitPlusRect = new Rect(1148f, 566f, 22f, 27f);
        /// <summary>
        /// The match setup panel spans 70 to 1210 and 32 to 688, centred on (640, 360).
        /// </summary>
        private static readonly Rect MatchSetupPanelRect = new Rect(70f, 32f, 1140f, 656f);
        /// <summary>
        /// Standard (130 to 360) and Random (375 to 605) sit 15 apart. The arena On (850 to 940)
        /// and Off (950 to 1040) buttons sit 10 apart.
        /// </summary>
        private static readonly Rect MatchSetupStandardRect = new Rect(130f, 112f, 230f, 44f);
        private static readonly Rect MatchSetupRandomRect = new Rect(375f, 112f, 230f, 44f);
        private static readonly Rect MatchSetupArenaOnRect = new Rect(850f, 166f, 90f, 40f);
        private static readonly Rect MatchSetupArenaOffRect = new Rect(950f, 166f, 90f, 40f);
        /// <summary>
        /// Cancel (385 to 605) and Start (675 to 895) are 70 apart. Centred on x 640: (385 + 895) /
        /// 2 = 640.
        /// </summary>
        private static readonly Rect MatchSetupCancelRect = new Rect(385f, 626f, 220f, 48f);
        private static readonly Rect MatchSetupStartRect = new Rect(675f, 626f, 220f, 48f);
        /// <summary>
        /// Six unit types in a fixed order, from index 0 (Soldier) to index 5 (Aircraft). Any
        /// selection by position depends on this order and count.
        /// </summary>
        private static readonly UnitType[] FactoryProductionUnits =
        {
            UnitType.Soldier,
            UnitType.Scout,
            UnitType.Tank,
            UnitType.Mech,
            UnitType.Artillery,
            UnitType.Aircraft
        };
    }
}
