/*
 * Runs the game through GameHost against LoopbackBackend handlers that record each request. Known
 * serves the signed-in player's name and profile, and StartAtMenu waits for the first announcement
 * request before a test clicks. The UI tests cover commander setup, the online popup, a direct
 * challenge, the chat tabs with blocking and send retries, the under-16 chat lock and the award
 * overview. The last three tests call PlayerAgeRules, PlayerDisplayNameRules and AwardCatalog
 * directly.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityStandIn;
using Xunit;

namespace ArchBattle.Tests
{
    /// <summary>Issue 10: commander setup, online popup, direct challenges, chat and awards, from the start.</summary>
    [Collection("Game")]
    public class OnlinePopupChatAwardsTests
    {
        /// <summary>
        /// An adult profile (born 1990) holding one award, monthly-winner, counted twice.
        /// </summary>
        const string Profile = "{\"DisplayName\":\"Tester\",\"BirthMonth\":6,\"BirthYear\":1990,\"Awards\":[{\"AwardId\":\"monthly-winner\",\"Count\":2}]}";
        /// <summary>
        /// One message each for the World, Alliance and Private tabs, and an empty Blocked list.
        /// </summary>
        const string Feed = "{\"HasAlliance\":true,\"World\":[{\"Id\":\"w1\",\"SenderId\":\"p-rook\",\"SenderName\":\"Rook\",\"Text\":\"Anyone for a match?\"}]," +
            "\"Alliance\":[{\"Id\":\"a1\",\"SenderId\":\"p-vex\",\"SenderName\":\"Vex\",\"Text\":\"Alliance meeting at 8\"}]," +
            "\"Private\":[{\"Id\":\"q1\",\"SenderId\":\"p-lyra\",\"SenderName\":\"Lyra\",\"Text\":\"Private hello\"}],\"Blocked\":[]}";

        /// <summary>Steps frames until the condition holds, giving the backend's replies real time to arrive.</summary>
        static void Until(GameHost game, Func<bool> condition)
        {
            // Unlike a frame count, the limit is 15 s of real time measured by a stopwatch.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                // Checks the time before each frame, so a timeout fails with the current screen
                // texts.
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15), "timed out; screen: " + string.Join(" | ", game.Texts));
                game.Frames(1);
                Thread.Sleep(2);
            }
        }

        /// <summary>The signed-in player "Tester": the name comes from Cloud Save and is claimed again at the start.</summary>
        static (int, string)? Known(string path) =>
            path.EndsWith("LoadPlayerData") ? (200, "{\"displayName\":\"Tester\"}")
            : path.EndsWith("ChangeDisplayName") ? (200, "{\"Success\":true,\"DisplayName\":\"Tester\"}")
            : path.EndsWith("GetPlayerProfile") ? (200, Profile) : null;

        /// <summary>
        /// Counts recorded requests whose path ends in "/" plus the endpoint.
        /// </summary>
        static int Calls(LoopbackBackend backend, string endpoint) => backend.Requests.Count(r => r.Path.EndsWith("/" + endpoint));

        static void Type(GameHost game, string text) { Engine.Type(text); game.Frames(2); }

        static GameHost StartAtMenu(LoopbackBackend backend)
        {
            var game = new GameHost(backend?.Address);
            game.Seconds(3f);
            // The announcements are asked for once the profile has loaded.
            Until(game, () => backend == null || Calls(backend, "GetActiveAnnouncements") > 0);
            game.Frames(5);
            return game;
        }

        [Fact]
        public void TheCommanderSetupRefusesAnEmptyNameAndAnInvalidBirthDateAndSavesAValidOne()
        {
            // The display name change echoes the name from the request, and the age gate returns
            // the stored profile. Every other path, including LoadPlayerData, gets "{}", so no
            // name is known and the commander setup opens.
            using var backend = new LoopbackBackend((path, body) =>
                path.EndsWith("ChangeDisplayName") ? (200, "{\"Success\":true,\"DisplayName\":\"" + body["displayName"] + "\"}")
                : path.EndsWith("SavePlayerAgeGate") ? (200, "{\"DisplayName\":\"Commander_1\",\"BirthMonth\":6,\"BirthYear\":1990}")
                : (200, "{}"));
            using var game = StartAtMenu(backend);
            Until(game, () => game.Shows("What should your commander be called?"));

            // Saves with an empty name. The expected message is taken from PlayerDisplayNameRules
            // itself, so it follows that class's wording.
            game.Click(640, 556);
            PlayerDisplayNameRules.TryValidate("", out _, out string nameError);
            Assert.True(game.Shows(nameError));

            Type(game, "Commander_1");
            game.Click(550, 373);
            Type(game, "13");
            game.Click(785, 373);
            Type(game, "1990");
            game.Click(640, 556);
            // Month 13 is invalid; the expected message again comes from the rule class.
            PlayerAgeRules.TryValidate(13, 1990, out string birthError);
            Assert.True(game.Shows(birthError));
            // A birth date that fails the rules stops the save before the name is sent.
            Assert.Equal(0, Calls(backend, "ChangeDisplayName"));

            // Two backspaces remove "13" before "06" is typed.
            game.Click(550, 373);
            game.Key("backspace");
            game.Key("backspace");
            Type(game, "06");
            // Enter submits the form like the save button.
            game.Key("enter");
            Until(game, () => !game.Shows("Birth month and birth year"));
            // Single proves the name was claimed exactly once, after the earlier refused attempts.
            Assert.Equal("Commander_1", (string)backend.Requests.Single(r => r.Path.EndsWith("ChangeDisplayName")).Body["displayName"]);
            JObject age = backend.Requests.Single(r => r.Path.EndsWith("SavePlayerAgeGate")).Body;
            Assert.Equal(6, (int)age["birthMonth"]);
            Assert.Equal(1990, (int)age["birthYear"]);
            game.Frames(2);
            // Born in 1990, the player is over 16, so the button reads CHAT without the 16+ mark.
            Assert.True(game.Shows("CHAT"));
            Assert.False(game.Shows("CHAT 16+"));
        }

        [Fact]
        public void EachButtonOfTheOnlinePopupDoesWhatItNames()
        {
            // Sessions and quick-match tickets of this test stay in a folder of its own.
            Environment.SetEnvironmentVariable("ARCHBATTLE_SESSIONS_DIR", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "archbattle-sessions-" + Guid.NewGuid().ToString("N")));
            using var game = StartAtMenu(null);
            game.Click(637, 358);
            Assert.True(game.Shows("CHOOSE MATCH TYPE"));

            game.Click(640, 264); // QUICK MATCH
            Until(game, () => game.Shows("CANCEL SEARCH"));
            // The same button now reads CANCEL SEARCH and stops the search.
            game.Click(640, 264);
            Until(game, () => game.Shows("Search canceled."));

            game.Click(640, 336); // ONLINE PRIVATE: the host's setup with the session's join code
            Until(game, () => game.Shows("JOIN-CODE: "));
            game.Click(460, 196); // 13 x 13
            game.Click(232, 364); // first Alliance officer
            Assert.True(game.Shows("✓ 13 x 13"));
            Assert.True(game.Shows("ALLIANCE (1)"));
            game.Click(495, 650); // CLOSE leaves the session
            Until(game, () => !game.Shows("ONLINE MATCH SETUP"));

            game.Click(637, 358);
            game.Click(530, 504);
            // Lower case becomes upper case and the dash is dropped; the backspace then removes
            // the x, leaving "AB12|" on screen.
            Type(game, "ab-12x");
            game.Key("backspace");
            Assert.True(game.Shows("AB12|"));
            game.Click(773, 501); // JOIN: there is no session with that code
            Until(game, () => game.Shows("Connection failed"));

            game.Click(640, 571); // CLOSE
            Assert.False(game.Shows("CHOOSE MATCH TYPE"));

            game.Click(637, 358);
            // Comes back to the popup a third time to check LOCAL PVP.
            game.Click(640, 408); // LOCAL PVP opens the match setup for two players on this machine
            Assert.False(game.Shows("CHOOSE MATCH TYPE"));
            Assert.True(game.Shows("MATCH SETUP"));
            Assert.True(game.Shows("PLAYER VS PLAYER"));
        }

        [Theory]
        [InlineData(430f, true)]
        [InlineData(640f, false)]
        public void AnIncomingDirectChallengeIsShownAndTheAnswerIsSent(float buttonX, bool accepted)
        {
            // Turned off by the first answer, so the challenge is offered only until it is
            // answered.
            bool pending = true;
            using var backend = new LoopbackBackend((path, body) =>
            {
                if (Known(path) is (int, string) known) return known;
                if (path.EndsWith("GetIncomingDirectChallenge") && pending)
                    return (200, "{\"Status\":\"Pending\",\"ChallengeId\":\"ch-1\",\"ChallengerPlayerId\":\"p-rook\",\"ChallengerName\":\"Rook\",\"ChallengerRank\":7,\"RankedMatchesRemainingToday\":3}");
                if (!path.EndsWith("RespondToDirectChallenge")) return (200, "{}");
                pending = false;
                // Accepting returns a join code; declining returns only the status.
                return (200, (bool)body["accepted"] ? "{\"Status\":\"Accepted\",\"JoinCode\":\"ROOK42\"}" : "{\"Status\":\"Declined\"}");
            });
            using var game = StartAtMenu(backend);
            Until(game, () => game.Shows("Rook challenges you to a ranked match."));

            // 430 is the accept button and 640 the decline button, as given by the data rows.
            game.Click(buttonX, 499);
            // Waits for exactly one answer before reading its body.
            Until(game, () => Calls(backend, "RespondToDirectChallenge") == 1);
            JObject answer = backend.Requests.Single(r => r.Path.EndsWith("RespondToDirectChallenge")).Body;
            Assert.Equal("ch-1", (string)answer["challengeId"]);
            Assert.Equal(accepted, (bool)answer["accepted"]);
            Assert.False(game.Shows("Rook challenges you to a ranked match."));
            // Accepting joins the challenger's session in the online popup (unreachable in the stand-in).
            if (accepted) Until(game, () => game.Shows("Connection failed"));
            else Assert.False(game.Shows("CHOOSE MATCH TYPE"));
        }

        /// <summary>Answers the chat endpoints; a send goes to the test's function when given (null: HTTP 500).</summary>
        static LoopbackBackend ChatBackend(Func<string> send = null) => new LoopbackBackend((path, body) =>
        {
            if (Known(path) is (int, string) known) return known;
            if (path.EndsWith("GetChat")) return (200, Feed);
            if (!path.EndsWith("SendChatMessage")) return (200, "{}");
            // By default the reply echoes the sent text as a message from the player. With a
            // function, a null result becomes HTTP 500 with an empty body.
            string reply = send != null ? send() : "{\"Message\":{\"Id\":\"s1\",\"SenderName\":\"Tester\",\"Text\":\"" + body["text"] + "\"}}";
            return (reply == null ? 500 : 200, reply ?? "");
        });

        [Fact]
        public void TheChatListsEachTabSendsAMessageAndRefusesAnEmptyOne()
        {
            using var backend = ChatBackend();
            using var game = StartAtMenu(backend);
            // CHAT opens on the World tab.
            game.Click(560, 580);
            Until(game, () => game.Shows("Anyone for a match?"));
            // The tabs sit at x 390 (Alliance), 580 (Private) and 770 (Blocked).
            game.Click(390, 133);
            Until(game, () => game.Shows("Alliance meeting at 8"));
            game.Click(580, 133);
            Until(game, () => game.Shows("Private hello"));
            game.Click(770, 133);
            Assert.True(game.Shows("Nobody blocked."));

            game.Click(200, 133);
            // With the field empty, neither the button at 1100,602 nor Enter may send anything.
            game.Click(1100, 602);
            game.Click(500, 600);
            game.Key("enter");
            game.Frames(10);
            Assert.Equal(0, Calls(backend, "SendChatMessage"));

            Type(game, "Hello from the test");
            game.Key("enter");
            // Once sent, the field is empty again and the message is in the list.
            Until(game, () => game.Shows("Write a message …"));
            Assert.True(game.Shows("Hello from the test"));
            // A World message carries an empty recipientId.
            Assert.Equal("", (string)backend.Requests.Single(r => r.Path.EndsWith("SendChatMessage")).Body["recipientId"]);
        }

        [Fact]
        public void AChatPlayerIsBlockedFromTheListAndUnblockedOnTheBlockedTab()
        {
            using var backend = ChatBackend();
            using var game = StartAtMenu(backend);
            game.Click(560, 580);
            Until(game, () => game.Shows("Anyone for a match?"));
            // Selects the first message's row, which shows its actions.
            game.Click(400, 240);
            // The selection keeps its row's actions across a poll: the second poll starts only after the first one's feed is in.
            int polls = Calls(backend, "GetChat");
            // Two more polls prove the selection survives a feed refresh before BLOCK is clicked.
            Until(game, () => Calls(backend, "GetChat") >= polls + 2);
            game.Click(965, 241); // BLOCK in the selected row
            Until(game, () => game.Shows("Player blocked."));
            Assert.False(game.Shows("Anyone for a match?"));
            game.Click(770, 133);
            Assert.True(game.Shows("Rook"));
            game.Click(1085, 241); // UNBLOCK
            Until(game, () => game.Shows("Player unblocked."));
            var blocks = backend.Requests.Where(r => r.Path.EndsWith("SetChatBlocked")).Select(r => r.Body).ToList();
            // Exactly two requests were made, first blocking and then unblocking, both for the
            // same player.
            Assert.Equal(new[] { true, false }, blocks.Select(b => (bool)b["blocked"]));
            Assert.All(blocks, b => Assert.Equal("p-rook", (string)b["playerId"]));
        }

        [Fact]
        public void AnUnconfirmedSendIsRetriedWithTheSameIdAndTheRateLimitIsShown()
        {
            int sends = 0;
            // The first send gets HTTP 500, so it is not confirmed. The retry gets a SlowDown
            // error.
            using var backend = ChatBackend(() => ++sends == 1 ? null : "{\"Error\":\"SlowDown\"}");
            using var game = StartAtMenu(backend);
            game.Click(560, 580);
            Until(game, () => game.Shows("Anyone for a match?"));
            game.Click(500, 600);
            Type(game, "Hi");
            game.Key("enter");
            Until(game, () => game.Shows("Send not confirmed. Your text is kept; please retry."));
            Assert.True(game.Shows("RETRY"));
            // RETRY sits where the send button was.
            game.Click(1100, 602);
            Until(game, () => game.Shows("Please wait three seconds between messages."));
            var ids = backend.Requests.Where(r => r.Path.EndsWith("SendChatMessage")).Select(r => (string)r.Body["requestId"]).Distinct();
            // Both attempts carry the same requestId.
            Assert.Single(ids);
        }

        [Fact]
        public void UnderSixteenTheChatStaysClosed()
        {
            // Born in January fifteen years ago, the player turns 16 only next January, so the
            // chat stays locked all year.
            int year = DateTime.UtcNow.Year - 15;
            using var backend = new LoopbackBackend((path, body) =>
                path.EndsWith("GetPlayerProfile") ? (200, "{\"DisplayName\":\"Young\",\"BirthMonth\":1,\"BirthYear\":" + year + "}")
                : Known(path) ?? (200, "{}"));
            using var game = StartAtMenu(backend);
            Assert.True(game.Shows("CHAT 16+"));
            game.Click(560, 580);
            game.Frames(10);
            Assert.False(game.Shows("WORLD"));
            // The chat was never polled.
            Assert.Equal(0, Calls(backend, "GetChat"));
        }

        [Fact]
        public void TheAwardOverviewListsTheCatalogueWithThePlayersAwardsAndCloses()
        {
            using var backend = new LoopbackBackend((path, body) => Known(path) ?? (200, "{}"));
            using var game = StartAtMenu(backend);
            game.Click(1165, 42); // ADMIN
            // AWARDS is in the admin menu.
            game.Click(1017, 299); // AWARDS
            // Only monthly-winner is in the profile, so exactly one award is earned.
            Assert.True(game.Shows($"1 of {AwardCatalog.All.Count()} earned"));
            Assert.True(game.Shows("Yearly Winner"));
            Assert.True(game.Shows("NOT EARNED YET"));
            Assert.False(game.Shows("Monthly Winner"));
            // Two down-arrow presses scroll the list until Monthly Winner is visible.
            game.Key("downArrow");
            game.Key("downArrow");
            Assert.True(game.Shows("Monthly Winner"));
            Assert.True(game.Shows("EARNED ×2"));
            // Closing returns to the admin menu, whose title is LIVE OPERATIONS.
            game.Click(1145, 76);
            Assert.False(game.Shows("Monthly Winner"));
            Assert.True(game.Shows("LIVE OPERATIONS"));
        }

        [Fact]
        public void AgeRulesAcceptValidMonthsAndYearsAndCountSixteenFromTheBirthMonth()
        {
            int year = DateTime.UtcNow.Year;
            // Month 1 of the current year is valid, and success leaves an empty error.
            Assert.True(PlayerAgeRules.TryValidate(1, year, out string error));
            Assert.Equal(string.Empty, error);
            // Months outside 1 to 12 and next year fail; 121 years back fails while 120 passes.
            Assert.False(PlayerAgeRules.TryValidate(0, 1990, out _));
            Assert.False(PlayerAgeRules.TryValidate(13, 1990, out _));
            Assert.False(PlayerAgeRules.TryValidate(6, year + 1, out _));
            Assert.False(PlayerAgeRules.TryValidate(6, year - 121, out _));
            Assert.True(PlayerAgeRules.TryValidate(6, year - 120, out _));
            // Born June 2010, the player is not 16 on 31 May 2026 but is on 1 June: the count
            // starts at the birth month's first day.
            Assert.False(PlayerAgeRules.IsAtLeast16(6, 2010, new DateTime(2026, 5, 31)));
            Assert.True(PlayerAgeRules.IsAtLeast16(6, 2010, new DateTime(2026, 6, 1)));
            Assert.False(PlayerAgeRules.IsAtLeast16(0, 1990, new DateTime(2026, 6, 1)));
        }

        [Fact]
        public void DisplayNamesAreTrimmedAndNeedThreeToTwentyLettersDigitsOrUnderscoreAndDash()
        {
            // Surrounding spaces are trimmed; underscore and dash are allowed.
            Assert.True(PlayerDisplayNameRules.TryValidate("  ab_c-1  ", out string normalized, out _));
            Assert.Equal("ab_c-1", normalized);
            // 20 characters pass and 21 fail; 2 characters, inner spaces and a non-ASCII letter
            // also fail.
            Assert.True(PlayerDisplayNameRules.TryValidate(new string('a', 20), out _, out _));
            Assert.False(PlayerDisplayNameRules.TryValidate(new string('a', 21), out _, out _));
            Assert.False(PlayerDisplayNameRules.TryValidate("ab", out _, out _));
            Assert.False(PlayerDisplayNameRules.TryValidate("a b c", out _, out _));
            Assert.False(PlayerDisplayNameRules.TryValidate("Jörg", out _, out _));
            // Null fails and still returns a message.
            Assert.False(PlayerDisplayNameRules.TryValidate(null, out _, out string error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void TheAwardCatalogFindsAwardsByExactIdOnly()
        {
            // The lookup finds monthly-winner with its category and name.
            Assert.True(AwardCatalog.TryGet("monthly-winner", out AwardDefinition winner));
            Assert.Equal(AwardCategory.Ranking, winner.Category);
            Assert.Equal("Monthly Winner", winner.Name);
            // A different case or null finds nothing.
            Assert.False(AwardCatalog.TryGet("Monthly-Winner", out _));
            Assert.False(AwardCatalog.TryGet(null, out _));
            // Every id in the catalogue is unique.
            Assert.Equal(AwardCatalog.All.Count(), AwardCatalog.All.Select(a => a.Id).Distinct().Count());
            Assert.Contains(AwardCatalog.All, a => a.Id == "kickstarter-founder" && a.Category == AwardCategory.Special);
        }
    }
}
