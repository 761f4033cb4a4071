// Stand-ins for Unity Multiplayer sessions and Netcode for GameObjects, written from the game's
// calls. Not Unity's code. Sessions are files in a folder that the games on this machine share
// (ARCHBATTLE_SESSIONS_DIR, by default archbattle-sessions in the temp folder); a session's network
// is the NetworkManager over one loopback TCP connection: the host listens on 127.0.0.1 at a port
// the system picks, the guest connects to it. Named messages carry the strings the game writes.
// Socket threads only queue; callbacks and message handlers run in NetworkManager.Update, on the
// frame loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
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

    /// <summary>Carries the strings the game writes, up to its maximum size (a string takes 4 + 2 bytes a char).</summary>
    public struct FastBufferWriter : IDisposable
    {
        readonly List<string> values;
        readonly int maxSize;

        /// <summary>
        /// The allocator is ignored and nothing native is allocated in this stub, unlike Netcode,
        /// which allocates the buffer with it. Here the size only caps the strings written; a
        /// maxSize of -1 leaves the cap at size.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            values = new List<string>();
            this.maxSize = Math.Max(size, maxSize);
        }

        /// <summary>
        /// oneByteChars is ignored here, so every char counts as 2 bytes. Netcode writes one byte a
        /// char when it is true. With a cap of 100, a 50-char string needs 4 + 100 = 104 and throws
        /// here, though Netcode would fit it in 54 with oneByteChars.
        /// </summary>
        public void WriteValueSafe(string value, bool oneByteChars = false)
        {
            value ??= string.Empty;
            if (values.Concat(new[] { value }).Sum(text => 4L + 2L * text.Length) > maxSize) throw new OverflowException("Writing past the end of the buffer.");
            values.Add(value);
        }

        internal IReadOnlyList<string> Values => values;

        /// <summary>
        /// Empty in this stub: Netcode's Dispose frees the writer's buffer, but here the strings
        /// stay in place and the writer still works afterward.
        /// </summary>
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

        /// <summary>
        /// oneByteChars is ignored; each string comes back exactly as it was written.
        /// </summary>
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
        readonly NetworkManager owner;

        internal CustomMessagingManager(NetworkManager owner) => this.owner = owner;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// networkDelivery is ignored in this stub. Every message goes on the one TCP stream, so
        /// all messages arrive reliably and in order, whereas Netcode picks the delivery pipeline
        /// from this argument.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => owner.Send(clientId, messageName, messageStream.Values);

        internal void Receive(ulong senderClientId, string messageName, IReadOnlyList<string> values)
        {
            if (handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) handler(senderClientId, new FastBufferReader(values));
        }
    }

    /// <summary>
    /// Host or client over loopback TCP. The session stand-in starts it (StartHost, StartClient); a
    /// message is its name, the count of strings and the strings (BinaryWriter's encoding). The
    /// host greets each client with its id; the client counts as connected from then on.
    /// </summary>
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        const string HelloMessage = "\0hello";

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig { get; set; } = new NetworkConfig();
        public CustomMessagingManager CustomMessagingManager { get; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClientsIds;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        /// <summary>The client could not reach the host.</summary>
        public event Action OnTransportFailure;

        readonly List<ulong> connectedClientsIds = new List<ulong>();
        readonly Dictionary<ulong, TcpClient> peers = new Dictionary<ulong, TcpClient>();
        readonly ConcurrentQueue<(int run, Action action)> inbox = new ConcurrentQueue<(int, Action)>();
        TcpListener listener;
        ulong localClientId;
        int run;

        public NetworkManager() => CustomMessagingManager = new CustomMessagingManager(this);

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        private void Update()
        {
            while (inbox.TryDequeue(out var item))
            {
                if (item.run != run) continue;
                try { item.action(); }
                catch (Exception exception) { Debug.LogException(exception); }
            }
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this) Singleton = null;
        }

        /// <summary>Listens on 127.0.0.1 at a port the system picks and returns the port.</summary>
        internal int StartHost()
        {
            Shutdown();
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IsListening = true;
            localClientId = ServerClientId;
            connectedClientsIds.Add(ServerClientId);
            int current = run;
            TcpListener accepting = listener;
            new Thread(() => Accept(accepting, current)) { IsBackground = true, Name = "NetworkManager host" }.Start();
            Post(current, () => OnClientConnectedCallback?.Invoke(ServerClientId));
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        internal void StartClient(int port)
        {
            Shutdown();
            IsListening = true;
            int current = run;
            new Thread(() =>
            {
                var peer = new TcpClient();
                try { peer.Connect(IPAddress.Loopback, port); }
                catch (SocketException)
                {
                    peer.Dispose();
                    Post(current, () => { Shutdown(); OnTransportFailure?.Invoke(); });
                    return;
                }
                if (Register(peer, ServerClientId, current)) Read(peer, ServerClientId, current);
            }) { IsBackground = true, Name = "NetworkManager client" }.Start();
        }

        /// <summary>
        /// discardMessageQueue is ignored here; Netcode uses it to choose whether queued outgoing
        /// messages are sent first. This stub closes the sockets at once, and raising run drops
        /// every callback still waiting in the inbox.
        /// </summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            lock (peers)
            {
                run++;
                foreach (TcpClient peer in peers.Values) peer.Close();
                peers.Clear();
            }
            listener?.Stop();
            listener = null;
            connectedClientsIds.Clear();
            IsListening = false;
            IsConnectedClient = false;
        }

        internal void Send(ulong clientId, string name, IReadOnlyList<string> values)
        {
            TcpClient peer = null;
            lock (peers) peers.TryGetValue(clientId, out peer);
            if (peer == null) throw new InvalidOperationException("Client " + clientId + " is not connected.");
            Write(peer, name, values);
        }

        void Accept(TcpListener accepting, int current)
        {
            ulong nextClientId = 1;
            try
            {
                while (true)
                {
                    TcpClient peer = accepting.AcceptTcpClient();
                    ulong clientId = nextClientId++;
                    if (!Register(peer, clientId, current)) return;
                    Post(current, () =>
                    {
                        connectedClientsIds.Add(clientId);
                        Write(peer, HelloMessage, new[] { clientId.ToString() });
                        OnClientConnectedCallback?.Invoke(clientId);
                    });
                    new Thread(() => Read(peer, clientId, current)) { IsBackground = true, Name = "NetworkManager peer" }.Start();
                }
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException) { }
        }

        bool Register(TcpClient peer, ulong clientId, int current)
        {
            lock (peers)
            {
                if (current == run) { peers[clientId] = peer; return true; }
            }
            peer.Close();
            return false;
        }

        void Read(TcpClient peer, ulong senderClientId, int current)
        {
            try
            {
                var reader = new BinaryReader(peer.GetStream(), Encoding.UTF8);
                while (true)
                {
                    string name = reader.ReadString();
                    var values = new string[reader.ReadInt32()];
                    for (int index = 0; index < values.Length; index++) values[index] = reader.ReadString();
                    Post(current, () => Receive(senderClientId, name, values));
                }
            }
            catch (Exception exception) when (exception is IOException || exception is ObjectDisposedException || exception is InvalidOperationException) { }
            Post(current, () => Disconnected(senderClientId));
        }

        void Receive(ulong senderClientId, string name, string[] values)
        {
            if (name != HelloMessage)
            {
                CustomMessagingManager.Receive(senderClientId, name, values);
                return;
            }
            localClientId = ulong.Parse(values[0]);
            connectedClientsIds.Add(ServerClientId);
            connectedClientsIds.Add(localClientId);
            IsConnectedClient = true;
            OnClientConnectedCallback?.Invoke(localClientId);
        }

        void Disconnected(ulong clientId)
        {
            if (listener == null)
            {
                // The client lost the host: Netcode shuts the client down.
                Shutdown();
                OnClientDisconnectCallback?.Invoke(localClientId);
                return;
            }
            lock (peers) peers.Remove(clientId);
            connectedClientsIds.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }

        void Post(int current, Action action) => inbox.Enqueue((current, action));

        static void Write(TcpClient peer, string name, IReadOnlyList<string> values)
        {
            using var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                writer.Write(name);
                writer.Write(values.Count);
                foreach (string value in values) writer.Write(value);
            }
            lock (peer) peer.GetStream().Write(buffer.GetBuffer(), 0, (int)buffer.Length);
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
    using Unity.Netcode;
    using Unity.Services.Authentication;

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
        bool IsHost { get; }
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
    }

    public sealed class JoinSessionOptions { }

    public sealed class MatchmakerOptions
    {
        public string QueueName { get; set; }
    }

    public static class SessionOptionsExtensions
    {
        /// <summary>
        /// Returns the options unchanged and ignores region, unlike Unity's, which sets the session
        /// up on Relay. Sessions here always connect over loopback.
        /// </summary>
        public static T WithRelayNetwork<T>(this T options, string region = null) where T : SessionOptions => options;
    }

    public interface IMultiplayerService
    {
        Task<ISession> CreateSessionAsync(SessionOptions sessionOptions);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null);
        Task<ISession> MatchmakeSessionAsync(MatchmakerOptions matchOptions, SessionOptions sessionOptions, CancellationToken cancellationToken = default);
    }

    public static class MultiplayerService
    {
        /// <summary>Environment variable naming the folder of the sessions this machine's games share.</summary>
        public const string FolderVariable = "ARCHBATTLE_SESSIONS_DIR";

        public static IMultiplayerService Instance { get; } = new LocalMultiplayerService();
    }

    /// <summary>A session as its file holds it: {code}.json in the sessions folder.</summary>
    sealed class SessionRecord
    {
        public string Id;
        public string Code;
        public string Host;
        public int Port;
        public List<string> Players = new List<string>();
    }

    sealed class ReadOnlyPlayer : IReadOnlyPlayer
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// Sessions in the shared folder. Create writes a session with a fresh join code and starts
    /// the host; join adds the player to the file and starts the client. Matchmaking for a queue:
    /// the first game to search writes a ticket (queue-{name}.ticket, the join code) and hosts;
    /// the next one takes the ticket and joins. A waiting host touches its ticket every quarter
    /// second, so a ticket older than three seconds is a leftover and is dropped.
    /// </summary>
    sealed class LocalMultiplayerService : IMultiplayerService
    {
        const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        static string Folder
        {
            get
            {
                string configured = Environment.GetEnvironmentVariable(MultiplayerService.FolderVariable);
                string folder = string.IsNullOrWhiteSpace(configured) ? Path.Combine(Path.GetTempPath(), "archbattle-sessions") : configured;
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        internal static string PathOf(string code) => Path.Combine(Folder, code + ".json");

        internal static SessionRecord Read(string code)
        {
            try { return JsonConvert.DeserializeObject<SessionRecord>(File.ReadAllText(PathOf(code))); }
            catch (FileNotFoundException) { return null; }
        }

        internal static void Write(SessionRecord record)
        {
            string temporary = PathOf(record.Code) + "." + Guid.NewGuid().ToString("N");
            File.WriteAllText(temporary, JsonConvert.SerializeObject(record));
            File.Move(temporary, PathOf(record.Code), true);
        }

        static NetworkManager Network => NetworkManager.Singleton ?? throw new SessionException("There is no NetworkManager to start.", SessionError.NetworkSetupFailed);

        /// <summary>
        /// Nothing is read from sessionOptions, so MaxPlayers and IsPrivate have no effect and any
        /// number of guests can join by code. Unity's service caps a session at MaxPlayers.
        /// </summary>
        public Task<ISession> CreateSessionAsync(SessionOptions sessionOptions)
        {
            NetworkManager network = Network;
            string code;
            do code = new string(Enumerable.Range(0, 6).Select(_ => CodeLetters[System.Random.Shared.Next(CodeLetters.Length)]).ToArray());
            while (File.Exists(PathOf(code)));
            string playerId = AuthenticationService.Instance.PlayerId;
            var record = new SessionRecord { Id = Guid.NewGuid().ToString("N"), Code = code, Host = playerId, Players = { playerId } };
            record.Port = network.StartHost();
            Write(record);
            return Task.FromResult<ISession>(new LocalSession(record, true, network));
        }

        public Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions options = null)
        {
            SessionRecord record = Read(sessionCode) ?? throw new SessionException("Session not found.", SessionError.NotFound);
            NetworkManager network = Network;
            record.Players.Add(AuthenticationService.Instance.PlayerId);
            Write(record);
            var session = new LocalSession(record, false, network);
            network.StartClient(record.Port);
            return Task.FromResult<ISession>(session);
        }

        public async Task<ISession> MatchmakeSessionAsync(MatchmakerOptions matchOptions, SessionOptions sessionOptions, CancellationToken cancellationToken = default)
        {
            string ticket = Path.Combine(Folder, "queue-" + matchOptions.QueueName + ".ticket");
            cancellationToken.ThrowIfCancellationRequested();
            ISession session = null;
            string waiting = await UnderQueueLock(ticket, () =>
            {
                if (File.Exists(ticket) && DateTime.UtcNow - File.GetLastWriteTimeUtc(ticket) < TimeSpan.FromSeconds(3))
                {
                    string code = File.ReadAllText(ticket);
                    File.Delete(ticket);
                    return code;
                }
                session = CreateSessionAsync(sessionOptions).Result;
                File.WriteAllText(ticket, session.Code);
                return null;
            });
            if (waiting != null) return await JoinSessionByCodeAsync(waiting);
            try
            {
                while (session.PlayerCount < 2)
                {
                    await Task.Delay(250, cancellationToken);
                    await UnderQueueLock(ticket, () =>
                    {
                        if (File.Exists(ticket) && File.ReadAllText(ticket) == session.Code) File.SetLastWriteTimeUtc(ticket, DateTime.UtcNow);
                        return null;
                    });
                }
                return session;
            }
            catch (OperationCanceledException)
            {
                await UnderQueueLock(ticket, () =>
                {
                    if (File.Exists(ticket) && File.ReadAllText(ticket) == session.Code) File.Delete(ticket);
                    return null;
                });
                await session.LeaveAsync();
                throw;
            }
        }

        /// <summary>Runs the step while holding the queue's lock file, which other processes wait for.</summary>
        static async Task<string> UnderQueueLock(string ticket, Func<string> step)
        {
            while (true)
            {
                FileStream lockFile;
                try { lockFile = new FileStream(ticket + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) { await Task.Delay(20); continue; }
                using (lockFile) return step();
            }
        }
    }

    /// <summary>
    /// A session whose events follow its NetworkManager's connection: on the host a guest's
    /// connect is PlayerJoined and its disconnect PlayerLeaving; a guest that loses the host is
    /// removed (Deleted when the host left the session, RemovedFromSession otherwise); a guest
    /// that can't reach the host gets Network.StartFailed.
    /// </summary>
    sealed class LocalSession : ISession, IClientSessionNetwork
    {
        readonly NetworkManager network;
        readonly string localPlayerId = AuthenticationService.Instance.PlayerId;
        readonly Dictionary<ulong, string> guests = new Dictionary<ulong, string>();
        SessionRecord record;

        public LocalSession(SessionRecord record, bool isHost, NetworkManager network)
        {
            this.record = record;
            this.network = network;
            IsHost = isHost;
            network.OnClientConnectedCallback += Connected;
            network.OnClientDisconnectCallback += Disconnected;
            network.OnTransportFailure += TransportFailed;
        }

        public string Id => record.Id;
        public string Code => record.Code;
        public string Host => record.Host;
        public bool IsHost { get; }
        public int PlayerCount => record.Players.Count;
        public IReadOnlyList<IReadOnlyPlayer> Players => record.Players.Select(id => new ReadOnlyPlayer { Id = id }).ToList();
        public IClientSessionNetwork Network => this;
        public event Action<string> PlayerJoined;
        public event Action<string> PlayerLeaving;
        public event Action RemovedFromSession;
        public event Action Deleted;
        public event Action<SessionState> StateChanged;
        public event Action<SessionError> StartFailed;

        void Connected(ulong clientId)
        {
            if (!IsHost || clientId == NetworkManager.ServerClientId) return;
            // The guest wrote itself into the session file before connecting.
            record = LocalMultiplayerService.Read(record.Code) ?? record;
            string playerId = record.Players.FirstOrDefault(id => id != record.Host && !guests.ContainsValue(id));
            guests[clientId] = playerId;
            PlayerJoined?.Invoke(playerId);
        }

        void Disconnected(ulong clientId)
        {
            if (!IsHost)
            {
                if (File.Exists(LocalMultiplayerService.PathOf(record.Code))) { RemovedFromSession?.Invoke(); StateChanged?.Invoke(SessionState.Disconnected); }
                else { Deleted?.Invoke(); StateChanged?.Invoke(SessionState.Deleted); }
                return;
            }
            if (!guests.Remove(clientId, out string playerId)) return;
            PlayerLeaving?.Invoke(playerId);
            record.Players.Remove(playerId);
            LocalMultiplayerService.Write(record);
        }

        void TransportFailed() => StartFailed?.Invoke(SessionError.NetworkSetupFailed);

        public Task LeaveAsync()
        {
            network.OnClientConnectedCallback -= Connected;
            network.OnClientDisconnectCallback -= Disconnected;
            network.OnTransportFailure -= TransportFailed;
            if (IsHost) File.Delete(LocalMultiplayerService.PathOf(record.Code));
            else if (LocalMultiplayerService.Read(record.Code) is SessionRecord current && current.Players.Remove(localPlayerId))
            {
                LocalMultiplayerService.Write(current);
            }
            network.Shutdown();
            return Task.CompletedTask;
        }
    }
}
