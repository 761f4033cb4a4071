/*
 * Drives the whole game through GameHost: it clicks fixed screen coordinates, types text, and then
 * checks the texts on screen. Each LoopbackBackend handler answers cloud-code paths by their
 * suffix, and the backend records every request, so a test can check both the screen and the JSON
 * the game sent. Start must run first. It waits until the menu shows ADMIN and, with a backend,
 * until the first announcement poll has gone out. Some handlers change a list that the next reply
 * reads back, so a status change, delete or rename shows up in the following refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityStandIn;
using Xunit;

namespace ArchBattle.Tests
{
    /// <summary>Issue 12: the bug report popup, the messaging screens and bot administration, clicked at their Rects.</summary>
    [Collection("Game")]
    public class MessagingBugReportBotTests
    {
        // ---- helpers ----

        static void Type(GameHost game, string text) { Engine.Type(text); game.Frames(2); }

        /// <summary>
        /// Clicks at (x, y) before typing, so that the typed text goes into the field at that
        /// point; Type then steps two frames.
        /// </summary>
        static void Field(GameHost game, float x, float y, string text) { game.Click(x, y); Type(game, text); }

        /// <summary>Steps frames (letting the loopback backend answer) until the condition holds.</summary>
        static void Until(GameHost game, Func<bool> done)
        {
            // At most 400 rounds of a 5 ms sleep plus one frame, which is about 2 s of sleeping.
            // The sleep gives the backend's replies time to arrive between frames.
            for (int i = 0; i < 400 && !done(); i++) { Thread.Sleep(5); game.Frames(1); }
            // Checks the condition again after the loop, so a timeout fails with the current
            // screen texts joined by " | ".
            Assert.True(done(), "still waiting; the screen shows: " + string.Join(" | ", game.Texts));
        }

        /// <summary>The menu after the update check; with a backend, after its first announcement poll.</summary>
        static GameHost Start(LoopbackBackend backend)
        {
            // A null backend gives a null address, and the game runs without one.
            var game = new GameHost(backend?.Address);
            // Three seconds of game time take the menu past the update check.
            game.Seconds(3f);
            // Both conditions are needed: ADMIN alone can appear before the game has asked for
            // announcements.
            if (backend != null) Until(game, () => game.Shows("ADMIN") && backend.Requests.Any(request => request.Path.EndsWith("/GetActiveAnnouncements")));
            // Twenty more short rounds let the reply to that poll land before a test starts
            // clicking.
            for (int i = 0; i < 20; i++) { Thread.Sleep(5); game.Frames(1); }
            return game;
        }

        /// <summary>The ADMIN entry, then the admin menu's MESSAGING entry.</summary>
        static void OpenMessaging(GameHost game)
        {
            // The first click opens ADMIN and the second picks MESSAGING; the assertion proves the
            // messaging screen opened.
            game.Click(1165f, 42f);
            game.Click(895f, 237f);
            Assert.Contains("GLOBAL SYSTEM MESSAGE", game.Texts);
        }

        /// <summary>
        /// Takes the body of the last request whose path matches the full cloud-code path exactly.
        /// Last throws if there was no such request, which fails the test.
        /// </summary>
        static JObject Sent(LoopbackBackend backend, string endpoint) =>
            backend.Requests.Last(request => request.Path == "cloud-code/ArcBattleBackend/" + endpoint).Body;

        /// <summary>
        /// A 200 reply whose body is the object serialized with its property names as written, for
        /// example {"Status":"New"}.
        /// </summary>
        static (int, string) Json(object value) => (200, JToken.FromObject(value).ToString());

        // ---- a player reports a bug ----

        static void FillBugReport(GameHost game)
        {
            // Opens the bug report popup from the menu.
            game.Click(326f, 689f);
            Assert.Contains("REPORT A BUG", game.Texts);
            // Presses SEND while the form is empty, to show the required-fields message before
            // anything is filled.
            game.Click(795f, 647f);
            Assert.Contains("Player name, subject and description are required.", game.Texts);
            Field(game, 700f, 119f, "Tester");
            Field(game, 700f, 163f, "tester@example.org");
            // The only click not followed by typing; the payload check later expects Category
            // "Network".
            game.Click(812f, 207f);
            // The spaces around the subject test trimming: the screen keeps them, but the payload
            // must not.
            Field(game, 700f, 251f, " Units vanish ");
            Field(game, 700f, 323f, "A tank disappears.");
            Field(game, 700f, 415f, "Attack with a tank.");
            Field(game, 700f, 493f, "It stays.");
            Field(game, 700f, 561f, "It is gone.");
            // Clicks away from the fields before the entered values are read back from the screen.
            game.Click(120f, 400f);
            foreach (string text in new[] { "Tester", "tester@example.org", " Units vanish ", "A tank disappears.", "Attack with a tank.", "It stays.", "It is gone." })
                Assert.True(game.Shows(text), text);
            // SEND again, now with the form complete.
            game.Click(795f, 647f);
        }

        [Fact]
        public void APlayerReportsABugFromTheMenuAndSeesItsReference()
        {
            // Only SubmitBugReport gets a real reply; every other path gets 404 with "{}".
            using var backend = new LoopbackBackend((path, body) => path.EndsWith("/SubmitBugReport")
                ? Json(new { Id = "r7", ReferenceNumber = "BUG-0007", Status = "New" }) : (404, "{}"));
            using var game = Start(backend);
            FillBugReport(game);
            // The reference number shown comes from ReferenceNumber in the reply.
            Until(game, () => game.Shows("REFERENCE: BUG-0007"));

            // The payload: the report's own fields under PascalCase keys, trimmed, nothing the backend assigns.
            var report = (JObject)Sent(backend, "SubmitBugReport")["report"];
            Assert.Equal("Network", (string)report["Category"]);
            Assert.Equal("Units vanish", (string)report["Subject"]);
            Assert.Equal("It is gone.", (string)report["ActualResult"]);
            // GameVersion is not a form field; the game adds it to the report itself.
            Assert.Equal("1.0.0", (string)report["GameVersion"]);
            Assert.Null(report["Id"]);
            Assert.Null(report["Status"]);

            // Closes the confirmation; the popup's title must be gone.
            game.Click(790f, 487f);
            Assert.False(game.Shows("REPORT A BUG"));
        }

        [Fact]
        public void WithoutABackendTheReportShowsTheOfflineMessage()
        {
            // No backend, so sending cannot reach anything.
            using var game = Start(null);
            FillBugReport(game);
            Until(game, () => game.Shows("no backend address is set"));
            // SEND is still offered after the offline message, so the report stays open to send
            // again.
            Assert.Contains("SEND", game.Texts);
        }

        /// <summary>
        /// Rows give the field's position and its limit: player name 40, subject 120, email 160.
        /// For example, 50 typed characters in the name field leave exactly 40 on screen.
        /// </summary>
        [Theory]
        [InlineData(700f, 119f, 40)]
        [InlineData(700f, 251f, 120)]
        [InlineData(700f, 163f, 160)]
        public void BugReportFieldsStopAtTheirLimits(float x, float y, int limit)
        {
            using var game = Start(null);
            game.Click(326f, 689f);
            // Types ten characters past the limit.
            Field(game, x, y, new string('x', limit + 10));
            game.Click(120f, 400f);
            // Assert.Contains needs one screen text equal to exactly limit characters, so a longer
            // text would fail.
            Assert.Contains(new string('x', limit), game.Texts);
        }

        [Fact]
        public void AnInvalidSenderEmailIsRefused()
        {
            using var game = Start(null);
            game.Click(326f, 689f);
            Field(game, 700f, 119f, "Tester");
            // The address has no top-level part after the last dot.
            Field(game, 700f, 163f, "tester@example");
            Field(game, 700f, 251f, "Subject");
            Field(game, 700f, 323f, "Description");
            // Name, subject and description are filled, so only the email check can refuse the
            // report.
            game.Click(795f, 647f);
            Assert.Contains("Please enter a valid email address.", game.Texts);
        }

        // ---- an admin handles the bug reports ----

        [Fact]
        public void AnAdminListsBugReportsChangesAStatusAndDeletesOne()
        {
            // Two reports, both New; the handler below changes this list.
            var reports = new List<JObject>
            {
                JObject.FromObject(new { Id = "r1", ReferenceNumber = "BUG-0001", Subject = "Tiles flicker", Description = "Forest tiles flicker.", Status = "New" }),
                JObject.FromObject(new { Id = "r2", ReferenceNumber = "BUG-0002", Subject = "Lobby timeout", Description = "Joining takes long.", Status = "New" })
            };
            // Every handled endpoint replies with the whole current list, so the status and delete
            // replies double as a refreshed list.
            using var backend = new LoopbackBackend((path, body) =>
            {
                lock (reports)
                {
                    // Stores the status value the game sent, unchanged; First throws on an unknown
                    // id.
                    if (path.EndsWith("/SetAdminBugReportStatus")) reports.First(r => (string)r["Id"] == (string)body["reportId"])["Status"] = body["status"];
                    else if (path.EndsWith("/DeleteAdminBugReport")) reports.RemoveAll(r => (string)r["Id"] == (string)body["reportId"]);
                    else if (!path.EndsWith("/GetAdminBugReports")) return (404, "{}");
                    return (200, new JArray(reports).ToString());
                }
            });
            using var game = Start(backend);
            OpenMessaging(game);
            // Opens the bug report list from the messaging menu.
            game.Click(640f, 445f);
            // The count is the length of the returned array, and the message does not change
            // "reports" for a count of one.
            Until(game, () => game.Shows("2 bug reports loaded."));
            // Each list row reads "reference · status", then the subject on a second line.
            Assert.Contains("BUG-0001 · New\nTiles flicker", game.Texts);
            Assert.Contains("BUG-0002 · New\nLobby timeout", game.Texts);

            // Selects the second row, whose description then shows.
            game.Click(220f, 195f);
            Assert.Contains("Joining takes long.", game.Texts);
            // Changes the status; the row must then show InProgress, echoed back by the handler.
            game.Click(807f, 587f);
            Until(game, () => game.Shows("BUG-0002 · InProgress"));

            // Delete asks for confirmation first; the click at 530,439 answers YES.
            game.Click(920f, 647f);
            Assert.Contains("DELETE BUG REPORT?", game.Texts);
            game.Click(530f, 439f);
            Until(game, () => game.Shows("1 bug reports loaded."));
            Assert.False(game.Shows("BUG-0002"));
            // The delete names the selected report, r2.
            Assert.Equal("r2", (string)Sent(backend, "DeleteAdminBugReport")["reportId"]);
        }

        // ---- an admin edits the messaging settings, a system message and an announcement ----

        [Fact]
        public void AnAdminSavesTheOnlineMessagingSettingsAndSendsASystemMessage()
        {
            // The stored configuration starts disabled. The update reply echoes what was sent and
            // adds WebhookConfigured = true.
            using var backend = new LoopbackBackend((path, body) =>
                path.EndsWith("/GetAdminMessagingConfiguration") ? Json(new { Enabled = false, MessageTemplateGerman = "Hallo {player}", MessageTemplateEnglish = "Hello {player}" })
                : path.EndsWith("/UpdateAdminMessagingConfiguration") ? Json(new { Enabled = (bool)body["enabled"], WebhookConfigured = true, MessageTemplateGerman = (string)body["messageTemplateGerman"], MessageTemplateEnglish = (string)body["messageTemplateEnglish"] })
                : path.EndsWith("/SendAdminMessagingSystemMessage") ? (200, "{}") : (404, "{}"));
            using var game = Start(backend);
            OpenMessaging(game);
            game.Click(640f, 205f);
            // Waits until the loaded English template is on screen, so the edits below start from
            // the stored values.
            Until(game, () => game.Shows("Hello {player}"));
            // Toggles messaging on, so the label then reads ENABLED.
            game.Click(395f, 199f);
            Assert.Contains("ENABLED", game.Texts);
            Field(game, 640f, 288f, "https://hook.example/1");
            // Typing appends to the loaded template, so "Hello {player}" becomes "Hello {player}
            // now".
            Field(game, 640f, 448f, " now");
            // Saves the settings.
            game.Click(362f, 559f);
            Until(game, () => game.Shows("Settings saved."));
            JObject saved = Sent(backend, "UpdateAdminMessagingConfiguration");
            Assert.True((bool)saved["enabled"]);
            // webhookUrl is sent even though the reply never returns it.
            Assert.Equal("https://hook.example/1", (string)saved["webhookUrl"]);
            Assert.Equal("Hello {player} now", (string)saved["messageTemplateEnglish"]);
            // This text comes from WebhookConfigured in the reply.
            Assert.Contains("Webhook is configured", game.Texts);

            // Two clicks move from the settings to the system message fields filled below.
            game.Click(917f, 559f);
            game.Click(640f, 285f);
            Field(game, 640f, 247f, "Wartung heute");
            Field(game, 640f, 357f, "Maintenance today");
            // The only click between the texts and the send; the payload check expects
            // postToDiscord to be true.
            game.Click(440f, 431f);
            game.Click(430f, 551f);
            Until(game, () => game.Shows("System message sent."));
            JObject message = Sent(backend, "SendAdminMessagingSystemMessage");
            Assert.Equal("Wartung heute", (string)message["messageGerman"]);
            Assert.Equal("Maintenance today", (string)message["messageEnglish"]);
            Assert.True((bool)message["postToDiscord"]);
        }

        /// <summary>
        /// Save stamps every announcement with Id "a1" and appends it to the list. The players'
        /// endpoint wraps the list under "Announcements", while the admin list and confirm
        /// endpoints reply with a bare array.
        /// </summary>
        static LoopbackBackend AnnouncementBackend(List<JObject> saved) => new LoopbackBackend((path, body) =>
        {
            lock (saved)
            {
                if (path.EndsWith("/SaveAdminAnnouncement")) { var item = (JObject)body["announcement"]; item["Id"] = "a1"; saved.Add(item); }
                else if (path.EndsWith("/GetActiveAnnouncements")) return (200, new JObject { ["Announcements"] = new JArray(saved) }.ToString());
                else if (!path.EndsWith("/GetAdminAnnouncements") && !path.EndsWith("/ConfirmAnnouncement")) return (404, "{}");
                return (200, new JArray(saved).ToString());
            }
        });

        static void EditAnnouncement(GameHost game, string start, string end)
        {
            OpenMessaging(game);
            game.Click(640f, 365f);
            // Saving waits for the list: the draft's save is refused while it loads.
            Until(game, () => game.Shows("Announcements loaded."));
            Field(game, 872f, 105f, "Server move");
            Field(game, 872f, 200f, "DE: Umzug heute. EN: Moving today.");
            // The payload check expects Type "Important" from this click.
            game.Click(877f, 304f);
            Field(game, 665f, 345f, start);
            Field(game, 1035f, 345f, end);
            // Saves the announcement.
            game.Click(1000f, 502f);
        }

        [Fact]
        public void ASavedAnnouncementReachesThePlayersPopup()
        {
            var saved = new List<JObject>();
            using var backend = AnnouncementBackend(saved);
            using (var admin = Start(backend))
            {
                // The start is past and the end is far ahead, so the announcement is active now.
                EditAnnouncement(admin, "2026-01-01 08:00", "2099-01-01 08:00");
                Until(admin, () => admin.Shows("Announcement saved."));
                // The list row shows the title, then the type and the start date.
                Assert.Contains("Server move\nImportant · 2026-01-01", admin.Texts);
            }
            // The admin game is already disposed here; the recorded request remains on the
            // backend.
            JObject sent = (JObject)Sent(backend, "SaveAdminAnnouncement")["announcement"];
            Assert.Equal("DE: Umzug heute. EN: Moving today.", (string)sent["Message"]);
            Assert.Equal("Important", (string)sent["Type"]);
            // Converting the sent start to UTC gives 08:00, so the typed time is read as UTC.
            Assert.Equal(new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc), sent["StartsAtUtc"].ToObject<DateTime>().ToUniversalTime());

            // A second game on the same backend receives the saved announcement through
            // GetActiveAnnouncements.
            using var player = Start(backend);
            Until(player, () => player.Shows("IMPORTANT"));
            Assert.Contains("Server move", player.Texts);
            Assert.Contains("Moving", player.Texts);
        }

        /// <summary>
        /// The first row uses a day-first date; the second has month 13 in the end date.
        /// </summary>
        [Theory]
        [InlineData("01.01.2026 08:00", "2099-01-01 08:00")]
        [InlineData("2026-01-01 08:00", "2099-13-01 08:00")]
        public void AnnouncementDatesOutsideTheirFormatAreRefusedAndNothingIsSent(string start, string end)
        {
            using var backend = AnnouncementBackend(new List<JObject>());
            using var game = Start(backend);
            EditAnnouncement(game, start, end);
            // No waiting is needed: the format message appears at once and no save request is
            // made.
            Assert.Contains("Time format: YYYY-MM-DD HH:mm (UTC)", game.Texts);
            Assert.DoesNotContain(backend.Requests, request => request.Path.EndsWith("/SaveAdminAnnouncement"));
        }

        // ---- bot administration ----

        static LoopbackBackend BotBackend()
        {
            // The configuration starts enabled with BotCount 60.
            var config = new JObject { ["Enabled"] = true, ["BotCount"] = 60, ["MatchesPerInterval"] = 12, ["MinSkill"] = 1, ["MaxSkill"] = 100 };
            // Three bots with ids b0, b1 and b2 and ratings 1000 to 1002, so the third bot is b2.
            var bots = new JArray(new[] { "Bot Alpha", "Bot Bravo", "Bot Echo" }.Select((name, i) => new JObject { ["Id"] = "b" + i, ["DisplayName"] = name, ["Active"] = true, ["Rating"] = 1000 + i }));
            return new LoopbackBackend((path, body) =>
            {
                lock (bots)
                {
                    if (path.EndsWith("/RunBotSimulation")) return Json(new { Status = "Completed", MatchesSimulated = 12 });
                    // Replaces the stored configuration with the one sent, so the reply shows the
                    // new values.
                    if (path.EndsWith("/UpdateBotConfiguration")) config = (JObject)body["configuration"];
                    else if (path.EndsWith("/SetBotActive") && body["displayName"] != null) bots.First(bot => (string)bot["Id"] == (string)body["botId"])["DisplayName"] = body["displayName"];
                    else if (!path.EndsWith("/GetBotAdministration")) return (404, "{}");
                    // BotCount and ActiveBots both count every bot in the list.
                    return (200, new JObject { ["Configuration"] = config, ["Bots"] = bots, ["BotCount"] = bots.Count, ["ActiveBots"] = bots.Count }.ToString());
                }
            });
        }

        static GameHost OpenBots(LoopbackBackend backend)
        {
            // Opens ADMIN, then the bot administration, and waits until the last bot in the list
            // is shown.
            var game = Start(backend);
            game.Click(1165f, 42f);
            game.Click(772f, 299f);
            Until(game, () => game.Shows("Bot Echo"));
            return game;
        }

        [Fact]
        public void AnAdminSavesBotSettingsSearchesAndRenamesABotAndRunsASimulation()
        {
            using var backend = BotBackend();
            using var game = OpenBots(backend);
            // BotCount 45 lies inside the range that applies while bots are enabled.
            Field(game, 445f, 139f, "45");
            game.Click(185f, 420f);
            Until(game, () => game.Shows("Configuration saved."));
            Assert.Equal(45, (int)Sent(backend, "UpdateBotConfiguration")["configuration"]["BotCount"]);

            // The search text "ech" matches only the third bot, so the others drop out of the
            // list.
            Field(game, 1000f, 370f, "ech");
            Assert.Contains("Bot Echo", game.Texts);
            Assert.DoesNotContain("Bot Alpha", game.Texts);
            game.Click(175f, 502f);
            Assert.Contains("RENAME BOT", game.Texts);
            // Typed without a click: the rename dialog's field takes the text directly.
            Type(game, "Bot Zulu");
            game.Click(515f, 409f);
            Until(game, () => game.Shows("Bot name saved."));
            // The rename is sent for the third bot.
            Assert.Equal("b2", (string)Sent(backend, "SetBotActive")["botId"]);
            Field(game, 1000f, 370f, "zulu");
            Assert.Contains("Bot Zulu", game.Texts);

            // Runs a simulation; the message echoes MatchesSimulated and Status from the reply.
            game.Click(480f, 420f);
            Until(game, () => game.Shows("12 matches simulated (Completed)."));
        }

        /// <summary>
        /// While bots are enabled, BotCount must be 30 to 500; disabling them lowers the bound to
        /// 0, so 20 passes but 600 still fails. Text in the field at y 304 or y 370 fails its own
        /// number check.
        /// </summary>
        [Theory]
        [InlineData(445f, 139f, "20", false, "Save failed: BotCount must be between 30 and 500.")]
        [InlineData(445f, 139f, "20", true, "Configuration saved.")]
        [InlineData(445f, 139f, "600", true, "Save failed: BotCount must be between 0 and 500.")]
        [InlineData(445f, 304f, "half", false, "Save failed: Enter valid numbers.")]
        [InlineData(445f, 370f, "high", false, "Save failed: The rating ceiling is invalid.")]
        public void BotConfigurationIsCheckedBeforeItIsSent(float x, float y, string value, bool disableBots, string expected)
        {
            using var backend = BotBackend();
            using var game = OpenBots(backend);
            // The click at 175,106 turns the bots off before the value is typed.
            if (disableBots) game.Click(175f, 106f);
            Field(game, x, y, value);
            game.Click(185f, 420f);
            Until(game, () => game.Shows(expected));
            // A request goes out only when the save succeeds; every refusal happens before
            // sending.
            Assert.Equal(expected == "Configuration saved.", backend.Requests.Any(request => request.Path.EndsWith("/UpdateBotConfiguration")));
        }
    }
}
