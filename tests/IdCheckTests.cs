using AlgoApi;
using ViperExceptions;
using Xunit;

namespace Tests
{
    public class IdCheckTests
    {
        [Fact]
        public void IdCheckOnTheRightChipFillsTheUniqueId()
        {
            var algo = Chip.NewAlgorithm(out AlgoFpgaApiv04 chip);

            // Index 0 of PreRegionOperations is taken to be the ID check.
            algo.PreRegionOperations[0].Run();

            Assert.Equal(Chip.Serial, algo.Parameters.UniqueId);
        }

        [Fact]
        public void IdCheckRefusesAChipWithAnotherId()
        {
            var algo = Chip.NewAlgorithm(out AlgoFpgaApiv04 chip, new byte[] { 0x20, 0xBA, 0x21 });

            var e = Assert.Throws<ViperException>(() => algo.PreRegionOperations[0].Run());

            Assert.Equal(ErrorCodes.IdVerificationFailed, e.ErrorCode);
            // A refused chip leaves UniqueId unset.
            Assert.Null(algo.Parameters.UniqueId);
        }
    }
}
