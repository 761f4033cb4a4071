/*
 * Runs the whole game on the simulated engine and plays the story mode as a user would: clicks at
 * design coordinates, wheel, keys and drags. Between steps it restarts on the same data folder,
 * with or without a prepared PlayerPrefs.json, to show what progress is kept. Private fields and
 * methods of the single ArchBattleGame in the scene are reached by reflection. Later tests drive
 * ChapterOneMission and GenericMissionRuntime directly against a model, without the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityStandIn;
using Xunit;

namespace ArchBattle.Tests
{
    [Collection("Game")]
    public class StoryModeTests
    {
        /// <summary>
        /// Static is included so the same lookup also finds the static
        /// ConfigureChapterOneObjectives that NewChapterOne invokes.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Looked up on every use, so after Restart it points at the new game instance rather than
        /// the shut-down one.
        /// </summary>
        static ArchBattleGame Game => UnityEngine.Object.FindAnyObjectByType<ArchBattleGame>();
        /// <summary>
        /// If the field name no longer exists, GetField returns null and the test fails with a
        /// NullReferenceException rather than an assertion message.
        /// </summary>
        static T Get<T>(string field) => (T)typeof(ArchBattleGame).GetField(field, Private).GetValue(Game);
        static object Call(string method, params object[] args) => typeof(ArchBattleGame).GetMethod(method, Private).Invoke(Game, args);

        // Design points: the landscape menu's story area, the story document's buttons, the cards.
        const float StoryX = 1009f, StoryHeaderY = 358f, ChapterOneY = 414f, ButtonY = 627f;
        /// <summary>
        /// X positions of the close, confirm and single buttons in a story popup. All of them sit
        /// at ButtonY.
        /// </summary>
        const float CloseX = 500f, ConfirmX = 780f, SingleX = 640f;
        /// <summary>
        /// Gives a point inside card number index, counted from 0. For example, index 3 gives 95 +
        /// 546 + 82 = 723, and index 1 gives 359.
        /// </summary>
        static float CardX(int index) => 95f + index * 182f + 82f;

        /// <summary>Quits the running game and starts it again on the same data folder, optionally with saved progress.</summary>
        static void Restart(GameHost game, string prefs = null)
        {
            // The old game is shut down before the prefs file is written, so the running game does
            // not hold or overwrite it.
            Engine.Shutdown();
            // With no prefs given, the file from the previous run is left alone. Tests rely on
            // this to check that confirmations and completions survive a restart.
            if (prefs != null) File.WriteAllText(Path.Combine(game.DataFolder, "PlayerPrefs.json"), prefs);
            Engine.Reset();
            Engine.Start(typeof(ArchBattleGame).Assembly);
            // Run after Start on the same assembly, then three seconds of frames let the bootstrap
            // reach the menu, as in StartTests.
            Engine.RunInitializeOnLoadMethods(typeof(ArchBattleGame).Assembly);
            game.Seconds(3f);
        }

        /// <summary>Runs frames while the backend's replies come in, until the login's last step has run.</summary>
        static void AwaitLogin(GameHost game)
        {
            // Capped at 500 waits of 10 ms, about five seconds of real time, because the backend
            // answers outside the frame loop. On timeout the loop simply ends, and the caller's
            // assertions then fail.
            for (int wait = 0; wait < 500 && !Get<bool>("loginContinuationCompleted"); wait++)
            {
                System.Threading.Thread.Sleep(10);
                game.Frames(1);
            }
            // Two extra frames let the UI draw whatever the login's last step opened.
            game.Frames(2);
        }

        /// <summary>
        /// Progress(2) gives
        /// {"ArchBattle.StoryIntroConfirmed":1,"ArchBattle.StoryChapter1Completed":1,"ArchBattle.StoryChapter2Completed":1}.
        /// The more text is placed before the closing brace, so it must start with a comma.
        /// </summary>
        static string Progress(int completedChapters, string more = "") => "{\"ArchBattle.StoryIntroConfirmed\":1" +
            string.Concat(Enumerable.Range(1, completedChapters).Select(chapter => $",\"ArchBattle.StoryChapter{chapter}Completed\":1")) + more + "}";

        /// <summary>
        /// Scroll checks compare this y value. First throws if no shown text starts with the
        /// prefix.
        /// </summary>
        static float TextTop(string start) => Engine.Texts.First(text => text.Text.StartsWith(start, StringComparison.Ordinal)).Rect.y;

        [Fact]
        public void TheIntroOpensFromTheMenuScrollsByWheelKeysAndDragAndIsConfirmed()
        {
            using var game = new GameHost();
            game.Seconds(3f);
            game.Click(StoryX, StoryHeaderY);
            Assert.True(game.Shows("In the year 3187"));
            float top = TextTop("<size=30><b>ArcBattle");
            // The pointer must be over the story document for the wheel to reach it. One notch
            // down moves the text up by 62 units.
            Engine.MovePointer(640f, 300f);
            Engine.Scroll(-1f);
            game.Frames(2);
            Assert.Equal(top - 62f, TextTop("<size=30><b>ArcBattle"));
            game.Key("end");
            // End scrolls further than a single notch, and Home returns exactly to the starting
            // offset.
            Assert.True(TextTop("<size=30><b>ArcBattle") < top - 62f);
            game.Key("home");
            Assert.Equal(top, TextTop("<size=30><b>ArcBattle"));
            // Dragging from y 500 to y 420 moves the pointer 80 units up, and the text follows by
            // exactly those 80 units.
            Engine.MovePointer(640f, 500f);
            Engine.SetMouseButton(true);
            game.Frames(1);
            Engine.MovePointer(640f, 420f);
            game.Frames(1);
            Engine.SetMouseButton(false);
            game.Frames(2);
            Assert.Equal(top - 80f, TextTop("<size=30><b>ArcBattle"));

            game.Click(ConfirmX, ButtonY);
            Assert.True(game.Shows("THE ALLIANCE COMMANDERS"));
            // Restarting without prefs keeps the saved file, so the confirmation must have been
            // stored and reloaded.
            Restart(game);
            Assert.True(Get<bool>("storyIntroConfirmed"));
        }

        [Fact]
        public void TheCommandersAndTheEnemiesOpenTheirBiographies()
        {
            using var game = new GameHost();
            game.Seconds(3f);
            game.Click(StoryX, StoryHeaderY);
            game.Click(ConfirmX, ButtonY);
            // Card 3 in the commanders row at y 367 opens that commander's biography. The single
            // button then returns to the list.
            game.Click(CardX(3), 367f);
            Assert.True(game.Shows("<size=28><b>Elara Voss</b></size>"));
            game.Click(SingleX, ButtonY);
            Assert.True(game.Shows("THE ALLIANCE COMMANDERS"));
            game.Click(SingleX, ButtonY);
            Assert.True(game.Shows("YOUR ENEMIES"));
            game.Click(CardX(1), 367f);
            Assert.True(game.Shows("<size=28><b>Kael Draven</b></size>"));
            // A biography opened from the enemy list shows no CONTINUE, only the single button
            // that goes back.
            Assert.False(game.Shows("CONTINUE"));
            game.Click(SingleX, ButtonY);
            // The second click leaves the enemy page, and the chapter list is shown again.
            game.Click(SingleX, ButtonY);
            Assert.False(game.Shows("YOUR ENEMIES"));
            Assert.True(game.Shows("CHAPTER 1"));
        }

        [Fact]
        public void ChapterOnesMissionStartsFromItsPopupAndItsCompletionIsKept()
        {
            using var game = new GameHost();
            game.Seconds(3f);
            game.Click(StoryX, StoryHeaderY);
            game.Click(ConfirmX, ButtonY);
            // These two single-button clicks pass the commanders and enemies pages, so the chapter
            // list is reachable.
            game.Click(SingleX, ButtonY);
            game.Click(SingleX, ButtonY);
            game.Click(StoryX, ChapterOneY);
            // The mission button opens the enemy popup, then the briefing, then the objectives
            // screen, each after a confirm.
            game.Click(640f, 214f);
            Assert.True(game.Shows("<size=28><b>Kael Draven</b></size>"));
            game.Click(ConfirmX, ButtonY);
            Assert.True(game.Shows("Commander Elara Voss arrives"));
            game.Click(ConfirmX, ButtonY);
            Assert.True(game.Shows("MISSION OBJECTIVES"));

            // The game's own model and mission are taken from its private fields, so WinChapterOne
            // changes what the running game sees.
            var model = Get<ArchBattleModel>("model");
            WinChapterOne(Get<ChapterOneMission>("chapterOneMission"), model);
            game.Click(439f, 427f); // the tank at row 8, column 5 moves one field east: the game's turn end sees the mission over
            game.Click(511f, 427f);
            Assert.True(game.Shows("MISSION COMPLETE"));

            // After the restart, the first mission's button is enabled and "The Dead Relay" is
            // disabled. This shows the completion was saved.
            Restart(game);
            game.Click(StoryX, ChapterOneY);
            Assert.Contains(Engine.Texts, text => text.Text == "The False Front" && text.Kind == "button");
            Assert.Contains(Engine.Texts, text => text.Text == "The Dead Relay" && text.Kind == "button (disabled)");
        }

        /// <summary>Fulfils chapter one's three mandatory objectives and runs the withdrawal countdown out.</summary>
        static void WinChapterOne(ChapterOneMission mission, ArchBattleModel model)
        {
            // A P1 tank at 2,4 completes the rescue once the action is resolved, which also
            // unlocks field 3,4.
            model.Board[2, 4] = model.CreateUnit(Player.P1, UnitType.Tank);
            mission.ResolveAfterAction(model);
            // With a tank at 8,10, two player rounds give the two completed hold points that the
            // win asserts.
            model.Board[8, 10] = model.CreateUnit(Player.P1, UnitType.Tank);
            mission.BeginPlayerRound(model);
            mission.BeginPlayerRound(model);
            for (int unit = 0; unit < 4; unit++)
            {
                // The soldier is placed on 8,0 anew each pass, and each resolve counts one
                // evacuation, so four passes reach the four evacuated units.
                model.Board[8, 0] = model.CreateUnit(Player.P1, UnitType.Soldier);
                mission.ResolveAfterAction(model);
            }
            // A P2 scout at 5,21 starts the five-turn withdrawal countdown. Five rounds run it
            // out, and with the objectives met that ends in success.
            model.Board[5, 21] = model.CreateUnit(Player.P2, UnitType.Scout);
            mission.ResolveAfterAction(model);
            for (int round = 0; round < 5; round++) mission.BeginPlayerRound(model);
        }

        [Fact]
        public void ChapterPopupsOpenInOrderAsTheyUnlock()
        {
            using var game = new GameHost();
            // Progress(1) completes chapter 1 only, so chapter 2 is unlocked and the chapter three
            // popup does not open yet.
            Restart(game, Progress(1));
            Call("OpenChapterThreePopup");
            game.Frames(2);
            Assert.False(game.Shows("Varek Thorne"));
            Call("OpenChapterTwoPopup");
            game.Frames(2);
            Assert.True(game.Shows("<size=28><b>Nyx Var</b></size>"));
            game.Click(ConfirmX, ButtonY);
            Assert.True(game.Shows("CHAPTER 2"));
            // The chapter text must have its placeholders replaced before it is shown.
            Assert.DoesNotContain(Engine.Texts, text => text.Text.Contains("{ANALYST}") || text.Text.Contains("{COMMANDER}"));
            game.Click(ConfirmX, ButtonY);
            Call("OpenChapterThreePopup");
            game.Frames(2);
            Assert.True(game.Shows("<size=28><b>Varek Thorne</b></size>"));
            // Closing with the close button does not mark the popup as seen, so it opens again on
            // the next call.
            game.Click(CloseX, ButtonY);
            Call("OpenChapterThreePopup");
            game.Frames(2);
            Assert.True(game.Shows("<size=28><b>Varek Thorne</b></size>"));
        }

        [Fact]
        public void AfterChapterSixTheEpilogueOpensOnceAndClosingMarksItSeen()
        {
            // The epilogue at the start waits for the login's announcement check, which needs a backend.
            using var backend = new LoopbackBackend((path, body) => path.EndsWith("GetActiveAnnouncements") ? (200, "{\"Announcements\":[]}") : (404, "{}"));
            // The host is pointed at the loopback backend, which answers announcement requests
            // with an empty list and every other path with 404.
            using var game = new GameHost(backend.Address);
            // Chapters 1 to 5 are completed and the enemy introduction flag is already set, so the
            // chapter six popup can open directly.
            Restart(game, Progress(5, ",\"ArchBattle.StoryEnemyIntroduced.0\":1"));
            Call("OpenChapterSixPopup");
            game.Frames(2);
            Assert.True(game.Shows("CHAPTER 6"));
            game.Click(ConfirmX, ButtonY);
            Assert.True(game.Shows("EPILOGUE"));
            // Confirming chapter 6 alone does not mark the epilogue as seen, so it opens again
            // after login on the next start.
            Restart(game);
            AwaitLogin(game);
            Assert.True(game.Shows("EPILOGUE"));
            // Closing it with the single button stores it as seen, and the following start no
            // longer shows it.
            game.Click(SingleX, ButtonY);
            Assert.False(game.Shows("EPILOGUE"));
            Restart(game);
            AwaitLogin(game);
            Assert.False(game.Shows("EPILOGUE"));
        }

        [Fact]
        public void ChaptersUnlockOneAfterAnotherAndChapterOnesMissionsInTurn()
        {
            using var game = new GameHost();
            Restart(game, Progress(3));
            // With chapters 1 to 3 completed, chapters 1 to 4 are open: each chapter needs the one
            // before it completed.
            Assert.Equal(new[] { true, true, true, true, false, false }, Enumerable.Range(1, 6).Select(chapter => (bool)Call("IsChapterUnlocked", chapter)));
            // Chapter 3 is completed but chapter 2 is not, so chapters 3 and 4 stay locked. A
            // later completion does not skip a gap.
            Restart(game, "{\"ArchBattle.StoryIntroConfirmed\":1,\"ArchBattle.StoryChapter1Completed\":1,\"ArchBattle.StoryChapter3Completed\":1}");
            Assert.Equal(new[] { true, true, false, false }, Enumerable.Range(1, 4).Select(chapter => (bool)Call("IsChapterUnlocked", chapter)));
            Assert.True((bool)Call("IsStoryMissionUnlocked", 1, 2));
            Assert.False((bool)Call("IsStoryMissionUnlocked", 2, 1));

            // With only mission 1.1 done, missions 1 and 2 of chapter 1 are open and mission 3 is
            // not, so missions unlock one after another.
            Restart(game, Progress(0, ",\"ArchBattle.StoryMissionCompleted.1.1\":1"));
            Assert.Equal(new[] { true, true, false }, Enumerable.Range(1, 3).Select(mission => (bool)Call("IsStoryMissionUnlocked", 1, mission)));
            Assert.False((bool)Call("IsChapterUnlocked", 2));
            // Recording mission 6 of chapter 1 is enough to unlock chapter 2, even though missions
            // 2 to 5 are not recorded here.
            Call("RecordStoryMissionCompleted", new MissionDefinition { Chapter = 1, Mission = 6 });
            Assert.True((bool)Call("IsChapterUnlocked", 2));
            // The admin flag alone opens chapter 6 and mission 3.4 without any story progress.
            Restart(game, "{\"ArchBattle.AdminMissionsUnlocked\":1}");
            Assert.True((bool)Call("IsChapterUnlocked", 6) && (bool)Call("IsStoryMissionUnlocked", 3, 4));
        }

        /// <summary>
        /// Builds a fresh chapter one mission on a new model without the game. The order matters:
        /// Start, then the static objective configuration invoked with a null target, then
        /// SynchronizeConfiguredState so the mission reads that configuration.
        /// </summary>
        static (ChapterOneMission, ArchBattleModel) NewChapterOne()
        {
            var model = new ArchBattleModel();
            var mission = new ChapterOneMission();
            mission.Start(model);
            typeof(ArchBattleGame).GetMethod("ConfigureChapterOneObjectives", Private).Invoke(null, new object[] { model });
            mission.SynchronizeConfiguredState(model);
            return (mission, model);
        }

        [Fact]
        public void ChapterOnesObjectivesDecideItsResult()
        {
            var (mission, model) = NewChapterOne();
            // Field 3,4 stays locked until the rescue is completed.
            Assert.True(mission.IsLocked(new GridPos(3, 4)));
            mission.ResolveAfterAction(model);
            Assert.False(mission.RescueCompleted);
            // A soldier on 8,0 counts as evacuated, but one on 11,6 does not, so the count is 1.
            model.Board[8, 0] = model.CreateUnit(Player.P1, UnitType.Soldier);
            model.Board[11, 6] = model.CreateUnit(Player.P1, UnitType.Soldier);
            mission.ResolveAfterAction(model);
            Assert.Equal(1, mission.EvacuatedUnits);
            model.Board[2, 4] = model.CreateUnit(Player.P1, UnitType.Tank);
            mission.ResolveAfterAction(model);
            Assert.True(mission.RescueCompleted && !mission.IsLocked(new GridPos(3, 4)));
            // One round gives the north wall a progress of 1, with no hold point completed yet.
            mission.BeginPlayerRound(model);
            Assert.Equal((1, 0), (mission.NorthWallProgress, mission.CompletedHoldPoints));
            // Emptying 4,6 drops the north wall progress back to 0 on the next round.
            model.Board[4, 6] = null;
            mission.BeginPlayerRound(model);
            Assert.Equal(0, mission.NorthWallProgress);

            // The enemy scout at 5,21 sets the withdrawal countdown to 5. After four rounds the
            // mission is still running, and the fifth ends it in failure.
            model.Board[5, 21] = model.CreateUnit(Player.P2, UnitType.Scout);
            mission.ResolveAfterAction(model);
            Assert.Equal(5, mission.WithdrawalTurns);
            for (int round = 0; round < 4; round++) mission.BeginPlayerRound(model);
            Assert.False(mission.Ended);
            mission.BeginPlayerRound(model);
            Assert.True(mission.Ended && !mission.Success);
            Assert.StartsWith("The Dominion withdraws with the Arc data", mission.ResultEnglish);

            (mission, model) = NewChapterOne();
            WinChapterOne(mission, model);
            Assert.True(mission.Success && mission.EvacuatedUnits == 4 && mission.CompletedHoldPoints == 2);

            (mission, model) = NewChapterOne();
            // Removing every P1 unit except the HQ makes the next resolve end the mission with the
            // collapse message.
            for (int row = 0; row < model.Rows; row++)
            for (int col = 0; col < model.Columns; col++)
                if (model.Board[row, col]?.Owner == Player.P1 && model.Board[row, col].Type != UnitType.HQ) model.Board[row, col] = null;
            mission.ResolveAfterAction(model);
            Assert.Equal("Asterion's defence has collapsed.", mission.ResultEnglish);
        }

        [Fact]
        public void GenericMissionTriggersFireOnTheirSignalOnce()
        {
            var model = new ArchBattleModel();
            // A 6×6 custom map keeps the test independent of the story maps.
            model.NewCustomMap(6, 6);
            model.Specials[2, 2] = SpecialTileType.VictoryGoal;
            var goal = model.GetSpecialSettings(2, 2);
            goal.IsMissionObjective = true;
            goal.Access = SpecialFactionAccess.Player1;
            goal.ObjectiveType = MissionObjectiveType.Rescue;
            goal.ObjectiveIndex = 1;
            goal.ObjectiveRequired = true;
            // The event's ObjectiveId is taken from the goal's own settings, so it names exactly
            // this tile's objective.
            string code = ArchBattleModel.ObjectiveCode(goal);
            var definition = new MissionDefinition { Id = "test", Chapter = 4, Mission = 1 };
            definition.Messages.Add(new MissionMessageDefinition { Trigger = MissionTriggerType.MissionStart, TextEnglish = "start", Priority = 1 });
            definition.Messages.Add(new MissionMessageDefinition { Trigger = MissionTriggerType.RoundReached, Round = 1, TextEnglish = "round", ShowOnce = false, Priority = 5 });
            definition.Events.Add(new MissionEventDefinition { Id = "rescued", Trigger = MissionTriggerType.ObjectiveCompleted, ObjectiveId = code, StatusEnglish = "done" });
            definition.SpawnWaves.Add(new MissionSpawnWaveDefinition { Id = "help", Trigger = MissionTriggerType.EventTriggered, EventId = "rescued", Side = Player.P1, UnitType = UnitType.Tank, SpawnRow = 5, SpawnColumn = 5 });
            definition.Messages.Add(new MissionMessageDefinition { Trigger = MissionTriggerType.ReinforcementAppeared, TextEnglish = "tanks" });
            definition.Messages.Add(new MissionMessageDefinition { Trigger = MissionTriggerType.MissionVictory, TextEnglish = "won" });
            var runtime = new GenericMissionRuntime();

            runtime.Start(definition, model);
            // Start queues the start message and the round-1 message, and "round" (priority 5)
            // comes out before "start" (priority 1).
            Assert.Equal(new[] { "round", "start" }, Notices(runtime));
            // Only the round message repeats, because ShowOnce is false for it.
            runtime.ProcessRound(model);
            Assert.Equal(new[] { "round" }, Notices(runtime));
            Assert.True(runtime.ManagesObjective(goal));

            // A P1 scout next to the goal at 2,2 completes it. The event then fires and spawns the
            // P2-free tank wave at 5,5.
            model.Board[2, 3] = model.CreateUnit(Player.P1, UnitType.Scout);
            // Two passes run, yet "done" and "tanks" are each found only once, so the event and
            // the wave do not fire again. The notices are sorted because their order is not fixed.
            for (int pass = 0; pass < 2; pass++)
            {
                runtime.ResolveBeforeObjectiveCheck(model, Player.P1);
                runtime.ResolveAfterObjectiveCheck(model, Player.P1);
            }
            Assert.True(model.ObjectiveCompletedP1[2, 2]);
            Assert.Equal(UnitType.Tank, model.Board[5, 5]?.Type);
            Assert.Equal(new[] { "done", "tanks" }, Notices(runtime).OrderBy(text => text));
            // A successful outcome queues only the victory message.
            runtime.ResolveOutcome(model, true);
            Assert.Equal(new[] { "won" }, Notices(runtime));
        }

        /// <summary>
        /// Each call drains the queued notices, so every assertion sees only what arrived since the
        /// last call. If there are none, the result is empty.
        /// </summary>
        static IEnumerable<string> Notices(GenericMissionRuntime runtime) =>
            runtime.TryConsumeNotices(out var notices) ? notices.Select(notice => notice.English).ToArray() : Array.Empty<string>();
    }
}
