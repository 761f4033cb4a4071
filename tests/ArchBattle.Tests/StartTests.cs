using Xunit;

namespace ArchBattle.Tests
{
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
    }
}
