using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ArchBattle.Tests
{
    /// <summary>
    /// Online matches between processes of the example host (examples/Player), each with its own
    /// data folder and profile; the games of a test share a sessions folder of their own.
    /// </summary>
    public class PrivateMatchTests
    {
        [Fact]
        public void TheGuestJoinsByCodeBothBoardsAgreeAMoveShowsOnTheGuestAndLeavingIsAForfeit()
        {
            string sessions = PlayerProcess.NewFolder();
            // Each game's backend gives it its display name.
            static LoopbackBackend Names(string name) => new LoopbackBackend((path, body) =>
                path.EndsWith("LoadPlayerData") ? (200, "{\"displayName\":\"" + name + "\"}")
                : path.EndsWith("ChangeDisplayName") ? (200, "{\"Success\":true,\"DisplayName\":\"" + name + "\"}")
                : path.EndsWith("GetPlayerProfile") ? (200, "{\"DisplayName\":\"" + name + "\",\"BirthMonth\":6,\"BirthYear\":1990}") : (200, "{}"));
            using LoopbackBackend hostBackend = Names("Vega_Host"), guestBackend = Names("Orion_Guest");
            using var host = new PlayerProcess(sessions, hostBackend.Address, "-ugsProfile", "privateHost", "-onlineFlow", "private-host");
            Assert.True(PlayerProcess.WaitUntil(() => host.Log.Contains("Join code: "), 20));
            string code = Regex.Match(host.Log, @"Join code: (\w+)").Groups[1].Value;
            using var guest = new PlayerProcess(sessions, guestBackend.Address, "-ugsProfile", "privateGuest", "-onlineFlow", "private-client", "-onlineJoinCode", code);
            guest.Send("wait 4");
            guest.Send("click 637 358"); // PLAYER VS PLAYER: the session's match setup
            Assert.True(PlayerProcess.WaitUntil(() => guest.Screen().Contains("button: CHECK-IN"), 15));
            Assert.True(PlayerProcess.WaitUntil(() => guest.Screen().Contains("label: Vega_Host · ALLIANCE"), 10)); // the host's name, not HOST
            guest.Send("click 785 650"); // CHECK-IN; the host starts by itself
            Assert.True(PlayerProcess.WaitUntil(() => guest.Log.Contains("Result: OK"), 15));
            PlayerProcess.AssertBoardsAgree(host, guest);

            host.Send("click 250 152"); // the host's soldier
            host.Send("click 250 234"); // one tile forward
            Assert.True(PlayerProcess.WaitUntil(() => guest.Screen().Contains("Your turn."), 10));
            Assert.Matches(@"\[216,20\d 69x60\] label: I", guest.Screen());
            Assert.Contains("Player 2 turn.", host.Screen());
            PlayerProcess.AssertBoardsAgree(host, guest);

            host.Send("click 815 70");  // MAIN MENU
            host.Send("click 530 439"); // YES: forfeit
            Assert.True(PlayerProcess.WaitUntil(() => guest.Screen().Contains("You win by forfeit."), 10));
        }
    }

    public class QuickMatchPairTests
    {
        [Fact]
        public void TwoSearchesMeetTheBoardsAgreeAndBothAgreeOnAPause()
        {
            string sessions = PlayerProcess.NewFolder();
            using var first = new PlayerProcess(sessions, null, "-ugsProfile", "quickA", "-onlineFlow", "quick");
            using var second = new PlayerProcess(sessions, null, "-ugsProfile", "quickB", "-onlineFlow", "quick");
            // Nobody checks in: the host's setup countdown (30 s) and the guest's extension (10 s)
            // draw the officers and start the match.
            Assert.True(PlayerProcess.WaitUntil(() => first.Log.Contains("Result: OK") || second.Log.Contains("Result: OK"), 75));
            var (host, guest) = first.Log.Contains("Result: OK") ? (second, first) : (first, second);
            PlayerProcess.AssertBoardsAgree(host, guest);

            host.Send("click 1137 684"); // REQUEST PAUSE
            Assert.True(PlayerProcess.WaitUntil(() => guest.Screen().Contains("PAUSE FOR 60 SECONDS?"), 10));
            guest.Send("click 540 433"); // ACCEPT
            Assert.True(PlayerProcess.WaitUntil(() => host.Screen().Contains("AGREED PAUSE"), 10));
            Assert.Contains("AGREED PAUSE", guest.Screen());
        }
    }

    public class QuickMatchBotTests
    {
        [Fact]
        public void ASearchAloneTurnsIntoTheBotMatchAfterFifteenSeconds()
        {
            using var alone = new PlayerProcess(PlayerProcess.NewFolder(), null, "-ugsProfile", "alone", "-onlineFlow", "quick");
            alone.Send("wait 5");
            alone.Send("click 637 358"); // PLAYER VS PLAYER
            Assert.Contains("CANCEL SEARCH", alone.Screen());
            Assert.True(PlayerProcess.WaitUntil(() => alone.Screen().Contains("QUICK MATCH · BOT SETUP"), 15));
            // The bot's setup countdown (30 s) draws the officers and starts the match.
            Assert.True(PlayerProcess.WaitUntil(() => alone.Screen().Contains("Unranked bot match started."), 35));
        }
    }

    /// <summary>One game in a process of its own: commands go to its standard input; its screen and log are read back.</summary>
    sealed class PlayerProcess : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        readonly StringBuilder log = new StringBuilder();
        readonly string dataFolder = NewFolder();

        /// <param name="backend">The game's backend address (UGS_STANDIN_URL); null: offline.</param>
        public PlayerProcess(string sessionsFolder, string backend, params string[] arguments)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(PlayerDll());
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            start.Environment["ARCHBATTLE_DATA_DIR"] = dataFolder;
            start.Environment["ARCHBATTLE_SESSIONS_DIR"] = sessionsFolder;
            start.Environment["UGS_STANDIN_URL"] = backend;
            process = new Process { StartInfo = start };
            process.OutputDataReceived += (_, line) => { lock (output) output.Append(line.Data).Append('\n'); };
            process.ErrorDataReceived += (_, line) => { lock (log) log.Append(line.Data).Append('\n'); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>The game's Debug log so far (standard error).</summary>
        public string Log { get { lock (log) return log.ToString(); } }

        public void Send(string command)
        {
            process.StandardInput.WriteLine(command);
            process.StandardInput.Flush();
        }

        /// <summary>The texts of the next `screen` command.</summary>
        public string Screen()
        {
            int start;
            lock (output) start = output.Length;
            Send("screen");
            string block = string.Empty;
            WaitUntil(() => { lock (output) block = output.ToString(start, output.Length - start); return block.Contains("\n---\n"); }, 15);
            return block;
        }

        /// <summary>The guest checked the host's snapshot against its own board: the last hashes agree, and the host sent that hash.</summary>
        public static void AssertBoardsAgree(PlayerProcess host, PlayerProcess guest)
        {
            MatchCollection checks = Regex.Matches(guest.Log, @"HostHash: (\w+)\nClientHash: (\w+)\nResult: (\w+)");
            Assert.NotEmpty(checks);
            Match last = checks[checks.Count - 1];
            Assert.Equal("OK", last.Groups[3].Value);
            Assert.Equal(last.Groups[1].Value, last.Groups[2].Value);
            Assert.Contains("HostHash: " + last.Groups[1].Value + "\nClientHash: pending", host.Log);
        }

        public static bool WaitUntil(Func<bool> condition, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "archbattle-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static string PlayerDll()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string framework = directory.Name, configuration = directory.Parent.Name;
            while (!File.Exists(Path.Combine(directory.FullName, "ArchBattle.sln"))) directory = directory.Parent;
            return Path.Combine(directory.FullName, "examples", "Player", "bin", configuration, framework, "Player.dll");
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(10000)) process.Kill();
            process.Dispose();
            try { Directory.Delete(dataFolder, true); } catch (IOException) { }
        }
    }
}
