using System;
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
        static ArchBattleGame Game => UnityEngine.Object.FindAnyObjectByType<ArchBattleGame>();
        static object Get(string field) => typeof(ArchBattleGame).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);
        static void Call(string method) => typeof(ArchBattleGame).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Game, new object[method == "OpenChapterOnePopup" ? 1 : 0].Select(_ => (object)1).ToArray());

        static GameHost Start(string prefs = null)
        {
            var game = new GameHost();
            if (prefs != null)
            {
                Directory.CreateDirectory(game.DataFolder);
                File.WriteAllText(Path.Combine(game.DataFolder, "PlayerPrefs.json"), prefs);
                UnityEngine.PlayerPrefs.Save();
            }
            game.Seconds(3f);
            return game;
        }

        static float TextTop(string start) => Engine.Texts.First(text => text.Text.StartsWith(start, StringComparison.Ordinal)).Rect.y;

        [Fact]
        public void TheIntroScrollsByWheelKeysAndDragAndIsConfirmed()
        {
            using var game = Start();
            Call("OpenStoryPopup");
            game.Frames(2);
            Assert.True(game.Shows("In the year 3187"));
            float top = TextTop("<size=30><b>ArcBattle");
            Engine.MovePointer(640f, 300f);
            Engine.Scroll(-1f);
            game.Frames(2);
            Assert.Equal(top - 62f, TextTop("<size=30><b>ArcBattle"));
            game.Key("home");
            Assert.Equal(top, TextTop("<size=30><b>ArcBattle"));
            game.Key("end");
            float end = TextTop("<size=30><b>ArcBattle");
            Assert.True(end < top - 62f);
            game.Key("home");
            Engine.MovePointer(640f, 500f);
            Engine.SetMouseButton(true);
            game.Frames(1);
            Engine.MovePointer(640f, 420f);
            game.Frames(1);
            Engine.SetMouseButton(false);
            game.Frames(2);
            Assert.Equal(top - 80f, TextTop("<size=30><b>ArcBattle"));
            game.Click(780f, 627f);
            Assert.True(game.Shows("THE ALLIANCE COMMANDERS"));
        }
    }
}
