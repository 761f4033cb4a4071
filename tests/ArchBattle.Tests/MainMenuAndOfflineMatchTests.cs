using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityStandIn;
using Xunit;

namespace ArchBattle.Tests
{
    /// <summary>Issue 7: main menu, sound settings, match setup and the offline match, driven by clicks.</summary>
    [Collection("Game")]
    public class MainMenuAndOfflineMatchTests
    {
        // Landscape main menu (1280x720) and board points, taken from the menu and board Rects.
        const float TrainingX = 637, TrainingY = 470, StartMatchX = 785, StartMatchY = 650;

        /// <summary>
        /// Three seconds of simulated frames give the startup time to reach the main menu before
        /// the first click.
        /// </summary>
        static GameHost AtMenu(string backend = null, string folder = null)
        {
            var game = new GameHost(backend, folder);
            game.Seconds(3f);
            return game;
        }

        /// <summary>
        /// Because the test creates this path and passes it in, GameHost does not own it and will
        /// not delete it; the test must.
        /// </summary>
        static string NewFolder() => Path.Combine(Path.GetTempPath(), "archbattle-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The instance is looked up on each use, so after a restart it finds the new host's game.
        /// </summary>
        static ArchBattleGame Game => UnityEngine.Object.FindAnyObjectByType<ArchBattleGame>();
        /// <summary>
        /// Reads a private instance field by name; if no such field exists GetField returns null
        /// and the call throws.
        /// </summary>
        static T Get<T>(string field) => (T)typeof(ArchBattleGame).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);
        static ArchBattleModel Model => Get<ArchBattleModel>("model");

        // Standard map: 8 rows x 7 columns, Player 1 at the top.
        static void ClickCell(GameHost game, int row, int col) => game.Click(88f + 81.2f * col, 72f + 81.2f * row);

        /// <summary>
        /// The click at 637,505 switches the arena fight off, so arena: true keeps the menu's own
        /// setting; then Training opens setup and Start Match begins round 1.
        /// </summary>
        static GameHost InMatch(bool arena)
        {
            var game = AtMenu();
            if (!arena) game.Click(637, 505);
            game.Click(TrainingX, TrainingY);
            game.Click(StartMatchX, StartMatchY);
            Assert.Contains("ROUND 01 / 20", game.Texts);
            return game;
        }

        /// <summary>
        /// Each entry pairs a menu point with a check on a drawn title, a private popup flag or the
        /// engine's quit request.
        /// </summary>
        [Fact]
        public void MainMenuEntriesOpenWhatTheyName()
        {
            (float x, float y, Func<GameHost, bool> opened)[] entries =
            {
                (TrainingX, TrainingY, g => g.Shows("MATCH SETUP")),
                (637, 358, g => g.Shows("CHOOSE MATCH TYPE")),          // player vs player
                (1009, 580, g => g.Shows("CHOOSE MATCH TYPE")),         // online entry (FUTURE)
                (637, 414, g => Get<bool>("rankingsPopupOpen")),
                (1009, 358, g => Get<bool>("storyIntroPopupOpen")),     // story mode
                (709, 580, g => g.Shows("SOUND SETTINGS")),
                (1228, 682, g => g.Shows("HOW TO PLAY")),
                (1009, 636, g => Engine.QuitRequested),                 // exit
            };
            foreach (var entry in entries)
            {
                // A fresh game per entry means one opened screen cannot hide the next entry;
                // disposing at the end of each pass shuts the engine down before the next AtMenu.
                using var game = AtMenu();
                game.Click(entry.x, entry.y);
                game.Frames(2);
                Assert.True(entry.opened(game), $"entry at {entry.x},{entry.y}");
            }

            // The rest runs on one menu: the locked chapter, help and its back button, then the
            // language switch there and back, checked by the player-vs-player label.
            using var menu = AtMenu();
            menu.Click(1009, 414); // chapter 1 stays locked until the story intro is confirmed
            // A chapter of 0 means no story mission popup was opened.
            Assert.Equal(0, Get<int>("storyMissionPopupChapter"));
            menu.Click(1228, 682);
            menu.Click(640, 582);  // help: back
            Assert.Contains("TRAINING", menu.Texts);
            menu.Click(285, 564);  // German
            Assert.Contains("SPIELER GEGEN SPIELER", menu.Texts);
            menu.Click(357, 564);  // English
            Assert.Contains("PLAYER VS PLAYER", menu.Texts);
        }

        [Fact]
        public void SoundSettingsAreKeptAfterARestart()
        {
            // One folder for both hosts lets the second start load the sound settings the first
            // applied.
            string folder = NewFolder();
            using (var game = AtMenu(folder: folder))
            {
                game.Click(709, 580);
                game.Click(771, 226);          // music off
                game.Click(771, 286);          // effects off
                game.Click(771, 346);          // speech off
                game.Click(620, 425);          // music volume: middle of the slider
                game.Click(543, 564);          // apply
                Assert.Contains("SOUND: OFF", game.Texts);
            }
            try
            {
                // The second host reads the saved state: speech off, and music volume 0.5 from the
                // click in the slider's middle.
                using var again = AtMenu(folder: folder);
                Assert.Contains("SOUND: OFF", again.Texts);
                Assert.False(Get<bool>("speechOn"));
                // With precision 2 both values are rounded to two decimals before comparing, so a
                // saved 0.496 would still pass.
                Assert.Equal(0.5f, Get<float>("musicVolume"), 2);
            }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>
        /// Difficulty and arena are set on the menu before Training opens the setup screen where
        /// map, size, biome and officers are chosen.
        /// </summary>
        [Fact]
        public void MatchSetupChoicesReachTheMatch()
        {
            using var game = AtMenu();
            game.Click(257, 470);   // hard
            game.Click(637, 540);   // arena speed: medium
            game.Click(637, 505);   // arena off
            game.Click(TrainingX, TrainingY);
            game.Click(490, 134);   // random map
            game.Click(268, 196);   // 9 x 9
            game.Click(834, 250);   // forest
            game.Click(232, 364);   // Darius Kane
            game.Click(772, 364);   // Cassian Veyr
            Assert.Contains("✓ 9 x 9", game.Texts);
            Assert.Contains("✓ FOREST", game.Texts);
            Assert.Contains("ALLIANCE OFFICERS (1)", game.Texts);
            game.Click(StartMatchX, StartMatchY);
            Assert.Contains("ARENA FIGHT OFF · Direct resolution", game.Texts);
            // The chosen 9 x 9 size reaches the model, and the hard and medium choices are read
            // back as the value 2 each.
            Assert.Equal(9, Model.Rows);
            Assert.Equal(2, (int)Get<object>("aiDifficulty"));
            Assert.Equal(2, Get<int>("arenaSpeed"));
            Assert.Equal(MapBiome.Forest, Get<MapBiome>("randomMapBiome"));
        }

        [Fact]
        public void AUnitMovesAndTheComputerAnswers()
        {
            // Moving the soldier from row 1 to row 2 passes the turn to the computer; one
            // simulated second lets it answer and the round counter reach 2.
            using var game = InMatch(arena: true);
            ClickCell(game, 1, 2);
            Assert.Contains("Soldier selected – choose a target.", game.Texts);
            ClickCell(game, 2, 2);
            Assert.Contains("Computer turn.", game.Texts);
            Assert.Equal(UnitType.Soldier, Model.Board[2, 2].Type);
            game.Seconds(1f);
            Assert.Contains("Player 1 turn.", game.Texts);
            Assert.Contains("ROUND 02 / 20", game.Texts);
        }

        [Fact]
        public void AnAttackResolvesDirectlyOrOpensTheArena()
        {
            // The same attack runs twice, arena off and on, each on a fresh game.
            foreach (bool arena in new[] { false, true })
            {
                using var game = InMatch(arena);
                // The P2 soldier's state is placed on the tile in front of the P1 soldier at row
                // 1, and its old tile is cleared so it is not on the board twice.
                Model.Board[2, 2] = Model.Board[6, 2];   // bring an enemy soldier next to ours
                Model.Board[6, 2] = null;
                ClickCell(game, 1, 2);
                ClickCell(game, 2, 2);
                // With the arena, the fight view opens with its ammo counter; without it, the
                // attack is settled at once and the defender is gone, below 3 HP or now owned by
                // P1.
                if (arena) Assert.Contains("AMMO 14", game.Texts);
                else Assert.True(Model.Board[2, 2] == null || Model.Board[2, 2].Hp < 3f || Model.Board[2, 2].Owner == Player.P1);
                // Direct resolution leaves shotsP1 nonzero, while an opened arena has fired no
                // shots yet.
                Assert.Equal(arena, Get<int>("shotsP1") == 0);
            }
        }

        [Fact]
        public void ThePanelRunsAbilitiesAndFolds()
        {
            // Selecting the soldier shows FORTIFY on the panel; the click at 900,534 applies it to
            // the unit at row 1, column 2.
            using var game = InMatch(arena: false);
            ClickCell(game, 1, 2);
            Assert.Contains("FORTIFY", game.Texts);
            game.Click(900, 534);
            Assert.True(Model.Board[1, 2].SoldierFortified);
            Assert.Contains("Soldier fortified: +1 DEF until its next movement. Move or attack with another unit.", game.Texts);
            game.Click(633, 367);   // the panel tab
            game.Seconds(1f);
            // The tab click starts folding the panel; after a second of frames the collapsed flag
            // is set.
            Assert.True(Get<bool>("boardPanelCollapsed"));
            game.Click(780, 70);    // where MAIN MENU was: the board, not the folded panel
            Assert.DoesNotContain("LEAVE MATCH?", game.Texts);
        }

        [Fact]
        public void TheVictoryScreenOffersARematchAndTheMenu()
        {
            // One game is used twice: the first pass takes the rematch back to round 1, the second
            // returns to the main menu.
            using var game = InMatch(arena: false);
            foreach (bool rematch in new[] { true, false })
            {
                // With the computer's HQ tile emptied, the next legal move ends the battle at
                // once.
                Model.Board[6, 3] = null;                // the computer's HQ falls
                ClickCell(game, 1, 2);
                ClickCell(game, 2, 2);
                Assert.Contains("BATTLE ENDED", game.Texts);
                Assert.Contains("PLAY AGAIN", game.Texts);
                Assert.Contains("MAIN MENU", game.Texts);
                // Play again sits at x 490 and main menu at x 790, both on the row at y 533.
                game.Click(rematch ? 490 : 790, 533);
                Assert.Contains(rematch ? "ROUND 01 / 20" : "TRAINING", game.Texts);
            }
        }

        [Fact]
        public void LeavingAMatchAsksAndAnOpenMatchIsOfferedAfterARestart()
        {
            // This restart test needs a backend because resuming a match waits for the
            // announcement feed.
            using var backend = new AnnouncementBackend();
            string folder = NewFolder();
            using (var game = AtMenu(backend.Address, folder))
            {
                // One move creates an open match at round 2; refusing the leave prompt must keep
                // it running.
                game.Click(TrainingX, TrainingY);
                game.Click(StartMatchX, StartMatchY);
                ClickCell(game, 1, 2);
                ClickCell(game, 2, 2);
                game.Seconds(1f);
                game.Click(780, 70);                 // MAIN MENU
                Assert.Contains("LEAVE MATCH?", game.Texts);
                game.Click(750, 439);                // no
                Assert.Contains("ROUND 02 / 20", game.Texts);
                Assert.DoesNotContain("LEAVE MATCH?", game.Texts);
            }
            try
            {
                using var again = AtMenu(backend.Address, folder);
                // The login resumes the match once the announcement feed has answered (real time).
                for (int i = 0; i < 500 && !again.Shows("ROUND 02 / 20"); i++) { Thread.Sleep(10); again.Frames(1); }
                Assert.Contains("ROUND 02 / 20", again.Texts);
                Assert.Equal(UnitType.Soldier, Model.Board[2, 2].Type);
                // Escape opens the same leave prompt as MAIN MENU; confirming it returns to the
                // menu.
                again.Key("escape");
                again.Click(530, 439);               // yes
                Assert.Contains("TRAINING", again.Texts);
                // After confirming, no stored match remains for this player's id.
                Assert.False(ActiveMatchStorage.TryLoad(Get<IPlayerProfileService>("playerProfileService").PlayerId, out _));
            }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>Answers the announcement feed, which the login waits for before it resumes a match.</summary>
        sealed class AnnouncementBackend : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            public string Address { get; }
            public AnnouncementBackend()
            {
                // Next's upper bound is exclusive, so the port falls in 20000 to 59999.
                int port = new Random().Next(20000, 60000);
                Address = $"http://127.0.0.1:{port}";
                listener.Prefixes.Add(Address + "/");
                listener.Start();
                // A background thread does not keep the test process running if it is still
                // blocked in GetContext.
                new Thread(() =>
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context;
                        // Once Dispose closes the listener, GetContext throws and the thread ends.
                        try { context = listener.GetContext(); } catch (Exception) { return; }
                        // Only the announcement path gets 200 with an empty feed and gameplay not
                        // blocked; any other path gets 404 and an empty body.
                        bool feed = context.Request.Url.AbsolutePath.EndsWith("/GetActiveAnnouncements");
                        context.Response.StatusCode = feed ? 200 : 404;
                        byte[] body = Encoding.UTF8.GetBytes(feed ? "{\"Announcements\":[],\"GameplayBlocked\":false}" : "");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }) { IsBackground = true }.Start();
            }
            public void Dispose() => listener.Close();
        }
    }

    /// <summary>The rules the offline match rests on, on the model alone.</summary>
    public class OfflineMatchRuleTests
    {
        /// <summary>
        /// Starts from an empty 5x5 custom map and places each listed unit at its row and column.
        /// </summary>
        static ArchBattleModel Board(params (int row, int col, Player owner, UnitType type)[] units)
        {
            var model = new ArchBattleModel();
            model.NewCustomMap(5, 5);
            foreach (var unit in units) model.Board[unit.row, unit.col] = new UnitState(unit.owner, unit.type);
            return model;
        }

        [Fact]
        public void MovesStayWithinRangeTerrainAndFreeTiles()
        {
            var model = Board((0, 0, Player.P1, UnitType.Soldier), (0, 1, Player.P1, UnitType.Tank), (4, 4, Player.P1, UnitType.HQ), (4, 0, Player.P2, UnitType.HQ));
            Assert.True(model.IsLegal(new GridPos(0, 0), new GridPos(2, 0)));   // move 2
            Assert.False(model.IsLegal(new GridPos(0, 0), new GridPos(3, 0)));  // too far
            Assert.False(model.IsLegal(new GridPos(0, 0), new GridPos(0, 1)));  // own unit
            model.Terrain[1, 1] = TerrainType.Forest;
            Assert.False(model.IsLegal(new GridPos(0, 0), new GridPos(1, 1)));  // forest costs one more
            model.Terrain[1, 0] = TerrainType.Water;
            Assert.False(model.IsLegal(new GridPos(0, 0), new GridPos(1, 0)));
        }

        [Fact]
        public void AttacksNeedRangeAndAnUnprotectedHq()
        {
            var model = Board((2, 2, Player.P1, UnitType.Soldier), (2, 3, Player.P2, UnitType.Scout), (0, 0, Player.P2, UnitType.Artillery), (4, 1, Player.P2, UnitType.Soldier),
                (0, 2, Player.P1, UnitType.Tank), (3, 4, Player.P1, UnitType.Soldier), (4, 4, Player.P2, UnitType.HQ), (4, 0, Player.P1, UnitType.HQ));
            Assert.True(model.IsLegal(new GridPos(2, 2), new GridPos(2, 3)));
            Assert.True(model.IsLegal(new GridPos(0, 0), new GridPos(0, 2)));   // artillery at range two
            Assert.False(model.IsLegal(new GridPos(2, 2), new GridPos(0, 2)));  // no attack on its own side
            Assert.False(model.IsLegal(new GridPos(3, 4), new GridPos(4, 4)));  // three units still guard the HQ
            model.Board[2, 3] = null;
            Assert.True(model.IsLegal(new GridPos(3, 4), new GridPos(4, 4)));
        }

        [Fact]
        public void TheComputerTakesTheOpenHq()
        {
            var model = Board((0, 0, Player.P1, UnitType.HQ), (0, 1, Player.P2, UnitType.Tank), (4, 4, Player.P2, UnitType.HQ));
            // For P2, the only useful move is the tank taking P1's HQ on the next tile, so that is
            // the move expected.
            Assert.True(model.TryFindAiMove(Player.P2, 1f, out MoveChoice move));
            Assert.Equal(new GridPos(0, 1), move.From);
            Assert.Equal(new GridPos(0, 0), move.To);
        }

        [Fact]
        public void LosingTheHqEndsTheMatch()
        {
            var model = Board((0, 0, Player.P1, UnitType.HQ), (4, 4, Player.P2, UnitType.HQ));
            // With both HQs standing there is no winner; the loss is detected when EndTurn runs
            // after P2's HQ is removed.
            Assert.False(model.CheckVictory());
            model.Board[4, 4] = null;
            model.EndTurn();
            Assert.True(model.GameOver);
            Assert.Contains("Spieler 1 gewinnt", model.Result);
        }

        [Fact]
        public void TheStandardMapGivesBothSidesTheSameBoostsAndTerrain()
        {
            // NewGame(false) builds the standard map; each cell must match the one turned 180
            // degrees, e.g. on 8x7, (0,0) with (7,6) and (1,2) with (6,4).
            var model = new ArchBattleModel();
            model.NewGame(false);
            for (int row = 0; row < model.Rows; row++)
                for (int col = 0; col < model.Columns; col++)
                {
                    Assert.Equal(model.Boosts[row, col], model.Boosts[model.Rows - 1 - row, model.Columns - 1 - col]);
                    Assert.Equal(model.Terrain[row, col], model.Terrain[model.Rows - 1 - row, model.Columns - 1 - col]);
                }
        }

        [Fact]
        public void ASavedMatchIsRestoredUnitForUnit()
        {
            // EndTurn first makes P2 the side to move, so the check on Turn proves the turn is
            // saved too.
            var model = Board((1, 2, Player.P1, UnitType.Mech), (3, 3, Player.P2, UnitType.Artillery), (0, 0, Player.P1, UnitType.HQ), (4, 4, Player.P2, UnitType.HQ));
            model.Board[1, 2].Hp = 1.5f;
            model.EndTurn();
            var restored = new ArchBattleModel();
            // The snapshot goes through JsonUtility to text and back, so only what survives
            // serialization is restored.
            Assert.True(restored.RestoreState(UnityEngine.JsonUtility.FromJson<ArchBattleModelSnapshot>(UnityEngine.JsonUtility.ToJson(model.CaptureState()))));
            Assert.Equal(Player.P2, restored.Turn);
            Assert.Equal(UnitType.Mech, restored.Board[1, 2].Type);
            Assert.Equal(1.5f, restored.Board[1, 2].Hp);
            Assert.Equal(Player.P2, restored.Board[3, 3].Owner);
        }
    }
}
