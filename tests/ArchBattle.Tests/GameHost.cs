using System;
using System.IO;
using System.Linq;
using UnityStandIn;

namespace ArchBattle.Tests
{
    /// <summary>
    /// Starts the game as the example host does (the bootstrap, then frames), in a fresh data
    /// folder, without waiting for the wall clock; input goes in through the engine stand-in.
    /// </summary>
    public sealed class GameHost : IDisposable
    {
        /// <param name="dataFolder">An existing data folder to start in again (a restart); the caller deletes it.</param>
        public GameHost(string backendAddress = null, string dataFolder = null)
        {
            ownsDataFolder = dataFolder == null;
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "archbattle-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(Engine.DataFolderVariable, DataFolder);
            Environment.SetEnvironmentVariable(Backend.AddressVariable, backendAddress);
            Engine.Reset();
            Engine.Start(typeof(ArchBattleGame).Assembly);
            Engine.RunInitializeOnLoadMethods(typeof(ArchBattleGame).Assembly);
        }

        public string DataFolder { get; }

        private readonly bool ownsDataFolder;

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Step();
        }

        public void Seconds(float seconds) => Frames((int)Math.Ceiling(seconds / Engine.FrameSeconds));

        public void Click(float x, float y)
        {
            Engine.MovePointer(x, y);
            Engine.SetMouseButton(true);
            Engine.Step();
            Engine.SetMouseButton(false);
            Engine.Step();
        }

        public void Key(string name)
        {
            Engine.TapKey(name);
            Engine.Step();
            Engine.Step();
        }

        public string[] Texts => Engine.Texts.Select(text => text.Text).ToArray();

        public bool Shows(string text) => Engine.Texts.Any(drawn => drawn.Text.Contains(text, StringComparison.Ordinal));

        public void Dispose()
        {
            Engine.Shutdown();
            Engine.Reset();
            if (ownsDataFolder) try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }
}
