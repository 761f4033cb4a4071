/*
 * Checks that GetSpecialSettings returns one settings object per tile that stays live, so edits
 * made through it change the model's rules at once: factory ordering rights, remaining uses and
 * mission objective counts. EmptyStandardBoard starts a standard game and clears every special
 * tile, so each test sees only the tiles it places itself.
 */
using Xunit;

namespace ArchBattle.Tests
{
    /// <summary>The model rules that GetSpecialSettings serves: a tile's settings are read back and changed in place.</summary>
    public class SpecialSettingsTests
    {
        static ArchBattleModel EmptyStandardBoard()
        {
            var model = new ArchBattleModel();
            model.NewGame(false, MapConfig.RuntimeStandard());
            // Every tile is reset, so counts such as MissionObjectiveCount cover only the tile a
            // test places and not specials the standard map brings.
            for (int row = 0; row < model.Rows; row++)
                for (int col = 0; col < model.Columns; col++)
                    model.Specials[row, col] = SpecialTileType.None;
            return model;
        }

        [Fact]
        public void AFactorysSettingsAreReadBackAndTheirChangesRuleTheOrders()
        {
            ArchBattleModel model = EmptyStandardBoard();
            var factory = new GridPos(3, 3);
            model.Specials[3, 3] = SpecialTileType.Factory;

            SpecialTileSettings settings = model.GetSpecialSettings(3, 3);
            settings.UsageLimit = 2;
            settings.Access = SpecialFactionAccess.Player2;

            // The same instance comes back on a second call, which is why edits made through the
            // first reference reach the model without any write-back step.
            Assert.Same(settings, model.GetSpecialSettings(3, 3));
            Assert.Equal(2, model.RemainingSpecialUses(3, 3));
            // With Access set to Player2, only P2 may order from this factory. P1 is refused even
            // though uses are still left.
            Assert.False(model.CanOrderFactory(factory, Player.P1));
            Assert.True(model.CanOrderFactory(factory, Player.P2));

            // The object is fetched again and changed in place, with no setter on the model. A
            // limit of 0 then reads back as -1 remaining.
            model.GetSpecialSettings(3, 3).UsageLimit = 0;
            Assert.Equal(-1, model.RemainingSpecialUses(3, 3));
        }

        [Fact]
        public void AMissionObjectiveCountsForTheSidesItsSettingsAllow()
        {
            ArchBattleModel model = EmptyStandardBoard();
            model.Specials[2, 4] = SpecialTileType.VictoryGoal;
            model.GetSpecialSettings(2, 4).Access = SpecialFactionAccess.Player1;

            Assert.Equal(1, model.MissionObjectiveCount(Player.P1));
            Assert.Equal(0, model.MissionObjectiveCount(Player.P2));

            // Clearing ObjectiveRequired removes the tile from P1's count. ObjectiveCode still
            // gives "G1" for the changed settings.
            model.GetSpecialSettings(2, 4).ObjectiveRequired = false;
            Assert.Equal(0, model.MissionObjectiveCount(Player.P1));
            Assert.Equal("G1", ArchBattleModel.ObjectiveCode(model.GetSpecialSettings(2, 4)));
        }
    }
}
