// Stand-in for Unity's object model and player services (Object, GameObject, Component,
// MonoBehaviour, Transform, attributes, Application, Time, Screen, Debug, PlayerPrefs, Resources,
// SystemInfo, Random, ScriptableObject), written from what the game calls. Not Unity's own code;
// the frame loop that drives it is UnityStandIn.Engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityStandIn;

namespace UnityEngine
{
    /// <summary>A stand-in for Unity's object id (Unity 6.2+).</summary>
    public readonly struct EntityId
    {
        readonly int value;
        internal EntityId(int value) { this.value = value; }
        public override string ToString() => value.ToString();
    }

    public class Object
    {
        static int nextId;
        readonly int id = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;

        public string name { get; set; } = string.Empty;

        public EntityId GetEntityId() => new EntityId(id);

        /// <summary>
        /// Destroy takes effect at once in this stub and removes children and components in the
        /// same call. Unity defers destruction until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            switch (obj)
            {
                case GameObject gameObject: gameObject.DestroyAll(); break;
                case Component component: component.gameObject?.RemoveComponent(component); break;
                default: obj.destroyed = true; break;
            }
        }

        /// <summary>
        /// Does nothing in this stub. Unity keeps the target alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (GameObject gameObject in Engine.GameObjects)
            {
                if (gameObject is T match) return match;
                foreach (Component component in gameObject.Components)
                {
                    if (component is T found) return found;
                }
            }
            return null;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name;
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        bool selfActive = true;

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Engine.Register(this);
            bool rect = components.Any(type => typeof(RectTransform).IsAssignableFrom(type));
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            this.components.Add(transform);
            foreach (Type type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeInHierarchy => selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal IReadOnlyList<Component> Components => components;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes<RequireComponent>(true))
            {
                foreach (Type required in require.Types)
                {
                    if (required != null && GetComponent(required) == null) AddComponent(required);
                }
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Awaken();
            return component;
        }

        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;

        public Component GetComponent(Type type) => components.FirstOrDefault(component => type.IsInstanceOfType(component) && !component.destroyed);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            foreach (GameObject gameObject in transform.Descendants().Select(t => t.gameObject).Prepend(this).ToList())
            {
                foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().ToList())
                {
                    if (value && gameObject.activeInHierarchy) behaviour.Awaken();
                    else if (!value) behaviour.Disable();
                }
            }
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour behaviour) behaviour.Teardown();
            component.destroyed = true;
            components.Remove(component);
        }

        internal void DestroyAll()
        {
            foreach (Transform child in transform.Children.ToList()) Destroy(child.gameObject);
            foreach (Component component in components.ToList()) RemoveComponent(component);
            destroyed = true;
            Engine.Unregister(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject?.transform;

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            name = owner.name;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>() where T : class => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) where T : class
        {
            foreach (Transform node in transform.Descendants().Prepend(transform))
            {
                if (!includeInactive && !node.gameObject.activeInHierarchy) continue;
                T found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour behaviour && behaviour.Awoken)
                {
                    behaviour.Send(value ? "OnEnable" : "OnDisable");
                }
            }
        }
    }

    /// <summary>Base of the game's components; the engine calls its messages by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;

        internal void Awaken()
        {
            if (!Awoken)
            {
                Awoken = true;
                Engine.Track(this);
                Send("Awake");
            }
            if (enabled && !destroyed) Send("OnEnable");
        }

        internal void Disable()
        {
            if (Awoken && enabled) Send("OnDisable");
        }

        internal void Teardown()
        {
            if (Awoken && enabled && gameObject.activeInHierarchy) Send("OnDisable");
            if (Awoken) Send("OnDestroy");
            Engine.Untrack(this);
        }

        internal object Send(string message, params object[] arguments) => Engine.Invoke(this, message, arguments);

        internal bool IsRunning => Awoken && !destroyed && enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var instance = (T)Activator.CreateInstance(typeof(T), true);
            instance.name = typeof(T).Name;
            Engine.Invoke(instance, "Awake");
            Engine.Invoke(instance, "OnEnable");
            return instance;
        }
    }

    public class Transform : Component
    {
        readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        internal IReadOnlyList<Transform> Children => children;

        /// <summary>
        /// worldPositionStays is ignored here, and only the parent link changes with localPosition
        /// kept. Unity with true recomputes the local pose so that the world position and rotation
        /// stay.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>
        /// Returns the direction unchanged in this stub. Unity rotates it by the inverse of the
        /// transform's world rotation.
        /// </summary>
        public Vector3 InverseTransformDirection(Vector3 direction) => direction;

        internal IEnumerable<Transform> Descendants()
        {
            foreach (Transform child in children.ToList())
            {
                yield return child;
                foreach (Transform grandChild in child.Descendants()) yield return grandChild;
            }
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string fileName { get; set; } public string menuName { get; set; } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { Types = new[] { type }; }
        public RequireComponent(Type type, Type type2) { Types = new[] { type, type2 }; }
        public RequireComponent(Type type, Type type2, Type type3) { Types = new[] { type, type2, type3 }; }
        internal Type[] Types { get; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }

    public enum RuntimePlatform { LinuxPlayer, WindowsPlayer, OSXPlayer, Android, IPhonePlayer }

    public static class Application
    {
        public static string persistentDataPath => Engine.DataFolder;
        /// <summary>The build's Assets folder, as in the editor: Resources are read from it.</summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), "Assets");
        public static string identifier => "com.archbattle.game";
        public static string productName => "ArchBattle";
        public static string version => Engine.GameVersion;
        public static bool isEditor => false;
        /// <summary>
        /// Always true in this stub, unlike Unity, which reports whether the player window has
        /// focus.
        /// </summary>
        public static bool isFocused => true;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Only prints the link in this stub. Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);

        public static void Quit() => Engine.RequestQuit();
    }

    public static class Time
    {
        public static float deltaTime => Engine.DeltaTime;
        /// <summary>
        /// Equal to deltaTime here, since this stub has no time scale. In Unity, deltaTime is
        /// scaled by Time.timeScale and the unscaled value is not.
        /// </summary>
        public static float unscaledDeltaTime => Engine.DeltaTime;
        public static float time => Engine.Time;
        public static float unscaledTime => Engine.Time;
        public static float realtimeSinceStartup => Engine.Time;
        public static int frameCount => Engine.FrameCount;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1280 by 720 in this stub. Unity reports the current screen or window
        /// resolution.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
        public static Rect safeArea => new Rect(0f, 0f, width, height);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine("[Log] " + message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);
    }

    public static class SystemInfo
    {
        /// <summary>Stable for this machine, as Unity's is (read from the machine id where there is one).</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                string source = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
                byte[] hash = System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(source));
                return Convert.ToHexString(hash).ToLowerInvariant();
            }
        }

        public static string deviceModel => "Stand-in PC (" + Environment.OSVersion.Platform + ")";
    }

    /// <summary>Key/value preferences in one JSON file of the data folder, written on Save and on quit.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, object> values;

        static string FilePath => Path.Combine(Engine.DataFolder, "PlayerPrefs.json");

        static Dictionary<string, object> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, object>();
                if (File.Exists(FilePath))
                {
                    var stored = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(FilePath));
                    foreach (var pair in stored)
                    {
                        values[pair.Key] = pair.Value.Type switch
                        {
                            Newtonsoft.Json.Linq.JTokenType.Integer => (object)(int)pair.Value,
                            Newtonsoft.Json.Linq.JTokenType.Float => (float)pair.Value,
                            _ => (string)pair.Value
                        };
                    }
                }
                return values;
            }
        }

        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? string.Empty;
        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out object value) && value is int number ? number : defaultValue;
        public static float GetFloat(string key, float defaultValue) => Values.TryGetValue(key, out object value) && value is float number ? number : defaultValue;
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out object value) && value is string text ? text : defaultValue;
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            if (values == null) return;
            Directory.CreateDirectory(Engine.DataFolder);
            var json = new Newtonsoft.Json.Linq.JObject();
            foreach (var pair in values) json[pair.Key] = Newtonsoft.Json.Linq.JToken.FromObject(pair.Value);
            File.WriteAllText(FilePath, json.ToString());
        }

        internal static void Reset() => values = null;
    }

    /// <summary>Reads the files under Assets/Resources beside the build, as Unity's layout has them.</summary>
    public static class Resources
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        internal static string Root => Path.Combine(Application.dataPath, "Resources");

        public static T Load<T>(string path) where T : Object
        {
            string directory = Path.GetDirectoryName(Path.Combine(Root, path));
            if (!Directory.Exists(directory)) return null;
            string stem = Path.GetFileName(path);
            foreach (string file in Directory.GetFiles(directory, stem + ".*").OrderBy(f => f, StringComparer.Ordinal))
            {
                if (Path.GetFileNameWithoutExtension(file) != stem) continue;
                if (LoadFile(file, typeof(T)) is T asset) return asset;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string directory = Path.Combine(Root, path);
            if (!Directory.Exists(directory)) return Array.Empty<T>();
            return Directory.GetFiles(directory).OrderBy(f => f, StringComparer.Ordinal)
                .Select(file => LoadFile(file, typeof(T))).OfType<T>().ToArray();
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Font)) return new Font { name = path } as T;
            return null;
        }

        static Object LoadFile(string file, Type type)
        {
            string key = file + "|" + type.FullName;
            if (cache.TryGetValue(key, out Object cached) && cached != null) return cached;
            string extension = Path.GetExtension(file).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(file);
            Object asset = null;
            if (type == typeof(TextAsset) && (extension == ".json" || extension == ".txt" || extension == ".bytes" || extension == ".csv"))
            {
                asset = new TextAsset(File.ReadAllText(file)) { name = name };
            }
            else if ((type == typeof(Texture2D) || type == typeof(Texture)) && (extension == ".png" || extension == ".jpg"))
            {
                var texture = new Texture2D(2, 2) { name = name };
                ImageConversion.LoadImage(texture, File.ReadAllBytes(file));
                asset = texture;
            }
            else if (type == typeof(Sprite) && (extension == ".png" || extension == ".jpg"))
            {
                var texture = new Texture2D(2, 2) { name = name };
                ImageConversion.LoadImage(texture, File.ReadAllBytes(file));
                asset = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                asset.name = name;
            }
            else if (type == typeof(AudioClip) && (extension == ".wav" || extension == ".ogg" || extension == ".mp3"))
            {
                asset = new AudioClip { name = name };
            }
            else if (type == typeof(Shader) && extension == ".shader")
            {
                asset = new Shader { name = name };
            }
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && extension == ".json")
            {
                var instance = (ScriptableObject)Activator.CreateInstance(type, true);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), instance);
                instance.name = name;
                asset = instance;
            }
            if (asset != null) cache[key] = asset;
            return asset;
        }
    }

    public sealed class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    /// <summary>Unity's generator is xorshift128; this one is too, so InitState and state repeat runs.</summary>
    public static class Random
    {
        [Serializable]
        public struct State
        {
            [SerializeField] internal uint s0, s1, s2, s3;
        }

        static State current = Seed(Environment.TickCount);

        public static State state { get => current; set => current = value; }

        public static void InitState(int seed) => current = Seed(seed);

        static State Seed(int seed)
        {
            var s = new State { s0 = (uint)seed };
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        static uint Next()
        {
            uint t = current.s0 ^ (current.s0 << 11);
            current.s0 = current.s1;
            current.s1 = current.s2;
            current.s2 = current.s3;
            current.s3 = current.s3 ^ (current.s3 >> 19) ^ t ^ (t >> 8);
            return current.s3;
        }

        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        }
    }
}
