/*
 * Connects match flow to the ArcBattleBackend Cloud Code module, covering direct challenges,
 * simulated bot challenges, fallback matches, match start and presence reports, forfeits,
 * disconnect wins and final results. Each method awaits
 * ArcBattleUgsServices.EnsureInitializedAsync, builds an argument dictionary and calls one
 * endpoint whose name is a public constant. Four match-lifecycle calls share MatchArguments, so
 * they send the same matchId, player1Id and player2Id keys. SubmitDisconnectWinAsync adds one more
 * key to its own fresh copy of that dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.CloudCode;

namespace ArchBattle
{
    public sealed class ArcBattleMatchResultBackend :
        IArcBattleMatchResultBackend
    {
        /// <summary>
        /// The module and endpoint names are public constants, so other code can refer to the same
        /// strings. A renamed server endpoint must be changed here as well.
        /// </summary>
        public const string ModuleName = "ArcBattleBackend";
        public const string EndpointName = "SubmitMatchResult";
        public const string MatchStartedEndpointName = "ConfirmMatchStarted";
        public const string MatchPresenceEndpointName = "ReportMatchPresence";
        public const string ForfeitEndpointName = "SubmitForfeit";
        public const string DisconnectWinEndpointName =
            "SubmitDisconnectWin";
        public const string CreateFallbackEndpointName =
            "CreateFallbackMatch";
        public const string SubmitFallbackEndpointName =
            "SubmitFallbackResult";
        public const string DirectChallengePresenceEndpointName =
            "ReportDirectChallengePresence";
        public const string CreateDirectChallengeEndpointName =
            "CreateDirectChallenge";
        public const string IncomingDirectChallengeEndpointName =
            "GetIncomingDirectChallenge";
        public const string GetDirectChallengeEndpointName =
            "GetDirectChallenge";
        public const string RespondDirectChallengeEndpointName =
            "RespondToDirectChallenge";
        /// <summary>
        /// This constant points at the CreateSimulatedChallenge endpoint, whose name differs from
        /// the bot challenge method that uses it.
        /// </summary>
        public const string CreateBotChallengeEndpointName =
            "CreateSimulatedChallenge";

        /// <summary>
        /// Only the target player's id is sent, and the reply uses the same response type as the
        /// fallback match calls.
        /// </summary>
        public async Task<ArcBattleFallbackMatchResponse>
            CreateBotChallengeAsync(string targetPlayerId)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<ArcBattleFallbackMatchResponse>(
                    ModuleName,
                    CreateBotChallengeEndpointName,
                    new Dictionary<string, object>
                    {
                        ["targetPlayerId"] = targetPlayerId
                    });
        }

        /// <summary>
        /// Sends no arguments and reads no reply, so only a failed call is visible to the caller.
        /// </summary>
        public async Task ReportDirectChallengePresenceAsync()
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            await CloudCodeService.Instance
                .CallModuleEndpointAsync(
                    ModuleName,
                    DirectChallengePresenceEndpointName,
                    new Dictionary<string, object>());
        }

        /// <summary>
        /// target must not be null, since its PlayerId and PlayerName are read after
        /// initialization. The join code and challenger name are sent along with the target's id
        /// and name.
        /// </summary>
        public async Task<DirectChallengeResponse> CreateDirectChallengeAsync(
            PlayerRankingEntry target,
            string joinCode,
            string challengerName)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<DirectChallengeResponse>(
                    ModuleName,
                    CreateDirectChallengeEndpointName,
                    new Dictionary<string, object>
                    {
                        ["targetPlayerId"] = target.PlayerId,
                        ["targetName"] = target.PlayerName,
                        ["challengerName"] = challengerName,
                        ["joinCode"] = joinCode
                    });
        }

        /// <summary>
        /// Sends an empty argument set and, unlike GetDirectChallengeAsync, names no challenge id.
        /// </summary>
        public async Task<DirectChallengeResponse>
            GetIncomingDirectChallengeAsync()
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<DirectChallengeResponse>(
                    ModuleName,
                    IncomingDirectChallengeEndpointName,
                    new Dictionary<string, object>());
        }

        public async Task<DirectChallengeResponse> GetDirectChallengeAsync(
            string challengeId)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<DirectChallengeResponse>(
                    ModuleName,
                    GetDirectChallengeEndpointName,
                    new Dictionary<string, object>
                    {
                        ["challengeId"] = challengeId
                    });
        }

        /// <summary>
        /// accepted carries the decision, and the reply is a DirectChallengeResponse like the other
        /// challenge calls.
        /// </summary>
        public async Task<DirectChallengeResponse>
            RespondToDirectChallengeAsync(
                string challengeId,
                bool accepted)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<DirectChallengeResponse>(
                    ModuleName,
                    RespondDirectChallengeEndpointName,
                    new Dictionary<string, object>
                    {
                        ["challengeId"] = challengeId,
                        ["accepted"] = accepted
                    });
        }

        /// <summary>
        /// Starts a fallback match with no arguments. SubmitFallbackResultAsync later needs a
        /// matchId for the match it reports.
        /// </summary>
        public async Task<ArcBattleFallbackMatchResponse>
            CreateFallbackMatchAsync()
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<ArcBattleFallbackMatchResponse>(
                    ModuleName,
                    CreateFallbackEndpointName,
                    new Dictionary<string, object>());
        }

        /// <summary>
        /// Reports the outcome from the caller's side as playerWon, not as winner and loser ids
        /// like the server-validated path.
        /// </summary>
        public async Task<ArcBattleFallbackMatchResponse>
            SubmitFallbackResultAsync(
                string matchId,
                bool playerWon)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<ArcBattleFallbackMatchResponse>(
                    ModuleName,
                    SubmitFallbackEndpointName,
                    new Dictionary<string, object>
                    {
                        ["matchId"] = matchId,
                        ["playerWon"] = playerWon
                    });
        }

        /// <summary>
        /// Start confirmation and presence reports send identical payloads and return the same
        /// response type, and only the endpoint differs.
        /// </summary>
        public async Task<ArcBattleMatchStartedResponse>
            ConfirmMatchStartedAsync(
                string matchId,
                string player1Id,
                string player2Id)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();

            var payload = MatchArguments(matchId, player1Id, player2Id);
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<ArcBattleMatchStartedResponse>(
                    ModuleName,
                    MatchStartedEndpointName,
                    payload);
        }

        public async Task<ArcBattleMatchStartedResponse>
            ReportMatchPresenceAsync(
                string matchId,
                string player1Id,
                string player2Id)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();

            var payload = MatchArguments(matchId, player1Id, player2Id);
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<ArcBattleMatchStartedResponse>(
                    ModuleName,
                    MatchPresenceEndpointName,
                    payload);
        }

        /// <summary>
        /// Sends only the match id and both player ids, so no key in the payload names the
        /// forfeiting side.
        /// </summary>
        public async Task<ArcBattleMatchResultResponse> SubmitForfeitAsync(
            string matchId,
            string player1Id,
            string player2Id)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();

            var payload = MatchArguments(matchId, player1Id, player2Id);
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<ArcBattleMatchResultResponse>(
                    ModuleName,
                    ForfeitEndpointName,
                    payload);
        }

        /// <summary>
        /// disconnectedPlayerId is sent alongside the shared match arguments to name the player who
        /// dropped.
        /// </summary>
        public async Task<ArcBattleMatchResultResponse>
            SubmitDisconnectWinAsync(
                string matchId,
                string player1Id,
                string player2Id,
                string disconnectedPlayerId)
        {
            await ArcBattleUgsServices.EnsureInitializedAsync();

            // MatchArguments returns a new dictionary on each call, so adding disconnectedPlayerId
            // here cannot leak into other requests.
            var payload = MatchArguments(matchId, player1Id, player2Id);
            payload["disconnectedPlayerId"] = disconnectedPlayerId;
            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<ArcBattleMatchResultResponse>(
                    ModuleName,
                    DisconnectWinEndpointName,
                    payload);
        }

        public async Task<ArcBattleMatchResultResponse>
            SubmitForServerValidationAsync(ArcBattleMatchResult result)
        {
            // The null check runs before initialization, so a missing result fails without
            // touching the services.
            if (result == null)
            {
                throw new System.ArgumentNullException(nameof(result));
            }

            await ArcBattleUgsServices.EnsureInitializedAsync();

            // Copies six fields from result under camelCase keys. The winner and loser ids come
            // straight from the client-side result object.
            var payload = new Dictionary<string, object>
            {
                ["matchId"] = result.MatchId,
                ["player1Id"] = result.Player1Id,
                ["player2Id"] = result.Player2Id,
                ["winnerPlayerId"] = result.WinnerPlayerId,
                ["loserPlayerId"] = result.LoserPlayerId,
                ["completedAtUtc"] = result.CompletedAtUtc
            };

            return await CloudCodeService.Instance
                .CallModuleEndpointAsync<ArcBattleMatchResultResponse>(
                    ModuleName,
                    EndpointName,
                    payload);
        }

        /// <summary>
        /// Shared by the start, presence, forfeit and disconnect calls, so its keys must stay in
        /// step with what all four endpoints read.
        /// </summary>
        private static Dictionary<string, object> MatchArguments(
            string matchId,
            string player1Id,
            string player2Id)
        {
            return new Dictionary<string, object>
            {
                ["matchId"] = matchId,
                ["player1Id"] = player1Id,
                ["player2Id"] = player2Id
            };
        }
    }
}
