/*
 * Runs a startup update check before the game is playable and, if a newer version exists, shows a
 * full-screen overlay and launches an external updater. Awake raises the static BlocksGame and
 * IsChecking flags, and the Start coroutine fetches a JSON version manifest whose URL comes from a
 * command-line flag or a Resources config. If the manifest version is newer than
 * Application.version, `visible` becomes true and BeginUpdate starts the updater process and quits
 * the game. Otherwise the flags are cleared. A bootstrap hook attaches the component to the game's
 * host object after the first scene loads.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace ArchBattle
{
    /// <summary>
    /// The very early execution order lets Awake raise BlocksGame before most other scripts run
    /// their own Awake in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public sealed class ArcBattleUpdateClient : MonoBehaviour
    {
        /// <summary>
        /// Shape of the JSON text asset named ArcBattleUpdateConfig, read through JsonUtility, so
        /// the field name must match the JSON key exactly.
        /// </summary>
        [Serializable]
        private sealed class UpdateConfig
        {
            public string versionManifestUrl;
        }

        /// <summary>
        /// Shape of the downloaded manifest. CheckForUpdate needs `version` to be non-blank, and
        /// BeginUpdate needs `windowsUrl` and `sha256` to be non-blank.
        /// </summary>
        [Serializable]
        private sealed class VersionManifest
        {
            public string version;
            public string minimumVersion;
            public bool mandatory;
            public string windowsUrl;
            public string sha256;
            public string[] releaseNotes;
        }

        /// <summary>
        /// Virtual canvas that OnGUI lays out in and scales uniformly to fit the screen.
        /// </summary>
        const float DesignWidth = 1280f;
        const float DesignHeight = 720f;
        /// <summary>
        /// Used both as the request timeout and as the real-time deadline of the polling loop in
        /// CheckForUpdate.
        /// </summary>
        const float CheckTimeoutSeconds = 6f;
        /// <summary>
        /// Keeps the checking state up for at least this long, even when the check returns at once.
        /// </summary>
        const float MinimumCheckDisplaySeconds = 2.5f;
        /// <summary>
        /// Set only after a manifest parses. OnGUI draws nothing while it is null.
        /// </summary>
        VersionManifest manifest;
        /// <summary>
        /// True only when the manifest reports a newer version. It decides whether BlocksGame stays
        /// raised after Start ends.
        /// </summary>
        bool visible;
        bool checking;
        /// <summary>
        /// True while an updater launch is in progress. It disables the overlay buttons, and a
        /// failed launch clears it again.
        /// </summary>
        bool busy;
        /// <summary>
        /// Message shown under the release notes. BeginUpdate writes it on each failure path.
        /// </summary>
        string status = string.Empty;
        Vector2 notesScroll;
        GUIStyle titleStyle;
        GUIStyle headingStyle;
        GUIStyle bodyStyle;
        GUIStyle buttonStyle;
        GUIStyle secondaryButtonStyle;
        GUIStyle statusStyle;
        Texture2D buttonTexture;
        Texture2D secondaryButtonTexture;

        /// <summary>
        /// Static so other code can read it without a reference. It is raised in Awake and cleared
        /// in Start's finally block unless an update is pending, and also in OnDestroy.
        /// </summary>
        public static bool BlocksGame { get; private set; }
        public static bool IsChecking { get; private set; }

        void Awake()
        {
            IsChecking = checking = true;
            BlocksGame = true;
        }

        /// <summary>
        /// Nested `yield return` of CheckForUpdate runs the check to completion before the
        /// minimum-display wait begins.
        /// </summary>
        IEnumerator Start()
        {
            if (!checking)
            {
                yield break;
            }

            float displayUntil = Time.realtimeSinceStartup + MinimumCheckDisplaySeconds;
            // The finally block clears the checking flags on every exit, including an early return
            // from the check or an exception.
            try
            {
                yield return CheckForUpdate();
                while (Time.realtimeSinceStartup < displayUntil)
                {
                    yield return null;
                }
                // Cleared before BeginUpdate so that, if the launch fails, OnGUI, which skips
                // drawing while `checking` is set, can show the overlay with its status and retry
                // button.
                checking = IsChecking = false;
                if (visible)
                {
                    BeginUpdate();
                }
            }
            finally
            {
                checking = IsChecking = false;
                // With no pending update the game is released. With one, BlocksGame stays true and
                // the overlay keeps blocking.
                if (!visible)
                {
                    BlocksGame = false;
                }
            }
        }

        /// <summary>
        /// Every failure path simply ends the coroutine with `visible` still false, so a missing
        /// config, bad URL, timeout or bad manifest lets the game start.
        /// </summary>
        IEnumerator CheckForUpdate()
        {
            TextAsset configAsset = Resources.Load<TextAsset>("ArcBattleUpdateConfig");
            if (configAsset == null)
            {
                yield break;
            }

            UpdateConfig config;
            try
            {
                config = JsonUtility.FromJson<UpdateConfig>(configAsset.text);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("ArcBattle update configuration is invalid: " + exception.Message);
                yield break;
            }

            // The command-line value wins, and the config value is used only when the flag is
            // absent or blank.
            string manifestUrl = GetCommandLineManifestUrl();
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                manifestUrl = config != null ? config.versionManifestUrl : null;
            }
            // A URL containing "example.invalid" is treated the same as no URL, so the check is
            // skipped.
            if (string.IsNullOrWhiteSpace(manifestUrl) || manifestUrl.Contains("example.invalid"))
            {
                yield break;
            }

            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out Uri manifestUri) ||
                (manifestUri.Scheme != Uri.UriSchemeHttps && (!manifestUri.IsLoopback || manifestUri.Scheme != Uri.UriSchemeHttp)))
            {
                Debug.LogWarning("ArcBattle update manifest URL is invalid.");
                yield break;
            }

            using (UnityWebRequest request = UnityWebRequest.Get(manifestUrl))
            {
                // The integer cast gives 6 seconds. The manual deadline below also covers time
                // before the request's own timer applies.
                request.timeout = (int)CheckTimeoutSeconds;
                float abandonAt = Time.realtimeSinceStartup + CheckTimeoutSeconds;
                UnityWebRequestAsyncOperation operation;
                try
                {
                    operation = request.SendWebRequest();
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("ArcBattle update check could not start: " + exception.Message);
                    yield break;
                }

                // Polled each frame instead of yielding the operation, so the request can be
                // aborted at the real-time deadline.
                while (!operation.isDone)
                {
                    if (Time.realtimeSinceStartup >= abandonAt)
                    {
                        request.Abort();
                        Debug.LogWarning("ArcBattle update check timed out after six seconds; starting game.");
                        yield break;
                    }
                    yield return null;
                }
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("ArcBattle update check failed: " + request.error);
                    yield break;
                }

                try
                {
                    manifest = JsonUtility.FromJson<VersionManifest>(request.downloadHandler.text);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("ArcBattle version manifest is invalid: " + exception.Message);
                    yield break;
                }
                // The update is offered only when the local version is strictly older. Equal or
                // newer versions end the check.
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.version) ||
                    CompareVersions(Application.version, manifest.version) >= 0)
                {
                    yield break;
                }

                visible = true;
            }
        }

        /// <summary>
        /// Draws only after the check ends with a manifest while the game is still blocked, which
        /// in practice means an update is pending.
        /// </summary>
        void OnGUI()
        {
            if (!BlocksGame || checking || manifest == null)
            {
                return;
            }
            EnsureStyles();

            // The GUI state is saved here and restored at the end, so this overlay does not leak
            // matrix, depth or colours into other OnGUI code.
            var previousMatrix = GUI.matrix;
            int previousDepth = GUI.depth;
            var previousContent = GUI.contentColor;
            var previousBackground = GUI.backgroundColor;
            var previousColor = GUI.color;
            GUI.contentColor = GUI.backgroundColor = GUI.color = Color.white;
            GUI.depth = -10000;
            // Uniform letterbox fit. At 1920x1200 the scale is min(1.5, 1.667) = 1.5, originX is 0
            // and originY is (1200 − 1080) / 2 = 60.
            float scale = Mathf.Min(Screen.width / DesignWidth, Screen.height / DesignHeight);
            float originX = (Screen.width - DesignWidth * scale) * 0.5f;
            float originY = (Screen.height - DesignHeight * scale) * 0.5f;
            GUI.matrix = Matrix4x4.TRS(new Vector3(originX, originY, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
            // Converts the full screen back into design space, so the dim layer also covers the
            // letterbox bars. With the numbers above, the rect starts at y = −40.
            GUI.DrawTexture(new Rect(-originX / scale, -originY / scale, Screen.width / scale, Screen.height / scale), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, new Color(0f, 0f, 0f, 0.86f), 0f, 0f);

            var panel = new Rect(270f, 105f, 740f, 510f);
            FillRect(panel, new Color32(40, 91, 113, 255));
            FillRect(new Rect(panel.x + 1f, panel.y + 1f, panel.width - 2f, panel.height - 2f), new Color32(8, 18, 29, 255));
            FillRect(new Rect(panel.x + 1f, panel.y + 1f, panel.width - 2f, 3f), new Color32(45, 225, 255, 255));

            GUI.Label(new Rect(310f, 126f, 660f, 48f), "ARCBATTLE", titleStyle);
            GUI.Label(new Rect(310f, 176f, 660f, 26f), Localization.T("SYSTEMUPDATE", "SYSTEM UPDATE"), bodyStyle);
            GUI.Label(new Rect(310f, 207f, 660f, 30f), Localization.T("NEUE VERSION", "NEW VERSION") + "  " + manifest.version, headingStyle);
            GUI.Label(new Rect(310f, 253f, 660f, 25f), "RELEASE NOTES", headingStyle);
            var notesRect = new Rect(310f, 286f, 660f, 145f);
            string notes = FormatReleaseNotes(manifest.releaseNotes);
            // The scroll content is at least as tall as the view, and taller when the wrapped
            // notes need it, so short notes do not scroll.
            float notesHeight = Mathf.Max(notesRect.height, bodyStyle.CalcHeight(new GUIContent(notes), notesRect.width - 24f));
            notesScroll = GUI.BeginScrollView(notesRect, notesScroll, new Rect(0f, 0f, notesRect.width - 20f, notesHeight));
            GUI.Label(new Rect(0f, 0f, notesRect.width - 24f, notesHeight), notes, bodyStyle);
            GUI.EndScrollView();
            if (!string.IsNullOrEmpty(status))
            {
                GUI.Label(new Rect(310f, 445f, 660f, 64f), status, statusStyle);
            }
            bool priorEnabled = GUI.enabled;
            // The first two buttons ignore the prior GUI.enabled value. The website button below
            // also respects it.
            GUI.enabled = !busy;
            string buttonText = Localization.T("ERNEUT VERSUCHEN", "RETRY UPDATE");
            if (GUI.Button(new Rect(610f, 520f, 260f, 54f), buttonText, buttonStyle))
            {
                BeginUpdate();
            }
            if (GUI.Button(new Rect(330f, 520f, 240f, 54f), Localization.T("BEENDEN", "QUIT"), secondaryButtonStyle))
            {
                Application.Quit();
            }
            GUI.enabled = !busy && priorEnabled;
            if (GUI.Button(new Rect(330f, 580f, 540f, 28f), Localization.T("ARCBATTLE WEBSEITE / ALTERNATIVER DOWNLOAD", "ARCBATTLE WEBSITE / ALTERNATIVE DOWNLOAD"), secondaryButtonStyle))
            {
                Application.OpenURL("https://games.example/arcbattle/");
            }
            GUI.enabled = priorEnabled;
            // Consuming every non-drawing event stops clicks and keys from reaching other OnGUI
            // code while the overlay is shown.
            if (Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout)
            {
                Event.current.Use();
            }
            GUI.matrix = previousMatrix;
            GUI.depth = previousDepth;
            GUI.color = previousColor;
            GUI.backgroundColor = previousBackground;
            GUI.contentColor = previousContent;
        }

        /// <summary>
        /// Called automatically once the check finds an update, and again from the retry button.
        /// </summary>
        void BeginUpdate()
        {
            // The updater must sit next to the game executable, one folder above the data folder.
            string updaterPath = Path.GetFullPath(Path.Combine(Application.dataPath, "..", "ArcBattleUpdater.exe"));
            if (!File.Exists(updaterPath))
            {
                status = Localization.T("ArcBattleUpdater.exe wurde nicht gefunden.", "ArcBattleUpdater.exe was not found.");
                return;
            }
            if (string.IsNullOrWhiteSpace(manifest.windowsUrl) || string.IsNullOrWhiteSpace(manifest.sha256))
            {
                status = Localization.T("Die Update-Daten sind unvollständig.", "The update data is incomplete.");
                return;
            }

            busy = true;
            status = Localization.T("Updater wird gestartet …", "Starting updater …");
            try
            {
                string installDir = Path.GetFullPath(Path.Combine(Application.dataPath, ".."));
                // For a data folder named "Game_Data", the executable is taken to be "Game.exe".
                // Any other folder name falls back to productName plus ".exe".
                string dataDirectoryName = new DirectoryInfo(Application.dataPath).Name;
                string gameExecutableName = dataDirectoryName.EndsWith("_Data", StringComparison.OrdinalIgnoreCase)
                    ? dataDirectoryName.Substring(0, dataDirectoryName.Length - "_Data".Length) + ".exe"
                    : Application.productName + ".exe";
                string gameExePath = Path.Combine(installDir, gameExecutableName);
                // The updater receives the download URL, the expected hash, the install folder,
                // the executable to relaunch and this process id. Each path and value is quoted
                // for the Windows command line.
                var startInfo = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = "--url " + Quote(manifest.windowsUrl) + " --sha256 " + Quote(manifest.sha256) + " " +
                        string.Format("--install-dir {0} --exe {1} --pid {2}", Quote(installDir), Quote(gameExePath), Process.GetCurrentProcess().Id),
                    UseShellExecute = true,
                    WorkingDirectory = installDir
                };
                // The handle is only needed to confirm that the process was created, so it is
                // disposed at once and the game quits.
                using (Process updaterProcess = Process.Start(startInfo) ?? throw new InvalidOperationException("Updater process was not created."))
                {
                    Application.Quit();
                }
            }
            catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                busy = false;
                status = Localization.T("Windows hat den Updater-Start abgebrochen. Bitte erneut versuchen und die Windows-Abfrage bestätigen.", "Windows cancelled the updater launch. Please retry and confirm the Windows prompt.");
            }
            catch (Exception exception)
            {
                busy = false;
                status = Localization.T("Updater konnte nicht gestartet werden: ", "Could not start updater: ") + exception.Message;
            }
        }

        static string GetCommandLineManifestUrl()
        {
            string[] args = Environment.GetCommandLineArgs();
            // Stops one short of the end, so a trailing flag with no value is ignored.
            for (int index = 0; index + 1 < args.Length; index++)
            {
                if (string.Equals(args[index], "--version-manifest-url", StringComparison.OrdinalIgnoreCase))
                {
                    return args[index + 1];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Quotes one argument using the Windows argument-splitting rules. Backslashes before a
        /// quote are doubled plus one, and a trailing run is doubled before the closing quote. For
        /// example, C:\dir\ becomes "C:\dir\\" and a"b becomes "a\"b".
        /// </summary>
        static string Quote(string value)
        {
            var builder = new StringBuilder("\"");
            int slashes = 0;
            foreach (char character in value ?? string.Empty)
            {
                if (character == '\\')
                {
                    slashes++;
                    continue;
                }
                if (character == '"')
                {
                    // Each of the N backslashes before a quote becomes 2N + 1, which makes the
                    // quote literal.
                    builder.Append('\\', slashes * 2 + 1);
                }
                else
                {
                    // Backslashes not followed by a quote are copied unchanged.
                    builder.Append('\\', slashes);
                }
                builder.Append(character);
                slashes = 0;
            }
            builder.Append('\\', slashes * 2);
            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Returns negative, zero or positive, like CompareTo. For example, "v1.2.10" against
        /// "1.2.9" compares 10 with 9 and returns 1. "1.2" against "1.2.0" returns 0, because
        /// missing parts count as zero.
        /// </summary>
        internal static int CompareVersions(string left, string right)
        {
            string[] leftParts = (left ?? string.Empty).Trim().TrimStart('v', 'V').Split('.');
            string[] rightParts = (right ?? string.Empty).Trim().TrimStart('v', 'V').Split('.');
            for (int index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
            {
                int leftValue = index < leftParts.Length ? NumericPrefix(leftParts[index]) : 0;
                int rightValue = index < rightParts.Length ? NumericPrefix(rightParts[index]) : 0;
                int result = leftValue.CompareTo(rightValue);
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads leading digits only, so "3-beta" gives 3, and a part with no leading digit,
        /// including an empty one, gives 0.
        /// </summary>
        static int NumericPrefix(string value)
        {
            int result = 0;
            for (int index = 0; index < value.Length && char.IsDigit(value[index]); index++)
            {
                result = result * 10 + (value[index] - '0');
            }
            return result;
        }

        /// <summary>
        /// ["A", "B"] becomes "• A\n\n• B". A null or empty array yields a fallback message.
        /// </summary>
        static string FormatReleaseNotes(string[] notes)
        {
            if (notes == null || notes.Length == 0)
            {
                return Localization.T("Keine Release Notes verfügbar.", "No release notes available.");
            }
            return "• " + string.Join("\n\n• ", notes);
        }

        /// <summary>
        /// Builds the styles on the first OnGUI call, because GUI.skin is only usable inside OnGUI.
        /// A non-null titleStyle marks the whole set as already built.
        /// </summary>
        void EnsureStyles()
        {
            if (titleStyle != null)
            {
                return;
            }
            buttonTexture = MakeFrame(new Color32(7, 54, 80, 255), new Color32(45, 225, 255, 255), 2);
            secondaryButtonTexture = MakeFrame(new Color32(46, 28, 17, 255), new Color32(255, 141, 55, 255), 2);
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 31, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            titleStyle.normal.textColor = new Color32(45, 225, 255, 255);
            headingStyle = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            headingStyle.normal.textColor = new Color32(255, 238, 188, 255);
            bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, wordWrap = true, alignment = TextAnchor.UpperLeft };
            bodyStyle.normal.textColor = new Color32(225, 235, 240, 255);
            statusStyle = new GUIStyle(bodyStyle) { fontSize = 15, alignment = TextAnchor.MiddleCenter };
            statusStyle.normal.textColor = new Color32(255, 202, 72, 255);
            buttonStyle = MakeButtonStyle(buttonTexture);
            secondaryButtonStyle = MakeButtonStyle(secondaryButtonTexture);
        }

        static GUIStyle MakeButtonStyle(Texture2D texture)
        {
            // The same texture is used for the normal, hover and active states, so only the text
            // colour changes on hover or press.
            var style = new GUIStyle(GUI.skin.button) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { background = texture }, hover = { background = texture }, active = { background = texture } };
            style.normal.textColor = new Color32(255, 241, 194, 255);
            style.hover.textColor = Color.white;
            style.active.textColor = Color.white;
            // The border keeps the frame corners from stretching when the small texture is scaled
            // to the button size.
            style.border = new RectOffset(3, 3, 3, 3);
            return style;
        }

        /// <summary>
        /// Point filtering and clamping keep the frame edges sharp when scaled. For example, with
        /// edge 2, pixels in the outer two rows and columns get the border colour.
        /// </summary>
        static Texture2D MakeFrame(Color fill, Color border, int edge)
        {
            const int width = 32, height = 16;
            var texture = new Texture2D(width, height) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Point };
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    texture.SetPixel(x, y, x < edge || x >= width - edge || y < edge || y >= height - edge ? border : fill);
                }
            }
            texture.Apply();
            return texture;
        }

        static void FillRect(Rect rect, Color color)
        {
            GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, color, 0f, 0f);
        }

        /// <summary>
        /// Clears the static flags so they do not stay raised after this component is gone, and
        /// frees the textures created in EnsureStyles.
        /// </summary>
        void OnDestroy()
        {
            IsChecking = BlocksGame = false;
            if (buttonTexture != null) Destroy(buttonTexture);
            if (secondaryButtonTexture != null) Destroy(secondaryButtonTexture);
        }
    }

    public static class ArchBattleBootstrap
    {
        /// <summary>
        /// Runs after the first scene loads. It reuses an existing ArchBattleGame host or creates a
        /// persistent one, then adds the update client at most once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void StartGame()
        {
            var existing = UnityEngine.Object.FindAnyObjectByType<ArchBattleGame>();
            GameObject host;
            if (existing == null)
            {
                host = new GameObject("ArchBattle");
                // Only a host created here is marked to survive scene loads. An existing host
                // keeps its own lifetime.
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent<ArchBattleGame>();
            }
            else
            {
                host = existing.gameObject;
            }
            if (host.GetComponent<ArcBattleUpdateClient>() == null)
            {
                host.AddComponent<ArcBattleUpdateClient>();
            }
        }
    }
}
