/*
 * Initializes Unity Gaming Services once per process, signs the player in with credentials derived
 * from this device, and offers linking to or switching to a Unity Player Account.
 * EnsureInitializedAsync shares one cached task; InitializeAsync optionally applies a command-line
 * profile, then calls SignInForThisDeviceAsync, which resumes a cached session or signs up or
 * recovers a username-password account built from a SHA-256 hash. The two Unity account methods
 * await initialization first, then get an access token through an event-driven Player Accounts
 * sign-in limited to five minutes. Both paths that sign out before signing in attempt an anonymous
 * sign-in when the new sign-in fails, then rethrow.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Authentication.PlayerAccounts;
using Unity.Services.Core;
using UnityEngine;
namespace ArchBattle
{
    public static class ArcBattleUgsServices
    {
        /// <summary>
        /// Holds the single in-flight or completed initialization that every caller awaits; it is
        /// reset to null on failure so a later call retries.
        /// </summary>
        private static Task initializationTask;
        public static bool IsUnityPlayerAccountLinked
        {
            get
            {
                // Null PlayerInfo or Identities makes the expression null, and comparing with true
                // turns that into false, so the property is true only when an identity with type
                // id "unity" exists.
                return AuthenticationService.Instance.PlayerInfo?.Identities?.Exists(identity =>
                {
                    return identity.TypeId == "unity";
                }) == true;
            }
        }
        public static async Task EnsureInitializedAsync()
        {
            // Only the first caller, or the first after a failure, starts InitializeAsync; later
            // callers await the same task, so initialization and sign-in run once.
            if (initializationTask == null)
            {
                initializationTask = InitializeAsync();
            }

            try
            {
                await initializationTask;
            }
            catch
            {
                // Clearing the faulted task lets the next call start over instead of rethrowing
                // the same stored exception on every call.
                initializationTask = null;
                throw;
            }
        }

        private static async Task InitializeAsync()
        {
            // Core initialization is skipped when it already happened, but the sign-in check below
            // still runs.
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                string profile = GetCommandLineValue("-ugsProfile");
                if (string.IsNullOrEmpty(profile))
                {
                    await UnityServices.InitializeAsync();
                }
                else
                {
                    await UnityServices.InitializeAsync(new InitializationOptions().SetProfile(profile));
                }
            }

            if (!AuthenticationService.Instance.IsSignedIn)
            {
                await SignInForThisDeviceAsync();
            }

            Debug.Log("[UGS] Services initialized and player authenticated.");
        }

        private static async Task SignInForThisDeviceAsync()
        {
            string profile = GetCommandLineValue("-ugsProfile");
            // The application identifier and profile are part of the hashed input, so one device
            // gets different credentials per app and per profile; a missing profile adds an empty
            // segment.
            string source = Application.identifier + "|" + SystemInfo.deviceUniqueIdentifier + "|" + profile;
            string hash;
            using (SHA256 sha = SHA256.Create())
            {
                // Lowercase hex of the 32-byte digest gives 64 characters.
                hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", String.Empty).ToLowerInvariant();
            }
            // The username uses hex characters 0 to 12 and the password the 26 characters from
            // index 13, so the two never share characters; the password is 30 characters including
            // the fixed prefix.
            string username = "device_" + hash.Substring(0, 13);
            string password = "Aa1!" + hash.Substring(13, 26);

            // A cached session token is resumed through anonymous sign-in; an invalid token is
            // swallowed so control falls through to the sign-up below.
            if (AuthenticationService.Instance.SessionTokenExists)
            {
                try
                {
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
                }
                catch (AuthenticationException exception) when (exception.ErrorCode == AuthenticationErrorCodes.InvalidSessionToken)
                {
                }
            }
            if (AuthenticationService.Instance.IsSignedIn)
            {
                // A resumed session without a username gets this device's credentials attached, so
                // the device can sign in with them after losing its session token.
                if (string.IsNullOrEmpty(AuthenticationService.Instance.PlayerInfo?.Username))
                {
                    bool linkedExistingAccount = false;
                    try
                    {
                        await AuthenticationService.Instance.AddUsernamePasswordAsync(username, password);
                    }
                    catch (RequestFailedException exception) when (DeviceAccountAlreadyExists(exception))
                    {
                        // The credentials already belong to another account, so the current
                        // session is abandoned below and that account is signed in instead.
                        linkedExistingAccount = true;
                    }
                    catch (RequestFailedException exception) when (DeviceAuthenticationProviderUnavailable(exception))
                    {
                        // Only warns; the session stays signed in without a username.
                        Debug.LogWarning("[UGS] Device-account linking unavailable. Enable Username & Password authentication before reinstalling the client.");
                    }

                    if (linkedExistingAccount)
                    {
                        AuthenticationService.Instance.SignOut();
                        try
                        {
                            await AuthenticationService.Instance.SignInWithUsernamePasswordAsync(username, password);
                        }
                        catch (Exception)
                        {
                            // If switching to the existing account fails, an anonymous sign-in is
                            // attempted and the original exception is still rethrown.
                            try
                            {
                                await AuthenticationService.Instance.SignInAnonymouslyAsync();
                            }
                            catch (Exception restoreException)
                            {
                                Debug.LogWarning("[UGS] Device session restore failed: " + restoreException.Message);
                            }

                            throw;
                        }
                    }
                }

                return;
            }

            // Reached only when no session could be resumed: signing up creates the device
            // account, and if it already exists the code signs into it; other failures propagate.
            try
            {
                await AuthenticationService.Instance.SignUpWithUsernamePasswordAsync(username, password);
            }
            catch (RequestFailedException exception) when (DeviceAuthenticationProviderUnavailable(exception))
            {
                throw new InvalidOperationException("Device-account recovery requires Username & Password authentication to be enabled in UGS.", exception);
            }
            catch (RequestFailedException exception) when (DeviceAccountAlreadyExists(exception))
            {
                await AuthenticationService.Instance.SignInWithUsernamePasswordAsync(username, password);
            }
        }
        public static async Task LinkCurrentPlayerWithUnityAsync()
        {
            await EnsureInitializedAsync();
            // Capturing the player id before linking lets the check below detect a link that
            // replaced the signed-in player instead of attaching to it.
            string initialPlayerId = AuthenticationService.Instance.PlayerId;
            string accessToken = await RequestUnityPlayerAccountTokenAsync();
            await AuthenticationService.Instance.LinkWithUnityAsync(accessToken);
            if (!string.Equals(initialPlayerId, AuthenticationService.Instance.PlayerId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Linking changed the authenticated player.");
            }
        }

        public static async Task SignInWithUnityPlayerAccountAsync()
        {
            await EnsureInitializedAsync();
            string accessToken = await RequestUnityPlayerAccountTokenAsync();
            // The false argument keeps cached credentials, so the anonymous sign-in in the catch
            // can resume the device session if the Unity sign-in fails.
            AuthenticationService.Instance.SignOut(false);
            try
            {
                await AuthenticationService.Instance.SignInWithUnityAsync(accessToken);
            }
            catch
            {
                try
                {
                    await AuthenticationService.Instance.SignInAnonymouslyAsync();
                }
                catch (Exception restoreException)
                {
                    Debug.LogWarning("[UGS] Device session restore failed: " + restoreException.Message);
                }

                throw;
            }
        }

        private static async Task<string> RequestUnityPlayerAccountTokenAsync()
        {
            IPlayerAccountService accounts = PlayerAccountService.Instance;
            // An existing Player Accounts sign-in is ended so a fresh token is requested.
            if (accounts.IsSignedIn)
            {
                accounts.SignOut();
            }

            var completion = new TaskCompletionSource<string>();
            // TrySetResult and TrySetException let only the first of the success or failure events
            // settle the task.
            Action onSignedIn = () =>
            {
                completion.TrySetResult(accounts.AccessToken);
            };
            Action<RequestFailedException> onSignInFailed = exception =>
            {
                completion.TrySetException(exception);
            };
            accounts.SignedIn += onSignedIn;
            accounts.SignInFailed += onSignInFailed;

            try
            {
                await accounts.StartSignInAsync();
                // If neither event fires within five minutes, a TimeoutException is thrown; a
                // sign-in failure surfaces when the completion task is awaited.
                if (await Task.WhenAny(completion.Task, Task.Delay(TimeSpan.FromMinutes(5))) != completion.Task)
                {
                    throw new TimeoutException("Unity Player Accounts sign-in timed out.");
                }

                return await completion.Task;
            }
            finally
            {
                // Handlers are removed on every exit path so later events on the shared service
                // don't reach this finished completion source.
                accounts.SignedIn -= onSignedIn;
                accounts.SignInFailed -= onSignInFailed;
            }
        }
        private static bool DeviceAuthenticationProviderUnavailable(RequestFailedException exception)
        {
            // The unavailable provider is detected by case-insensitive text in the message, not by
            // error code.
            return exception.Message.IndexOf("PERMISSION_DENIED", StringComparison.OrdinalIgnoreCase) >= 0
                || exception.Message.IndexOf("provider is not available", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        private static bool DeviceAccountAlreadyExists(RequestFailedException exception)
        {
            // Either the named already-linked code or the numeric code 58 counts as the device
            // account already existing.
            return exception.ErrorCode == AuthenticationErrorCodes.AccountAlreadyLinked
                || exception.ErrorCode == 58;
        }

        private static string GetCommandLineValue(string option)
        {
            string[] arguments = Environment.GetCommandLineArgs();
            // The loop stops one short of the end so a match always has a following value; an
            // option given as the last argument is ignored, the first match wins, and absence
            // returns an empty string rather than null.
            for (int index = 0; index < arguments.Length - 1; index++)
            {
                if (string.Equals(arguments[index], option, StringComparison.OrdinalIgnoreCase))
                {
                    return arguments[index + 1];
                }
            }

            return string.Empty;
        }
    }
}
