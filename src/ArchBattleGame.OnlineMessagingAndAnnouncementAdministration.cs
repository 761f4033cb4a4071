/*
 * Provides two administration screens for the game: one for online notification settings (an
 * on/off switch, a world chat toggle, a webhook URL and two message templates) and one for
 * creating, editing and deleting announcements. Each screen has a Draw method that only renders
 * with IMGUI and ignores button return values, and an Update method that hit-tests the pointer
 * against the same Rect properties and changes state. Text editing works through a focused-field
 * enum with a shared cursor, plus a select-all flag for notifications or a selection anchor for
 * announcements; physical keys, typed characters and an optional touch keyboard all write through
 * one setter per screen. Server calls are async void and guarded by a busy flag; success and error
 * text goes into a message string that the Draw method shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.Core;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        /// <summary>
        /// Fetches the notification settings from messagingService and copies them into the screen
        /// fields. The busy flag makes a second call return at once while one is pending, and it is
        /// cleared in finally, so a failed request does not leave the screen locked. On success the
        /// status line is cleared; on failure it shows the exception message.
        /// </summary>
        private async void LoadOnlineMessagingAdministration()
        {
            if (onlineMessagingBusy) return;
            onlineMessagingBusy = true;
            onlineMessagingMessage = Localization.T("Lade …", "Loading …");
            try
            {
                // Data is applied only after the await returns, so the old values stay on screen
                // while the request runs.
                ApplyOnlineMessagingData(await messagingService.GetAdminAsync());
                onlineMessagingMessage = string.Empty;
            }
            catch (Exception error)
            {
                onlineMessagingMessage = error.Message;
            }
            finally { onlineMessagingBusy = false; }
        }

        /// <summary>
        /// Copies server data into the editable fields, turning null templates into empty strings
        /// so the text helpers never see null. A null result changes nothing.
        /// </summary>
        private void ApplyOnlineMessagingData(OnlineMessagingAdminData data)
        {
            if (data == null) return;
            onlineMessagingEnabled = data.Enabled;
            onlineMessagingPostToWorldChat = data.PostToWorldChat;
            onlineMessagingWebhookConfigured = data.WebhookConfigured;
            onlineMessagingTemplateGerman = data.MessageTemplateGerman ?? string.Empty;
            onlineMessagingTemplateEnglish = data.MessageTemplateEnglish ?? string.Empty;
            // The server data only says whether a webhook is configured, so the edit box starts
            // empty each time. The label drawn above the box tells the user that leaving it empty
            // keeps the saved URL.
            onlineMessagingWebhook = string.Empty;
        }

        /// <summary>
        /// Sends the current toggles, webhook text and templates to messagingService, then shows
        /// the settings the server returns. With testAfterSave set, the test request runs only
        /// after the save succeeded; if the save throws, no test is sent and the error message is
        /// shown instead.
        /// </summary>
        private async void SaveOnlineMessagingAdministration(bool testAfterSave)
        {
            if (onlineMessagingBusy) return;
            onlineMessagingBusy = true;
            // Focus is dropped before the await so that keystrokes during the request do not edit
            // fields that are about to be replaced.
            onlineMessagingField = OnlineMessagingField.None;
            try
            {
                ApplyOnlineMessagingData(await messagingService.SaveAdminAsync(onlineMessagingEnabled, onlineMessagingWebhook, onlineMessagingTemplateGerman, onlineMessagingTemplateEnglish, onlineMessagingPostToWorldChat));
                if (testAfterSave)
                    await messagingService.TestAdminAsync();
                onlineMessagingMessage = testAfterSave
                    ? Localization.T("Testnachricht gesendet.", "Test message sent.")
                    : Localization.T("Einstellungen gespeichert.", "Settings saved.");
            }
            catch (Exception error)
            {
                onlineMessagingMessage = error.Message;
            }
            finally { onlineMessagingBusy = false; }
        }

        /// <summary>
        /// Draws the notification settings window over a dark overlay. Buttons and text fields are
        /// only displayed here; clicks and typing are handled in
        /// UpdateOnlineMessagingAdministrationInput against the same rects.
        /// </summary>
        private void DrawOnlineMessagingAdministration()
        {
            DrawSolidRect(new Rect(0f, 0f, DesignWidth, DesignHeight), new Color(0f, 0f, 0f, 0.86f));
            DrawSignalWindowFrame(new Rect(120f, 55f, 1040f, 580f), new Color32(3, 15, 26, 253));
            GUI.Label(new Rect(300f, 85f, 680f, 55f), Localization.T("ONLINE-MELDUNGEN", "ONLINE NOTIFICATIONS"), popupTitleStyle);
            GUI.Button(MessagingEnabledRect, Localization.T(onlineMessagingEnabled ? "AKTIVIERT" : "DEAKTIVIERT", onlineMessagingEnabled ? "ENABLED" : "DISABLED"), onlineMessagingEnabled ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Button(MessagingWorldChatRect, Localization.T(onlineMessagingPostToWorldChat ? "WORLD CHAT: AN" : "WORLD CHAT: AUS", onlineMessagingPostToWorldChat ? "WORLD CHAT: ON" : "WORLD CHAT: OFF"), onlineMessagingPostToWorldChat ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Label(new Rect(245f, 235f, 790f, 30f), Localization.T("DISCORD WEBHOOK · LEER LASSEN, UM DEN GESPEICHERTEN ZU BEHALTEN", "DISCORD WEBHOOK · LEAVE EMPTY TO KEEP THE SAVED URL"), rankingHeaderStyle);
            // When this field has focus, the display string carries the caret or select-all
            // brackets, so it is never empty then. The configured placeholder below therefore
            // shows only for an unfocused, empty field.
            string webhookDisplay = OnlineMessagingTextDisplay(OnlineMessagingField.Webhook, onlineMessagingWebhook);
            if (webhookDisplay.Length == 0 && onlineMessagingWebhookConfigured)
                webhookDisplay = Localization.T("Webhook ist konfiguriert", "Webhook is configured");
            // The maximum length is one above the 300 characters SetOnlineMessagingText keeps,
            // which leaves room for the '|' caret added for display.
            GUI.TextField(MessagingWebhookRect, webhookDisplay, 301);
            GUI.Label(new Rect(245f, 315f, 790f, 30f), "DEUTSCH · {player}", rankingHeaderStyle);
            // 401 matches the 400-character template limit plus the caret character.
            GUI.TextField(MessagingMessageGermanRect, OnlineMessagingTextDisplay(OnlineMessagingField.MessageGerman, onlineMessagingTemplateGerman), 401);
            GUI.Label(new Rect(245f, 395f, 790f, 30f), "ENGLISH · {player}", rankingHeaderStyle);
            GUI.TextField(MessagingMessageEnglishRect, OnlineMessagingTextDisplay(OnlineMessagingField.MessageEnglish, onlineMessagingTemplateEnglish), 401);
            GUI.Label(new Rect(245f, 480f, 790f, 45f), onlineMessagingMessage, controlHintStyle);
            // Save is greyed out while a request runs. The test button also needs either a webhook
            // already stored on the server or a non-blank URL typed in now.
            GUI.enabled = !onlineMessagingBusy;
            GUI.Button(MessagingSaveRect, Localization.T("SPEICHERN", "SAVE"), difficultySelectedStyle);
            GUI.enabled = !onlineMessagingBusy && (onlineMessagingWebhookConfigured || !string.IsNullOrWhiteSpace(onlineMessagingWebhook));
            GUI.Button(MessagingTestRect, Localization.T("DISCORD TESTEN", "TEST DISCORD"), difficultyButtonStyle);
            GUI.enabled = true;
            GUI.Button(MessagingSettingsBackRect, Localization.T("ZURÜCK", "BACK"), buttonStyle);
        }

        /// <summary>
        /// Runs keyboard and touch keyboard handling first, then at most one pointer action per
        /// press. A press on one of the three text fields focuses it and stops there. Any other
        /// press drops focus and the touch keyboard before the toggles and buttons are checked, so
        /// pressing Save also ends editing.
        /// </summary>
        private void UpdateOnlineMessagingAdministrationInput()
        {
            UpdateOnlineMessagingKeyboard();
            if (!TryGetPointerPress(out Vector2 point)) return;
            if (MessagingWebhookRect.Contains(point)) { FocusOnlineMessagingField(OnlineMessagingField.Webhook); return; }
            if (MessagingMessageGermanRect.Contains(point)) { FocusOnlineMessagingField(OnlineMessagingField.MessageGerman); return; }
            if (MessagingMessageEnglishRect.Contains(point)) { FocusOnlineMessagingField(OnlineMessagingField.MessageEnglish); return; }
            onlineMessagingField = OnlineMessagingField.None; onlineMessagingTouchKeyboard = null;
            if (MessagingEnabledRect.Contains(point)) onlineMessagingEnabled = !onlineMessagingEnabled;
            else if (MessagingWorldChatRect.Contains(point)) onlineMessagingPostToWorldChat = !onlineMessagingPostToWorldChat;
            else if (MessagingSaveRect.Contains(point)) SaveOnlineMessagingAdministration(false);
            // The same condition that enables the test button in the Draw method.
            else if (MessagingTestRect.Contains(point) && (onlineMessagingWebhookConfigured || !string.IsNullOrWhiteSpace(onlineMessagingWebhook))) SaveOnlineMessagingAdministration(true);
            else if (MessagingSettingsBackRect.Contains(point)) screen = ScreenMode.MessagingAdministration;
        }

        /// <summary>
        /// Focuses a field with the cursor at the end of its text and no select-all. Where a touch
        /// keyboard exists, it opens with the current text, a URL layout for the webhook, and
        /// autocorrection, multiline, secure and alert all off.
        /// </summary>
        private void FocusOnlineMessagingField(OnlineMessagingField field)
        {
            onlineMessagingField = field;
            onlineMessagingCursor = GetOnlineMessagingText(field).Length;
            onlineMessagingSelectAll = false;
            if (TouchScreenKeyboard.isSupported)
                onlineMessagingTouchKeyboard = TouchScreenKeyboard.Open(GetOnlineMessagingText(field), field == OnlineMessagingField.Webhook ? TouchScreenKeyboardType.URL : TouchScreenKeyboardType.Default, false, false, false, false);
        }

        /// <summary>
        /// Maps a field to the string it edits. Besides the three fields on this screen it covers
        /// two global system message fields; None and any other value give an empty string.
        /// </summary>
        private string GetOnlineMessagingText(OnlineMessagingField field)
        {
            switch (field)
            {
                case OnlineMessagingField.Webhook: return onlineMessagingWebhook;
                case OnlineMessagingField.MessageGerman: return onlineMessagingTemplateGerman;
                case OnlineMessagingField.MessageEnglish: return onlineMessagingTemplateEnglish;
                case OnlineMessagingField.SystemGerman: return globalSystemMessageGerman;
                case OnlineMessagingField.SystemEnglish: return globalSystemMessageEnglish;
            }
            return string.Empty;
        }

        /// <summary>
        /// Stores a value into the field's backing string, cutting it to 300 characters for the
        /// webhook and 400 for every other field. For example, a 450-character template becomes its
        /// first 400 characters. Null is stored as empty. The cursor is clamped afterwards so it
        /// never points past the shortened text.
        /// </summary>
        private void SetOnlineMessagingText(OnlineMessagingField field, string value)
        {
            int limit = field == OnlineMessagingField.Webhook ? 300 : 400;
            // Null is turned into empty before any length check, so Substring is never called on
            // null.
            value = (value ?? string.Empty).Length > limit ? (value ?? string.Empty).Substring(0, limit) : (value ?? string.Empty);
            if (field == OnlineMessagingField.Webhook) onlineMessagingWebhook = value;
            else if (field == OnlineMessagingField.MessageGerman) onlineMessagingTemplateGerman = value;
            else if (field == OnlineMessagingField.MessageEnglish) onlineMessagingTemplateEnglish = value;
            else if (field == OnlineMessagingField.SystemGerman) globalSystemMessageGerman = value;
            else if (field == OnlineMessagingField.SystemEnglish) globalSystemMessageEnglish = value;
            // With None the value is dropped, but the cursor is still clamped to its length.
            onlineMessagingCursor = Mathf.Clamp(onlineMessagingCursor, 0, value.Length);
        }

        /// <summary>
        /// Builds the text shown in a field. An unfocused field shows its raw value; a focused one
        /// shows the whole text in brackets when select-all is on, or else a '|' at the clamped
        /// cursor, e.g. "abc" with cursor 1 shows "a|bc".
        /// </summary>
        private string OnlineMessagingTextDisplay(OnlineMessagingField field, string value)
        {
            if (onlineMessagingField != field) return value ?? string.Empty;
            string text = value ?? string.Empty;
            int cursor = Mathf.Clamp(onlineMessagingCursor, 0, text.Length);
            return onlineMessagingSelectAll ? "[" + text + "]" : text.Insert(cursor, "|");
        }

        /// <summary>
        /// Handles one typed character. Control characters and characters arriving while Ctrl is
        /// held are ignored, so Ctrl shortcuts in UpdateOnlineMessagingKeyboard do not also type a
        /// letter.
        /// </summary>
        private void OnOnlineMessagingTextInput(char character)
        {
            if (onlineMessagingField == OnlineMessagingField.None || char.IsControl(character)) return;
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)) return;
            // With select-all on, the typed character replaces the whole text, so it is inserted
            // into an empty string at position 0.
            string text = onlineMessagingSelectAll ? string.Empty : GetOnlineMessagingText(onlineMessagingField);
            int limit = onlineMessagingField == OnlineMessagingField.Webhook ? 300 : 400;
            // A full field (300 or 400 characters) takes no more input; the character is dropped
            // rather than cut off later.
            if (text.Length >= limit) return;
            onlineMessagingCursor = onlineMessagingSelectAll ? 0 : Mathf.Clamp(onlineMessagingCursor, 0, text.Length);
            onlineMessagingSelectAll = false;
            // The post-increment inserts at the old cursor and then moves the cursor past the new
            // character: text "ab", cursor 1, typing 'x' gives "axb" with cursor 2.
            SetOnlineMessagingText(onlineMessagingField, text.Insert(onlineMessagingCursor++, character.ToString()));
        }

        /// <summary>
        /// Runs once per frame. An open touch keyboard is the source of truth: its text replaces
        /// the field each frame and the cursor goes to its end. When it is no longer visible it is
        /// released and focus is dropped. After that the physical keyboard handles Ctrl shortcuts
        /// and cursor and delete keys for the focused field.
        /// </summary>
        private void UpdateOnlineMessagingKeyboard()
        {
            if (onlineMessagingTouchKeyboard != null && onlineMessagingField != OnlineMessagingField.None)
            {
                string touchText = onlineMessagingTouchKeyboard.text ?? string.Empty;
                onlineMessagingCursor = touchText.Length;
                SetOnlineMessagingText(onlineMessagingField, touchText);
                if (onlineMessagingTouchKeyboard.status != TouchScreenKeyboard.Status.Visible)
                {
                    onlineMessagingTouchKeyboard = null;
                    // Dropping focus here makes the physical-keyboard block below return at once
                    // in the same frame.
                    onlineMessagingField = OnlineMessagingField.None;
                }
            }
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null || onlineMessagingField == OnlineMessagingField.None) return;
            string text = GetOnlineMessagingText(onlineMessagingField);
            bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
            // Each Ctrl shortcut returns immediately, so the arrow and delete keys are not also
            // processed in that frame.
            if (ctrl && keyboard.aKey.wasPressedThisFrame) { onlineMessagingSelectAll = true; return; }
            // There is no partial selection on this screen, so copy and cut always take the whole
            // field text.
            if (ctrl && keyboard.cKey.wasPressedThisFrame) { GUIUtility.systemCopyBuffer = text; return; }
            if (ctrl && keyboard.xKey.wasPressedThisFrame) { GUIUtility.systemCopyBuffer = text; SetOnlineMessagingText(onlineMessagingField, string.Empty); onlineMessagingSelectAll = false; return; }
            if (ctrl && keyboard.vKey.wasPressedThisFrame)
            {
                string clip = GUIUtility.systemCopyBuffer ?? string.Empty;
                text = onlineMessagingSelectAll ? string.Empty : text;
                int limit = onlineMessagingField == OnlineMessagingField.Webhook ? 300 : 400;
                // The clipboard text is cut to the room left. For example, with a webhook limit of
                // 300 and 290 characters present, a 25-character paste inserts only its first 10.
                // With select-all on, the room is the full limit because the old text is
                // discarded.
                clip = clip.Substring(0, Mathf.Min(clip.Length, limit - text.Length));
                onlineMessagingCursor = onlineMessagingSelectAll ? 0 : Mathf.Clamp(onlineMessagingCursor, 0, text.Length);
                onlineMessagingSelectAll = false;
                SetOnlineMessagingText(onlineMessagingField, text.Insert(onlineMessagingCursor, clip));
                // The cursor moves by the inserted length, which is the clipped length, not the
                // clipboard length.
                onlineMessagingCursor += clip.Length;
                return;
            }
            // The keys below are separate ifs, so several keys pressed in one frame are all
            // applied in this order. Any cursor move also ends select-all.
            if (keyboard.leftArrowKey.wasPressedThisFrame) { onlineMessagingCursor = Mathf.Max(0, onlineMessagingCursor - 1); onlineMessagingSelectAll = false; }
            if (keyboard.rightArrowKey.wasPressedThisFrame) { onlineMessagingCursor = Mathf.Min(text.Length, onlineMessagingCursor + 1); onlineMessagingSelectAll = false; }
            if (keyboard.homeKey.wasPressedThisFrame) { onlineMessagingCursor = 0; onlineMessagingSelectAll = false; }
            if (keyboard.endKey.wasPressedThisFrame) { onlineMessagingCursor = text.Length; onlineMessagingSelectAll = false; }
            if (keyboard.backspaceKey.wasPressedThisFrame)
            {
                if (onlineMessagingSelectAll) text = string.Empty;
                else if (onlineMessagingCursor > 0) text = text.Remove(--onlineMessagingCursor, 1);
                onlineMessagingSelectAll = false; SetOnlineMessagingText(onlineMessagingField, text);
            }
            if (keyboard.deleteKey.wasPressedThisFrame)
            {
                if (onlineMessagingSelectAll) text = string.Empty;
                else if (onlineMessagingCursor < text.Length) text = text.Remove(onlineMessagingCursor, 1);
                onlineMessagingSelectAll = false; SetOnlineMessagingText(onlineMessagingField, text);
            }
        }

        /// <summary>
        /// Switches to the announcement screen with a fresh draft and starts loading the list. The
        /// draft is created first, so the editor is usable while the load is still pending.
        /// </summary>
        private void OpenAnnouncementAdministration()
        {
            screen = ScreenMode.AnnouncementAdministration;
            NewAdminAnnouncement();
            LoadAdminAnnouncements();
        }

        /// <summary>
        /// Lays the three type buttons side by side, 225 units apart and 215 wide, so index 0
        /// starts at x 540, 1 at 765 and 2 at 990 with a 10-unit gap.
        /// </summary>
        private static Rect AnnouncementTypeRect(int index) => new Rect(540f + index * 225f, 288f, 215f, 32f);
        /// <summary>
        /// The order here decides both the button positions in DrawAnnouncementAdministration and
        /// the type assigned by the hit test in UpdateAnnouncementAdministrationInput.
        /// </summary>
        private static readonly string[] AnnouncementTypes = { ArcBattleAnnouncementTypes.News, ArcBattleAnnouncementTypes.Important, ArcBattleAnnouncementTypes.Maintenance };

        /// <summary>
        /// Draws the announcement list on the left and the editor for the current draft on the
        /// right. Like the notification screen, it only renders; all clicks are resolved in
        /// UpdateAnnouncementAdministrationInput.
        /// </summary>
        private void DrawAnnouncementAdministration()
        {
            DrawSignalWindowFrame(new Rect(30f, 20f, 1220f, 680f), new Color32(3, 17, 28, 252));
            GUI.Label(new Rect(60f, 32f, 1160f, 42f), Localization.T("MELDUNGEN / WARTUNG", "ANNOUNCEMENTS / MAINTENANCE"), popupTitleStyle);
            // A missing draft is replaced by a blank object for drawing only; it is not stored.
            ArcBattleAnnouncement draft = adminAnnouncementDraft ?? new ArcBattleAnnouncement();
            // Each list row takes 58 units of height (a 54-unit button plus spacing). The input
            // handler uses the same 58 to turn a press into a row index.
            adminAnnouncementListScroll = GUI.BeginScrollView(AnnouncementListRect, adminAnnouncementListScroll, new Rect(0f, 0f, AnnouncementListRect.width - 20f, adminAnnouncements.Count * 58f));
            for (int i = 0; i < adminAnnouncements.Count; i++)
            {
                ArcBattleAnnouncement item = adminAnnouncements[i];
                // A row is highlighted when its Id equals the draft's Id, so a new unsaved draft
                // without an Id highlights nothing.
                GUI.Button(new Rect(0f, i * 58f, AnnouncementListRect.width - 20f, 54f), item.Title + "\n" + item.Type + " · " + item.StartsAtUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + (item.Active ? string.Empty : Localization.T(" · INAKTIV", " · INACTIVE")), item.Id == draft.Id ? difficultySelectedStyle : difficultyButtonStyle);
            }
            GUI.EndScrollView();
            GUI.Label(new Rect(420f, 90f, 115f, 30f), Localization.T("TITEL", "TITLE"), rankingHeaderStyle);
            GUI.TextField(AnnouncementTitleRect, AnnouncementAdministrationTextDisplay(AnnouncementAdministrationField.Title, draft.Title), 122);
            GUI.Label(new Rect(420f, 128f, 115f, 30f), Localization.T("TEXT", "MESSAGE"), rankingHeaderStyle);
            // The message scrolls inside its Rect. Whenever the caret or the text changed since the
            // last draw, the view follows the caret; in between, the wheel moves it freely.
            GUIStyle messageStyle = new GUIStyle(GUI.skin.textArea) { wordWrap = true };
            string message = AnnouncementAdministrationTextDisplay(AnnouncementAdministrationField.Message, draft.Message);
            float messageWidth = AnnouncementMessageRect.width - 20f;
            // The scroll content is at least as tall as the visible rect, so short text does not
            // shrink the view.
            float messageHeight = Mathf.Max(AnnouncementMessageRect.height, messageStyle.CalcHeight(new GUIContent(message), messageWidth));
            int messageLength = draft.Message?.Length ?? 0;
            if (announcementAdministrationField == AnnouncementAdministrationField.Message && (announcementAdministrationCursor != announcementAdministrationLastVisibleCursor || messageLength != announcementAdministrationLastVisibleMessageLength))
            {
                // The caret position is approximated by the wrapped height of the text before the
                // cursor.
                float caretY = messageStyle.CalcHeight(new GUIContent(message.Substring(0, Mathf.Clamp(announcementAdministrationCursor, 0, message.Length))), messageWidth);
                // Clamping keeps the caret line inside the view. For example, with a 150-unit rect
                // and caretY 400, the scroll y is held within 250 to 376: a view at 0 jumps to 250
                // so the caret sits at the bottom, and one at 390 moves back to 376 so the caret
                // line is not above the top.
                announcementAdministrationMessageScroll.y = Mathf.Clamp(announcementAdministrationMessageScroll.y, caretY - AnnouncementMessageRect.height, Mathf.Max(0f, caretY - 24f));
                // Remembering the cursor and length makes the follow happen only on a change, so
                // wheel scrolling is not undone on the next draw.
                announcementAdministrationLastVisibleCursor = announcementAdministrationCursor;
                announcementAdministrationLastVisibleMessageLength = messageLength;
            }
            announcementAdministrationMessageScroll = GUI.BeginScrollView(AnnouncementMessageRect, announcementAdministrationMessageScroll, new Rect(0f, 0f, messageWidth, messageHeight));
            // 4002 is two above the 4000-character message limit from
            // AnnouncementAdministrationLimit, as 122 and 18 are for the title and time fields.
            GUI.TextArea(new Rect(0f, 0f, messageWidth, messageHeight), message, 4002, messageStyle);
            GUI.EndScrollView();
            GUI.Label(new Rect(420f, 288f, 115f, 32f), Localization.T("TYP", "TYPE"), rankingHeaderStyle);
            for (int i = 0; i < AnnouncementTypes.Length; i++)
                GUI.Button(AnnouncementTypeRect(i), AnnouncementTypes[i].ToUpperInvariant(), draft.Type == AnnouncementTypes[i] ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Label(new Rect(420f, 330f, 115f, 30f), "START (UTC)", rankingHeaderStyle);
            GUI.TextField(AnnouncementStartRect, AnnouncementAdministrationTextDisplay(AnnouncementAdministrationField.Start, adminAnnouncementStart), 18);
            GUI.Label(new Rect(800f, 330f, 105f, 30f), Localization.T("ENDE (UTC)", "END (UTC)"), rankingHeaderStyle);
            GUI.TextField(AnnouncementEndRect, AnnouncementAdministrationTextDisplay(AnnouncementAdministrationField.End, adminAnnouncementEnd), 18);
            GUI.Button(AnnouncementBlockRect, Localization.T("GAMEPLAY SPERREN", "BLOCK GAMEPLAY"), draft.BlockGameplay ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Button(AnnouncementEveryLoginRect, Localization.T("BEI JEDEM LOGIN", "EVERY LOGIN"), draft.ShowOnEveryLogin ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Button(AnnouncementActiveRect, Localization.T("AKTIV", "ACTIVE"), draft.Active ? difficultySelectedStyle : difficultyButtonStyle);
            // The icon grid holds five icons of 44 units per row.
            string iconId = string.IsNullOrWhiteSpace(draft.IconId) ? ArcBattleAnnouncementIconIds.DefaultForType(draft.Type) : draft.IconId;
            // Cell i sits in column i % 5 and row i / 5; for example, icon 7 goes to column 2, row
            // 1, offset (88, 44). Each icon is drawn at 32 units, inset 6 from its cell.
            for (int i = 0; i < ArcBattleAnnouncementIconIds.All.Length; i++)
            {
                Rect cell = new Rect(AnnouncementIconGridRect.x + i % 5 * 44f, AnnouncementIconGridRect.y + i / 5 * 44f, 44f, 44f);
                DrawAnnouncementIcon(new Rect(cell.x + 6f, cell.y + 6f, 32f, 32f), ArcBattleAnnouncementIconIds.All[i], string.Empty);
                if (ArcBattleAnnouncementIconIds.All[i] == iconId) DrawCellOutline(cell, Cyan, 2f);
            }
            GUI.Button(AnnouncementInsertIconRect, Localization.T("ICON IN TEXT EINFÜGEN", "INSERT ICON IN TEXT"), difficultyButtonStyle);
            // NEW, SAVE, DELETE and REFRESH are greyed out while a request runs; each handler also
            // checks the busy flag itself.
            GUI.enabled = !announcementBusy;
            GUI.Button(AnnouncementNewRect, Localization.T("NEU", "NEW"), buttonStyle);
            GUI.Button(AnnouncementSaveRect, Localization.T("SPEICHERN", "SAVE"), buttonStyle);
            GUI.Button(AnnouncementDeleteRect, Localization.T("LÖSCHEN", "DELETE"), buttonStyle);
            GUI.Button(AnnouncementRefreshRect, Localization.T("AKTUALISIEREN", "REFRESH"), buttonStyle);
            GUI.enabled = true;
            GUI.Label(new Rect(50f, 620f, 960f, 50f), adminAnnouncementMessage, controlHintStyle);
            GUI.Button(AnnouncementBackRect, Localization.T("ZURÜCK", "BACK"), buttonStyle);
        }

        /// <summary>
        /// Handles keyboard input, then one pointer action. Presses on the four text fields focus
        /// them; the icon insert button acts next; everything else first drops focus. Back works
        /// even without a draft; the list, type, icon, toggle and action buttons need one.
        /// </summary>
        private void UpdateAnnouncementAdministrationInput()
        {
            UpdateAnnouncementAdministrationKeyboard();
            if (!TryGetPointerPress(out Vector2 point)) return;
            if (AnnouncementTitleRect.Contains(point)) { FocusAnnouncementAdministrationField(AnnouncementAdministrationField.Title); return; }
            if (AnnouncementMessageRect.Contains(point)) { FocusAnnouncementAdministrationField(AnnouncementAdministrationField.Message); return; }
            if (AnnouncementStartRect.Contains(point)) { FocusAnnouncementAdministrationField(AnnouncementAdministrationField.Start); return; }
            if (AnnouncementEndRect.Contains(point)) { FocusAnnouncementAdministrationField(AnnouncementAdministrationField.End); return; }
            // Inserting an icon keeps the message focus and its cursor, so it is taken before the
            // blur below.
            if (AnnouncementInsertIconRect.Contains(point)) { InsertSelectedAnnouncementIcon(); return; }
            BlurAnnouncementAdministrationField();
            if (AnnouncementBackRect.Contains(point)) { screen = ScreenMode.MessagingAdministration; return; }
            if (adminAnnouncementDraft == null) return;
            if (AnnouncementListRect.Contains(point))
            {
                // The row index uses the list scroll offset: a press 130 units below the list top
                // with no scroll gives floor(130 / 58) = 2. Presses below the last row are
                // ignored.
                int index = Mathf.FloorToInt((point.y - AnnouncementListRect.y + adminAnnouncementListScroll.y) / 58f);
                if (index < adminAnnouncements.Count) SelectAdminAnnouncement(adminAnnouncements[index]);
                return;
            }
            for (int i = 0; i < AnnouncementTypes.Length; i++)
                if (AnnouncementTypeRect(i).Contains(point)) { adminAnnouncementDraft.Type = AnnouncementTypes[i]; return; }
            if (AnnouncementIconGridRect.Contains(point))
            {
                // The grid index is row * 5 + column, the same layout as in the Draw method: a
                // press 50 units down and 100 across gives 1 * 5 + 2 = 7. Indexes past the last
                // icon are ignored.
                int icon = Mathf.FloorToInt((point.y - AnnouncementIconGridRect.y) / 44f) * 5 + Mathf.FloorToInt((point.x - AnnouncementIconGridRect.x) / 44f);
                if (icon < ArcBattleAnnouncementIconIds.All.Length) adminAnnouncementDraft.IconId = ArcBattleAnnouncementIconIds.All[icon];
            }
            else if (AnnouncementBlockRect.Contains(point)) adminAnnouncementDraft.BlockGameplay = !adminAnnouncementDraft.BlockGameplay;
            else if (AnnouncementEveryLoginRect.Contains(point)) adminAnnouncementDraft.ShowOnEveryLogin = !adminAnnouncementDraft.ShowOnEveryLogin;
            else if (AnnouncementActiveRect.Contains(point)) adminAnnouncementDraft.Active = !adminAnnouncementDraft.Active;
            else if (AnnouncementNewRect.Contains(point) && !announcementBusy) NewAdminAnnouncement();
            else if (AnnouncementSaveRect.Contains(point)) SaveAdminAnnouncement();
            else if (AnnouncementDeleteRect.Contains(point)) DeleteAdminAnnouncement();
            else if (AnnouncementRefreshRect.Contains(point)) LoadAdminAnnouncements();
        }

        /// <summary>
        /// Starts an unsaved News draft, active, running from now to seven days from now, with the
        /// default icon for its type. The start and end texts use the same "yyyy-MM-dd HH:mm"
        /// format that SaveAdminAnnouncement parses.
        /// </summary>
        private void NewAdminAnnouncement()
        {
            BlurAnnouncementAdministrationField();
            DateTime startsAt = DateTime.UtcNow;
            adminAnnouncementDraft = new ArcBattleAnnouncement
            {
                Type = "News",
                IconId = ArcBattleAnnouncementIconIds.DefaultForType("News"),
                Active = true,
                StartsAtUtc = startsAt,
                EndsAtUtc = startsAt.AddDays(7d)
            };
            adminAnnouncementStart = startsAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            adminAnnouncementEnd = startsAt.AddDays(7d).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            announcementAdministrationMessageScroll = Vector2.zero;
            // -1 never equals a real cursor, so the message view follows the caret again once the
            // message field is focused.
            announcementAdministrationLastVisibleCursor = -1;
            adminAnnouncementMessage = string.Empty;
        }

        /// <summary>
        /// Replaces the local list with the list from announcementService. The list is cleared
        /// before the await, so it is empty while loading and stays empty if the request fails.
        /// </summary>
        private async void LoadAdminAnnouncements()
        {
            if (announcementBusy) return;
            announcementBusy = true;
            try
            {
                adminAnnouncements.Clear();
                adminAnnouncements.AddRange(await announcementService.GetAdminAsync());
                adminAnnouncementMessage = Localization.T("Meldungen geladen.", "Announcements loaded.");
            }
            catch (System.Exception error) { adminAnnouncementMessage = error.Message; }
            finally { announcementBusy = false; }
        }

        /// <summary>
        /// Loads an announcement into the editor as a copy, so edits do not change the list entry
        /// until a save returns fresh data. A missing icon is filled with the default for its type,
        /// which matches what the Draw method highlights.
        /// </summary>
        private void SelectAdminAnnouncement(ArcBattleAnnouncement announcement)
        {
            BlurAnnouncementAdministrationField();
            adminAnnouncementDraft = new ArcBattleAnnouncement
            {
                Id = announcement.Id,
                Title = announcement.Title,
                Message = announcement.Message,
                Type = announcement.Type,
                IconId = string.IsNullOrWhiteSpace(announcement.IconId)
                    ? ArcBattleAnnouncementIconIds.DefaultForType(announcement.Type)
                    : announcement.IconId,
                StartsAtUtc = announcement.StartsAtUtc,
                EndsAtUtc = announcement.EndsAtUtc,
                Active = announcement.Active,
                BlockGameplay = announcement.BlockGameplay,
                ShowOnEveryLogin = announcement.ShowOnEveryLogin,
                UpdatedAtUtc = announcement.UpdatedAtUtc
            };
            // Start and end are edited as text and parsed back only when saving.
            adminAnnouncementStart = announcement.StartsAtUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            adminAnnouncementEnd = announcement.EndsAtUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            announcementAdministrationMessageScroll = Vector2.zero;
            announcementAdministrationLastVisibleCursor = -1;
            adminAnnouncementMessage = string.Empty;
        }

        /// <summary>
        /// Validates the start and end texts, writes them into the draft, saves it and shows the
        /// list the server returns. Both texts must match "yyyy-MM-dd HH:mm" exactly; otherwise
        /// only a format hint is shown and nothing is sent.
        /// </summary>
        private async void SaveAdminAnnouncement()
        {
            if (announcementBusy || adminAnnouncementDraft == null) return;
            // AssumeUniversal with AdjustToUniversal reads the text as UTC and returns a DateTime
            // of kind Utc, so the local time zone does not shift it.
            if (!DateTime.TryParseExact(adminAnnouncementStart, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime start)
                || !DateTime.TryParseExact(adminAnnouncementEnd, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime end))
            { adminAnnouncementMessage = Localization.T("Zeitformat: JJJJ-MM-TT HH:mm (UTC)", "Time format: YYYY-MM-DD HH:mm (UTC)"); return; }
            adminAnnouncementDraft.StartsAtUtc = start;
            adminAnnouncementDraft.EndsAtUtc = end;
            // The Id and the every-login flag are taken before the await, because the draft is
            // replaced when the result is selected.
            string savedId = adminAnnouncementDraft.Id;
            bool requestedEveryLogin = adminAnnouncementDraft.ShowOnEveryLogin;
            announcementBusy = true;
            try
            {
                var saved = await announcementService.SaveAdminAsync(adminAnnouncementDraft);
                adminAnnouncements.Clear();
                adminAnnouncements.AddRange(saved);
                // A draft without an Id is new, so the first item of the returned list is
                // selected; otherwise the item with the same Id is.
                var selected = string.IsNullOrWhiteSpace(savedId)
                    ? saved.FirstOrDefault()
                    : saved.FirstOrDefault(item => item.Id == savedId);
                if (selected != null) SelectAdminAnnouncement(selected);
                // When every-login was requested but the returned item does not have it, the throw
                // makes the catch below show the explanation. The list and selection have already
                // been updated by then, so the editor shows what the server actually stored.
                if (requestedEveryLogin && selected?.ShowOnEveryLogin != true)
                    throw new InvalidOperationException(Localization.T("Der Server hat 'Bei jedem Login' nicht gespeichert. Das Cloud-Code-Modul muss aktualisiert werden.", "The server did not save 'Every login'. The Cloud Code module must be updated."));
                adminAnnouncementMessage = Localization.T("Meldung gespeichert.", "Announcement saved.");
            }
            catch (System.Exception error) { adminAnnouncementMessage = error.Message; }
            finally { announcementBusy = false; }
        }

        /// <summary>
        /// Deletes the draft's announcement on the server, shows the remaining list and starts a
        /// fresh draft. A draft without an Id has never been saved, so nothing is sent.
        /// </summary>
        private async void DeleteAdminAnnouncement()
        {
            if (announcementBusy || string.IsNullOrWhiteSpace(adminAnnouncementDraft?.Id)) return;
            announcementBusy = true;
            try
            {
                var saved = await announcementService.DeleteAdminAsync(adminAnnouncementDraft.Id);
                adminAnnouncements.Clear();
                adminAnnouncements.AddRange(saved);
                NewAdminAnnouncement();
                adminAnnouncementMessage = Localization.T("Meldung gelöscht.", "Announcement deleted.");
            }
            catch (System.Exception error) { adminAnnouncementMessage = error.Message; }
            finally { announcementBusy = false; }
        }

        /// <summary>
        /// Focuses a field with its whole text selected, so the next character replaces it. Start
        /// and End open a touch keyboard with a numbers-and-punctuation layout, and only the
        /// message field opens it as multiline.
        /// </summary>
        private void FocusAnnouncementAdministrationField(AnnouncementAdministrationField field)
        {
            announcementAdministrationField = field;
            string text = GetAnnouncementAdministrationField(field);
            announcementAdministrationCursor = text.Length;
            // With the anchor at 0 and the cursor at the end, focusing a field selects all of its
            // text, so typing replaces it. An empty field has nothing to select and gets no anchor.
            announcementAdministrationSelectionAnchor = text.Length > 0 ? 0 : -1;
            if (field == AnnouncementAdministrationField.Message)
                announcementAdministrationLastVisibleCursor = -1;
            if (TouchScreenKeyboard.isSupported)
                announcementAdministrationTouchKeyboard = TouchScreenKeyboard.Open(
                    text,
                    field == AnnouncementAdministrationField.Start || field == AnnouncementAdministrationField.End
                        ? TouchScreenKeyboardType.NumbersAndPunctuation : TouchScreenKeyboardType.Default,
                    false,
                    multiline: field == AnnouncementAdministrationField.Message);
        }

        /// <summary>
        /// Ends editing: no focused field, no selection and no touch keyboard reference. The scroll
        /// state and the draft stay as they are.
        /// </summary>
        private void BlurAnnouncementAdministrationField()
        {
            announcementAdministrationField = AnnouncementAdministrationField.None;
            announcementAdministrationSelectionAnchor = -1;
            announcementAdministrationTouchKeyboard = null;
        }

        /// <summary>
        /// Title and Message come from the draft, while Start and End come from the separate text
        /// fields that are parsed only on save. Null is returned as empty so callers can use Length
        /// and Insert directly.
        /// </summary>
        private string GetAnnouncementAdministrationField(AnnouncementAdministrationField field)
        {
            switch (field)
            {
                case AnnouncementAdministrationField.Title: return adminAnnouncementDraft?.Title ?? string.Empty;
                case AnnouncementAdministrationField.Message: return adminAnnouncementDraft?.Message ?? string.Empty;
                case AnnouncementAdministrationField.Start: return adminAnnouncementStart ?? string.Empty;
                case AnnouncementAdministrationField.End: return adminAnnouncementEnd ?? string.Empty;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Writes an edited value back. A missing draft is created first so a write is never lost.
        /// None matches no case and changes nothing.
        /// </summary>
        private void SetAnnouncementAdministrationField(AnnouncementAdministrationField field, string value)
        {
            value = value ?? string.Empty;
            if (adminAnnouncementDraft == null) adminAnnouncementDraft = new ArcBattleAnnouncement();
            switch (field)
            {
                case AnnouncementAdministrationField.Title: adminAnnouncementDraft.Title = value; break;
                case AnnouncementAdministrationField.Message: adminAnnouncementDraft.Message = value; break;
                case AnnouncementAdministrationField.Start: adminAnnouncementStart = value; break;
                case AnnouncementAdministrationField.End: adminAnnouncementEnd = value; break;
            }
        }

        /// <summary>
        /// Inserts a "[icon:id]" token for the selected icon, or the type's default icon, at the
        /// message cursor. If the message was not focused, it becomes focused with the cursor at
        /// the end and no selection, so the token is appended.
        /// </summary>
        private void InsertSelectedAnnouncementIcon()
        {
            if (adminAnnouncementDraft == null)
                adminAnnouncementDraft = new ArcBattleAnnouncement();
            string iconId = string.IsNullOrWhiteSpace(adminAnnouncementDraft.IconId)
                ? ArcBattleAnnouncementIconIds.DefaultForType(adminAnnouncementDraft.Type)
                : adminAnnouncementDraft.IconId;
            string token = "[icon:" + iconId + "]";
            string value = adminAnnouncementDraft.Message ?? string.Empty;
            if (announcementAdministrationField != AnnouncementAdministrationField.Message)
            {
                announcementAdministrationField = AnnouncementAdministrationField.Message;
                announcementAdministrationCursor = value.Length;
                announcementAdministrationSelectionAnchor = -1;
            }

            // A selection is replaced by the token; the helper also moves the cursor to the start
            // of the removed range.
            value = DeleteAnnouncementAdministrationSelection(value);
            announcementAdministrationCursor = Mathf.Clamp(announcementAdministrationCursor, 0, value.Length);
            // The token is only inserted when the whole message still fits in 4000 characters;
            // otherwise the message text is left as it was.
            if (value.Length + token.Length > AnnouncementAdministrationLimit(AnnouncementAdministrationField.Message))
                return;
            adminAnnouncementDraft.Message = value.Insert(announcementAdministrationCursor, token);
            announcementAdministrationCursor += token.Length;
        }

        /// <summary>
        /// Gives the maximum length per field. Start and End hold 16 characters, the length of
        /// "yyyy-MM-dd HH:mm". None gives 0, which makes any text input to it fail the limit check.
        /// </summary>
        private static int AnnouncementAdministrationLimit(AnnouncementAdministrationField field)
        {
            switch (field)
            {
                case AnnouncementAdministrationField.Title: return 120;
                case AnnouncementAdministrationField.Message: return 4000;
                case AnnouncementAdministrationField.Start: return 16;
                case AnnouncementAdministrationField.End: return 16;
                default: return 0;
            }
        }

        /// <summary>
        /// Handles one typed character for the focused announcement field. As on the notification
        /// screen, control characters and characters with Ctrl held are ignored.
        /// </summary>
        private void OnAnnouncementAdministrationTextInput(char character)
        {
            if (announcementAdministrationField == AnnouncementAdministrationField.None || char.IsControl(character)) return;
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)) return;
            // A selection is removed before the limit check, so typing over a selection works even
            // in a full field: a full 16-character Start field that is all selected becomes the
            // single typed character.
            string value = DeleteAnnouncementAdministrationSelection(GetAnnouncementAdministrationField(announcementAdministrationField));
            int limit = AnnouncementAdministrationLimit(announcementAdministrationField);
            if (value.Length >= limit) return;
            announcementAdministrationCursor = Mathf.Clamp(announcementAdministrationCursor, 0, value.Length);
            // Inserts at the cursor and then moves the cursor past the new character.
            SetAnnouncementAdministrationField(announcementAdministrationField, value.Insert(announcementAdministrationCursor++, character.ToString()));
        }

        /// <summary>
        /// Moves the cursor to a clamped target. When selecting, the anchor is set at the first
        /// move and kept on later moves, so the selection grows from where it began. A move without
        /// selecting drops the selection.
        /// </summary>
        private void MoveAnnouncementAdministrationCursor(int target, bool selecting)
        {
            if (selecting)
            {
                if (announcementAdministrationSelectionAnchor < 0)
                    announcementAdministrationSelectionAnchor = announcementAdministrationCursor;
            }
            else
            {
                announcementAdministrationSelectionAnchor = -1;
            }
            string value = GetAnnouncementAdministrationField(announcementAdministrationField);
            announcementAdministrationCursor = Mathf.Clamp(target, 0, value.Length);
        }

        /// <summary>
        /// Removes the selected characters between the anchor and the cursor, puts the cursor at
        /// the start of the removed range and drops the anchor. Without a selection the value is
        /// returned unchanged.
        /// </summary>
        private string DeleteAnnouncementAdministrationSelection(string value)
        {
            if (!HasTextSelection(announcementAdministrationSelectionAnchor, announcementAdministrationCursor)) return value;
            TextSelectionRange(announcementAdministrationSelectionAnchor, announcementAdministrationCursor, out int start, out int end);
            announcementAdministrationCursor = start;
            announcementAdministrationSelectionAnchor = -1;
            return value.Remove(start, end - start);
        }

        /// <summary>
        /// Finds the cursor one line up (direction below 0) or down, keeping the column where the
        /// target line is long enough and going to its end otherwise. Only '\n' separates lines, so
        /// wrapped lines count as one. For "ab\ncdef\ng" with cursor 6 (column 3 of "cdef"), up
        /// gives 2, the end of "ab", and down gives 9, the end of "g".
        /// </summary>
        private static int AnnouncementAdministrationVerticalCursor(string value, int cursor, int direction)
        {
            cursor = Mathf.Clamp(cursor, 0, value.Length);
            int currentStart = cursor == 0 ? 0 : value.LastIndexOf('\n', cursor - 1) + 1;
            int column = cursor - currentStart;
            if (direction < 0)
            {
                // Up from the first line goes to the start of the text.
                if (currentStart == 0) return 0;
                int previousEnd = currentStart - 1;
                // previousEnd is the newline that ends the line above; searching back from the
                // character before it finds that line's start, and previousEnd 0 means the text
                // begins with an empty line.
                int previousStart = previousEnd == 0 ? 0 : value.LastIndexOf('\n', previousEnd - 1) + 1;
                return previousStart + Mathf.Min(column, previousEnd - previousStart);
            }
            int nextEnd = value.IndexOf('\n', cursor);
            // Down from the last line goes to the end of the text.
            if (nextEnd < 0) return value.Length;
            int nextStart = nextEnd + 1;
            int nextNewline = value.IndexOf('\n', nextStart);
            int nextLineEnd = nextNewline < 0 ? value.Length : nextNewline;
            return nextStart + Mathf.Min(column, nextLineEnd - nextStart);
        }
    }
}
