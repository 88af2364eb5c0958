using AlgoApi;
using Xunit;

namespace Tests
{
    public class IdCheckTests
    {
        [Fact]
        public void IdCheckOnTheRightChipFillsTheUniqueId()
        {
            var algo = Chip.NewAlgorithm(out AlgoFpgaApiv04 chip);

            algo.PreRegionOperations[0].Run();

            Assert.Equal(Chip.Serial, algo.Parameters.UniqueId);
        }
    }
}
