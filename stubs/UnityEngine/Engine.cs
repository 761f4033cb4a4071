// The stand-in's frame loop: what the Unity player does between frames, for a host that drives it
// (examples/Player, the tests). It calls the components' messages (Awake, OnEnable, Start, Update,
// LateUpdate, OnGUI, OnDestroy...), runs coroutines and the game's async continuations on the frame
// thread, turns the host's input into Input System state and IMGUI events, and keeps the texts of
// the last Repaint. Not Unity's own code.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;

namespace UnityStandIn
{
    /// <summary>A text that the last Repaint drew: its string, rect on screen and kind of control.</summary>
    public sealed record DrawnText(string Text, Rect Rect, string Kind);

    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;
        /// <summary>Environment variable naming the folder of PlayerPrefs and Application.persistentDataPath.</summary>
        public const string DataFolderVariable = "ARCHBATTLE_DATA_DIR";

        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<MonoBehaviour, int> guiDepths = new Dictionary<MonoBehaviour, int>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static List<DrawnText> texts = new List<DrawnText>();
        static List<DrawnText> recording = new List<DrawnText>();
        static FrameSynchronizationContext context;
        static Thread frameThread;
        static string dataFolder;

        // Input that the host set for the next frame.
        static Vector2 pointer = new Vector2(-1f, -1f);
        static bool mouseDown;
        static float scroll;
        static readonly HashSet<string> heldKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly List<string> tappedKeys = new List<string>();
        static string typed = string.Empty;

        public static string DataFolder
        {
            get
            {
                if (dataFolder == null)
                {
                    string configured = Environment.GetEnvironmentVariable(DataFolderVariable);
                    dataFolder = string.IsNullOrWhiteSpace(configured)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ArchBattle")
                        : Path.GetFullPath(configured);
                    Directory.CreateDirectory(dataFolder);
                }
                return dataFolder;
            }
        }

        public static string GameVersion { get; private set; } = "0.0.0";
        public static float Time { get; private set; }
        public static float DeltaTime { get; private set; } = FrameSeconds;
        public static int FrameCount { get; private set; }
        public static bool QuitRequested { get; private set; }
        /// <summary>The texts of the last Repaint, back to front.</summary>
        public static IReadOnlyList<DrawnText> Texts => texts;
        internal static IReadOnlyList<GameObject> GameObjects => gameObjects;

        /// <summary>
        /// Sets up the player on this thread: input devices, the synchronization context that runs
        /// async continuations between frames, and Application.version from the game assembly.
        /// </summary>
        public static void Start(Assembly gameAssembly)
        {
            frameThread = Thread.CurrentThread;
            context = new FrameSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            Mouse.current = new Mouse();
            Keyboard.current = new Keyboard();
            Touchscreen.current = null;
            Version version = gameAssembly.GetName().Version ?? new Version(0, 0, 0);
            GameVersion = version.ToString(3);
        }

        /// <summary>Calls the [RuntimeInitializeOnLoadMethod] methods of the assembly, as Unity does after the scene loads.</summary>
        public static void RunInitializeOnLoadMethods(Assembly gameAssembly)
        {
            var methods = gameAssembly.GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Select(method => (method, attribute: method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(pair => pair.attribute != null)
                .OrderBy(pair => pair.attribute.loadType == RuntimeInitializeLoadType.BeforeSceneLoad ? 0 : 1);
            foreach (var (method, _) in methods)
            {
                try { method.Invoke(null, null); }
                catch (TargetInvocationException exception) { UnityEngine.Debug.LogException(exception.InnerException); }
            }
        }

        // ---- host input, applied at the start of the next frame ----

        /// <summary>Pointer position in screen pixels, top-left origin.</summary>
        public static void MovePointer(float x, float y) => pointer = new Vector2(x, y);
        public static void SetMouseButton(bool down) => mouseDown = down;
        public static void Scroll(float delta) => scroll += delta;
        /// <summary>Holds or releases a key by name (escape, enter, a, upArrow...); false when there is no such key.</summary>
        public static bool SetKey(string name, bool down)
        {
            if (Keyboard.current?.Find(name) == null) return false;
            if (down) heldKeys.Add(name); else heldKeys.Remove(name);
            return true;
        }
        /// <summary>Presses a key for one frame.</summary>
        public static bool TapKey(string name)
        {
            if (Keyboard.current?.Find(name) == null) return false;
            tappedKeys.Add(name);
            return true;
        }
        public static void Type(string text) => typed += text;

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            // Time advances by exactly FrameSeconds on every Step, however much wall-clock time
            // passed, unlike the Unity player, whose clock follows the real length of each frame.
            if (FrameCount > 0) Time += FrameSeconds;
            FrameCount++;
            List<Event> events = ApplyInput();
            Drain();
            foreach (MonoBehaviour behaviour in Ordered())
            {
                if (!behaviour.IsRunning || behaviour.Started) continue;
                behaviour.Started = true;
                if (behaviour.Send("Start") is IEnumerator routine) StartCoroutine(behaviour, routine);
            }
            foreach (MonoBehaviour behaviour in Ordered()) if (behaviour.IsRunning && behaviour.Started) behaviour.Send("Update");
            Drain();
            StepCoroutines();
            foreach (MonoBehaviour behaviour in Ordered()) if (behaviour.IsRunning && behaviour.Started) behaviour.Send("LateUpdate");
            foreach (Event input in events) RunGui(input);
            recording = new List<DrawnText>();
            RunGui(new Event { type = EventType.Repaint, ScreenPosition = pointer });
            texts = recording;
            Drain();
        }

        /// <summary>Ends the player as Unity does on quit: OnApplicationQuit, then OnDisable and OnDestroy; PlayerPrefs are written.</summary>
        public static void Shutdown()
        {
            foreach (MonoBehaviour behaviour in Ordered()) if (behaviour.Awoken) behaviour.Send("OnApplicationQuit");
            foreach (GameObject gameObject in gameObjects.ToList()) UnityEngine.Object.Destroy(gameObject);
            PlayerPrefs.Save();
        }

        /// <summary>Forgets every object and all state, so that a test can start the game again.</summary>
        public static void Reset()
        {
            gameObjects.Clear();
            behaviours.Clear();
            coroutines.Clear();
            guiDepths.Clear();
            texts = new List<DrawnText>();
            Time = 0f;
            FrameCount = 0;
            QuitRequested = false;
            dataFolder = null;
            heldKeys.Clear();
            tappedKeys.Clear();
            typed = string.Empty;
            mouseDown = false;
            PlayerPrefs.Reset();
        }

        internal static void RequestQuit() => QuitRequested = true;

        internal static void RecordText(string text, Rect rect, string kind) => recording.Add(new DrawnText(text, rect, kind));

        internal static void Register(GameObject gameObject) => gameObjects.Add(gameObject);
        internal static void Unregister(GameObject gameObject) => gameObjects.Remove(gameObject);
        internal static void Track(MonoBehaviour behaviour) { if (!behaviours.Contains(behaviour)) behaviours.Add(behaviour); }
        internal static void Untrack(MonoBehaviour behaviour)
        {
            behaviours.Remove(behaviour);
            guiDepths.Remove(behaviour);
            coroutines.RemoveAll(routine => routine.Owner == behaviour);
        }

        /// <summary>Calls a message method by name when the type has one; an exception is logged and the frame goes on.</summary>
        internal static object Invoke(object target, string message, params object[] arguments)
        {
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type search = type; search != null && method == null; search = search.BaseType)
                {
                    method = search.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(candidate => candidate.Name == message && candidate.GetParameters().Length == arguments.Length);
                }
                messages[(type, message)] = method;
            }
            if (method == null) return null;
            try
            {
                return method.Invoke(target, arguments);
            }
            catch (TargetInvocationException exception)
            {
                UnityEngine.Debug.LogException(exception.InnerException);
                return null;
            }
        }

        static List<MonoBehaviour> Ordered() => behaviours
            .Select((behaviour, index) => (behaviour, index))
            .OrderBy(pair => pair.behaviour.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0)
            .ThenBy(pair => pair.index)
            .Select(pair => pair.behaviour)
            .ToList();

        static List<Event> ApplyInput()
        {
            var events = new List<Event>();
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            if (mouse == null || keyboard == null) return events;
            mouse.NextFrame();
            keyboard.NextFrame();
            bool wasDown = mouse.leftButton.isPressed;
            mouse.position.Set(new Vector2(pointer.x, Screen.height - pointer.y));
            mouse.leftButton.Set(mouseDown);
            if (mouseDown && !wasDown)
            {
                GUI.MouseDownScreenPosition = pointer;
                events.Add(new Event { type = EventType.MouseDown, ScreenPosition = pointer });
            }
            else if (!mouseDown && wasDown)
            {
                events.Add(new Event { type = EventType.MouseUp, ScreenPosition = pointer });
            }
            if (scroll != 0f)
            {
                // Input System wheel: positive is away from the user; IMGUI's delta has the other sign.
                mouse.scroll.Set(new Vector2(0f, scroll * 120f));
                events.Add(new Event { type = EventType.ScrollWheel, ScreenPosition = pointer, Scroll = -scroll * 3f });
                scroll = 0f;
            }
            foreach (string name in heldKeys.Concat(tappedKeys).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var key = keyboard.Find(name);
                bool was = key.isPressed;
                key.Set(true);
                if (!was) events.Add(new Event { type = EventType.KeyDown, ScreenPosition = pointer, KeyName = name.ToLowerInvariant(), Character = name.Equals("enter", StringComparison.OrdinalIgnoreCase) ? '\n' : '\0' });
            }
            foreach (var (name, key) in keyboard.Keys)
            {
                if (!heldKeys.Contains(name) && !tappedKeys.Contains(name, StringComparer.OrdinalIgnoreCase)) key.Set(false);
            }
            tappedKeys.Clear();
            foreach (char character in typed)
            {
                keyboard.SendText(character);
                events.Add(new Event { type = EventType.KeyDown, ScreenPosition = pointer, Character = character });
            }
            typed = string.Empty;
            return events;
        }

        static void RunGui(Event input)
        {
            var drawing = behaviours.Where(behaviour => behaviour.IsRunning && behaviour.Started).ToList();
            // Input reaches the topmost GUI first (lowest depth); Repaint draws back to front.
            var ordered = input.type == EventType.Repaint
                ? drawing.OrderByDescending(Depth).ToList()
                : drawing.OrderBy(Depth).ToList();
            foreach (MonoBehaviour behaviour in ordered)
            {
                // Only non-Repaint events get a Layout pass before them; the Repaint reaches OnGUI
                // with no Layout first, unlike Unity, which sends a Layout event ahead of every
                // IMGUI event, Repaint included.
                if (input.type != EventType.Repaint)
                {
                    Event.current = new Event { type = EventType.Layout, ScreenPosition = input.ScreenPosition };
                    CallGui(behaviour);
                }
                Event.current = input;
                CallGui(behaviour);
            }
            Event.current = new Event { type = EventType.Layout, ScreenPosition = pointer };
        }

        static int Depth(MonoBehaviour behaviour) => guiDepths.TryGetValue(behaviour, out int depth) ? depth : 0;

        static void CallGui(MonoBehaviour behaviour)
        {
            GUI.BeginPass();
            GUI.depth = Depth(behaviour);
            behaviour.Send("OnGUI");
            guiDepths[behaviour] = GUI.depth;
        }

        static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine(owner, routine);
            if (coroutine.Advance()) coroutines.Add(coroutine);
        }

        static void StepCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToList())
            {
                if (coroutine.Owner.destroyed) { coroutines.Remove(coroutine); continue; }
                // A coroutine whose GameObject is inactive is kept and resumes once the object is
                // active again, unlike Unity, which stops a GameObject's coroutines when it is
                // deactivated.
                if (!coroutine.Owner.gameObject.activeInHierarchy || !coroutine.Ready) continue;
                if (!coroutine.Advance()) coroutines.Remove(coroutine);
            }
        }

        /// <summary>Runs the async continuations that were posted to the frame thread.</summary>
        static void Drain() => context?.RunPending();

        sealed class Coroutine
        {
            readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            AsyncOperation waiting;

            public Coroutine(MonoBehaviour owner, IEnumerator routine)
            {
                Owner = owner;
                stack.Push(routine);
            }

            public MonoBehaviour Owner { get; }
            public bool Ready => waiting == null || waiting.isDone;

            /// <summary>Runs to the next yield; false once the routine has ended.</summary>
            public bool Advance()
            {
                waiting = null;
                while (stack.Count > 0)
                {
                    bool more;
                    try { more = stack.Peek().MoveNext(); }
                    catch (Exception exception)
                    {
                        UnityEngine.Debug.LogException(exception);
                        return false;
                    }
                    if (!more) { stack.Pop(); continue; }
                    switch (stack.Peek().Current)
                    {
                        case IEnumerator nested: stack.Push(nested); continue;
                        case AsyncOperation operation: waiting = operation; return true;
                        // Every yielded value that is neither an IEnumerator nor an
                        // AsyncOperation, null included, resumes the routine in the next frame's
                        // StepCoroutines, whatever that value asks to wait for.
                        default: return true;
                    }
                }
                return false;
            }
        }

        sealed class FrameSynchronizationContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == frameThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                queue.Enqueue((s => { try { d(s); } finally { done.Set(); } }, state));
                done.Wait();
            }

            public override SynchronizationContext CreateCopy() => this;

            public void RunPending()
            {
                int count = queue.Count;
                while (count-- > 0 && queue.TryDequeue(out var item))
                {
                    try { item.callback(item.state); }
                    catch (Exception exception) { UnityEngine.Debug.LogException(exception); }
                }
            }
        }
    }
}
