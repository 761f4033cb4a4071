/*
 * Draws main-menu extras (scrolling credits, beam particles, build version, menu entries) and the
 * online, commander-setup, rankings, profile and delete-confirmation popups with Unity's
 * immediate-mode GUI, and handles their input. Several popups draw buttons whose click results are
 * never read; the matching Update…Input methods read pointer presses through TryGetPointerPress
 * and keyboard state from the Input System, then test them against the same rects. The online
 * popup, its input handler and the match setup panel share the onlineManager state and the popup
 * flags. Commander setup moves through FocusCommanderSetupField, text input and SaveCommanderName.
 * RefreshRankingView uses a generation counter so that only the newest ranking request writes its
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Draws the credit names in three columns inside a framed box under the chat sound row,
        /// scrolling upward in an endless loop. It draws only in the landscape menu.
        /// </summary>
        void DrawKickstarterCredits(Rect menuRect)
        {
            if (!UseLandscapeMenu)
            {
                return;
            }
            Rect firstButton = LandscapeMiddleButtonRect(menuRect, 0);
            Rect soundRow = ChatSoundRow(menuRect);
            Rect supportButton = LandscapeRightButtonRect(menuRect, 5);
            // The box keeps the same vertical spacing as the middle button column, so the gap is
            // measured between the first two middle buttons.
            float gap = LandscapeMiddleButtonRect(menuRect, 1).y - firstButton.yMax;
            float top = soundRow.yMax + gap;
            // The box ends 36 px below the sixth right-column button, but never closer than 20 px
            // to the menu's bottom edge.
            float bottom = Mathf.Min(menuRect.yMax - 20f, supportButton.yMax + 36f);
            Rect box = new Rect(soundRow.x + 12f, top, soundRow.width - 24f, bottom - top);
            DrawSignalWindowFrame(box, new Color32(0x02, 0x0c, 0x17, 225));
            var title = new GUIStyle(rankingHeaderStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            // The title is yellow while arenaOn is set and red otherwise.
            title.normal.textColor = arenaOn ? MenuYellow : MenuRed;
            GUI.Label(new Rect(box.x + 16f, box.y + 3f, box.width - 32f, 15f), "CREDITS", title);
            Rect viewport = new Rect(box.x + 18f, box.y + 20f, box.width - 36f, box.height - 38f);
            // With no names there is nothing to scroll, so a placeholder line is shown and the
            // group is never opened.
            if (kickstarterCreditNames.Count == 0)
            {
                GUI.Label(viewport, Localization.T("Founder werden hier verewigt.", "Founders will be honored here."), rankingMutedStyle);
                return;
            }
            // One extra blank line is added to the block so that the repeated copies have a gap
            // between them. Example: 7 names make 3 rows plus 1, so the cycle is 4 × 16 = 64 px.
            int lines = Mathf.CeilToInt(kickstarterCreditNames.Count / 3f) + 1;
            float lineHeight = 16f;
            float cycle = lines * lineHeight;
            // The scroll offset moves 19 px per second of unscaled time, so it keeps running while
            // the game is paused, and it wraps at the cycle height. With a 64 px cycle, the block
            // returns to its start after about 3.4 seconds.
            float offset = Mathf.Repeat(Time.unscaledTime * 19f, cycle);
            // Inside the group, coordinates are relative to the viewport and anything drawn
            // outside it is clipped, so rows that scroll past the edges disappear.
            GUI.BeginGroup(viewport);
            var style = new GUIStyle(rankingRowStyle) { fontSize = 11, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Clip };
            float columnWidth = viewport.width / 3f;
            // Copies of the whole name block are stacked one cycle apart, starting above the top,
            // until the viewport is filled. This makes the scrolling seamless.
            for (float y = -offset; y < viewport.height; y += cycle)
            {
                for (int i = 0; i < kickstarterCreditNames.Count; i++)
                {
                    // Name i goes to row i / 3 and column i % 3. For example, name 4 sits in row
                    // 1, column 1.
                    int row = i / 3;
                    GUI.Label(new Rect((i % 3) * columnWidth, y + row * lineHeight, columnWidth, lineHeight), kickstarterCreditNames[i], style);
                }
            }
            GUI.EndGroup();
        }

        /// <summary>
        /// Shows which arena art is active and highlights the button in the V3 test state. The
        /// button's click result is not read here.
        /// </summary>
        void DrawArenaGraphicsToggle()
        {
            string label = usePrototypeArenaSoldiers
                ? Localization.T("WINTERARENA: V3-TEST", "WINTER ARENA: V3 TEST")
                : Localization.T("ARENA-GRAFIK: ALT", "ARENA ART: CLASSIC");
            GUI.Button(ArenaGraphicsToggleRect, label, usePrototypeArenaSoldiers ? difficultySelectedStyle : difficultyButtonStyle);
        }

        /// <summary>
        /// Draws the application version in the menu's bottom-right corner and, while an update
        /// check runs, a "checking" note to its left.
        /// </summary>
        void DrawBuildVersion(Rect menuRect)
        {
            Rect rect = new Rect(menuRect.xMax - 250f, menuRect.yMax - 36f, 220f, 24f);
            string versionText = "Version: " + Application.version;
            var previousEnabled = GUI.enabled;
            // The version is forced into the enabled state so that it does not draw faded when a
            // modal has disabled the GUI. The previous state is restored at the end.
            GUI.enabled = true;

            GUI.Label(rect, versionText, versionStyle);

            if (ArcBattleUpdateClient.IsChecking)
            {
                float versionWidth = versionStyle.CalcSize(new GUIContent(versionText)).x;
                string checkingText = Localization.T("Prüfe auf Updates …", "Checking for updates …");
                float checkingWidth = versionStyle.CalcSize(new GUIContent(checkingText)).x;
                // The note's right edge sits 18 px left of where the measured version text begins.
                // Example: with rect.xMax 1000 and a 120 px version text, the note ends at x 862.
                float checkingRight = rect.xMax - versionWidth - 
                    18f;
                GUI.Label(
                    new Rect(
                        checkingRight - checkingWidth,
                        rect.y,
                        checkingWidth,
                        rect.height
                    ),
                    checkingText,
                    versionStyle
                );
            }

            GUI.enabled = previousEnabled;
        }

        /// <summary>
        /// Animates two particle streams from the left and right portals into a shared impact
        /// point, with a pulsing glow and sparks spraying out from that point. It draws only in the
        /// landscape menu.
        /// </summary>
        void DrawMenuBeamParticles(Rect menuRect)
        {
            // Drawing happens only on Repaint events. Layout and input passes of OnGUI would
            // otherwise draw the particles again for no visible result.
            if (!UseLandscapeMenu || UnityEngine.Event.current.type != EventType.Repaint)
            {
                return;
            }
            // The soft particle texture is created once, on first use, and kept in the field.
            if (menuParticleTexture == null)
            {
                menuParticleTexture = MakeSoftParticleTexture();
            }

            float time = Time.unscaledTime;
            // Sizes are tied to the menu's height against the design height, so the effect scales
            // with the menu.
            float scale = menuRect.height / DesignHeight;
            // The anchor points are fractions of the menu rect. The impact point sits slightly
            // left of centre, and the two portals sit higher, on either side of it.
            Vector2 impact = new Vector2(menuRect.x + menuRect.width * 0.48f, menuRect.y + menuRect.height * 0.325f);
            Vector2 portalLeft = new Vector2(menuRect.x + menuRect.width * 0.382f, menuRect.y + menuRect.height * 0.200f);
            Vector2 portalRight = new Vector2(menuRect.x + menuRect.width * 0.612f, menuRect.y + menuRect.height * 0.200f);

            // Different seed offsets (0 and 11) keep the two streams out of phase. The left stream
            // is brighter, larger and denser, with 30 particles against 20.
            DrawBeamParticleStream(portalLeft, impact, new Color(0.82f, 0.98f, 1f, 1f), time, 0, scale, 1.85f, 1.4f, 30);
            DrawBeamParticleStream(portalRight, impact, new Color(1f, 0.38f, 0.08f, 1f), time, 11, scale, 1.25f, 1.12f, 20);

            // The pulse factor swings between 0.72 and 1.0, and it scales all three stacked glow
            // discs around the impact point.
            float pulse = 0.86f + Mathf.Sin(time * 6.4f) * 0.14f;
            DrawSoftParticle(impact, 52f * scale * pulse, new Color(0.82f, 0.95f, 1f, 0.32f));
            DrawSoftParticle(impact, 29f * scale * pulse, new Color(1f, 0.62f, 0.22f, 0.42f));
            DrawSoftParticle(impact, 9f * scale * pulse, new Color(1f, 1f, 1f, 0.78f));

            // Sixteen sparks fly outward from the impact point. Each loops from near the centre to
            // its maximum distance and fades as it goes.
            for (int index = 0; index < 16; index++)
            {
                // Each spark's loop phase runs at its own speed, 0.18 to 0.234 cycles per second
                // by index % 4, and is offset by index × 0.271 so the sparks do not move in step.
                float loop = Mathf.Repeat(time * (0.18f + (index % 4) * 0.018f) + index * 0.271f, 1f);
                // Successive indices are spread around the circle by 2.399 radians each, with a
                // small sinusoidal wobble of ±0.12 rad.
                float angle = index * 2.399f + Mathf.Sin(time * 1.7f + index * 0.8f) * 0.12f;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // The distance from the impact point grows from 10 px to 10 + 45..77 px, before
                // scaling. Example: index 3 at loop 0.5 is 10 + 0.5 × 69 = 44.5 px out.
                Vector2 particle = impact + direction * (10f + loop * (45f + (index % 5) * 8f)) * scale;
                // Opacity falls linearly to zero as the loop ends. Even indices are cyan and
                // slightly more opaque, odd ones are orange.
                float alpha = (1f - loop) * (index % 2 == 0 ? 0.78f : 0.64f);
                Color color = index % 2 == 0
                    ? new Color(0.68f, 0.95f, 1f, alpha)
                    : new Color(1f, 0.40f, 0.09f, alpha);
                DrawSoftParticle(particle, (3.5f + (index % 3) * 1.4f) * scale, color);
            }
        }

        /// <summary>
        /// Moves particleCount particles along the straight line from start to impact, swaying
        /// sideways. Each particle is brightest midway and invisible at both ends.
        /// </summary>
        void DrawBeamParticleStream(
            Vector2 start,
            Vector2 impact,
            Color color,
            float time,
            int seedOffset,
            float scale,
            float intensity,
            float sizeMultiplier,
            int particleCount
        )
        {
            Vector2 path = impact - start;
            // The perpendicular of the path, normalized, gives the direction of the sideways sway.
            Vector2 side = new Vector2(-path.y, path.x).normalized;
            for (int index = 0; index < particleCount; index++)
            {
                int seed = index + seedOffset;
                // Each particle's progress along the path loops from 0 to 1. Example: seed 5 moves
                // at 0.24 + 1 × 0.025 = 0.265 path lengths per second, starting at a phase of
                // 0.865.
                float progress = Mathf.Repeat(time * (0.24f + (seed % 4) * 0.025f) + seed * 0.173f, 1f);
                Vector2 position = Vector2.Lerp(start, impact, progress);
                // The sideways sway is 1.5 to 3.5 px before scaling, depending on seed % 3, with
                // its own frequency per seed.
                position += side * Mathf.Sin(time * (3.1f + seed * 0.07f) + seed * 1.37f) * (1.5f + seed % 3) * scale;
                // sin(progress·π) is 0 at the start and at impact, and 1 halfway, so particles
                // fade in and out along the path.
                float progressGlow = Mathf.Sin(progress * Mathf.PI);
                float alpha = Mathf.Clamp01(progressGlow * (0.42f + (seed % 3) * 0.08f) * intensity);
                // Color is a struct parameter, so changing its alpha here affects only this call's
                // copy and not the caller's value.
                color.a = alpha;
                DrawSoftParticle(position, (3f + (seed % 4) * 0.85f) * scale * sizeMultiplier, color);
            }
        }

        /// <summary>
        /// Draws the soft particle texture as a tinted, alpha-blended square of side size.
        /// </summary>
        void DrawSoftParticle(Vector2 position, float size, Color color)
        {
            // The square is centred on the given position.
            var rect = new Rect(position.x - size * 0.5f, position.y - size * 0.5f, size, size);
            GUI.DrawTexture(
                rect,
                menuParticleTexture,
                ScaleMode.StretchToFill,
                alphaBlend: true,
                imageAspect: 0f,
                color,
                borderWidth: 0f,
                borderRadius: 0f
            );
        }

        /// <summary>
        /// In the landscape menu this slot only shows a "future" label and cannot be clicked. In
        /// the other layout it is a button that opens the match-type popup.
        /// </summary>
        void DrawOnlineMenuEntry()
        {
            Rect rect = CurrentOnlineMenuEntryRect();
            if (UseLandscapeMenu)
            {
                DrawLandscapeMenuLabel(rect, Localization.T("ZUKUNFT", "FUTURE"), MenuText);
                return;
            }

            DrawGraphicMenuButton(rect, Localization.T("SPIELER GEGEN SPIELER", "PLAYER VS PLAYER"), Cyan, true, true);
            // The visible button is drawn first. A transparent hotspot over the same rect then
            // catches the click.
            if (GUI.Button(rect, GUIContent.none, menuHotspotStyle))
            {
                PlayMainMenuUi();
                // Prevent a stale admin test from overlapping a newly opened PvP popup.
                pendingAdminQuickMatchTestMap = null;
                onlinePopupOpen = true;
                onlineJoinCodeFocused = false;
            }
        }

        /// <summary>
        /// The admin entry shows only while AdminMenuVisible, at the same place in both menu
        /// shapes, and opens the admin menu.
        /// </summary>
        void DrawAdminMenuEntry()
        {
            if (!AdminMenuVisible)
            {
                return;
            }

            DrawGraphicMenuButton(AdminMenuEntryRect, "ADMIN", Orange);
            // The army designer draws the menu underneath; there the entry does not answer.
            if (GUI.Button(AdminMenuEntryRect, GUIContent.none, menuHotspotStyle) && screen == ScreenMode.Menu)
            {
                PlayMainMenuUi();
                screen = ScreenMode.Admin;
                // The month picker starts on the latest finished month, as DrawAdminMenu allows.
                adminRankingMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-1);
            }
        }

        /// <summary>
        /// In the landscape menu this slot only shows a label here. In the other layout, clicking
        /// it quits the application.
        /// </summary>
        void DrawExitMenuEntry()
        {
            Rect rect = CurrentExitMenuEntryRect();
            if (UseLandscapeMenu)
            {
                DrawLandscapeMenuLabel(rect, Localization.T("BEENDEN", "EXIT"), MenuText);
                return;
            }

            DrawGraphicMenuButton(rect, Localization.T("BEENDEN", "EXIT"), Orange, true, false);
            if (GUI.Button(rect, GUIContent.none, menuHotspotStyle))
            {
                Application.Quit();
            }
        }

        /// <summary>
        /// In the landscape menu, the online and exit entries take slots 4 and 5 of the right
        /// button column. Otherwise they use their fixed rects.
        /// </summary>
        Rect CurrentOnlineMenuEntryRect()
        {
            return UseLandscapeMenu ? LandscapeRightButtonRect(GraphicMenuRect(), 4) : OnlineMenuEntryRect;
        }

        Rect CurrentExitMenuEntryRect()
        {
            return UseLandscapeMenu ? LandscapeRightButtonRect(GraphicMenuRect(), 5) : ExitMenuEntryRect;
        }

        /// <summary>
        /// Draws the modal for choosing the match type, or the match setup panel once a session
        /// exists. All buttons here are draw-only; UpdateOnlinePopupInput handles their presses
        /// using the same rects.
        /// </summary>
        void DrawOnlinePopup()
        {
            // Modal content must stay interactive even when the live lobby is
            // still connecting or cannot be refreshed yet.
            var previousEnabled = GUI.enabled;
            GUI.enabled = true;
            GUIStyle popupButtonStyle = GetPvpPopupButtonStyle();

            // A host or connected client sees the match setup panel instead
            // of the match type picker.
            if (onlineManager != null && (onlineManager.IsHost || onlineManager.IsClientOnly))
            {
                // The enabled state is restored on this early return as well.
                DrawOnlineMatchSetupPopup();
                GUI.enabled = previousEnabled;
                return;
            }

            // A translucent black layer over the whole design area dims the menu behind the popup.
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.82f));
            DrawSignalWindowFrame(OnlinePopupRect, new Color32(0x03, 0x0f, 0x1a, 253));
            GUI.Label(new Rect(390f, 132f, 500f, 54f), Localization.T("WÄHLE DEN MATCH-TYP", "CHOOSE MATCH TYPE"), popupTitleStyle);
            // The manager's status text is shown, or nothing when there is no manager.
            GUI.Label(new Rect(405f, 198f, 470f, 34f), onlineManager?.Status ?? string.Empty, smallStyle);

            if (onlineManager != null && onlineManager.IsSearchingQuickMatch)
            {
                GUI.Button(OnlineQuickMatchRect, Localization.T("SUCHE ABBRECHEN", "CANCEL SEARCH"), popupButtonStyle);
            }
            else
            {
                bool canStartConnection = onlineManager != null && !onlineManager.Busy;
                GUI.enabled = canStartConnection;
                GUI.Button(OnlineQuickMatchRect, "QUICK MATCH", popupButtonStyle);
                GUI.Button(OnlineCreateRect, Localization.T("ONLINE PRIVAT", "ONLINE PRIVATE"), popupButtonStyle);
                // Local play intentionally remains reachable even if a previous
                // connection attempt is busy.
                GUI.enabled = true;
                GUI.Button(OnlineLocalPvpRect, Localization.T("LOKALES PVP", "LOCAL PVP"), popupButtonStyle);
                GUI.enabled = canStartConnection;
                GUI.Label(new Rect(405f, 448f, 180f, 28f), "JOIN-CODE", labelStyle);
                // The join code is a plain label. A "|" is appended as a caret while the field has
                // focus, and typing is handled in UpdateOnlinePopupInput.
                GUI.Label(
                    OnlineJoinCodeRect,
                    onlineJoinCodeInput + (onlineJoinCodeFocused ? "|" : string.Empty),
                    joinCodeInputStyle
                );
                GUI.Button(OnlineConnectRect, Localization.T("BEITRETEN", "JOIN"), popupButtonStyle);
                GUI.enabled = true;
            }

            GUI.Button(OnlineCloseRect, Localization.T("SCHLIESSEN", "CLOSE"), popupButtonStyle);
            GUI.enabled = previousEnabled;
        }

        /// <summary>
        /// Handles presses in the online popup. In a live session it edits the match setup;
        /// otherwise it edits the join code and acts on the match-type buttons.
        /// </summary>
        void UpdateOnlinePopupInput()
        {
            Vector2 point;
            // A host or connected guest works in the match setup panel that DrawOnlinePopup shows.
            if (onlineManager != null && (onlineManager.IsHost || onlineManager.IsClientOnly))
            {
                if (!TryGetPointerPress(out point)) return;
                OnlineMatchSetupState setup = onlineManager.MatchSetup;
                bool canEditHost = onlineManager.CanEditHostSetup;
                bool hostChanged = false;
                // These are the only map sizes offered. Size button i selects sizes[i], so button
                // 2 selects 11.
                int[] sizes = { 7, 9, 11, 13, 15 };
                // The order of these branches decides which action a press gets. Cancel always
                // wins. The start button means check-in for a guest, host check-in while a
                // quick-match guest is not yet checked in, and match start otherwise.
                if (MatchSetupCancelRect.Contains(point))
                {
                    onlineManager.LeaveOnlineSession();
                    onlinePopupOpen = false;
                    pendingAdminQuickMatchTestMap = null;
                }
                // The guest checks in; a quick-match host checks in first and starts once the guest has.
                else if (MatchSetupStartRect.Contains(point) && !onlineManager.IsHost) onlineManager.CheckInGuest();
                else if (MatchSetupStartRect.Contains(point) && onlineManager.IsQuickMatchSetup && !setup.GuestCheckedIn) onlineManager.CheckInHost();
                else if (MatchSetupStartRect.Contains(point)) onlineManager.StartHostMatch();
                else if (!canEditHost)
                {
                    // A guest who cannot edit host settings can only toggle its own officers. XOR
                    // flips bit index: with mask 0b0101, clicking officer 1 gives 0b0111, and
                    // clicking it again restores 0b0101.
                    for (int index = 0; index < 8; index++)
                        if (MatchSetupOfficerRect(true, index).Contains(point) && OfficerCatalog.IsSelectable(index))
                            onlineManager.SetGuestOfficerMask(setup.GuestOfficerMask ^ (1 << index));
                }
                else if (MatchSetupStandardRect.Contains(point) || MatchSetupRandomRect.Contains(point)) { randomMap = MatchSetupRandomRect.Contains(point); hostChanged = true; }
                else if (MatchSetupArenaOnRect.Contains(point) && setup.HostAllowsArenaCombat && setup.GuestAllowsArenaCombat) { onlineArenaCombat = true; hostChanged = true; }
                else if (MatchSetupArenaOffRect.Contains(point)) { onlineArenaCombat = false; hostChanged = true; }
                else
                {
                    // Size, biome and officer buttons are tested in turn. Any hit marks the host
                    // setup as changed.
                    for (int index = 0; index < sizes.Length; index++)
                        if (MatchSetupSizeRect(index).Contains(point)) { randomMapSize = sizes[index]; hostChanged = true; }
                    // Biome button i maps to MapBiome value i, so the enum's values must run
                    // 0..n-1 in button order.
                    for (int index = 0; index < Enum.GetValues(typeof(MapBiome)).Length; index++)
                        if (MatchSetupBiomeRect(index).Contains(point)) { randomMapBiome = (MapBiome)index; hostChanged = true; }
                    // Host officer clicks flip the local alliance selection rather than a mask.
                    // Officers that are not selectable ignore clicks.
                    for (int index = 0; index < 8; index++)
                        if (MatchSetupOfficerRect(false, index).Contains(point) && OfficerCatalog.IsSelectable(index)) { allianceOfficerSelection[index] = !allianceOfficerSelection[index]; hostChanged = true; }
                }
                // Map, arena, size, biome and officer changes made by the host are sent as one
                // setup draft after the press.
                if (hostChanged) PushOnlineHostSetupDraft();
                PlayUi();
                return;
            }

            // The join code takes text from the touch keyboard, or Backspace, Ctrl+V and Enter.
            if (onlineJoinCodeTouchKeyboard != null)
            {
                // While the touch keyboard is open, its text replaces the join code after
                // sanitizing. The keyboard is closed once it is no longer visible.
                onlineJoinCodeInput = SanitizeOnlineJoinCode(onlineJoinCodeTouchKeyboard.text);
                if (onlineJoinCodeTouchKeyboard.status != TouchScreenKeyboard.Status.Visible) CloseOnlineJoinCodeKeyboard();
            }
            var keyboard = Keyboard.current;
            if (onlineJoinCodeFocused && keyboard != null)
            {
                // Ctrl+V appends the clipboard and sanitizes the result, so pasted text goes
                // through the same filter as typed text.
                if ((keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) && keyboard.vKey.wasPressedThisFrame)
                    onlineJoinCodeInput = SanitizeOnlineJoinCode(onlineJoinCodeInput + GUIUtility.systemCopyBuffer);
                if (keyboard.backspaceKey.wasPressedThisFrame && onlineJoinCodeInput.Length > 0)
                    onlineJoinCodeInput = onlineJoinCodeInput.Substring(0, onlineJoinCodeInput.Length - 1);
                // Enter closes any touch keyboard and tries to join with the current code. Nothing
                // happens when there is no manager.
                if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                {
                    CloseOnlineJoinCodeKeyboard();
                    onlineManager?.JoinPrivateSession(onlineJoinCodeInput);
                }
            }
            if (!TryGetPointerPress(out point)) return;
            // The same states as in DrawOnlinePopup: while searching only the cancel and close
            // buttons are live; a busy manager leaves local play and close.
            bool searching = onlineManager != null && onlineManager.IsSearchingQuickMatch;
            // A connection can start only when no quick-match search is running and the manager
            // exists and is not busy. This mirrors the enabled states in DrawOnlinePopup.
            bool canStartConnection = !searching && onlineManager != null && !onlineManager.Busy;
            bool joinCodeClicked = canStartConnection && OnlineJoinCodeRect.Contains(point);
            // Any press that does not land on an active join-code field closes the touch keyboard.
            if (!joinCodeClicked) CloseOnlineJoinCodeKeyboard();
            if (joinCodeClicked)
            {
                onlineJoinCodeFocused = true;
                // On touch devices, focusing the join code opens an ASCII keyboard that starts
                // from the current code.
                if (TouchScreenKeyboard.isSupported)
                    onlineJoinCodeTouchKeyboard = TouchScreenKeyboard.Open(onlineJoinCodeInput, TouchScreenKeyboardType.ASCIICapable, false, false, false, false);
            }
            else if (OnlineCloseRect.Contains(point))
            {
                // Closing leaves any online session, hides the popup and drops a pending admin
                // test map.
                onlineManager?.LeaveOnlineSession();
                onlinePopupOpen = false;
                pendingAdminQuickMatchTestMap = null;
            }
            else if (searching && OnlineQuickMatchRect.Contains(point)) onlineManager.CancelQuickMatch();
            else if (!searching && OnlineLocalPvpRect.Contains(point))
            {
                // Local PvP closes this popup and opens the match setup against a human player,
                // not the computer. It stays available while the manager is busy.
                onlinePopupOpen = false;
                versusComputer = false;
                OpenMatchSetup();
            }
            else if (canStartConnection && OnlineQuickMatchRect.Contains(point)) onlineManager.StartQuickMatch();
            else if (canStartConnection && OnlineCreateRect.Contains(point)) onlineManager.CreatePrivateSession();
            else if (canStartConnection && OnlineConnectRect.Contains(point)) onlineManager.JoinPrivateSession(onlineJoinCodeInput);
            else return;
            // The UI sound plays only when a press hit one of the branches. The final else returns
            // before reaching it.
            PlayUi();
        }

        void DrawBuildMenuVisibilityToggles()
        {
        }

        /// <summary>
        /// Reads the build-menu JSON resource and copies its two hide flags into the fields.
        /// </summary>
        void LoadBuildMenuSettings()
        {
            TextAsset settingsAsset = Resources.Load<TextAsset>(BuildMenuSettingsResource);
            // When the resource is missing or blank, the fields keep their current values.
            if (settingsAsset == null || string.IsNullOrWhiteSpace(settingsAsset.text))
            {
                return;
            }
            try
            {
                // A null result or a parse exception also leaves the fields unchanged. A parse
                // exception is logged as a warning instead of being rethrown.
                BuildMenuSettings settings = JsonUtility.FromJson<BuildMenuSettings>(settingsAsset.text);
                if (settings == null)
                {
                    return;
                }
                hideAdminMenuInBuild = settings.HideAdminMenu;
                hideBotAdministrationMenuInBuild = settings.HideBotAdministrationMenu;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[BUILD MENU] Einstellungen konnten nicht geladen werden: " + exception.Message);
            }
        }

        /// <summary>
        /// The period tabs are 100 px wide with a 6 px gap. Tab 2 starts at x 712.
        /// </summary>
        static Rect RankingsPeriodRect(int index)
        {
            return new Rect(500f + index * 106f, 63f, 100f, 42f);
        }

        /// <summary>
        /// The league rows are 82 px tall with a 16 px gap. Row 1 starts at y 321.
        /// </summary>
        static Rect RankingsLeagueRect(int index)
        {
            return new Rect(65f, 223f + index * 98f, 255f, 82f);
        }

        /// <summary>
        /// Draws the first-run setup popup. It asks for a commander name while the profile needs
        /// setup, and for birth month and year in every case.
        /// </summary>
        void DrawCommanderNamePopup()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.84f));
            DrawSignalWindowFrame(CommanderNamePanelRect, new Color32(0x03, 0x0f, 0x1a, 252));
            GUI.Label(new Rect(340f, 135f, 600f, 54f), playerProfileService.NeedsProfileSetup
                ? Localization.T("Wie soll Dein Commander heißen?", "What should your commander be called?")
                : Localization.T("Altersangabe für den Chat", "Age information for chat"), popupTitleStyle);
            GUI.Label(new Rect(350f, 190f, 580f, 38f), Localization.T("Dieser Name wird in Deinem Profil, in Online-Partien und in den Ranglisten angezeigt.", "This name is shown in your profile, online matches, and rankings."), rankingMutedStyle);
            GUI.SetNextControlName("CommanderName");
            // The name field is editable only while the profile still needs setup and no save is
            // running. Otherwise only the age fields can be filled in.
            GUI.enabled = !commanderNameSaving && playerProfileService.NeedsProfileSetup;
            // The TextField result is not used. Text reaches rankingPlayerName through
            // OnCommanderSetupTextInput and UpdateCommanderNamePopupInput instead, and the field
            // only displays it.
            GUI.TextField(CommanderNameInputRect, rankingPlayerName ?? string.Empty, 20, rankingInputStyle);
            // The focus request is used once and then cleared, so later clicks can move the focus.
            if (focusRankingPlayerName)
            {
                GUI.FocusControl("CommanderName");
                focusRankingPlayerName = false;
            }
            GUI.enabled = !commanderNameSaving;
            GUI.Label(
                new Rect(350f, 310f, 580f, 30f),
                Localization.T("Geburtsmonat und Geburtsjahr", "Birth month and birth year"),
                rankingMutedStyle
            );
            GUI.Label(
                new Rect(420f, 355f, 75f, 36f),
                Localization.T("Monat", "Month"),
                rankingMutedStyle
            );
            GUI.SetNextControlName("CommanderBirthMonth");
            // The month field shows at most 2 characters and the year field at most 4, matching
            // the digit limits in SetCommanderSetupValue.
            GUI.TextField(CommanderBirthMonthRect, commanderBirthMonth ?? string.Empty, 2, rankingInputStyle);
            GUI.Label(new Rect(630f, 355f, 75f, 36f), Localization.T("Jahr", "Year"), rankingMutedStyle);
            GUI.SetNextControlName("CommanderBirthYear");
            GUI.TextField(CommanderBirthYearRect, commanderBirthYear ?? string.Empty, 4, rankingInputStyle);
            GUI.Label(
                new Rect(350f, 415f, 580f, 66f),
                Localization.T(
                    "Aus Schutzgründen bleiben Weltchat, Allianzchat und Privatchat bis 16 gesperrt.\nDie Freigabe erfolgt im Monat des 16. Geburtstags automatisch.",
                    "For safety, world, alliance, and private chat remain locked until age 16.\nThey unlock automatically in the month of the 16th birthday."
                ),
                storyBodyStyle
            );
            // The save button changes its label while saving. Presses are handled in
            // UpdateCommanderNamePopupInput.
            GUI.Button(
                CommanderNameSaveRect,
                commanderNameSaving ? Localization.T("WIRD GESPEICHERT …", "SAVING …") : Localization.T("SPEICHERN", "SAVE"),
                difficultySelectedStyle
            );
            // The GUI is re-enabled before the error line so the error never draws faded.
            GUI.enabled = true;
            if (!string.IsNullOrEmpty(commanderNameError))
            {
                GUI.Label(new Rect(350f, 492f, 580f, 28f), commanderNameError, rankingMutedStyle);
            }
        }

        /// <summary>
        /// Routes keyboard, touch-keyboard and pointer input to the focused setup field, and
        /// triggers saving.
        /// </summary>
        void UpdateCommanderNamePopupInput()
        {
            // An open touch keyboard owns the focused field's text until it closes.
            if (commanderSetupTouchKeyboard != null)
            {
                // The touch keyboard's text replaces the field's value each frame through the same
                // filters as typed text. The keyboard is dropped once it is no longer visible.
                SetCommanderSetupValue(commanderSetupField, commanderSetupTouchKeyboard.text);
                if (commanderSetupTouchKeyboard.status != TouchScreenKeyboard.Status.Visible) commanderSetupTouchKeyboard = null;
            }
            // No edits, focus changes or saves happen while a save is in progress.
            if (commanderNameSaving) return;
            var keyboard = Keyboard.current;
            if (keyboard != null && commanderSetupField != CommanderSetupField.None)
            {
                string value = GetCommanderSetupValue(commanderSetupField);
                if ((keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) && keyboard.vKey.wasPressedThisFrame)
                    SetCommanderSetupValue(commanderSetupField, value + GUIUtility.systemCopyBuffer);
                if (keyboard.backspaceKey.wasPressedThisFrame && value.Length > 0)
                    SetCommanderSetupValue(commanderSetupField, value.Substring(0, value.Length - 1));
                // Tab walks name, month, year and back; the name is skipped once it is set.
                if (keyboard.tabKey.wasPressedThisFrame)
                    FocusCommanderSetupField(commanderSetupField == CommanderSetupField.BirthMonth ? CommanderSetupField.BirthYear
                        : commanderSetupField == CommanderSetupField.BirthYear && playerProfileService.NeedsProfileSetup ? CommanderSetupField.Name
                        : CommanderSetupField.BirthMonth);
            }
            // Enter saves even when no field has focus. Validation then happens in
            // SaveCommanderName.
            if (keyboard?.enterKey.wasPressedThisFrame == true || keyboard?.numpadEnterKey.wasPressedThisFrame == true)
            {
                SaveCommanderName();
                return;
            }
            // A press on the name field is ignored once the name is set. A press outside every
            // field and the button changes nothing.
            if (!TryGetPointerPress(out Vector2 point)) return;
            if (CommanderNameInputRect.Contains(point) && playerProfileService.NeedsProfileSetup) FocusCommanderSetupField(CommanderSetupField.Name);
            else if (CommanderBirthMonthRect.Contains(point)) FocusCommanderSetupField(CommanderSetupField.BirthMonth);
            else if (CommanderBirthYearRect.Contains(point)) FocusCommanderSetupField(CommanderSetupField.BirthYear);
            else if (CommanderNameSaveRect.Contains(point)) SaveCommanderName();
        }

        /// <summary>
        /// Moves the focus to a setup field and, on touch devices, opens a keyboard that starts
        /// from the field's current value.
        /// </summary>
        void FocusCommanderSetupField(CommanderSetupField field)
        {
            commanderSetupField = field;
            if (!TouchScreenKeyboard.isSupported)
            {
                return;
            }
            // The name gets an ASCII keyboard, and the birth fields get a number pad.
            TouchScreenKeyboardType keyboardType = field == CommanderSetupField.Name
                ? TouchScreenKeyboardType.ASCIICapable
                : TouchScreenKeyboardType.NumberPad;
            commanderSetupTouchKeyboard = TouchScreenKeyboard.Open(
                GetCommanderSetupValue(field),
                keyboardType,
                false,
                false,
                false,
                false
            );
        }

        /// <summary>
        /// Returns the stored text for a field, using an empty string for null or for no field.
        /// </summary>
        string GetCommanderSetupValue(CommanderSetupField field)
        {
            switch (field)
            {
                case CommanderSetupField.Name: return rankingPlayerName ?? string.Empty;
                case CommanderSetupField.BirthMonth: return commanderBirthMonth ?? string.Empty;
                case CommanderSetupField.BirthYear: return commanderBirthYear ?? string.Empty;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Stores filtered text for a field. The name keeps letters, digits, '_' and '-' up to the
        /// display-name maximum, the month keeps up to 2 digits and the year up to 4.
        /// </summary>
        void SetCommanderSetupValue(CommanderSetupField field, string value)
        {
            if (value == null) value = string.Empty;
            if (field == CommanderSetupField.Name)
            {
                // Example: "Ab c!_9" becomes "Abc_9", which is then cut to
                // PlayerDisplayNameRules.MaximumLength characters.
                rankingPlayerName = new string(value
                    .Where(character => char.IsLetterOrDigit(character) || character == '_' || character == '-')
                    .Take(PlayerDisplayNameRules.MaximumLength)
                    .ToArray());
                return;
            }
            if (field == CommanderSetupField.BirthMonth)
            {
                // Example: "1a2b3" becomes "12" for the month. The year takes the first four
                // digits in the same way.
                commanderBirthMonth = new string(value.Where(char.IsDigit).Take(2).ToArray());
                return;
            }
            if (field == CommanderSetupField.BirthYear)
            {
                commanderBirthYear = new string(value.Where(char.IsDigit).Take(4).ToArray());
            }
        }

        /// <summary>
        /// Appends one typed character to the focused setup field.
        /// </summary>
        void OnCommanderSetupTextInput(char character)
        {
            var keyboard = Keyboard.current;
            // Characters typed while Ctrl is held are dropped, so Ctrl+V pastes the clipboard in
            // UpdateCommanderNamePopupInput without also adding a 'v'.
            if (
                keyboard != null &&
                (
                    keyboard.leftCtrlKey.isPressed ||
                    keyboard.rightCtrlKey.isPressed
                )
            )
            {
                return;
            }
            // Control characters such as backspace, tab and enter are handled as keys in
            // UpdateCommanderNamePopupInput, so they are not appended here.
            if (commanderSetupField == CommanderSetupField.None || char.IsControl(character)) return;
            SetCommanderSetupValue(commanderSetupField, GetCommanderSetupValue(commanderSetupField) + character);
        }

        /// <summary>
        /// Validates the name and birth data, then saves them. The first failing check sets
        /// commanderNameError and returns before anything is saved.
        /// </summary>
        async void SaveCommanderName()
        {
            string profileName = playerProfileService.DisplayName;
            string newProfileName = profileName;
            // A new name is validated only when the profile has no display name yet. An existing
            // name is kept and the field's text is ignored.
            if (
                string.IsNullOrWhiteSpace(profileName) &&
                !PlayerDisplayNameRules.TryValidate(
                    rankingPlayerName,
                    out newProfileName,
                    out string nameError
                )
            )
            {
                commanderNameError = nameError;
                return;
            }

            // Empty or non-numeric month or year fields fail here, before the age rules run.
            if (
                !int.TryParse(commanderBirthMonth, out int birthMonth) ||
                !int.TryParse(commanderBirthYear, out int birthYear)
            )
            {
                commanderNameError = Localization.T(
                    "Bitte Geburtsmonat und Geburtsjahr angeben.",
                    "Please enter your birth month and birth year."
                );
                return;
            }

            if (!PlayerAgeRules.TryValidate(birthMonth, birthYear, out string birthdayError))
            {
                commanderNameError = birthdayError;
                return;
            }

            // While commanderNameSaving is set, the popup's controls are disabled and its input is
            // ignored.
            commanderNameSaving = true;
            commanderNameError = string.Empty;
            try
            {
                // The name is saved before the birth data. If the name is taken, the birth data is
                // not saved.
                if (string.IsNullOrWhiteSpace(profileName))
                {
                    await playerProfileService.SaveDisplayNameAsync(
                        newProfileName
                    );
                }
                await playerProfileService.SaveBirthMonthYearAsync(
                    birthMonth,
                    birthYear
                );
                // After the awaits the component may have been destroyed. Unity's overloaded ==
                // then reports it as null, and no fields are touched.
                if (this == null)
                {
                    return;
                }

                // On success the popup closes, shows the saved display name and moves on to the
                // next announcement.
                rankingPlayerName = playerProfileService.DisplayName;
                commanderNamePopupOpen = false;
                ShowNextAnnouncement();
            }
            catch (DisplayNameUnavailableException)
            {
                commanderNameError = Localization.T("Dieser Name ist bereits vergeben.", "This name is already taken.");
            }
            catch (Exception exception)
            {
                commanderNameError = Localization.T("Die Angaben konnten nicht gespeichert werden.", "The information could not be saved.");
                Debug.LogWarning("[PROFILE] Initial setup save failed: " + exception.Message);
            }
            finally
            {
                // The saving flag is cleared after every outcome, unless the component no longer
                // exists.
                if (this != null)
                {
                    commanderNameSaving = false;
                }
            }
        }

        /// <summary>
        /// Opens the rankings popup with fresh state: the Gold league, the current period, the
        /// first page, no search and no scroll. It then starts loading.
        /// </summary>
        void OpenRankingsPopup()
        {
            EnsureRankingServices();
            rankingLeague = PlayerLeague.Gold;
            rankingPeriod = RankingPeriod.Current;
            // The history picker starts on the previous month. AddMonths handles the year change,
            // so in January it shows December of the year before.
            DateTime historyBase = DateTime.UtcNow.AddMonths(-1);
            rankingHistoryYear = historyBase.Year;
            rankingHistoryMonth = historyBase.Month;
            rankingPageIndex = 0;
            rankingScroll = Vector2.zero;
            rankingScrollDragPointer = 0;
            rankingSearch = string.Empty;
            alliancesPanelOpen = false;
            rankingsPopupOpen = true;
            rankingError = string.Empty;
            RefreshRankingView();
            PlayMainMenuUi();
        }

        /// <summary>
        /// Creates the profile and ranking services lazily. The ranking service is built on the
        /// same profile service.
        /// </summary>
        void EnsureRankingServices()
        {
            if (playerProfileService == null)
            {
                playerProfileService = new ArcBattlePlayerProfileService();
            }
            if (rankingService == null)
            {
                rankingService = new ArcBattleRankingService(playerProfileService);
            }
        }

        /// <summary>
        /// Loads the ranking view for the current filters. Calls made while a load is running are
        /// merged into one more pass, and results from outdated requests are thrown away.
        /// </summary>
        async void RefreshRankingView()
        {
            EnsureRankingServices();
            // While a load runs, a new call only marks a pending refresh and bumps the generation.
            // This makes the running request discard its result.
            if (rankingLoading) { rankingRefreshPending = true; rankingRequestGeneration++; return; }
            do
            {
                rankingRefreshPending = false;
                // Example: request A runs as generation 1, and a call during it sets generation 2
                // and pending. A's result is dropped, and the loop runs again as generation 3,
                // whose result is shown.
                int generation = ++rankingRequestGeneration;
                // The filters are copied before the awaits, so changes made during the request do
                // not mix into this request's results.
                string requestedSearch = (rankingSearch ?? string.Empty).Trim();
                PlayerLeague requestedLeague = rankingLeague;
                RankingPeriod requestedPeriod = rankingPeriod;
                int requestedYear = rankingHistoryYear;
                int requestedMonth = rankingHistoryMonth;
                int requestedPage = rankingPageIndex;
                string requestNotice = string.Empty;
                rankingLoading = true; rankingError = string.Empty; rankingNotice = string.Empty;
                try
                {
                    await rankingService.InitializeAsync();
                    if (generation == rankingRequestGeneration && rankingsPopupOpen)
                    {
                        rankingPlayerName = playerProfileService.DisplayName;
                    }
                    PlayerRankingEntry ownEntry = await rankingService.GetMyRankingAsync();
                    System.Collections.Generic.IReadOnlyList<PlayerRankingEntry> searchEntries = null;
                    RankingDataPage page = null;
                    // The period decides the source. Month and year views ignore the search, and a
                    // search applies only to the current period; otherwise a league page is
                    // loaded.
                    if (requestedPeriod == RankingPeriod.Month) page = await rankingService.GetMonthlyRankingHistoryAsync(requestedYear, requestedMonth);
                    else if (requestedPeriod == RankingPeriod.Year) page = await rankingService.GetYearlyRankingAsync(requestedYear);
                    else if (requestedSearch.Length > 0)
                    {
                        searchEntries = await rankingService.SearchPlayerAsync(requestedSearch, RankingSearchLimit);
                        if (!rankingService.SupportsGlobalNameSearch)
                            requestNotice = Localization.T("Globale Namenssuche benötigt noch einen serverseitigen Namensindex.", "Global name search still requires a server-side name index.");
                    }
                    else page = await rankingService.GetRankingPageAsync(requestedLeague, requestedPage, RankingPageSize);
                    // In a do-while, continue jumps to the loop condition. A stale or closed
                    // request therefore still loops again if another refresh is pending.
                    if (generation != rankingRequestGeneration || !rankingsPopupOpen) continue;
                    currentPlayerRanking = ownEntry; rankingSearchResults = searchEntries; rankingPage = page; rankingNotice = requestNotice;
                    rankingPlayerName = playerProfileService.DisplayName;
                    // The page index is taken from the page that was returned, rather than the one
                    // that was requested.
                    if (rankingPage != null) rankingPageIndex = rankingPage.PageIndex;
                    searchEntries = null;
                    page = null;
                }
                catch (Exception exception)
                {
                    if (generation != rankingRequestGeneration || !rankingsPopupOpen) continue;
                    rankingSearchResults = null; currentPlayerRanking = null;
                    // A "not finalized" error for a month or year view is shown as an empty page
                    // of one with a notice, rather than as an error.
                    if (requestedPeriod != RankingPeriod.Current && exception.Message.IndexOf("not finalized", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        rankingPage = new RankingDataPage(new List<PlayerRankingEntry>(), 0, 1, 0);
                        rankingNotice = requestedPeriod == RankingPeriod.Month
                            ? Localization.T("Für diesen Monat liegt noch kein finalisiertes Ranking vor.", "No finalized ranking is available for this month yet.")
                            : Localization.T("Für dieses Jahr liegt noch kein finalisiertes Ranking vor.", "No finalized ranking is available for this year yet.");
                    }
                    else
                    {
                        rankingPage = null; rankingError = Localization.T("Ranking derzeit nicht verfügbar.", "Ranking is currently unavailable.");
                        Debug.LogWarning("[RANKING] Load failed: " + exception.Message);
                    }
                }
                finally
                {
                    // Only the newest request, or any request once the popup is closed, clears the
                    // loading flag; a superseded request leaving it set keeps new calls queuing
                    // behind the loop that is still running.
                    if (generation == rankingRequestGeneration || !rankingsPopupOpen) rankingLoading = false;
                }
            } while (rankingRefreshPending && rankingsPopupOpen);
        }

        /// <summary>
        /// Draws the player profile overlay. While the profile is loading it shows only a
        /// placeholder and the close button.
        /// </summary>
        void DrawPlayerProfile()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.82f));
            DrawSignalWindowFrame(PlayerProfilePanelRect, new Color32(0x03, 0x0f, 0x1a, 252));
            GUI.Label(
                new Rect(245f, 84f, 600f, 44f),
                playerProfileEditing
                    ? Localization.T("SPIELERPROFIL BEARBEITEN", "EDIT PLAYER PROFILE")
                    : playerHonorsOpen
                        ? Localization.T("AUSZEICHNUNGEN / HALL OF HONORS", "AWARDS / HALL OF HONORS")
                        : Localization.T("SPIELERPROFIL", "PLAYER PROFILE"),
                rankingTitleStyle
            );
            GUI.Button(PlayerProfileCloseRect, "×", buttonStyle);
            if (playerProfileLoading || viewedPlayerProfile == null)
            {
                GUI.Label(new Rect(390f, 310f, 500f, 44f), Localization.T("Profil wird geladen …", "Loading profile …"), popupChoiceStyle);
                return;
            }
            // Honors take precedence over the editor, which takes precedence over the normal
            // profile view.
            if (playerHonorsOpen)
            {
                DrawPlayerHonors();
            }
            else if (playerProfileEditing)
            {
                DrawPlayerProfileEditor();
            }
            else
            {
                DrawPlayerProfileView();
            }
            // The dialogs are drawn after the main content, in this order, so the later ones
            // appear on top of the earlier ones.
            if (playerAwardDetail != null)
            {
                DrawPlayerAwardDetail();
            }
            if (playerProfileDeleteConfirmationOpen)
            {
                DrawPlayerDeleteConfirmation();
            }
            if (playerProfileBanDialogOpen)
            {
                DrawPlayerBanDialog();
            }
            if (playerRewardsPopupOpen)
            {
                DrawPlayerRewardsPopup();
            }
            if (playerProfileDiscordConsentOpen)
            {
                DrawPlayerProfileDiscordConsent();
            }
        }

        /// <summary>
        /// Draws the delete confirmation in two forms: a larger panel for deleting one's own
        /// account, and a smaller one for deleting the viewed player.
        /// </summary>
        void DrawPlayerDeleteConfirmation()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.78f));
            DrawSignalWindowFrame(playerProfileOwnDeleteConfirmation ? PlayerOwnDeletePanelRect : ConfirmPanelRect, new Color32(0x03, 0x0f, 0x1a, 252));
            GUI.Label(
                playerProfileOwnDeleteConfirmation
                    ? new Rect(340f, 165f, 600f, 55f)
                    : new Rect(425f, 245f, 430f, 50f),
                playerProfileOwnDeleteConfirmation
                    ? Localization.T("SPIELKONTO LÖSCHEN?", "DELETE GAME ACCOUNT?")
                    : Localization.T("SPIELER LÖSCHEN?", "DELETE PLAYER?"),
                popupTitleStyle
            );
            // The viewed player's name goes into the second form's question. An empty string is
            // used when no profile is loaded.
            string targetName = viewedPlayerProfile?.DisplayName ?? "";
            string confirmationText = playerProfileOwnDeleteConfirmation
                ? Localization.T(
                    "Dein Profil, alle Chatnachrichten, Matchdaten, Ranglisteneinträge und Bugreports werden endgültig gelöscht. Das Spiel wird danach beendet. Dies kann nicht rückgängig gemacht werden.",
                    "Your profile, all chat messages, match data, ranking entries, and bug reports will be permanently deleted. The game will then close. This cannot be undone."
                )
                : Localization.T("Soll " + targetName + " wirklich endgültig gelöscht werden? Diese Aktion kann nicht rückgängig gemacht werden.", "Permanently delete " + targetName + "? This action cannot be undone.");
            // The confirmation text wraps and is centred at the top. The own-account form uses a
            // 24 pt font; the other keeps the subtitle's size.
            GUIStyle confirmationStyle = new GUIStyle(subtitleStyle)
            {
                wordWrap = true,
                alignment = TextAnchor.UpperCenter,
                fontSize = playerProfileOwnDeleteConfirmation ? 24 : subtitleStyle.fontSize
            };
            GUI.Label(
                playerProfileOwnDeleteConfirmation
                    ? new Rect(355f, 240f, 570f, 205f)
                    : new Rect(435f, 315f, 410f, 82f),
                confirmationText, confirmationStyle
            );
            DrawConfirmButton(
                playerProfileOwnDeleteConfirmation ? PlayerOwnDeleteConfirmRect : ConfirmYesRect,
                playerProfileOwnDeleteConfirmation ? Localization.T("KONTO LÖSCHEN", "DELETE ACCOUNT") : Localization.T("ENDGÜLTIG LÖSCHEN", "DELETE PERMANENTLY"),
                Orange
            );
            DrawConfirmButton(playerProfileOwnDeleteConfirmation ? PlayerOwnDeleteCancelRect : ConfirmNoRect, Localization.T("ABBRECHEN", "CANCEL"), Cyan);
        }
    }
}
