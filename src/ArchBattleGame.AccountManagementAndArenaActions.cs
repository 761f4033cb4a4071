/*
 * Runs two parts of one game class: an admin screen that lists player accounts page by page, and
 * the per-round arena action layer (dashes, shields, supply pickups, AI cover spots and network
 * snapshots). The account screen draws in DrawAccountManagement, handles clicks in
 * UpdateAccountManagementInput through the same rects, and loads pages through
 * RefreshAccountManagement, with accountManagementBusy guarding against overlapping loads.
 * ResetArenaAction starts a round, TickArenaAction and UpdateArenaSupply advance it each frame,
 * and MoveArenaFighter applies dash motion. The host spawns and awards supplies; a client-only
 * peer skips that and takes the state from ApplyArenaAction, fed by snapshots from
 * CaptureArenaAction.
 */
using System;
using System.Collections.Generic;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Random = UnityEngine.Random;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Open button for list row index: y = 286 + index * 44, so row 0 sits at 286 and row 5 at
        /// 506, each 4 px below the top of the 40 px row band drawn for it. Draw and input both use
        /// this, so the two stay aligned.
        /// </summary>
        private static Rect AccountManagementOpenRect(int index) => new Rect(1010f, 286f + index * 44f, 120f, 36f);

        /// <summary>
        /// Clears the search text, message and cached page, then asks for page 0. If a load is
        /// still running, RefreshAccountManagement returns at once, so the list stays empty until a
        /// later refresh.
        /// </summary>
        private void OpenAccountManagement()
        {
            screen = ScreenMode.AccountManagement;
            accountManagementSearch = string.Empty;
            accountManagementMessage = string.Empty;
            accountManagementPage = new AdminPlayerAccountPageData();
            // Read and cleared by the next DrawAccountManagement, which moves keyboard focus into
            // the search field once.
            focusAccountManagementSearch = true;
            RefreshAccountManagement(0);
        }

        private void DrawAccountManagement()
        {
            DrawSignalWindowFrame(new Rect(100f, 30f, 1080f, 660f),
                new Color32(3, 17, 28, 252));
            DrawBrandTitle(new Rect(350f, 45f, 580f, 65f), TextAnchor.MiddleCenter);
            GUI.Label(new Rect(300f, 108f, 680f, 42f),
                Localization.T("KONTOVERWALTUNG", "ACCOUNT MANAGEMENT"),
                popupTitleStyle);

            // The name must be set right before the TextField so that GUI.FocusControl below
            // targets this field.
            GUI.SetNextControlName("AccountManagementSearch");
            // Input is capped at 128 characters. A null search is shown as empty.
            accountManagementSearch = GUI.TextField(AccountManagementSearchRect,
                accountManagementSearch ?? string.Empty,
                128,
                rankingInputStyle);
            // Placeholder hint drawn over the field only while it is empty.
            if (string.IsNullOrEmpty(accountManagementSearch))
            {
                GUI.Label(new Rect(162f, 187f, 675f, 34f),
                    Localization.T("Spielername oder Unity-UUID …", "Player name or Unity UUID …"),
                    rankingMutedStyle);
            }

            if (focusAccountManagementSearch)
            {
                GUI.FocusControl("AccountManagementSearch");
                focusAccountManagementSearch = false;
            }

            // Greys out search and refresh during a load. The button results are not read here;
            // UpdateAccountManagementInput handles the clicks.
            GUI.enabled = !accountManagementBusy;
            GUI.Button(AccountManagementSearchButtonRect,
                accountManagementBusy ? "…" : Localization.T("SUCHEN", "SEARCH"),
                difficultySelectedStyle);
            GUI.Button(AccountManagementRefreshButtonRect,
                Localization.T("NEU LADEN", "REFRESH"),
                difficultyButtonStyle);
            GUI.enabled = true;

            GUI.Label(new Rect(150f, 247f, 180f, 28f), Localization.T("SPIELER", "PLAYER"), rankingHeaderStyle);
            GUI.Label(new Rect(335f, 247f, 245f, 28f), "UNITY UID", rankingHeaderStyle);
            GUI.Label(new Rect(585f, 247f, 180f, 28f), Localization.T("ZULETZT ONLINE", "LAST ONLINE"), rankingHeaderStyle);
            GUI.Label(new Rect(770f, 247f, 230f, 28f), Localization.T("STATUS", "STATUS"), rankingHeaderStyle);

            List<AdminPlayerAccountListEntryData> accounts = accountManagementPage?.Accounts;
            if (accounts != null)
            {
                // At most six rows are shown, matching the six AccountManagementOpenRect slots
                // that the input loop checks.
                for (int row = 0; row < accounts.Count && row < 6; row++)
                {
                    AdminPlayerAccountListEntryData account = accounts[row];
                    float y = 282f + row * 44f;
                    // Even and odd rows alternate between two dark tints.
                    DrawSolidRect(new Rect(150f, y, 980f, 40f), row % 2 == 0 ? new Color32(9, 31, 47, 235) : new Color32(6, 24, 38, 235));
                    GUI.Label(new Rect(160f, y + 7f, 165f, 28f),
                        string.IsNullOrWhiteSpace(account.DisplayName) ? Localization.T("(ohne Namen)", "(unnamed)") : account.DisplayName,
                        rankingRowStyle);
                    GUI.Label(new Rect(335f, y + 7f, 240f, 28f), ShortAccountId(account.PlayerId), rankingMutedStyle);
                    GUI.Label(new Rect(585f, y + 5f, 180f, 32f), FormatAccountLastSeen(account.LastSeenAtUtc), rankingMutedStyle);
                    GUI.Label(new Rect(770f, y + 5f, 230f, 32f), FormatAccountStatus(account), rankingMutedStyle);
                    GUI.Button(AccountManagementOpenRect(row),
                        Localization.T("ÖFFNEN", "OPEN"),
                        difficultySelectedStyle);
                }
            }

            if (!string.IsNullOrEmpty(accountManagementMessage))
            {
                GUI.Label(new Rect(150f, 540f, 980f, 28f), accountManagementMessage, rankingMutedStyle);
            }

            int page = accountManagementPage?.PageIndex ?? 0;
            // totalPages is at least 1, so an empty result reads "1 / 1". With PageIndex 1 of 3
            // pages, both arrows are enabled; with PageIndex 2, next is disabled because 2 + 1 is
            // not below 3.
            int totalPages = Math.Max(1, accountManagementPage?.TotalPages ?? 1);
            GUI.enabled = !accountManagementBusy && page > 0;
            GUI.Button(AccountManagementPreviousRect, "‹", difficultyButtonStyle);
            GUI.enabled = !accountManagementBusy && page + 1 < totalPages;
            GUI.Button(AccountManagementNextRect, "›", difficultyButtonStyle);
            GUI.enabled = true;
            GUI.Label(new Rect(510f, 575f, 260f, 35f),
                Localization.T($"SEITE {page + 1} / {totalPages} · {accountManagementPage?.TotalCount ?? 0} KONTEN", $"PAGE {page + 1} / {totalPages} · {accountManagementPage?.TotalCount ?? 0} ACCOUNTS"),
                popupChoiceStyle);
            GUI.Button(AccountManagementBackRect, Localization.T("ZURÜCK", "BACK"), buttonStyle);

            // The profile is drawn last so it lies over the list.
            if (playerProfileOpen)
            {
                DrawPlayerProfile();
            }
        }

        /// <summary>
        /// Click handling for DrawAccountManagement. The player profile drawn over the list takes
        /// every click while it is open; Enter in the search field searches like the button.
        /// </summary>
        private void UpdateAccountManagementInput()
        {
            // While the profile is open it takes all input, and the list ignores clicks under it.
            if (playerProfileOpen)
            {
                UpdatePlayerProfileInput();
                return;
            }

            // Enter runs a fresh search from page 0 with the current text. If there is no
            // keyboard, the null-conditional gives null, which is not true, so nothing happens.
            if (!accountManagementBusy && Keyboard.current?.enterKey.wasPressedThisFrame == true)
            {
                RefreshAccountManagement(0);
                return;
            }

            if (!TryGetPointerPress(out Vector2 point))
            {
                return;
            }

            int page = accountManagementPage?.PageIndex ?? 0;
            int totalPages = Math.Max(1, accountManagementPage?.TotalPages ?? 1);
            List<AdminPlayerAccountListEntryData> accounts = accountManagementPage?.Accounts;
            // Row open buttons are checked even during a load, because they do not depend on the
            // list request.
            for (int row = 0; accounts != null && row < accounts.Count && row < 6; row++)
            {
                if (AccountManagementOpenRect(row).Contains(point))
                {
                    OpenPlayerProfile(accounts[row].PlayerId, false);
                    PlayUi();
                    return;
                }
            }

            // Only one action runs per press. Each branch repeats the enable conditions from
            // DrawAccountManagement, because disabled GUI buttons do not block this rect test.
            // Refresh reloads the current page, and Back works even while busy. PlayUi sounds only
            // when some branch matched.
            if (!accountManagementBusy && AccountManagementSearchButtonRect.Contains(point)) RefreshAccountManagement(0);
            else if (!accountManagementBusy && AccountManagementRefreshButtonRect.Contains(point)) RefreshAccountManagement(page);
            else if (!accountManagementBusy && page > 0 && AccountManagementPreviousRect.Contains(point)) RefreshAccountManagement(page - 1);
            else if (!accountManagementBusy && page + 1 < totalPages && AccountManagementNextRect.Contains(point)) RefreshAccountManagement(page + 1);
            else if (AccountManagementBackRect.Contains(point)) screen = ScreenMode.Admin;
            else return;
            PlayUi();
        }

        /// <summary>
        /// Loads one page from playerProfileService with the trimmed search text. The busy flag
        /// stops a second overlapping call, and the finally block clears it on every path,
        /// including the early return and failures.
        /// </summary>
        private async void RefreshAccountManagement(int pageIndex)
        {
            if (accountManagementBusy)
            {
                return;
            }

            accountManagementBusy = true;
            accountManagementMessage = Localization.T("Konten werden geladen …", "Loading accounts …");
            try
            {
                AdminPlayerAccountPageData page = await playerProfileService.GetAdminPlayerAccountsAsync(
                    (accountManagementSearch ?? string.Empty).Trim(),
                    pageIndex,
                    AccountManagementPageSize);
                // The user may leave the screen during the await. In that case the result is
                // dropped so the screen state is not overwritten.
                if (screen != ScreenMode.AccountManagement)
                {
                    return;
                }

                // A null reply becomes an empty page, and a zero TotalCount shows the "no matching
                // accounts" message.
                accountManagementPage = page ?? new AdminPlayerAccountPageData();
                accountManagementMessage = accountManagementPage.TotalCount == 0
                    ? Localization.T("Keine passenden Konten gefunden.", "No matching accounts found.")
                    : string.Empty;
            }
            catch (Exception exception)
            {
                // The error text is shown only if the screen is still open. The warning is logged
                // either way.
                if (screen == ScreenMode.AccountManagement)
                {
                    accountManagementMessage = Localization.T("Konten konnten nicht geladen werden.", "Could not load accounts.");
                }

                Debug.LogWarning("[ACCOUNT MANAGEMENT] Load failed: " + exception.Message);
            }
            finally
            {
                accountManagementBusy = false;
            }
        }

        /// <summary>
        /// IDs of up to 20 characters are returned whole (null becomes empty). Longer ones keep the
        /// first and last 8 characters, so a 32-character ID becomes 17 characters with the
        /// ellipsis.
        /// </summary>
        private static string ShortAccountId(string playerId)
        {
            if (string.IsNullOrEmpty(playerId) || playerId.Length <= 20)
            {
                return playerId ?? string.Empty;
            }

            return playerId.Substring(0, 8) + "…" + playerId.Substring(playerId.Length - 8);
        }

        private static string FormatAccountLastSeen(DateTime lastSeenAtUtc)
        {
            // The default DateTime value stands for a missing timestamp.
            if (lastSeenAtUtc == default)
            {
                return Localization.T("Unbekannt", "Unknown");
            }

            // Whole units are cut off, not rounded: 50 hours gives TotalDays 2.08, shown as "2 d
            // ago", and 5.5 hours shows "5 h ago". A timestamp in the future gives a negative age
            // and falls through to "< 1 h ago".
            TimeSpan age = DateTime.UtcNow - lastSeenAtUtc.ToUniversalTime();
            if (age.TotalDays >= 1.0)
            {
                return Localization.T($"vor {(int)age.TotalDays} T.", $"{(int)age.TotalDays} d ago");
            }

            if (age.TotalHours >= 1.0)
            {
                return Localization.T($"vor {(int)age.TotalHours} Std.", $"{(int)age.TotalHours} h ago");
            }

            return Localization.T("vor < 1 Std.", "< 1 h ago");
        }

        /// <summary>
        /// Checks in priority order: protected, then pending deletion, then banned, then active. A
        /// protected account never shows a deletion or ban status.
        /// </summary>
        private static string FormatAccountStatus(AdminPlayerAccountListEntryData account)
        {
            if (account.IsSuperAdministrator || account.ExemptFromAutomaticCleanup)
            {
                return Localization.T("GESCHÜTZT", "PROTECTED");
            }

            if (account.DeletionDueAtUtc is DateTime deletionDueAtUtc)
            {
                // Rounds up: 2.1 days left shows "DELETE IN 3 D". Any time at or past the due
                // moment gives 0 or less, shown as "DELETION DUE".
                int days = (int)Math.Ceiling((deletionDueAtUtc.ToUniversalTime() - DateTime.UtcNow).TotalDays);
                return days > 0
                    ? Localization.T($"LÖSCHUNG IN {days} T.", $"DELETE IN {days} D")
                    : Localization.T("LÖSCHUNG FÄLLIG", "DELETION DUE");
            }

            // && binds tighter than ||, so this means permanent ban, or an expiry still in the
            // future. An expired ban reads as active.
            if (account.IsPermanentlyBanned || account.BanExpiresAtUtc is DateTime banExpiresAtUtc && banExpiresAtUtc > DateTime.UtcNow)
            {
                return Localization.T("GESPERRT", "BANNED");
            }

            return Localization.T("AKTIV", "ACTIVE");
        }

        /// <summary>
        /// Returns all arena action state to its start-of-round values. Shields, claims and dash
        /// sequence numbers are cleared, the critical zone timer restarts at 8, and the first
        /// supply is due at 2 seconds of action time.
        /// </summary>
        private void ResetArenaAction()
        {
            ResetArenaHazard();
            ResetSpecialArenaSupply();
            arenaCriticalZoneActive = false;
            arenaCriticalZoneRemaining = 8f;
            attackerDash.Reset();
            defenderDash.Reset();
            attackerShieldRemaining = defenderShieldRemaining = 0f;
            attackerArenaAi.Reset();
            defenderArenaAi.Reset();
            localArenaDashSequence = remoteArenaDashSequence = 0;
            remoteArenaDashPending = false;
            arenaActionTime = arenaSupplyExpiresAt = 0f;
            nextArenaSupplyAt = 2f;
            arenaSupplyCount = arenaSupplyKind = arenaSupplyVariant = 0;
            arenaSupplyPosition = Vector2.zero;
            ResetArenaSupplyClaim();
            // Loads every supply texture now so the first draw during play does not trigger
            // Resources.Load.
            for (int index = 0; index < arenaSupplyTextures.Length; index++) GetArenaSupplyTexture(index);
        }

        /// <summary>
        /// Lazily caches each texture. If the load returns null, the slot stays null and a later
        /// call tries again; DrawArenaAction then draws the fallback shape.
        /// </summary>
        private Texture2D GetArenaSupplyTexture(int index)
        {
            if (arenaSupplyTextures[index] == null)
            {
                arenaSupplyTextures[index] = Resources.Load<Texture2D>(ArenaSupplyTexturePaths[index]);
            }
            return arenaSupplyTextures[index];
        }

        /// <summary>
        /// Draws a supply icon from tinted white rectangles: a matte body, an inner glass panel at
        /// 65% of the colour, a full-colour top band and a matte centre stripe. The last argument
        /// of each call is the corner radius.
        /// </summary>
        private static void DrawArenaSupplyFallback(Rect rect, Color color, float alpha = 1f)
        {
            Color matte = new Color(0.08f, 0.1f, 0.12f, alpha);
            Color glass = new Color(color.r * 0.65f, color.g * 0.65f, color.b * 0.65f, alpha);
            GUI.DrawTexture(new Rect(rect.x + 7f, rect.y + 13f, rect.width - 14f, rect.height - 20f),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, matte, 0f, 5f);
            GUI.DrawTexture(new Rect(rect.x + 11f, rect.y + 17f, rect.width - 22f, rect.height - 28f),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, glass, 0f, 3f);
            GUI.DrawTexture(new Rect(rect.x + 6f, rect.y + 11f, rect.width - 12f, 10f),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(color.r, color.g, color.b, alpha), 0f, 3f);
            GUI.DrawTexture(new Rect(rect.center.x - 4f, rect.y + 13f, 8f, rect.height - 20f),
                Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, matte, 0f, 1f);
        }

        /// <summary>
        /// Two clocks are used. delta drives action time and dash cooldowns, while shieldDelta
        /// drives supplies, the critical zone and shields. All timers stop at zero.
        /// </summary>
        private void TickArenaAction(float delta, float shieldDelta)
        {
            arenaActionTime += delta;
            TickSpecialArenaSupply(shieldDelta);
            TickArenaCriticalZone(shieldDelta);
            attackerShieldRemaining = Mathf.Max(0f, attackerShieldRemaining - shieldDelta);
            defenderShieldRemaining = Mathf.Max(0f, defenderShieldRemaining - shieldDelta);
            attackerDash.Cooldown = Mathf.Max(0f, attackerDash.Cooldown - delta);
            defenderDash.Cooldown = Mathf.Max(0f, defenderDash.Cooldown - delta);
            // A frozen or teleporting fighter loses any dash in progress at once.
            if (model.IsNyxFrozen(arenaAttacker) || attackerLyraGate.TeleportPending) attackerDash.Remaining = 0f;
            if (model.IsNyxFrozen(arenaDefender) || defenderLyraGate.TeleportPending) defenderDash.Remaining = 0f;
        }

        private static bool KeyboardDash(Player player, Keyboard keyboard)
        {
            // P1 dashes with left Shift and the other player with right Shift. wasPressedThisFrame
            // gives one dash per key press, not one per frame held.
            return keyboard != null && (player == Player.P1 ? keyboard.leftShiftKey.wasPressedThisFrame : keyboard.rightShiftKey.wasPressedThisFrame);
        }

        private void TryArenaDash(bool attacker, Vector2 movement)
        {
            ArenaDashState state = attacker ? attackerDash : defenderDash;
            UnitState actor = attacker ? arenaAttacker : arenaDefender;
            if (state.Cooldown > 0f || model.IsNyxFrozen(actor) || (attacker ? attackerLyraGate : defenderLyraGate).TeleportPending) return;
            // A squared length of 0.01 is a length of 0.1. Weak or no input falls back to the last
            // direction moved, and with neither the method returns without starting a cooldown.
            Vector2 direction = movement.sqrMagnitude > 0.01f ? movement : state.LastMovement;
            if (direction.sqrMagnitude < 0.01f) return;
            state.Direction = direction.normalized;
            state.Remaining = ArenaDashDuration;
            state.Cooldown = ArenaDashCooldown;
        }

        /// <summary>
        /// Moves a fighter for one frame and records the last input direction for later dashes.
        /// Without an active dash this is plain movement.
        /// </summary>
        private Vector2 MoveArenaFighter(bool attacker, Vector2 movement, float distance, float delta)
        {
            Vector2 current = attacker ? attackerPosition : defenderPosition;
            ArenaDashState state = attacker ? attackerDash : defenderDash;
            if (movement.sqrMagnitude > 0.01f) state.LastMovement = movement.normalized;
            if (state.Remaining <= 0f) return MoveArenaUnit(current, movement, distance);
            // Splits the frame between dash and walking. The dash covers ArenaDashDistance over
            // ArenaDashDuration, and only for the time it has left.
            float dashDelta = Mathf.Min(delta, state.Remaining);
            float dashDistance = ArenaDashDistance * dashDelta / ArenaDashDuration;
            // The dash moves in steps of at most 8 units; a 20-unit dash frame becomes 3 steps of
            // about 6.67.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dashDistance / 8f));
            for (int step = 0; step < steps; step++) current = MoveArenaUnit(current, state.Direction, dashDistance / steps);
            state.Remaining = Mathf.Max(0f, state.Remaining - delta);
            // Walking fills the rest of the frame. With delta 0.02 and 0.005 of dash left, the
            // fighter dashes for 0.005 and then walks 75% of distance.
            if (delta > dashDelta) current = MoveArenaUnit(current, movement, distance * (delta - dashDelta) / delta);
            return current;
        }

        /// <summary>
        /// Frozen or teleporting fighters cannot collect. Kinds 1 and 3 and above are always
        /// collectible, kind 2 only below full HP, and kind 0 never.
        /// </summary>
        private bool CanCollectArenaSupply(bool attacker)
        {
            UnitState actor = attacker ? arenaAttacker : arenaDefender;
            if (model.IsNyxFrozen(actor) || (attacker ? attackerLyraGate : defenderLyraGate).TeleportPending) return false;
            if (arenaSupplyKind == 1 || arenaSupplyKind >= 3) return true;
            return arenaSupplyKind == 2 && (attacker ? attackerHp : defenderHp) < UnitRules.For(actor).Hp;
        }

        /// <summary>
        /// True while an ammo drop (kind 1) has not expired, or a special drop (kind 4 or above) is
        /// still arriving or alive, and at least one fighter could collect it.
        /// </summary>
        private bool HasCollectibleArenaAmmo()
        {
            return ((arenaSupplyKind == 1 && arenaActionTime < arenaSupplyExpiresAt) ||
                    (arenaSupplyKind >= 4 && (arenaSupplyArrival > 0f || arenaSpecialSupplyLife > 0f))) &&
                (CanCollectArenaSupply(true) || CanCollectArenaSupply(false));
        }

        /// <summary>
        /// Runs only on the host or offline, since a client-only peer gets supply state from
        /// ApplyArenaAction. Each call expires the current drop, may spawn a new one, then advances
        /// the fighters' claim timers and awards the drop.
        /// </summary>
        private void UpdateArenaSupply(float delta)
        {
            if (onlineManager?.IsClientOnly == true) return; // Der Host ist autoritativ.
            // Special kinds end when both arrival and life have run out. Other kinds end at
            // arenaSupplyExpiresAt.
            if (arenaSupplyKind >= 4 ? arenaSupplyArrival <= 0f && arenaSpecialSupplyLife <= 0f :
                    (arenaSupplyKind != 0 && arenaActionTime >= arenaSupplyExpiresAt))
            {
                arenaSupplyKind = 0; ResetArenaSupplyClaim();
            }
            // At most four drops spawn per round, one at a time, once nextArenaSupplyAt is
            // reached.
            if (arenaSupplyKind == 0 && arenaSupplyCount < 4 && arenaActionTime >= nextArenaSupplyAt)
            {
                for (int attempt = 0; attempt < 12; attempt++)
                {
                    // Tries up to 12 random points. A point is rejected if its 90x90 area touches
                    // an obstacle or either fighter has no clear path to it.
                    Vector2 candidate = new Vector2(Random.Range(90f, 810f), Random.Range(80f, 385f));
                    Rect supplyRect = new Rect(candidate.x - 45f, candidate.y - 45f, 90f, 90f);
                    bool blocked = false;
                    foreach (var wall in obstacles) if (supplyRect.Overlaps(wall.Rect)) { blocked = true; break; }
                    if (blocked || !CanReachArenaSupply(attackerPosition, candidate) || !CanReachArenaSupply(defenderPosition, candidate)) continue;
                    arenaSupplyPosition = candidate;
                    // The first drop is ammo (kind 1) or special kind 5, each with even chance.
                    // Later ones come from Random.Range(1, 6), whose integer upper bound is
                    // exclusive, so kinds 1 to 5.
                    arenaSupplyKind = arenaSupplyCount == 0 ? (Random.value < 0.5f ? 1 : 5) : Random.Range(1, 6);
                    arenaSupplyVariant = Random.Range(0, 2);
                    arenaSupplyCount++;
                    arenaSupplyArrival = arenaSupplyKind >= 4 ? SpecialSupplyArrivalDuration : 0f;
                    arenaSpecialSupplyLife = arenaSupplyKind >= 4 ? 5f : 0f;
                    // A drop lives 7 seconds. The next one may come 9 seconds after this spawn.
                    arenaSupplyExpiresAt = arenaActionTime + 7f; nextArenaSupplyAt = arenaActionTime + 9f;
                    ResetArenaSupplyClaim();
                    break;
                }
                // If all 12 tries failed, spawning is tried again one second later.
                if (arenaSupplyKind == 0) nextArenaSupplyAt = arenaActionTime + 1f;
            }
            if (arenaSupplyKind == 0) return;

            // A fighter overlaps the drop when its 48x48 box, whose top-left is its position,
            // touches the 36x36 square around the drop.
            Rect rect = new Rect(arenaSupplyPosition.x - 18f, arenaSupplyPosition.y - 18f, 36f, 36f);
            bool attackerInside = CanCollectArenaSupply(true) && rect.Overlaps(new Rect(attackerPosition, new Vector2(48f, 48f)));
            bool defenderInside = CanCollectArenaSupply(false) && rect.Overlaps(new Rect(defenderPosition, new Vector2(48f, 48f)));
            // A claim timer grows only while its fighter stays inside and may collect, and drops
            // to zero when it leaves.
            attackerSupplyClaim = attackerInside ? attackerSupplyClaim + delta : 0f;
            defenderSupplyClaim = defenderInside ? defenderSupplyClaim + delta : 0f;
            // Timers may fill while a special drop is still arriving, but nothing is awarded until
            // it lands.
            if (arenaSupplyArrival > 0f) return;
            if (!attackerInside && !defenderInside) return;
            if (Mathf.Max(attackerSupplyClaim, defenderSupplyClaim) < ArenaSupplyClaimDuration) return;
            // Simultaneous full claims stay neutral until one of them exits.
            if (attackerInside && defenderInside && Mathf.Abs(attackerSupplyClaim - defenderSupplyClaim) < 0.01f) return;
            // The longer claim wins. With the attacker at 0.9 and the defender at 0.5, both
            // inside, the attacker takes it. A lone fighter inside wins by default.
            bool attackerClaimed = attackerInside && (!defenderInside || attackerSupplyClaim > defenderSupplyClaim);
            if (arenaSupplyKind >= 4)
            {
                CollectSpecialArenaSupply(attackerClaimed);
                ResetArenaSupplyClaim();
                return;
            }
            if (arenaSupplyKind == 1)
            {
                // Ammo adds 5 shots. A shield sets the full duration instead of adding to the
                // rest, and health adds 2 HP up to the unit's maximum.
                if (attackerClaimed) attackerShots += 5; else defenderShots += 5;
            }
            else if (arenaSupplyKind == 3)
            {
                if (attackerClaimed) attackerShieldRemaining = ArenaShieldDuration; else defenderShieldRemaining = ArenaShieldDuration;
            }
            else
            {
                if (attackerClaimed) attackerHp = Mathf.Min(UnitRules.For(arenaAttacker).Hp, attackerHp + 2f);
                else defenderHp = Mathf.Min(UnitRules.For(arenaDefender).Hp, defenderHp + 2f);
            }
            arenaSupplyKind = 0;
            ResetArenaSupplyClaim();
            PlayUi();
        }

        private void ResetArenaSupplyClaim()
        {
            attackerSupplyClaim = defenderSupplyClaim = 0f;
        }

        /// <summary>
        /// Tests two L-shaped paths, horizontal then vertical or vertical then horizontal, from the
        /// fighter's top-left to supply - 24. At that point its 48 box is centred on the drop. One
        /// clear path is enough, because &amp;&amp; binds tighter than ||.
        /// </summary>
        private bool CanReachArenaSupply(Vector2 position, Vector2 supply)
        {
            Vector2 start = supply - Vector2.one * 24f;
            Vector2 cornerA = new Vector2(start.x, position.y);
            Vector2 cornerB = new Vector2(position.x, start.y);
            return IsClearArenaSupplySegment(position, cornerA) && IsClearArenaSupplySegment(cornerA, start) ||
                IsClearArenaSupplySegment(position, cornerB) && IsClearArenaSupplySegment(cornerB, start);
        }

        private bool IsClearArenaSupplySegment(Vector2 from, Vector2 to)
        {
            // Adding 48 to the max corner sweeps the whole fighter box along the segment, not just
            // its corner.
            Rect segment = Rect.MinMaxRect(Mathf.Min(from.x, to.x), Mathf.Min(from.y, to.y),
                Mathf.Max(from.x, to.x) + 48f, Mathf.Max(from.y, to.y) + 48f);
            foreach (var obstacle in obstacles) if (segment.Overlaps(obstacle.Rect)) return false;
            return true;
        }

        /// <summary>
        /// For each obstacle, picks the spot beside it on the side away from the enemy, level with
        /// the obstacle's centre. The nearest spot that fits wins; with none, the fighter's own
        /// position is returned.
        /// </summary>
        private Vector2 ArenaAiCoverTarget(Vector2 own, Vector2 enemy)
        {
            Vector2 best = own;
            float bestDistance = float.PositiveInfinity;
            foreach (var obstacle in obstacles)
            {
                // An enemy left of centre gives xMax + 6. Otherwise xMin - 54 leaves the 48-wide
                // box 6 px clear of the left face. y is clamped to 25..392.
                Vector2 target = new Vector2(enemy.x < obstacle.Rect.center.x ? obstacle.Rect.xMax + 6f : obstacle.Rect.xMin - 54f,
                    Mathf.Clamp(obstacle.Rect.center.y - 24f, 25f, 392f));
                if (target.x < 10f || target.x > 842f) continue;
                Rect rect = new Rect(target, Vector2.one * 48f);
                bool blocked = false;
                foreach (var wall in obstacles) if (rect.Overlaps(wall.Rect)) { blocked = true; break; }
                if (blocked) continue;
                float distance = (target - own).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = target; }
            }
            return best;
        }

        /// <summary>
        /// Packs the synced action state for the network. The supply expiry travels as time left,
        /// not as an absolute time, because arenaActionTime is local to each peer; it is never
        /// negative.
        /// </summary>
        private ArenaActionSnapshot CaptureArenaAction()
        {
            return new ArenaActionSnapshot {
                AttackerCooldown = attackerDash.Cooldown, DefenderCooldown = defenderDash.Cooldown,
                AttackerDash = attackerDash.Remaining, DefenderDash = defenderDash.Remaining,
                AttackerShield = attackerShieldRemaining, DefenderShield = defenderShieldRemaining,
                AttackerDirection = attackerDash.Direction, DefenderDirection = defenderDash.Direction,
                SupplyKind = arenaSupplyKind, SupplyVariant = arenaSupplyVariant, SupplyPosition = arenaSupplyPosition,
                SupplyRemaining = Mathf.Max(0f, arenaSupplyExpiresAt - arenaActionTime), SupplyArrival = arenaSupplyArrival,
                SpecialSupplyLife = arenaSpecialSupplyLife,
                AttackerSupplyClaim = attackerSupplyClaim, DefenderSupplyClaim = defenderSupplyClaim,
                SupplyResult = arenaSupplyResult, SupplyResultPosition = arenaSupplyResultPosition,
                SupplyResultRemaining = arenaSupplyResultRemaining, HazardPhase = arenaHazardPhase,
                HazardArea = arenaHazardArea, HazardRemaining = arenaHazardRemaining,
                HazardImpactRemaining = arenaHazardImpactRemaining,
                CriticalZoneActive = arenaCriticalZoneActive, CriticalZoneRemaining = arenaCriticalZoneRemaining
            };
        }

        /// <summary>
        /// Overwrites local action state from a received snapshot and ignores null. Positions,
        /// supply count and the next spawn time are not touched here.
        /// </summary>
        private void ApplyArenaAction(ArenaActionSnapshot state)
        {
            if (state == null) return;
            arenaCriticalZoneActive = state.CriticalZoneActive; arenaCriticalZoneRemaining = state.CriticalZoneRemaining;
            arenaSupplyArrival = state.SupplyArrival;
            arenaSpecialSupplyLife = state.SpecialSupplyLife;
            arenaSupplyResult = state.SupplyResult;
            arenaSupplyResultPosition = state.SupplyResultPosition;
            arenaSupplyResultRemaining = state.SupplyResultRemaining;
            arenaHazardPhase = state.HazardPhase; arenaHazardArea = state.HazardArea;
            arenaHazardRemaining = state.HazardRemaining; arenaHazardImpactRemaining = state.HazardImpactRemaining;
            attackerDash.Cooldown = state.AttackerCooldown; defenderDash.Cooldown = state.DefenderCooldown;
            attackerDash.Remaining = state.AttackerDash; defenderDash.Remaining = state.DefenderDash;
            // Shields are clamped to 0..ArenaShieldDuration and claim timers to zero or more, so
            // out-of-range values cannot give long shields or negative claims.
            attackerShieldRemaining = Mathf.Clamp(state.AttackerShield, 0f, ArenaShieldDuration);
            defenderShieldRemaining = Mathf.Clamp(state.DefenderShield, 0f, ArenaShieldDuration);
            attackerDash.Direction = state.AttackerDirection; defenderDash.Direction = state.DefenderDirection;
            arenaSupplyKind = state.SupplyKind; arenaSupplyVariant = state.SupplyVariant; arenaSupplyPosition = state.SupplyPosition;
            // Turns the time left back into an absolute expiry on this peer's own clock.
            arenaSupplyExpiresAt = arenaActionTime + state.SupplyRemaining;
            attackerSupplyClaim = Mathf.Max(0f, state.AttackerSupplyClaim); defenderSupplyClaim = Mathf.Max(0f, state.DefenderSupplyClaim);
        }

        private void DrawArenaAction(Rect field)
        {
            // Only kinds 1 to 3 are drawn here. DrawSpecialArenaSupply draws the special kinds.
            if (arenaSupplyKind > 0 && arenaSupplyKind <= 3)
            {
                Color supplyColor = arenaSupplyKind == 1 ? Orange : Cyan;
                Vector2 centre = field.position + arenaSupplyPosition;
                Rect pickup = new Rect(centre.x - 35f, centre.y - 35f, 70f, 70f);
                GUI.DrawTexture(new Rect(centre.x - 29f, centre.y + 15f, 58f, 18f), Texture2D.whiteTexture, ScaleMode.StretchToFill,
                    true, 0f, new Color(supplyColor.r, supplyColor.g, supplyColor.b, 0.35f), 0f, 9f);
                // Texture slots: shield uses 4, ammo uses 0 or 1 and health 2 or 3 depending on
                // the variant, which is clamped to 0..1.
                int supplyTextureIndex = arenaSupplyKind == 3 ? 4 : (arenaSupplyKind == 1 ? 0 : 2) + Mathf.Clamp(arenaSupplyVariant, 0, 1);
                Texture2D icon = GetArenaSupplyTexture(supplyTextureIndex);
                if (icon != null) GUI.DrawTexture(pickup, icon, ScaleMode.ScaleToFit, true);
                else DrawArenaSupplyFallback(pickup, supplyColor);
                string label = arenaSupplyKind == 3 ? Localization.T("SCHILD 4s", "SHIELD 4s") :
                    (arenaSupplyKind == 1 ? Localization.T("+5 SCHUSS", "+5 SHOTS") : "+2 HP");
                GUI.Label(new Rect(centre.x - 65f, centre.y - 55f, 130f, 25f), label, smallStyle);
                // The bar shrinks from 44 px to 0 over the 7-second lifetime set at spawn.
                float supplyRemaining = Mathf.Clamp01((arenaSupplyExpiresAt - arenaActionTime) / 7f);
                GUI.DrawTexture(new Rect(centre.x - 22f, centre.y + 36f, 44f * supplyRemaining, 3f),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, supplyColor, 0f, 0f);
                DrawArenaSupplyClaim(centre, 43f);
            }
            DrawSpecialArenaSupply(field);
            DrawArenaDashTrail(field, true); DrawArenaDashTrail(field, false);
            DrawArenaShield(field, true); DrawArenaShield(field, false);
        }

        /// <summary>
        /// Draws two claim bars below the drop, the attacker's on top and the defender's 5 px under
        /// it, each filling as its timer nears ArenaSupplyClaimDuration. Colour follows the owner:
        /// cyan for P1, orange otherwise.
        /// </summary>
        private void DrawArenaSupplyClaim(Vector2 centre, float yOffset)
        {
            Color attackerColor = arenaAttacker.Owner == Player.P1 ? Cyan : Orange;
            Color defenderColor = arenaDefender.Owner == Player.P1 ? Cyan : Orange;
            float attackerProgress = Mathf.Clamp01(attackerSupplyClaim / ArenaSupplyClaimDuration);
            float defenderProgress = Mathf.Clamp01(defenderSupplyClaim / ArenaSupplyClaimDuration);
            GUI.DrawTexture(new Rect(centre.x - 30f, centre.y + yOffset, 60f, 3f), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0f, new Color(0.05f, 0.08f, 0.1f, 0.85f), 0f, 0f);
            GUI.DrawTexture(new Rect(centre.x - 30f, centre.y + yOffset, 60f * attackerProgress, 3f), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0f, attackerColor, 0f, 0f);
            GUI.DrawTexture(new Rect(centre.x - 30f, centre.y + yOffset + 5f, 60f, 3f), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0f, new Color(0.05f, 0.08f, 0.1f, 0.85f), 0f, 0f);
            GUI.DrawTexture(new Rect(centre.x - 30f, centre.y + yOffset + 5f, 60f * defenderProgress, 3f), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0f, defenderColor, 0f, 0f);
        }

        private void DrawArenaShield(Rect field, bool attacker)
        {
            float remaining = attacker ? attackerShieldRemaining : defenderShieldRemaining;
            // The shield is hidden while a teleport is pending.
            if (remaining <= 0f || (attacker ? attackerLyraGate : defenderLyraGate).TeleportPending) return;
            Vector2 p = field.position + (attacker ? attackerPosition : defenderPosition);
            // A 68 px circle, radius 34, offset by -10 so it centres on the 48 px fighter box.
            GUI.DrawTexture(new Rect(p.x - 10f, p.y - 10f, 68f, 68f), Texture2D.whiteTexture, ScaleMode.StretchToFill,
                true, 0f, new Color(0.1f, 0.7f, 1f, 0.3f), 0f, 34f);
            GUI.Label(new Rect(p.x - 46f, p.y - 35f, 140f, 25f), Localization.T($"SCHILD {remaining:0.0}s", $"SHIELD {remaining:0.0}s"), smallStyle);
        }
    }
}
