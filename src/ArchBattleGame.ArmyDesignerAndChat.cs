/*
 * Runs the army colour designer screen and the chat popup of the game class. The local colour
 * scheme is loaded from the player profile, edited in a cloned draft, and saved through the
 * profile service; in online matches each side's scheme arrives as JSON instead. Every scheme
 * feeds a texture cache that recolours unit textures, and any change to a scheme clears that
 * cache. The chat popup collects its clickable rects into chatActions on each draw, and
 * UpdateChatPopupInput hit-tests them on the next press. A chatRevision counter lets async
 * refreshes and sends drop results that arrive after the view has changed, and busy flags keep one
 * refresh and one action in flight at a time.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Cryptography;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.Leaderboards;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {

        /// <summary>
        /// Shares the local scheme, or a default one when none is loaded, only while the reward is
        /// unlocked; otherwise it yields an empty string, which ReceiveOnlineArmyColors treats as
        /// no scheme for that side.
        /// </summary>
        public string OnlineLocalArmyColorsJson => HasArmyColorsReward()
            ? (localArmyColorScheme ?? ArmyColorSchemeData.CreateDefault()).ToJson()
            : string.Empty;

        public void ReceiveOnlineArmyColors(string playerOneJson, string playerTwoJson)
        {
            // Blank or whitespace JSON leaves the player without a scheme, so ArmyColorTextureFor
            // passes a null scheme to the cache for that side's units.
            onlinePlayerOneArmyColors = string.IsNullOrWhiteSpace(playerOneJson) ? null : ArmyColorSchemeData.FromJson(playerOneJson);
            onlinePlayerTwoArmyColors = string.IsNullOrWhiteSpace(playerTwoJson) ? null : ArmyColorSchemeData.FromJson(playerTwoJson);
            // Cached textures were built from the previous schemes, so they are dropped and
            // rebuilt on demand.
            armyColorTextureCache.Clear();
        }

        /// <summary>
        /// Any null along the profile chain makes the comparison with true fail, so a missing
        /// service, profile or reward list counts as locked; the id must match exactly.
        /// </summary>
        private bool HasArmyColorsReward() => playerProfileService?.Profile?.UnlockedRewardIds?
            .Contains("kickstarter-army-colors") == true;

        private void LoadLocalArmyColorScheme()
        {
            // Reads the JSON stored on the profile; the cache is cleared afterwards because its
            // textures depend on the scheme.
            localArmyColorScheme = ArmyColorSchemeData.FromJson(playerProfileService?.Profile?.ArmyColorsJson);
            armyColorTextureCache.Clear();
        }

        private Texture ArmyColorTextureFor(UnitState unit, Texture source)
        {
            // A missing texture or unit passes through unchanged, so callers can hand in whatever
            // TextureFor returned.
            if (source == null || unit == null) return source;
            // Online, each owner gets the scheme received for its side. Offline, only P1 units are
            // recoloured, and only while the reward is unlocked; P2 always gets a null scheme
            // here.
            ArmyColorSchemeData scheme = onlineMatch
                ? (unit.Owner == Player.P1 ? onlinePlayerOneArmyColors : onlinePlayerTwoArmyColors)
                : (unit.Owner == Player.P1 && HasArmyColorsReward() ? localArmyColorScheme : null);
            // Officer index is 0 for ordinary units, 1 for a P1 officer and 2 for a P2 officer; it
            // goes to the cache together with the scheme.
            int officerIndex = unit.IsOfficer ? (unit.Owner == Player.P1 ? 1 : 2) : 0;
            return armyColorTextureCache.Get(source, unit.Type, scheme, officerIndex);
        }

        private void OpenArmyDesigner()
        {
            // Without the reward the screen never opens.
            if (!HasArmyColorsReward()) return;
            // The draft is a clone, so edits leave localArmyColorScheme untouched until a save
            // succeeds; the next open clones again, which drops unsaved edits.
            armyDesignerDraft = (localArmyColorScheme ?? ArmyColorSchemeData.CreateDefault()).Clone();
            armyDesignerUnitIndex = 0;
            armyDesignerRegionIndex = 0;
            armyDesignerEditOverride = false;
            armyDesignerEditSecondColor = false;
            armyDesignerSaving = false;
            armyDesignerMessage = string.Empty;
            // Runs after the indices are reset so the hex field and HSV picker show colour A of
            // the primary region of the first unit.
            SetArmyDesignerPickerFromRegion();
            // Menu popups are closed on entry; CloseArmyDesignerToProfile reopens the rankings
            // popup and the profile on the way back.
            rankingsPopupOpen = false;
            alliancesPanelOpen = false;
            playerRewardsPopupOpen = false;
            playerProfileBanDialogOpen = false;
            playerProfileDeleteConfirmationOpen = false;
            playerProfileOwnDeleteConfirmation = false;
            screen = ScreenMode.ArmyDesigner;
            PlayUi();
        }

        /// <summary>
        /// The three region buttons share the row between the scope buttons and the colour
        /// buttons, across the same 505-wide span.
        /// </summary>
        private static Rect ArmyDesignerRegionRect(int index) => new Rect(625f + index * 170f, 198f, 165f, 42f);

        private void DrawArmyDesigner()
        {
            // Dims the whole design area behind the designer window.
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.82f));
            DrawSignalWindowFrame(new Rect(100f, 30f, 1080f, 665f), new Color32(3, 17, 28, 252));
            GUI.Label(new Rect(300f, 70f, 680f, 50f), "ARMY DESIGNER", popupTitleStyle);
            UnitType unit = ArmyDesignerUnit();
            // The result of TryGet is ignored; for a unit without a catalog entry the definition
            // is null and the region buttons get empty labels.
            ArmyColorUnitCatalog.TryGet(unit, out ArmyColorUnitDefinition definition);
            // GUI.Button results are ignored throughout; UpdateArmyDesignerInput hit-tests the
            // same rects, so any layout change must keep both places in step.
            GUI.Button(ArmyDesignerPreviousUnitRect, "‹", difficultyButtonStyle);
            GUI.Label(new Rect(195f, 145f, 300f, 44f), Localization.UnitName(unit), popupChoiceStyle);
            GUI.Button(ArmyDesignerNextUnitRect, "›", difficultyButtonStyle);
            DrawChamferedFrame(ArmyDesignerPreviewRect, new Color32(3, 19, 31, 255), Cyan, 2f, 6f);
            // The preview uses the P1 texture and recolours it with the draft rather than the
            // saved scheme, so every edit shows at once.
            Texture2D texture = TextureFor(new UnitState(Player.P1, unit));
            Rect inner = new Rect(ArmyDesignerPreviewRect.x + 20f, ArmyDesignerPreviewRect.y + 20f, ArmyDesignerPreviewRect.width - 40f, ArmyDesignerPreviewRect.height - 40f);
            if (texture != null) GUI.DrawTexture(inner, armyColorTextureCache.Get(texture, unit, armyDesignerDraft), ScaleMode.ScaleToFit, true);
            else GUI.Label(inner, UnitRules.Code(unit), popupChoiceStyle);
            GUI.Button(ArmyDesignerGlobalRect, Localization.T("ALLE EINHEITEN", "ALL UNITS"), armyDesignerEditOverride ? difficultyButtonStyle : difficultySelectedStyle);
            GUI.Button(ArmyDesignerOverrideRect, Localization.T("NUR DIESE EINHEIT", "THIS UNIT ONLY"), armyDesignerEditOverride ? difficultySelectedStyle : difficultyButtonStyle);
            // Region labels follow the current language.
            string[] regions = Localization.Current == GameLanguage.German ? definition?.GermanRegions : definition?.EnglishRegions;
            for (int index = 0; index < 3; index++)
            {
                GUI.Button(ArmyDesignerRegionRect(index), regions?[index] ?? string.Empty, armyDesignerRegionIndex == index ? difficultySelectedStyle : difficultyButtonStyle);
            }
            ArmyColorRegionData region = ArmyDesignerRegion();
            DrawArmyDesignerColorButton(ArmyDesignerColorARect, Localization.T("FARBE A", "COLOR A"), region.ColorAHex, !armyDesignerEditSecondColor);
            DrawArmyDesignerColorButton(ArmyDesignerColorBRect, Localization.T("FARBE B", "COLOR B"), region.ColorBHex, armyDesignerEditSecondColor);
            // The hex field's border turns orange while it has keyboard focus.
            DrawChamferedFrame(ArmyDesignerHexRect, new Color32(2, 13, 23, 255), armyDesignerHexFocused ? Orange : (Color)new Color32(22, 92, 126, 255), 2f, 4f);
            // The caret shows during the first 0.55 of each second of unscaled time, so it keeps
            // blinking even when game time is paused.
            GUI.Label(ArmyDesignerHexRect, armyDesignerHexDraft + (armyDesignerHexFocused && Time.unscaledTime % 1f < 0.55f ? "|" : string.Empty), popupChoiceStyle);
            // Creates the picker textures on first use and rebuilds the square only when the hue
            // has moved.
            EnsureArmyDesignerPickerTextures();
            GUI.DrawTexture(ArmyDesignerSvRect, armyDesignerSvTexture, ScaleMode.StretchToFill, false);
            GUI.DrawTexture(ArmyDesignerHueRect, armyDesignerHueTexture, ScaleMode.StretchToFill, false);
            // The markers sit where UpdateArmyDesignerInput reads the values: saturation to the
            // right, value upwards, hue downwards.
            DrawSolidRect(new Rect(ArmyDesignerSvRect.x + armyDesignerSaturation * ArmyDesignerSvRect.width - 4f, ArmyDesignerSvRect.y + (1f - armyDesignerValue) * ArmyDesignerSvRect.height - 4f, 8f, 8f), Color.white);
            DrawSolidRect(new Rect(ArmyDesignerHueRect.x - 3f, ArmyDesignerHueRect.y + armyDesignerHue * ArmyDesignerHueRect.height - 2f, ArmyDesignerHueRect.width + 6f, 4f), Color.white);
            GUI.Button(ArmyDesignerGradientRect, region.Gradient ? Localization.T("VERLAUF: AN", "GRADIENT: ON") : Localization.T("VERLAUF: AUS", "GRADIENT: OFF"), region.Gradient ? difficultySelectedStyle : difficultyButtonStyle);
            // Direction 1 is horizontal, 2 is diagonal, and any other value reads as vertical;
            // input cycles the value through 0, 1 and 2.
            string direction = region.GradientDirection == 1 ? Localization.T("HORIZONTAL", "HORIZONTAL") : region.GradientDirection == 2 ? Localization.T("DIAGONAL", "DIAGONAL") : Localization.T("VERTIKAL", "VERTICAL");
            GUI.Button(ArmyDesignerDirectionRect, direction, difficultyButtonStyle);
            // The "original colors" hint appears only while no other message is pending, so save
            // results and errors take precedence.
            GUI.Label(new Rect(955f, 430f, 175f, 120f), armyDesignerMessage.Length == 0 && armyDesignerDraft.UseOriginalColors ? Localization.T("Originalfarben aktiv", "Original colors active") : armyDesignerMessage, rankingMutedStyle);
            GUI.Button(ArmyDesignerBackRect, Localization.T("ZURÜCK", "BACK"), difficultyButtonStyle);
            GUI.Button(ArmyDesignerOriginalRect, Localization.T("ORIGINALFARBEN", "ORIGINAL COLORS"), armyDesignerDraft.UseOriginalColors ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Button(ArmyDesignerResetUnitRect, Localization.T("EINHEIT ZURÜCKSETZEN", "RESET UNIT"), difficultyButtonStyle);
            // Save is greyed out while a save is in flight; GUI.enabled is restored right after so
            // later controls stay active.
            GUI.enabled = !armyDesignerSaving;
            GUI.Button(ArmyDesignerSaveRect, Localization.T("SPEICHERN", "SAVE"), difficultySelectedStyle);
            GUI.enabled = true;
        }

        /// <summary>
        /// Click handling for DrawArmyDesigner. The colour square and hue strip follow the held
        /// pointer, so dragging across them changes the colour continuously.
        /// </summary>
        private void UpdateArmyDesignerInput()
        {
            // Keyboard handling runs before the pointer checks, so Enter applies the hex text even
            // on frames without a click.
            UpdateArmyDesignerHexKeyboard();
            if (!TryGetPointerPress(out Vector2 point))
            {
                // A held pointer, with no new press, only drives the colour square and hue strip;
                // every other control reacts to presses alone.
                if (TryGetHeldPointer(out Vector2 held) && (ArmyDesignerSvRect.Contains(held) || ArmyDesignerHueRect.Contains(held))) PickArmyDesignerColor(held);
                return;
            }
            // Any press moves focus: inside the hex field it focuses it; anywhere else it
            // unfocuses without applying the typed text.
            armyDesignerHexFocused = ArmyDesignerHexRect.Contains(point);
            // A press on the hex field does nothing else.
            if (armyDesignerHexFocused) return;
            if (ArmyDesignerSvRect.Contains(point) || ArmyDesignerHueRect.Contains(point)) { PickArmyDesignerColor(point); return; }
            // The checks run in order and the first matching rect wins.
            if (ArmyDesignerPreviousUnitRect.Contains(point)) ShiftArmyDesignerUnit(-1);
            else if (ArmyDesignerNextUnitRect.Contains(point)) ShiftArmyDesignerUnit(1);
            else if (ArmyDesignerGlobalRect.Contains(point)) { armyDesignerEditOverride = false; SetArmyDesignerPickerFromRegion(); }
            else if (ArmyDesignerOverrideRect.Contains(point))
            {
                // An override starts as a copy of the global regions.
                if (armyDesignerDraft.FindOverride(ArmyDesignerUnit()) == null) armyDesignerDraft.EnsureOverride(ArmyDesignerUnit());
                // After the override exists, editing switches to it and the picker reloads from
                // the override's region.
                armyDesignerEditOverride = true;
                SetArmyDesignerPickerFromRegion();
                ArmyDesignerChanged();
            }
            else if (ArmyDesignerRegionRect(0).Contains(point) || ArmyDesignerRegionRect(1).Contains(point) || ArmyDesignerRegionRect(2).Contains(point))
            {
                // Resolves which of the three region rects holds the point; the outer condition
                // has already shown one of them does.
                armyDesignerRegionIndex = ArmyDesignerRegionRect(0).Contains(point) ? 0 : ArmyDesignerRegionRect(1).Contains(point) ? 1 : 2;
                SetArmyDesignerPickerFromRegion();
            }
            else if (ArmyDesignerColorARect.Contains(point)) { armyDesignerEditSecondColor = false; SetArmyDesignerPickerFromRegion(); }
            else if (ArmyDesignerColorBRect.Contains(point)) { armyDesignerEditSecondColor = true; SetArmyDesignerPickerFromRegion(); }
            else if (ArmyDesignerGradientRect.Contains(point) || ArmyDesignerDirectionRect.Contains(point))
            {
                // Resolves to the override's region when editing an override, otherwise to the
                // global region.
                ArmyColorRegionData region = ArmyDesignerRegion();
                // The gradient button toggles the flag; the direction button cycles 0 → 1 → 2 → 0.
                if (ArmyDesignerGradientRect.Contains(point)) region.Gradient = !region.Gradient;
                else region.GradientDirection = (region.GradientDirection + 1) % 3;
                // Edits to a global region are copied into every override as well.
                ApplyGlobalRegionToOverrides();
                // Any explicit colour edit leaves original-colours mode.
                armyDesignerDraft.UseOriginalColors = false;
                ArmyDesignerChanged();
            }
            else if (ArmyDesignerOriginalRect.Contains(point)) { armyDesignerDraft.UseOriginalColors = !armyDesignerDraft.UseOriginalColors; ArmyDesignerChanged(); }
            else if (ArmyDesignerResetUnitRect.Contains(point))
            {
                // Overrides are matched by comparing UnitId with the enum name of the current
                // unit; after removal, editing falls back to the global regions.
                armyDesignerDraft.UnitOverrides.RemoveAll(item => item != null && item.UnitId == ArmyDesignerUnit().ToString());
                armyDesignerEditOverride = false;
                SetArmyDesignerPickerFromRegion();
                ArmyDesignerChanged();
            }
            else if (ArmyDesignerSaveRect.Contains(point)) SaveArmyDesigner();
            else if (ArmyDesignerBackRect.Contains(point)) { CloseArmyDesignerToProfile(); return; }
            else return;
            // Only presses that reached a control get the UI sound; unmatched presses return
            // earlier, and Back returns after CloseArmyDesignerToProfile plays its own.
            PlayUi();
        }

        /// <summary>
        /// Saturation grows to the right and value upwards in the square; hue runs from 0 at the
        /// top of the strip to 1 at the bottom, as the picker textures are drawn.
        /// </summary>
        private void PickArmyDesignerColor(Vector2 point)
        {
            // Example: a strip at y 300 with height 200, pressed at y 350, gives hue 0.25; the
            // clamp keeps edge hits within 0 to 1.
            if (ArmyDesignerHueRect.Contains(point)) armyDesignerHue = Mathf.Clamp01((point.y - ArmyDesignerHueRect.y) / ArmyDesignerHueRect.height);
            else
            {
                armyDesignerSaturation = Mathf.Clamp01((point.x - ArmyDesignerSvRect.x) / ArmyDesignerSvRect.width);
                // Inverted so the top edge gives value 1 and the bottom edge 0.
                armyDesignerValue = 1f - Mathf.Clamp01((point.y - ArmyDesignerSvRect.y) / ArmyDesignerSvRect.height);
            }
            // Stores the new colour and marks the square texture stale.
            ApplyArmyDesignerPicker();
        }

        private void DrawArmyDesignerColorButton(Rect rect, string label, string hex, bool selected)
        {
            // Unparsable hex text shows as white.
            Color color = ParseArmyColor(hex, Color.white);
            // The fill keeps 45% of each channel, e.g. #FF8000 fills with (0.45, 0.225, 0). A
            // selected button gets a thicker yellow border.
            DrawChamferedFrame(rect, new Color(color.r * 0.45f, color.g * 0.45f, color.b * 0.45f, 1f),
                selected ? MenuYellow : Cyan, selected ? 3f : 1f, 5f);
            GUI.Label(rect, label, popupChoiceStyle);
            // The result of this button is ignored; clicks on it are hit-tested in
            // UpdateArmyDesignerInput.
            GUI.Button(rect, GUIContent.none, menuHotspotStyle);
        }

        private void UpdateArmyDesignerHexKeyboard()
        {
            // Typing only matters while the hex field is focused and a keyboard device exists.
            if (!armyDesignerHexFocused || Keyboard.current == null) return;
            Keyboard keyboard = Keyboard.current;
            // Removes the last character and returns, so a Backspace and an Enter in the same
            // frame do not both act.
            if (keyboard.backspaceKey.wasPressedThisFrame && armyDesignerHexDraft.Length > 0)
            {
                armyDesignerHexDraft = armyDesignerHexDraft[..^1];
                return;
            }
            // Enter applies the text and drops focus even when the text is invalid;
            // ApplyArmyDesignerHex then restores the stored colour.
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                ApplyArmyDesignerHex();
                armyDesignerHexFocused = false;
            }
        }

        private void OnArmyDesignerTextInput(char character)
        {
            // Seven characters allow "#" plus six hex digits; further input is ignored.
            if (!armyDesignerHexFocused || armyDesignerHexDraft.Length >= 7) return;
            // Letters are upper-cased and only 0–9, A–F and a leading '#' pass, so typing
            // "#ff8800" yields "#FF8800".
            character = char.ToUpperInvariant(character);
            if ((character >= '0' && character <= '9') || (character >= 'A' && character <= 'F') ||
                (character == '#' && armyDesignerHexDraft.Length == 0))
                armyDesignerHexDraft += character;
        }

        private void ApplyArmyDesignerHex()
        {
            // A missing '#' is added, so "FF8800" becomes "#FF8800".
            string hex = armyDesignerHexDraft.StartsWith("#", StringComparison.Ordinal) ? armyDesignerHexDraft : "#" + armyDesignerHexDraft;
            // The length check keeps only the six-digit form and rejects the short and alpha forms
            // such as "#F80" or "#FF880080" that TryParseHtmlString would accept.
            if (!ColorUtility.TryParseHtmlString(hex, out Color color) || hex.Length != 7)
            {
                // On invalid input the message is set, and the field and picker then revert to the
                // region's stored colour.
                armyDesignerMessage = Localization.T("Ungültige HEX-Farbe.", "Invalid HEX color.");
                SetArmyDesignerPickerFromRegion(); return;
            }
            // Stores the colour in normalised upper-case form; SetArmyDesignerRegionColor also
            // writes it back into the hex field.
            SetArmyDesignerRegionColor("#" + ColorUtility.ToHtmlStringRGB(color));
            // Moves the picker to the typed colour; the changed hue makes the next draw rebuild
            // the square.
            Color.RGBToHSV(color, out armyDesignerHue, out armyDesignerSaturation, out armyDesignerValue);
            armyDesignerMessage = string.Empty;
        }

        private void ApplyArmyDesignerPicker()
        {
            // Example: hue 0, saturation 1, value 1 gives "#FF0000".
            Color color = Color.HSVToRGB(armyDesignerHue, armyDesignerSaturation, armyDesignerValue);
            SetArmyDesignerRegionColor("#" + ColorUtility.ToHtmlStringRGB(color));
            // -1 is never within 0.001 of a hue in 0 to 1, so this forces a rebuild of the square.
            armyDesignerSvTextureHue = -1f;
        }

        private void SetArmyDesignerRegionColor(string hex)
        {
            // Shared by the picker and the hex field; writes colour A or colour B of the current
            // region.
            ArmyColorRegionData region = ArmyDesignerRegion();
            if (armyDesignerEditSecondColor) region.ColorBHex = hex; else region.ColorAHex = hex;
            // Propagates a global edit to the overrides before the change is announced.
            ApplyGlobalRegionToOverrides();
            // Keeps the hex field showing exactly what was stored.
            armyDesignerHexDraft = hex;
            armyDesignerDraft.UseOriginalColors = false;
            ArmyDesignerChanged();
        }

        /// <summary>
        /// Central change hook: cached textures are rebuilt from the current schemes and any stale
        /// save or error message is cleared.
        /// </summary>
        private void ArmyDesignerChanged()
        {
            armyColorTextureCache.Clear();
            armyDesignerMessage = string.Empty;
        }

        private void ApplyGlobalRegionToOverrides()
        {
            // Does nothing while an override is being edited or when the draft has no override
            // list.
            if (armyDesignerEditOverride || armyDesignerDraft?.UnitOverrides == null) return;
            ArmyColorRegionData source = ArmyDesignerRegion();
            foreach (ArmyColorUnitOverrideData unitOverride in armyDesignerDraft.UnitOverrides)
            {
                if (unitOverride == null) continue;
                // Index 1 maps to Secondary, 2 to Accent and anything else to Primary, the same
                // mapping ArmyDesignerRegion uses. Each override gets its own clone, so no two
                // regions share one object.
                if (armyDesignerRegionIndex == 1) unitOverride.Secondary = source.Clone();
                else if (armyDesignerRegionIndex == 2) unitOverride.Accent = source.Clone();
                else unitOverride.Primary = source.Clone();
            }
        }

        private void ShiftArmyDesignerUnit(int amount)
        {
            // Wraps in both directions; adding count keeps the left operand non-negative, because
            // C# % keeps the dividend's sign. Example: count 8, index 0, amount -1 gives (0 - 1 +
            // 8) % 8 = 7.
            int count = ArmyColorUnitCatalog.SupportedUnits.Length;
            armyDesignerUnitIndex = (armyDesignerUnitIndex + amount + count) % count;
            // Override editing continues only if the new unit has an override too; otherwise the
            // designer falls back to the global regions.
            armyDesignerEditOverride = armyDesignerDraft.FindOverride(ArmyDesignerUnit()) != null && armyDesignerEditOverride;
            SetArmyDesignerPickerFromRegion();
        }

        /// <summary>
        /// The clamp keeps a stale index within the catalog.
        /// </summary>
        private UnitType ArmyDesignerUnit() => ArmyColorUnitCatalog.SupportedUnits[Mathf.Clamp(armyDesignerUnitIndex, 0,
            ArmyColorUnitCatalog.SupportedUnits.Length - 1)];

        private ArmyColorRegionData ArmyDesignerRegion()
        {
            // An override is consulted only in override mode; a missing override, or a missing
            // region inside it, falls back to the global region through ??.
            ArmyColorUnitOverrideData unitOverride = armyDesignerEditOverride ? armyDesignerDraft.FindOverride(ArmyDesignerUnit()) : null;
            if (armyDesignerRegionIndex == 1) return unitOverride?.Secondary ?? armyDesignerDraft.Secondary;
            if (armyDesignerRegionIndex == 2) return unitOverride?.Accent ?? armyDesignerDraft.Accent;
            return unitOverride?.Primary ?? armyDesignerDraft.Primary;
        }

        private void SetArmyDesignerPickerFromRegion()
        {
            ArmyColorRegionData region = ArmyDesignerRegion();
            // Loads colour A or colour B into the hex field according to the current selection.
            armyDesignerHexDraft = armyDesignerEditSecondColor ? region.ColorBHex : region.ColorAHex;
            // An unparsable stored colour puts the picker on white.
            Color.RGBToHSV(ParseArmyColor(armyDesignerHexDraft, Color.white), out armyDesignerHue,
                out armyDesignerSaturation, out armyDesignerValue);
            // Forces the saturation/value square to redraw for the new hue.
            armyDesignerSvTextureHue = -1f;
        }

        private void EnsureArmyDesignerPickerTextures()
        {
            if (armyDesignerHueTexture == null)
            {
                // The hue strip is one pixel wide and 128 tall.
                armyDesignerHueTexture = new Texture2D(1, 128, TextureFormat.RGB24, false) { name = "ArmyDesignerHue", wrapMode = TextureWrapMode.Clamp };
                // Texture row 0 is the bottom, so row y gets hue 1 - y/127; the top row (y 127)
                // then holds hue 0, matching PickArmyDesignerColor.
                for (int y = 0; y < 128; y++) armyDesignerHueTexture.SetPixel(0, y, Color.HSVToRGB(1f - y / 127f, 1f, 1f));
                // Uploads the pixels without mipmaps.
                armyDesignerHueTexture.Apply(false, false);
            }
            if (armyDesignerSvTexture == null)
                armyDesignerSvTexture = new Texture2D(128, 128, TextureFormat.RGB24, false) { name = "ArmyDesignerSaturationValue", wrapMode = TextureWrapMode.Clamp };
            // Skips the 128×128 SetPixel rebuild unless the hue has moved by at least 0.001 since
            // the last build.
            if (Mathf.Abs(armyDesignerSvTextureHue - armyDesignerHue) < 0.001f) return;
            // x sets saturation and y sets value, so the top row is full value, matching the
            // inverted value in PickArmyDesignerColor.
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++) armyDesignerSvTexture.SetPixel(x, y, Color.HSVToRGB(armyDesignerHue, x / 127f, y / 127f));
            armyDesignerSvTexture.Apply(false, false);
            // Remembers the hue the square was built for.
            armyDesignerSvTextureHue = armyDesignerHue;
        }

        private async void SaveArmyDesigner()
        {
            // A second click during a save is ignored.
            if (armyDesignerSaving) return;
            armyDesignerSaving = true;
            armyDesignerMessage = Localization.T("Armeefarben werden gespeichert …", "Saving army colors …");
            try
            {
                // Sends the draft itself; on success the service returns the stored profile.
                var profile = await playerProfileService.SaveArmyColorsAsync(armyDesignerDraft);
                // If the player has left the screen in the meantime, nothing is applied to the
                // local scheme or the draft.
                if (screen != ScreenMode.ArmyDesigner) return;
                // The local scheme and the draft are rebuilt from the JSON the service returns, so
                // the designer shows what was stored.
                localArmyColorScheme = ArmyColorSchemeData.FromJson(profile.ArmyColorsJson);
                armyDesignerDraft = localArmyColorScheme.Clone();
                armyColorTextureCache.Clear();
                armyDesignerMessage = Localization.T("Armeefarben gespeichert.", "Army colors saved.");
            }
            catch (Exception exception)
            {
                // The error text appears only while the screen is open; the warning is always
                // logged.
                if (screen == ScreenMode.ArmyDesigner) armyDesignerMessage = Localization.T("Armeefarben konnten nicht gespeichert werden.", "Could not save army colors.");
                Debug.LogWarning("[ARMY COLORS] Save failed: " + exception.Message);
            }
            finally { armyDesignerSaving = false; }
        }

        private void CloseArmyDesignerToProfile()
        {
            // Back leads to the menu with the rankings popup and the player profile open, and
            // drops hex focus.
            screen = ScreenMode.Menu;
            armyDesignerHexFocused = false;
            rankingsPopupOpen = true;
            alliancesPanelOpen = false;
            playerProfileOpen = true;
            PlayUi();
        }

        private void DisposeArmyDesignerTextures()
        {
            // Releases both picker textures.
            if (armyDesignerHueTexture != null) Destroy(armyDesignerHueTexture);
            if (armyDesignerSvTexture != null) Destroy(armyDesignerSvTexture);
        }

        /// <summary>
        /// Null is turned into an empty string, which fails to parse, so the fallback colour is
        /// returned.
        /// </summary>
        private static Color ParseArmyColor(string hex, Color fallback) => ColorUtility.TryParseHtmlString(hex ?? string.Empty, out Color color) ? color : fallback;

        /// <summary>
        /// Empty when there is no profile service or player id.
        /// </summary>
        private string ChatLocalId => playerProfileService?.PlayerId ?? string.Empty;
        /// <summary>
        /// The current peer counts as blocked when any block-list entry has the same player id.
        /// </summary>
        private bool ChatPeerBlocked => chatPeer != null && chatFeed.Blocked.Any(x => x.PlayerId == chatPeer.PlayerId);
        /// <summary>
        /// False when there is no profile service.
        /// </summary>
        private bool ChatAgeEligible => playerProfileService?.IsChatAgeEligible == true;
        /// <summary>
        /// The row's place depends on the landscape layout; chat and sound buttons split it.
        /// </summary>
        private Rect ChatSoundRow(Rect menuRect) => UseLandscapeMenu ? LandscapeMiddleButtonRect(menuRect, 4) : MenuRect(menuRect, 59.5f, 23f, 56.2f, 7.1f);
        /// <summary>
        /// Left half of the row minus a 6-unit gap.
        /// </summary>
        private Rect ChatMenuButton(Rect menuRect) { Rect row = ChatSoundRow(menuRect); return new Rect(row.x, row.y, row.width * .5f - 6f, row.height); }
        /// <summary>
        /// Right half, starting at the row's centre.
        /// </summary>
        private Rect ChatSoundButton(Rect menuRect) { Rect row = ChatSoundRow(menuRect); return new Rect(row.center.x, row.y, row.width * .5f, row.height); }
        private void DrawChatMenuButtons(Rect menuRect)
        {
            // Builds the sound label once for both layouts.
            string soundLabel = AudioEnabled ? Localization.T("SOUND: AN", "SOUND: ON") : Localization.T("SOUND: AUS", "SOUND: OFF");
            if (UseLandscapeMenu)
            {
                // Players who are not eligible see the age label in red instead of "CHAT".
                DrawLandscapeMenuLabel(ChatMenuButton(menuRect), ChatAgeEligible ? "CHAT" : Localization.T("CHAT AB 16", "CHAT 16+"), ChatAgeEligible ? MenuText : MenuRed);
                DrawLandscapeMenuLabel(ChatSoundButton(menuRect), soundLabel, MenuText);
                return;
            }
            DrawSolidRect(ChatSoundRow(menuRect), new Color32(2, 12, 21, 255));
            DrawGraphicMenuButton(ChatMenuButton(menuRect), ChatAgeEligible ? "CHAT" : Localization.T("CHAT AB 16", "CHAT 16+"), ChatAgeEligible ? Cyan : MenuRed, true, false);
            DrawGraphicMenuButton(ChatSoundButton(menuRect), soundLabel, AudioEnabled ? MenuYellow : MenuRed, true, false);
        }
        private void OpenChatPopup()
        {
            // The popup never opens for players who are not eligible for chat.
            if (!ChatAgeEligible) return;
            // Opening starts on the World tab with no peer, no selection and the list pinned to
            // the bottom. The revision bump discards earlier in-flight results, and a zero poll
            // time makes the next input tick poll as well.
            chatPopupOpen = true; chatTab = ChatTab.World; chatPeer = null; chatSelectedMessage = null; chatField = ChatField.None; chatScroll = 0f; chatAtBottom = true; chatRevision++; nextChatPollAt = 0f;
            // The refresh task is not awaited; RefreshChatAsync catches its own exceptions.
            chatStatus = Localization.T("Chat wird geladen …", "Loading chat …"); PlayMainMenuUi(); RefreshChatAsync();
        }
        /// <summary>
        /// Bumping the revision makes results that are still pending be dropped once the popup is
        /// closed.
        /// </summary>
        private void CloseChatPopup() { chatPopupOpen = false; chatRevision++; BlurChatField(); chatDragging = false; PlayUi(); }
        private async Task RefreshChatAsync()
        {
            // Only one refresh at a time, none during a send, search or block action, and none
            // while the popup is closed.
            if (chatRefreshBusy || chatActionBusy || !chatPopupOpen) return;
            // The revision captured here is compared again after the await.
            chatRefreshBusy = true; int revision = chatRevision;
            try
            {
                // The flag passed to RefreshAsync is true only on the World tab, with no current
                // announcement or incoming direct challenge, while the application has focus.
                ChatFeed feed = await chatService.RefreshAsync(chatTab == ChatTab.World && currentAnnouncement == null && incomingDirectChallenge == null && Application.isFocused);
                // `this == null` uses Unity's check for a destroyed object; results are dropped if
                // the popup closed or the revision changed meanwhile.
                if (this == null || !chatPopupOpen || revision != chatRevision) return;
                // A null feed becomes an empty one; the Alliance tab is left for World when the
                // feed reports no alliance.
                chatFeed = feed ?? new ChatFeed(); if (!chatFeed.HasAlliance && chatTab == ChatTab.Alliance) SelectChatTab(ChatTab.World);
                chatStatus = string.Empty;
                // Clears the selection if its sender is now on the block list.
                if (chatSelectedMessage != null && chatFeed.Blocked.Any(x => x.PlayerId == chatSelectedMessage.SenderId)) chatSelectedMessage = null;
                // Polls again after 2 seconds on the World tab and after 6 seconds on any other
                // tab; a failure below waits 15 seconds.
                nextChatPollAt = Time.unscaledTime + (chatTab == ChatTab.World ? 2f : 6f);
            }
            catch (Exception)
            { if (this != null && chatPopupOpen && revision == chatRevision) { chatStatus = Localization.T("Chat nicht erreichbar. Erneuter Versuch in 15 Sekunden.", "Chat unavailable. Retrying in 15 seconds."); nextChatPollAt = Time.unscaledTime + 15f; } }
            finally { chatRefreshBusy = false; }
        }
        /// <summary>
        /// Switching tabs blurs the field, clears the selection and resets scroll. The list pins to
        /// the bottom on World and Alliance, and on Private only when a peer is already chosen.
        /// </summary>
        private void SelectChatTab(ChatTab tab)
        { BlurChatField(); chatTab = tab; chatSelectedMessage = null; chatScroll = 0f; chatAtBottom = tab == ChatTab.World || tab == ChatTab.Alliance || (tab == ChatTab.Private && chatPeer != null); }
        private void OpenPrivateChat(ChatPlayer player)
        {
            if (!ChatAgeEligible) return;
            // No conversation with a missing player or with oneself.
            if (player == null || player.PlayerId == ChatLocalId) return;
            // The tab is selected before the peer is set, so the pin to the bottom is set again
            // explicitly afterwards.
            SelectChatTab(ChatTab.Private); chatPeer = player; chatRecipientInput = player.DisplayName; chatAtBottom = true;
        }
        private async void FindChatRecipient()
        {
            // Skips the search while another action runs or when the name is blank.
            if (chatActionBusy || string.IsNullOrWhiteSpace(chatRecipientInput)) return;
            // The pre-increment both captures a fresh revision and invalidates any refresh in
            // flight.
            chatActionBusy = true; string name = chatRecipientInput.Trim(); int revision = ++chatRevision; BlurChatField();
            // A miss, or a match with the local player, shows a message; a hit opens the private
            // conversation.
            try { ChatPlayer found = await chatService.FindAsync(name); if (this == null || !chatPopupOpen || revision != chatRevision) return; if (found == null || found.PlayerId == ChatLocalId) chatStatus = Localization.T("Kein anderer Spieler mit diesem Namen gefunden.", "No other player with that name found."); else { OpenPrivateChat(found); chatStatus = string.Empty; } }
            catch (Exception) { if (this != null) chatStatus = Localization.T("Spielersuche fehlgeschlagen.", "Player search failed."); }
            finally { chatActionBusy = false; }
        }
        private async void SendChatMessage()
        { if (!ChatAgeEligible)
            return;
            // Nothing is sent on the Blocked tab, in Private without an unblocked peer, during the
            // 3-second cooldown, or when the trimmed text is empty.
            if (chatActionBusy || Time.unscaledTime < chatNextSendAt || chatTab == ChatTab.Blocked || (chatTab == ChatTab.Private && (chatPeer == null || ChatPeerBlocked))) return; string text = chatDraft.Trim(); if (text.Length == 0) return;
            // The recipient id is set only for Private; destination is "alliance", the peer id, or
            // empty for World, and it keys the retry state.
            string recipient = chatTab == ChatTab.Private ? chatPeer.PlayerId : string.Empty; bool allianceChat = chatTab == ChatTab.Alliance; string destination = allianceChat ? "alliance" : recipient;
            // The message id is kept while the same text goes to the same destination, so a resend
            // after an unconfirmed send reuses it. Changing the text or the target creates a new
            // id.
            if (chatRetryId == null || chatRetryText != text || chatRetryRecipient != destination) { chatRetryId = Guid.NewGuid().ToString("N"); chatRetryText = text; chatRetryRecipient = destination; }
            // The revision bump drops refresh results that are still pending, so they cannot
            // overwrite the list around the send.
            string messageId = chatRetryId; chatActionBusy = true; chatRevision++; BlurChatField();
            try { ChatSendResponse result = await chatService.SendAsync(messageId, text, recipient, allianceChat); if (this == null) return;
                // A response without a message is a rejection; its error code picks the status
                // text, and "SlowDown" also starts a 3-second cooldown.
                if (result?.Message == null)
                { chatStatus = ChatSendError(result?.Error); if (result?.Error == "SlowDown") chatNextSendAt = Time.unscaledTime + 3f; return; }
                // The sent message is added to the matching local list unless an entry with its id
                // is already there.
                var target = allianceChat ? chatFeed.Alliance : (recipient.Length == 0 ? chatFeed.World : chatFeed.Private); if (!target.Any(x => x.Id == result.Message.Id)) target.Add(result.Message);
                // The draft is cleared only if it still holds the sent text, so anything typed
                // during the send survives. The retry id is cleared, a 3-second cooldown starts,
                // and the next tick polls.
                if (chatDraft.Trim() == text) chatDraft = string.Empty; chatRetryId = null; chatCursor = 0; chatStatus = string.Empty; chatNextSendAt = Time.unscaledTime + 3f; chatAtBottom = true; nextChatPollAt = 0f;
            } catch (Exception)
            { if (this != null) chatStatus = Localization.T("Senden nicht bestätigt. Text bleibt erhalten; bitte erneut senden.", "Send not confirmed. Your text is kept; please retry."); }
            finally { chatActionBusy = false; }
        }
        private static string ChatSendError(string error)
        {
            // Maps the service's error codes to messages; null and unknown codes fall through to
            // the length message.
            switch (error) { case "SlowDown": return Localization.T("Bitte drei Sekunden zwischen Nachrichten warten.", "Please wait three seconds between messages."); case "NameRequired": return Localization.T("Bitte zuerst im Profil einen Spielernamen festlegen.", "Please set a player name in your profile first."); case "AgeRestricted": return Localization.T("Der Chat ist erst ab 16 Jahren verfügbar.", "Chat is only available from age 16."); case "Unavailable": return Localization.T("Private Nachrichten an diesen Spieler sind nicht möglich.", "Private messages to this player are unavailable."); case "InvalidRecipient": return Localization.T("Empfänger nicht gefunden.", "Recipient not found."); default: return Localization.T("Nachricht ungültig (1–400 Zeichen).", "Invalid message (1–400 characters).");
            }
        }
        private async void SetChatBlock(ChatPlayer player, bool blocked)
        {
            // Skips the call while another action runs, and for a missing player or oneself.
            if (chatActionBusy || player == null || player.PlayerId == ChatLocalId) return;
            chatActionBusy = true; chatRevision++;
            try { await chatService.BlockAsync(player.PlayerId, blocked); if (this == null) return;
                // Any existing entry is removed first, so blocking never adds a duplicate and
                // unblocking just removes it.
                chatFeed.Blocked.RemoveAll(x => x.PlayerId == player.PlayerId);
                // Blocking also removes that player's messages from every local list, including
                // private messages in both directions, and clears the selection.
                if (blocked) { chatFeed.Blocked.Add(player); chatFeed.World.RemoveAll(x => x.SenderId == player.PlayerId); chatFeed.Alliance.RemoveAll(x => x.SenderId == player.PlayerId); chatFeed.Private.RemoveAll(x => x.SenderId == player.PlayerId || x.RecipientId == player.PlayerId); chatSelectedMessage = null; }
                chatStatus = blocked ? Localization.T("Spieler blockiert.", "Player blocked.") : Localization.T("Blockierung aufgehoben.", "Player unblocked.");
                // The next poll comes after 3 seconds.
                nextChatPollAt = Time.unscaledTime + 3f;
            } catch (Exception)
            { if (this != null) chatStatus = Localization.T("Blockierliste konnte nicht gespeichert werden (max. 100 Spieler).", "Could not save block list (max. 100 players)."); }
            finally { chatActionBusy = false; }
        }
        private async void BlockDirectChallenger(ChatPlayer player)
        {
            // Skips missing players, blank ids and oneself; unlike SetChatBlock it neither checks
            // nor sets chatActionBusy.
            if (player == null || string.IsNullOrWhiteSpace(player.PlayerId) || player.PlayerId == ChatLocalId)
                return;
            try
            {
                await chatService.BlockAsync(player.PlayerId, true);
                if (this == null) return;
                // Applies the same local block and purge as SetChatBlock, but reports through the
                // general status instead of the chat status.
                chatFeed.Blocked.RemoveAll(x => x.PlayerId == player.PlayerId);
                chatFeed.Blocked.Add(player);
                chatFeed.World.RemoveAll(x => x.SenderId == player.PlayerId);
                chatFeed.Alliance.RemoveAll(x => x.SenderId == player.PlayerId);
                chatFeed.Private.RemoveAll(x => x.SenderId == player.PlayerId || x.RecipientId == player.PlayerId);
                status = Localization.T("Herausforderer wurde blockiert.", "Challenger was blocked.");
            }
            catch (Exception)
            {
                if (this != null)
                    status = Localization.T("Herausforderung abgelehnt, Blockierung konnte aber nicht gespeichert werden.", "Challenge declined, but the block could not be saved.");
            }
        }
        private static string ChatMessageDisplayText(ChatMessage message)
        {
            // System messages with a German or English text show the one for the current language;
            // anything else shows the raw text, and null gives an empty string.
            if (message?.IsSystem == true && (!string.IsNullOrWhiteSpace(message.TextGerman) || !string.IsNullOrWhiteSpace(message.TextEnglish)))
                return Localization.T(message.TextGerman, message.TextEnglish);
            return message?.Text ?? string.Empty;
        }
        /// <summary>
        /// A challenge needs another, unblocked player, an online manager that is neither busy nor
        /// searching, and no current match id; the player goes in as a ranking entry with the bot
        /// flag of the message.
        /// </summary>
        private void ChallengeChatPlayer(ChatPlayer player, bool isBot)
        { if (player == null || player.PlayerId == ChatLocalId || onlineManager == null || onlineManager.Busy || onlineManager.IsSearchingQuickMatch || !string.IsNullOrEmpty(onlineManager.MatchId) || chatFeed.Blocked.Any(x => x.PlayerId == player.PlayerId)) return; BlurChatField(); chatStatus = Localization.T("Fordere " + player.DisplayName + " heraus …", "Challenging " + player.DisplayName + " …"); onlineManager.StartDirectChallenge(new PlayerRankingEntry { PlayerId = player.PlayerId, PlayerName = player.DisplayName, IsBot = isBot }); }
        /// <summary>
        /// Disabled buttons are drawn but never registered, so clicks on them fall through.
        /// </summary>
        private void DrawChatAction(Rect rect, string label, Action action, bool selected = false, bool enabled = true)
        { DrawChatButton(rect, label, selected, enabled); if (enabled) chatActions.Add((rect, action)); }
        private void DrawChatButton(Rect rect, string label, bool selected, bool enabled)
        {
            GUI.Label(rect, GUIContent.none, GetPvpPopupButtonStyle());
            // The shared style's text colour is changed for this label and restored after it, so
            // other users of popupActionStyle keep their colour.
            Color old = popupActionStyle.normal.textColor; popupActionStyle.normal.textColor = !enabled ? new Color32(92, 116, 128, 255) : selected ? (Color32)Orange : new Color32(255, 235, 185, 255);
            // A selected button gets an orange underline.
            GUI.Label(rect, label, popupActionStyle); popupActionStyle.normal.textColor = old; if (selected) DrawSolidRect(new Rect(rect.x + 14f, rect.yMax - 3f, rect.width - 28f, 2f), Orange);
        }
        private string ChatSmileyDisplay(string text)
        {
            // Without any font to query, the text is returned unchanged.
            Font font = chatBodyStyle.font != null ? chatBodyStyle.font : GUI.skin.font; if (font == null) return text;
            // Only single-character smileys that the font cannot draw are replaced, with the entry
            // at the same index in ChatSmileyFallbacks.
            for (int i = 0; i < ChatSmileys.Length; i++) if (ChatSmileys[i].Length == 1 && !font.HasCharacter(ChatSmileys[i][0])) text = text.Replace(ChatSmileys[i], ChatSmileyFallbacks[i]);
            return text;
        }
        /// <summary>
        /// List buttons turn inactive while an action is running.
        /// </summary>
        private void DrawChatListAction(Rect rect, string label, Action action)
        { DrawChatButton(rect, label, false, !chatActionBusy); if (!chatActionBusy) RegisterChatListAction(rect, action); }
        private void DrawChatField(Rect rect, ChatField field, string value, string placeholder, bool enabled = true)
        {
            DrawPixelFrame(rect, new Color32(2, 13, 23, 255), chatField == field ? Cyan : (Color)new Color32(18, 69, 91, 255), 1f);
            // The caret is drawn only in the focused field, at the cursor clamped to the text.
            string display = value; if (chatField == field) display = display.Insert(Mathf.Clamp(chatCursor, 0, display.Length), "|");
            // Long text shows a window from 150 characters before the cursor, up to 170
            // characters, after a leading "…". Example: length 300, cursor 250 gives characters
            // 100–269.
            if (display.Length > 170) display = "…" + display.Substring(Mathf.Max(0, Mathf.Min(chatCursor, display.Length) - 150), Math.Min(170, display.Length - Mathf.Max(0, Mathf.Min(chatCursor, display.Length) - 150)));
            // The placeholder appears only when the field is empty; focusing is registered only
            // while the field is enabled.
            GUI.Label(rect, display.Length > 0 ? ChatSmileyDisplay(display) : placeholder, chatInputStyle); if (enabled) chatActions.Add((rect, () => FocusChatField(field)));
        }
        private void DrawChatPopup()
        {
            // Chat styles are derived from the ranking styles on the first draw.
            if (chatBodyStyle == null)
            {
                chatNameStyle = new GUIStyle(rankingHeaderStyle);
                chatBodyStyle = new GUIStyle(rankingRowStyle);
                chatInputStyle = new GUIStyle(rankingRowStyle) { padding = new RectOffset(12, 12, 4, 4) };
            }
            // The clickable rects are collected anew on every draw; UpdateChatPopupInput hits them.
            chatActions.Clear();
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.82f));
            DrawSignalWindowFrame(new Rect(85f, 50f, 1110f, 610f), new Color32(0x03, 0x0f, 0x1a, 252));
            GUI.Label(new Rect(110f, 62f, 600f, 44f), "CHAT", rankingTitleStyle);
            // The close button in the top-right corner.
            DrawChatAction(new Rect(1125f, 62f, 46f, 42f), "×", CloseChatPopup);
            string[] tabs = { Localization.T("WELT", "WORLD"), Localization.T("ALLIANZ", "ALLIANCE"), Localization.T("PRIVAT", "PRIVATE"), Localization.T("BLOCKIERT", "BLOCKED") };
            // Tab i is cast to ChatTab in the order World, Alliance, Private, Blocked. The local
            // copy gives each lambda its own tab. A click also bumps the revision and polls at
            // once, and Alliance is disabled without an alliance.
            for (int i = 0; i < tabs.Length; i++) { ChatTab tab = (ChatTab)i; DrawChatAction(new Rect(110f + i * 190f, 112f, 180f, 42f), tabs[i], () => { SelectChatTab(tab); chatRevision++; nextChatPollAt = 0f; }, chatTab == tab, tab != ChatTab.Alliance || chatFeed.HasAlliance); }
            // Snapshots the peer and its block state so this draw and its lambdas agree.
            ChatPlayer peer = chatPeer; bool peerBlocked = ChatPeerBlocked;
            if (chatTab == ChatTab.Private)
            {
                DrawChatField(ChatRecipientRect, ChatField.Recipient, chatRecipientInput, Localization.T("Spielername", "Player name"), !chatActionBusy);
                // FIND needs a non-blank name.
                DrawChatAction(new Rect(885f, 166f, 140f, 38f), Localization.T("SUCHEN", "FIND"), FindChatRecipient, false, !chatActionBusy && chatRecipientInput.Trim().Length > 0);
                // The block toggle appears only once a peer is chosen.
                if (peer != null) DrawChatAction(new Rect(1035f, 166f, 135f, 38f), peerBlocked ? Localization.T("FREIGEBEN", "UNBLOCK") : Localization.T("BLOCKIEREN", "BLOCK"), () => SetChatBlock(peer, !peerBlocked), false, !chatActionBusy);
            }
            // The private tab lists the conversation with the found player, or every private message before one is chosen.
            System.Collections.Generic.List<ChatMessage> messages = chatTab == ChatTab.World ? chatFeed.World : chatTab == ChatTab.Alliance ? chatFeed.Alliance : chatFeed.Private.Where(x => peer == null || x.SenderId == peer.PlayerId || x.RecipientId == peer.PlayerId).ToList();
            // The Blocked tab lists block entries instead of messages.
            int rows = chatTab == ChatTab.Blocked ? chatFeed.Blocked.Count : messages.Count;
            // Each row is 52 units tall; e.g. 20 rows in a 330-tall viewport give a maximum scroll
            // of 1040 - 330 = 710.
            chatScrollMax = Mathf.Max(0f, rows * 52f - ChatViewport.height);
            // While pinned, the list shows the newest rows; otherwise scroll stays within range.
            chatScroll = chatAtBottom ? chatScrollMax : Mathf.Clamp(chatScroll, 0f, chatScrollMax);
            DrawPixelFrame(ChatViewport, new Color32(2, 10, 18, 255), new Color32(18, 69, 91, 255), 1f);
            // The group clips drawing to the viewport and makes row coordinates relative to it.
            GUI.BeginGroup(ChatViewport);
            for (int i = 0; i < rows; i++)
            {
                // Rows move up by the scroll offset; rows outside the viewport are clipped.
                float top = i * 52f - chatScroll;
                if (chatTab == ChatTab.Blocked)
                {
                    ChatPlayer player = chatFeed.Blocked[i];
                    GUI.Label(new Rect(12f, top + 8f, 700f, 36f), player.DisplayName, chatNameStyle);
                    DrawChatListAction(new Rect(ChatViewport.width - 167f, top + 8f, 155f, 36f), Localization.T("FREIGEBEN", "UNBLOCK"), () => SetChatBlock(player, false));
                    continue;
                }
                // Selection is matched by message id, so it survives a refresh that replaces the
                // objects.
                ChatMessage message = messages[i]; bool selected = chatSelectedMessage != null && message.Id == chatSelectedMessage.Id;
                if (selected) DrawSolidRect(new Rect(0f, top, ChatViewport.width, 52f), new Color32(12, 40, 58, 255));
                // Header: sender, or "SYSTEM", then the send time in local HH:mm.
                GUI.Label(new Rect(12f, top + 4f, 700f, 20f), (message.IsSystem ? "SYSTEM" : message.SenderName) + " · " + message.SentAtUtc.ToLocalTime().ToString("HH:mm"), chatNameStyle);
                GUI.Label(new Rect(12f, top + 24f, ChatViewport.width - 24f, 26f), ChatSmileyDisplay(ChatMessageDisplayText(message)), chatBodyStyle);
                // A click on a row selects it; the selected row offers copy and, for other players, private chat, challenge and block.
                RegisterChatListAction(new Rect(0f, top, ChatViewport.width, 52f), () => chatSelectedMessage = selected ? null : message);
                // Unselected rows end here; the selected one gets action buttons.
                if (!selected) continue;
                // Buttons are placed right to left, 130 units apart, with x reduced before each
                // one.
                float x = ChatViewport.width - 12f;
                DrawChatListAction(new Rect(x -= 130f, top + 8f, 125f, 36f), Localization.T("KOPIEREN", "COPY"), () => GUIUtility.systemCopyBuffer = ChatMessageDisplayText(message));
                // System messages and one's own messages only offer copy.
                if (message.IsSystem || message.SenderId == ChatLocalId) continue;
                ChatPlayer sender = new ChatPlayer { PlayerId = message.SenderId, DisplayName = message.SenderName };
                DrawChatListAction(new Rect(x -= 130f, top + 8f, 125f, 36f), Localization.T("BLOCKIEREN", "BLOCK"), () => SetChatBlock(sender, true));
                DrawChatListAction(new Rect(x -= 130f, top + 8f, 125f, 36f), Localization.T("FORDERN", "CHALLENGE"), () => ChallengeChatPlayer(sender, message.IsBot));
                // The private button appears only while no peer is chosen.
                if (peer == null) DrawChatListAction(new Rect(x -= 130f, top + 8f, 125f, 36f), Localization.T("PRIVAT", "PRIVATE"), () => OpenPrivateChat(sender));
            }
            // Empty lists show a placeholder line.
            if (rows == 0) GUI.Label(new Rect(12f, 10f, 900f, 30f), chatTab == ChatTab.Blocked ? Localization.T("Niemand blockiert.", "Nobody blocked.") : Localization.T("Keine Nachrichten.", "No messages."), rankingMutedStyle);
            GUI.EndGroup();
            GUI.Label(new Rect(110f, 522f, 1060f, 46f), chatStatus, rankingMutedStyle);
            // The Blocked tab has no input field or send button.
            if (chatTab == ChatTab.Blocked) return;
            // && binds tighter than ||: writing is allowed on non-private tabs, or in Private with
            // an unblocked peer.
            bool canWrite = chatTab != ChatTab.Private || peer != null && !peerBlocked;
            // The placeholder explains why writing is not possible.
            DrawChatField(ChatMessageRect, ChatField.Message, chatDraft, canWrite ? Localization.T("Nachricht schreiben …", "Write a message …") : peerBlocked ? Localization.T("Spieler blockiert.", "Player blocked.") : Localization.T("Zuerst einen Spieler suchen.", "Find a player first."), canWrite && !chatActionBusy);
            // After an unconfirmed send the button resends the same message id.
            DrawChatAction(new Rect(1035f, 575f, 135f, 55f), chatRetryId != null ? Localization.T("ERNEUT", "RETRY") : Localization.T("SENDEN", "SEND"), SendChatMessage, false, canWrite && !chatActionBusy && Time.unscaledTime >= chatNextSendAt);
        }
        private void RegisterChatListAction(Rect rect, Action action)
        {
            // List rects are relative to the scrolled viewport; only their visible part can be hit.
            Rect onScreen = new Rect(rect.x + ChatViewport.x, rect.y + ChatViewport.y, rect.width, rect.height);
            // Only the part of a row inside the viewport is registered, so a half-hidden row
            // reacts only where it shows; rows fully outside add nothing.
            if (onScreen.Overlaps(ChatViewport)) chatActions.Add((Rect.MinMaxRect(Mathf.Max(onScreen.xMin, ChatViewport.xMin), Mathf.Max(onScreen.yMin, ChatViewport.yMin), Mathf.Min(onScreen.xMax, ChatViewport.xMax), Mathf.Min(onScreen.yMax, ChatViewport.yMax)), action));
        }
        private void UpdateChatPopupInput()
        {
            // Polls when due; the task is not awaited.
            if (Time.unscaledTime >= nextChatPollAt) RefreshChatAsync();
            if (chatTouchKeyboard != null)
            {
                // The on-screen keyboard's text is mirrored into the focused field with the cursor
                // at its end.
                SetChatFieldValue(chatTouchKeyboard.text ?? string.Empty); chatCursor = (chatTouchKeyboard.text ?? string.Empty).Length;
                // Once that keyboard is no longer visible, the field loses focus.
                if (chatTouchKeyboard.status != TouchScreenKeyboard.Status.Visible) BlurChatField();
            }
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // The first Escape leaves the field and a second one closes the popup.
                if (keyboard.escapeKey.wasPressedThisFrame) { if (chatField != ChatField.None) BlurChatField(); else CloseChatPopup(); return; }
                // The Command keys count as Ctrl.
                bool ctrl = keyboard.ctrlKey.isPressed || keyboard.leftMetaKey.isPressed || keyboard.rightMetaKey.isPressed;
                // Both the copy and the edit branches work on the focused field's text.
                string value = chatField == ChatField.Message ? chatDraft : chatRecipientInput;
                // Copy works even while an action is busy.
                if (ctrl && keyboard.cKey.wasPressedThisFrame)
                {
                    // Copy takes the whole field after select-all, otherwise the selected message.
                    if (chatField != ChatField.None && chatSelectAll) GUIUtility.systemCopyBuffer = value;
                    else if (chatSelectedMessage != null) GUIUtility.systemCopyBuffer = ChatMessageDisplayText(chatSelectedMessage);
                }
                else if (chatField != ChatField.None && !chatActionBusy)
                {
                    // The cursor is clamped because the field text can change between frames.
                    chatCursor = Mathf.Clamp(chatCursor, 0, value.Length);
                    // Select-all only sets a flag: the next Backspace or Delete empties the field,
                    // and cursor keys cancel it. A plain Backspace pre-decrements, so cursor 3 in
                    // "abcd" removes 'c' and leaves the cursor at 2.
                    if (ctrl && keyboard.aKey.wasPressedThisFrame) { chatSelectAll = true; chatCursor = value.Length; }
                    else if (ctrl && keyboard.vKey.wasPressedThisFrame) InsertChatText(GUIUtility.systemCopyBuffer);
                    else if (chatSelectAll && (keyboard.backspaceKey.wasPressedThisFrame || keyboard.deleteKey.wasPressedThisFrame)) { chatCursor = 0; SetChatFieldValue(string.Empty); chatSelectAll = false; }
                    else if (keyboard.backspaceKey.wasPressedThisFrame && chatCursor > 0) SetChatFieldValue(value.Remove(--chatCursor, 1));
                    else if (keyboard.deleteKey.wasPressedThisFrame && chatCursor < value.Length) SetChatFieldValue(value.Remove(chatCursor, 1));
                    else if (keyboard.leftArrowKey.wasPressedThisFrame) { chatCursor = Mathf.Max(0, chatCursor - 1); chatSelectAll = false; }
                    else if (keyboard.rightArrowKey.wasPressedThisFrame) { chatCursor = Mathf.Min(value.Length, chatCursor + 1); chatSelectAll = false; }
                    else if (keyboard.homeKey.wasPressedThisFrame) { chatCursor = 0; chatSelectAll = false; }
                    else if (keyboard.endKey.wasPressedThisFrame) { chatCursor = value.Length; chatSelectAll = false; }
                    else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) { if (chatField == ChatField.Message) SendChatMessage(); else FindChatRecipient(); }
                }
                // Arrows scroll by one row and Page keys by one viewport height, with or without a
                // focused field.
                if (keyboard.upArrowKey.wasPressedThisFrame) ScrollChat(-52f);
                if (keyboard.downArrowKey.wasPressedThisFrame) ScrollChat(52f);
                if (keyboard.pageUpKey.wasPressedThisFrame) ScrollChat(-ChatViewport.height);
                if (keyboard.pageDownKey.wasPressedThisFrame) ScrollChat(ChatViewport.height);
            }
            Mouse mouse = Mouse.current;
            // The wheel scrolls one row per event, and only while the pointer is over the viewport
            // in design coordinates.
            if (mouse != null && ChatViewport.Contains(ScreenToDesign(mouse.position.ReadValue())) && Mathf.Abs(mouse.scroll.ReadValue().y) > 0.01f) ScrollChat(-Mathf.Sign(mouse.scroll.ReadValue().y) * 52f);
            if (chatDragging)
            {
                // Dragging the list up shows later messages.
                if (TryGetHeldPointer(out Vector2 held)) { ScrollChat(chatDragPoint.y - held.y); chatDragPoint = held; }
                // Releasing the pointer ends the drag.
                if (TryGetPointerRelease(out _)) chatDragging = false;
            }
            if (!TryGetPointerPress(out Vector2 point)) return;
            // A press in the viewport starts a drag and still goes on to the button checks below.
            if (ChatViewport.Contains(point)) { chatDragging = true; chatDragPoint = point; }
            // The last registered rect is the one drawn on top, e.g. a row's button over the row.
            for (int i = chatActions.Count - 1; i >= 0; i--)
                if (chatActions[i].Item1.Contains(point)) { chatActions[i].Item2(); return; }
            // A press that hits no registered rect takes focus away from the field.
            BlurChatField();
        }

    }
}
