// Stand-in for Unity's textures, materials, shaders, sprites, audio, web requests and the uGUI
// canvas types, written from what the game calls. Nothing is rendered or played: textures keep
// their size and the pixels set on them, audio sources keep their state. Not Unity's own code.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Only the size is set and no pixel is filled, so GetPixel on whiteTexture or blackTexture
        /// gives Color.clear, unlike Unity, where they read as white and black.
        /// </summary>
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4) { name = "white" };
        public static Texture2D blackTexture { get; } = new Texture2D(4, 4) { name = "black" };

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels ??= new Color[width * height];
            pixels[y * width + x] = color;
        }

        /// <summary>
        /// An unset texture or a coordinate outside it gives Color.clear and wrapMode is ignored,
        /// unlike Unity's GetPixel, which clamps or repeats out-of-range coordinates by the wrap
        /// mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels == null || x < 0 || y < 0 || x >= width || y >= height ? Color.clear : pixels[y * width + x];

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            pixels = null;
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// Nothing is copied, so the texture keeps its earlier pixels, unlike Unity's ReadPixels,
        /// which copies from the active render target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
    }

    public static class ImageConversion
    {
        /// <summary>Reads a PNG's or JPEG's size from its header; the pixels are not decoded.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data) => LoadImage(texture, data, false);

        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            if (data == null) return false;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            {
                texture.Resize(BigEndian(data, 16), BigEndian(data, 20));
                return true;
            }
            if (data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                int index = 2;
                while (index + 9 < data.Length && data[index] == 0xFF)
                {
                    byte marker = data[index + 1];
                    int length = (data[index + 2] << 8) | data[index + 3];
                    if (marker >= 0xC0 && marker <= 0xC3)
                    {
                        texture.Resize((data[index + 7] << 8) | data[index + 8], (data[index + 5] << 8) | data[index + 6]);
                        return true;
                    }
                    index += 2 + length;
                }
            }
            return false;
        }

        static int BigEndian(byte[] data, int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture { width = width, height = height };
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => GetTemporary(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture texture) { }
    }

    public sealed class Shader : Object { }

    public sealed class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public void SetColor(string name, Color value) { }
        public void SetFloat(string name, float value) { }
        public void SetTexture(string name, Texture value) { }
        public void SetVector(string name, Vector4 value) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// The destination receives nothing, unlike Unity's Blit, which renders the source through
        /// the material into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public sealed class Font : Object
    {
        /// <summary>
        /// Always true, unlike Unity's Font.HasCharacter, which reports whether the font has a
        /// glyph for the character.
        /// </summary>
        public bool HasCharacter(char c) => true;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, textureRect = rect, name = texture?.name ?? string.Empty };
    }

    public sealed class SpriteRenderer : Component
    {
        public Color color { get; set; } = Color.white;
    }

    public class RuntimeAnimatorController : Object { }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, even for a non-looping clip, unlike Unity, where it
        /// turns false once the clip finishes.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class AsyncOperation
    {
        public virtual bool isDone { get; internal set; }
    }

    public enum TouchScreenKeyboardType { Default, ASCIICapable, NumbersAndPunctuation, URL, NumberPad, PhonePad, NamePhonePad, EmailAddress }

    /// <summary>There is no on-screen keyboard on this desktop host: isSupported is false.</summary>
    public sealed class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }
        public static bool isSupported => false;
        public string text { get; set; } = string.Empty;
        public bool active { get; set; }
        public Status status { get; private set; } = Status.Done;

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType = TouchScreenKeyboardType.Default, bool autocorrection = true, bool multiline = false, bool secure = false, bool alert = false, string textPlaceholder = "", int characterLimit = 0)
            => new TouchScreenKeyboard { text = text ?? string.Empty };
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.Networking
{
    public sealed class DownloadHandler
    {
        public string text { get; internal set; } = string.Empty;
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        volatile bool done;
        public override bool isDone { get => done; internal set => done = value; }
    }

    /// <summary>Hands the request on to HttpClient; the operation finishes when the reply has been read.</summary>
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        readonly string url;
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        UnityWebRequest(string url) { this.url = url; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            if (timeout > 0) cancellation.CancelAfter(TimeSpan.FromSeconds(timeout));
            Task.Run(async () =>
            {
                try
                {
                    using HttpResponseMessage response = await client.GetAsync(url, cancellation.Token);
                    downloadHandler.text = await response.Content.ReadAsStringAsync(cancellation.Token);
                    result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    if (!response.IsSuccessStatusCode) error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                }
                catch (Exception exception)
                {
                    result = Result.ConnectionError;
                    error = cancellation.IsCancellationRequested ? "Request aborted" : exception.Message;
                }
                finally
                {
                    operation.isDone = true;
                }
            });
            return operation;
        }

        public void Abort() => cancellation.Cancel();

        public void Dispose() => cancellation.Dispose();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>Nothing clicks uGUI buttons on this host: listeners are accepted and never called.</summary>
    public class UnityEvent
    {
        public void AddListener(UnityAction call) { }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public sealed class Image : Graphic { }

    public sealed class Text : Graphic
    {
        public string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public sealed class Button : Behaviour
    {
        public UnityEngine.Events.UnityEvent onClick { get; } = new UnityEngine.Events.UnityEvent();
    }

    public sealed class GraphicRaycaster : Behaviour { }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour { }
    public class BaseInputModule : MonoBehaviour { }
    public sealed class StandaloneInputModule : BaseInputModule { }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Namespace placeholder: the game imports it but uses nothing from it.</summary>
    public static class SceneManager { }
}

namespace UnityEngine.Rendering
{
    /// <summary>Namespace placeholder: the game imports it but uses nothing from it.</summary>
    public static class GraphicsSettings { }
}

namespace UnityEngine.Audio
{
    /// <summary>Namespace placeholder: the game imports it but uses nothing from it.</summary>
    public sealed class AudioMixer : Object { }
}

namespace UnityEditor
{
    /// <summary>Namespace placeholder: only imported inside #if UNITY_EDITOR.</summary>
    public static class EditorApplication { }
}
