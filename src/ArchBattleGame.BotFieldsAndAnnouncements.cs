/*
 * Runs the bot administration screen's text editing and bot list, the server announcement feed
 * with its maintenance blocking and popup, and the opening and closing of the bug report popup.
 * Typed characters from OnBotAdministrationTextInput and per-frame key polling in
 * UpdateBotAdministrationKeyboard both write through SetBotAdministrationField and share the
 * cursor and select-all state that BotAdministrationTextDisplay renders. Feeds fetched by
 * RefreshAnnouncementsAsync go through ApplyAnnouncementFeed, which updates the blocking state,
 * rebuilds the pending queue and shows the next popup; ConfirmAndCloseAnnouncement then moves the
 * queue on. The announcementBusy flag keeps a refresh and a confirmation from running at the same
 * time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using Unity.Services.CloudSave;
using Unity.Services.Leaderboards;
using UnityEngine.Networking;

namespace ArchBattle
{
public sealed partial class ArchBattleGame
{
    // Continues the administration text field's single editing path while it is focused.
    private void SetBotAdministrationField(BotAdministrationField field, string value)
    {
        // Storing an empty string instead of null lets the editing code call Length, Insert and
        // Remove on any field value without checks.
        if (value == null) value = string.Empty;
        // Each enum value maps to one backing string; None and any value not listed here store
        // nothing.
        switch (field)
        {
            case BotAdministrationField.BotCount: botAdminCount = value; break;
            case BotAdministrationField.MatchesPerInterval: botAdminMatches = value; break;
            case BotAdministrationField.MinSkill: botAdminMinSkill = value; break;
            case BotAdministrationField.MaxSkill: botAdminMaxSkill = value; break;
            case BotAdministrationField.SkillDistribution: botAdminSkillDistribution = value; break;
            case BotAdministrationField.HelionWeight: botAdminHelionWeight = value; break;
            case BotAdministrationField.DominionWeight: botAdminDominionWeight = value; break;
            case BotAdministrationField.RatingCeiling: botAdminRatingCeiling = value; break;
            case BotAdministrationField.Search:
                botAdministrationSearch = value;
                // A new search can shrink the filtered list, so the scroll position goes back to
                // the top rather than pointing past the new end.
                botAdministrationScroll.y = 0f;
                break;
            case BotAdministrationField.Rename: botAdministrationRenameDraft = value; break;
        }
    }

    /// <summary>
    /// Handles character events for the focused field by inserting the character at the cursor and
    /// moving the cursor past it.
    /// </summary>
    private void OnBotAdministrationTextInput(char character)
    {
        // Control characters such as backspace or enter are left to
        // UpdateBotAdministrationKeyboard, which polls those keys itself.
        if (botAdministrationField == BotAdministrationField.None || char.IsControl(character)) return;
        var keyboard = Keyboard.current;
        // While Ctrl is held, letters belong to shortcuts such as Ctrl+A and Ctrl+V and must not
        // also be typed into the field.
        if (keyboard != null && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)) return;
        // A new selection replaces all text on the first typed character.
        string current = botAdministrationSelectAll ? string.Empty : GetBotAdministrationField(botAdministrationField);
        // Fields hold at most 40 characters, so a full field drops further typing; under
        // select-all the text counts as empty, so typing always replaces it.
        if (current.Length >= 40) return;
        // Replacing a selection starts the new text at position 0.
        if (botAdministrationSelectAll) botAdministrationTextCursor = 0;
        botAdministrationSelectAll = false;
        botAdministrationTextCursor = Mathf.Clamp(botAdministrationTextCursor, 0, current.Length);
        // The post-increment moves the cursor after the new character: "abc" with the cursor at 1
        // and 'x' typed becomes "axbc" with the cursor at 2.
        SetBotAdministrationField(
            botAdministrationField,
            current.Insert(botAdministrationTextCursor++, character.ToString()));
    }

    /// <summary>
    /// Called every frame: touch keyboard text is synced first, then Ctrl shortcuts, then editing,
    /// caret and focus keys on the physical keyboard.
    /// </summary>
    private void UpdateBotAdministrationKeyboard()
    {
        if (botAdministrationTouchKeyboard != null &&
            botAdministrationField != BotAdministrationField.None)
        {
            // The touch keyboard's text replaces the whole field each frame, cut to 40 characters,
            // with the cursor at the end and no selection.
            string keyboardText = botAdministrationTouchKeyboard.text ?? string.Empty;
            if (keyboardText.Length > 40)
                keyboardText = keyboardText.Substring(0, 40);
            SetBotAdministrationField(botAdministrationField, keyboardText);
            botAdministrationTextCursor = keyboardText.Length;
            botAdministrationSelectAll = false;
            // Once the touch keyboard is no longer visible, the field loses focus.
            if (botAdministrationTouchKeyboard.status != TouchScreenKeyboard.Status.Visible)
                BlurBotAdministrationField();
        }

        var keyboard = Keyboard.current;
        if (keyboard == null || botAdministrationField == BotAdministrationField.None) return;
        // Read after the touch sync, so the key handling below works on the current value.
        string current = GetBotAdministrationField(botAdministrationField);
        botAdministrationTextCursor =
            Mathf.Clamp(botAdministrationTextCursor, 0, current.Length);
        bool modifier = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
        // Ctrl+A selects everything and ends this frame's handling, so no other key pressed in the
        // same frame applies.
        if (modifier && keyboard.aKey.wasPressedThisFrame)
        {
            botAdministrationSelectAll = true;
            botAdministrationTextCursor = current.Length;
            return;
        }
        if (modifier && keyboard.vKey.wasPressedThisFrame)
        {
            // Clipboard text is cut to 40 characters, then cut again to the space left in the
            // field.
            string paste = GUIUtility.systemCopyBuffer ?? string.Empty;
            if (paste.Length > 40)
                paste = paste.Substring(0, 40);
            if (botAdministrationSelectAll)
            {
                current = string.Empty;
                botAdministrationTextCursor = 0;
            }
            else botAdministrationTextCursor =
                Mathf.Clamp(botAdministrationTextCursor, 0, current.Length);
            // With 35 characters present and a 10-character paste, availableLength is 5 and only
            // the first 5 pasted characters go in; under select-all the field counts as empty and
            // up to 40 fit.
            int availableLength = 40 - current.Length;
            if (paste.Length > availableLength)
                paste = paste.Substring(0, Mathf.Max(0, availableLength));
            SetBotAdministrationField(
                botAdministrationField,
                current.Insert(botAdministrationTextCursor, paste));
            // The cursor moves past the pasted text so the next typing continues after it.
            botAdministrationTextCursor += paste.Length;
            botAdministrationSelectAll = false;
            return;
        }
        // Unlike the shortcuts, the keys below have no early return, so several pressed in the
        // same frame all apply in the order written.
        if (keyboard.backspaceKey.wasPressedThisFrame)
        {
            // A selection is cleared as a whole; without one, the character before the cursor
            // goes, and at position 0 the text stays the same.
            if (botAdministrationSelectAll)
            {
                current = string.Empty;
                botAdministrationTextCursor = 0;
            }
            else if (botAdministrationTextCursor > 0)
            {
                current = current.Remove(botAdministrationTextCursor - 1, 1);
                botAdministrationTextCursor--;
            }
            SetBotAdministrationField(botAdministrationField, current);
            botAdministrationSelectAll = false;
        }
        // Delete removes the character at the cursor and leaves the cursor where it is; at the end
        // of the text nothing is removed.
        if (keyboard.deleteKey.wasPressedThisFrame)
        {
            if (botAdministrationSelectAll)
            {
                current = string.Empty;
                botAdministrationTextCursor = 0;
            }
            else if (botAdministrationTextCursor < current.Length)
                current = current.Remove(botAdministrationTextCursor, 1);
            SetBotAdministrationField(botAdministrationField, current);
            botAdministrationSelectAll = false;
        }
        if (keyboard.leftArrowKey.wasPressedThisFrame)
        {
            // With a selection, Left moves to the start and Right to the end; otherwise each moves
            // one character within 0 and the text length.
            botAdministrationTextCursor =
                botAdministrationSelectAll ? 0 : Mathf.Max(0, botAdministrationTextCursor - 1);
            botAdministrationSelectAll = false;
        }
        if (keyboard.rightArrowKey.wasPressedThisFrame)
        {
            botAdministrationTextCursor = botAdministrationSelectAll
                ? current.Length : Mathf.Min(current.Length, botAdministrationTextCursor + 1);
            botAdministrationSelectAll = false;
        }
        if (keyboard.homeKey.wasPressedThisFrame)
        {
            botAdministrationTextCursor = 0;
            botAdministrationSelectAll = false;
        }
        if (keyboard.endKey.wasPressedThisFrame)
        {
            botAdministrationTextCursor = current.Length;
            botAdministrationSelectAll = false;
        }
        // Enter, numpad Enter and Tab all end editing; Tab does not move focus to another field.
        if (keyboard.enterKey.wasPressedThisFrame ||
            keyboard.numpadEnterKey.wasPressedThisFrame ||
            keyboard.tabKey.wasPressedThisFrame)
        {
            BlurBotAdministrationField();
        }
    }

    /// <summary>
    /// The IMGUI text field only shows the decorated display string; its return value is not used,
    /// so edits come only from the keyboard handlers above.
    /// </summary>
    private void DrawBotAdministrationField(
        string label, BotAdministrationField field, string value, float y)
    {
        GUI.Label(new Rect(70f, y, 210f, 28f), label, smallStyle);
        GUI.TextField(new Rect(280f, y, 330f, 28f),
            BotAdministrationTextDisplay(field, value), 42);
    }

    private string BotAdministrationTextDisplay(
        BotAdministrationField field, string value)
    {
        string display = value ?? string.Empty;
        // Only the focused field is decorated: a selection shows as brackets, otherwise a caret is
        // inserted at the cursor.
        if (botAdministrationField == field)
        {
            int cursor = Mathf.Clamp(botAdministrationTextCursor, 0, display.Length);
            // The caret blinks on unscaled time: "|" for the first 0.55 of each second, a space
            // otherwise, so "abc" with the cursor at 1 shows "a|bc" or "a bc".
            display = botAdministrationSelectAll
                ? "[" + display + "]"
                : display.Insert(cursor, Time.unscaledTime % 1f < 0.55f ? "|" : " ");
        }
        return display;
    }

    /// <summary>
    /// Draws only the rows inside the list viewport, with a scrollbar when the list is taller than
    /// the viewport.
    /// </summary>
    private void DrawBotAdministrationList()
    {
        var bots = VisibleBotAdministrationEntries();
        const float rowHeight = 30f;
        var viewport = BotAdministrationListRect;
        float totalHeight = bots.Count * rowHeight;
        // The scroll range is the list height minus the viewport height plus a 4-unit margin, and
        // zero when the list fits.
        float maxScroll = Mathf.Max(0f, totalHeight - viewport.height + 4f);
        botAdministrationScroll.y = Mathf.Clamp(botAdministrationScroll.y, 0f, maxScroll);

        GUI.BeginGroup(viewport);
        bool previousEnabled = GUI.enabled;
        // Row controls are greyed out while an admin request is running, and the earlier enabled
        // state is restored afterwards.
        GUI.enabled = previousEnabled && !botAdministrationBusy;
        // At most six rows are drawn, starting at the first row the scroll position has not fully
        // passed: at scroll 95, first is 3, rows 3 to 8 are drawn, and row 3 sits at y -5, partly
        // cut off by the group.
        int first = Mathf.Max(0, Mathf.FloorToInt(botAdministrationScroll.y / rowHeight));
        int last = Mathf.Min(bots.Count, first + 6);
        for (int index = first; index < last; index++)
        {
            var bot = bots[index];
            float y = index * rowHeight - botAdministrationScroll.y;
            GUI.Button(new Rect(4f, y, 235f, 28f), bot.DisplayName, smallStyle);
            GUI.Label(new Rect(240f, y, 100f, 28f), bot.Alliance, smallStyle);
            GUI.Label(new Rect(345f, y, 52f, 28f), bot.Skill.ToString(CultureInfo.InvariantCulture), smallStyle);
            GUI.Label(new Rect(405f, y, 70f, 28f), bot.Activity.ToString(CultureInfo.InvariantCulture), smallStyle);
            GUI.Label(new Rect(485f, y, 80f, 28f), bot.Rating.ToString(CultureInfo.InvariantCulture), smallStyle);
            GUI.Label(new Rect(575f, y, 75f, 28f), $"{bot.Wins}/{bot.Losses}", smallStyle);
            GUI.Label(new Rect(665f, y, 70f, 28f), bot.Matches.ToString(CultureInfo.InvariantCulture), smallStyle);
            GUI.Button(new Rect(755f, y, 180f, 27f),
                Localization.T(bot.Active ? "AKTIV" : "INAKTIV", bot.Active ? "ACTIVE" : "INACTIVE"));
        }
        GUI.enabled = previousEnabled;

        if (maxScroll > 0f)
        {
            var track = new Rect(viewport.width - 9f, 2f, 6f, viewport.height - 4f);
            // The thumb is proportional to the visible fraction of the list, but never smaller
            // than 22 units.
            float thumbHeight = Mathf.Max(22f, track.height * viewport.height / totalHeight);
            // The thumb moves through the track space not covered by itself, in proportion to
            // scroll over maxScroll: it is at the top at scroll 0 and at the bottom at maxScroll.
            float thumbY = track.y + (track.height - thumbHeight) * botAdministrationScroll.y / maxScroll;
            DrawSolidRect(track, new Color32(20, 55, 72, 220));
            DrawSolidRect(new Rect(track.x, thumbY, track.width, thumbHeight), Cyan);
        }
        GUI.EndGroup();
    }

    /// <summary>
    /// Without a search term, the data's own list is returned, not a copy; with one, a new list
    /// holds the bots whose names contain the trimmed term, ignoring case under the current
    /// culture.
    /// </summary>
    private List<BotAdministrationEntry> VisibleBotAdministrationEntries()
    {
        var bots = botAdministrationData?.Bots;
        // Before any bot data is loaded, an empty list lets the drawing code run with zero rows.
        if (bots == null) return new List<BotAdministrationEntry>();
        string search = botAdministrationSearch?.Trim() ?? string.Empty;
        return search.Length == 0
            ? bots
            : bots.Where(bot => (bot.DisplayName ?? string.Empty)
                    .IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .ToList();
    }

    /// <summary>
    /// Draws a dimming overlay over the whole design area, then the rename window with its draft,
    /// message and buttons, which are greyed out while busy.
    /// </summary>
    private void DrawBotRenamePopup()
    {
        DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.72f));
        DrawSignalWindowFrame(BotRenamePanelRect, new Color32(3, 18, 30, 255));
        GUI.Label(new Rect(390f, 238f, 500f, 48f),
            Localization.T("BOT UMBENENNEN", "RENAME BOT"), popupTitleStyle);
        GUI.TextField(BotRenameInputRect,
            BotAdministrationTextDisplay(BotAdministrationField.Rename, botAdministrationRenameDraft),
            34);
        GUI.Label(new Rect(405f, 350f, 470f, 28f), botAdministrationRenameMessage, smallStyle);
        bool previousEnabled = GUI.enabled;
        GUI.enabled = previousEnabled && !botAdministrationBusy;
        GUI.Button(BotRenameSaveRect, Localization.T("SPEICHERN", "SAVE"), buttonStyle);
        GUI.Button(BotRenameCancelRect, Localization.T("ABBRECHEN", "CANCEL"), buttonStyle);
        GUI.enabled = previousEnabled;
    }

    /// <summary>
    /// Ends editing and clears the target bot, draft and message, so the next rename starts empty.
    /// </summary>
    private void CloseBotAdministrationRename()
    {
        BlurBotAdministrationField();
        botAdministrationRenameBot = null;
        botAdministrationRenameDraft = string.Empty;
        botAdministrationRenameMessage = string.Empty;
    }

    /// <summary>
    /// Skips the call while a refresh or confirmation is running. A failed fetch is only logged and
    /// the previous feed state stays; either way the next poll is due 30 seconds later.
    /// </summary>
    private async Task RefreshAnnouncementsAsync()
    {
        if (announcementBusy) return;
        announcementBusy = true;
        try { ApplyAnnouncementFeed(await announcementService.RefreshAsync()); }
        catch (Exception exception)
        {
            Debug.LogWarning($"[ANNOUNCEMENTS] Refresh failed: {exception.Message}");
        }
        finally
        {
            announcementBusy = false;
            nextAnnouncementPollAt = Time.unscaledTime + 30f;
        }
    }

    /// <summary>
    /// Wraps the maintenance check in a completed task, which is true when gameplay may go ahead;
    /// the check may also start a background refresh.
    /// </summary>
    public Task<bool> EnsureGameplayAvailableAsync()
    {
        return Task.FromResult(!BlockGameplayIfMaintenance());
    }

    private void ApplyAnnouncementFeed(ArcBattleAnnouncementFeed feed)
    {
        // The earlier value lets the code detect the switch into a blocked state, so the online
        // manager and the blocking popup are triggered once per switch rather than on every feed.
        bool wasBlocked = gameplayBlocked;
        // A null feed counts as not blocked and clears the blocking announcement.
        gameplayBlocked = feed?.GameplayBlocked == true;
        blockingMaintenance = feed?.BlockingMaintenance;
        if (gameplayBlocked && !wasBlocked) onlineManager?.ApplyMaintenanceBlock();

        // The popup on screen is dropped if its announcement is no longer in the feed.
        if (currentAnnouncement != null &&
            (feed?.Announcements == null ||
             !feed.Announcements.Any(item => item.Id == currentAnnouncement.Id)))
            currentAnnouncement = null;

        // The queue is rebuilt from each feed, leaving out entries without an id, ids already
        // shown, the one on screen, and repeats within the same feed.
        pendingAnnouncements.Clear();
        if (feed?.Announcements != null)
            foreach (var announcement in feed.Announcements)
            {
                if (announcement == null || string.IsNullOrWhiteSpace(announcement.Id) ||
                    shownAnnouncementIds.Contains(announcement.Id)) continue;
                if (currentAnnouncement?.Id == announcement.Id ||
                    pendingAnnouncements.Any(item => item.Id == announcement.Id)) continue;
                pendingAnnouncements.Enqueue(announcement);
            }
        // Once initialized, BlockGameplayIfMaintenance refreshes only when a poll is due instead
        // of on every call.
        announcementsInitialized = true;
        nextAnnouncementPollAt = Time.unscaledTime + 30f;
        // The blocking maintenance notice is set as the current popup first, so the following
        // ShowNextAnnouncement returns early and the queue waits behind it.
        if (gameplayBlocked && !wasBlocked) ShowBlockingMaintenance();
        ShowNextAnnouncement();
        ContinueLoginAfterAnnouncementCheck();
    }

    /// <summary>
    /// Runs its follow-up steps at most once, only after the profile is ready and a feed was
    /// applied that does not block gameplay.
    /// </summary>
    private void ContinueLoginAfterAnnouncementCheck()
    {
        if (loginContinuationCompleted || gameplayBlocked || !profileInitializationComplete)
            return;
        // The flag is set before the screen check, so if the player is busy elsewhere the restore
        // and epilogue steps are skipped, not retried later.
        loginContinuationCompleted = true;
        if (screen != ScreenMode.Menu || chatPopupOpen || matchSetupOpen || onlinePopupOpen ||
            (onlineManager?.Busy ?? false) || (onlineManager?.IsSearchingQuickMatch ?? false) ||
            !string.IsNullOrEmpty(onlineManager?.MatchId)) return;
        // A restored match takes precedence; the epilogue popup opens only when no match was
        // restored.
        if (TryRestoreActiveMatch()) return;
        if (chapterSixCompleted && !epilogueSeen) epiloguePopupOpen = true;
    }

    /// <summary>
    /// The refresh runs in the background, so the answer comes from the state already cached; a
    /// refresh started here only affects later calls.
    /// </summary>
    private bool BlockGameplayIfMaintenance()
    {
        if (!announcementsInitialized || Time.unscaledTime >= nextAnnouncementPollAt)
            _ = RefreshAnnouncementsAsync();
        if (!gameplayBlocked) return false;
        ShowBlockingMaintenance();
        return true;
    }

    /// <summary>
    /// Replaces whatever popup is showing, resets its scrolling, and marks its id as shown so later
    /// feeds do not queue it again.
    /// </summary>
    private void ShowBlockingMaintenance()
    {
        if (blockingMaintenance == null) return;
        currentAnnouncement = blockingMaintenance;
        announcementPopupMessageScroll = Vector2.zero;
        announcementPopupMessageScrollDragging = false;
        shownAnnouncementIds.Add(blockingMaintenance.Id);
    }

    /// <summary>
    /// A queued announcement appears only when no popup is open and the player is idle on the menu;
    /// otherwise it stays queued for a later call.
    /// </summary>
    private void ShowNextAnnouncement()
    {
        if (currentAnnouncement != null || pendingAnnouncements.Count == 0) return;
        if (screen != ScreenMode.Menu || chatPopupOpen || matchSetupOpen || onlinePopupOpen ||
            (onlineManager?.Busy ?? false) || (onlineManager?.IsSearchingQuickMatch ?? false) ||
            !string.IsNullOrEmpty(onlineManager?.MatchId)) return;
        currentAnnouncement = pendingAnnouncements.Dequeue();
        announcementPopupMessageScroll = Vector2.zero;
        announcementPopupMessageScrollDragging = false;
        shownAnnouncementIds.Add(currentAnnouncement.Id);
    }

    /// <summary>
    /// Scrolls the message 35 units per arrow key and 210 per page key; downward steps are limited
    /// only by the clamp further down.
    /// </summary>
    private void UpdateAnnouncementPopupInput()
    {
        var keyboard = Keyboard.current;
        if (keyboard?.upArrowKey.wasPressedThisFrame == true)
            announcementPopupMessageScroll.y = Mathf.Max(0f, announcementPopupMessageScroll.y - 35f);
        if (keyboard?.downArrowKey.wasPressedThisFrame == true)
            announcementPopupMessageScroll.y += 35f;
        if (keyboard?.pageUpKey.wasPressedThisFrame == true)
            announcementPopupMessageScroll.y = Mathf.Max(0f, announcementPopupMessageScroll.y - 210f);
        if (keyboard?.pageDownKey.wasPressedThisFrame == true)
            announcementPopupMessageScroll.y += 210f;

        var mouse = Mouse.current;
        if (mouse != null)
        {
            var mouseDesign = ScreenToDesign(mouse.position.ReadValue());
            float wheel = mouse.scroll.ReadValue().y;
            // The wheel moves 60 units per event in its direction, whatever the wheel amount, and
            // only while the pointer is over the message viewport.
            if (new Rect(365f, 235f, 550f, 250f).Contains(mouseDesign) && Mathf.Abs(wheel) > 0.01f)
                announcementPopupMessageScroll.y = Mathf.Max(0f, announcementPopupMessageScroll.y - Mathf.Sign(wheel) * 60f);
        }
        if (announcementPopupMessageScrollDragging)
        {
            if (TryGetHeldPointer(out var heldPosition))
            {
                // Dragging downwards reveals earlier lines by decreasing the scroll offset.
                announcementPopupMessageScroll.y += announcementPopupMessageLastPointer.y - heldPosition.y;
                announcementPopupMessageLastPointer = heldPosition;
            }
            // Releasing the pointer ends the drag that a press in the viewport started.
            if (TryGetPointerRelease(out _)) announcementPopupMessageScrollDragging = false;
        }
        // The limit comes from the last DrawAnnouncementPopup pass, which measures the message
        // height.
        announcementPopupMessageScroll.y = Mathf.Clamp(announcementPopupMessageScroll.y,
            0f, announcementPopupMessageMaxScroll);

        // These hit rectangles are the same as the message viewport and OK button in
        // DrawAnnouncementPopup: a press in the message starts a drag and a press on OK confirms.
        if (!TryGetPointerPress(out var position)) return;
        if (new Rect(365f, 235f, 550f, 250f).Contains(position))
        {
            announcementPopupMessageScrollDragging = true;
            announcementPopupMessageLastPointer = position;
        }
        else if (new Rect(530f, 575f, 220f, 54f).Contains(position))
            ConfirmAndCloseAnnouncement();
    }

    /// <summary>
    /// Keeps the confirmed announcement in a local variable, so if a different one became current
    /// during the await, that one stays open. A failed confirmation is logged and the popup still
    /// closes locally.
    /// </summary>
    private async void ConfirmAndCloseAnnouncement()
    {
        if (currentAnnouncement == null || announcementBusy) return;
        var confirmed = currentAnnouncement;
        announcementBusy = true;
        try { await announcementService.ConfirmAsync(confirmed.Id); }
        catch (Exception exception)
        {
            Debug.LogWarning($"[ANNOUNCEMENTS] Confirmation failed: {exception.Message}");
        }
        finally
        {
            announcementBusy = false;
            if (currentAnnouncement == confirmed) currentAnnouncement = null;
            ShowNextAnnouncement();
        }
    }

    private void DrawAnnouncementPopup()
    {
        var announcement = currentAnnouncement;
        if (announcement == null) return;

        GUI.DrawTexture(new Rect(0f, 0f, DesignWidth, DesignHeight),
            Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
            new Color(0f, 0f, 0f, 0.78f), 0f, 0f);
        DrawSignalWindowFrame(new Rect(300f, 95f, 680f, 550f), new Color32(3, 18, 30, 255));
        // The accent color is chosen by the Type string: Maintenance gets orange, Important red,
        // and any other type cyan.
        Color accent = announcement.Type == "Maintenance" ? Orange
            : announcement.Type == "Important" ? MenuRed : Cyan;
        GUI.Label(new Rect(350f, 125f, 580f, 42f), announcement.Type.ToUpperInvariant(), popupTitleStyle);
        DrawAnnouncementIcon(new Rect(335f, 158f, 76f, 76f),
            announcement.IconId, announcement.Type);
        GUI.color = accent;
        GUI.Label(new Rect(425f, 175f, 505f, 50f), announcement.Title, popupTitleStyle);
        GUI.color = Color.white;
        var viewport = new Rect(365f, 235f, 550f, 250f);
        const float scrollbarWidth = 24f;
        float scrollContentWidth = viewport.width - scrollbarWidth;
        // A measuring pass with drawing off and a very tall rect gives the wrapped text height,
        // which is at least the viewport height so short messages do not scroll.
        float messageHeight = Mathf.Max(viewport.height,
            DrawAnnouncementMessage(new Rect(4f, 4f, scrollContentWidth - 8f, 100000f),
                announcement.Message, false) + 8f);
        // Stored so UpdateAnnouncementPopupInput can clamp scroll input to the same range.
        announcementPopupMessageMaxScroll = Mathf.Max(0f, messageHeight - viewport.height);
        announcementPopupMessageScroll.y = Mathf.Clamp(announcementPopupMessageScroll.y,
            0f, announcementPopupMessageMaxScroll);
        announcementPopupMessageScroll = GUI.BeginScrollView(viewport,
            announcementPopupMessageScroll,
            new Rect(0f, 0f, scrollContentWidth, messageHeight), false, true);
        DrawAnnouncementMessage(new Rect(4f, 4f, scrollContentWidth - 8f, messageHeight - 8f),
            announcement.Message);
        GUI.EndScrollView();
        // Start and end times are converted from UTC to local time and shown as day.month.year
        // hours:minutes.
        string period = Localization.T("Zeitraum", "Period") + ": " +
            announcement.StartsAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + " – " +
            announcement.EndsAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        GUI.Label(new Rect(365f, 495f, 550f, 34f), period, controlHintStyle);
        if (announcement.BlockGameplay)
            GUI.Label(new Rect(365f, 525f, 550f, 32f),
                Localization.T("Gameplay ist während der Wartung gesperrt.", "Gameplay is unavailable during maintenance."),
                popupLabelStyle);
        // While the confirmation is running, the button shows a confirming label instead of OK.
        GUI.Button(new Rect(530f, 575f, 220f, 54f),
            announcementBusy ? Localization.T("WIRD BESTÄTIGT …", "CONFIRMING …") : "OK",
            buttonStyle);
    }

    private Sprite ResolveAnnouncementIcon(string iconId, string type)
    {
        // A missing icon id falls back to the default for the announcement type; ids not in the
        // loaded sprite table give null, and nothing is drawn.
        string resolvedId = string.IsNullOrWhiteSpace(iconId)
            ? ArcBattleAnnouncementIconIds.DefaultForType(type) : iconId;
        return announcementIcons.TryGetValue(resolvedId, out var sprite) ? sprite : null;
    }

    private void DrawAnnouncementIcon(Rect rect, string iconId, string type)
    {
        var sprite = ResolveAnnouncementIcon(iconId, type);
        if (sprite == null || sprite.texture == null) return;
        var textureRect = sprite.textureRect;
        // Converts the sprite's pixel rect inside its texture into 0 to 1 texture coordinates: a
        // 32-pixel sprite at x 64 in a 256-pixel texture gives x 0.25 and width 0.125.
        var texCoords = new Rect(textureRect.x / sprite.texture.width,
            textureRect.y / sprite.texture.height,
            textureRect.width / sprite.texture.width,
            textureRect.height / sprite.texture.height);
        GUI.DrawTextureWithTexCoords(rect, sprite.texture, texCoords, true);
    }

    /// <summary>
    /// Lays out the message word by word with inline icons and returns the height used, so the same
    /// code both measures (draw false) and draws.
    /// </summary>
    private float DrawAnnouncementMessage(Rect rect, string message, bool draw = true)
    {
        const float lineHeight = 29f;
        const float iconWidth = 25f;
        const float iconAdvance = iconWidth + 4f;
        var measurementStyle = new GUIStyle(labelStyle)
        {
            alignment = TextAnchor.UpperLeft,
            wordWrap = false,
            clipping = TextClipping.Clip
        };
        float x = rect.x;
        float y = rect.y;
        string value = message ?? string.Empty;
        // Layout stops once the next line would go below the rect, so text past the bottom is
        // neither drawn nor measured.
        for (int index = 0; index < value.Length && y + lineHeight <= rect.yMax;)
        {
            char character = value[index];
            // Carriage returns are skipped so a CRLF pair breaks the line only once.
            if (character == '\r') { index++; continue; }
            if (character == '\n') { x = rect.x; y += lineHeight; index++; continue; }

            if (TryReadAnnouncementInlineIcon(value, index,
                out string iconId, out int tokenLength))
            {
                // An icon that does not fit in the rest of the line moves to the next one.
                if (x + iconWidth > rect.xMax) { x = rect.x; y += lineHeight; }
                if (draw && y + lineHeight <= rect.yMax)
                    DrawAnnouncementIcon(new Rect(x, y + 1f, iconWidth, iconWidth), iconId, string.Empty);
                x += iconAdvance; index += tokenLength; continue;
            }
            if (char.IsWhiteSpace(character))
            {
                // Every whitespace character other than a newline, tabs included, advances by the
                // width of one space.
                x += measurementStyle.CalcSize(new GUIContent(" ")).x;
                if (x >= rect.xMax) { x = rect.x; y += lineHeight; }
                index++; continue;
            }

            // A word ends at whitespace or where an inline icon token begins, so "word[icon:x]"
            // draws the word and then the icon.
            int tokenEnd = index + 1;
            while (tokenEnd < value.Length && !char.IsWhiteSpace(value[tokenEnd]) &&
                !TryReadAnnouncementInlineIcon(value, tokenEnd, out _, out _)) tokenEnd++;
            string token = value.Substring(index, tokenEnd - index);
            float width = measurementStyle.CalcSize(new GUIContent(token)).x;
            // Wrapping only happens when the word is not already at the line start, so a word
            // wider than the rect stays on its own line and is cut off.
            if (x > rect.x && x + width > rect.xMax) { x = rect.x; y += lineHeight; }
            if (draw && y + lineHeight <= rect.yMax)
                GUI.Label(new Rect(x, y, Mathf.Min(width + 2f, rect.xMax - x), lineHeight),
                    token, measurementStyle);
            x += width;
            index = tokenEnd;
        }
        // The height covers the last line: a message that wraps once ends with y 29 above the
        // start and returns 58, and an empty message returns 29.
        return y - rect.y + lineHeight;
    }

    /// <summary>
    /// Reads a token of the form "[icon:ID]" at index: "[icon:x]" at 0 gives iconId "x" and
    /// tokenLength 8. Ids that are unknown or have no closing bracket are not icon tokens, so the
    /// text is shown as written.
    /// </summary>
    private bool TryReadAnnouncementInlineIcon(string value, int index,
        out string iconId, out int tokenLength)
    {
        iconId = string.Empty;
        tokenLength = 0;
        const string prefix = "[icon:";
        // The check needs at least one character after the prefix, and the prefix must match
        // exactly, with case counted.
        if (string.IsNullOrEmpty(value) || index < 0 || index + prefix.Length >= value.Length ||
            string.CompareOrdinal(value, index, prefix, 0, prefix.Length) != 0) return false;
        int end = value.IndexOf(']', index + prefix.Length);
        if (end < 0) return false;
        string candidate = value.Substring(index + prefix.Length, end - index - prefix.Length);
        if (!announcementIcons.ContainsKey(candidate)) return false;
        iconId = candidate;
        tokenLength = end - index + 1;
        return true;
    }

    /// <summary>
    /// Resets the submission state for a new report but keeps any subject and description typed
    /// before. The player name comes from the profile service, or from the ranking name when that
    /// is blank.
    /// </summary>
    private void OpenBugReportPopup()
    {
        bugReportPopupOpen = true;
        bugReportSubmitted = false;
        bugReportMessage = string.Empty;
        submittedBugReportReference = string.Empty;
        BlurBugReportField();
        bugReportPlayerName = string.IsNullOrWhiteSpace(playerProfileService?.DisplayName)
            ? rankingPlayerName
            : playerProfileService.DisplayName;
        if (string.IsNullOrWhiteSpace(bugReportCategory)) bugReportCategory = "Gameplay";
    }

    private void CloseBugReportPopup()
    {
        bugReportPopupOpen = false;
        bugReportBusy = false;
        BlurBugReportField();
        // Report texts are cleared only after a report was sent; a closed, unsent draft is still
        // there when the popup reopens.
        if (bugReportSubmitted)
        {
            bugReportSubject = string.Empty;
            bugReportDescription = string.Empty;
            bugReportSteps = string.Empty;
            bugReportExpected = string.Empty;
            bugReportActual = string.Empty;
        }
        // Clearing IMGUI focus keeps a text control from holding keyboard input after the popup
        // closes.
        GUI.FocusControl(null);
    }

    /// <summary>
    /// Cuts text to at most length characters and turns null into empty: "abcdef" with length 3
    /// gives "abc".
    /// </summary>
    private static string LimitText(string value, int length)
    {
        if (value == null) value = string.Empty;
        return value.Length > length ? value.Substring(0, length) : value;
    }

}
}
