// Stand-ins for Unity Gaming Services: Core, Authentication (a local sign-in that always works),
// Player Accounts (not available here), and Cloud Code, Leaderboards and Cloud Save, whose calls are
// handed on as one HTTP POST of JSON each to the backend address in UGS_STANDIN_URL. They compute
// nothing of the server's and make up no reply. Written from the game's calls; not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.Services.Authentication;
using Unity.Services.Core;

namespace UnityStandIn
{
    /// <summary>The game's backend as this machine reaches it: an HTTP address, or none (offline).</summary>
    public static class Backend
    {
        /// <summary>Environment variable with the backend's base address, e.g. http://127.0.0.1:8080.</summary>
        public const string AddressVariable = "UGS_STANDIN_URL";
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static string Address => Environment.GetEnvironmentVariable(AddressVariable)?.Trim().TrimEnd('/');

        /// <summary>POSTs the body as JSON; the status is 0 when there is no address or the server can't be reached.</summary>
        internal static async Task<(int status, string text)> PostAsync(string path, object body)
        {
            string address = Address;
            if (string.IsNullOrEmpty(address)) return (0, "no backend address is set (" + AddressVariable + ")");
            try
            {
                using var content = new StringContent(JsonConvert.SerializeObject(body ?? new object()), Encoding.UTF8, "application/json");
                using var request = new HttpRequestMessage(HttpMethod.Post, address + "/" + path) { Content = content };
                string playerId = AuthenticationService.Instance.PlayerId;
                if (!string.IsNullOrEmpty(playerId)) request.Headers.Add("X-Player-Id", playerId);
                using HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);
                return ((int)response.StatusCode, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (Exception exception) when (exception is HttpRequestException || exception is TaskCanceledException || exception is UriFormatException)
            {
                return (0, exception.Message);
            }
        }

        internal static string Describe(string service, int status, string text) => status == 0
            ? service + " is unreachable: " + text
            : service + " answered HTTP " + status + ": " + text;

        internal static T Parse<T>(string text) => string.IsNullOrWhiteSpace(text) ? default : JsonConvert.DeserializeObject<T>(text);
    }
}

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public sealed class InitializationOptions
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }
        internal static string Profile { get; private set; } = "default";

        public static Task InitializeAsync() => InitializeAsync(new InitializationOptions());

        /// <summary>
        /// Only the "profile" option is read. State jumps straight to Initialized without passing
        /// through Initializing, and no service is contacted, unlike Unity's asynchronous
        /// initialization.
        /// </summary>
        public static Task InitializeAsync(InitializationOptions options)
        {
            if (options.Values.TryGetValue("profile", out object profile)) Profile = (string)profile;
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }

    public class RequestFailedException : Exception
    {
        public RequestFailedException(int errorCode, string message, Exception innerException = null) : base(message, innerException) { ErrorCode = errorCode; }
        public int ErrorCode { get; }
    }
}

namespace Unity.Services.Core.Environments
{
    /// <summary>Namespace placeholder: the game imports it but uses nothing from it.</summary>
    public static class EnvironmentsOptionsExtensions { }
}

namespace Unity.Services.Authentication
{
    public static class AuthenticationErrorCodes
    {
        public const int AccountAlreadyLinked = 10003;
        public const int InvalidSessionToken = 10007;
        public const int InvalidParameters = 10002;
    }

    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message) : base(errorCode, message) { }
    }

    public static class AuthenticationExtensions
    {
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile)
        {
            options.Values["profile"] = profile;
            return options;
        }
    }

    public sealed class Identity
    {
        public string TypeId { get; set; }
        public string UserId { get; set; }
    }

    public sealed class PlayerInfo
    {
        public string Id { get; set; }
        public string Username { get; set; }
        public List<Identity> Identities { get; set; } = new List<Identity>();
    }

    public sealed class SignInOptions { }
    public sealed class LinkOptions { }

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        bool SessionTokenExists { get; }
        string PlayerId { get; }
        PlayerInfo PlayerInfo { get; }
        Task SignInAnonymouslyAsync(SignInOptions options = null);
        Task SignUpWithUsernamePasswordAsync(string username, string password);
        Task SignInWithUsernamePasswordAsync(string username, string password);
        Task AddUsernamePasswordAsync(string username, string password);
        Task LinkWithUnityAsync(string accessToken, LinkOptions options = null);
        Task SignInWithUnityAsync(string accessToken, SignInOptions options = null);
        Task<string> UpdatePlayerNameAsync(string playerName);
        void SignOut(bool clearCredentials = false);
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new LocalAuthenticationService();
    }

    /// <summary>
    /// A local sign-in that always works. Accounts (username, player id, name) and each profile's
    /// session live in one file of the data folder, so the same username keeps its player id.
    /// </summary>
    sealed class LocalAuthenticationService : IAuthenticationService
    {
        sealed class Account
        {
            public string PlayerId;
            public string Username;
            public string Password;
            public string Name;
        }

        sealed class Store
        {
            public List<Account> Accounts = new List<Account>();
            public Dictionary<string, string> Sessions = new Dictionary<string, string>();
        }

        Account current;

        static string FilePath => Path.Combine(UnityStandIn.Engine.DataFolder, "standin-accounts.json");

        static Store Load() => File.Exists(FilePath) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath)) ?? new Store() : new Store();

        static void Save(Store store) => File.WriteAllText(FilePath, JsonConvert.SerializeObject(store, Formatting.Indented));

        public bool IsSignedIn => current != null;
        public bool SessionTokenExists => Load().Sessions.ContainsKey(UnityServices.Profile);
        public string PlayerId => current?.PlayerId;

        public PlayerInfo PlayerInfo => current == null ? null : new PlayerInfo
        {
            Id = current.PlayerId,
            Username = current.Username,
            Identities = current.Username == null ? new List<Identity>() : new List<Identity> { new Identity { TypeId = "username", UserId = current.Username } }
        };

        void SignIn(Store store, Account account)
        {
            current = account;
            store.Sessions[UnityServices.Profile] = account.PlayerId;
            Save(store);
        }

        static Account Create(Store store, string username, string password)
        {
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(username ?? Guid.NewGuid().ToString()));
            var account = new Account { PlayerId = Convert.ToHexString(hash).Substring(0, 28), Username = username, Password = password };
            store.Accounts.Add(account);
            return account;
        }

        public Task SignInAnonymouslyAsync(SignInOptions options = null)
        {
            Store store = Load();
            Account account = store.Sessions.TryGetValue(UnityServices.Profile, out string playerId)
                ? store.Accounts.FirstOrDefault(candidate => candidate.PlayerId == playerId)
                : null;
            SignIn(store, account ?? Create(store, null, null));
            return Task.CompletedTask;
        }

        public Task SignUpWithUsernamePasswordAsync(string username, string password)
        {
            Store store = Load();
            if (store.Accounts.Any(account => account.Username == username))
            {
                throw new AuthenticationException(AuthenticationErrorCodes.AccountAlreadyLinked, "The username is already taken.");
            }
            SignIn(store, Create(store, username, password));
            return Task.CompletedTask;
        }

        public Task SignInWithUsernamePasswordAsync(string username, string password)
        {
            Store store = Load();
            Account account = store.Accounts.FirstOrDefault(candidate => candidate.Username == username);
            if (account != null && account.Password != password)
            {
                throw new AuthenticationException(AuthenticationErrorCodes.InvalidParameters, "Invalid username or password.");
            }
            // Unlike Unity, where signing in with an unknown username fails, this stub creates an
            // account for that username and password and signs it in. Only a known username with a
            // different password throws.
            SignIn(store, account ?? Create(store, username, password));
            return Task.CompletedTask;
        }

        public Task AddUsernamePasswordAsync(string username, string password)
        {
            Store store = Load();
            if (store.Accounts.Any(account => account.Username == username))
            {
                throw new AuthenticationException(AuthenticationErrorCodes.AccountAlreadyLinked, "The username is already linked to another player.");
            }
            Account mine = store.Accounts.First(account => account.PlayerId == current.PlayerId);
            mine.Username = username;
            mine.Password = password;
            SignIn(store, mine);
            return Task.CompletedTask;
        }

        public Task LinkWithUnityAsync(string accessToken, LinkOptions options = null) => throw PlayerAccounts.PlayerAccountService.Unavailable();

        public Task SignInWithUnityAsync(string accessToken, SignInOptions options = null) => throw PlayerAccounts.PlayerAccountService.Unavailable();

        public Task<string> UpdatePlayerNameAsync(string playerName)
        {
            Store store = Load();
            Account mine = store.Accounts.First(account => account.PlayerId == current.PlayerId);
            mine.Name = current.Name = playerName;
            Save(store);
            // Returns the name exactly as given. Unity's service returns the stored name with a
            // '#' and four digits appended.
            return Task.FromResult(playerName);
        }

        public void SignOut(bool clearCredentials = false)
        {
            current = null;
            if (!clearCredentials) return;
            Store store = Load();
            store.Sessions.Remove(UnityServices.Profile);
            Save(store);
        }
    }
}

namespace Unity.Services.Authentication.PlayerAccounts
{
    public interface IPlayerAccountService
    {
        bool IsSignedIn { get; }
        string AccessToken { get; }
        event Action SignedIn;
        event Action<RequestFailedException> SignInFailed;
        Task StartSignInAsync(bool isSigningUp = false);
        void SignOut();
    }

    /// <summary>The browser sign-in of Unity Player Accounts is not available on this machine.</summary>
    public sealed class PlayerAccountService : IPlayerAccountService
    {
        public static IPlayerAccountService Instance { get; } = new PlayerAccountService();

        internal static RequestFailedException Unavailable() => new RequestFailedException(0, "Unity Player Accounts sign-in is not available here (stand-in).");

        public bool IsSignedIn => false;
        public string AccessToken => null;
        /// <summary>
        /// Handlers added here are discarded, so SignedIn is never raised in this stub.
        /// </summary>
        public event Action SignedIn { add { } remove { } }
        public event Action<RequestFailedException> SignInFailed;

        /// <summary>
        /// Raises SignInFailed at once, on the caller's thread, and then completes. No browser
        /// sign-in is opened, unlike Unity Player Accounts.
        /// </summary>
        public Task StartSignInAsync(bool isSigningUp = false)
        {
            SignInFailed?.Invoke(Unavailable());
            return Task.CompletedTask;
        }

        public void SignOut() { }
    }
}

namespace Unity.Services.CloudCode
{
    public enum CloudCodeExceptionReason { Unknown, NotFound, ServiceUnavailable }

    public sealed class CloudCodeException : RequestFailedException
    {
        public CloudCodeException(CloudCodeExceptionReason reason, int errorCode, string message) : base(errorCode, message) { Reason = reason; }
        public CloudCodeExceptionReason Reason { get; }
    }

    public interface ICloudCodeService
    {
        Task<string> CallModuleEndpointAsync(string module, string function, Dictionary<string, object> args = null);
        Task<TResult> CallModuleEndpointAsync<TResult>(string module, string function, Dictionary<string, object> args = null);
    }

    public static class CloudCodeService
    {
        public static ICloudCodeService Instance { get; } = new ForwardingCloudCodeService();
    }

    /// <summary>POSTs the arguments to {address}/cloud-code/{module}/{function}; the reply's JSON is the result.</summary>
    sealed class ForwardingCloudCodeService : ICloudCodeService
    {
        public async Task<string> CallModuleEndpointAsync(string module, string function, Dictionary<string, object> args = null)
        {
            var (status, text) = await UnityStandIn.Backend.PostAsync("cloud-code/" + module + "/" + function, args ?? new Dictionary<string, object>());
            if (status == (int)HttpStatusCode.NotFound) throw new CloudCodeException(CloudCodeExceptionReason.NotFound, status, UnityStandIn.Backend.Describe("Cloud Code", status, text));
            if (status < 200 || status > 299) throw new CloudCodeException(status == 0 ? CloudCodeExceptionReason.ServiceUnavailable : CloudCodeExceptionReason.Unknown, status, UnityStandIn.Backend.Describe("Cloud Code", status, text));
            return text;
        }

        public async Task<TResult> CallModuleEndpointAsync<TResult>(string module, string function, Dictionary<string, object> args = null)
        {
            return UnityStandIn.Backend.Parse<TResult>(await CallModuleEndpointAsync(module, function, args));
        }
    }
}

namespace Unity.Services.Leaderboards
{
    using Unity.Services.Leaderboards.Exceptions;
    using Unity.Services.Leaderboards.Models;

    public sealed class GetPlayerScoreOptions { public bool IncludeMetadata { get; set; } }
    public sealed class GetPlayerRangeOptions { public bool IncludeMetadata { get; set; } public int RangeLimit { get; set; } }
    public sealed class GetScoresOptions { public bool IncludeMetadata { get; set; } public int? Offset { get; set; } public int? Limit { get; set; } }

    public interface ILeaderboardsService
    {
        Task<LeaderboardEntry> GetPlayerScoreAsync(string leaderboardId, GetPlayerScoreOptions options = null);
        Task<LeaderboardScores> GetPlayerRangeAsync(string leaderboardId, GetPlayerRangeOptions options = null);
        Task<LeaderboardScoresPage> GetScoresAsync(string leaderboardId, GetScoresOptions options = null);
    }

    public static class LeaderboardsService
    {
        public static ILeaderboardsService Instance { get; } = new ForwardingLeaderboardsService();
    }

    /// <summary>POSTs {leaderboardId, options} to {address}/leaderboards/{call}; the reply's JSON is the result.</summary>
    sealed class ForwardingLeaderboardsService : ILeaderboardsService
    {
        static async Task<T> Call<T>(string call, string leaderboardId, object options)
        {
            var (status, text) = await UnityStandIn.Backend.PostAsync("leaderboards/" + call, new { leaderboardId, options });
            if (status == (int)HttpStatusCode.NotFound) throw new LeaderboardsException(LeaderboardsExceptionReason.EntryNotFound, UnityStandIn.Backend.Describe("Leaderboards", status, text));
            if (status < 200 || status > 299) throw new LeaderboardsException(status == 0 ? LeaderboardsExceptionReason.ServiceUnavailable : LeaderboardsExceptionReason.Unknown, UnityStandIn.Backend.Describe("Leaderboards", status, text));
            return UnityStandIn.Backend.Parse<T>(text);
        }

        public Task<LeaderboardEntry> GetPlayerScoreAsync(string leaderboardId, GetPlayerScoreOptions options = null) => Call<LeaderboardEntry>("GetPlayerScore", leaderboardId, options);
        public Task<LeaderboardScores> GetPlayerRangeAsync(string leaderboardId, GetPlayerRangeOptions options = null) => Call<LeaderboardScores>("GetPlayerRange", leaderboardId, options);
        public Task<LeaderboardScoresPage> GetScoresAsync(string leaderboardId, GetScoresOptions options = null) => Call<LeaderboardScoresPage>("GetScores", leaderboardId, options);
    }
}

namespace Unity.Services.Leaderboards.Models
{
    public sealed class LeaderboardEntry
    {
        public string PlayerId { get; set; }
        public string PlayerName { get; set; }
        public int Rank { get; set; }
        public double Score { get; set; }
        public string Metadata { get; set; }
    }

    public sealed class LeaderboardScores
    {
        public List<LeaderboardEntry> Results { get; set; } = new List<LeaderboardEntry>();
    }

    public sealed class LeaderboardScoresPage
    {
        public int Offset { get; set; }
        public int Limit { get; set; }
        public int Total { get; set; }
        public List<LeaderboardEntry> Results { get; set; } = new List<LeaderboardEntry>();
    }
}

namespace Unity.Services.Leaderboards.Exceptions
{
    public enum LeaderboardsExceptionReason { Unknown, EntryNotFound, Conflict, InvalidQueryParams, ServiceUnavailable }

    public sealed class LeaderboardsException : RequestFailedException
    {
        public LeaderboardsException(LeaderboardsExceptionReason reason, string message) : base((int)reason, message) { Reason = reason; }
        public LeaderboardsExceptionReason Reason { get; }
    }
}

namespace Unity.Services.CloudSave.Internal.Http
{
    public sealed class DeserializationSettings { }

    public interface IDeserializable
    {
        T GetAs<T>(DeserializationSettings deserializationSettings = null);
    }

    sealed class JsonValue : IDeserializable
    {
        readonly JToken token;
        public JsonValue(JToken token) { this.token = token; }
        public T GetAs<T>(DeserializationSettings deserializationSettings = null) => token == null ? default : token.ToObject<T>();
    }
}

namespace Unity.Services.CloudSave.Models
{
    public sealed class Item
    {
        internal Item(string key, Internal.Http.IDeserializable value) { Key = key; Value = value; }
        public string Key { get; }
        public Internal.Http.IDeserializable Value { get; }
    }
}

namespace Unity.Services.CloudSave.Models.Data.Player
{
    public class ReadAccessClassOptions { internal virtual string AccessClass => "Default"; }
    public sealed class PublicReadAccessClassOptions : ReadAccessClassOptions { internal override string AccessClass => "Public"; }

    public sealed class LoadOptions
    {
        public LoadOptions(ReadAccessClassOptions accessClassOptions) { AccessClassOptions = accessClassOptions; }
        internal ReadAccessClassOptions AccessClassOptions { get; }
    }
}

namespace Unity.Services.CloudSave
{
    using Unity.Services.CloudSave.Models;
    using Unity.Services.CloudSave.Models.Data.Player;

    public interface IPlayerDataService
    {
        Task<Dictionary<string, Item>> LoadAsync(ISet<string> keys, LoadOptions options = null);
    }

    public interface IDataService
    {
        IPlayerDataService Player { get; }
    }

    public interface ICloudSaveService
    {
        IDataService Data { get; }
    }

    public static class CloudSaveService
    {
        public static ICloudSaveService Instance { get; } = new ForwardingCloudSave();
    }

    /// <summary>POSTs {keys, accessClass} to {address}/cloud-save/LoadPlayerData; the reply is an object of key to value.</summary>
    sealed class ForwardingCloudSave : ICloudSaveService, IDataService, IPlayerDataService
    {
        public IDataService Data => this;
        public IPlayerDataService Player => this;

        public async Task<Dictionary<string, Item>> LoadAsync(ISet<string> keys, LoadOptions options = null)
        {
            var (status, text) = await UnityStandIn.Backend.PostAsync("cloud-save/LoadPlayerData", new { keys, accessClass = options?.AccessClassOptions?.AccessClass ?? "Default" });
            if (status < 200 || status > 299) throw new RequestFailedException(status, UnityStandIn.Backend.Describe("Cloud Save", status, text));
            var result = new Dictionary<string, Item>();
            JObject values = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            foreach (var pair in values) result[pair.Key] = new Item(pair.Key, new Internal.Http.JsonValue(pair.Value));
            return result;
        }
    }
}
