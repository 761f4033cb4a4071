/*
 * Tests the game's messaging and ranking services against a LoopbackBackend whose handler returns
 * a fixed status and JSON body for each request path. Each test sets Backend.AddressVariable
 * before creating or calling a service, so the service reaches that backend. The tests then check
 * what the backend recorded (path, body fields, player id) and how a reply becomes a result, a
 * status or a CloudCodeException. The environment variables are process-wide, which is why the
 * class sits in the shared "Game" collection that xUnit does not run in parallel.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.CloudCode;
using UnityStandIn;
using Xunit;

namespace ArchBattle.Tests
{
    /// <summary>The game's own service classes against a backend on loopback, through the stand-ins.</summary>
    [Collection("Game")]
    public class OnlineServiceTests
    {
        public OnlineServiceTests()
        {
            // xUnit builds a new instance for every test, so each test starts with the data folder
            // pointed at this temporary directory.
            Environment.SetEnvironmentVariable(Engine.DataFolderVariable, Path.Combine(Path.GetTempPath(), "archbattle-services-test"));
        }

        [Fact]
        public async Task ACloudCodeCallArrivesAsSentAndItsReplyBecomesTheResult()
        {
            // The handler ignores path and body and always answers 200 with this admin
            // configuration.
            using var backend = new LoopbackBackend((path, body) => (200, "{\"Enabled\":true,\"MessageTemplateGerman\":\"Hallo\",\"PostToWorldChat\":true}"));
            Environment.SetEnvironmentVariable(Backend.AddressVariable, backend.Address);

            // The English template is passed as null; the assertion on messageTemplateEnglish
            // shows it reaches the backend as an empty string.
            OnlineMessagingAdminData result = await new ArcBattleMessagingService().SaveAdminAsync(true, "https://hook.example/1", "Hallo", null, true);

            var request = Assert.Single(backend.Requests);
            Assert.Equal("cloud-code/ArcBattleBackend/UpdateAdminMessagingConfiguration", request.Path);
            Assert.True((bool)request.Body["enabled"]);
            Assert.Equal("https://hook.example/1", (string)request.Body["webhookUrl"]);
            Assert.Equal(string.Empty, (string)request.Body["messageTemplateEnglish"]);
            // The call carries a player id even though the test never signs in.
            Assert.False(string.IsNullOrEmpty(request.PlayerId));
            Assert.True(result.Enabled);
            Assert.Equal("Hallo", result.MessageTemplateGerman);
            Assert.True(result.PostToWorldChat);
        }

        [Fact]
        public async Task AMissingEndpointIsNotFoundAndReportingOnlineIsThenNotAvailable()
        {
            // Every endpoint answers 404, so both calls below meet a missing endpoint.
            using var backend = new LoopbackBackend((path, body) => (404, "{\"message\":\"no such endpoint\"}"));
            Environment.SetEnvironmentVariable(Backend.AddressVariable, backend.Address);

            OnlineAnnouncementResultData result = await new ArcBattleMessagingService().ReportPlayerOnlineAsync();

            // ReportPlayerOnlineAsync turns the 404 into the status "NotAvailable" instead of
            // throwing, while GetAdminAsync throws with the NotFound reason.
            Assert.Equal("NotAvailable", result.Status);
            var failure = await Assert.ThrowsAsync<CloudCodeException>(() => new ArcBattleMessagingService().GetAdminAsync());
            Assert.Equal(CloudCodeExceptionReason.NotFound, failure.Reason);
        }

        [Fact]
        public async Task WithoutABackendTheCallsFailWithTheExceptionsTheCallersCatch()
        {
            // With no address set, the call still throws CloudCodeException but with a reason
            // other than NotFound, so callers can tell an unreachable backend from a missing
            // endpoint.
            Environment.SetEnvironmentVariable(Backend.AddressVariable, null);
            var cloudCode = await Assert.ThrowsAsync<CloudCodeException>(() => new ArcBattleMessagingService().GetAdminAsync());
            Assert.NotEqual(CloudCodeExceptionReason.NotFound, cloudCode.Reason);

            // The backend's address is read and the backend closed at once, leaving an address
            // where nothing listens.
            using var closed = new LoopbackBackend((path, body) => (200, "{}"));
            string address = closed.Address;
            closed.Dispose();
            Environment.SetEnvironmentVariable(Backend.AddressVariable, address);
            await Assert.ThrowsAsync<CloudCodeException>(() => new ArcBattleMessagingService().GetAdminAsync());
        }

        [Fact]
        public async Task LeaderboardRepliesBecomeRankingEntriesAndAMissingEntryIsNoRank()
        {
            // GetScores returns one row with zero-based rank 0 and a fractional score; every other
            // leaderboard path answers 404, so the own score lookup finds nothing.
            using var backend = new LoopbackBackend((path, body) => path == "leaderboards/GetScores"
                ? (200, "{\"Total\":1,\"Results\":[{\"PlayerId\":\"p1\",\"PlayerName\":\"Vega#1234\",\"Rank\":0,\"Score\":1234.6}]}")
                : path.StartsWith("leaderboards/") ? (404, "{}") : (200, "{}"));
            Environment.SetEnvironmentVariable(Backend.AddressVariable, backend.Address);
            var ranking = new ArcBattleRankingService(new ArcBattlePlayerProfileService());

            RankingDataPage page = await ranking.GetTopPlayersAsync(10);
            PlayerRankingEntry mine = await ranking.GetMyRankingAsync();

            var entry = Assert.Single(page.Entries);
            // Rank 0 in the reply becomes global rank 1, and the score 1234.6 is rounded to 1235
            // ranking points.
            Assert.Equal(1, entry.GlobalRank);
            Assert.Equal(1235, entry.RankingPoints);
            Assert.Null(mine);
            Assert.Contains(backend.Requests, request => request.Path == "leaderboards/GetScores" && (string)request.Body["leaderboardId"] == ArcBattleRankingService.LeaderboardId);
        }
    }
}
