/*
 * Tests for the wear-leveling post-region operation, run against a simulated chip. The constructor
 * gives each test a new algorithm and chip set to write-read-verify. Each test then runs the
 * operation and checks one of three things: the per-die status at address 0 and at DieOffset, the
 * captured output, or the error code thrown.
 */
using AlgoApi;
using AlgoFoundation;
using AlgoLorririaMt25;
using ViperExceptions;
using Xunit;
using static AlgoLorririaMt25.AlgoMt25WearLeveling;

namespace Tests
{
    public class WearLevelingTests
    {
        private readonly AlgoMt25DSTN _algo;
        private readonly AlgoFpgaApiv04 _chip;
        private readonly AlgoMt25WearLeveling _wearLeveling;

        public WearLevelingTests()
        {
            _algo = Chip.NewAlgorithm(out _chip);
            // The cast fails at construction if the entry at index 1 is of another type.
            _wearLeveling = (AlgoMt25WearLeveling)_algo.PostRegionOperations[1];
            _algo.Parameters.JobOperation = JobOperation.WriteReadVerify;
        }

        [Fact]
        public void DisablingWearLevelingDisablesEveryDieAndCurrentStateReadsIt()
        {
            _wearLeveling.WearLevelingSelection = WearLevelingSetup.DisabledWearLeveling;
            _wearLeveling.Run();

            _wearLeveling.WearLevelingSelection = WearLevelingSetup.EnabledWearLevelingDefault;
            // A CurrentState job reads the dies back into the selection, overwriting the Enabled
            // value just set, which is why Disabled is expected below.
            _algo.Parameters.JobOperation = JobOperation.CurrentState;
            _wearLeveling.Run();

            Assert.Equal(0x00, Chip.WearStatus(_chip, 0));
            Assert.Equal(0x00, Chip.WearStatus(_chip, _algo.DieOffset));
            Assert.Equal(WearLevelingSetup.DisabledWearLeveling, _wearLeveling.WearLevelingSelection);
        }

        [Fact]
        public void WearLevelingInTheSelectedStateIsLeftAlone()
        {
            // The default selection already matches the fresh chip, so nothing is written and the
            // second die keeps 0x01.
            string output = Chip.Output(_wearLeveling.Run);

            Assert.Contains("Nothing to do", output);
            Assert.Equal(0x01, Chip.WearStatus(_chip, _algo.DieOffset));
        }

        [Fact]
        public void DisablingReachesEveryDieWhenOnlyTheFirstIsAlreadyDisabled()
        {
            // The raw write targets address 0, changing only the first die.
            Chip.Write(_chip, 0x9B, 0, 0x17, 0x01, 0xFE);
            _wearLeveling.WearLevelingSelection = WearLevelingSetup.DisabledWearLeveling;
            _wearLeveling.Run();

            Assert.Equal(0x00, Chip.WearStatus(_chip, _algo.DieOffset));
        }

        [Theory]
        [InlineData(0u)]
        [InlineData(1u)]
        public void EnablingOnADisabledDieAbortsTheJob(uint die)
        {
            // The address is die * DieOffset, so die 0 writes at 0 and die 1 writes at DieOffset.
            Chip.Write(_chip, 0x9B, die * _algo.DieOffset, 0x17, 0x01, 0xFE);

            var e = Assert.Throws<ViperException>(_wearLeveling.Run);

            Assert.Equal(ErrorCodes.TestAbort, e.ErrorCode);
        }

        [Fact]
        public void WearLevelingReadbackChecksEveryDieAgainstTheSelection()
        {
            var readback = _algo.PostRegionOperationsSet2[1];
            _wearLeveling.Run();
            readback.Run();

            // Changing the second die after a passing readback must make the next readback fail.
            Chip.Write(_chip, 0x9B, _algo.DieOffset, 0x17, 0x01, 0xFE);
            var e = Assert.Throws<ViperException>(readback.Run);

            Assert.Equal(ErrorCodes.DataVerify, e.ErrorCode);
        }
    }
}
