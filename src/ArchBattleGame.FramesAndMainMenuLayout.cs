/*
 * Draws the immediate-mode GUI for the main menu and the match setup popup. Frames are built from
 * stacked solid rectangles or from nine-sliced chrome textures, and landscape menu buttons get
 * their positions from MenuRect calls against the menu rect. DrawMatchSetupPopup and
 * UpdateMatchSetupInput use the same rect helpers, so the drawn choices and their click areas line
 * up. Officer choices are kept as one bool array per faction, which can be packed to an int
 * bitmask, unpacked from one, or turned into an id list. Several label helpers set a shared
 * GUIStyle's textColor before drawing, and that colour stays set for later users of the style.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Draws a 14-step volume bar, a quiet speaker to its left, a loud speaker to its right and
        /// a handle placed by value. The value is read as 0 to 1.
        /// </summary>
        void DrawSoundSlider(Rect rect, float value)
        {
            // Both icons sit outside the bar and 5 px above it: the quiet one starts 38 px left of
            // it, the loud one 13 px past its right edge.
            DrawSpeakerIcon(new Rect(rect.x - 38f, rect.y - 5f, 28f, 32f), false);
            DrawSpeakerIcon(new Rect(rect.xMax + 13f, rect.y - 5f, 31f, 32f), true);

            DrawPixelFrame(rect, new Color32(2, 11, 18, 255), new Color32(65, 83, 91, 255), 2f);
            float stepsX = rect.x + 6f;
            float stepsWidth = rect.width - 12f;
            float gap = 3f;
            // Fourteen segments and thirteen 3 px gaps fill stepsWidth exactly. For a 300 px bar,
            // stepsWidth is 288 and each segment is (288 − 39) / 14 ≈ 17.79 px.
            float segment = (stepsWidth - gap * 13f) / 14f;
            // A value of 0.5 lights 7 segments. A value below 0 lights none, and one above 1
            // lights all 14, because the loop stops at 14.
            int filled = Mathf.RoundToInt(value * 14f);
            for (int i = 0; i < 14; i++)
            {
                Color color = i < filled
                    ? new Color32(31, 204, 246, 255)
                    : new Color32(16, 48, 62, 255);
                GUI.DrawTexture(
                    new Rect(stepsX + i * (segment + gap), rect.y + 6f, segment, rect.height - 12f),
                    Texture2D.whiteTexture,
                    ScaleMode.StretchToFill,
                    true,
                    0f,
                    color,
                    0f,
                    0f);
            }

            // Mathf.Lerp clamps its t to 0..1, so the 12 px handle stays between x + 5 and xMax −
            // 17, which leaves 5 px of margin on each side.
            float handleX = Mathf.Lerp(rect.x + 5f, rect.xMax - 17f, value);
            DrawPixelFrame(
                new Rect(handleX, rect.y - 7f, 12f, rect.height + 14f),
                new Color32(12, 87, 123, 255),
                Cyan,
                2f);
        }

        /// <summary>
        /// Builds a speaker out of four silver rectangles (body, two stepped cone bars, one short
        /// wave bar). The loud variant adds two taller wave bars further right.
        /// </summary>
        static void DrawSpeakerIcon(Rect rect, bool loud)
        {
            Color silver = new Color32(142, 159, 166, 255);
            DrawSolidRect(new Rect(rect.x, rect.y + 11f, 7f, 10f), silver);
            DrawSolidRect(new Rect(rect.x + 7f, rect.y + 7f, 5f, 18f), silver);
            DrawSolidRect(new Rect(rect.x + 12f, rect.y + 4f, 4f, 24f), silver);
            DrawSolidRect(new Rect(rect.x + 18f, rect.y + 10f, 3f, 12f), silver);
            if (!loud)
            {
                return;
            }

            DrawSolidRect(new Rect(rect.x + 23f, rect.y + 7f, 3f, 18f), silver);
            DrawSolidRect(new Rect(rect.x + 28f, rect.y + 3f, 3f, 26f), silver);
        }

        /// <summary>
        /// Draws one chamfered layer. The chamfer shape comes entirely from DrawChamferedLayer.
        /// </summary>
        static void DrawChamferedFrame(
            Rect rect,
            Color fill,
            Color border,
            float thickness,
            float corner)
        {
            DrawChamferedLayer(rect, fill, border, thickness, corner);
        }

        /// <summary>
        /// Paints a flat chamfered background in fill, then lays a texture border over it. Aspect
        /// ratio picks the chrome: a 400×400 rect (ratio 1.0) gets the panel chrome with a 22 px
        /// border, while an 800×400 rect (ratio 2.0) gets the popup chrome with a 16 px border. If
        /// the chosen texture is null, only the flat fill is drawn.
        /// </summary>
        static void DrawSignalWindowFrame(Rect rect, Color fill)
        {
            // fill is passed as both fill and border, so the background is a single colour under
            // the chrome.
            DrawChamferedLayer(rect, fill, fill, 1f, 12f);
            bool panelChrome = rect.width / rect.height <= 1.3f;
            Texture2D chrome = panelChrome ? signalFramePanelChrome : signalFramePopupChrome;
            if (chrome == null)
            {
                return;
            }

            float borderThickness = panelChrome ? 22f : 16f;
            // The source rects are in normalized texture coordinates and choose which part of the
            // chrome texture is sliced.
            Rect source = panelChrome
                ? new Rect(0.015f, 0.015f, 0.235f, 0.235f)
                : new Rect(0.03f, 0.055f, 0.94f, 0.89f);
            DrawSignalChromeNineSlice(
                rect,
                chrome,
                source,
                panelChrome ? 0.095f : 0.13f,
                borderThickness);
        }

        /// <summary>
        /// Falls back to the generic signal frame when the roster chrome texture is missing.
        /// Otherwise it uses the same fill and the same popup-style slicing values with the roster
        /// texture.
        /// </summary>
        static void DrawOfficerRosterWindowFrame(Rect rect, Color fill)
        {
            if (signalFrameRosterChrome == null)
            {
                DrawSignalWindowFrame(rect, fill);
                return;
            }

            DrawChamferedLayer(rect, fill, fill, 1f, 12f);
            DrawSignalChromeNineSlice(
                rect,
                signalFrameRosterChrome,
                new Rect(0.03f, 0.055f, 0.94f, 0.89f),
                0.13f,
                16f);
        }

        /// <summary>
        /// Nine-slices a region of a texture onto rect. It draws the four corners at a fixed size
        /// and stretches the four edges between them. The centre piece is never drawn, so whatever
        /// lies beneath shows through the middle.
        /// </summary>
        static void DrawSignalChromeNineSlice(
            Rect rect,
            Texture2D texture,
            Rect source,
            float sourceBorder,
            float destinationBorder)
        {
            // Corner size is capped at half the shorter side so opposite corners cannot overlap.
            // For example, a 16 px border in a rect 20 px high becomes 10 px, and the centre
            // strips then shrink to 0 through Mathf.Max.
            float corner = Mathf.Min(destinationBorder, Mathf.Min(rect.width, rect.height) * 0.5f);
            // sourceBorder is a fraction of the source region. With the popup source, 0.94 × 0.13
            // ≈ 0.122 of the texture width is used for each side inset.
            float sourceInsetX = source.width * sourceBorder;
            float sourceInsetY = source.height * sourceBorder;
            float sourceCenterWidth = source.width - sourceInsetX * 2f;
            float sourceCenterHeight = source.height - sourceInsetY * 2f;
            float destinationCenterWidth = Mathf.Max(0f, rect.width - corner * 2f);
            float destinationCenterHeight = Mathf.Max(0f, rect.height - corner * 2f);

            float sourceLeft = source.x;
            // Texture coordinates in Unity GUI grow upward. sourceTop is therefore the strip at
            // the top of the image and is drawn into the on-screen top row, while sourceBottom
            // (source.y) feeds the bottom row.
            float sourceRight = source.xMax - sourceInsetX;
            float sourceBottom = source.y;
            float sourceTop = source.yMax - sourceInsetY;

            GUI.DrawTextureWithTexCoords(
                new Rect(rect.x, rect.y, corner, corner),
                texture,
                new Rect(sourceLeft, sourceTop, sourceInsetX, sourceInsetY),
                true);
            GUI.DrawTextureWithTexCoords(
                new Rect(rect.x + corner, rect.y, destinationCenterWidth, corner),
                texture,
                new Rect(source.x + sourceInsetX, sourceTop, sourceCenterWidth, sourceInsetY),
                true);
            GUI.DrawTextureWithTexCoords(
                new Rect(rect.xMax - corner, rect.y, corner, corner),
                texture,
                new Rect(sourceRight, sourceTop, sourceInsetX, sourceInsetY),
                true);

            // The side edges stretch their source strip over the destination centre height. The
            // top and bottom edges stretch over the centre width.
            GUI.DrawTextureWithTexCoords(
                new Rect(rect.x, rect.y + corner, corner, destinationCenterHeight),
                texture,
                new Rect(sourceLeft, source.y + sourceInsetY, sourceInsetX, sourceCenterHeight),
                true);
            GUI.DrawTextureWithTexCoords(
                new Rect(rect.xMax - corner, rect.y + corner, corner, destinationCenterHeight),
                texture,
                new Rect(sourceRight, source.y + sourceInsetY, sourceInsetX, sourceCenterHeight),
                true);

            GUI.DrawTextureWithTexCoords(
                new Rect(rect.x, rect.yMax - corner, corner, corner),
                texture,
                new Rect(sourceLeft, sourceBottom, sourceInsetX, sourceInsetY),
                true);
            GUI.DrawTextureWithTexCoords(
                new Rect(rect.x + corner, rect.yMax - corner, destinationCenterWidth, corner),
                texture,
                new Rect(source.x + sourceInsetX, sourceBottom, sourceCenterWidth, sourceInsetY),
                true);
            GUI.DrawTextureWithTexCoords(
                new Rect(rect.xMax - corner, rect.yMax - corner, corner, corner),
                texture,
                new Rect(sourceRight, sourceBottom, sourceInsetX, sourceInsetY),
                true);
        }

        /// <summary>
        /// Makes a rectangle with stepped corners from three overlapping rects: one inset
        /// horizontally by corner, one inset vertically by corner, and one inset by half a corner
        /// on every side to fill the step. It draws these in border colour, then repeats the same
        /// three in fill colour inside an area shrunk by thickness. rect should be at least 2 ×
        /// corner wide and high for every piece to have positive size.
        /// </summary>
        static void DrawChamferedLayer(
            Rect rect,
            Color fill,
            Color border,
            float thickness,
            float corner)
        {
            DrawSolidRect(
                new Rect(rect.x + corner, rect.y, rect.width - corner * 2f, rect.height),
                border);
            DrawSolidRect(
                new Rect(rect.x, rect.y + corner, rect.width, rect.height - corner * 2f),
                border);
            DrawSolidRect(
                new Rect(
                    rect.x + corner * 0.5f,
                    rect.y + corner * 0.5f,
                    rect.width - corner,
                    rect.height - corner),
                border);

            // The inner corner follows the outer one minus the border thickness, but never drops
            // below 2. For example, corner 8 with thickness 4 gives 4, and corner 5 with thickness
            // 4 gives 2 instead of 1.
            float innerCorner = Mathf.Max(2f, corner - thickness);
            Rect inner = new Rect(
                rect.x + thickness,
                rect.y + thickness,
                rect.width - thickness * 2f,
                rect.height - thickness * 2f);
            DrawSolidRect(
                new Rect(inner.x + innerCorner, inner.y, inner.width - innerCorner * 2f, inner.height),
                fill);
            DrawSolidRect(
                new Rect(inner.x, inner.y + innerCorner, inner.width, inner.height - innerCorner * 2f),
                fill);
            DrawSolidRect(
                new Rect(
                    inner.x + innerCorner * 0.5f,
                    inner.y + innerCorner * 0.5f,
                    inner.width - innerCorner,
                    inner.height - innerCorner),
                fill);
        }

        /// <summary>
        /// Tints Unity's white texture with color and alpha-blends it, so the colour's alpha
        /// controls transparency.
        /// </summary>
        static void DrawSolidRect(Rect rect, Color color)
        {
            GUI.DrawTexture(
                rect,
                Texture2D.whiteTexture,
                ScaleMode.StretchToFill,
                true,
                0f,
                color,
                0f,
                0f);
        }

        /// <summary>
        /// Draws a square-cornered frame: the whole rect in border colour, then the area inset by
        /// thickness in fill colour over it. A translucent fill lets the border colour show through
        /// the middle.
        /// </summary>
        static void DrawPixelFrame(
            Rect rect,
            Color fill,
            Color border,
            float thickness)
        {
            GUI.DrawTexture(
                rect,
                Texture2D.whiteTexture,
                ScaleMode.StretchToFill,
                true,
                0f,
                border,
                0f,
                0f);
            GUI.DrawTexture(
                new Rect(
                    rect.x + thickness,
                    rect.y + thickness,
                    rect.width - thickness * 2f,
                    rect.height - thickness * 2f),
                Texture2D.whiteTexture,
                ScaleMode.StretchToFill,
                true,
                0f,
                fill,
                0f,
                0f);
        }

        /// <summary>
        /// Only draws in the landscape layout. A label is highlighted when its index equals the
        /// aiDifficulty enum value, so the label order must follow the enum's 0..2 order, which is
        /// the range SelectDifficulty clamps to.
        /// </summary>
        void DrawDifficultySelector(Rect menuRect)
        {
            if (!UseLandscapeMenu) return;
            // Only German gets the German labels; every other language falls back to the English
            // array.
            string[] difficultyLabels = Localization.Current == GameLanguage.German
                ? new[] { "LEICHT", "MITTEL", "SCHWER" }
                : new[] { "EASY", "MEDIUM", "HARD" };
            for (int index = 0; index < difficultyLabels.Length; index++)
            {
                bool selected = index == (int)aiDifficulty;
                DrawLandscapeMenuLabel(
                    DifficultyRect(menuRect, index),
                    difficultyLabels[index],
                    selected ? MenuYellow : MenuText);
            }
        }

        /// <summary>
        /// In the non-landscape layout this only draws the chat buttons. The landscape layout also
        /// labels the three middle buttons, the arena on/off toggle and the three arena speed
        /// choices.
        /// </summary>
        void DrawGraphicMenuLabels(Rect menuRect)
        {
            if (!UseLandscapeMenu)
            {
                DrawChatMenuButtons(menuRect);
                return;
            }

            DrawLandscapeMenuLabel(
                LandscapeMiddleButtonRect(menuRect, 0),
                Localization.T("SPIELER GEGEN SPIELER", "PLAYER VS PLAYER"),
                MenuText);
            DrawLandscapeMenuLabel(
                LandscapeMiddleButtonRect(menuRect, 1),
                Localization.T("RANGLISTEN", "RANKINGS"),
                Orange);
            DrawLandscapeMenuLabel(
                LandscapeMiddleButtonRect(menuRect, 2), "TRAINING", MenuText);
            DrawLandscapeMenuLabel(
                LandscapeArenaToggleRect(menuRect),
                Localization.T(
                    "ARENA FIGHT: " + (arenaOn ? "AN" : "AUS"),
                    "ARENA FIGHT: " + (arenaOn ? "ON" : "OFF")),
                arenaOn ? MenuYellow : MenuRed);
            string[] speedLabels = Localization.Current == GameLanguage.German
                ? new[] { "LANGSAM", "MITTEL", "SCHNELL" }
                : new[] { "SLOW", "MED", "FAST" };
            Color speedHighlight = new Color32(255, 220, 138, 255);
            // A speed label is highlighted only while the arena is on and arenaSpeed equals index
            // + 1, so arenaSpeed is 1-based. For example, arenaSpeed 2 highlights the second label
            // ("MED" / "MITTEL").
            for (int speed = 0; speed < speedLabels.Length; speed++)
                DrawLandscapeMenuLabel(
                    LandscapeArenaSpeedRect(menuRect, speed),
                    speedLabels[speed],
                    arenaOn && arenaSpeed == speed + 1 ? speedHighlight : MenuText);
            DrawChatMenuButtons(menuRect);
        }

        /// <summary>
        /// Draws empty labels in the popup button style as button backgrounds: 3 in the left
        /// column, 4 in the middle (the fourth is the taller arena button), the two chat buttons,
        /// and 6 in the right column. Text is drawn separately by the label methods.
        /// </summary>
        void DrawLandscapeMainMenuButtonBackgrounds(Rect menuRect)
        {
            if (!UseLandscapeMenu) return;

            GUIStyle buttonBackground = GetPvpPopupButtonStyle();
            for (int row = 0; row < 3; row++)
                GUI.Label(LandscapeLeftButtonRect(menuRect, row), GUIContent.none, buttonBackground);
            for (int row = 0; row < 4; row++)
                GUI.Label(
                    row == 3
                        ? LandscapeArenaButtonRect(menuRect)
                        : LandscapeMiddleButtonRect(menuRect, row),
                    GUIContent.none,
                    buttonBackground);
            GUI.Label(ChatMenuButton(menuRect), GUIContent.none, buttonBackground);
            GUI.Label(ChatSoundButton(menuRect), GUIContent.none, buttonBackground);
            for (int row = 0; row < 6; row++)
                GUI.Label(
                    LandscapeRightButtonRect(menuRect, row),
                    GUIContent.none,
                    buttonBackground);
        }

        /// <summary>
        /// The landscape layout reuses the left-column button rows. Otherwise the three choices
        /// step by 4.55 in MenuRect's first argument. DifficultyIconRect calls this in both
        /// layouts.
        /// </summary>
        Rect DifficultyRect(Rect menuRect, int index)
        {
            if (UseLandscapeMenu) return LandscapeLeftButtonRect(menuRect, index);
            return MenuRect(menuRect, 40.3f + index * 4.55f, 4.45f, 18.25f, 4.1f);
        }

        /// <summary>
        /// The row index steps MenuRect's first argument by 7.65 here, and by 7.7 in the middle and
        /// right columns.
        /// </summary>
        static Rect LandscapeLeftButtonRect(Rect menuRect, int row)
        {
            return MenuRect(menuRect, 46.45f + row * 7.65f, 11.35f, 17.55f, 6.8f);
        }

        static Rect LandscapeMiddleButtonRect(Rect menuRect, int row)
        {
            return MenuRect(menuRect, 46.45f + row * 7.7f, 38.5f, 22.6f, 6.8f);
        }

        static Rect LandscapeRightButtonRect(Rect menuRect, int row)
        {
            return MenuRect(menuRect, 46.45f + row * 7.7f, 69.2f, 19.3f, 6.8f);
        }

        static Rect LandscapeHelpRect(Rect menuRect)
        {
            return MenuRect(menuRect, 90.8f, 94.1f, 3.8f, 7.8f);
        }

        /// <summary>
        /// Outside the landscape layout this is a fixed rect in design coordinates. In landscape it
        /// sits above the first right-column button with the same width, a height of a third of
        /// that width, and an 8 px gap. For example, a width of 150 gives a height of 50 at
        /// changes.y − 58.
        /// </summary>
        Rect DevelopmentLinkRect(Rect menuRect)
        {
            if (!UseLandscapeMenu) return new Rect(900f, 238f, 166f, 55f);
            Rect changes = LandscapeRightButtonRect(menuRect, 0);
            float width = changes.width / 3f;
            return new Rect(changes.x, changes.y - width - 8f, changes.width, width);
        }

        /// <summary>
        /// Takes the fourth middle-row slot and grows it by 35 % of its height, half above and half
        /// below, so its centre stays put. For example, a height of 40 grows by 14: y moves up 7
        /// and the height becomes 54.
        /// </summary>
        static Rect LandscapeArenaButtonRect(Rect menuRect)
        {
            Rect rules = LandscapeMiddleButtonRect(menuRect, 3);
            float grow = rules.height * 0.35f;
            return new Rect(
                rules.x,
                rules.y - grow * 0.5f,
                rules.width,
                rules.height + grow);
        }

        static Rect LandscapeArenaToggleRect(Rect menuRect)
        {
            Rect arena = LandscapeArenaButtonRect(menuRect);
            // The toggle covers the top 52 % of the arena button. The speed row starts at 48 %, so
            // the two areas overlap slightly.
            return new Rect(arena.x, arena.y + 1f, arena.width, arena.height * 0.52f);
        }

        static Rect LandscapeArenaSpeedRect(Rect menuRect, int index)
        {
            Rect arena = LandscapeArenaButtonRect(menuRect);
            // The three speed choices split the arena button's width into equal thirds along its
            // lower half.
            float width = arena.width / 3f;
            return new Rect(
                arena.x + index * width,
                arena.y + arena.height * 0.48f,
                width,
                arena.height * 0.5f);
        }

        /// <summary>
        /// Sets the shared style's text colour and leaves it set. Each caller therefore passes its
        /// own colour rather than relying on the previous one.
        /// </summary>
        void DrawLandscapeMenuLabel(Rect rect, string label, Color color)
        {
            difficultyLabelStyle.normal.textColor = color;
            GUI.Label(rect, label, difficultyLabelStyle);
        }

        /// <summary>
        /// Places a square icon centred above the first difficulty button with a 6 px gap. Its side
        /// is 72 % of that button's width, capped at 62 px.
        /// </summary>
        Rect DifficultyIconRect(Rect menuRect)
        {
            Rect easy = DifficultyRect(menuRect, 0);
            float side = Mathf.Min(62f, easy.width * 0.72f);
            return new Rect(
                easy.center.x - side * 0.5f,
                easy.y - side - 6f,
                side,
                side);
        }

        static Rect LanguageChoiceRect(Rect menuRect, int index)
        {
            // Index 0 is German and index 1 covers every other language, which matches the
            // selection test in DrawLanguageSelector.
            return MenuRect(menuRect, 74.3f, 19.5f + index * 5.65f, 5.5f, 8.1f);
        }

        static Rect KickstarterLinkRect(Rect menuRect)
        {
            return MenuRect(menuRect, 73.4f, 5.5f, 9.5f, 9.5f);
        }

        static Rect DiscordLinkRect(Rect menuRect)
        {
            return MenuRect(menuRect, 83.75f, 5.5f, 9.5f, 8f);
        }

        static Rect YoutubeLinkRect(Rect menuRect)
        {
            return MenuRect(menuRect, 83.75f, 16.5f, 9.5f, 8f);
        }

        static Rect ArcBattleWebsiteRect(Rect menuRect)
        {
            return MenuRect(menuRect, 83.75f, 27.5f, 4.5f, 8f);
        }

        static Rect ReportBugRect(Rect menuRect)
        {
            return MenuRect(menuRect, 92f, 19f, 13f, 7.5f);
        }

        /// <summary>
        /// Copies two regions of the landscape backdrop texture into the menu as the language
        /// tiles, then outlines the current language's choice rect in yellow.
        /// </summary>
        void DrawLanguageSelector(Rect menuRect)
        {
            GUI.DrawTextureWithTexCoords(
                MenuRect(menuRect, 72.1f, 14.1f, 12f, 12.2f),
                menuLandscapeBackdrop,
                new Rect(0.012f, 0.157f, 0.12f, 0.122f));
            GUI.DrawTextureWithTexCoords(
                MenuRect(menuRect, 72.1f, 19.1f, 12f, 12.2f),
                menuLandscapeBackdrop,
                new Rect(0.141f, 0.157f, 0.12f, 0.122f));
            int selected = Localization.Current == GameLanguage.German ? 0 : 1;
            DrawCellOutline(LanguageChoiceRect(menuRect, selected), MenuYellow, 3f);
        }

        /// <summary>
        /// Each link image is drawn only when its texture is loaded, so a missing texture just
        /// leaves its spot empty. ScaleToFit keeps each image's aspect ratio inside its rect.
        /// </summary>
        void DrawDiscordLink(Rect menuRect)
        {
            if (kickstarterLinkTexture != null)
            {
                GUI.DrawTexture(
                    KickstarterLinkRect(menuRect),
                    kickstarterLinkTexture,
                    ScaleMode.ScaleToFit);
            }
            if (discordLinkTexture != null)
            {
                GUI.DrawTexture(
                    DiscordLinkRect(menuRect),
                    discordLinkTexture,
                    ScaleMode.ScaleToFit);
            }
            if (youtubeLinkTexture != null)
            {
                GUI.DrawTexture(
                    YoutubeLinkRect(menuRect),
                    youtubeLinkTexture,
                    ScaleMode.ScaleToFit);
            }
            if (arcBattleWebsiteTexture != null)
            {
                GUI.DrawTexture(
                    ArcBattleWebsiteRect(menuRect),
                    arcBattleWebsiteTexture,
                    ScaleMode.ScaleToFit);
            }
            if (reportBugTexture != null)
            {
                GUI.DrawTexture(
                    ReportBugRect(menuRect),
                    reportBugTexture,
                    ScaleMode.ScaleToFit);
            }
        }

        void DrawDevelopmentLink(Rect menuRect)
        {
            if (developmentLinkTexture != null)
            {
                GUI.DrawTexture(
                    DevelopmentLinkRect(menuRect),
                    developmentLinkTexture,
                    ScaleMode.ScaleToFit);
            }
        }

        /// <summary>
        /// Draws the AI badge. Two nested chamfered frames form the body, a chip square covers the
        /// middle half, and three cyan traces stick out of each side of the chip at 20 %, 50 % and
        /// 80 % along it. Trace thickness is 4.5 % of the width, at least 2 px; a 62 px icon gets
        /// about 2.79 px.
        /// </summary>
        void DrawAiDifficultyIcon(Rect rect)
        {
            DrawChamferedFrame(
                rect,
                new Color32(3, 18, 30, 252),
                new Color32(13, 73, 105, 255),
                4f,
                9f);
            DrawChamferedFrame(
                new Rect(rect.x + 4f, rect.y + 4f, rect.width - 8f, rect.height - 8f),
                new Color32(5, 31, 48, 255),
                Cyan,
                2f,
                6f);
            Rect circuit = new Rect(
                rect.x + rect.width * 0.25f,
                rect.y + rect.height * 0.25f,
                rect.width * 0.5f,
                rect.height * 0.5f);
            DrawPixelFrame(
                circuit,
                new Color32(8, 40, 56, 255),
                new Color32(255, 211, 82, 255),
                2f);
            float trace = Mathf.Max(2f, rect.width * 0.045f);
            for (int i = 0; i < 3; i++)
            {
                float pos = circuit.x + circuit.width * (0.2f + i * 0.3f);
                DrawSolidRect(new Rect(pos, circuit.y - trace * 2f, trace, trace * 2f), Cyan);
                DrawSolidRect(new Rect(pos, circuit.yMax, trace, trace * 2f), Cyan);
                pos = circuit.y + circuit.height * (0.2f + i * 0.3f);
                DrawSolidRect(new Rect(circuit.x - trace * 2f, pos, trace * 2f, trace), Cyan);
                DrawSolidRect(new Rect(circuit.xMax, pos, trace * 2f, trace), Cyan);
            }
            // The style's colour is left at this cream afterwards, unlike DrawGraphicMenuButton,
            // which resets it.
            difficultyButtonStyle.normal.textColor = new Color32(255, 238, 188, 255);
            GUI.Label(circuit, "AI", difficultyButtonStyle);
        }

        /// <summary>
        /// Draws a two-layer chamfered button with a label. Enabled and emphasized buttons use
        /// accent for both the frame and the face, with the inner shade tinted 20 % toward accent.
        /// Enabled plain buttons use fixed blues, and disabled buttons use greys.
        /// </summary>
        void DrawGraphicMenuButton(
            Rect rect,
            string text,
            Color accent,
            bool enabled = true,
            bool emphasized = false)
        {
            Color frame = enabled
                ? emphasized ? (Color32)accent : new Color32(8, 61, 91, 255)
                : new Color32(20, 48, 64, 255);
            Color face = enabled
                ? emphasized ? (Color32)accent : new Color32(21, 119, 163, 255)
                : new Color32(34, 64, 77, 255);
            Color shade = enabled
                ? emphasized ? (Color32)Color.Lerp(new Color32(4, 28, 44, 252), accent, 0.2f) : new Color32(4, 28, 44, 252)
                : new Color32(3, 18, 29, 242);
            Rect inner = new Rect(
                rect.x + 4f,
                rect.y + 4f,
                rect.width - 8f,
                rect.height - 8f);
            DrawChamferedFrame(
                rect,
                new Color32(2, 12, 21, 252),
                frame,
                4f,
                8f);
            DrawChamferedFrame(inner, shade, face, 2f, 5f);
            if (enabled)
            {
                // Disabled buttons get no accent underline. Enabled ones get a 2 px line inset 12
                // px from each side, at alpha 0.7 when emphasized and 0.3 otherwise.
                DrawSolidRect(
                    new Rect(inner.x + 12f, inner.yMax - 4f, inner.width - 24f, 2f),
                    new Color(accent.r, accent.g, accent.b, emphasized ? 0.7f : 0.3f));
            }
            difficultyButtonStyle.normal.textColor = enabled
                ? new Color32(255, 238, 188, 255)
                : new Color32(105, 129, 141, 255);
            GUI.Label(rect, text, difficultyButtonStyle);
            // Puts the shared style's text colour back to this cream so later labels drawn with
            // the style don't inherit the grey used for disabled buttons.
            difficultyButtonStyle.normal.textColor = new Color32(255, 241, 194, 255);
        }

        void SelectDifficulty(int difficulty)
        {
            // Out-of-range input is clamped: −1 stores 0 and 5 stores 2. The clamped value is
            // written to PlayerPrefs and saved at once, so it survives a restart.
            aiDifficulty = (AiDifficulty)Mathf.Clamp(difficulty, 0, 2);
            PlayerPrefs.SetInt("ArchBattle.Difficulty", (int)aiDifficulty);
            PlayerPrefs.Save();
            PlayMainMenuUi();
        }

        /// <summary>
        /// Five size choices are spaced 96 px apart starting at x = 130. UpdateMatchSetupInput and
        /// DrawMatchSetupPopup both use these rects, so hit areas match what is drawn.
        /// </summary>
        static Rect MatchSetupSizeRect(int index)
        {
            return new Rect(130f + index * 96f, 176f, 84f, 40f);
        }

        static Rect MatchSetupBiomeRect(int index)
        {
            return new Rect(130f + index * 158f, 230f, 145f, 40f);
        }

        static Rect MatchSetupOfficerRect(bool enemy, int index)
        {
            // Officers sit in a two-column grid: index % 2 picks the column and index / 2 the row.
            // The alliance grid starts at x = 110 and the dominion grid at 650. For example,
            // alliance index 5 lands in column 1, row 2, at x = 370, y = 458.
            float x = (enemy ? 650f : 110f) + (index % 2) * 260f;
            float y = 342f + (index / 2) * 58f;
            return new Rect(x, y, 245f, 44f);
        }

        void OpenMatchSetup()
        {
            // If the maintenance check blocks gameplay, the popup stays closed and no menu sound
            // plays.
            if (BlockGameplayIfMaintenance()) return;
            matchSetupOpen = true;
            PlayMainMenuUi();
        }

        /// <summary>
        /// Handles at most one pointer press per call. Start closes the popup and starts the match.
        /// Cancel and the two map-type buttons are tested next in an else-chain. Any other press is
        /// checked against the size, biome and officer grids.
        /// </summary>
        void UpdateMatchSetupInput()
        {
            if (!TryGetPointerPress(out Vector2 point)) return;

            // Start is checked first, so it wins if its rect overlaps any other control.
            if (MatchSetupStartRect.Contains(point))
            {
                matchSetupOpen = false;
                StartMatch();
                return;
            }

            if (MatchSetupCancelRect.Contains(point)) matchSetupOpen = false;
            else if (MatchSetupStandardRect.Contains(point)) randomMap = false;
            else if (MatchSetupRandomRect.Contains(point)) randomMap = true;
            else
            {
                bool hit = false;
                for (int index = 0; index < 5; index++)
                {
                    // The size comes from 7 + index × 2, so index 3 gives 13. This must stay in
                    // step with the sizes array in DrawMatchSetupPopup.
                    if (MatchSetupSizeRect(index).Contains(point)) { randomMapSize = 7 + index * 2; hit = true; }
                }
                for (int index = 0; index < Enum.GetValues(typeof(MapBiome)).Length; index++)
                {
                    // The index is cast straight to MapBiome, which relies on the enum values
                    // running 0..n−1 in the same order the biome buttons are drawn.
                    if (MatchSetupBiomeRect(index).Contains(point)) { randomMapBiome = (MapBiome)index; hit = true; }
                }
                // Officer slots 6 and 7 are drawn disabled and do not answer.
                for (int index = 0; index < OfficerCatalog.SelectableOfficersPerFaction; index++)
                {
                    if (MatchSetupOfficerRect(false, index).Contains(point)) { allianceOfficerSelection[index] = !allianceOfficerSelection[index]; hit = true; }
                    if (MatchSetupOfficerRect(true, index).Contains(point)) { dominionOfficerSelection[index] = !dominionOfficerSelection[index]; hit = true; }
                }
                // A press that hits nothing returns without the UI sound.
                if (!hit) return;
            }

            // The sound plays for every handled press except Start, including Cancel and the
            // map-type choices.
            PlayUi();
        }

        /// <summary>
        /// Dims the whole design area with 72 % black, then draws the framed panel, the title, the
        /// map-type choices, the size and biome rows, the two officer grids and the Cancel/Start
        /// buttons. Everything is drawn from the current state fields each frame.
        /// </summary>
        void DrawMatchSetupPopup()
        {
            GUI.DrawTexture(
                new Rect(0, 0, DesignWidth, DesignHeight),
                Texture2D.whiteTexture,
                ScaleMode.StretchToFill,
                true,
                0f,
                new Color(0f, 0f, 0f, 0.72f),
                0f,
                0f);
            DrawSignalWindowFrame(
                MatchSetupPanelRect,
                new Color32(3, 18, 30, 255));

            GUI.Label(
                new Rect(130f, 48f, 1060f, 42f),
                Localization.T("MATCH-KONFIGURATION", "MATCH SETUP"),
                popupTitleStyle);
            GUI.Label(
                new Rect(130f, 82f, 1060f, 26f),
                versusComputer
                    ? Localization.T("TRAINING", "TRAINING")
                    : Localization.T("SPIELER VS SPIELER", "PLAYER VS PLAYER"),
                controlHintStyle);

            DrawOnlineSetupChoice(
                MatchSetupStandardRect,
                Localization.T("STANDARDKARTE", "STANDARD MAP"),
                Cyan,
                true,
                !randomMap);
            DrawOnlineSetupChoice(
                MatchSetupRandomRect,
                Localization.T("ZUFALLSKARTE", "RANDOM MAP"),
                Orange,
                true,
                randomMap);

            GUI.Label(
                new Rect(130f, 156f, 470f, 22f),
                Localization.T("GRÖSSE", "SIZE"),
                popupLabelStyle);
            // These values must match the 7 + index × 2 rule in UpdateMatchSetupInput, or a size
            // would be highlighted without matching the size a click selects.
            int[] sizes = { 7, 9, 11, 13, 15 };
            for (int index = 0; index < sizes.Length; index++)
            {
                Rect rect = MatchSetupSizeRect(index);
                DrawOnlineSetupChoice(
                    rect,
                    $"{sizes[index]} x {sizes[index]}",
                    Cyan,
                    true,
                    randomMapSize == sizes[index]);
            }

            GUI.Label(
                new Rect(130f, 211f, 960f, 22f),
                Localization.T("BIOM", "BIOME"),
                popupLabelStyle);
            for (int index = 0; index < Enum.GetValues(typeof(MapBiome)).Length; index++)
            {
                Rect rect = MatchSetupBiomeRect(index);
                MapBiome biome = (MapBiome)index;
                DrawOnlineSetupChoice(
                    rect,
                    MapBiomeName(biome),
                    Orange,
                    true,
                    randomMapBiome == biome);
            }

            // These counts include every true entry without the IsSelectable filter that
            // OfficerSelectionMask and SelectedOfficerIds apply.
            int allianceCount = CountSelectedOfficers(allianceOfficerSelection);
            int dominionCount = CountSelectedOfficers(dominionOfficerSelection);
            GUI.Label(
                new Rect(130f, 288f, 505f, 44f),
                Localization.T(
                    $"ALLIANZ-OFFIZIERE ({allianceCount})",
                    $"ALLIANCE OFFICERS ({allianceCount})"),
                popupLabelStyle);
            GUI.Label(
                new Rect(650f, 288f, 505f, 44f),
                Localization.T(
                    $"DOMINION-OFFIZIERE ({dominionCount})",
                    $"DOMINION OFFICERS ({dominionCount})"),
                popupLabelStyle);
            // Eight slots are drawn per side, so both selection arrays need at least 8 entries.
            for (int index = 0; index < 8; index++)
            {
                DrawMatchSetupOfficerChoice(
                    false,
                    index,
                    allianceOfficerSelection[index]);
                DrawMatchSetupOfficerChoice(
                    true,
                    index,
                    dominionOfficerSelection[index]);
            }
            GUI.Label(
                new Rect(130f, 574f, 1060f, 36f),
                Localization.T(
                    "Die Anzahl ergibt sich aus den ausgewählten Offizieren je Fraktion.",
                    "The number is determined by the selected officers for each faction."),
                controlHintStyle);

            DrawMatchSetupImageButton(
                MatchSetupCancelRect,
                Localization.T("ABBRECHEN", "CANCEL"),
                Cyan,
                true,
                false);
            DrawMatchSetupImageButton(
                MatchSetupStartRect,
                Localization.T("MATCH STARTEN", "START MATCH"),
                Orange,
                true,
                true);
        }

        /// <summary>
        /// Slots that OfficerCatalog marks unselectable are drawn disabled. Selected slots get a
        /// check-mark prefix, and others a plus.
        /// </summary>
        void DrawMatchSetupOfficerChoice(bool enemy, int index, bool selected)
        {
            Rect rect = MatchSetupOfficerRect(enemy, index);
            bool selectable = OfficerCatalog.IsSelectable(index);
            DrawMatchSetupImageButton(
                rect,
                (selected ? "✓ " : "+ ") + OfficerCatalog.Name(enemy, index),
                enemy ? Orange : Cyan,
                selectable,
                selected);
        }

        static string MapBiomeName(MapBiome biome)
        {
            switch (biome)
            {
                case MapBiome.Mixed: return Localization.T("GEMISCHT", "MIXED");
                case MapBiome.Industrial: return Localization.T("INDUSTRIE", "INDUSTRIAL");
                case MapBiome.Winter: return Localization.T("WINTER", "WINTER");
                case MapBiome.Rocky: return Localization.T("FELSIG", "ROCKY");
                case MapBiome.Forest: return Localization.T("WALD", "FOREST");
                case MapBiome.Swamp: return Localization.T("SUMPF", "SWAMP");
                // Any biome without a case here is shown as its enum name in upper case and is not
                // translated.
                default: return biome.ToString().ToUpperInvariant();
            }
        }

        static int CountSelectedOfficers(bool[] selection)
        {
            int count = 0;
            foreach (bool selected in selection)
            {
                if (selected)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Packs slot i into bit i and drops slots that are true but unselectable. For example, if
        /// slots 0 and 2 are selected and selectable, the mask is 0b101 = 5.
        /// </summary>
        static int OfficerSelectionMask(bool[] selection)
        {
            int mask = 0;
            for (int index = 0; index < selection.Length; index++)
            {
                if (selection[index] && OfficerCatalog.IsSelectable(index))
                {
                    mask |= 1 << index;
                }
            }
            return mask;
        }

        /// <summary>
        /// Reverses OfficerSelectionMask. Every slot is rewritten, so entries not present in the
        /// mask are cleared. Unselectable slots always come out false whatever their bit says. For
        /// example, mask 5 sets slots 0 and 2 if they are selectable.
        /// </summary>
        static void LoadOfficerSelection(bool[] selection, int mask)
        {
            for (int index = 0; index < selection.Length; index++)
            {
                selection[index] = OfficerCatalog.IsSelectable(index) &&
                    (mask & (1 << index)) != 0;
            }
        }

        /// <summary>
        /// Builds a new list on each call, in slot order. enemy reads the dominion selection, and
        /// unselectable slots are skipped just as in OfficerSelectionMask.
        /// </summary>
        List<string> SelectedOfficerIds(bool enemy)
        {
            bool[] selection = enemy
                ? dominionOfficerSelection
                : allianceOfficerSelection;
            var ids = new List<string>();
            for (int index = 0; index < selection.Length; index++)
            {
                if (selection[index] && OfficerCatalog.IsSelectable(index))
                {
                    ids.Add(OfficerCatalog.Id(enemy, index));
                }
            }
            return ids;
        }
    }
}
