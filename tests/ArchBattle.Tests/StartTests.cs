/*
 * Starts the game host, runs three simulated seconds of bootstrap and checks that the main menu
 * and version text are shown and that the update client does not block play. A theory checks that
 * CompareVersions orders version strings by their numeric parts.
 */
using Xunit;

namespace ArchBattle.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel. That matters here because the host
    /// drives the static Engine shared with the other "Game" tests.
    /// </summary>
    [Collection("Game")]
    public class StartTests
    {
        [Fact]
        public void TheBootstrapShowsTheMainMenuAfterTheUpdateCheck()
        {
            using var game = new GameHost();
            game.Seconds(3f);
            Assert.Contains("RANKINGS", game.Texts);
            Assert.Contains("STORY MODE", game.Texts);
            Assert.Contains("Version: 1.0.0", game.Texts);
            Assert.False(ArcBattleUpdateClient.BlocksGame);
        }

        [Theory]
        [InlineData("1.0.0", "1.2.0", -1)]
        [InlineData("v1.10", "1.9.9", 1)]
        [InlineData("1.0", "1.0.0", 0)]
        [InlineData("1.0.0-beta", "1.0.1", -1)]
        public void UpdateVersionsCompareByTheirNumbers(string installed, string offered, int expected)
        {
            // Only the sign is compared, so any negative or positive result counts. "v1.10" beats
            // "1.9.9" because 10 > 9 as numbers. "1.0" and "1.0.0" come out equal.
            Assert.Equal(expected, System.Math.Sign(ArcBattleUpdateClient.CompareVersions(installed, offered)));
        }
    }
}
