/*
 * Runs the game through GameHost against a World backend and drives the rankings, profile and
 * alliance popups by clicking drawn texts or fixed screen points and typing into focused fields.
 * World answers each request by its last path segment: it generates 1500 ranked players, profiles
 * and ban status, and keeps mutable alliance fields that tests preset and some endpoints change.
 * Each UI step is followed by WaitFor, which advances frames until a drawn text or a recorded
 * request appears; Last and Called then read the recorded request bodies. The final tests call the
 * league, history-period, display-name and alliance data classes directly.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityStandIn;
using Xunit;

namespace ArchBattle.Tests
{
    /// <summary>
    /// Rankings, player profiles and alliances run from the main menu against a backend on loopback
    /// that answers like the game's response classes; the rules they rest on follow below.
    /// </summary>
    [Collection("Game")]
    public class RankingsProfilesAlliancesTests
    {
        /// <summary>The test's backend: 1500 ranked players (the own player at rank 41), profiles and two alliances.</summary>
        sealed class World : IDisposable
        {
            /// <summary>
            /// Every test that builds a World talks only to this backend; its recorded Requests are
            /// what Last and Called search.
            /// </summary>
            public readonly LoopbackBackend Server;
            /// <summary>
            /// JSON array placed as Tags in every GetPlayerProfile reply; the online-report theory
            /// sets it to decide whether the discord consent is present.
            /// </summary>
            public string ProfileTags = "[\"pvp\"]";
            /// <summary>
            /// Null or 0 means not banned, a negative value a permanent ban, a positive value a ban
            /// ending that many days from now; SetAdminPlayerBan overwrites it.
            /// </summary>
            public int? BanDays;
            /// <summary>
            /// Milliseconds that each GetScores answer sleeps, which lets a test act while a
            /// ranking load is still outstanding.
            /// </summary>
            public int ScoresDelay;
            public string Invitations = "[]";
            /// <summary>
            /// JSON fragments spliced into every alliance reply; the text ME inside them is
            /// replaced by the caller's player id when a reply is built.
            /// </summary>
            public string PlayerAlliance = "null", Members = "[]", Applications = "[]";
            public World() { Server = new LoopbackBackend(Answer); }
            /// <summary>
            /// Returns the body of the latest request whose path ends in "/" plus the endpoint;
            /// Enumerable.Last throws if that endpoint was never called.
            /// </summary>
            public JObject Last(string endpoint) => Server.Requests.Last(request => request.Path.EndsWith("/" + endpoint)).Body;
            public bool Called(string endpoint) => Server.Requests.Any(request => request.Path.EndsWith("/" + endpoint));

            (int, string) Answer(string path, JObject body)
            {
                // The player id of the latest recorded request is used as the caller of the
                // request being answered.
                string me = Server.Requests.Last().PlayerId;
                // For example "cloud-code/ArcBattleBackend/GetScores" gives "GetScores".
                string endpoint = path.Substring(path.LastIndexOf('/') + 1);
                // Two fixed alliances: a1 with faction 0 and recruitment status 0, a2 with faction
                // 1 and recruitment status 1, which the filter and apply test rely on.
                string alliances = "[{\"AllianceId\":\"a1\",\"Name\":\"Iron Wolves\",\"Tag\":\"WOLF\",\"Faction\":0,\"MemberCount\":12,\"RecruitmentStatus\":0,\"LeaderPlayerId\":\"p3\"}," +
                    "{\"AllianceId\":\"a2\",\"Name\":\"Red Dawn\",\"Tag\":\"DAWN\",\"Faction\":1,\"MemberCount\":8,\"RecruitmentStatus\":1,\"LeaderPlayerId\":\"p5\"}]";
                // Shared reply for the alliance endpoints, built from the fields as they are
                // before this request changes anything.
                string view = $"{{\"Success\":true,\"Alliances\":{alliances},\"PlayerAlliance\":{PlayerAlliance.Replace("ME", me)},\"Invitations\":{Invitations},\"Members\":{Members.Replace("ME", me)},\"Applications\":{Applications}}}";
                switch (endpoint)
                {
                    case "LoadPlayerData": return (200, "{\"displayName\":\"Vega\"}");
                    case "ChangeDisplayName": return (200, "{\"Success\":true,\"DisplayName\":\"Vega\"}");
                    // Zero-based rank 40 is shown as #41, and the score 2960 matches the generated
                    // row 3000 - 40; Metadata is itself a JSON string nested in the reply.
                    case "GetPlayerScore": return (200, "{\"PlayerId\":\"" + me + "\",\"Rank\":40,\"Score\":2960,\"Metadata\":\"{\\\"displayName\\\":\\\"Vega\\\"}\"}");
                    case "GetScores":
                        Thread.Sleep(ScoresDelay);
                        // Offset and limit come from the body's options and default to 0 and 100
                        // when missing.
                        int offset = (int?)body["options"]?["Offset"] ?? 0, limit = (int?)body["options"]?["Limit"] ?? 100;
                        // The row count is clamped to what is left of 1500: offset 1400 with limit
                        // 200 gives 100 rows, offset 1600 gives Math.Max(0, -100) = 0. Rank 0
                        // becomes p1, Pilot1 with score 3000, and rank 40 is always the caller
                        // named Vega.
                        var rows = Enumerable.Range(offset, Math.Max(0, Math.Min(limit, 1500 - offset))).Select(rank =>
                            new JObject { ["PlayerId"] = rank == 40 ? me : "p" + (rank + 1), ["PlayerName"] = rank == 40 ? "Vega" : "Pilot" + (rank + 1), ["Rank"] = rank, ["Score"] = 3000 - rank });
                        return (200, new JObject { ["Total"] = 1500, ["Results"] = new JArray(rows) }.ToString());
                    case "GetPlayerProfile":
                        string target = (string)body["targetPlayerId"];
                        // A target other than the caller is named "Pilot" plus its id without the
                        // first character, so p2 becomes Pilot2.
                        return (200, $"{{\"PlayerId\":\"{target}\",\"DisplayName\":\"{(target == me ? "Vega" : "Pilot" + target.Substring(1))}\",\"Bio\":\"Hold the line\",\"Tags\":{ProfileTags},\"BirthMonth\":5,\"BirthYear\":1990,\"Awards\":[{{\"AwardId\":\"monthly-winner\",\"Count\":2}}]}}");
                    case "GetAdminPlayerAccountStatus":
                        // Comparisons with a null BanDays are false, so null and 0 both give no
                        // ban; a positive value gives an expiry in the round-trip "o" format.
                        return (200, $"{{\"CanBan\":true,\"IsPermanentlyBanned\":{(BanDays < 0 ? "true" : "false")},\"BanExpiresAtUtc\":{(BanDays > 0 ? "\"" + DateTime.UtcNow.AddDays(BanDays.Value).ToString("o") + "\"" : "null")}}}");
                    // Stores the requested days, then answers exactly as the status endpoint
                    // would, so the game sees the new ban at once.
                    case "SetAdminPlayerBan": BanDays = (int)body["banDays"]; return Answer("GetAdminPlayerAccountStatus", body);
                    // The echoed profile has no DisplayName, which the edit test uses to check
                    // that the name from sign-in stays; tags are written as compact JSON.
                    case "SavePlayerProfile": return (200, $"{{\"PlayerId\":\"{me}\",\"CommanderProfileId\":\"{body["commanderProfileId"]}\",\"Bio\":\"{body["bio"]}\",\"Tags\":{body["tags"].ToString(Newtonsoft.Json.Formatting.None)}}}");
                    // The requested month is put into the winner's name, so a test can see which
                    // month the game loaded.
                    case "GetMonthlyRankingHistory": return (200, $"{{\"Participants\":[{{\"PlayerId\":\"p7\",\"DisplayName\":\"Month{body["month"]}Ace\",\"Rating\":2500}}]}}");
                    // The yearly ranking always fails with 400, which the game shows as not yet
                    // finalized.
                    case "GetYearlyRanking": return (400, "{\"message\":\"Ranking not finalized\"}");
                    case "ReportPlayerOnline": return (200, "{\"Published\":true}");
                    // The delay leaves time to close the profile popup before the deletion reply
                    // arrives.
                    case "DeleteOwnPlayerAccount": Thread.Sleep(500); return (200, "{\"SharedDataVerifiedDeleted\":true,\"AuthenticationDeleted\":true}");
                    // Details are looked up by allianceId; First throws for an id not in the list.
                    case "GetAllianceDetails": return (200, "{\"Alliance\":" + JArray.Parse(alliances).First(a => (string)a["AllianceId"] == (string)body["allianceId"]) + ",\"Members\":[{\"PlayerId\":\"p5\",\"PlayerName\":\"Pilot5\",\"Role\":0}]}");
                    // These actions answer with the current view and leave the alliance state
                    // unchanged.
                    case "GetAlliances": case "JoinAlliance": case "SubmitAllianceApplication": case "RejectAllianceInvitation": case "AcceptAllianceApplication":
                    case "SetAllianceMemberRole": case "KickAllianceMember": case "TransferAllianceLeadership": case "UpdateAlliance":
                        return (200, view);
                    // Joining or founding always places the caller in a1 as a role-2 member under
                    // leader p3 and clears the invitations.
                    case "AcceptAllianceInvitation": case "CreateAlliance":
                        PlayerAlliance = "{\"AllianceId\":\"a1\",\"Name\":\"Iron Wolves\",\"Tag\":\"WOLF\",\"LeaderPlayerId\":\"p3\"}";
                        Members = "[{\"PlayerId\":\"p3\",\"PlayerName\":\"Pilot3\",\"Role\":0},{\"PlayerId\":\"ME\",\"PlayerName\":\"Vega\",\"Role\":2}]";
                        Invitations = "[]";
                        // The view was built from the old fields, so it is patched with text
                        // replacement; this matches only while PlayerAlliance was null and Members
                        // empty.
                        return (200, view.Replace("\"PlayerAlliance\":null", "\"PlayerAlliance\":" + PlayerAlliance).Replace("\"Members\":[]", "\"Members\":" + Members.Replace("ME", me)));
                    // The view built before the reset still carries the old alliance, so its key
                    // is renamed and the reply contains no PlayerAlliance.
                    case "LeaveAlliance": case "DisbandAlliance": PlayerAlliance = "null"; Members = "[]"; return (200, view.Replace("\"PlayerAlliance\":{", "\"Old\":{"));
                    // Any other endpoint answers 404; GetKickstarterCredits, which OpenRankings
                    // waits for, ends here.
                    default: return (404, "{}");
                }
            }

            public void Dispose() => Server.Dispose();
        }

        /// <summary>
        /// Polls for up to 15 seconds of wall time, advancing two frames and sleeping briefly each
        /// round so backend replies can land. Two more frames let the UI react before the final
        /// check, whose failure message lists all drawn texts.
        /// </summary>
        static void WaitFor(GameHost game, Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < 15000) { game.Frames(2); Thread.Sleep(2); }
            game.Frames(2);
            Assert.True(condition(), string.Join("\n", game.Texts));
        }

        /// <summary>
        /// Matches a drawn text exactly, not as a substring.
        /// </summary>
        static void WaitFor(GameHost game, string text) => WaitFor(game, () => Engine.Texts.Any(drawn => drawn.Text == text));

        /// <summary>Waits until a button is enabled again, that is until the operation before it is done.</summary>
        static void WaitEnabled(GameHost game, string text) => WaitFor(game, () => Engine.Texts.Any(drawn => drawn.Text == text && drawn.Kind == "button"));

        /// <summary>
        /// The two frames let the game apply the typed text to the focused field.
        /// </summary>
        static void Type(GameHost game, string text)
        {
            Engine.Type(text);
            game.Frames(2);
        }

        /// <summary>Clicks the centre of the topmost text drawn exactly so.</summary>
        static void Click(GameHost game, string text)
        {
            // Last picks the most recently drawn match, which is the topmost; it throws if no such
            // text is drawn.
            DrawnText drawn = Engine.Texts.Last(item => item.Text == text);
            game.Click(drawn.Rect.center.x, drawn.Rect.center.y);
        }

        /// <summary>
        /// A null world starts the game with a null address and thus without a backend.
        /// </summary>
        static GameHost OpenRankings(World world)
        {
            var game = new GameHost(world?.Server.Address);
            // Three seconds of game time let the main menu start up.
            game.Seconds(3f);
            // Waiting for the credits request lets the start-up calls go out before the first
            // click.
            if (world != null) WaitFor(game, () => world.Called("GetKickstarterCredits"));
            Click(game, "RANKINGS");
            WaitFor(game, "YOUR STATUS");
            return game;
        }

        /// <summary>
        /// The own player sits at rank 41 in the Gold league (ranks 1 to 1000), shown as 10 pages
        /// of 100. The backend holds 1500 players, so Silver shows ranks 1001 to 1500 as 5 pages
        /// and page 2 begins at #1,101.
        /// </summary>
        [Fact]
        public void RankingsShowLeaguesTheirPagesAndTheOwnRank()
        {
            using var world = new World();
            using var game = OpenRankings(world);
            WaitFor(game, "#41 · GOLD LEAGUE · 2,960");
            Assert.True(game.Shows("Pilot1") && game.Shows("Page 1 / 10"));

            Click(game, "SILVER LEAGUE");
            WaitFor(game, "Pilot1001");
            Click(game, "›");
            WaitFor(game, "Page 2 / 5");
            Assert.True(game.Shows("#1,101"));

            Click(game, "MY RANK");
            WaitFor(game, "Page 1 / 10");
            Assert.Equal(0, (int)world.Last("GetScores")["options"]["Offset"]);
            // MY RANK loads Gold page 1 from offset 0, and the own row is drawn between y 300 and
            // 340.
            Assert.Contains(Engine.Texts, text => text.Text == "Vega" && text.Rect.y > 300f && text.Rect.y < 340f);

            // A league chosen while a load runs, then the popup closed: opening it again loads anew.
            world.ScoresDelay = 1000;
            // Both clicks fall within the one-second delay, and escape closes the popup before
            // either reply returns.
            Click(game, "SILVER LEAGUE");
            Click(game, "BRONZE LEAGUE");
            game.Key("escape");
            // The sleep lets the delayed replies arrive while the popup is closed.
            Thread.Sleep(1500);
            world.ScoresDelay = 0;
            game.Seconds(1f);
            int Loads() => world.Server.Requests.Count(request => request.Path.EndsWith("/GetScores"));
            int loads = Loads();
            Click(game, "RANKINGS");
            WaitFor(game, () => Loads() > loads);
        }

        [Fact]
        public void ASearchListsMatchingPlayersAndClearingItReturnsToTheLeague()
        {
            using var world = new World();
            using var game = OpenRankings(world);
            // The point clicked below is the search field.
            WaitFor(game, "Pilot1");
            game.Click(1000f, 243f);
            Type(game, "Pilot150");
            game.Key("enter");
            WaitFor(game, "SEARCH RESULTS");
            // "Pilot150" matches Pilot150 and Pilot1500 but not Pilot2.
            Assert.True(game.Shows("Pilot1500") && !game.Shows("Pilot2"));

            // This point clears the search, which brings back the league list with Pilot2.
            game.Click(1164f, 243f);
            WaitFor(game, () => !game.Shows("SEARCH RESULTS") && game.Shows("Pilot2"));
        }

        [Fact]
        public void TheHistoryShowsAMonthChosenByItsPickersAndAYearNotYetFinalized()
        {
            using var world = new World();
            using var game = OpenRankings(world);
            // The month view opens on the last completed month; the picker's back arrow should
            // move one month earlier.
            DateTime lastMonth = DateTime.UtcNow.AddMonths(-1), before = lastMonth.AddMonths(-1);
            Click(game, "MONTH");
            WaitFor(game, $"Month{lastMonth.Month}Ace");
            Assert.True(game.Shows($"{lastMonth.Month:D2} / {lastMonth.Year:D4}"));
            game.Click(89f, 446f);
            WaitFor(game, $"{before.Month:D2} / {before.Year:D4}");
            WaitFor(game, $"Month{before.Month}Ace");

            Click(game, "YEAR");
            WaitFor(game, "No finalized ranking is available for this year yet.");
            // This point steps the year picker back once, which is expected to request the year
            // before the month last shown.
            game.Click(89f, 348f);
            WaitFor(game, () => (int)world.Last("GetYearlyRanking")["year"] == before.Year - 1);
        }

        [Fact]
        public void ARowOpensThatPlayersProfileWhereAModeratorBansAndUnbans()
        {
            using var world = new World();
            using var game = OpenRankings(world);
            WaitFor(game, "Pilot2");
            Click(game, "Pilot2");
            WaitFor(game, "PLAYER PROFILE");
            WaitFor(game, "BAN");
            Assert.Equal("p2", (string)world.Last("GetPlayerProfile")["targetPlayerId"]);

            // BAN opens the duration choices; each choice sends banDays, which the backend stores
            // and echoes as the new status.
            Click(game, "BAN");
            Click(game, "2 DAYS");
            WaitFor(game, "Player was banned.");
            Assert.Equal(2, (int)world.Last("SetAdminPlayerBan")["banDays"]);
            Assert.True(game.Shows("BANNED UNTIL"));
            Click(game, "BAN");
            Click(game, "UNBAN");
            WaitFor(game, "Player was unbanned.");
            Assert.Equal(0, (int)world.Last("SetAdminPlayerBan")["banDays"]);

            Click(game, "BAN");
            // PERMANENT is expected to send a negative day count, which the backend reports as a
            // permanent ban.
            Click(game, "PERMANENT");
            WaitFor(game, "PERMANENTLY BANNED");
        }

        [Fact]
        public void TheOwnProfileIsEditedAndSaved()
        {
            using var world = new World();
            using var game = OpenRankings(world);
            Click(game, "PROFILE");
            WaitFor(game, "EDIT");
            Click(game, "EDIT");
            // Choosing DOMINION and then the portrait at the clicked point gives the commander id
            // "dominion-2"; the next point focuses the bio so "!" is appended.
            Click(game, "DOMINION");
            game.Click(670f, 212f);
            game.Click(700f, 350f);
            Type(game, "!");
            // Arena Fight is added to the existing pvp tag, which the assertion expects in that
            // order.
            Click(game, "Arena Fight");
            Click(game, "SAVE");
            WaitFor(game, "Profile saved.");
            JObject saved = world.Last("SavePlayerProfile");
            Assert.Equal("dominion-2", (string)saved["commanderProfileId"]);
            Assert.Equal("Hold the line!", (string)saved["bio"]);
            Assert.Equal(new[] { "pvp", "arena" }, saved["tags"].Select(tag => (string)tag));
            Assert.True(game.Shows("PvP · Arena Fight"));
            // The saved copy carries no name, so the name known from the sign-in stays.
            Assert.Contains(Engine.Texts, text => text.Text == "Vega" && text.Rect.x == 500f && text.Rect.y == 140f);

            // The own account is deleted; the profile closed meanwhile, the game still quits.
            game.Click(969f, 103f);
            // The popup closes during the backend's 500 ms deletion delay, yet the game must still
            // request quitting once the reply lands.
            Click(game, "DELETE ACCOUNT");
            game.Key("escape");
            WaitFor(game, () => Engine.QuitRequested);
        }

        [Fact]
        public void TheHallOfHonorsShowsAnAwardsDetails()
        {
            using var world = new World();
            using var game = OpenRankings(world);
            Click(game, "PROFILE");
            WaitFor(game, "HALL OF HONORS");
            Click(game, "HALL OF HONORS");
            WaitFor(game, "AWARDS / HALL OF HONORS");
            // The award's count 2 comes from the profile reply; its description is expected from
            // the game itself.
            Click(game, "Monthly Winner");
            WaitFor(game, "COUNT: 2");
            Assert.True(game.Shows("Rank 1 in a completed monthly ranking."));
        }

        [Fact]
        public void AlliancesAreFilteredAndOneIsAppliedToFromItsDetails()
        {
            using var world = new World();
            using var game = OpenRankings(world);
            Click(game, "ALLIANCES");
            WaitFor(game, "[WOLF] Iron Wolves");
            // Alliance a1 has faction 0, so the DOMINION VEYRA filter hides it and leaves a2,
            // whose recruitment status 1 is shown as Application.
            Click(game, "DOMINION VEYRA");
            WaitFor(game, () => !game.Shows("[WOLF] Iron Wolves"));
            Click(game, "[DAWN] Red Dawn");
            WaitFor(game, "Recruitment: Application");
            Click(game, "APPLY");
            WaitFor(game, () => world.Called("SubmitAllianceApplication"));
            Assert.Equal("a2", (string)world.Last("SubmitAllianceApplication")["allianceId"]);
        }

        [Fact]
        public void InvitationsAreDeclinedOrAcceptedAndTheAllianceIsLeft()
        {
            // Two invitations, a2 first and a1 second; the clicks below hit the decline button of
            // the first row and the accept button of the second.
            using var world = new World { Invitations = "[{\"AllianceId\":\"a2\",\"AllianceName\":\"Red Dawn\"},{\"AllianceId\":\"a1\",\"AllianceName\":\"Iron Wolves\"}]" };
            using var game = OpenRankings(world);
            Click(game, "ALLIANCES");
            WaitFor(game, "OPEN INVITATIONS");
            game.Click(1134f, 330f);
            WaitFor(game, () => world.Called("RejectAllianceInvitation"));
            Assert.Equal("a2", (string)world.Last("RejectAllianceInvitation")["allianceId"]);
            // The accept button is enabled again only after the decline request has finished.
            WaitEnabled(game, "✓");
            game.Click(1099f, 372f);
            // Accepting moves the backend's state into a1, so the members view appears; leaving
            // resets it to no alliance.
            WaitFor(game, "ALLIANCE MEMBERS");
            Assert.Equal("a1", (string)world.Last("AcceptAllianceInvitation")["allianceId"]);

            Click(game, "LEAVE ALLIANCE");
            WaitFor(game, "Not currently in an alliance.");
        }

        [Fact]
        public void AnAllianceIsFoundedWithEveryChoiceOfTheForm()
        {
            using var world = new World();
            using var game = OpenRankings(world);
            Click(game, "ALLIANCES");
            WaitFor(game, "[WOLF] Iron Wolves");
            Click(game, "FOUND YOUR OWN");
            // These points focus the name field and then the tag field; the tag "st4r" is expected
            // to be sent as "STR".
            game.Click(1055f, 314f);
            Type(game, "Star Guard");
            game.Click(1055f, 364f);
            Type(game, "st4r");
            Click(game, "DOMINION");
            game.Click(1053f, 464f);
            Click(game, "Apply");
            Click(game, "NO");
            Click(game, "+");
            Click(game, "DESCRIPTION");
            Type(game, "Guard the gates.");
            Click(game, "APPLY");
            Click(game, "FOUND ALLIANCE");
            WaitFor(game, () => world.Called("CreateAlliance"));
            JObject created = world.Last("CreateAlliance");
            // The joined values follow the order of the keys below, so any change to the form's
            // defaults or choices shows up in this single string.
            Assert.Equal("Star Guard|STR|1|dom3|1|True|4|Guard the gates.",
                string.Join("|", new[] { "name", "tag", "faction", "emblemId", "recruitmentStatus", "allowBots", "maxBots", "description" }.Select(key => (string)created[key])));
        }

        [Fact]
        public void ALeaderHandlesRequestsMembersAndSettingsAndDisbands()
        {
            // The caller is leader of a9 with role 0, two members with role 2 and one pending
            // application from p20.
            using var world = new World
            {
                PlayerAlliance = "{\"AllianceId\":\"a9\",\"Name\":\"Star Guard\",\"Tag\":\"STR\",\"LeaderPlayerId\":\"ME\",\"RecruitmentStatus\":1,\"EmblemId\":\"hel1\"}",
                Members = "[{\"PlayerId\":\"ME\",\"PlayerName\":\"Vega\",\"Role\":0},{\"PlayerId\":\"p11\",\"PlayerName\":\"Pilot11\",\"Role\":2},{\"PlayerId\":\"p12\",\"PlayerName\":\"Pilot12\",\"Role\":2}]",
                Applications = "[{\"PlayerId\":\"p20\",\"PlayerName\":\"Pilot20\"}]"
            };
            using var game = OpenRankings(world);
            Click(game, "ALLIANCES");
            WaitFor(game, "REQUESTS");
            Click(game, "REQUESTS");
            Click(game, "✓");
            WaitFor(game, () => world.Called("AcceptAllianceApplication"));
            WaitEnabled(game, "MEMBERS");
            Click(game, "MEMBERS");
            WaitFor(game, "Pilot11  ›");
            // These points hit buttons in the member rows: promote Pilot11, kick Pilot12, then
            // hand leadership to Pilot11. The backend does not change the member list, so the same
            // rows stay in place for every click.
            game.Click(1090f, 317f);
            WaitFor(game, () => world.Called("SetAllianceMemberRole"));
            WaitEnabled(game, "DISBAND ALLIANCE");
            game.Click(1138f, 363f);
            WaitFor(game, () => world.Called("KickAllianceMember"));
            WaitEnabled(game, "DISBAND ALLIANCE");
            game.Click(1114f, 317f);
            WaitFor(game, () => world.Called("TransferAllianceLeadership"));
            WaitEnabled(game, "SETUP");
            // The promotion is expected to send role 1 for p11.
            Assert.Equal("p11|1|p12|p11", string.Join("|", world.Last("SetAllianceMemberRole")["targetPlayerId"], world.Last("SetAllianceMemberRole")["role"],
                world.Last("KickAllianceMember")["targetPlayerId"], world.Last("TransferAllianceLeadership")["targetPlayerId"]));

            Click(game, "SETUP");
            Click(game, "Open");
            Click(game, "SAVE ALLIANCE");
            WaitFor(game, () => world.Called("UpdateAlliance"));
            WaitEnabled(game, "MEMBERS");
            // Choosing Open is expected to send recruitment status 0.
            Assert.Equal(0, (int)world.Last("UpdateAlliance")["recruitmentStatus"]);
            Click(game, "MEMBERS");
            Click(game, "DISBAND ALLIANCE");
            WaitFor(game, () => world.Called("DisbandAlliance"));
        }

        [Fact]
        public void WithoutABackendEachViewShowsItsOfflineMessage()
        {
            // With no address, every view should fall back to its own unavailable message instead
            // of waiting for data.
            using var game = OpenRankings(null);
            WaitFor(game, "Ranking is currently unavailable.");
            Click(game, "PROFILE");
            WaitFor(game, "Could not load profile.");
            game.Key("escape");
            Click(game, "ALLIANCES");
            WaitFor(game, "Alliances are currently unavailable.");
            // The MONTH tab here belongs to the alliances view, so it shows the alliance ranking
            // message.
            Click(game, "MONTH");
            WaitFor(game, "Alliance ranking unavailable.");
        }

        [Theory]
        [InlineData("[\"discord\"]", true)]
        [InlineData("[\"pvp\"]", false)]
        public void ThePlayerIsReportedOnlineOnlyWithTheDiscordConsent(string tags, bool reported)
        {
            using var world = new World { ProfileTags = tags };
            using var game = new GameHost(world.Server.Address);
            // Without the discord tag, the test waits for the credits request and one more second
            // to make sure no report follows.
            WaitFor(game, () => world.Called(reported ? "ReportPlayerOnline" : "GetKickstarterCredits"));
            game.Seconds(1f);
            Assert.Equal(reported, world.Called("ReportPlayerOnline"));
        }

        [Theory]
        [InlineData(0, PlayerLeague.OutsideLeagues)]
        [InlineData(1, PlayerLeague.Gold)]
        [InlineData(1000, PlayerLeague.Gold)]
        [InlineData(1001, PlayerLeague.Silver)]
        [InlineData(5001, PlayerLeague.Bronze)]
        [InlineData(10001, PlayerLeague.OutsideLeagues)]
        public void LeaguesFollowTheGlobalRank(int rank, PlayerLeague league)
        {
            // Ranks 1 to 1000 are Gold, from 1001 Silver, from 5001 Bronze, from 10001 and below 1
            // outside the leagues.
            Assert.Equal(league, PlayerLeagueRules.GetLeagueForRank(rank));
            PlayerLeagueRules.GetRankRange(league, out int first, out int last);
            // Any rank of 1 or more must also lie inside the range reported for its league; rank 0
            // is exempt.
            Assert.True(rank < 1 || rank >= first && rank <= last);
        }

        [Fact]
        public void HistoryPeriodsStayBetween2000AndTheLastCompletedPeriod()
        {
            // On 15 January 2025 the last completed month is December 2024 and the last completed
            // year is 2024.
            var now = new DateTime(2025, 1, 15, 0, 0, 0, DateTimeKind.Utc);
            Assert.True(RankingHistoryPeriodRules.TryShiftMonth(2024, 12, -1, now, out int year, out int month) && year == 2024 && month == 11);
            // December 2024 cannot move forward, and January 2000 cannot move back.
            Assert.False(RankingHistoryPeriodRules.TryShiftMonth(2024, 12, 1, now, out _, out _));
            Assert.False(RankingHistoryPeriodRules.TryShiftMonth(2000, 1, -1, now, out _, out _));
            // In the month period, a year step from December 2023 reaches December 2024, which is
            // completed; in the year period 2024 cannot step to 2025, and the current period
            // cannot shift at all.
            Assert.True(RankingHistoryPeriodRules.TryShiftYear(RankingPeriod.Month, 2023, 12, 1, now, out year, out month) && year == 2024 && month == 12);
            Assert.True(RankingHistoryPeriodRules.TryShiftYear(RankingPeriod.Year, 2023, 1, 1, now, out year, out _) && year == 2024);
            Assert.False(RankingHistoryPeriodRules.TryShiftYear(RankingPeriod.Year, 2024, 1, 1, now, out _, out _));
            Assert.False(RankingHistoryPeriodRules.TryShiftYear(RankingPeriod.Current, 2023, 1, 1, now, out _, out _));
        }

        [Theory]
        [InlineData(" Vega_1 ", true)]
        [InlineData("ab", false)]
        [InlineData("Two Words", false)]
        [InlineData("abcdefghijklmnopqrstu", false)]
        public void DisplayNamesAreThreeToTwentyLettersDigitsUnderscoresOrHyphens(string name, bool valid)
        {
            // " Vega_1 " is trimmed to Vega_1; "ab" is too short, "Two Words" contains a space,
            // and the 21 letters are too long. The error is empty exactly when the name is valid.
            Assert.Equal(valid, PlayerDisplayNameRules.TryValidate(name, out string normalized, out string error));
            Assert.Equal(valid, error.Length == 0);
            if (valid) Assert.Equal("Vega_1", normalized);
        }

        [Fact]
        public async Task AllianceRepliesReplaceTheListsOrBecomeTheirErrorCode()
        {
            string reply = "{\"Success\":true,\"Alliances\":[{\"AllianceId\":\"a1\"}],\"PlayerAlliance\":{\"AllianceId\":\"a1\"},\"Members\":[{\"PlayerId\":\"p1\"}],\"PendingApplicationAllianceIds\":[\"a2\"]}";
            // The handler reads the captured reply on every request, so reassigning it changes the
            // next answer.
            using var backend = new LoopbackBackend((path, body) => (200, reply));
            Environment.SetEnvironmentVariable(Backend.AddressVariable, backend.Address);
            var source = new AllianceDataSource();

            // A successful reply replaces the available alliances, the members and the pending
            // applications from the same answer.
            AllianceData joined = await source.JoinAllianceAsync("a1");
            Assert.Equal("a1", joined.AllianceId);
            Assert.Single(source.GetAvailableAlliances());
            Assert.Single(source.GetMembers());
            Assert.True(source.HasPendingApplication("a2"));

            reply = "{\"Success\":false,\"ErrorCode\":\"AllianceFull\"}";
            var full = await Assert.ThrowsAsync<AllianceServiceException>(() => source.JoinAllianceAsync("a1"));
            Assert.Equal("AllianceFull", full.ErrorCode);
            // A failed reply throws with its ErrorCode and leaves the earlier member list in
            // place.
            Assert.Single(source.GetMembers());
            // A reply of "null" is expected to be reported as the error code "Unavailable".
            reply = "null";
            Assert.Equal("Unavailable", (await Assert.ThrowsAsync<AllianceServiceException>(() => source.LeaveAllianceAsync())).ErrorCode);
        }
    }
}
