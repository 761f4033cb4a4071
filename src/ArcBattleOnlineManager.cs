/*
 * Runs a two-player online match over Unity Gaming Services sessions and Netcode for GameObjects
 * named messages. Private sessions, join codes, quick matchmaking and direct challenges each end
 * in ActivateSession and RegisterNetworkCallbacks, and Update then drives the rest each frame:
 * handler registration, ready retries, the start timeout, setup countdown, turn clock and polling.
 * The host executes client actions, pause requests and arena input, then broadcasts full snapshots
 * with a hash that the client recomputes. An integer generation is bumped on cancel and cleanup,
 * and async flows and message handlers compare their captured copy so stale results are dropped.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Unity.Services.Multiplayer;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;
using Unity.Netcode.Transports.UTP;

namespace ArchBattle
{
    /// <summary>
    /// Verwaltet UGS Multiplayer Sessions sowie NGO Host/Client.
    /// Der Host ist autoritativ. Der Client sendet Aktionen, erhält
    /// Resultate und Snapshots und aktualisiert die lokale Ansicht.
    /// </summary>
    public sealed partial class ArcBattleOnlineManager : MonoBehaviour
    {
        /// <summary>
        /// Named-message identifiers. Handlers are registered under these names in
        /// RegisterNetworkCallbacks and removed in UnregisterMessages, so both peers must use
        /// exactly the same strings for a message to arrive.
        /// </summary>
        private const string ActionMessage = "ArcBattle.Action.v1";
        private const string StateMessage = "ArcBattle.State.v1";
        private const string ReadyMessage = "ArcBattle.Ready.v1";
        private const string ReadyAckMessage = "ArcBattle.ReadyAck.v1";
        private const string SetupMessage = "ArcBattle.Setup.v1";
        private const string GuestSetupMessage = "ArcBattle.GuestSetup.v1";
        private const string PauseMessage = "ArcBattle.Pause.v1";
        private const string ArenaInputMessageName = "ArcBattle.ArenaInput.v1";
        private const string ArenaStateMessageName = "ArcBattle.ArenaState.v1";
        private const string ForfeitMessage = "ArcBattle.Forfeit.v1";
        /// <summary>
        /// Queue name passed to the matchmaker in StartQuickMatch.
        /// </summary>
        private const string QuickMatchQueue = "ArcBattle-QuickMatch";
        /// <summary>
        /// StartQuickMatch cancels the matchmaking call after this many seconds, and the resulting
        /// cancellation starts the bot fallback setup.
        /// </summary>
        private const float QuickMatchBotFallbackSeconds = 15f;
        /// <summary>
        /// Seconds the host gives both sides to pick officers and check in before
        /// UpdateQuickMatchSetupCountdown assigns random picks.
        /// </summary>
        private const int QuickMatchSetupCountdownSeconds = 30;
        /// <summary>
        /// Extra seconds the guest gets after the host was auto-assigned officers when the first
        /// countdown ran out.
        /// </summary>
        private const int QuickMatchGuestExtensionSeconds = 10;
        /// <summary>
        /// The turn deadline is set to TurnTimeLimitSeconds plus TurnCountdownDelaySeconds, which
        /// is 20 s. ShowTurnCountdown only turns true once 15 s or fewer remain, so the first 5 s
        /// of a turn show no countdown.
        /// </summary>
        private const int TurnTimeLimitSeconds = 15;
        private const int TurnCountdownDelaySeconds = 5;
        /// <summary>
        /// Length of the single agreed pause, which ActivateAgreedPause allows once per match.
        /// </summary>
        private const int AgreedPauseSeconds = 60;
        /// <summary>
        /// Interval at which UpdateMatchPresence reports a running quick match to the result
        /// backend.
        /// </summary>
        private const float MatchPresenceIntervalSeconds = 10f;
        /// <summary>
        /// Seconds after BeginMatchStartConnection within which both peers must exchange ready and
        /// ack, or Update calls FailMatchStart.
        /// </summary>
        private const float MatchStartTimeoutSeconds = 15f;
        /// <summary>
        /// Seconds OnClientDisconnected waits for the opponent to reconnect before the match is
        /// decided. It is public and also appears in the status texts.
        /// </summary>
        public const int TechnicalDisconnectGracePeriodSeconds = 60;
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes is the largest JSON payload SendJson accepts. The
        /// transport payload adds 1,024 bytes of headroom, which gives 2,098,176.
        /// </summary>
        private const int MaximumMessageBytes = 2 * 1024 * 1024;
        private const int MaximumTransportPayloadBytes = MaximumMessageBytes + 1024;

        public string Status { get; private set; } = string.Empty;
        public string JoinCode => session?.Code ?? string.Empty;
        /// <summary>
        /// Falls back to the identity captured by CaptureActiveMatchIdentity, so the id is still
        /// readable after the session reference has been cleared.
        /// </summary>
        public string MatchId => session?.Id ?? activeMatchId;
        public bool Busy { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClientOnly => session != null && !IsHost;
        /// <summary>
        /// True only between StartQuickMatch storing its cancellation source and a session being
        /// matched or the search ending.
        /// </summary>
        public bool IsSearchingQuickMatch => matchmakingCancellation != null && session == null;
        public bool ActionPending { get; private set; }
        /// <summary>
        /// The count includes the host's own client id, so a value of 2 on the host means that one
        /// remote client is connected.
        /// </summary>
        public int ConnectedPlayerCount => networkManager != null && networkManager.IsListening
            ? networkManager.ConnectedClientsIds.Count
            : 0;
        /// <summary>
        /// A bot fallback skips the two-player connection test. A quick match also needs exactly
        /// two officers on each side. Example: a host mask of 0b000011 and a guest mask of 0b100000
        /// give counts of 2 and 1, so the match cannot start.
        /// </summary>
        public bool CanStartMatch => !Busy && !cleanupInProgress && IsHost && !matchStarted &&
                                    (botFallbackSetup || ConnectedPlayerCount == 2) &&
                                    matchSetup.GuestCheckedIn &&
                                    (!quickMatchSession ||
                                     CountBits(matchSetup.HostOfficerMask) == 2 &&
                                     CountBits(matchSetup.GuestOfficerMask) == 2);
        public OnlineMatchSetupState MatchSetup => matchSetup;
        /// <summary>
        /// The host authors the setup itself, so only a client has to wait for the first
        /// SetupMessage.
        /// </summary>
        public bool SetupReceived => IsHost || setupReceived;
        public bool IsMatchStarted => matchStarted;
        public bool IsBotFallbackSetup => botFallbackSetup;
        public bool IsQuickMatchSetup => quickMatchSession;
        /// <summary>
        /// A quick-match host is locked once checked in. A private host can always edit, and
        /// SetHostMatchSetup then withdraws the guest check-in.
        /// </summary>
        public bool CanEditHostSetup => IsHost && (!quickMatchSession || !matchSetup.HostCheckedIn);
        public bool HasQuickMatchSetupCountdown =>
            quickMatchSession && !matchStarted && matchSetup.SetupDeadlineUnixMilliseconds > 0;
        /// <summary>
        /// Rounds up and clamps at zero. Example: a deadline 12,300 ms ahead gives 12.3 and shows
        /// 13, and a deadline already passed shows 0.
        /// </summary>
        public int QuickMatchSetupSecondsRemaining =>
            HasQuickMatchSetupCountdown
                ? Mathf.Max(0, Mathf.CeilToInt(
                    (matchSetup.SetupDeadlineUnixMilliseconds -
                     DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000f))
                : 0;
        /// <summary>
        /// The guest must pick as many officers as the host has picked. TrimMask enforces this on
        /// every guest selection.
        /// </summary>
        public int RequiredGuestOfficerCount => CountBits(matchSetup.HostOfficerMask);
        /// <summary>
        /// The Player value cast to int is 0 on the host's turn and 1 on the client's turn. Local
        /// input is also blocked while an action awaits the host's snapshot, during a pause, and
        /// while the opponent is away.
        /// </summary>
        public bool CanLocalAct(Player turn)
        {
            return !cleanupInProgress && !opponentDeparturePending &&
                   session != null && !ActionPending && !IsAgreedPauseActive &&
                   (int)turn == (IsHost ? 0 : 1);
        }
        public bool OpponentDeparturePending => opponentDeparturePending;
        /// <summary>
        /// Seconds left in the reconnect grace window, rounded up. The value is 0 when no departure
        /// is pending or when HandleOpponentForfeitAsync cleared the deadline.
        /// </summary>
        public int ReconnectSecondsRemaining =>
            opponentDeparturePending && disconnectGraceDeadlineUnixMilliseconds > 0
                ? Mathf.Max(0, Mathf.CeilToInt(
                    (disconnectGraceDeadlineUnixMilliseconds -
                     DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000f))
                : 0;
        /// <summary>
        /// A pause end of zero or any past time means no pause. The client copies the host's value
        /// from every snapshot.
        /// </summary>
        public bool IsAgreedPauseActive =>
            pauseEndsUnixMilliseconds > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public bool PauseUsed => pauseUsed;
        /// <summary>
        /// pauseOfferPlayer is 0 when there is no offer, 1 when the host offered and 2 when the
        /// guest offered.
        /// </summary>
        public bool HasPauseOffer => pauseOfferPlayer != 0;
        public bool LocalPlayerOfferedPause => pauseOfferPlayer == (IsHost ? 1 : 2);
        public int TurnSecondsRemaining
        {
            get
            {
                // Before EnsureTurnDeadline arms a deadline, this reports the full 20 s, so
                // ShowTurnCountdown stays false.
                if (turnDeadlineUnixMilliseconds > 0)
                {
                    return Mathf.Max(0, Mathf.CeilToInt(
                        (turnDeadlineUnixMilliseconds -
                         DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000f));
                }
                return TurnTimeLimitSeconds + TurnCountdownDelaySeconds;
            }
        }
        public bool ShowTurnCountdown => TurnSecondsRemaining <= TurnTimeLimitSeconds;

        public int PauseSecondsRemaining
        {
            get
            {
                if (IsAgreedPauseActive)
                {
                    return Mathf.Max(0, Mathf.CeilToInt(
                        (pauseEndsUnixMilliseconds -
                         DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000f));
                }
                return 0;
            }
        }

        /// <summary>
        /// Must run before any online flow. The -onlineFlow command-line value is read here and
        /// consumed once by Update.
        /// </summary>
        public void Initialize(ArchBattleGame owner, IArcBattleMatchResultBackend resultBackend)
        {
            game = owner;
            matchResultBackend = resultBackend;
            commandLineOnlineFlow = GetCommandLineValue("-onlineFlow");
        }

        /// <summary>
        /// Host flow for a private two-player relay session. The method is async void, so every
        /// failure is caught here and turned into Status and a reset instead of escaping.
        /// </summary>
        public async void CreatePrivateSession()
        {
            if (Busy || cleanupInProgress || session != null) return;
            if (!await EnsureGameplayAvailableAsync()) return;
            // The generation is captured after the availability check. A CancelQuickMatch or
            // cleanup during the awaits below changes it, which marks this attempt as superseded.
            int operationGeneration = onlineOperationGeneration;
            Busy = true;
            Status = Localization.T(
                "Online-Dienste werden initialisiert …",
                "Online services are initializing …");

            try
            {
                await EnsureServicesAsync();
                EnsureNetworkManager();

                var options = new SessionOptions
                {
                    MaxPlayers = 2,
                    IsPrivate = true
                }.WithRelayNetwork();
                ISession createdSession = await MultiplayerService.Instance.CreateSessionAsync(options);
                // When superseded or shutting down, the freshly created session is left at once so
                // it is not orphaned, and this manager's state is not touched.
                if (operationGeneration != onlineOperationGeneration || shuttingDown)
                {
                    await LeaveSupersededSessionAsync(createdSession);
                    return;
                }
                session = createdSession;
                IsHost = true;
                ActivateSession(operationGeneration);
                RegisterNetworkCallbacks();
                // The session may already hold the second player, in which case the PlayerJoined
                // event that would arm the start timeout has already passed.
                if (session.PlayerCount >= 2) BeginMatchStartConnection();

                Status = Localization.T(
                    "Session erstellt. Warte auf Gegner …",
                    "Session created. Waiting for opponent …");
                Debug.Log("[ONLINE] Host session created");
                Debug.Log("[ONLINE] Join code: " + session.Code);
            }
            catch (Exception exception)
            {
                // Errors from a superseded attempt are swallowed. The operation that bumped the
                // generation now owns Status and the session state.
                if (operationGeneration != onlineOperationGeneration || shuttingDown) return;
                Status = FriendlyError(Localization.T(
                    "Session konnte nicht erstellt werden",
                    "Could not create session"), exception);
                Debug.LogError("[ONLINE] " + Status + "\n" + exception);
                ResetSessionState();
            }
            finally
            {
                // Busy is released only by the current operation. A superseding operation has
                // already set Busy itself.
                if (operationGeneration == onlineOperationGeneration) Busy = false;
            }
        }

        public async void JoinPrivateSession(string joinCode)
        {
            if (Busy || cleanupInProgress || session != null) return;
            if (!await EnsureGameplayAvailableAsync()) return;
            int operationGeneration = onlineOperationGeneration;
            // Null becomes empty and the code is trimmed and upper-cased, so " ab12c " is sent as
            // "AB12C". An empty code returns before Busy is set.
            string normalized = (joinCode ?? string.Empty).Trim().ToUpperInvariant();
            if (normalized.Length == 0)
            {
                Status = Localization.T("Bitte einen Join-Code eingeben.", "Please enter a join code.");
                return;
            }

            Busy = true;
            Status = Localization.T("Verbindung wird hergestellt …", "Connecting …");
            try
            {
                await EnsureServicesAsync();
                EnsureNetworkManager();
                ISession joinedSession = await MultiplayerService.Instance.JoinSessionByCodeAsync(normalized);
                if (operationGeneration != onlineOperationGeneration || shuttingDown)
                {
                    await LeaveSupersededSessionAsync(joinedSession);
                    return;
                }
                session = joinedSession;
                IsHost = false;
                ActivateSession(operationGeneration);
                RegisterNetworkCallbacks();
                // The client arms the start timeout at once. ReceiveReadyAcknowledgement clears it
                // once the host answers the repeated ready message.
                BeginMatchStartConnection();
                Status = Localization.T("Verbunden. Warte auf den Host …", "Connected. Waiting for the host …");
                Debug.Log("[ONLINE] Client connected");
                Debug.Log("[ONLINE] Player assigned: P2");
            }
            catch (Exception exception)
            {
                if (operationGeneration != onlineOperationGeneration || shuttingDown) return;
                Status = FriendlyError(Localization.T(
                    "Verbindung fehlgeschlagen",
                    "Connection failed"), exception);
                Debug.LogError("[ONLINE] " + Status + "\n" + exception);
                ResetSessionState();
            }
            finally
            {
                if (operationGeneration == onlineOperationGeneration) Busy = false;
            }
        }

        public async void StartQuickMatch()
        {
            if (Busy || cleanupInProgress || session != null || matchmakingCancellation != null) return;
            if (!await EnsureGameplayAvailableAsync()) return;
            int operationGeneration = onlineOperationGeneration;
            // The source is stored in a field so that CancelQuickMatch, ApplyMaintenanceBlock and
            // cleanup can cancel the pending matchmake call.
            var cancellation = new CancellationTokenSource();
            matchmakingCancellation = cancellation;
            Busy = true;
            Status = Localization.T("Suche nach einem Gegner …", "Searching for an opponent …");
            Debug.Log("[MATCHMAKING] Search started");
            try
            {
                await EnsureServicesAsync();
                EnsureNetworkManager();
                // Nobody found within the fallback time cancels the search; a bot takes the seat.
                cancellation.CancelAfter(TimeSpan.FromSeconds(QuickMatchBotFallbackSeconds));
                ISession matchedSession = await MultiplayerService.Instance.MatchmakeSessionAsync(
                    new MatchmakerOptions { QueueName = QuickMatchQueue },
                    new SessionOptions { MaxPlayers = 2 }.WithRelayNetwork(),
                    cancellation.Token);
                if (operationGeneration != onlineOperationGeneration || shuttingDown)
                {
                    await LeaveSupersededSessionAsync(matchedSession);
                    return;
                }
                // A found match ends the search, so IsSearchingQuickMatch becomes false and
                // CancelQuickMatch no longer applies.
                matchmakingCancellation = null;
                session = matchedSession;
                // The matchmaker decides which peer hosts, so either role can come out of this
                // flow.
                IsHost = session.IsHost;
                quickMatchSession = true;
                ActivateSession(operationGeneration);
                RegisterNetworkCallbacks();
                BeginMatchStartConnection();
                // Only the host runs the setup countdown. The guest learns the deadline from the
                // SetupMessage that PublishMatchSetup sends.
                if (IsHost) StartQuickMatchSetupCountdown();
                Status = Localization.T("Gegner gefunden. Verbindung wird hergestellt …", "Opponent found. Connecting …");
                Debug.Log("[MATCHMAKING] Match found as " + (IsHost ? "host" : "guest"));
            }
            catch (OperationCanceledException) when (operationGeneration == onlineOperationGeneration && !shuttingDown)
            {
                matchmakingCancellation = null;
                Debug.Log("[MATCHMAKING] No opponent found; starting bot fallback");
                BeginBotFallbackSetup();
                // The game prepares the bot match asynchronously, so the generation is checked
                // again before Status is overwritten.
                await game.PrepareQuickMatchBotFallbackAsync();
                if (operationGeneration != onlineOperationGeneration || shuttingDown) return;
                Status = Localization.T(
                    "Kein Gegner gefunden. Konfiguriere das Bot-Match.",
                    "No opponent found. Configure the bot match.");
            }
            catch (Exception exception)
            {
                if (operationGeneration != onlineOperationGeneration || shuttingDown) return;
                matchmakingCancellation = null;
                Status = FriendlyError(Localization.T(
                    "Quick Match fehlgeschlagen",
                    "Quick match failed"), exception);
                Debug.LogError("[MATCHMAKING] " + Status + "\n" + exception);
                ResetSessionState();
            }
            finally
            {
                if (operationGeneration == onlineOperationGeneration) Busy = false;
            }
        }

        /// <summary>
        /// This only works while searching without a session. The generation is bumped before
        /// Cancel so the awaiting StartQuickMatch treats the cancellation as superseded, and Busy
        /// is cleared here because that method's finally will skip it.
        /// </summary>
        public void CancelQuickMatch()
        {
            if (matchmakingCancellation == null || session != null) return;
            CancellationTokenSource cancellation = matchmakingCancellation;
            matchmakingCancellation = null;
            onlineOperationGeneration++;
            Busy = false;
            Status = Localization.T("Suche abgebrochen.", "Search canceled.");
            cancellation.Cancel();
            Debug.Log("[MATCHMAKING] Search cancellation requested");
        }

        /// <summary>
        /// Has no effect once a match is running. Otherwise it stops a search or leaves a pre-match
        /// session, and then shows the maintenance message.
        /// </summary>
        public void ApplyMaintenanceBlock()
        {
            if (matchStarted) return;
            if (matchmakingCancellation != null) CancelQuickMatch();
            if (session != null) LeaveOnlineSession();
            Status = Localization.T(
                "Serverwartung aktiv. Matchmaking wurde beendet.",
                "Server maintenance is active. Matchmaking was stopped.");
        }

        /// <summary>
        /// A bot target takes the local bot path. For a player, a private relay session is created
        /// first so its join code can go into the backend challenge, and the session is kept only
        /// if the backend answers "Pending".
        /// </summary>
        public async void StartDirectChallenge(PlayerRankingEntry target)
        {
            if (target == null || Busy || cleanupInProgress || session != null) return;
            if (!await EnsureGameplayAvailableAsync()) return;
            if (target.IsBot)
            {
                StartDirectBotChallenge(target);
                return;
            }
            int generation = onlineOperationGeneration;
            Busy = true;
            Status = Localization.T(
                $"Fordere {target.PlayerName} heraus …",
                $"Challenging {target.PlayerName} …");
            // The session is tracked outside the try so the catch can leave it if a later step
            // throws before it is adopted.
            ISession createdSession = null;
            try
            {
                await EnsureServicesAsync();
                EnsureNetworkManager();
                createdSession = await MultiplayerService.Instance.CreateSessionAsync(
                    new SessionOptions
                    {
                        MaxPlayers = 2,
                        IsPrivate = true
                    }.WithRelayNetwork());
                if (generation != onlineOperationGeneration || shuttingDown)
                {
                    await LeaveSupersededSessionAsync(createdSession);
                    return;
                }
                // Direct challenges need the concrete backend type. Any other implementation makes
                // this throw, and the catch reports the failure.
                var backend = matchResultBackend as ArcBattleMatchResultBackend;
                if (backend == null) throw new InvalidOperationException(
                    "Direct challenge backend unavailable.");
                DirectChallengeResponse response = await backend.CreateDirectChallengeAsync(
                    target,
                    createdSession.Code,
                    game?.OnlineLocalPlayerDisplayName ?? string.Empty);
                // A missing response or any status other than "Pending" abandons the session.
                // "DailyLimitReached", "Offline" and "Unavailable" have their own texts, and every
                // other status gets the ranking-range text.
                if (!string.Equals(response?.Status, "Pending", StringComparison.Ordinal))
                {
                    await LeaveSupersededSessionAsync(createdSession);
                    createdSession = null;
                    Status = string.Equals(
                            response?.Status,
                            "DailyLimitReached",
                            StringComparison.Ordinal)
                        ? DailyDirectChallengeLimitMessage()
                        : string.Equals(response?.Status, "Offline", StringComparison.Ordinal)
                            ? Localization.T(
                                "Spieler ist nicht online. Quick Match bleibt verfügbar.",
                                "Player is not online. Quick Match remains available.")
                            : string.Equals(response?.Status, "Unavailable", StringComparison.Ordinal)
                                ? Localization.T(
                                    "Dieser Spieler kann derzeit nicht herausgefordert werden.",
                                    "This player cannot be challenged right now.")
                                : Localization.T(
                                    "Außerhalb von fünf Rangplätzen muss der Spieler PvP im Profil aktiviert haben.",
                                    "Outside five ranking positions, the player must have PvP enabled in their profile.");
                    game?.HandleDirectChallengeUnavailable(Status);
                    return;
                }
                session = createdSession;
                // Clearing the local reference after adopting the session keeps the catch from
                // leaving a session that is now owned by the manager.
                createdSession = null;
                IsHost = true;
                matchSetup.HostPlayerName = game?.OnlineLocalPlayerDisplayName ?? string.Empty;
                matchSetup.HostArmyColorsJson = game?.OnlineLocalArmyColorsJson ?? string.Empty;
                matchSetup.HostAllowsArenaCombat = game?.OnlineLocalAllowsArenaCombat ?? false;
                matchSetup.GuestAllowsArenaCombat = response.ArenaCombatAllowed;
                hostArenaCombatRequested = response.ArenaCombatAllowed;
                // Arena combat needs both the challenged player's permission from the response and
                // the local host's permission.
                matchSetup.ArenaCombat = response.ArenaCombatAllowed &&
                                          matchSetup.HostAllowsArenaCombat;
                // A non-empty id makes UpdateDirectChallenges poll this challenge until it is
                // declined, expires or hits the limit.
                outgoingDirectChallengeId = response.ChallengeId ?? string.Empty;
                ActivateSession(generation);
                RegisterNetworkCallbacks();
                Status = Localization.T(
                    $"Herausforderung an {target.PlayerName} gesendet …",
                    $"Challenge sent to {target.PlayerName} …") +
                    "\n" + RankedMatchesRemainingMessage(response.RankedMatchesRemainingToday);
                game?.OpenDirectChallengeWaitingRoom();
            }
            catch (Exception exception)
            {
                if (createdSession != null)
                {
                    await LeaveSupersededSessionAsync(createdSession);
                }
                if (generation != onlineOperationGeneration || shuttingDown) return;
                Status = FriendlyError(Localization.T(
                    "Herausforderung fehlgeschlagen",
                    "Challenge failed"), exception);
                Debug.LogWarning("[CHALLENGE] " + Status);
                ResetSessionState();
                game?.HandleDirectChallengeUnavailable(Status);
            }
            finally
            {
                if (generation == onlineOperationGeneration) Busy = false;
            }
        }

        /// <summary>
        /// Bot challenges use no network session. The backend creates the match record, and after a
        /// simulated response delay the bot fallback setup starts locally.
        /// </summary>
        private async void StartDirectBotChallenge(PlayerRankingEntry target)
        {
            int generation = onlineOperationGeneration;
            Busy = true;
            Status = Localization.T(
                $"Fordere {target.PlayerName} heraus …",
                $"Challenging {target.PlayerName} …");
            try
            {
                var backend = matchResultBackend as ArcBattleMatchResultBackend;
                if (backend == null) throw new InvalidOperationException(
                    "Direct challenge backend unavailable.");
                ArcBattleFallbackMatchResponse response =
                    await backend.CreateBotChallengeAsync(target.PlayerId);
                if (!string.Equals(response?.Status, "Created", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(response.MatchId))
                {
                    Status = string.Equals(
                        response?.Status,
                        "OutOfRange",
                        StringComparison.Ordinal)
                        ? Localization.T(
                            "Dieser Bot kann nur innerhalb von fünf Rangplätzen herausgefordert werden.",
                            "This bot can only be challenged within five ranking positions.")
                        : Localization.T(
                            "Dieser Bot kann derzeit nicht herausgefordert werden.",
                            "This bot cannot be challenged right now.");
                    game?.HandleDirectChallengeUnavailable(Status);
                    return;
                }

                Status = Localization.T(
                    $"Warte auf Antwort von {target.PlayerName} …",
                    $"Waiting for {target.PlayerName} to respond …");
                // UnityEngine.Random.Range with int arguments excludes the maximum, so the delay
                // is 5,000 to 10,000 ms.
                await Task.Delay(UnityEngine.Random.Range(5000, 10001));
                // A cancel or cleanup during the delay bumps the generation, and then the bot
                // setup is skipped.
                if (generation != onlineOperationGeneration || shuttingDown) return;
                BeginBotFallbackSetup();
                game?.PrepareDirectBotChallenge(response);
                Status = Localization.T(
                    $"{target.PlayerName} hat angenommen. Konfiguriere das Match.",
                    $"{target.PlayerName} accepted. Configure the match.");
                game?.OpenDirectChallengeWaitingRoom();
            }
            catch (Exception exception)
            {
                if (generation != onlineOperationGeneration || shuttingDown) return;
                Status = FriendlyError(Localization.T(
                    "Bot-Herausforderung fehlgeschlagen",
                    "Bot challenge failed"), exception);
                Debug.LogWarning("[CHALLENGE] " + Status);
                game?.HandleDirectChallengeUnavailable(Status);
            }
            finally
            {
                if (generation == onlineOperationGeneration) Busy = false;
            }
        }

        /// <summary>
        /// Only an accepted challenge that the backend confirms as "Accepted" joins, using the join
        /// code from the backend. A decline sends the answer and changes nothing locally.
        /// </summary>
        public async void RespondToDirectChallenge(
            DirectChallengeResponse challenge,
            bool accepted)
        {
            if (challenge == null) return;
            try
            {
                var backend = matchResultBackend as ArcBattleMatchResultBackend;
                DirectChallengeResponse status =
                    await backend.RespondToDirectChallengeAsync(challenge.ChallengeId, accepted);
                if (accepted && string.Equals(status?.Status, "Accepted", StringComparison.Ordinal))
                {
                    JoinPrivateSession(status.JoinCode);
                }
                else if (accepted && string.Equals(
                    status?.Status,
                    "DailyLimitReached",
                    StringComparison.Ordinal))
                {
                    Status = DailyDirectChallengeLimitMessage();
                    game?.HandleDirectChallengeUnavailable(Status);
                }
            }
            catch (Exception exception)
            {
                Status = FriendlyError(Localization.T(
                    "Antwort fehlgeschlagen",
                    "Response failed"), exception);
                Debug.LogWarning("[CHALLENGE] " + Status);
            }
        }

        /// <summary>
        /// When a match is running and not over, the opponent gets a forfeit notice and the backend
        /// gets a forfeit, at most once per session because of forfeitSubmissionStarted. Cleanup
        /// runs in every case and does not raise the game's disconnect handler.
        /// </summary>
        public async void LeaveOnlineSession()
        {
            if (matchStarted)
            {
                if (game?.OnlineModel?.GameOver != true && !forfeitSubmissionStarted)
                {
                    forfeitSubmissionStarted = true;
                    SendForfeitNotice();
                    await SubmitExplicitForfeitAsync();
                }
            }
            await CleanupOnlineAsync(null, false);
        }

        public void SetHostMatchSetup(
            bool randomMap,
            int mapSize,
            MapBiome biome,
            bool arenaCombat,
            int officerMask,
            string playerName,
            bool hostAllowsArenaCombat)
        {
            // Clients and a host that has already checked in are ignored, so a quick-match host's
            // setup is frozen after check-in.
            if (session != null && !IsHost) return;
            if (matchSetup.HostCheckedIn)
            {
                return;
            }
            // Only the six officer bits are kept. Example: 65 (0b1000001) becomes 1.
            officerMask &= 63;
            hostArenaCombatRequested = arenaCombat;
            // The requested arena flag is stored on its own so ReceiveGuestMatchSetup can
            // recompute the effective value when the guest's permission arrives later.
            bool effectiveArenaCombat = arenaCombat &&
                                        hostAllowsArenaCombat &&
                                        matchSetup.GuestAllowsArenaCombat;
            // The comparison uses the effective arena value and the masked officer mask, so a
            // request that cannot take effect does not count as a change.
            bool changed = matchSetup.RandomMap != randomMap ||
                           matchSetup.MapSize != mapSize ||
                           matchSetup.Biome != biome ||
                           matchSetup.ArenaCombat != effectiveArenaCombat ||
                           matchSetup.HostOfficerMask != officerMask;
            matchSetup.RandomMap = randomMap;
            matchSetup.MapSize = mapSize;
            matchSetup.Biome = biome;
            matchSetup.HostAllowsArenaCombat = hostAllowsArenaCombat;
            matchSetup.ArenaCombat = effectiveArenaCombat;
            matchSetup.HostOfficerMask = officerMask;
            matchSetup.HostPlayerName = playerName?.Trim() ?? string.Empty;
            matchSetup.HostArmyColorsJson = game?.OnlineLocalArmyColorsJson ?? string.Empty;
            ApplyArmyColorsToGame();

            // Any host change invalidates the guest check-in until the guest
            // sees the new options and explicitly confirms again.
            if (changed)
            {
                matchSetup.HostCheckedIn = false;
                // The bot re-picks officers to match the host's new count and checks in again at
                // once, so CanStartMatch can stay true.
                if (botFallbackSetup)
                {
                    SelectBotOfficers();
                    matchSetup.GuestCheckedIn = true;
                    if (!Busy)
                    {
                        Status = Localization.T(
                            "Bot eingecheckt. Match kann gestartet werden.",
                            "Bot checked in. The match can be started.");
                    }
                }
                else
                {
                    matchSetup.GuestCheckedIn = false;
                    // Shrinks the guest's selection to the host's new officer count. Example: the
                    // host drops from 3 to 2, and a guest mask of 0b010110 becomes 0b000110.
                    TrimGuestSelection();
                }
            }

            // Before message handlers exist there is no client to receive the setup.
            // ReceiveClientReady publishes it later.
            if (IsHost && messagesRegistered) PublishMatchSetup();
        }

        /// <summary>
        /// Kept until ResetSessionState and sent to the host with each guest setup message.
        /// </summary>
        public void SetAdminQuickMatchTestMap(string mapJson)
        {
            localAdminTestMapJson = mapJson ?? string.Empty;
        }

        public void SetGuestOfficerMask(int officerMask)
        {
            // Edits are allowed only on a client that has received the host's setup and has not
            // checked in yet.
            if (!IsClientOnly || !setupReceived || matchSetup.GuestCheckedIn) return;
            // Lowest-numbered bits win. Example: the host picked 2 officers and the guest passes
            // 44 (bits 2, 3 and 5), which is stored as 12 (bits 2 and 3).
            matchSetup.GuestOfficerMask = TrimMask(officerMask, RequiredGuestOfficerCount);
            SendGuestMatchSetup(false);
        }

        public void CheckInGuest()
        {
            if (!IsClientOnly || !setupReceived || matchSetup.GuestCheckedIn) return;
            if (quickMatchSession && CountBits(matchSetup.GuestOfficerMask) != 2)
            {
                Status = Localization.T(
                    "Bitte genau zwei Offiziere auswählen.",
                    "Please select exactly two officers.");
                return;
            }
            matchSetup.GuestCheckedIn = true;
            // The guest's own arena permission can only switch arena combat off locally. The host
            // recomputes the flag when the guest setup arrives.
            matchSetup.GuestAllowsArenaCombat = game?.OnlineLocalAllowsArenaCombat ?? false;
            matchSetup.ArenaCombat = matchSetup.ArenaCombat &&
                                     matchSetup.GuestAllowsArenaCombat;
            SendGuestMatchSetup(true);
            Status = Localization.T(
                "Check-in gesendet. Warte auf den Host …",
                "Checked in. Waiting for the host …");
        }

        /// <summary>
        /// Host check-in exists only in quick matches and needs exactly two officers. After it,
        /// CanEditHostSetup is false and SetHostMatchSetup ignores edits.
        /// </summary>
        public void CheckInHost()
        {
            if (!quickMatchSession || !IsHost || matchSetup.HostCheckedIn) return;
            if (CountBits(matchSetup.HostOfficerMask) != 2)
            {
                Status = Localization.T(
                    "Bitte genau zwei Offiziere auswählen.",
                    "Please select exactly two officers.");
                return;
            }
            matchSetup.HostCheckedIn = true;
            Status = Localization.T(
                "Bereit. Warte auf den Gast …",
                "Ready. Waiting for the guest …");
            PublishMatchSetup();
        }

        public async void StartHostMatch()
        {
            if (!CanStartMatch)
            {
                Status = Localization.T(
                    "Zum Start müssen zwei Spieler verbunden und der Gast eingecheckt sein.",
                    "Two players must be connected and the guest must be checked in.");
                return;
            }
            if (!await EnsureGameplayAvailableAsync()) return;
            // Starting implies host check-in. This also stops UpdateQuickMatchSetupCountdown's
            // last branch from treating the host as unchecked.
            matchSetup.HostCheckedIn = true;
            // A bot match never goes over the network. The game runs it locally, and no snapshot
            // is published.
            if (botFallbackSetup)
            {
                matchStarted = true;
                Status = Localization.T("Bot-Match wird gestartet …", "Starting bot match …");
                game.StartQuickMatchBotFallback();
                return;
            }
            // A start is already queued for the moment the client's ready message arrives.
            if (hostStartRequested) return;

            // Without the client's ready message the snapshot could be sent before the client's
            // handlers exist. ReceiveClientReady calls StartHostMatch again.
            if (!clientReady)
            {
                hostStartRequested = true;
                Status = Localization.T("Gegner wird synchronisiert …", "Synchronizing opponent …");
                return;
            }

            // matchStarted must be true before PublishState so EnsureTurnDeadline arms the first
            // turn clock. The initial snapshot also lets the client set its own matchStarted.
            matchStarted = true;
            CaptureActiveMatchIdentity();
            game.StartOnlineHostMatch();
            EnsureMatchStartConfirmedAsync();
            Status = Localization.T("Match gestartet.", "Match started.");
            PublishState(null, true);
        }

        /// <summary>
        /// Once the bot match has been handed to the game, the online state is reset so a new
        /// search or session can begin.
        /// </summary>
        public void CompleteBotFallbackSetup()
        {
            if (!botFallbackSetup) return;
            ResetSessionState();
        }

        /// <summary>
        /// Turns the manager into a local host with a prefilled, checked-in bot guest. The setup
        /// countdown still runs so that UpdateQuickMatchSetupCountdown can auto-start.
        /// </summary>
        private void BeginBotFallbackSetup()
        {
            botFallbackSetup = true;
            quickMatchSession = true;
            IsHost = true;
            setupReceived = true;
            StartQuickMatchSetupCountdown();
            SelectBotOfficers();
            matchSetup.GuestCheckedIn = true;
            matchSetup.HostAllowsArenaCombat =
                game?.OnlineLocalAllowsArenaCombat ?? false;
            // The bot always permits arena combat, so the host's own permission alone decides it.
            matchSetup.GuestAllowsArenaCombat = true;
            hostArenaCombatRequested = matchSetup.HostAllowsArenaCombat;
            matchSetup.ArenaCombat = matchSetup.HostAllowsArenaCombat;
            matchSetup.HostArmyColorsJson = game?.OnlineLocalArmyColorsJson ?? string.Empty;
            matchSetup.GuestArmyColorsJson = string.Empty;
            ApplyArmyColorsToGame();
            Status = Localization.T(
                "Bot wird für das Match vorbereitet …",
                "Preparing bot for the match …");
        }

        /// <summary>
        /// Gives the bot as many officers as the host has. No host officers means no bot officers.
        /// </summary>
        private void SelectBotOfficers()
        {
            int selections = CountBits(matchSetup.HostOfficerMask);
            if (selections <= 0)
            {
                matchSetup.GuestOfficerMask = 0;
                return;
            }

            // Bit 0 is excluded when the previous bot mask used it, unless the host picked all six
            // officers, because then every bit is needed.
            int excluded = (lastBotOfficerMask & 1) != 0 && selections < 6
                ? 1
                : 0;
            int mask = RandomOfficerMask(selections, excluded);
            // Up to 16 further draws try to avoid repeating the previous mask. If every draw
            // repeats it, the first draw is kept.
            for (int attempt = 0; attempt < 16; attempt++)
            {
                int candidate = RandomOfficerMask(selections, excluded);
                if (candidate != lastBotOfficerMask)
                {
                    mask = candidate;
                    break;
                }
            }
            matchSetup.GuestOfficerMask = mask;
            lastBotOfficerMask = mask;
        }

        /// <summary>
        /// Winner 1 is the session host and winner 2 is the other player. The result is refused
        /// before the match starts, for any other winner number, when ids are missing, or when both
        /// ids are equal.
        /// </summary>
        public bool TryCreateMatchResult(
            int winnerPlayerNumber,
            out ArcBattleMatchResult result)
        {
            result = null;
            if (!matchStarted || (winnerPlayerNumber != 1 && winnerPlayerNumber != 2))
            {
                return false;
            }

            CaptureActiveMatchIdentity();
            if (string.IsNullOrWhiteSpace(activeMatchId) ||
                string.IsNullOrWhiteSpace(activePlayer1Id) ||
                string.IsNullOrWhiteSpace(activePlayer2Id) ||
                activePlayer1Id == activePlayer2Id)
            {
                return false;
            }

            string winnerId = winnerPlayerNumber == 1
                ? activePlayer1Id
                : activePlayer2Id;
            string loserId = winnerPlayerNumber == 1
                ? activePlayer2Id
                : activePlayer1Id;
            result = new ArcBattleMatchResult
            {
                MatchId = activeMatchId,
                Player1Id = activePlayer1Id,
                Player2Id = activePlayer2Id,
                WinnerPlayerId = winnerId,
                LoserPlayerId = loserId,
                CompletedAtUtc = DateTime.UtcNow.ToString("O")
            };
            return true;
        }

        /// <summary>
        /// Player 1 is the session host id, and player 2 is the first listed player with a
        /// different id. Without a session the previously captured values are kept, because
        /// ResetSessionState does not clear them.
        /// </summary>
        private void CaptureActiveMatchIdentity()
        {
            if (session == null) return;
            activeMatchId = session.Id;
            activePlayer1Id = session.Host;
            activePlayer2Id = string.Empty;
            foreach (IReadOnlyPlayer player in session.Players)
            {
                if (player != null &&
                    !string.Equals(
                        player.Id,
                        activePlayer1Id,
                        StringComparison.Ordinal))
                {
                    activePlayer2Id = player.Id;
                    break;
                }
            }
        }

        /// <summary>
        /// Memoises the confirmation, so the backend is told at most once per session and later
        /// callers await the same task. ResetSessionState clears the task for the next session.
        /// </summary>
        private Task EnsureMatchStartConfirmedAsync()
        {
            return matchStartConfirmationTask ??
                   (matchStartConfirmationTask = ConfirmMatchStartedAsync());
        }

        /// <summary>
        /// Up to three attempts with 500 ms between failures. Any returned response, whatever its
        /// status, ends the loop.
        /// </summary>
        private async Task ConfirmMatchStartedAsync()
        {
            CaptureActiveMatchIdentity();
            if (string.IsNullOrWhiteSpace(activeMatchId) ||
                string.IsNullOrWhiteSpace(activePlayer1Id) ||
                string.IsNullOrWhiteSpace(activePlayer2Id) ||
                matchResultBackend == null) return;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    ArcBattleMatchStartedResponse response =
                        await matchResultBackend.ConfirmMatchStartedAsync(
                            activeMatchId,
                            activePlayer1Id,
                            activePlayer2Id);
                    Debug.Log("[RANKING] Match start " + activeMatchId +
                              ": " + (response?.Status ?? "No response") +
                              ", confirmed=" + (response?.MatchStarted ?? false));
                    break;
                }
                catch (Exception exception)
                {
                    if (attempt >= 2)
                    {
                        Debug.LogWarning("[RANKING] Match start confirmation failed: " +
                                         exception.Message);
                        break;
                    }
                    await Task.Delay(500);
                }
            }
        }

        /// <summary>
        /// Waits for the start confirmation first, so the backend knows the match before it
        /// receives the forfeit.
        /// </summary>
        private async Task SubmitExplicitForfeitAsync()
        {
            CaptureActiveMatchIdentity();
            if (string.IsNullOrWhiteSpace(activeMatchId) ||
                string.IsNullOrWhiteSpace(activePlayer1Id) ||
                string.IsNullOrWhiteSpace(activePlayer2Id) ||
                matchResultBackend == null)
            {
                return;
            }
            await EnsureMatchStartConfirmedAsync();
            // Up to three attempts. Only a "Rejected" status or an exception is retried, with 1 s
            // between attempts, and any other status ends the loop.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    ArcBattleMatchResultResponse response =
                        await matchResultBackend.SubmitForfeitAsync(
                            activeMatchId,
                            activePlayer1Id,
                            activePlayer2Id);
                    Debug.Log("[RANKING] Forfeit " + activeMatchId +
                              ": " + (response?.Status ?? "No response"));
                    if (!string.Equals(response?.Status, "Rejected", StringComparison.OrdinalIgnoreCase) ||
                        attempt >= 2)
                    {
                        break;
                    }
                }
                catch (Exception exception)
                {
                    if (attempt >= 2)
                    {
                        Debug.LogWarning("[RANKING] Forfeit submission failed: " +
                                         exception.Message);
                        break;
                    }
                }
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// Only one action may be in flight. Its sequence, unit and type are recorded so
        /// ReceiveState can match the host's result and play the move confirmation.
        /// </summary>
        public MatchActionResult SubmitAction(MatchAction action)
        {
            if (action == null) return MatchActionResult.Rejected("Action is missing.");
            if (cleanupInProgress || session == null || networkManager == null || !networkManager.IsListening)
            {
                return MatchActionResult.Rejected("The online connection is unavailable.");
            }
            if (ActionPending) return MatchActionResult.Rejected("An online action is already pending.");

            ActionPending = true;
            pendingActionSequence = action.ActionSequence;
            pendingActionUnitId = action.UnitId;
            pendingActionType = action.Type;
            Status = Localization.T("Aktion wird ausgeführt …", "Performing action …");
            try
            {
                // The action goes to the host's server client id. The real outcome comes back
                // later in a state message, not as this method's return value.
                SendJson(ActionMessage, NetworkManager.ServerClientId, JsonUtility.ToJson(action));
            }
            catch (Exception exception)
            {
                ActionPending = false;
                ClearPendingAction();
                Debug.LogWarning("[ONLINE][DISCONNECT] Action send failed: " + exception.Message);
                // A failed send tears the session down and tells the game about the disconnect.
                // The cleanup is started without being awaited.
                CleanupOnlineAsync(ClientDisconnectMessage(), true);
                return MatchActionResult.Rejected("The online connection was interrupted.");
            }

            Debug.Log("[ONLINE ACTION]\nSequence: " + action.ActionSequence +
                      "\nUnitId: " + action.UnitId +
                      "\nType: " + action.Type);
            return MatchActionResult.WaitingForHost();
        }

        public void PublishAuthoritativeResult(MatchActionResult result)
        {
            PublishState(result, false);
        }

        /// <summary>
        /// The initialization task is shared by all callers. If it fails it is dropped and
        /// rethrown, so the next call starts a new attempt.
        /// </summary>
        private async Task EnsureServicesAsync()
        {
            if (initializationTask == null) initializationTask = ArcBattleUgsServices.EnsureInitializedAsync();
            try
            {
                await initializationTask;
            }
            catch
            {
                initializationTask = null;
                throw;
            }
        }

        /// <summary>
        /// A second call during a running check returns false instead of waiting. Without a game
        /// the check passes.
        /// </summary>
        private async Task<bool> EnsureGameplayAvailableAsync()
        {
            if (gameplayCheckInFlight) return false;
            gameplayCheckInFlight = true;
            try
            {
                // Short-circuit: when game is null the check is true and the member reads below
                // are never reached.
                bool available = game == null || await game.EnsureGameplayAvailableAsync();
                if (available) return true;
                Status = game.GameplayBlockedByMaintenance
                    ? Localization.T(
                        "Serverwartung aktiv. Gameplay ist vorübergehend nicht verfügbar.",
                        "Server maintenance is active. Gameplay is temporarily unavailable.")
                    : Localization.T(
                        "Serverstatus konnte nicht geprüft werden. Bitte erneut versuchen.",
                        "Server status could not be checked. Please try again.");
                return false;
            }
            finally
            {
                gameplayCheckInFlight = false;
            }
        }

        /// <summary>
        /// Returns the argument after the first case-insensitive match. Example: "-onlineFlow
        /// quick" gives "quick". A trailing option with no value gives an empty string.
        /// </summary>
        private static string GetCommandLineValue(string option)
        {
            string[] arguments = Environment.GetCommandLineArgs();
            for (int index = 0; index < arguments.Length - 1; index++)
            {
                if (string.Equals(
                    arguments[index],
                    option,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return arguments[index + 1];
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reuses an existing NetworkManager singleton. The payload size can only be raised while
        /// the transport is not listening.
        /// </summary>
        private void EnsureNetworkManager()
        {
            if (NetworkManager.Singleton != null)
            {
                networkManager = NetworkManager.Singleton;
                if (!networkManager.IsListening &&
                    networkManager.NetworkConfig.NetworkTransport is UnityTransport existingTransport)
                {
                    existingTransport.MaxPayloadSize = MaximumTransportPayloadBytes;
                }
                return;
            }

            // The object is built inactive so the transport and NetworkManager are configured
            // before their Awake runs on activation. It survives scene loads.
            var networkObject = new GameObject("ArcBattle Online Network");
            networkObject.SetActive(false);
            DontDestroyOnLoad(networkObject);
            var transport = networkObject.AddComponent<UnityTransport>();
            transport.MaxPayloadSize = MaximumTransportPayloadBytes;
            networkManager = networkObject.AddComponent<NetworkManager>();
            // Scene sync is off and there is no player prefab, so all match state travels in the
            // named JSON messages.
            networkManager.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport,
                EnableSceneManagement = false,
                PlayerPrefab = null
            };
            networkObject.SetActive(true);
        }

        /// <summary>
        /// Needs a live session whose generation is still current. NGO callbacks are removed and
        /// then added again, so repeated calls never double-subscribe.
        /// </summary>
        private void RegisterNetworkCallbacks()
        {
            if (networkManager == null) return;
            if (session == null || activeSessionGeneration < 0 ||
                activeSessionGeneration != onlineOperationGeneration)
            {
                Debug.Log("[ONLINE] Skip callback registration: no active session.");
                return;
            }
            networkManager.OnClientConnectedCallback -= OnClientConnected;
            networkManager.OnClientDisconnectCallback -= OnClientDisconnected;
            networkManager.OnClientConnectedCallback += OnClientConnected;
            networkManager.OnClientDisconnectCallback += OnClientDisconnected;
            Debug.Log($"[ONLINE] Register NGO callbacks Gen={activeSessionGeneration}.");
            // Named-message handlers need a listening NetworkManager. Until then, Update calls
            // this method again every frame.
            if (!networkManager.IsListening) return;

            // Handlers captured by an older session's generation are replaced. Handlers of the
            // current generation are kept.
            if (messagesRegistered && messageHandlerGeneration != activeSessionGeneration)
            {
                UnregisterMessages();
            }
            if (messagesRegistered) return;

            // Every handler compares this captured generation with onlineOperationGeneration and
            // ignores messages once cleanup or a new session has bumped it.
            int callbackGeneration = activeSessionGeneration;
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(
                ActionMessage,
                (senderClientId, reader) => ReceiveAction(callbackGeneration, senderClientId, reader));
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(
                StateMessage,
                (senderClientId, reader) => ReceiveState(callbackGeneration, senderClientId, reader));
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(
                ReadyMessage,
                (senderClientId, reader) => ReceiveClientReady(callbackGeneration, senderClientId, reader));
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(
                ReadyAckMessage,
                (senderClientId, reader) => ReceiveReadyAcknowledgement(callbackGeneration, senderClientId, reader));
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(
                SetupMessage,
                (senderClientId, reader) => ReceiveMatchSetup(callbackGeneration, senderClientId, reader));
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(
                GuestSetupMessage,
                (senderClientId, reader) => ReceiveGuestMatchSetup(callbackGeneration, senderClientId, reader));
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(
                PauseMessage,
                (senderClientId, reader) => ReceivePauseControl(callbackGeneration, senderClientId, reader));
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(
                ArenaInputMessageName,
                (senderClientId, reader) => ReceiveArenaInput(callbackGeneration, senderClientId, reader));
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(
                ArenaStateMessageName,
                (senderClientId, reader) => ReceiveArenaState(callbackGeneration, senderClientId, reader));
            networkManager.CustomMessagingManager.RegisterNamedMessageHandler(
                ForfeitMessage,
                (senderClientId, reader) => ReceiveForfeit(callbackGeneration, senderClientId, reader));
            messagesRegistered = true;
            messageHandlerGeneration = callbackGeneration;
            Debug.Log($"[ONLINE] Register message handlers Gen={callbackGeneration}.");
            // On a client, the first ready message is sent right after its handlers exist, so the
            // host's acknowledgement can be received.
            TrySendClientReady();
        }

        private void Update()
        {
            // The command-line flow is cleared before it is dispatched, so it runs only on the
            // first frame. "private-host" also asks for an automatic start once CanStartMatch
            // holds.
            if (!string.IsNullOrEmpty(commandLineOnlineFlow))
            {
                string flow = commandLineOnlineFlow;
                commandLineOnlineFlow = string.Empty;
                Debug.Log("[ONLINE TEST] Starting command-line flow: " + flow);
                if (string.Equals(flow, "quick", StringComparison.OrdinalIgnoreCase))
                    StartQuickMatch();
                else if (string.Equals(flow, "private-host", StringComparison.OrdinalIgnoreCase))
                {
                    commandLineAutoStart = true;
                    CreatePrivateSession();
                }
                else if (string.Equals(flow, "private-client", StringComparison.OrdinalIgnoreCase))
                    JoinPrivateSession(GetCommandLineValue("-onlineJoinCode"));
            }

            // Catches the moment NGO begins listening after the session starts its relay network,
            // since only then can the handlers be registered.
            if (!cleanupInProgress && session != null && !messagesRegistered &&
                networkManager != null && networkManager.IsListening) RegisterNetworkCallbacks();
            // The client resends ready every 0.5 s until the host acknowledges it.
            if (!cleanupInProgress && session != null && messagesRegistered) TrySendClientReady();
            if (matchStartConnecting && Time.unscaledTime >= matchStartDeadline)
            {
                FailMatchStart("Match start connection timed out.");
            }
            UpdateQuickMatchSetupCountdown();
            UpdateTurnClock();
            UpdateMatchPresence();
            UpdateDirectChallenges();

            if (commandLineAutoStart && CanStartMatch)
            {
                commandLineAutoStart = false;
                StartHostMatch();
            }
        }

        /// <summary>
        /// Polls every 5 s, and never while busy, in a running match, in a bot setup or during a
        /// search. A host with an outgoing challenge polls its answer, and an idle player without a
        /// session checks for incoming challenges.
        /// </summary>
        private void UpdateDirectChallenges()
        {
            if (Busy || directChallengePollInFlight ||
                Time.unscaledTime < nextDirectChallengePollAt || matchStarted ||
                botFallbackSetup || matchmakingCancellation != null) return;
            bool waitingForResponse = session != null &&
                                      IsHost &&
                                      !string.IsNullOrEmpty(outgoingDirectChallengeId);
            if (!waitingForResponse && (session != null ||
                                        game?.CanReceiveDirectChallenge != true)) return;
            nextDirectChallengePollAt = Time.unscaledTime + 5f;
            // The poll is not awaited. directChallengePollInFlight blocks overlapping polls.
            PollDirectChallengesAsync(waitingForResponse);
        }

        private async Task PollDirectChallengesAsync(bool waitingForResponse)
        {
            directChallengePollInFlight = true;
            try
            {
                if (!(matchResultBackend is ArcBattleMatchResultBackend backend)) return;
                if (waitingForResponse)
                {
                    DirectChallengeResponse response =
                        await backend.GetDirectChallengeAsync(outgoingDirectChallengeId);
                    // Only these three statuses end the wait, and any other status keeps the
                    // session open for the next poll. The id is cleared before cleanup so the next
                    // Update does not poll it again.
                    if (string.Equals(response?.Status, "Declined", StringComparison.Ordinal) ||
                        string.Equals(response?.Status, "DailyLimitReached", StringComparison.Ordinal) ||
                        string.Equals(response?.Status, "Expired", StringComparison.Ordinal))
                    {
                        Status = string.Equals(
                            response.Status,
                            "DailyLimitReached",
                            StringComparison.Ordinal)
                            ? DailyDirectChallengeLimitMessage()
                            : string.Equals(
                                response.Status,
                                "Declined",
                                StringComparison.Ordinal)
                                ? Localization.T(
                                    "Herausforderung abgelehnt.",
                                    "Challenge declined.")
                                : Localization.T(
                                    "Herausforderung abgelaufen.",
                                    "Challenge expired.");
                        outgoingDirectChallengeId = string.Empty;
                        await CleanupOnlineAsync(Status, false);
                        game?.HandleDirectChallengeUnavailable(Status);
                    }
                    return;
                }
                // Presence is reported before each incoming check. Only a "Pending" incoming
                // challenge reaches the game.
                await backend.ReportDirectChallengePresenceAsync();
                DirectChallengeResponse incoming =
                    await backend.GetIncomingDirectChallengeAsync();
                if (string.Equals(incoming?.Status, "Pending", StringComparison.Ordinal))
                {
                    game?.HandleIncomingDirectChallenge(incoming);
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[CHALLENGE] Presence/poll failed: " + exception.Message);
            }
            finally
            {
                directChallengePollInFlight = false;
            }
        }

        /// <summary>
        /// Restarts the setup window: neither check-in extension is active and the deadline is now
        /// plus 30,000 ms. Host check-in is cleared, guest check-in is not.
        /// </summary>
        private void StartQuickMatchSetupCountdown()
        {
            matchSetup.HostCheckedIn = false;
            matchSetup.GuestSelectionExtension = false;
            matchSetup.SetupDeadlineUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                                                       QuickMatchSetupCountdownSeconds * 1000L;
        }

        private void UpdateQuickMatchSetupCountdown()
        {
            // Runs on the host only, once per expiry. Setting the deadline to 0 ends the
            // countdown, and a guest reads 0 together with a checked-in guest as an automatic
            // revision.
            if (quickMatchSession && IsHost && !matchStarted &&
                matchSetup.SetupDeadlineUnixMilliseconds > 0 &&
                QuickMatchSetupSecondsRemaining <= 0)
            {
                // The guest's 10-second extension ran out, so the guest is given two random
                // officers and the match auto-starts.
                if (matchSetup.GuestSelectionExtension)
                {
                    matchSetup.GuestOfficerMask = RandomOfficerMask(2);
                    matchSetup.GuestCheckedIn = true;
                    matchSetup.GuestSelectionExtension = false;
                    matchSetup.SetupDeadlineUnixMilliseconds = 0;
                    quickMatchAutoStartRequested = true;
                    Status = Localization.T(
                        "Zeit abgelaufen: Dem Gast wurden zwei Offiziere zugelost.",
                        "Time expired: the guest was assigned two officers.");
                }
                else if (botFallbackSetup ||
                         (matchSetup.HostCheckedIn && !matchSetup.GuestCheckedIn))
                {
                    if (CountBits(matchSetup.HostOfficerMask) != 2)
                    {
                        matchSetup.HostOfficerMask = RandomOfficerMask(2);
                    }
                    if (botFallbackSetup) SelectBotOfficers();
                    else matchSetup.GuestOfficerMask = RandomOfficerMask(2);
                    matchSetup.GuestCheckedIn = true;
                    matchSetup.SetupDeadlineUnixMilliseconds = 0;
                    quickMatchAutoStartRequested = true;
                    Status = Localization.T(
                        "Zeit abgelaufen: Dem Gast wurden zwei Offiziere zugelost.",
                        "Time expired: the guest was assigned two officers.");
                }
                else
                {
                    matchSetup.HostOfficerMask = RandomOfficerMask(2);
                    matchSetup.HostCheckedIn = true;
                    matchSetup.GuestOfficerMask = 0;
                    matchSetup.GuestCheckedIn = false;
                    matchSetup.GuestSelectionExtension = true;
                    matchSetup.SetupDeadlineUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                                                               QuickMatchGuestExtensionSeconds * 1000L;
                    Status = Localization.T(
                        "Dem Host wurden zwei Offiziere zugelost. Der Gast hat noch 10 Sekunden.",
                        "The host was assigned two officers. The guest has 10 more seconds.");
                }
                PublishMatchSetup();
            }

            // The auto-start request stays set until CanStartMatch holds, for example until the
            // client's connection counts as 2.
            if (quickMatchAutoStartRequested && CanStartMatch)
            {
                quickMatchAutoStartRequested = false;
                StartHostMatch();
            }
        }

        /// <summary>
        /// Draws officers without replacement from the six bits minus the excluded ones, and clamps
        /// the request to what is available. Example: excluded 1 leaves five bits, and a draw of 2
        /// skips bit 0 and picks the third free bit, bit 3 (value 8).
        /// </summary>
        private int RandomOfficerMask(int requestedSelections, int excludedMask = 0)
        {
            int available = 0x3F & ~excludedMask;
            int availableCount = CountBits(available);
            int count = Math.Min(Math.Max(0, requestedSelections), availableCount);
            int result = 0;
            for (int selection = 0; selection < count; selection++)
            {
                int options = availableCount - selection;
                int selected = quickMatchOfficerRandom.Next(options);
                for (int bit = 0; bit < 6; bit++)
                {
                    int officer = 1 << bit;
                    if ((available & officer) == 0) continue;
                    if (selected-- == 0)
                    {
                        result |= officer;
                        available &= ~officer;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// A reconnect cancels the pending grace wait. The turn clock is cleared so the host's
        /// UpdateTurnClock arms a fresh deadline and republishes.
        /// </summary>
        private void OnClientConnected(ulong clientId)
        {
            disconnectGraceCancellation?.Cancel();
            opponentDeparturePending = false;
            disconnectGraceDeadlineUnixMilliseconds = 0;
            turnDeadlineUnixMilliseconds = 0;
            turnClockRunning = false;
            if (quickMatchSession && matchStarted)
            {
                Status = Localization.T(
                    "Gegenseite wieder verbunden.",
                    "Opponent reconnected.");
                game?.HandleOnlineConnectionNotice(Status);
            }
            // The connect callback can be the first moment NGO is listening, so message handlers
            // may only be registered now.
            RegisterNetworkCallbacks();
            if (IsHost && clientId != NetworkManager.ServerClientId)
            {
                Status = Localization.T(
                    "Gegner verbunden. Match kann gestartet werden.",
                    "Opponent connected. Match can be started.");
                Debug.Log("[ONLINE] Client connected");
                Debug.Log("[ONLINE] Player assigned: P2");
            }
        }

        /// <summary>
        /// Records which generation owns the session. Each subscription here is removed in
        /// DeactivateSession.
        /// </summary>
        private void ActivateSession(int operationGeneration)
        {
            activeSessionGeneration = operationGeneration;
            session.PlayerJoined += OnSessionPlayerJoined;
            session.PlayerLeaving += OnSessionPlayerLeaving;
            session.RemovedFromSession += OnRemovedFromSession;
            session.Deleted += OnSessionDeleted;
            session.StateChanged += OnSessionStateChanged;
            session.Network.StartFailed += OnNetworkStartFailed;
        }

        /// <summary>
        /// Starts the unscaled 15 s window in which the ready handshake must complete. Update
        /// checks the deadline each frame.
        /// </summary>
        private void BeginMatchStartConnection()
        {
            if (cleanupInProgress || matchStarted || session == null ||
                activeSessionGeneration != onlineOperationGeneration) return;
            matchStartConnecting = true;
            matchStartDeadline = Time.unscaledTime + MatchStartTimeoutSeconds;
            Debug.Log($"[ONLINE] Match start connection timeout armed ({MatchStartTimeoutSeconds:F0}s).");
        }

        /// <summary>
        /// Called when the host gets a ready message or the client gets the acknowledgement. After
        /// that, session events no longer fail the start.
        /// </summary>
        private void CompleteMatchStartConnection()
        {
            if (!matchStartConnecting) return;
            matchStartConnecting = false;
            Debug.Log("[ONLINE] Both players confirmed over Netcode; match start timeout cleared.");
        }

        private void OnSessionPlayerJoined(string _)
        {
            // The host arms the start timeout when the second player enters the session.
            if (IsHost && session?.PlayerCount >= 2) BeginMatchStartConnection();
        }

        private void OnSessionPlayerLeaving(string _)
        {
            // This handler and the four below do nothing unless the start timeout is armed. During
            // that window any departure, removal, deletion or network start failure aborts the
            // match start.
            if (matchStartConnecting) FailMatchStart("Player left session during match start.");
        }

        private void OnRemovedFromSession()
        {
            if (matchStartConnecting) FailMatchStart("Local player was removed during match start.");
        }

        private void OnSessionDeleted()
        {
            if (matchStartConnecting) FailMatchStart("Session was deleted during match start.");
        }

        private void OnNetworkStartFailed(SessionError _)
        {
            if (matchStartConnecting) FailMatchStart("Relay/Netcode start failed.");
        }

        private void OnSessionStateChanged(SessionState state)
        {
            if (!matchStartConnecting) return;
            if (state == SessionState.Disconnected || state == SessionState.Deleted)
            {
                FailMatchStart($"Session became {state} during match start.");
            }
        }

        /// <summary>
        /// Ignored for a stale generation or during cleanup. The flag is cleared first, so a burst
        /// of session events only triggers one cleanup.
        /// </summary>
        private void FailMatchStart(string reason)
        {
            if (!matchStartConnecting || cleanupInProgress ||
                activeSessionGeneration != onlineOperationGeneration) return;
            matchStartConnecting = false;
            Debug.LogWarning("[ONLINE] " + reason);
            CleanupOnlineAsync(MatchStartFailureMessage(), true);
        }

        /// <summary>
        /// Ignores a second disconnect while a departure is already being handled. The host ignores
        /// its own server client id.
        /// </summary>
        private async void OnClientDisconnected(ulong clientId)
        {
            if (shuttingDown || cleanupInProgress || session == null || opponentDeparturePending) return;
            if (IsHost && clientId == NetworkManager.ServerClientId) return;

            string departedSide = IsHost ? "Client" : "Host";
            bool gameCompletedBeforeDisconnect = game?.OnlineModel?.GameOver ?? false;
            if (gameCompletedBeforeDisconnect)
            {
                Debug.Log("[ONLINE] " + departedSide +
                          " disconnected after completed match (clientId="
                          + clientId + ").");
            }
            else
            {
                Debug.LogWarning("[ONLINE][DISCONNECT] " + departedSide +
                                 " disconnected (clientId=" + clientId + ").");
            }
            // During the start window the start-failure text is used. Otherwise the text depends
            // on which side lost the other.
            string message = matchStartConnecting
                ? MatchStartFailureMessage()
                : (IsHost ? HostDisconnectMessage() : ClientDisconnectMessage());
            // A running, unfinished match gets a 60 s grace period instead of an immediate
            // teardown. A pending action is dropped because its result will not arrive.
            if (matchStarted && !gameCompletedBeforeDisconnect)
            {
                opponentDeparturePending = true;
                disconnectGraceDeadlineUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                    TechnicalDisconnectGracePeriodSeconds * 1000L;
                turnDeadlineUnixMilliseconds = 0;
                turnClockRunning = false;
                ActionPending = false;
                ClearPendingAction();
                // A newer grace wait replaces any older one. The older one sees its source
                // cancelled and returns.
                disconnectGraceCancellation?.Cancel();
                var graceCancellation = new CancellationTokenSource();
                disconnectGraceCancellation = graceCancellation;
                bool rankedQuickMatchDisconnect = quickMatchSession;
                Status = rankedQuickMatchDisconnect
                    ? Localization.T(
                        "Die Gegenseite hat das Spiel verlassen. Bleibe noch " +
                        TechnicalDisconnectGracePeriodSeconds + " Sekunden im Match, damit der Sieg und die Punkte gewertet werden.",
                        "The opponent left the game. Stay in the match for " +
                        TechnicalDisconnectGracePeriodSeconds + " more seconds so the win and points can be awarded.")
                    : Localization.T(
                        "Verbindung unterbrochen. Warte " +
                        TechnicalDisconnectGracePeriodSeconds + " Sekunden auf Wiederverbindung …",
                        "Connection interrupted. Waiting " +
                        TechnicalDisconnectGracePeriodSeconds + " seconds for reconnection …");
                game?.HandleOnlineConnectionNotice(Status);
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(TechnicalDisconnectGracePeriodSeconds),
                        graceCancellation.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                // Bails out when this wait was replaced, cleanup started or the session is gone
                // while it slept.
                if (graceCancellation != disconnectGraceCancellation || cleanupInProgress || session == null) return;
                // The host needs its own id and a client in the list. A client only needs to be
                // connected again.
                bool opponentReturned = IsHost
                    ? networkManager != null && networkManager.IsListening &&
                      networkManager.ConnectedClientsIds.Count >= 2
                    : networkManager != null && networkManager.IsConnectedClient;
                if (opponentReturned)
                {
                    opponentDeparturePending = false;
                    disconnectGraceDeadlineUnixMilliseconds = 0;
                    return;
                }
                // A quick match reports the absent player to the backend. A private match only
                // ends locally, with no ranking result.
                if (rankedQuickMatchDisconnect)
                {
                    string disconnectedPlayerId = IsHost ? activePlayer2Id : activePlayer1Id;
                    ArcBattleMatchResultResponse result =
                        await SubmitDisconnectWinAsync(disconnectedPlayerId);
                    message = result?.Processed == true
                        ? Localization.T(
                            "Die Gegenseite ist nicht zurückgekehrt. Der Sieg und die Punkte wurden gewertet.",
                            "The opponent did not return. The win and points were awarded.")
                        : Localization.T(
                            "Die Gegenseite ist nicht zurückgekehrt. Das Quick Match wurde automatisch beendet; die Wertung wird serverseitig geprüft.",
                            "The opponent did not return. Quick Match ended automatically; the result is being verified by the server.");
                }
                else
                {
                    message = Localization.T(
                        "Die Gegenseite ist nicht zurückgekehrt. Du gewinnst durch Verbindungsabbruch.",
                        "The opponent did not return. You win by disconnect.");
                    Debug.LogWarning(
                        "[ONLINE][DISCONNECT] Grace period expired; P2P disconnect is not submitted to ranking.");
                }
                game?.HandleOnlineOpponentForfeit(message);
                await CleanupOnlineAsync(message, false);
                return;
            }

            // Disconnects before the match or after game over end the session at once.
            // CleanupOnlineAsync notifies the game only when the game is not already over.
            await CleanupOnlineAsync(message, true);
        }

        /// <summary>
        /// Quick matches only, until game over, at most every 10 s and never with a report still in
        /// flight. The report is not awaited.
        /// </summary>
        private void UpdateMatchPresence()
        {
            if (!quickMatchSession || !matchStarted || matchPresenceInFlight || session == null ||
                game?.OnlineModel?.GameOver == true ||
                Time.unscaledTime < nextMatchPresenceAt) return;
            nextMatchPresenceAt = Time.unscaledTime + MatchPresenceIntervalSeconds;
            ReportMatchPresenceAsync();
        }

        private async Task ReportMatchPresenceAsync()
        {
            if (string.IsNullOrWhiteSpace(activeMatchId) ||
                string.IsNullOrWhiteSpace(activePlayer1Id) ||
                string.IsNullOrWhiteSpace(activePlayer2Id) ||
                matchResultBackend == null) return;
            matchPresenceInFlight = true;
            try
            {
                await matchResultBackend.ReportMatchPresenceAsync(
                    activeMatchId,
                    activePlayer1Id,
                    activePlayer2Id);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[RANKING] Match presence update failed: " +
                                 exception.Message);
            }
            finally
            {
                matchPresenceInFlight = false;
            }
        }

        /// <summary>
        /// Returns null at once when any id or the backend is missing. Up to three attempts 1 s
        /// apart stop early on a processed response, the third response is returned whatever it
        /// says, and a third exception yields null.
        /// </summary>
        private async Task<ArcBattleMatchResultResponse> SubmitDisconnectWinAsync(
            string disconnectedPlayerId)
        {
            if (string.IsNullOrWhiteSpace(activeMatchId) ||
                string.IsNullOrWhiteSpace(activePlayer1Id) ||
                string.IsNullOrWhiteSpace(activePlayer2Id) ||
                string.IsNullOrWhiteSpace(disconnectedPlayerId) ||
                matchResultBackend == null) return null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    ArcBattleMatchResultResponse response =
                        await matchResultBackend.SubmitDisconnectWinAsync(
                            activeMatchId,
                            activePlayer1Id,
                            activePlayer2Id,
                            disconnectedPlayerId);
                    if (response?.Processed == true || attempt >= 2)
                    {
                        return response;
                    }
                }
                catch (Exception exception)
                {
                    if (attempt >= 2)
                    {
                        Debug.LogWarning(
                            "[RANKING] Disconnect win submission failed: " +
                            exception.Message);
                        return null;
                    }
                }
                await Task.Delay(1000);
            }
            return null;
        }

        private void ReceiveAction(
            int callbackGeneration,
            ulong senderClientId,
            FastBufferReader reader)
        {
            // The payload is read before any check. Stale or misdirected actions are then dropped
            // unexecuted.
            reader.ReadValueSafe(out string json);
            if (callbackGeneration != onlineOperationGeneration) return;
            if (cleanupInProgress || !IsHost || senderClientId == NetworkManager.ServerClientId) return;
            MatchAction action = JsonUtility.FromJson<MatchAction>(json);
            if (action == null) return;
            // Whatever the JSON says, a remote action is executed as player 2.
            action.Player = Player.P2;
            Debug.Log("[ONLINE ACTION]\nSequence: " + action.ActionSequence +
                      "\nUnitId: " + action.UnitId +
                      "\nType: " + action.Type);
            MatchActionResult result = game.ExecuteRemoteOnlineAction(action);
            // The result is published before any arena starts, so the client already has the
            // snapshot describing the attack.
            PublishState(result, false);
            if (result != null && result.Success && result.RequiresArenaCombat)
            {
                game.StartPublishedOnlineArena(result);
            }
        }

        private void ReceivePauseControl(
            int callbackGeneration,
            ulong senderClientId,
            FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            if (callbackGeneration != onlineOperationGeneration) return;
            if (cleanupInProgress || !IsHost || senderClientId == NetworkManager.ServerClientId ||
                !matchStarted) return;
            PauseControlMessage message = JsonUtility.FromJson<PauseControlMessage>(json);
            if (message == null) return;
            // A guest offer counts only when no pause was used and no offer is open. Accept or
            // decline count only as answers to the host's offer (1).
            if (message.Offer && !pauseUsed && pauseOfferPlayer == 0)
            {
                pauseOfferPlayer = 2;
            }
            else if (message.Accept && pauseOfferPlayer == 1)
            {
                ActivateAgreedPause();
            }
            else if (message.Decline && pauseOfferPlayer == 1)
            {
                pauseOfferPlayer = 0;
            }
            // The state is republished even when the message was ignored, so the client's pause
            // view always matches the host.
            PublishState(null, false);
        }

        private void ReceiveArenaInput(
            int callbackGeneration,
            ulong senderClientId,
            FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            if (callbackGeneration != onlineOperationGeneration || cleanupInProgress || !matchStarted) return;
            ArenaInputMessage input = JsonUtility.FromJson<ArenaInputMessage>(json);
            if (input == null) return;
            // The side is decided by the sender, not by the payload: the host applies the client's
            // input as P2, and the client applies the host's input as P1.
            if (IsHost && senderClientId != NetworkManager.ServerClientId)
            {
                game.ReceiveOnlineArenaInput(
                    Player.P2,
                    new Vector2(input.X, input.Y),
                    input.Fire,
                    input.Retreat,
                    input.DashSequence);
            }
            else if (!IsHost && senderClientId == NetworkManager.ServerClientId)
            {
                game.ReceiveOnlineArenaInput(
                    Player.P1,
                    new Vector2(input.X, input.Y),
                    input.Fire,
                    input.Retreat,
                    input.DashSequence);
            }
        }

        /// <summary>
        /// Clients only, and only from the host. The host's arena simulation is shown here as
        /// given.
        /// </summary>
        private void ReceiveArenaState(
            int callbackGeneration,
            ulong senderClientId,
            FastBufferReader reader)
        {
            reader.ReadValueSafe(out string json);
            if (callbackGeneration != onlineOperationGeneration ||
                cleanupInProgress || !matchStarted || IsHost ||
                senderClientId != NetworkManager.ServerClientId) return;
            ArenaStateMessage state = JsonUtility.FromJson<ArenaStateMessage>(json);
            if (state == null) return;
            game.ApplyOnlineArenaState(
                new Vector2(state.AttackerX, state.AttackerY),
                new Vector2(state.DefenderX, state.DefenderY),
                state.AttackerHp,
                state.DefenderHp,
                state.AttackerShots,
                state.DefenderShots,
                state.Action);
        }

        private void ReceiveForfeit(
            int callbackGeneration,
            ulong senderClientId,
            FastBufferReader reader)
        {
            reader.ReadValueSafe(out string _);
            // A forfeit counts only from the other side of the connection. The payload is ignored.
            if (callbackGeneration != onlineOperationGeneration || cleanupInProgress || !matchStarted) return;
            if ((IsHost && senderClientId != NetworkManager.ServerClientId) ||
                (!IsHost && senderClientId == NetworkManager.ServerClientId))
            {
                HandleOpponentForfeitAsync();
            }
        }

        /// <summary>
        /// Each ready message is acknowledged, because the client keeps resending until it sees an
        /// acknowledgement. A failed acknowledgement aborts the start.
        /// </summary>
        private void ReceiveClientReady(
            int callbackGeneration,
            ulong senderClientId,
            FastBufferReader reader)
        {
            reader.ReadValueSafe(out string _);
            Debug.Log($"[ONLINE] ReceiveClientReady HandlerGen={callbackGeneration} ActiveGen={onlineOperationGeneration}.");
            if (callbackGeneration != onlineOperationGeneration) return;
            if (cleanupInProgress || !IsHost || senderClientId == NetworkManager.ServerClientId) return;
            clientReady = true;
            try
            {
                SendJson(ReadyAckMessage, senderClientId, "{}");
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[ONLINE] Ready acknowledgement failed: " + exception.Message);
                FailMatchStart("Ready acknowledgement failed.");
                return;
            }
            CompleteMatchStartConnection();
            Status = matchStarted
                ? Localization.T("Gegner synchronisiert.", "Opponent synchronized.")
                : Localization.T("Gegner verbunden. Match kann gestartet werden.", "Opponent connected. Match can be started.");
            // A start that was queued while the client was unready resumes here. StartHostMatch
            // publishes the initial snapshot itself.
            if (hostStartRequested)
            {
                hostStartRequested = false;
                StartHostMatch();
                return;
            }
            Debug.Log("[ONLINE] Client ready to receive match state");
            // A client that becomes ready after the start, for example after reconnecting, gets a
            // full initial snapshot. Before the start it gets the current setup.
            if (matchStarted) PublishState(null, true);
            else PublishMatchSetup();
        }

        private void ReceiveReadyAcknowledgement(
            int callbackGeneration,
            ulong senderClientId,
            FastBufferReader reader)
        {
            reader.ReadValueSafe(out string _);
            if (callbackGeneration != onlineOperationGeneration) return;
            if (cleanupInProgress || IsHost ||
                senderClientId != NetworkManager.ServerClientId) return;
            readyAcknowledged = true;
            CompleteMatchStartConnection();
        }

        private void ReceiveMatchSetup(
            int callbackGeneration,
            ulong senderClientId,
            FastBufferReader reader)
        {
            // Unlike the other handlers, a stale message returns before its payload is read.
            if (callbackGeneration != onlineOperationGeneration) return;
            if (cleanupInProgress || IsHost || senderClientId != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out string json);
            OnlineMatchSetupState setup = JsonUtility.FromJson<OnlineMatchSetupState>(json);
            if (setup == null) return;
            // Only meaningful after the first setup: any change to the host's options since then
            // withdraws the local guest check-in.
            bool hostSetupChanged = setupReceived && (matchSetup.RandomMap != setup.RandomMap ||
                                                      matchSetup.MapSize != setup.MapSize ||
                                                      matchSetup.Biome != setup.Biome ||
                                                      matchSetup.ArenaCombat != setup.ArenaCombat ||
                                                      matchSetup.HostOfficerMask != setup.HostOfficerMask);
            // A quick-match setup with a cleared deadline and a checked-in guest comes from the
            // host's countdown auto-assignment, and it is accepted even though the host's mask
            // changed.
            bool serverStartedRandomRevision =
                quickMatchSession && setup.SetupDeadlineUnixMilliseconds == 0 &&
                setup.GuestCheckedIn;
            matchSetup.RandomMap = setup.RandomMap;
            matchSetup.MapSize = setup.MapSize;
            matchSetup.Biome = setup.Biome;
            matchSetup.ArenaCombat = setup.ArenaCombat;
            matchSetup.HostAllowsArenaCombat = setup.HostAllowsArenaCombat;
            matchSetup.GuestAllowsArenaCombat = setup.GuestAllowsArenaCombat;
            // The host mask is reduced to the six officer bits, and the guest mask is reduced to
            // the host's count.
            matchSetup.HostOfficerMask = TrimMask(setup.HostOfficerMask, 6);
            matchSetup.GuestOfficerMask = TrimMask(setup.GuestOfficerMask, CountBits(setup.HostOfficerMask));
            matchSetup.HostCheckedIn = setup.HostCheckedIn;
            // Since && binds tighter than ||, this reads (checked in and unchanged) or
            // auto-revision.
            matchSetup.GuestCheckedIn = setup.GuestCheckedIn && !hostSetupChanged || serverStartedRandomRevision;
            matchSetup.GuestSelectionExtension = setup.GuestSelectionExtension;
            matchSetup.HostPlayerName = setup.HostPlayerName?.Trim() ?? string.Empty;
            matchSetup.GuestPlayerName = setup.GuestPlayerName?.Trim() ?? string.Empty;
            matchSetup.HostArmyColorsJson = setup.HostArmyColorsJson ?? string.Empty;
            matchSetup.GuestArmyColorsJson = setup.GuestArmyColorsJson ?? string.Empty;
            ApplyArmyColorsToGame();
            matchSetup.SetupDeadlineUnixMilliseconds = setup.SetupDeadlineUnixMilliseconds;
            setupReceived = true;
            Status = matchSetup.GuestCheckedIn
                ? Localization.T("Eingecheckt. Warte auf den Host …", "Checked in. Waiting for the host …")
                : Localization.T("Match gefunden. Wähle deine Offiziere.", "Match found. Choose your officers.");

            // An empty guest name on the host means the host lacks the guest's profile data, so it
            // is sent back with the current check-in state.
            if (string.IsNullOrWhiteSpace(matchSetup.GuestPlayerName))
            {
                SendGuestMatchSetup(matchSetup.GuestCheckedIn);
            }
        }

        private void ReceiveGuestMatchSetup(
            int callbackGeneration,
            ulong senderClientId,
            FastBufferReader reader)
        {
            if (callbackGeneration != onlineOperationGeneration) return;
            if (cleanupInProgress || !IsHost || senderClientId == NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out string json);
            GuestMatchSetupState guest = JsonUtility.FromJson<GuestMatchSetupState>(json);
            if (guest == null) return;
            matchSetup.GuestAllowsArenaCombat = guest.AllowsArenaCombat;
            // Recomputed from the host's request and both permissions, so a permission that
            // arrives later can enable or disable arena combat.
            matchSetup.ArenaCombat = hostArenaCombatRequested &&
                                     matchSetup.HostAllowsArenaCombat &&
                                     matchSetup.GuestAllowsArenaCombat;
            // Once the quick-match countdown has ended, the officers are fixed. Only the guest's
            // name and colours are taken, and the guest counts as checked in.
            if (quickMatchSession && matchSetup.SetupDeadlineUnixMilliseconds == 0)
            {
                if (!string.IsNullOrWhiteSpace(guest.GuestPlayerName))
                {
                    matchSetup.GuestPlayerName = guest.GuestPlayerName.Trim();
                }
                matchSetup.GuestArmyColorsJson = guest.ArmyColorsJson ?? string.Empty;
                ApplyArmyColorsToGame();
                matchSetup.GuestCheckedIn = true;
                PublishMatchSetup();
                return;
            }
            matchSetup.GuestOfficerMask = TrimMask(guest.GuestOfficerMask, RequiredGuestOfficerCount);
            // In a quick match the guest's check-in counts only with exactly two officers.
            // Otherwise the host keeps the guest unchecked.
            bool selectionComplete = !quickMatchSession ||
                                     CountBits(matchSetup.GuestOfficerMask) == 2;
            matchSetup.GuestCheckedIn = guest.GuestCheckedIn && selectionComplete;
            matchSetup.GuestPlayerName = guest.GuestPlayerName?.Trim() ?? string.Empty;
            matchSetup.GuestArmyColorsJson = guest.ArmyColorsJson ?? string.Empty;
            ApplyArmyColorsToGame();
            if (!string.IsNullOrWhiteSpace(guest.AdminTestMapJson))
            {
                game?.ReceiveAdminQuickMatchTestMap(guest.AdminTestMapJson);
            }
            Status = matchSetup.GuestCheckedIn
                ? Localization.T("Gegner eingecheckt. Match kann gestartet werden.", "Opponent checked in. Match can be started.")
                : Localization.T("Gegner wählt Offiziere …", "Opponent is choosing officers …");
            // The guest finished during the 10 s extension, so the timer stops and the match
            // auto-starts.
            if (matchSetup.GuestSelectionExtension && matchSetup.GuestCheckedIn)
            {
                matchSetup.GuestSelectionExtension = false;
                matchSetup.SetupDeadlineUnixMilliseconds = 0;
                quickMatchAutoStartRequested = true;
            }
            PublishMatchSetup();
        }

        /// <summary>
        /// The local check-in flag is updated even when nothing can be sent yet. Send failures are
        /// only logged.
        /// </summary>
        private void SendGuestMatchSetup(bool checkedIn)
        {
            matchSetup.GuestCheckedIn = checkedIn;
            if (!messagesRegistered || networkManager == null || !networkManager.IsConnectedClient) return;
            var state = new GuestMatchSetupState
            {
                GuestOfficerMask = matchSetup.GuestOfficerMask,
                GuestCheckedIn = checkedIn,
                GuestPlayerName = game?.OnlineLocalPlayerDisplayName ?? string.Empty,
                ArmyColorsJson = game?.OnlineLocalArmyColorsJson ?? string.Empty,
                AdminTestMapJson = localAdminTestMapJson,
                AllowsArenaCombat = game?.OnlineLocalAllowsArenaCombat ?? false
            };
            try { SendJson(GuestSetupMessage, NetworkManager.ServerClientId, JsonUtility.ToJson(state)); }
            catch (Exception exception) { Debug.LogWarning("[ONLINE] Guest setup send failed: " + exception.Message); }
        }

        /// <summary>
        /// Only the host sends the setup, and only while listening. The shared matchSetup object is
        /// serialized as a whole.
        /// </summary>
        private void PublishMatchSetup()
        {
            if (!IsHost || networkManager == null || !networkManager.IsListening) return;
            // The host's own part is read when it is sent, as the guest's is in SendGuestMatchSetup:
            // a session made at the start is made before the profile's name has loaded.
            matchSetup.HostPlayerName = game?.OnlineLocalPlayerDisplayName ?? string.Empty;
            matchSetup.HostArmyColorsJson = game?.OnlineLocalArmyColorsJson ?? string.Empty;
            matchSetup.HostAllowsArenaCombat = game?.OnlineLocalAllowsArenaCombat ?? false;
            try { SendJsonToClients(SetupMessage, JsonUtility.ToJson(matchSetup)); }
            catch (Exception exception) { Debug.LogWarning("[ONLINE] Match setup send failed: " + exception.Message); }
        }

        private void ApplyArmyColorsToGame()
        {
            game?.ReceiveOnlineArmyColors(
                matchSetup.HostArmyColorsJson,
                matchSetup.GuestArmyColorsJson);
        }

        private void TrimGuestSelection()
        {
            matchSetup.GuestOfficerMask = TrimMask(matchSetup.GuestOfficerMask, RequiredGuestOfficerCount);
        }

        /// <summary>
        /// Keeps the lowest-numbered set bits up to the limit and drops bits above bit 5. Example:
        /// mask 0b111000 with limit 2 gives 0b011000. A limit of 0 or less gives 0.
        /// </summary>
        private static int TrimMask(int mask, int maximumSelections)
        {
            int result = 0;
            int count = 0;
            for (int bit = 0; bit < 6 && count < maximumSelections; bit++)
            {
                int officer = 1 << bit;
                if ((mask & officer) == 0) continue;
                result |= officer;
                count++;
            }
            return result;
        }

        /// <summary>
        /// Counts only the six officer bits. Example: 64 gives 0 and 0b101 gives 2.
        /// </summary>
        private static int CountBits(int mask)
        {
            int count = 0;
            for (int bit = 0; bit < 6; bit++)
                if ((mask & (1 << bit)) != 0) count++;
            return count;
        }

        /// <summary>
        /// A client-only retry, throttled to one attempt every 0.5 s until the host's
        /// acknowledgement arrives. A failed send waits for the next attempt.
        /// </summary>
        private void TrySendClientReady()
        {
            if (readyAcknowledged || IsHost || session == null || networkManager == null || !networkManager.IsConnectedClient) return;
            if (Time.unscaledTime < nextReadySendAt) return;
            nextReadySendAt = Time.unscaledTime + 0.5f;
            try
            {
                SendJson(ReadyMessage, NetworkManager.ServerClientId, "{}");
                Debug.Log("[ONLINE] Client ready sent");
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[ONLINE] Client ready send deferred: " + exception.Message);
            }
        }

        private void ReceiveState(
            int callbackGeneration,
            ulong senderClientId,
            FastBufferReader reader)
        {
            if (callbackGeneration != onlineOperationGeneration) return;
            if (cleanupInProgress || session == null || IsHost ||
                senderClientId != NetworkManager.ServerClientId) return;
            reader.ReadValueSafe(out string json);
            OnlineStateEnvelope envelope = JsonUtility.FromJson<OnlineStateEnvelope>(json);
            if (envelope?.Snapshot == null) return;
            // The client learns the match identity from the first snapshot, which makes ranking
            // calls possible on this side.
            if (envelope.InitialSnapshot) CaptureActiveMatchIdentity();
            // The initial snapshot's result is ignored, so it never confirms a pending action.
            MatchActionResult result = envelope.InitialSnapshot ? null : envelope.Result;
            // Decided before the pending fields are cleared: a move animation plays only for a
            // successful result of the exact pending move.
            bool confirmMovePath = ActionPending && result != null &&
                                   result.Success &&
                                   result.ActionSequence == pendingActionSequence &&
                                   pendingActionType == MatchActionType.MoveUnit;
            int confirmedMoveUnitId = pendingActionUnitId;
            // Any initial snapshot or any result clears the pending action, so the player can act
            // again.
            if (envelope.InitialSnapshot || result != null) { ActionPending = false; ClearPendingAction(); }
            // The client runs no clock of its own. Turn deadline and pause state are copied from
            // the host with each snapshot.
            turnDeadlineUnixMilliseconds = envelope.TurnDeadlineUnixMilliseconds;
            pauseEndsUnixMilliseconds = envelope.PauseEndsUnixMilliseconds;
            pauseOfferPlayer = envelope.PauseOfferPlayer;
            pauseUsed = envelope.PauseUsed;
            game.ApplyOnlineSnapshot(envelope.Snapshot, result, Player.P2);
            string clientHash = MatchStateHasher.Compute(game.OnlineModel);
            bool hashMatches = string.Equals(
                clientHash,
                envelope.HostHash,
                StringComparison.Ordinal);
            Debug.Log("[ONLINE SYNC]\nHostHash: " + envelope.HostHash +
                      "\nClientHash: " + clientHash +
                      "\nResult: " + (hashMatches ? "OK" : "DESYNC"));
            // On a hash mismatch the same snapshot is applied once more and hashed again. Status
            // then reports whether the second attempt matched.
            if (!hashMatches)
            {
                game.ApplyOnlineSnapshot(envelope.Snapshot, result, Player.P2);
                clientHash = MatchStateHasher.Compute(game.OnlineModel);
                hashMatches = string.Equals(clientHash, envelope.HostHash, StringComparison.Ordinal);
                Status = hashMatches
                    ? Localization.T("Synchronisierung wiederhergestellt.", "Synchronization restored.")
                    : Localization.T("DESYNC: Host-Snapshot konnte nicht bestätigt werden.", "DESYNC: Host snapshot could not be verified.");
            }
            else
            {
                Status = envelope.InitialSnapshot
                    ? Localization.T("Match gestartet. Synchronisierung OK.", "Match started. Synchronization OK.")
                    : (result != null && !result.Success)
                        ? Localization.T("Aktion abgewiesen", "Action rejected") + ": " + result.FailureReason
                        : Localization.T("Synchronisierung OK.", "Synchronization OK.");
            }
            // The client's match counts as started only after a verified initial snapshot. A
            // mismatched first snapshot leaves it unstarted.
            if (envelope.InitialSnapshot && hashMatches)
            {
                matchStarted = true;
                EnsureMatchStartConfirmedAsync();
            }
            if (confirmMovePath && string.Equals(clientHash, envelope.HostHash, StringComparison.Ordinal))
            {
                game.PlayOnlineMovementConfirmation(confirmedMoveUnitId);
            }
        }

        /// <summary>
        /// Host only. The turn deadline is armed first so the envelope carries it, and a result is
        /// stamped with the state hash, turn and round after the action.
        /// </summary>
        private void PublishState(MatchActionResult result, bool initial)
        {
            if (!IsHost || networkManager == null || !networkManager.IsListening) return;
            EnsureTurnDeadline();
            ArchBattleModelSnapshot snapshot = game.OnlineModel.CaptureState();
            string hash = MatchStateHasher.Compute(snapshot);
            if (result != null)
            {
                result.StateHash = hash;
                result.TurnAfter = game.OnlineModel.Turn;
                result.RoundAfter = game.OnlineModel.Round;
            }
            var envelope = new OnlineStateEnvelope
            {
                Result = result,
                Snapshot = snapshot,
                HostHash = hash,
                InitialSnapshot = initial,
                TurnDeadlineUnixMilliseconds = turnDeadlineUnixMilliseconds,
                PauseEndsUnixMilliseconds = pauseEndsUnixMilliseconds,
                PauseOfferPlayer = pauseOfferPlayer,
                PauseUsed = pauseUsed
            };
            string json = JsonUtility.ToJson(envelope);
            // Logs the UTF-8 size of the snapshot in KB, with one decimal, for comparison with the
            // 2 MiB limit in SendJson.
            Debug.Log("[ONLINE SNAPSHOT] " + (Encoding.UTF8.GetByteCount(json) / 1024f).ToString("F1") + " KB");
            try { SendJsonToClients(StateMessage, json); }
            catch (Exception exception)
            {
                Debug.LogWarning("[ONLINE][DISCONNECT] Snapshot send failed: " + exception.Message);
                // A failed snapshot send ends the session and notifies the game. The cleanup is
                // not awaited.
                CleanupOnlineAsync(HostDisconnectMessage(), true);
                return;
            }
            Debug.Log("[ONLINE SYNC]\nHostHash: " + hash + "\nClientHash: pending\nResult: snapshot sent");
        }

        /// <summary>
        /// Returns when cleanup is already running or nothing online is active. Otherwise the
        /// teardown order matters: the flag is set, the generation bumped, and callbacks and
        /// handlers removed before the state is reset, so no late event acts on half-cleared state.
        /// </summary>
        private async Task CleanupOnlineAsync(string disconnectMessage, bool notifyGame)
        {
            if (cleanupInProgress || (!Busy && session == null &&
                matchmakingCancellation == null && !botFallbackSetup && !cleanupInProgress &&
                (networkManager == null || !networkManager.IsListening))) return;
            cleanupInProgress = true;
            disconnectGraceCancellation?.Cancel();
            onlineOperationGeneration++;
            Busy = false;
            bool gameCompletedBeforeDisconnect = game?.OnlineModel?.GameOver ?? false;
            // The session reference is kept locally because ResetSessionState clears the field
            // before LeaveAsync runs.
            ISession cleanupSession = session;
            bool wasBotFallback = botFallbackSetup;
            ActionPending = false;
            ClearPendingAction();
            CancellationTokenSource activeMatchmaking = matchmakingCancellation;
            matchmakingCancellation = null;
            activeMatchmaking?.Cancel();
            UnregisterNetworkCallbacks();
            UnregisterMessages();
            ResetSessionState();
            if (wasBotFallback) game?.CancelQuickMatchBotFallback();
            // The game is told about the disconnect only when asked and when the match was not
            // already over.
            if (notifyGame && !gameCompletedBeforeDisconnect) game?.HandleOnlineDisconnect(disconnectMessage);
            Status = disconnectMessage ?? Localization.T("Online-Verbindung beendet.", "Online connection closed.");
            Debug.Log("[ONLINE][CLEANUP] Online cleanup started.");
            try { if (cleanupSession != null) await cleanupSession.LeaveAsync(); }
            catch (Exception exception) { Debug.LogWarning("[ONLINE][CLEANUP] Session leave failed: " + exception.Message); }
            finally
            {
                // NGO shuts down after the session leave, even if the leave failed. Only then can
                // a new cleanup or session start.
                if (networkManager != null && networkManager.IsListening) networkManager.Shutdown();
                cleanupInProgress = false;
                Debug.Log("[ONLINE][CLEANUP] Online state reset.");
            }
        }

        private static string HostDisconnectMessage()
        {
            return Localization.T(
                "Der andere Spieler hat die Verbindung verlassen. Die Online-Partie wurde beendet.",
                "The other player left the connection. The online match has ended.");
        }

        private static string ClientDisconnectMessage()
        {
            return Localization.T(
                "Die Verbindung zum Host wurde unterbrochen. Die Online-Partie wurde beendet.",
                "The connection to the host was interrupted. The online match has ended.");
        }

        private static string MatchStartFailureMessage()
        {
            return Localization.T(
                "Der andere Spieler konnte keine Verbindung herstellen. Das Online-Match wurde abgebrochen.",
                "The other player could not establish a connection. The online match was canceled.");
        }

        /// <summary>
        /// Leaves a session that was created or joined for an operation that no longer counts.
        /// Failures are only logged.
        /// </summary>
        private static async Task LeaveSupersededSessionAsync(ISession supersededSession)
        {
            if (supersededSession == null) return;
            try
            {
                await supersededSession.LeaveAsync();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[ONLINE][CLEANUP] Superseded session leave failed: " +
                                 exception.Message);
            }
        }

        /// <summary>
        /// Uses reliable, fragmented, sequenced delivery by default, which lets snapshots larger
        /// than a single packet arrive whole and in order.
        /// </summary>
        private void SendJsonToClients(string messageName, string json)
        {
            SendJsonToClients(messageName, json, NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>
        /// Sends to every connected client except the server id, which is the host itself.
        /// </summary>
        private void SendJsonToClients(
            string messageName,
            string json,
            NetworkDelivery delivery)
        {
            foreach (ulong clientId in networkManager.ConnectedClientsIds)
            {
                if (clientId == NetworkManager.ServerClientId) continue;
                SendJson(messageName, clientId, json, delivery);
            }
        }

        private void SendJson(string messageName, ulong clientId, string json)
        {
            SendJson(
                messageName,
                clientId,
                json,
                NetworkDelivery.ReliableFragmentedSequenced);
        }

        private void SendJson(
            string messageName,
            ulong clientId,
            string json,
            NetworkDelivery delivery)
        {
            if (json == null) json = string.Empty;

            // Estimates the size as 2 bytes per char plus a 4-byte length. Example: 1,000 chars
            // give 2,004 bytes. checked makes an overflow throw instead of wrapping.
            int estimatedBytes = checked((json.Length * sizeof(char)) + sizeof(int));
            if (estimatedBytes > MaximumMessageBytes)
            {
                throw new InvalidOperationException("Online snapshot exceeds the message size limit.");
            }

            // The writer starts with at least 1,024 bytes and may grow up to the 2 MiB cap. The
            // Temp allocation is released by the using block.
            using (var writer = new FastBufferWriter(
                Math.Max(1024, estimatedBytes),
                Allocator.Temp,
                MaximumMessageBytes))
            {
                writer.WriteValueSafe(json);
                networkManager.CustomMessagingManager.SendNamedMessage(
                    messageName,
                    clientId,
                    writer,
                    delivery);
            }
        }

        /// <summary>
        /// Sent at most every 50 ms, but a retreat always goes out at once. Unreliable sequenced
        /// delivery drops lost or outdated packets instead of resending them.
        /// </summary>
        public void SendArenaInput(
            Vector2 movement,
            bool fire,
            bool retreat,
            int dashSequence = 0)
        {
            if (!matchStarted || session == null || networkManager == null ||
                !networkManager.IsListening) return;
            if (!retreat && Time.unscaledTime < nextArenaInputSendAt) return;
            nextArenaInputSendAt = Time.unscaledTime + 0.05f;
            var input = new ArenaInputMessage
            {
                X = movement.x,
                Y = movement.y,
                Fire = fire,
                Retreat = retreat,
                DashSequence = dashSequence
            };
            string json = JsonUtility.ToJson(input);
            if (IsHost)
            {
                SendJsonToClients(ArenaInputMessageName, json, NetworkDelivery.UnreliableSequenced);
            }
            else
            {
                SendJson(
                    ArenaInputMessageName,
                    NetworkManager.ServerClientId,
                    json,
                    NetworkDelivery.UnreliableSequenced);
            }
        }

        /// <summary>
        /// Host only, throttled to every 50 ms. Unlike the input, it uses reliable delivery.
        /// </summary>
        public void PublishArenaState(
            Vector2 attackerPosition,
            Vector2 defenderPosition,
            float attackerHp,
            float defenderHp,
            int attackerShots,
            int defenderShots,
            ArenaActionSnapshot action = null)
        {
            if (!IsHost || !matchStarted || Time.unscaledTime < nextArenaStateSendAt) return;
            nextArenaStateSendAt = Time.unscaledTime + 0.05f;
            var state = new ArenaStateMessage
            {
                Action = action,
                AttackerX = attackerPosition.x,
                AttackerY = attackerPosition.y,
                DefenderX = defenderPosition.x,
                DefenderY = defenderPosition.y,
                AttackerHp = attackerHp,
                DefenderHp = defenderHp,
                AttackerShots = attackerShots,
                DefenderShots = defenderShots
            };
            SendJsonToClients(
                ArenaStateMessageName,
                JsonUtility.ToJson(state),
                NetworkDelivery.ReliableFragmentedSequenced);
        }

        /// <summary>
        /// Best effort: a failure is logged and LeaveOnlineSession continues with its backend
        /// forfeit and cleanup.
        /// </summary>
        private void SendForfeitNotice()
        {
            if (networkManager == null || !networkManager.IsListening) return;
            try
            {
                if (IsHost) SendJsonToClients(ForfeitMessage, "{}");
                else SendJson(ForfeitMessage, NetworkManager.ServerClientId, "{}");
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[ONLINE] Forfeit notice failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Setting the departure flag first makes the disconnect callback that follows return
        /// early. In a quick match the opponent's id goes to the same backend call as a
        /// grace-period timeout.
        /// </summary>
        private async Task HandleOpponentForfeitAsync()
        {
            if (opponentDeparturePending || cleanupInProgress || !matchStarted) return;
            opponentDeparturePending = true;
            disconnectGraceDeadlineUnixMilliseconds = 0;
            turnDeadlineUnixMilliseconds = 0;
            turnClockRunning = false;
            ActionPending = false;
            ClearPendingAction();
            disconnectGraceCancellation?.Cancel();
            string message = Localization.T(
                "Die Gegenseite hat das Match verlassen. Du gewinnst durch Aufgabe.",
                "The opponent left the match. You win by forfeit.");
            Status = message;
            game?.HandleOnlineConnectionNotice(message);
            if (quickMatchSession)
            {
                string winnerId = IsHost ? activePlayer2Id : activePlayer1Id;
                ArcBattleMatchResultResponse response =
                    await SubmitDisconnectWinAsync(winnerId);
                message = response?.Processed == true
                    ? Localization.T(
                        "Die Gegenseite hat aufgegeben. Der Sieg und die Punkte wurden gewertet.",
                        "The opponent forfeited. The win and points were awarded.")
                    : Localization.T(
                        "Die Gegenseite hat aufgegeben. Der Sieg wird serverseitig geprüft.",
                        "The opponent forfeited. The win is being verified by the server.");
            }
            game?.HandleOnlineOpponentForfeit(message);
            await CleanupOnlineAsync(message, false);
        }

        /// <summary>
        /// Only one pause per match and one open offer. The host records its own offer as 1 and
        /// publishes it, and a client sends its offer for the host to decide.
        /// </summary>
        public void RequestPause()
        {
            if (!matchStarted || pauseUsed || pauseOfferPlayer != 0 || IsAgreedPauseActive) return;
            if (IsHost)
            {
                pauseOfferPlayer = 1;
                PublishState(null, false);
                return;
            }
            SendPauseControl(new PauseControlMessage { Offer = true });
        }

        /// <summary>
        /// Nobody can accept their own offer. On the client the host decides, and the client sees
        /// the result in the next snapshot.
        /// </summary>
        public void AcceptPause()
        {
            if (!matchStarted || pauseUsed || pauseOfferPlayer == 0 || LocalPlayerOfferedPause) return;
            if (IsHost)
            {
                ActivateAgreedPause();
                PublishState(null, false);
                return;
            }
            SendPauseControl(new PauseControlMessage { Accept = true });
        }

        public void DeclinePause()
        {
            if (!matchStarted || pauseOfferPlayer == 0 || LocalPlayerOfferedPause) return;
            if (IsHost)
            {
                pauseOfferPlayer = 0;
                PublishState(null, false);
                return;
            }
            SendPauseControl(new PauseControlMessage { Decline = true });
        }

        private void SendPauseControl(PauseControlMessage control)
        {
            try
            {
                SendJson(PauseMessage, NetworkManager.ServerClientId, JsonUtility.ToJson(control));
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[ONLINE] Pause message failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Starts the single 60 s pause. The turn deadline is cleared so that UpdateTurnClock gives
        /// a fresh 20 s turn when the pause ends.
        /// </summary>
        private void ActivateAgreedPause()
        {
            pauseUsed = true;
            pauseOfferPlayer = 0;
            pauseEndsUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                                        AgreedPauseSeconds * 1000L;
            turnDeadlineUnixMilliseconds = 0;
            turnClockRunning = false;
        }

        /// <summary>
        /// Keeps an existing deadline while the same player is on turn. A new turn gets now +
        /// 20,000 ms. Nothing is armed during a pause or after game over.
        /// </summary>
        private void EnsureTurnDeadline()
        {
            if (!matchStarted || game?.OnlineModel == null ||
                game.OnlineModel.GameOver || IsAgreedPauseActive) return;
            Player currentTurn = game.OnlineModel.Turn;
            if (turnDeadlineUnixMilliseconds > 0 && timedTurn == currentTurn) return;
            timedTurn = currentTurn;
            turnDeadlineUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                                           (TurnTimeLimitSeconds + TurnCountdownDelaySeconds) * 1000L;
            turnClockRunning = true;
        }

        /// <summary>
        /// The host alone owns the clock, and the clock stops while the opponent is away or the
        /// game is over.
        /// </summary>
        private void UpdateTurnClock()
        {
            if (!IsHost || !matchStarted || opponentDeparturePending ||
                game?.OnlineModel == null || game.OnlineModel.GameOver) return;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // While a pause lasts nothing runs. At its end the turn gets a fresh deadline, which
            // is published.
            if (pauseEndsUnixMilliseconds > 0)
            {
                if (now < pauseEndsUnixMilliseconds) return;
                pauseEndsUnixMilliseconds = 0;
                turnDeadlineUnixMilliseconds = 0;
                turnClockRunning = false;
                EnsureTurnDeadline();
                PublishState(null, false);
                return;
            }
            // When the game reports its clock as inactive, for example during an animation, the
            // deadline stays but counts as stopped. On resume a new full deadline is armed and
            // published.
            if (!game.IsOnlineTurnClockActive)
            {
                turnClockRunning = false;
                return;
            }
            if (!turnClockRunning)
            {
                turnDeadlineUnixMilliseconds = 0;
                EnsureTurnDeadline();
                PublishState(null, false);
                return;
            }
            EnsureTurnDeadline();
            // On expiry the deadline is zeroed and the clock marked stopped before the game
            // handles the timeout, so the next frame arms and publishes a fresh one.
            if (now < turnDeadlineUnixMilliseconds) return;
            turnDeadlineUnixMilliseconds = 0;
            turnClockRunning = false;
            game.HandleOnlineTurnTimeout();
        }

        /// <summary>
        /// Appends the exception message to the localized prefix. A null exception gets a fixed
        /// fallback text.
        /// </summary>
        private static string FriendlyError(string prefix, Exception exception)
        {
            string message = exception?.Message ?? "Unbekannter Netzwerkfehler.";
            return prefix + ": " + message;
        }

        private static string RankedMatchesRemainingMessage(int remaining)
        {
            return Localization.T(
                $"Heute noch {remaining} von 3 gewerteten Kämpfen gegen diesen Spieler.",
                $"{remaining} of 3 ranked matches against this player remaining today.");
        }

        private static string DailyDirectChallengeLimitMessage()
        {
            return Localization.T(
                "Das tägliche Limit von 3 Herausforderungen gegen diesen Spieler ist erreicht.",
                "The daily limit of 3 challenges against this player has been reached.");
        }

        /// <summary>
        /// Resets per-session state for a fresh start. The host's map, biome and officer choices,
        /// the captured match identity and the generation counter are left unchanged.
        /// </summary>
        private void ResetSessionState()
        {
            DeactivateSession();
            session = null;
            IsHost = false;
            botFallbackSetup = false;
            quickMatchSession = false;
            outgoingDirectChallengeId = string.Empty;
            quickMatchAutoStartRequested = false;
            ActionPending = false;
            commandLineAutoStart = false;
            clientReady = false;
            hostStartRequested = false;
            readyAcknowledged = false;
            setupReceived = false;
            matchSetup.GuestOfficerMask = 0;
            matchSetup.HostAllowsArenaCombat = false;
            matchSetup.GuestAllowsArenaCombat = false;
            matchSetup.ArenaCombat = false;
            // Arena combat is requested again by default for the next session.
            hostArenaCombatRequested = true;
            matchSetup.HostCheckedIn = false;
            matchSetup.GuestCheckedIn = false;
            matchSetup.GuestSelectionExtension = false;
            matchSetup.GuestPlayerName = string.Empty;
            matchSetup.HostArmyColorsJson = string.Empty;
            matchSetup.GuestArmyColorsJson = string.Empty;
            ApplyArmyColorsToGame();
            matchSetup.SetupDeadlineUnixMilliseconds = 0;
            nextReadySendAt = 0f;
            matchStarted = false;
            turnDeadlineUnixMilliseconds = 0;
            pauseEndsUnixMilliseconds = 0;
            pauseOfferPlayer = 0;
            pauseUsed = false;
            turnClockRunning = false;
            nextArenaInputSendAt = 0f;
            nextArenaStateSendAt = 0f;
            opponentDeparturePending = false;
            disconnectGraceDeadlineUnixMilliseconds = 0;
            matchStartConfirmationTask = null;
            forfeitSubmissionStarted = false;
            // Cleanup has already cancelled the source, so it is only disposed here.
            disconnectGraceCancellation?.Dispose();
            disconnectGraceCancellation = null;
            matchStartConnecting = false;
            matchStartDeadline = 0f;
            nextMatchPresenceAt = 0f;
            matchPresenceInFlight = false;
            // -1 makes RegisterNetworkCallbacks refuse to register until a new session is
            // activated.
            activeSessionGeneration = -1;
            localAdminTestMapJson = string.Empty;
        }

        private void UnregisterNetworkCallbacks()
        {
            if (networkManager == null) return;
            networkManager.OnClientConnectedCallback -= OnClientConnected;
            networkManager.OnClientDisconnectCallback -= OnClientDisconnected;
            Debug.Log($"[ONLINE] Unregister NGO callbacks Gen={activeSessionGeneration}.");
        }

        private void DeactivateSession()
        {
            if (session == null) return;
            session.PlayerJoined -= OnSessionPlayerJoined;
            session.PlayerLeaving -= OnSessionPlayerLeaving;
            session.RemovedFromSession -= OnRemovedFromSession;
            session.Deleted -= OnSessionDeleted;
            session.StateChanged -= OnSessionStateChanged;
            session.Network.StartFailed -= OnNetworkStartFailed;
        }

        private void ClearPendingAction()
        {
            // -1 marks no pending action for the sequence comparison in ReceiveState.
            pendingActionSequence = -1L;
            pendingActionUnitId = 0;
            pendingActionType = MatchActionType.MoveUnit;
        }

        /// <summary>
        /// Removes all named handlers. The generation is cleared even when none were registered, so
        /// a later registration is always new.
        /// </summary>
        private void UnregisterMessages()
        {
            if (!messagesRegistered)
            {
                messageHandlerGeneration = -1;
                return;
            }
            messagesRegistered = false;
            messageHandlerGeneration = -1;
            if (networkManager?.CustomMessagingManager != null)
            {
                networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(ActionMessage);
                networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(StateMessage);
                networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(ReadyMessage);
                networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(ReadyAckMessage);
                networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(SetupMessage);
                networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(GuestSetupMessage);
                networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(PauseMessage);
                networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(ArenaInputMessageName);
                networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(ArenaStateMessageName);
                networkManager.CustomMessagingManager.UnregisterNamedMessageHandler(ForfeitMessage);
            }
        }

        /// <summary>
        /// Marks the manager as shutting down so running async flows bail out, and cancels pending
        /// waits. The session is not left and NGO is not shut down here.
        /// </summary>
        private void OnDestroy()
        {
            shuttingDown = true;
            cleanupInProgress = true;
            matchmakingCancellation?.Cancel();
            disconnectGraceCancellation?.Cancel();
            DeactivateSession();
            if (networkManager != null)
            {
                UnregisterNetworkCallbacks();
                UnregisterMessages();
            }
        }

        /// <summary>
        /// One state message from the host: full snapshot, hash, optional action result, and the
        /// turn and pause state the client copies.
        /// </summary>
        [Serializable]
        private sealed class OnlineStateEnvelope
        {
            public MatchActionResult Result;
            public ArchBattleModelSnapshot Snapshot;
            public string HostHash;
            public bool InitialSnapshot;
            public long TurnDeadlineUnixMilliseconds;
            public long PauseEndsUnixMilliseconds;
            public int PauseOfferPlayer;
            public bool PauseUsed;
        }

        /// <summary>
        /// Exactly one of the three flags is set per message from the client. ReceivePauseControl
        /// checks them in the order offer, accept, decline.
        /// </summary>
        [Serializable]
        private sealed class PauseControlMessage
        {
            public bool Offer;
            public bool Accept;
            public bool Decline;
        }

        /// <summary>
        /// Per-frame arena input. DashSequence is passed through unchanged to the receiving game.
        /// </summary>
        [Serializable]
        private sealed class ArenaInputMessage
        {
            public float X;
            public float Y;
            public bool Fire;
            public bool Retreat;
            public int DashSequence;
        }

        /// <summary>
        /// Host-side arena state that the client applies as given, with an optional action
        /// snapshot.
        /// </summary>
        [Serializable]
        private sealed class ArenaStateMessage
        {
            public ArenaActionSnapshot Action;
            public float AttackerX;
            public float AttackerY;
            public float DefenderX;
            public float DefenderY;
            public float AttackerHp;
            public float DefenderHp;
            public int AttackerShots;
            public int DefenderShots;
        }

        private ArchBattleGame game;
        private IArcBattleMatchResultBackend matchResultBackend;
        private NetworkManager networkManager;
        private ISession session;
        /// <summary>
        /// Shared UGS initialization task, dropped again after a failure.
        /// </summary>
        private Task initializationTask;
        private bool messagesRegistered;
        private bool shuttingDown;
        private bool cleanupInProgress;
        private bool clientReady;
        private bool hostStartRequested;
        private bool readyAcknowledged;
        private float nextReadySendAt;
        private bool matchStarted;
        private bool matchStartConnecting;
        private float matchStartDeadline;
        private bool commandLineAutoStart;
        /// <summary>
        /// Bumped by CancelQuickMatch and CleanupOnlineAsync. Async flows and message handlers
        /// compare their captured copy against it.
        /// </summary>
        private int onlineOperationGeneration;
        private string commandLineOnlineFlow;
        private CancellationTokenSource matchmakingCancellation;
        private CancellationTokenSource disconnectGraceCancellation;
        private bool setupReceived;
        private Task matchStartConfirmationTask;
        private bool forfeitSubmissionStarted;
        private bool botFallbackSetup;
        private bool quickMatchSession;
        private bool quickMatchAutoStartRequested;
        private float nextMatchPresenceAt;
        private bool matchPresenceInFlight;
        private bool directChallengePollInFlight;
        private bool gameplayCheckInFlight;
        private float nextDirectChallengePollAt;
        /// <summary>
        /// The previous bot officer mask, used by SelectBotOfficers to vary the next pick. It is
        /// not reset between sessions.
        /// </summary>
        private int lastBotOfficerMask;
        private long turnDeadlineUnixMilliseconds;
        private long pauseEndsUnixMilliseconds;
        private Player timedTurn;
        /// <summary>
        /// 0 means no offer, 1 an offer from the host and 2 an offer from the guest.
        /// </summary>
        private int pauseOfferPlayer;
        private bool pauseUsed;
        private bool turnClockRunning;
        private float nextArenaInputSendAt;
        private float nextArenaStateSendAt;
        private bool opponentDeparturePending;
        private long disconnectGraceDeadlineUnixMilliseconds;
        /// <summary>
        /// The generation that activated the current session, or -1 when there is none.
        /// </summary>
        private int activeSessionGeneration = -1;
        private int messageHandlerGeneration = -1;
        private long pendingActionSequence = -1;
        private int pendingActionUnitId;
        private MatchActionType pendingActionType;
        /// <summary>
        /// A single setup object shared by both roles: the host authors and publishes it, and a
        /// client overwrites it from each SetupMessage.
        /// </summary>
        private readonly OnlineMatchSetupState matchSetup = new OnlineMatchSetupState();
        private string activeMatchId = string.Empty;
        private string activePlayer1Id = string.Empty;
        private string activePlayer2Id = string.Empty;
        private string localAdminTestMapJson = string.Empty;
        private string outgoingDirectChallengeId = string.Empty;
        /// <summary>
        /// Random source for officer draws, kept for the lifetime of the manager.
        /// </summary>
        private readonly System.Random quickMatchOfficerRandom = new System.Random();
        /// <summary>
        /// The host's own arena request, kept apart from the effective flag, which also needs both
        /// permissions.
        /// </summary>
        private bool hostArenaCombatRequested = true;
    }
}
