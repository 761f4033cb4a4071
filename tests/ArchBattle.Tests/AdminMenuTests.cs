/*
 * Drives the game through a GameHost from the main menu into the admin menu by clicking fixed
 * screen points, then checks the texts on screen, files in the data folder and the requests a
 * LoopbackBackend records. Until is the waiting loop under See and Called: it steps frames and
 * sleeps in real time, so replies from the backend's side can arrive between frames. Tests that
 * need a server pass AdminBackend, or a handler wrapping it, to LoopbackBackend, and hand its
 * Address to OpenAdmin; the offline variants pass nothing and expect the failure texts. The last
 * two tests check the map, mission transfer and army color models directly, without the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityStandIn;
using Xunit;

namespace ArchBattle.Tests
{
    /// <summary>The admin menu and its screens (issue 11), run from the main menu by clicks at the screens' Rects.</summary>
    [Collection("Game")]
    public class AdminMenuTests
    {
        /// <summary>
        /// A null backend starts the game offline. menuShows is the main-menu text awaited before
        /// the admin entry is clicked, so a test can wait for text that only appears once backend
        /// data has loaded.
        /// </summary>
        static GameHost OpenAdmin(string backend = null, string menuShows = "STORY MODE")
        {
            var game = new GameHost(backend);
            game.Seconds(3f);
            See(game, menuShows);
            game.Click(1165, 42);
            game.Frames(2);
            See(game, "ADMIN MENU");
            return game;
        }

        /// <summary>Steps frames until the condition holds, giving the backend's replies real time to arrive.</summary>
        static void Until(GameHost game, Func<bool> condition, string what)
        {
            // The limit is wall-clock time, not a frame count. When the condition never holds, the
            // assert fails with every text on screen, joined by " | ", to show where the run
            // stopped.
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), what + " timed out; screen: " + string.Join(" | ", game.Texts));
                game.Frames(1);
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// The text doubles as the timeout label, so a failure names the text that never appeared.
        /// </summary>
        static void See(GameHost game, string text) => Until(game, () => game.Shows(text), text);

        /// <summary>
        /// Twenty frames, each followed by a 5 ms sleep. It is used where no distinct text shows
        /// that a reply has been handled before the next click.
        /// </summary>
        static void Settle(GameHost game)
        {
            for (int i = 0; i < 20; i++)
            {
                game.Frames(1);
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Ctrl is held only around the "a" key, so later keys and typing are not modified. The
        /// tests call it before Type to replace a field's whole text rather than append to it.
        /// </summary>
        static void CtrlA(GameHost game)
        {
            Engine.SetKey("leftCtrl", true);
            game.Key("a");
            Engine.SetKey("leftCtrl", false);
        }

        /// <summary>
        /// The two frames let the typed text be drawn before the next check or click.
        /// </summary>
        static void Type(GameHost game, string text)
        {
            Engine.Type(text);
            game.Frames(2);
        }

        /// <summary>
        /// The path must end in "/" plus the endpoint under ordinal comparison, so one endpoint
        /// name does not match a longer one ending in the same letters. The body predicate lets a
        /// test wait for a request about one target, such as a given player id.
        /// </summary>
        static void Called(GameHost game, LoopbackBackend backend, string endpoint, Func<JObject, bool> body) =>
            Until(game, () => backend.Requests.Any(request => request.Path.EndsWith("/" + endpoint, StringComparison.Ordinal) && body(request.Body)), endpoint);

        [Fact]
        public void EachEntryOpensItsScreenAndEscapeOrBackReturns()
        {
            using var game = OpenAdmin();
            // Each entry holds the point that opens a screen, a text only that screen shows, and
            // how to leave it: "escape", or "x y" for a button to click.
            var entries = new (float X, float Y, string Shown, string Leave)[]
            {
                (507, 359, "EDIT STORY", "escape"),
                (262, 359, "Select profiles or create a new one", "281 647"),
                (895, 237, "ONLINE NOTIFICATIONS / DISCORD", "escape"),
                (772, 299, "BOT ADMINISTRATION", "escape"),
                (1017, 299, "CLOSE", "escape"),
                (772, 359, "Player name or Unity UUID …", "escape"),
                (1017, 359, "KICKSTARTER CREDITS", "510 584"),
                (895, 419, "PAGE 1 / 1 · 0 ACCOUNTS", "escape"),
                (895, 565, "Finalize ranking", "escape"),
            };
            foreach (var entry in entries)
            {
                game.Click(entry.X, entry.Y);
                game.Frames(2);
                Assert.True(game.Shows(entry.Shown), entry.Shown);
                if (entry.Leave == "escape") game.Key("escape");
                else game.Click(float.Parse(entry.Leave.Split(' ')[0]), float.Parse(entry.Leave.Split(' ')[1]));
                game.Frames(2);
                // Leaving must bring the admin menu back and also remove the screen's own text, so
                // a screen drawn over the menu fails here.
                Assert.True(game.Shows("ADMIN MENU") && !game.Shows(entry.Shown), entry.Shown);
            }

            game.Click(385, 419);
            game.Frames(2);
            See(game, "LOCK MISSIONS");
            // This host has no backend, so the finalization started from this screen ends in its
            // failure message.
            game.Click(895, 565);
            game.Click(515, 435);
            See(game, "Monthly finalization failed");
            game.Click(385, 237);
            game.Frames(2);
            See(game, "Blank map created");
            // A goal tile's objective: the drawn faction and REQUIRED buttons change just what they name.
            foreach (var (x, y) in new (float, float)[] { (1120, 320), (407, 349), (1036, 94), (1179, 567), (810, 475), (1010, 475) })
                game.Click(x, y);
            Assert.True(game.Shows("GOAL · G1") && game.Shows("ENEMY · REACH") && game.Shows("OPTIONAL · NO DEADLINE"));
            game.Click(990, 660);
            // Escape in the text editor closes the editor alone.
            game.Click(1085, 136);
            See(game, "EDIT TEXT");
            game.Key("escape");
            Assert.False(game.Shows("EDIT TEXT") || game.Shows("LEAVE EDITOR?"));
            // The clipboard gets text that is not map data, so the import below must show its read
            // error.
            UnityEngine.GUIUtility.systemCopyBuffer = "not a map";
            game.Click(1036, 611);
            game.Click(830, 600); // IMPORT FROM CLIPBOARD
            See(game, "Map data could not be read.");
            game.Click(917, 550);
            // Escape at the editor's top level asks LEAVE EDITOR? instead of closing the editor.
            game.Key("escape");
            See(game, "LEAVE EDITOR?");

            // Further hosts are opened while the first is still alive; each starts from the main
            // menu on its own.
            using var second = OpenAdmin();
            second.Click(262, 299);
            second.Frames(2);
            See(second, "Place HQs and units for both players");
            using var third = OpenAdmin();
            third.Click(640, 652);
            third.Frames(2);
            // This point closes the admin menu: the main menu's STORY MODE shows again without the
            // admin title.
            Assert.True(third.Shows("STORY MODE") && !third.Shows("ADMIN MENU"));
        }

        [Fact]
        public void TheMapCreatorDrawsSavesLoadsTransfersAndPlaysAMapWithItsMissionAndStory()
        {
            using var game = OpenAdmin();
            game.Click(385, 237);
            // Units: P1 HQ and soldier in row 1, P2 HQ and soldier in row 8; then an attack boost,
            // a supply crate and a stronghold (cells of the blank 8 x 7 map are 77 apart).
            foreach (var (x, y) in new (float, float)[] { (884, 484), (176, 118), (1085, 484), (253, 118), (884, 527), (884, 484), (638, 657), (1085, 484), (561, 657), (981, 402), (407, 349), (952, 349), (407, 426), (868, 320), (330, 272) })
                game.Click(x, y);
            game.Frames(2);
            // The expected labels of the texts left of x 800 and below y 60, in drawing order. The
            // query pairs game.Texts and Engine.Texts by index, so both lists must list the same
            // texts in the same order.
            string[] painted = { "HQ", "I", "ST", "A", "NS", "I", "HQ" };
            Assert.Equal(painted, game.Texts.Where((text, index) => Engine.Texts[index].Rect.x < 800 && Engine.Texts[index].Rect.y > 60));
            game.Click(894, 611);
            game.Frames(2);
            // The first save of a new map goes to chapter 1, mission 1.
            See(game, "Chapter 1 / Mission 1 saved");

            game.Click(1036, 611);
            // A new mission is created and given the title "Night Raid" and a story text. CLOSE
            // and save then store it as mission 2, which the library on disk must hold with both
            // English texts.
            game.Click(727, 550);
            game.Click(1147, 230);
            Type(game, "Night Raid");
            game.Click(1020, 110);
            game.Click(1181, 94);
            game.Click(1147, 422);
            game.Click(1147, 422);
            Type(game, "The convoy must pass at dawn.");
            game.Click(1102, 68); // CLOSE
            game.Click(894, 611);
            game.Frames(2);
            Assert.True(game.Shows("The convoy must pass at dawn.") && game.Shows("Chapter 1 / Mission 2 saved"));
            Assert.Contains(MissionLibraryStorage.LoadAll(), mission => mission.TitleEnglish == "Night Raid" && mission.StoryEnglish == "The convoy must pass at dawn.");

            // A new mission made while the standard map is open goes to chapter 1, not to the
            // standard map's chapter 0.
            game.Click(1036, 611);
            game.Click(640, 202);
            game.Click(357, 550);
            game.Click(1036, 611);
            game.Click(727, 550);
            game.Frames(2);
            See(game, "Chapter 1, Mission 3 created");

            game.Click(1036, 611);
            // The point picks a mission from the list and loads it. The "NS" label painted in the
            // first map shows again, so the saved cells were read back.
            game.Click(640, 286);
            game.Click(357, 550);
            game.Click(894, 94);
            game.Frames(2);
            Assert.True(game.Shows("Mission loaded for editing") && game.Shows("NS"));

            game.Click(1036, 611);
            game.Click(640, 286);
            game.Click(450, 600);
            game.Click(542, 550);
            game.Click(792, 455);
            game.Frames(2);
            // After the deletion, IMPORT FROM CLIPBOARD (the same point as in the first test)
            // brings the deleted mission back under its old name.
            See(game, "Chapter 1 · Mission 1 · New Map deleted");
            game.Click(830, 600);
            game.Frames(2);
            See(game, "Chapter 1 · Mission 1 · New Map imported");
            game.Click(917, 550);

            // Starting play from the creator leaves the editor, and the board shows the HQ and NS
            // pieces drawn earlier.
            game.Click(1181, 611);
            game.Seconds(1f);
            Assert.False(game.Shows("LEVEL / MAP CREATOR"));
            Assert.True(game.Shows("HQ") && game.Shows("NS"));
        }

        [Fact]
        public void TheStoryAndCharacterEditorsSaveTheirTexts()
        {
            using var game = OpenAdmin();
            game.Click(507, 359);
            // All of the story text is selected and replaced, saved, and then checked by reopening
            // the editor in the same session.
            game.Click(640, 367);
            CtrlA(game);
            Type(game, "Once upon a time.");
            game.Click(825, 629);
            game.Frames(2);
            See(game, "Saved.");
            game.Key("escape");
            game.Click(507, 359);
            game.Frames(2);
            See(game, "Once upon a time.");
            game.Key("escape");

            game.Click(262, 359);
            game.Click(120, 647);
            CtrlA(game);
            Type(game, "Mira Vale");
            game.Click(500, 627);
            game.Frames(2);
            See(game, "Character saved");
            // The character name must reach characters.json in the host's data folder, not just
            // the screen.
            Assert.Contains("Mira Vale", File.ReadAllText(Path.Combine(game.DataFolder, "characters.json")));
            game.Click(281, 647);
            game.Click(262, 359);
            game.Frames(2);
            // The character list shows the saved name after its faction label.
            See(game, "ALLIANCE · Mira Vale");
        }

        static (int, string) AdminBackend(string path, JObject body, List<string> credits)
        {
            // The endpoint is the text after the last slash. targetPlayerId is null when the body
            // lacks it, which the profile cases below depend on.
            string endpoint = path.Substring(path.LastIndexOf('/') + 1);
            string target = (string)body["targetPlayerId"];
            // The account status reply is built by string joining. It carries an expiry only for
            // SetAdminPlayerBan with a nonzero banDays; in every other case it is null, which is
            // how an unban shows as not banned.
            string status = "{\"PlayerId\":\"" + target + "\",\"CanBan\":true,\"CanDelete\":true,\"CanManageRewards\":true,\"BanExpiresAtUtc\":" + (endpoint == "SetAdminPlayerBan" && (int)body["banDays"] != 0 ? "\"2099-01-01T00:00:00Z\"" : "null") + "}";
            switch (endpoint)
            {
                case "GetAdminPlayerAccounts":
                    // Names are filtered by a case-sensitive substring: "ha" keeps Alpha and
                    // Charlie but not Bravo. Pages hold six rows, so 7 names give (7 + 5) / 6 = 2
                    // pages, and page index 1 holds only Golf.
                    var names = new[] { "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf" }.Where(name => name.Contains((string)body["query"])).ToList();
                    int page = (int)body["pageIndex"];
                    var rows = names.Skip(page * 6).Take(6).Select(name => new JObject { ["PlayerId"] = "id-" + name, ["DisplayName"] = name });
                    return (200, new JObject { ["PageIndex"] = page, ["TotalCount"] = names.Count, ["TotalPages"] = (names.Count + 5) / 6, ["Accounts"] = new JArray(rows) }.ToString());
                case "GetPlayerProfile":
                case "FindAdminPlayer":
                    // Without a targetPlayerId, as in a search by name, the reply names id-Bravo.
                    return (200, "{\"PlayerId\":\"" + (target ?? "id-Bravo") + "\",\"DisplayName\":\"Bravo\",\"BirthMonth\":1,\"BirthYear\":1990}");
                case "GetAdminPlayerAccountStatus":
                case "SetAdminPlayerBan":
                case "SetAdminPlayerReward":
                    return (200, status);
                case "GetKickstarterCredits":
                    return (200, new JObject { ["Names"] = new JArray(credits) }.ToString());
                case "SetKickstarterCredits":
                    // The list passed in is replaced in place, so a test that kept a reference to
                    // it sees the saved names.
                    credits.Clear();
                    credits.AddRange(body["names"].Select(name => (string)name));
                    return (200, new JObject { ["Names"] = new JArray(credits) }.ToString());
                case "DeleteAdminPlayerAccount":
                case "ChangeDisplayName":
                    return (200, "{\"Success\":true,\"DisplayName\":\"Admin\"}");
                case "LoadPlayerData":
                    return (200, "{\"displayName\":\"Admin\"}");
                default:
                    // Any other endpoint gets 404 with an empty object.
                    return (404, "{}");
            }
        }

        [Fact]
        public void AccountManagementListsSearchesPagesAndBansUnbansAndDeletesThroughTheBackend()
        {
            // The offline host is disposed before the online one starts, so the two never run at
            // once.
            using (var offline = OpenAdmin())
            {
                offline.Click(895, 419);
                See(offline, "Could not load accounts.");
            }

            // The lambda creates a new credits list for each request, so credits saved in this
            // test do not carry over between requests.
            using var backend = new LoopbackBackend((path, body) => AdminBackend(path, body, new List<string>()));
            using var game = OpenAdmin(backend.Address);
            game.Click(895, 419);
            See(game, "PAGE 1 / 2 · 7 ACCOUNTS");
            Assert.True(game.Shows("Foxtrot") && !game.Shows("Golf"));
            // This point moves to the second page, which must hold Golf alone; the search below
            // then narrows the list to one page.
            game.Click(807, 592);
            See(game, "PAGE 2 / 2 · 7 ACCOUNTS");
            Assert.True(game.Shows("Golf") && !game.Shows("Alpha"));
            game.Click(500, 204);
            Type(game, "ha");
            game.Key("enter");
            See(game, "PAGE 1 / 1 · 2 ACCOUNTS");
            Assert.True(game.Shows("Alpha") && game.Shows("Charlie") && !game.Shows("Bravo"));

            // Clicking Charlie's row loads that account's status; the wait checks that the request
            // named Charlie's id.
            game.Click(1070, 348);
            Called(game, backend, "GetAdminPlayerAccountStatus", body => (string)body["targetPlayerId"] == "id-Charlie");
            See(game, "BAN");
            // The ban flow: the first point opens the ban choice and the second picks a nonzero
            // duration, so the status comes back with an expiry.
            game.Click(530, 609);
            game.Click(500, 334);
            See(game, "BANNED UNTIL");
            game.Click(530, 609);
            // This choice sends a ban that the fake server answers with a null expiry, so the
            // BANNED UNTIL line has to disappear.
            game.Click(780, 464);
            Until(game, () => !game.Shows("BANNED UNTIL"), "unban");
            game.Click(925, 609);
            // A confirmation follows the delete button; after the request the profile closes and
            // Escape returns to the admin menu.
            game.Click(530, 439);
            Called(game, backend, "DeleteAdminPlayerAccount", body => (string)body["targetPlayerId"] == "id-Charlie");
            Until(game, () => !game.Shows("PLAYER PROFILE"), "deletion");
            game.Key("escape");
            See(game, "ADMIN MENU");
        }

        [Fact]
        public void RewardsFindAPlayerAndGrantARewardThroughTheBackend()
        {
            using (var offline = OpenAdmin())
            {
                offline.Click(772, 359);
                Type(offline, "Bravo");
                // Offline, the search button leads to the failure text; the online run submits
                // with Enter instead.
                offline.Click(960, 310);
                See(offline, "Player search failed.");
            }

            using var backend = new LoopbackBackend((path, body) => AdminBackend(path, body, new List<string>()));
            using var game = OpenAdmin(backend.Address);
            game.Click(772, 359);
            Type(game, "Bravo");
            game.Key("enter");
            Called(game, backend, "GetAdminPlayerAccountStatus", body => (string)body["targetPlayerId"] == "id-Bravo");
            // No text marks that the status reply has been handled, so frames are stepped before
            // the reward entry is clicked.
            Settle(game);
            game.Click(340, 609);
            See(game, "SET YOUR ARMY COLORS (KICKSTARTER)");
            game.Click(640, 440);
            // The grant must name the army colors reward with enabled set to true.
            Called(game, backend, "SetAdminPlayerReward", body => (string)body["rewardId"] == "kickstarter-army-colors" && (bool)body["enabled"]);
        }

        [Fact]
        public void CreditsListAndSaveThroughTheBackend()
        {
            using (var offline = OpenAdmin())
            {
                offline.Click(1017, 359);
                // Saving without a backend must report the failure.
                offline.Click(770, 584);
                See(offline, "Could not save credits.");
            }

            // This list is shared with the fake server, so the assert at the end reads what
            // SetKickstarterCredits stored.
            var credits = new List<string> { "Ada Lovelace" };
            using var backend = new LoopbackBackend((path, body) => AdminBackend(path, body, credits));
            // The main menu is awaited by the credit name, which appears there only after the
            // credits have loaded.
            using var game = OpenAdmin(backend.Address, "Ada Lovelace");
            game.Click(1017, 359);
            See(game, "KICKSTARTER CREDITS");
            See(game, "Ada Lovelace");
            game.Click(640, 370);
            game.Key("enter");
            Type(game, "Grace Hopper");
            game.Click(770, 584);
            See(game, "Credits saved.");
            // The result keeps the old name first and adds the typed one second.
            Assert.Equal(new[] { "Ada Lovelace", "Grace Hopper" }, credits);
        }

        [Fact]
        public void ArmyColorsAreChangedSavedSeenAfterARestartAndSentForTheUnits()
        {
            // saved keeps the last armyColorsJson sent to SaveArmyColors and goes back out in
            // every profile reply, so the second start of the game gets what the first run saved.
            string saved = string.Empty;
            using var backend = new LoopbackBackend((path, body) =>
            {
                if (path.EndsWith("/SaveArmyColors")) saved = (string)body["armyColorsJson"];
                if (path.EndsWith("/GetPlayerProfile") || path.EndsWith("/SaveArmyColors"))
                    return (200, new JObject { ["DisplayName"] = "Admin", ["BirthMonth"] = 1, ["BirthYear"] = 1990, ["UnlockedRewardIds"] = new JArray("kickstarter-army-colors"), ["ArmyColorsJson"] = saved }.ToString());
                return AdminBackend(path, body, new List<string>());
            });
            // Two starts of the game share one backend: the first edits and saves, the second
            // checks what it reads back.
            foreach (bool restarted in new[] { false, true })
            {
                using var game = new GameHost(backend.Address);
                game.Seconds(3f);
                // Credits load right after the profile and its army colors.
                Called(game, backend, "GetKickstarterCredits", body => backend.Requests.Count(request => request.Path.EndsWith("/GetKickstarterCredits")) > (restarted ? 1 : 0));
                // Rankings, then the own profile, which holds the designer's entry with the reward.
                game.Click(637, 414);
                game.Click(979, 156);
                Until(game, () => game.Texts.Contains("ARMY DESIGNER"), "own profile");
                game.Click(805, 507);
                // The game object is kept so the restart can compare its army colors JSON with
                // what the backend stored.
                var instance = UnityEngine.Object.FindAnyObjectByType<ArchBattleGame>();
                See(game, "THIS UNIT ONLY");
                game.Click(535, 167);
                // After the restart the saved red must show in the editor and in the game object.
                // The editor is then left without saving, and break ends the loop.
                if (restarted)
                {
                    game.Click(1007, 167);
                    See(game, "#FF0000");
                    Assert.Equal(saved, instance.OnlineLocalArmyColorsJson);
                    game.Click(230, 654);
                    game.Frames(2);
                    Assert.True(game.Shows("PLAYER PROFILE") && !game.Shows("THIS UNIT ONLY"));
                    break;
                }
                game.Click(700, 360);
                game.Click(1007, 167);
                game.Click(1042, 271);
                // Seven backspaces, the length of a "#RRGGBB" value such as "#1976D2", clear the
                // field before FF0000 is typed.
                for (int i = 0; i < 7; i++) game.Key("backspace");
                Type(game, "FF0000");
                game.Key("enter");
                game.Click(1050, 655);
                See(game, "Army colors saved.");
            }
            // The saved scheme must override the tank with red while its primary color moves away
            // from the default "#1976D2".
            var scheme = ArmyColorSchemeData.FromJson(saved);
            Assert.False(scheme.UseOriginalColors);
            Assert.Equal("#FF0000", scheme.FindOverride(UnitType.Tank).Primary.ColorAHex);
            Assert.NotEqual("#1976D2", scheme.Primary.ColorAHex);
        }

        [Fact]
        public void MapValidationAndTransferRules()
        {
            var map = new CustomMapDefinition { Rows = 5, Columns = 5 };
            // Each added cell takes column Count % 5, so the four units kept sit at columns 0 to 3
            // and never share a cell.
            void Unit(int row, Player owner, UnitType type) => map.Cells.Add(new CustomMapCell { Row = row, Column = map.Cells.Count % 5, HasUnit = true, UnitOwner = owner, UnitType = type });
            Unit(0, Player.P1, UnitType.HQ);
            Unit(4, Player.P2, UnitType.HQ);
            // Two HQs with no other unit fail. Adding a soldier and a tank makes the map valid,
            // though the call with the extra argument 6 fails on the same map.
            Assert.False(map.ValidateForPlay(out string message));
            Assert.Equal("Each player needs an HQ and at least one additional unit.", message);
            Unit(0, Player.P1, UnitType.Soldier);
            Unit(4, Player.P2, UnitType.Tank);
            Assert.True(map.ValidateForPlay(out _));
            Assert.False(map.ValidateForPlay(out message, 6));
            // A second P1 HQ fails the one-HQ rule and is then removed, which puts the map back to
            // its four valid cells.
            Unit(1, Player.P1, UnitType.HQ);
            Assert.False(map.ValidateForPlay(out message));
            Assert.Equal("Each player needs exactly one HQ.", message);
            map.Cells.RemoveAt(map.Cells.Count - 1);
            // The first cell holds P1's HQ, so turning it to water puts a unit on water.
            map.Cells[0].Terrain = TerrainType.Water;
            Assert.False(map.ValidateForPlay(out message));
            Assert.Equal("Units cannot be placed on water.", message);

            var mission = MissionDefinition.Create(2, 3, "Transfer", map);
            // Export and import round-trip the mission: the Id is kept and the map has the four
            // cells left after the removal.
            Assert.True(MissionTransfer.TryImport(MissionTransfer.Export(mission), out var imported, out _));
            Assert.Equal(mission.Id, imported.Id);
            Assert.Equal(4, imported.Map.Cells.Count);
            // Row 5 lies outside a 5-row map, whose rows run 0 to 4, so the import rejects the
            // map.
            mission.Map.Cells.Add(new CustomMapCell { Row = 5, Column = 0 });
            Assert.False(MissionTransfer.TryImport(MissionTransfer.Export(mission), out _, out message));
            Assert.Equal("Map contains invalid cells.", message);
            Assert.False(MissionTransfer.TryImport("{\"Format\":\"OTHER\"}", out _, out message));
            Assert.Equal("Unsupported map format.", message);
        }

        [Fact]
        public void ArmyColorSchemeRules()
        {
            // Both Version 2 and text that is not JSON fall back to the original colors, even
            // where the JSON asks otherwise.
            Assert.True(ArmyColorSchemeData.FromJson("{\"Version\":2,\"UseOriginalColors\":false}").UseOriginalColors);
            Assert.True(ArmyColorSchemeData.FromJson("not json").UseOriginalColors);
            // Version 1 with a null Primary gets the default "#1976D2" and a non-null override
            // list.
            var scheme = ArmyColorSchemeData.FromJson("{\"Version\":1,\"UseOriginalColors\":false,\"Primary\":null}");
            Assert.Equal("#1976D2", scheme.Primary.ColorAHex);
            Assert.NotNull(scheme.UnitOverrides);

            scheme.Primary.ColorAHex = "#00FF00";
            // A new override starts from the scheme's primary at that moment; changing the
            // override afterwards leaves the scheme's primary as it was.
            var unit = scheme.EnsureOverride(UnitType.Mech);
            Assert.Equal("#00FF00", unit.Primary.ColorAHex);
            unit.Primary.ColorAHex = "#FF0000";
            Assert.Equal("#00FF00", scheme.Primary.ColorAHex);
            // A disabled override is hidden from FindOverride. EnsureOverride returns the same
            // object, and afterwards FindOverride finds it again with its old color.
            unit.Enabled = false;
            Assert.Null(scheme.FindOverride(UnitType.Mech));
            Assert.Same(unit, scheme.EnsureOverride(UnitType.Mech));
            Assert.Equal("#00FF00", scheme.FindOverride(UnitType.Mech).Primary.ColorAHex);
            // Clone copies the overrides deeply: a change to the copy's first override leaves the
            // original's unchanged.
            var copy = scheme.Clone();
            copy.UnitOverrides[0].Primary.ColorAHex = "#123456";
            Assert.Equal("#00FF00", scheme.UnitOverrides[0].Primary.ColorAHex);
        }
    }
}
