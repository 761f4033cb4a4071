// Stand-ins for Unity Multiplayer sessions and Netcode for GameObjects, written from the game's
// calls. Not Unity's code. Until the local session service exists, every session call fails the
// way an unreachable service does.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public abstract class NetworkTransport : MonoBehaviour { }

    public sealed class NetworkConfig
    {
        public NetworkTransport NetworkTransport { get; set; }
        public bool EnableSceneManagement { get; set; } = true;
        public GameObject PlayerPrefab { get; set; }
    }

    /// <summary>Carries the strings the game writes.</summary>
    public struct FastBufferWriter : IDisposable
    {
        readonly List<string> values;
        readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            values = new List<string>();
            this.maxSize = maxSize;
        }

        public void WriteValueSafe(string value, bool oneByteChars = false) => values.Add(value ?? string.Empty);

        internal IReadOnlyList<string> Values => values;
        internal int MaxSize => maxSize;

        public void Dispose() { }
    }

    public struct FastBufferReader
    {
        readonly IReadOnlyList<string> values;
        int position;

        internal FastBufferReader(IReadOnlyList<string> values)
        {
            this.values = values;
            position = 0;
        }

        public void ReadValueSafe(out string value, bool oneByteChars = false)
        {
            if (values == null || position >= values.Count) throw new InvalidOperationException("Reading past the end of the buffer.");
            value = values[position++];
        }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            throw new InvalidOperationException("NetworkManager is not listening.");
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; set; } = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; } = new CustomMessagingManager();
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds { get; } = new List<ulong>();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            IsListening = false;
            IsConnectedClient = false;
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public sealed class UnityTransport : Unity.Netcode.NetworkTransport
    {
        public int MaxPayloadSize { get; set; } = 6144;
    }
}

namespace Unity.Multiplayer
{
    /// <summary>Namespace placeholder: the game imports it but uses nothing from it.</summary>
    public static class MultiplayerRolesManager { }
}

namespace Unity.Services.Multiplayer
{
    public enum SessionState { None, Connected, Disconnected, Deleted }

    public enum SessionError { None, Unknown, NotFound, NetworkSetupFailed }

    public class SessionException : Exception
    {
        public SessionException(string message, SessionError error) : base(message) { Error = error; }
        public SessionError Error { get; }
    }

    public interface IReadOnlyPlayer
    {
        string Id { get; }
    }

    public interface IClientSessionNetwork
    {
        event Action<SessionError> StartFailed;
    }

    public interface ISession
    {
        string Id { get; }
        string Code { get; }
        string Host { get; }
        int PlayerCount { get; }
        IReadOnlyList<IReadOnlyPlayer> Players { get; }
        IClientSessionNetwork Network { get; }
        event Action<string> PlayerJoined;
        event Action<string> PlayerLeaving;
        event Action RemovedFromSession;
        event Action Deleted;
        event Action<SessionState> StateChanged;
        Task LeaveAsync();
    }

    public class SessionOptions
    {
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        internal bool RelayNetwork;
    }

    public sealed class JoinSessionOptions { }

    public static class SessionOptionsExtensions
    {
        public static T WithRelayNetwork<T>(this T options, string region = null) where T : SessionOptions
        {
            options.RelayNetwork = true;
            return options;
        }
    }

    public interface IMultiplayerService
    {
        Task<ISession> CreateSessionAsync(SessionOptions sessionOptions);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null);
    }

    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new UnavailableMultiplayerService();
    }

    sealed class UnavailableMultiplayerService : IMultiplayerService
    {
        public Task<ISession> CreateSessionAsync(SessionOptions sessionOptions) => throw new SessionException("The session service is unreachable (stand-in).", SessionError.Unknown);
        public Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null) => throw new SessionException("The session service is unreachable (stand-in).", SessionError.Unknown);
    }
}
