using Xunit;

namespace ArchBattle.Tests
{
    /// <summary>The engine stand-in is one player per process: tests that start the game run one at a time.</summary>
    [CollectionDefinition("Game", DisableParallelization = true)]
    public class GameCollection { }
}
