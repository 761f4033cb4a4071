// Does the host's part of Unity for ArchBattle: calls the game's [RuntimeInitializeOnLoadMethod]
// methods, then runs the stand-in's frame loop at 60 frames a second, carrying out one command of
// standard input after another (see README: click, press, release, move, scroll, key, type, wait,
// frames, screen). The command-line arguments reach the game through Environment.GetCommandLineArgs.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityStandIn;

var gameAssembly = typeof(ArchBattle.ArchBattleGame).Assembly;
Engine.Start(gameAssembly);
Engine.RunInitializeOnLoadMethods(gameAssembly);

// Standard input is read on a background thread into this queue so the frame loop never blocks on
// a read. CompleteAdding at end of input lets the loop stop once the queue is drained, and
// IsBackground keeps the reader from holding the process open.
var lines = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.In.ReadLine()) != null) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

// Pacing is measured from here, after startup, and frame counts the frames stepped since.
var clock = Stopwatch.StartNew();
long frame = 0;
void Frame()
{
    // Paced to the wall clock, so that game time and network time agree.
    long due = (long)(frame * Engine.FrameSeconds * 1000f);
    long wait = due - clock.ElapsedMilliseconds;
    if (wait > 0) Thread.Sleep((int)wait);
    frame++;
    Engine.Step();
}

// The name is lowercased before matching, so an alias matches in any casing. An unlisted name
// passes through lowercased: "PageUp" gives "pageUp", but "upArrow" gives "uparrow".
string KeyName(string name) => name.ToLowerInvariant() switch
{
    "up" => "upArrow", "down" => "downArrow", "left" => "leftArrow", "right" => "rightArrow",
    "pageup" => "pageUp", "pagedown" => "pageDown", "ctrl" => "leftCtrl", "shift" => "leftShift",
    "numpadenter" => "numpadEnter", "return" => "enter", "esc" => "escape", var other => other
};
float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

while (!Engine.QuitRequested)
{
    // With nothing waiting, the loop steps a frame instead of blocking, so the game runs on
    // between commands. The loop ends only once input has finished and the queue is empty.
    if (!lines.TryTake(out string line, 0))
    {
        if (lines.IsCompleted) break;
        Frame();
        continue;
    }
    // A blank line or a line holding only a comment runs no frame.
    int hash = line.IndexOf('#');
    string command = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
    if (command.Length == 0) continue;
    // The split keeps at most two parts, so "type" keeps its inner spaces in rest while the other
    // verbs read words. For example, "click 10 20" gives words ["10", "20"].
    string[] parts = command.Split(' ', 2);
    string verb = parts[0].ToLowerInvariant();
    string rest = parts.Length > 1 ? parts[1].Trim() : string.Empty;
    string[] words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (verb)
        {
            case "click":
                Engine.MovePointer(Number(words[0]), Number(words[1]));
                // The button is down for one frame and up on the next.
                Engine.SetMouseButton(true); Frame();
                Engine.SetMouseButton(false); Frame();
                break;
            case "press": Engine.MovePointer(Number(words[0]), Number(words[1])); Engine.SetMouseButton(true); Frame(); break;
            case "release": Engine.MovePointer(Number(words[0]), Number(words[1])); Engine.SetMouseButton(false); Frame(); break;
            case "move": Engine.MovePointer(Number(words[0]), Number(words[1])); Frame(); break;
            case "scroll": Engine.Scroll(Number(words[0])); Frame(); break;
            case "key":
                // "key ctrl+s" holds leftCtrl, taps s, steps a frame, then releases leftCtrl and
                // steps again. With a single key, no modifier is held. An unknown key is reported,
                // but the rest of the command still runs.
                var keys = rest.Split('+').Select(KeyName).ToList();
                foreach (string key in keys.Take(keys.Count - 1)) if (!Engine.SetKey(key, true)) Console.WriteLine("unknown key: " + key);
                if (!Engine.TapKey(keys.Last())) Console.WriteLine("unknown key: " + keys.Last());
                Frame();
                foreach (string key in keys.Take(keys.Count - 1)) Engine.SetKey(key, false);
                Frame();
                break;
            case "type": Engine.Type(rest); Frame(); break;
            // Seconds are rounded to frames: "wait 0.5" at 1/60 s steps 30 frames. A quit request
            // ends the wait early.
            case "wait": for (int n = (int)Math.Round(Number(words[0]) / Engine.FrameSeconds); n > 0 && !Engine.QuitRequested; n--) Frame(); break;
            case "frames": for (int n = int.Parse(words[0], CultureInfo.InvariantCulture); n > 0 && !Engine.QuitRequested; n--) Frame(); break;
            case "screen":
                Console.WriteLine("--- screen (frame " + Engine.FrameCount + ") ---");
                foreach (DrawnText text in Engine.Texts)
                {
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0:0},{1:0} {2:0}x{3:0}] {4}: {5}",
                        text.Rect.x, text.Rect.y, text.Rect.width, text.Rect.height, text.Kind, text.Text.Replace("\n", "\\n")));
                }
                Console.WriteLine("---");
                break;
            default: Console.WriteLine("unknown command: " + verb); break;
        }
    }
    catch (Exception exception) when (exception is IndexOutOfRangeException || exception is FormatException)
    {
        Console.WriteLine("bad command: " + command);
    }
    Console.Out.Flush();
}
Engine.Shutdown();
