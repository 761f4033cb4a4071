/*
 * Runs the bug report popup and the admin screens reached from the messaging menu, all drawn with
 * immediate-mode GUI. The Draw methods only render; they ignore GUI.Button results. The matching
 * Update...Input methods hit-test the same Rects against a pointer press each frame and change
 * state. Bug report text entry does not use the GUI fields' return values: a focused-field enum
 * and a cursor index hold the edit position, and typed keys, pasted text and touch keyboard text
 * are written back through a setter that truncates to per-field limits. Async void handlers call
 * the bug report and messaging services, block overlapping calls with busy flags cleared in
 * finally, and show any failure as status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
using System.Security.Cryptography;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using Unity.Netcode;
using Unity.Collections;
using Unity.Multiplayer;
using Unity.Services.Multiplayer;
using Unity.Services.CloudSave;
using Unity.Services.Leaderboards;
using Unity.Services.Leaderboards.Models;
using Unity.Services.Core;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.Authentication;
using Unity.Services.CloudCode;

namespace ArchBattle
{
    public sealed partial class ArchBattleGame : MonoBehaviour
    {
        private void DrawBugReportPopup()
        {
            // GUI.enabled is forced on so the popup renders normally even if the caller had
            // disabled controls. The saved value is restored on both exits, including the early
            // return after the confirmation view.
            var oldEnabled = GUI.enabled; GUI.enabled = true;
            // A dark overlay covers the whole design area so the screen behind is dimmed.
            DrawSolidRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0, 0, 0, 0.86f));
            DrawSignalWindowFrame(BugReportPanelRect, new Color32(3, 15, 26, 253));
            GUI.Label(new Rect(205, 42, 870, 48), Localization.T("FEHLER MELDEN", "REPORT A BUG"), popupTitleStyle);
            // After a successful send the form is replaced by a confirmation showing the reference
            // number.
            if (bugReportSubmitted)
            {
                GUIStyle confirmation = new GUIStyle(popupTitleStyle) { fontSize = 28, wordWrap = true };
                GUIStyle reference = new GUIStyle(rankingTitleStyle) { fontSize = 24, alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(250, 175, 780, 58), Localization.T("Danke! Dein Bugreport wurde gespeichert.", "Thank you! Your bug report has been saved."), confirmation);
                GUI.Label(new Rect(350, 242, 580, 42), Localization.T("REFERENZ: ", "REFERENCE: ") + submittedBugReportReference, reference);
                GUI.Label(new Rect(290, 315, 700, 72), Localization.T("Falls ein Screenshot hilfreich ist, sende ihn bitte per E-Mail. Betreff und Spielername werden vorbereitet.", "If a screenshot would help, please send it by email. Subject and player name will be prepared."), subtitleStyle);
                GUI.Button(new Rect(350, 460, 280, 55), Localization.T("SCREENSHOT PER E-MAIL", "EMAIL SCREENSHOT"), difficultyButtonStyle);
                GUI.Button(new Rect(650, 460, 280, 55), Localization.T("SCHLIESSEN", "CLOSE"), difficultyButtonStyle);
                GUI.enabled = oldEnabled; return;
            }
            GUIStyle fieldLabel = new GUIStyle(rankingHeaderStyle) { fontSize = 18, alignment = TextAnchor.MiddleLeft };
            GUIStyle field = new GUIStyle(GUI.skin.textField) { fontSize = 16, alignment = TextAnchor.MiddleLeft };
            GUIStyle text = new GUIStyle(GUI.skin.textArea) { fontSize = 16, alignment = TextAnchor.UpperLeft, wordWrap = true };
            GUI.Label(new Rect(195, 104, 195, 30), Localization.T("SPIELERNAME", "PLAYER NAME"), fieldLabel);
            // maxLength is one more than the field limit (41 against 40 from BugReportFieldLimit)
            // because the shown string carries the extra "|" cursor character when focused. The
            // real text lives in the field variables and is never taken from TextField's return.
            GUI.TextField(BugReportPlayerNameRect, BugReportTextDisplay(BugReportField.PlayerName, bugReportPlayerName), 41, field);
            GUI.Label(new Rect(195, 148, 195, 30), Localization.T("ABSENDER-E-MAIL", "SENDER EMAIL"), fieldLabel);
            GUI.TextField(BugReportEmailRect, BugReportTextDisplay(BugReportField.Email, bugReportEmail), 161, field);
            GUI.Label(new Rect(195, 192, 195, 30), Localization.T("KATEGORIE", "CATEGORY"), fieldLabel);
            // categories holds the stored value and labels the localized caption at the same
            // index. The selected style compares against the stored English value, so switching
            // language keeps the selection.
            string[] categories = { "Gameplay", "Graphics", "Network", "Other" };
            string[] labels = Localization.Current == GameLanguage.German ? new[] { "GAMEPLAY", "GRAFIK", "NETZWERK", "SONSTIGES" } : new[] { "GAMEPLAY", "GRAPHICS", "NETWORK", "OTHER" };
            for (int i = 0; i < categories.Length; i++)
                GUI.Button(BugReportCategoryRect(i), labels[i], bugReportCategory == categories[i] ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Label(new Rect(195, 236, 195, 30), Localization.T("BETREFF", "SUBJECT"), fieldLabel);
            GUI.TextField(BugReportSubjectRect, BugReportTextDisplay(BugReportField.Subject, bugReportSubject), 121, field);
            GUI.Label(new Rect(195, 284, 195, 30), Localization.T("BESCHREIBUNG", "DESCRIPTION"), fieldLabel);
            GUI.TextArea(BugReportDescriptionRect, BugReportTextDisplay(BugReportField.Description, bugReportDescription), 4001, text);
            GUI.Label(new Rect(195, 380, 195, 30), Localization.T("SCHRITTE", "STEPS"), fieldLabel);
            GUI.TextArea(BugReportStepsRect, BugReportTextDisplay(BugReportField.Steps, bugReportSteps), 3001, text);
            GUI.Label(new Rect(195, 468, 195, 30), Localization.T("ERWARTET", "EXPECTED"), fieldLabel);
            GUI.TextArea(BugReportExpectedRect, BugReportTextDisplay(BugReportField.Expected, bugReportExpected), 1501, text);
            GUI.Label(new Rect(195, 536, 195, 30), Localization.T("TATSÄCHLICH", "ACTUAL"), fieldLabel);
            GUI.TextArea(BugReportActualRect, BugReportTextDisplay(BugReportField.Actual, bugReportActual), 1501, text);
            // For None, BugReportFieldRect yields Rect.zero, so the check skips the outline
            // instead of drawing it at the origin.
            Rect focusedFieldRect = BugReportFieldRect(bugReportField);
            if (bugReportField != BugReportField.None) DrawCellOutline(focusedFieldRect, Cyan, 2f);
            GUI.Label(new Rect(195, 596, 300, 27), Localization.T("E-Mail nur für Rückfragen.", "Email only for follow-up."), controlHintStyle);
            GUI.Label(new Rect(500, 596, 560, 27), bugReportMessage, controlHintStyle);
            GUI.Button(BugReportEmailScreenshotRect, Localization.T("SCREENSHOT PER E-MAIL", "EMAIL SCREENSHOT"), difficultyButtonStyle);
            // Send only looks disabled while a submission runs. Clicks reach SubmitBugReport
            // through hit-testing, not through this button, so SubmitBugReport checks
            // bugReportBusy itself.
            GUI.enabled = !bugReportBusy; GUI.Button(BugReportSendRect, Localization.T("SENDEN", "SEND"), difficultyButtonStyle); GUI.enabled = true;
            GUI.Button(BugReportCloseRect, Localization.T("SCHLIESSEN", "CLOSE"), difficultyButtonStyle);
            GUI.enabled = oldEnabled;
        }
        private void UpdateBugReportPopupInput()
        {
            // Keyboard and touch keyboard text are applied every frame before any click is
            // handled, so a click that moves focus acts on text already updated this frame.
            UpdateBugReportKeyboard();
            if (!TryGetPointerPress(out Vector2 point)) return;
            // The confirmation repeats the Rects of its two buttons from DrawBugReportPopup.
            if (bugReportSubmitted)
            {
                if (new Rect(350, 460, 280, 55).Contains(point)) OpenBugReportScreenshotEmail();
                else if (new Rect(650, 460, 280, 55).Contains(point)) CloseBugReportPopup();
                return;
            }
            // Walks the enum values from PlayerName through Actual. A click inside any field's
            // Rect focuses that field and ends handling of this press.
            for (BugReportField field = BugReportField.PlayerName; field <= BugReportField.Actual; field++)
                if (BugReportFieldRect(field).Contains(point)) { FocusBugReportField(field); return; }
            // A click outside every field drops focus before the category and button checks run.
            BlurBugReportField();
            // Same order as the categories drawn in DrawBugReportPopup.
            string[] categories = { "Gameplay", "Graphics", "Network", "Other" };
            for (int i = 0; i < categories.Length; i++)
                if (BugReportCategoryRect(i).Contains(point)) { bugReportCategory = categories[i]; PlayUi(); return; }
            if (BugReportEmailScreenshotRect.Contains(point)) OpenBugReportScreenshotEmail();
            else if (BugReportSendRect.Contains(point)) SubmitBugReport();
            else if (BugReportCloseRect.Contains(point)) CloseBugReportPopup();
        }
        /// <summary>
        /// Buttons step 165 px and are 155 px wide, leaving a 10 px gap: index 0 starts at x 405
        /// and index 3 at 900.
        /// </summary>
        private static Rect BugReportCategoryRect(int index) => new Rect(405 + index * 165, 190, 155, 34);
        /// <summary>
        /// The same Rect serves both drawing and click hit-testing. None maps to Rect.zero.
        /// </summary>
        private static Rect BugReportFieldRect(BugReportField field) => field switch
        {
            BugReportField.PlayerName => BugReportPlayerNameRect,
            BugReportField.Email => BugReportEmailRect,
            BugReportField.Subject => BugReportSubjectRect,
            BugReportField.Description => BugReportDescriptionRect,
            BugReportField.Steps => BugReportStepsRect,
            BugReportField.Expected => BugReportExpectedRect,
            BugReportField.Actual => BugReportActualRect,
            _ => Rect.zero
        };
        /// <summary>
        /// None yields an empty string, so callers can take Length without a null check.
        /// </summary>
        private string GetBugReportField(BugReportField field) => field switch
        {
            BugReportField.PlayerName => bugReportPlayerName,
            BugReportField.Email => bugReportEmail,
            BugReportField.Subject => bugReportSubject,
            BugReportField.Description => bugReportDescription,
            BugReportField.Steps => bugReportSteps,
            BugReportField.Expected => bugReportExpected,
            BugReportField.Actual => bugReportActual,
            _ => string.Empty
        };
        /// <summary>
        /// Every write to a bug report field goes through here, so each limit from
        /// BugReportFieldLimit holds wherever the text came from. None matches no case and changes
        /// nothing.
        /// </summary>
        private void SetBugReportField(BugReportField field, string value)
        {
            value = LimitText(value, BugReportFieldLimit(field));
            switch (field)
            {
                case BugReportField.PlayerName: bugReportPlayerName = value; break;
                case BugReportField.Email: bugReportEmail = value; break;
                case BugReportField.Subject: bugReportSubject = value; break;
                case BugReportField.Description: bugReportDescription = value; break;
                case BugReportField.Steps: bugReportSteps = value; break;
                case BugReportField.Expected: bugReportExpected = value; break;
                case BugReportField.Actual: bugReportActual = value; break;
            }
        }
        /// <summary>
        /// Limits are in characters. None gives 0.
        /// </summary>
        private static int BugReportFieldLimit(BugReportField field) => field switch
        {
            BugReportField.PlayerName => 40,
            BugReportField.Email => 160,
            BugReportField.Subject => 120,
            BugReportField.Description => 4000,
            BugReportField.Steps => 3000,
            BugReportField.Expected => 1500,
            BugReportField.Actual => 1500,
            _ => 0
        };
        /// <summary>
        /// Only these four fields take Enter as a newline and open the touch keyboard in multiline
        /// mode. The other three treat Enter as leaving the field.
        /// </summary>
        private static bool IsMultilineBugReportField(BugReportField field) => field is BugReportField.Description or BugReportField.Steps or BugReportField.Expected or BugReportField.Actual;
        /// <summary>
        /// Focusing puts the cursor at the end of the current text. Where a touch keyboard exists,
        /// one opens seeded with that text, using the email layout for the Email field. The false
        /// argument turns autocorrection off, and the last argument sets multiline.
        /// </summary>
        private void FocusBugReportField(BugReportField field)
        {
            bugReportField = field;
            string value = GetBugReportField(field);
            bugReportTextCursor = value.Length;
            if (TouchScreenKeyboard.isSupported)
                bugReportTouchKeyboard = TouchScreenKeyboard.Open(value, field == BugReportField.Email ? TouchScreenKeyboardType.EmailAddress : TouchScreenKeyboardType.Default, false, IsMultilineBugReportField(field));
        }
        /// <summary>
        /// Clearing the keyboard reference stops UpdateBugReportKeyboard from copying its text
        /// back. The keyboard object itself is not closed here.
        /// </summary>
        private void BlurBugReportField()
        {
            bugReportField = BugReportField.None;
            bugReportTouchKeyboard = null;
        }
        /// <summary>
        /// Only the focused field shows the "|" marker. The cursor is clamped first, so a stale
        /// index such as 12 on a 10-character value inserts at the end instead of throwing.
        /// </summary>
        private string BugReportTextDisplay(BugReportField field, string value)
        {
            value ??= string.Empty;
            if (bugReportField != field) return value;
            int cursor = Mathf.Clamp(bugReportTextCursor, 0, value.Length);
            return value.Insert(cursor, "|");
        }
        /// <summary>
        /// Adds one typed character at the cursor. Control characters are dropped because
        /// Backspace, Delete and Enter are handled in UpdateBugReportKeyboard. Nothing is inserted
        /// while Ctrl is held, so Ctrl+V does not also type a "v".
        /// </summary>
        private void OnBugReportTextInput(char character)
        {
            if (bugReportField == BugReportField.None || char.IsControl(character)) return;
            var keyboard = Keyboard.current;
            if (keyboard is not null && (keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed)) return;
            string value = GetBugReportField(bugReportField);
            // A full field ignores the key instead of letting SetBugReportField cut off the end of
            // the text.
            if (value.Length >= BugReportFieldLimit(bugReportField)) return;
            bugReportTextCursor = Mathf.Clamp(bugReportTextCursor, 0, value.Length);
            // The post-increment inserts at the old cursor position, then moves the cursor past
            // the new character.
            SetBugReportField(bugReportField, value.Insert(bugReportTextCursor++, character.ToString()));
        }
        private void UpdateBugReportKeyboard()
        {
            // While a touch keyboard is open, its text replaces the field each frame and the
            // cursor goes to the end. Once its status is anything but Visible, such as done or
            // canceled, focus is dropped.
            if (bugReportTouchKeyboard is not null && bugReportField != BugReportField.None)
            {
                string touchedText = LimitText(bugReportTouchKeyboard.text, BugReportFieldLimit(bugReportField));
                SetBugReportField(bugReportField, touchedText);
                bugReportTextCursor = touchedText.Length;
                if (bugReportTouchKeyboard.status != TouchScreenKeyboard.Status.Visible) BlurBugReportField();
            }
            // Hardware keys act only on a focused field. The cursor is clamped because the text
            // may have been shortened since the cursor was set.
            var keyboard = Keyboard.current; if (keyboard is null || bugReportField == BugReportField.None) return;
            string value = GetBugReportField(bugReportField);
            bugReportTextCursor = Mathf.Clamp(bugReportTextCursor, 0, value.Length);
            // Paste inserts only what fits. With the Subject limit of 120 and 115 characters
            // present, availableLength is 5, so a 20-character clipboard adds its first 5
            // characters and moves the cursor 5. The return skips all other keys this frame.
            if ((keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) && keyboard.vKey.wasPressedThisFrame)
            {
                string pasted = GUIUtility.systemCopyBuffer ?? string.Empty;
                int availableLength = BugReportFieldLimit(bugReportField) - value.Length;
                pasted = LimitText(pasted, Mathf.Max(0, availableLength));
                SetBugReportField(bugReportField, value.Insert(bugReportTextCursor, pasted));
                bugReportTextCursor += pasted.Length;
                return;
            }
            // Arrow, Home and End keys only move the cursor, kept between 0 and the text length.
            if (keyboard.leftArrowKey.wasPressedThisFrame) bugReportTextCursor = Mathf.Max(0, bugReportTextCursor - 1);
            if (keyboard.rightArrowKey.wasPressedThisFrame) bugReportTextCursor = Mathf.Min(value.Length, bugReportTextCursor + 1);
            if (keyboard.homeKey.wasPressedThisFrame) bugReportTextCursor = 0;
            if (keyboard.endKey.wasPressedThisFrame) bugReportTextCursor = value.Length;
            // Backspace removes the character before the cursor and moves it back. Delete removes
            // the character after it and leaves the cursor. At most one of the two applies per
            // frame.
            if (keyboard.backspaceKey.wasPressedThisFrame && bugReportTextCursor > 0) { SetBugReportField(bugReportField, value.Remove(bugReportTextCursor - 1, 1)); bugReportTextCursor--; }
            else if (keyboard.deleteKey.wasPressedThisFrame && bugReportTextCursor < value.Length) SetBugReportField(bugReportField, value.Remove(bugReportTextCursor, 1));
            // Enter adds a newline only in a multiline field with room left. Enter in a
            // single-line field or a full multiline field, and Tab in any field, falls to the else
            // branch and drops focus.
            if ((keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) && IsMultilineBugReportField(bugReportField) && value.Length < BugReportFieldLimit(bugReportField))
            {
                // The field is read again because Backspace or Delete earlier in this frame may
                // have changed it.
                value = GetBugReportField(bugReportField); bugReportTextCursor = Mathf.Clamp(bugReportTextCursor, 0, value.Length);
                SetBugReportField(bugReportField, value.Insert(bugReportTextCursor++, "\n"));
            }
            else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame || keyboard.tabKey.wasPressedThisFrame) BlurBugReportField();
        }

        /// <summary>
        /// The busy flag blocks a second submission during the await, and all failures are caught
        /// below so the async void cannot throw into the caller.
        /// </summary>
        private async void SubmitBugReport()
        {
            if (bugReportBusy) return;
            // Steps, expected and actual results may stay empty; only these three fields must have
            // content.
            if (string.IsNullOrWhiteSpace(bugReportPlayerName) || string.IsNullOrWhiteSpace(bugReportSubject) || string.IsNullOrWhiteSpace(bugReportDescription))
            {
                bugReportMessage = Localization.T("Spielername, Betreff und Beschreibung sind Pflichtfelder.", "Player name, subject and description are required."); return;
            }
            string email = bugReportEmail.Trim(); int separator = email.IndexOf('@');
            if (email.Length < 5 || separator < 1 || separator != email.LastIndexOf('@') || separator + 2 > email.Length || email.IndexOf('.', separator + 2) < separator + 2)
            {
                bugReportMessage = Localization.T("Bitte gib eine gültige E-Mail-Adresse ein.", "Please enter a valid email address."); return;
            }
            // The message line under the form shows progress while the request is pending.
            bugReportBusy = true; bugReportMessage = Localization.T("Bugreport wird gesendet …", "Sending bug report …");
            // On failure the exception message appears under the form and the entered text stays,
            // so the report can be sent again.
            try
            {
                // Text fields are trimmed before sending. Version, platform and device model come
                // from Unity's Application and SystemInfo.
                var report = await bugReportService.SubmitAsync(new ArcBattleBugReport
                {
                    PlayerName = bugReportPlayerName.Trim(), SenderEmail = email, Category = bugReportCategory,
                    Subject = bugReportSubject.Trim(), Description = bugReportDescription.Trim(), ReproductionSteps = bugReportSteps.Trim(),
                    ExpectedResult = bugReportExpected.Trim(), ActualResult = bugReportActual.Trim(), GameVersion = Application.version,
                    Platform = Application.platform.ToString(), DeviceModel = SystemInfo.deviceModel
                });
                // The returned reference number appears on the confirmation and is prefixed to the
                // screenshot email subject.
                submittedBugReportReference = report.ReferenceNumber;
                bugReportSubmitted = true; PlayUi();
            }
            catch (Exception error) { bugReportMessage = error.Message; }
            finally { bugReportBusy = false; }
        }
        private void OpenBugReportScreenshotEmail()
        {
            // The subject falls back to a fixed text if none was entered. After a submission, the
            // reference is prefixed in square brackets.
            string subject = string.IsNullOrWhiteSpace(bugReportSubject) ? "ArcBattle Bugreport Screenshot" : "ArcBattle Bugreport: " + bugReportSubject.Trim();
            if (!string.IsNullOrWhiteSpace(submittedBugReportReference)) subject = "[" + submittedBugReportReference + "] " + subject;
            // With no profile service the null-conditional yields null, which concatenates as
            // empty, so the Player ID line is blank rather than throwing.
            string body = "Player: " + bugReportPlayerName.Trim() + "\nPlayer ID: " + playerProfileService?.PlayerId + "\n\nPlease attach the screenshot.";
            // Uri.EscapeDataString percent-encodes subject and body so spaces, newlines and "&"
            // survive as mailto parameters.
            Application.OpenURL("mailto:arcbattle@studio.example?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));
        }
        /// <summary>
        /// Entering the screen resets selection, scroll and the delete prompt, then starts a load.
        /// </summary>
        private void OpenBugReportAdministration()
        {
            screen = ScreenMode.BugReportAdministration;
            selectedAdminBugReport = null; adminBugReportScroll = Vector2.zero; adminBugReportDeleteConfirmationOpen = false;
            LoadAdminBugReports();
        }
        /// <summary>
        /// Skipped while any admin request is running, since status changes and deletes share the
        /// same flag. The next poll time is set 60 s ahead in unscaled time before the request
        /// starts, so a slow or failing load still pushes it back.
        /// </summary>
        private async void LoadAdminBugReports()
        {
            if (adminBugReportBusy) return;
            nextAdminBugReportPollAt = Time.unscaledTime + 60f;
            adminBugReportBusy = true;
            adminBugReportMessage = Localization.T("Bugreports werden geladen …", "Loading bug reports …");
            try { ApplyAdminBugReports(await bugReportService.GetAdminAsync()); }
            catch (Exception error) { adminBugReportMessage = error.Message; }
            finally { adminBugReportBusy = false; }
        }
        /// <summary>
        /// The selected Id is captured before the list is cleared. After a reload, status change or
        /// delete, the same report stays selected if it still exists; otherwise the first report is
        /// chosen, or null for an empty list. A null list counts as empty.
        /// </summary>
        private void ApplyAdminBugReports(List<ArcBattleBugReport> reports)
        {
            string selectedId = selectedAdminBugReport?.Id;
            adminBugReports.Clear();
            if (reports is not null) adminBugReports.AddRange(reports);
            selectedAdminBugReport = string.IsNullOrWhiteSpace(selectedId) ? adminBugReports.FirstOrDefault() : adminBugReports.FirstOrDefault(item => item.Id == selectedId) ?? adminBugReports.FirstOrDefault();
            UpdateUnreadAdminBugReports();
            // Read marks are written only while the admin screen is showing, so a load that
            // finishes after leaving marks nothing as read.
            if (screen == ScreenMode.BugReportAdministration) MarkSelectedAdminBugReportRead();
            adminBugReportMessage = Localization.T($"{adminBugReports.Count} Bugreports geladen.", $"{adminBugReports.Count} bug reports loaded.");
        }
        /// <summary>
        /// Read flags are keyed by player ID and report ID, so each admin account on the device
        /// keeps its own unread state.
        /// </summary>
        private string AdminBugReportReadKey(ArcBattleBugReport report) => "ArchBattle.BugReportRead." + playerProfileService?.PlayerId + "." + report.Id;
        private void UpdateUnreadAdminBugReports()
        {
            // A report counts as unread until its key holds 1; missing keys default to 0.
            unreadAdminBugReportCount = adminBugReports.Count(report => PlayerPrefs.GetInt(AdminBugReportReadKey(report), 0) == 0);
        }
        private void MarkSelectedAdminBugReportRead()
        {
            if (selectedAdminBugReport is null) return;
            string key = AdminBugReportReadKey(selectedAdminBugReport);
            // Already-read reports return early, avoiding a PlayerPrefs write and save on every
            // click.
            if (PlayerPrefs.GetInt(key, 0) == 1) return;
            PlayerPrefs.SetInt(key, 1); PlayerPrefs.Save(); UpdateUnreadAdminBugReports();
        }
        /// <summary>
        /// The server returns the full list, which goes through ApplyAdminBugReports so selection
        /// and unread count follow the change. The shared busy flag keeps to one admin request at a
        /// time.
        /// </summary>
        private async void SetAdminBugReportStatus(string statusValue)
        {
            if (adminBugReportBusy || selectedAdminBugReport is null) return;
            adminBugReportBusy = true;
            try { ApplyAdminBugReports(await bugReportService.SetStatusAdminAsync(selectedAdminBugReport.Id, statusValue)); }
            catch (Exception error) { adminBugReportMessage = error.Message; }
            finally { adminBugReportBusy = false; }
        }
        /// <summary>
        /// The prompt closes before the request, so a failed delete shows its error in the message
        /// line with the prompt already gone.
        /// </summary>
        private async void DeleteSelectedAdminBugReport()
        {
            if (adminBugReportBusy || selectedAdminBugReport is null) return;
            adminBugReportDeleteConfirmationOpen = false; adminBugReportBusy = true;
            try { ApplyAdminBugReports(await bugReportService.DeleteAdminAsync(selectedAdminBugReport.Id)); }
            catch (Exception error) { adminBugReportMessage = error.Message; }
            finally { adminBugReportBusy = false; }
        }
        /// <summary>
        /// The three status buttons step 250 px, at x 440, 690 and 940.
        /// </summary>
        private static Rect BugReportAdminStatusRect(int index) => new Rect(440 + index * 250, 568, 235, 38f);
        /// <summary>
        /// The title sits on a 24 px line above a framed box of the given height. Empty values show
        /// an em dash.
        /// </summary>
        private static void DrawBugReportAdminText(string title, string value, float y, float height, GUIStyle style)
        {
            GUI.Label(new Rect(440, y, 780, 24), title, style);
            DrawChamferedFrame(new Rect(440, y + 24, 780, height), new Color32(2, 15, 25, 255), new Color32(24, 91, 139, 255), 1f, 5f);
            GUI.Label(new Rect(450, y + 30, 760, height - 12), string.IsNullOrWhiteSpace(value) ? "—" : value, style);
        }
        /// <summary>
        /// Drawn last by DrawBugReportAdministration so it covers the list and details. Its clicks
        /// are checked first in UpdateBugReportAdministrationInput.
        /// </summary>
        private void DrawBugReportDeleteConfirmation()
        {
            DrawSolidRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0, 0, 0, 0.72f));
            DrawSignalWindowFrame(ConfirmPanelRect, new Color32(3, 15, 26, 253));
            GUI.Label(new Rect(440, 260, 400, 55), Localization.T("BUGREPORT LÖSCHEN?", "DELETE BUG REPORT?"), popupTitleStyle);
            GUI.Label(new Rect(445, 330, 390, 55), Localization.T("Dieser Vorgang kann nicht rückgängig gemacht werden.", "This action cannot be undone."), subtitleStyle);
            GUI.Button(ConfirmYesRect, Localization.T("LÖSCHEN", "DELETE"), buttonStyle);
            GUI.Button(ConfirmNoRect, Localization.T("ABBRECHEN", "CANCEL"), buttonStyle);
        }

        /// <summary>
        /// This order must match the labels array in DrawBugReportAdministration, and each index
        /// also picks the button Rect from BugReportAdminStatusRect.
        /// </summary>
        private static readonly string[] BugReportAdminStatuses = { ArcBattleBugReportStatuses.New, ArcBattleBugReportStatuses.InProgress, ArcBattleBugReportStatuses.Resolved };

        private void DrawBugReportAdministration()
        {
            DrawSignalWindowFrame(new Rect(30f, 20f, 1220f, 680f), new Color32(3, 17, 28, 252));
            GUI.Label(new Rect(60f, 25f, 1160f, 40f), "BUG-REPORTS", popupTitleStyle);
            GUI.Label(new Rect(45f, 70f, 365f, 34f), Localization.T($"{unreadAdminBugReportCount} ungelesen · ", $"{unreadAdminBugReportCount} unread · ") + adminBugReportMessage, controlHintStyle);
            // Rows are 58 px apart: a 54 px button plus a 4 px gap. A content height of count * 58
            // makes the view scroll, and the same 58 turns a click into a row index.
            adminBugReportScroll = GUI.BeginScrollView(BugReportAdminListRect, adminBugReportScroll, new Rect(0f, 0f, BugReportAdminListRect.width - 20f, adminBugReports.Count * 58f));
            for (int i = 0; i < adminBugReports.Count; i++)
            {
                ArcBattleBugReport report = adminBugReports[i];
                GUI.Button(new Rect(0f, i * 58f, BugReportAdminListRect.width - 20f, 54f), report.ReferenceNumber + " · " + report.Status + "\n" + report.Subject, report == selectedAdminBugReport ? difficultySelectedStyle : difficultyButtonStyle);
            }
            GUI.EndScrollView();
            ArcBattleBugReport selected = selectedAdminBugReport;
            if (selected != null)
            {
                GUIStyle text = new GUIStyle(smallStyle) { wordWrap = true, alignment = TextAnchor.UpperLeft };
                GUI.Label(new Rect(440f, 66f, 780f, 40f), selected.ReferenceNumber + " · " + selected.Category + " · " + selected.PlayerName + " <" + selected.SenderEmail + "> · " + selected.CreatedAtUtc.ToString("yyyy-MM-dd HH:mm") + " UTC\n" + selected.GameVersion + " · " + selected.Platform + " · " + selected.DeviceModel, text);
                DrawBugReportAdminText(Localization.T("BETREFF", "SUBJECT"), selected.Subject, 108f, 30f, text);
                DrawBugReportAdminText(Localization.T("BESCHREIBUNG", "DESCRIPTION"), selected.Description, 166f, 100f, text);
                DrawBugReportAdminText(Localization.T("SCHRITTE", "STEPS"), selected.ReproductionSteps, 294f, 76f, text);
                DrawBugReportAdminText(Localization.T("ERWARTET", "EXPECTED"), selected.ExpectedResult, 398f, 50f, text);
                DrawBugReportAdminText(Localization.T("TATSÄCHLICH", "ACTUAL"), selected.ActualResult, 476f, 50f, text);
                string[] labels = { Localization.T("NEU", "NEW"), Localization.T("IN BEARBEITUNG", "IN PROGRESS"), Localization.T("ERLEDIGT", "RESOLVED") };
                // The button matching the selected report's status is highlighted; a status
                // outside the three highlights none.
                for (int i = 0; i < BugReportAdminStatuses.Length; i++)
                    GUI.Button(BugReportAdminStatusRect(i), labels[i], selected.Status == BugReportAdminStatuses[i] ? difficultySelectedStyle : difficultyButtonStyle);
                GUI.Button(BugReportAdminDeleteRect, Localization.T("LÖSCHEN", "DELETE"), buttonStyle);
            }
            GUI.Button(BugReportAdminRefreshRect, Localization.T("AKTUALISIEREN", "REFRESH"), buttonStyle);
            GUI.Button(BugReportAdminBackRect, Localization.T("ZURÜCK", "BACK"), buttonStyle);
            if (adminBugReportDeleteConfirmationOpen) DrawBugReportDeleteConfirmation();
        }
        /// <summary>
        /// While the delete prompt is open it takes every click, and clicks outside its two buttons
        /// do nothing.
        /// </summary>
        private void UpdateBugReportAdministrationInput()
        {
            if (!TryGetPointerPress(out Vector2 point)) return;
            if (adminBugReportDeleteConfirmationOpen)
            {
                if (ConfirmYesRect.Contains(point)) DeleteSelectedAdminBugReport();
                else if (ConfirmNoRect.Contains(point)) adminBugReportDeleteConfirmationOpen = false;
                return;
            }
            if (BugReportAdminListRect.Contains(point))
            {
                // Turns a click into a row. A point 130 px below the list top with scroll 0 gives
                // floor(130 / 58) = 2, the third report; after scrolling down 58 px the same point
                // gives row 3. A click in the 4 px gap counts for the row above, and one below the
                // last row is ignored.
                int index = Mathf.FloorToInt((point.y - BugReportAdminListRect.y + adminBugReportScroll.y) / 58f);
                if (index < adminBugReports.Count) { selectedAdminBugReport = adminBugReports[index]; MarkSelectedAdminBugReportRead(); }
                return;
            }
            // Status buttons are hit-tested even with no selection; SetAdminBugReportStatus then
            // returns at its null check.
            for (int i = 0; i < BugReportAdminStatuses.Length; i++)
                if (BugReportAdminStatusRect(i).Contains(point)) { SetAdminBugReportStatus(BugReportAdminStatuses[i]); return; }
            // The delete prompt opens only with a report selected. Back returns to the messaging
            // menu, not the main admin screen.
            if (BugReportAdminDeleteRect.Contains(point) && selectedAdminBugReport != null) adminBugReportDeleteConfirmationOpen = true;
            else if (BugReportAdminRefreshRect.Contains(point)) LoadAdminBugReports();
            else if (BugReportAdminBackRect.Contains(point)) screen = ScreenMode.MessagingAdministration;
        }

        /// <summary>
        /// Each item draws its graphic, then an empty hotspot button on the same Rect.
        /// UpdateMessagingAdministrationInput chooses the action for a click.
        /// </summary>
        private void DrawMessagingAdministration()
        {
            DrawSolidRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0, 0, 0, 0.86f));
            DrawSignalWindowFrame(new Rect(100, 40, 1080, 620), new Color32(3, 15, 26, 253));
            GUI.Label(new Rect(300, 75, 680, 55), Localization.T("NACHRICHTEN", "MESSAGING"), popupTitleStyle);
            DrawGraphicMenuButton(MessagingOnlineRect, Localization.T("ONLINE-MELDUNGEN / DISCORD", "ONLINE NOTIFICATIONS / DISCORD"), Orange, true, false);
            GUI.Button(MessagingOnlineRect, GUIContent.none, menuHotspotStyle);
            DrawGraphicMenuButton(MessagingSystemRect, Localization.T("GLOBALE SYSTEM-NACHRICHT", "GLOBAL SYSTEM MESSAGE"), Orange, true, false);
            GUI.Button(MessagingSystemRect, GUIContent.none, menuHotspotStyle);
            DrawGraphicMenuButton(MessagingAnnouncementsRect, Localization.T("MELDUNGEN / WARTUNG", "ANNOUNCEMENTS / MAINTENANCE"), Cyan, true, false);
            GUI.Button(MessagingAnnouncementsRect, GUIContent.none, menuHotspotStyle);
            DrawGraphicMenuButton(MessagingBugReportsRect, "BUG-REPORTS", Cyan, true, false);
            GUI.Button(MessagingBugReportsRect, GUIContent.none, menuHotspotStyle);
            GUI.Button(MessagingBackRect, Localization.T("ZURÜCK", "BACK"), buttonStyle);
        }
        private void UpdateMessagingAdministrationInput()
        {
            // The click sound plays only when a button was hit; the final else returns before
            // PlayUi.
            if (!TryGetPointerPress(out Vector2 point)) return;
            if (MessagingOnlineRect.Contains(point)) OpenOnlineMessagingAdministration();
            else if (MessagingSystemRect.Contains(point)) OpenGlobalSystemMessageAdministration();
            else if (MessagingAnnouncementsRect.Contains(point)) OpenAnnouncementAdministration();
            else if (MessagingBugReportsRect.Contains(point)) OpenBugReportAdministration();
            else if (MessagingBackRect.Contains(point)) screen = ScreenMode.Admin;
            else return;
            PlayUi();
        }
        /// <summary>
        /// Drafts and the status line are cleared each time the screen opens, but the Discord
        /// toggle keeps its last value.
        /// </summary>
        private void OpenGlobalSystemMessageAdministration()
        {
            screen = ScreenMode.GlobalSystemMessageAdministration;
            onlineMessagingField = OnlineMessagingField.None;
            globalSystemMessageGerman = string.Empty;
            globalSystemMessageEnglish = string.Empty;
            globalSystemMessageStatus = string.Empty;
        }
        private void DrawGlobalSystemMessageAdministration()
        {
            DrawSolidRect(new Rect(0, 0, DesignWidth, DesignHeight), new Color(0, 0, 0, 0.86f));
            DrawSignalWindowFrame(new Rect(120, 55, 1040, 580), new Color32(3, 15, 26, 253));
            GUI.Label(new Rect(300, 85, 680, 55), Localization.T("GLOBALE SYSTEM-NACHRICHT", "GLOBAL SYSTEM MESSAGE"), popupTitleStyle);
            GUI.Label(new Rect(245, 175, 790, 30), "DEUTSCH", rankingHeaderStyle);
            GUI.TextArea(SystemMessageGermanRect, OnlineMessagingTextDisplay(OnlineMessagingField.SystemGerman, globalSystemMessageGerman), 401);
            GUI.Label(new Rect(245, 290, 790, 30), "ENGLISH", rankingHeaderStyle);
            GUI.TextArea(SystemMessageEnglishRect, OnlineMessagingTextDisplay(OnlineMessagingField.SystemEnglish, globalSystemMessageEnglish), 401);
            GUI.Button(SystemMessageDiscordRect, Localization.T(globalSystemMessageToDiscord ? "AUCH DISCORD: AN" : "AUCH DISCORD: AUS", globalSystemMessageToDiscord ? "ALSO DISCORD: ON" : "ALSO DISCORD: OFF"), globalSystemMessageToDiscord ? difficultySelectedStyle : difficultyButtonStyle);
            GUI.Label(new Rect(245, 470, 790, 40), globalSystemMessageStatus, controlHintStyle);
            // Send is disabled while a message is sending or while either language is blank.
            GUI.enabled = !globalSystemMessageBusy && !string.IsNullOrWhiteSpace(globalSystemMessageGerman) && !string.IsNullOrWhiteSpace(globalSystemMessageEnglish);
            GUI.Button(SystemMessageSendRect, Localization.T("JETZT SENDEN", "SEND NOW"), difficultySelectedStyle); GUI.enabled = true;
            GUI.Button(SystemMessageBackRect, Localization.T("ZURÜCK", "BACK"), buttonStyle);
        }
        private void UpdateGlobalSystemMessageAdministrationInput()
        {
            // Text typed this frame is applied before the click is handled, as in the bug report
            // popup.
            UpdateOnlineMessagingKeyboard();
            if (!TryGetPointerPress(out Vector2 point)) return;
            if (SystemMessageGermanRect.Contains(point)) { FocusOnlineMessagingField(OnlineMessagingField.SystemGerman); return; }
            if (SystemMessageEnglishRect.Contains(point)) { FocusOnlineMessagingField(OnlineMessagingField.SystemEnglish); return; }
            // A click anywhere outside both text areas drops focus and the touch keyboard
            // reference before the buttons are checked.
            onlineMessagingField = OnlineMessagingField.None; onlineMessagingTouchKeyboard = null;
            if (SystemMessageDiscordRect.Contains(point)) globalSystemMessageToDiscord = !globalSystemMessageToDiscord;
            // The same condition that enables the send button in the Draw method.
            else if (SystemMessageSendRect.Contains(point) && !string.IsNullOrWhiteSpace(globalSystemMessageGerman) && !string.IsNullOrWhiteSpace(globalSystemMessageEnglish)) SendGlobalSystemMessage();
            else if (SystemMessageBackRect.Contains(point)) screen = ScreenMode.MessagingAdministration;
        }
        /// <summary>
        /// The busy flag blocks a second send during the await. Both texts are cleared only after
        /// the await succeeds, so a failed send keeps the drafts and shows the error.
        /// </summary>
        private async void SendGlobalSystemMessage()
        {
            if (globalSystemMessageBusy) return;
            globalSystemMessageBusy = true;
            try
            {
                await messagingService.SendSystemMessageAdminAsync(globalSystemMessageGerman, globalSystemMessageEnglish, globalSystemMessageToDiscord);
                globalSystemMessageGerman = string.Empty; globalSystemMessageEnglish = string.Empty;
                globalSystemMessageStatus = Localization.T("System-Nachricht gesendet.", "System message sent.");
            }
            catch (Exception error) { globalSystemMessageStatus = error.Message; }
            finally { globalSystemMessageBusy = false; }
        }

        /// <summary>
        /// The webhook entry is cleared on every open, before the rest of the screen's data is
        /// loaded.
        /// </summary>
        private void OpenOnlineMessagingAdministration()
        {
            screen = ScreenMode.OnlineMessagingAdministration;
            onlineMessagingField = OnlineMessagingField.None;
            onlineMessagingWebhook = string.Empty;
            LoadOnlineMessagingAdministration();
        }
    }
}
