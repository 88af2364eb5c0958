/*
 * Runs whole jobs through Program.RunJob against the simulated chip, then checks the chip arrays,
 * the thrown error codes, the logged output and the returned JSON report. In these runs Blank
 * writes the images and NonBlankCheck compares the chip with them. A suffix after a colon names a
 * JobProcessesBce value, and PerIg matches ExecutionFlowType.PerIg. The last test goes through
 * Main with an image file instead of RunJob.
 */
using System;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using AlgoApi;
using AlgoLorririaMt25;
using DataIO.Viper.DriverInterface.Driver;
using Example;
using Newtonsoft.Json.Linq;
using ViperExceptions;
using Xunit;

namespace Tests
{
    /// <summary>The jobs, run through the start's queue runner as the host runs them.</summary>
    public class JobTests
    {
        private readonly AlgoMt25DSTN _algo;
        private readonly AlgoFpgaApiv04 _chip;
        /// <summary>
        /// Index 0 is the flash image and index 1 the 64-byte OTP image, each passed through
        /// Program.Image for its region; the flash image ends up as long as the whole array,
        /// 134217728 bytes, not the 1 MiB of random data.
        /// </summary>
        private readonly byte[][] _images;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a fresh chip.
        /// </summary>
        public JobTests()
        {
            _algo = Chip.NewAlgorithm(out _chip);
            _images = Chip.Images(_algo);
        }

        [Fact]
        public void ProgramJobLeavesTheImageInFlashAndOtp()
        {
            Program.RunJob(_algo, "Blank:PagedVerifyEraseVerify", _images);

            Assert.True(_chip.Flash.AsSpan().SequenceEqual(_images[0]));
            // The OTP array is longer than 64 bytes, with the control byte at 0x40 in
            // SecurityTests, so only its first 64 bytes are compared.
            Assert.Equal(_images[1], _chip.Otp.Take(64));
        }

        [Fact]
        public void VerifyJobPassesOnTheProgrammedChipAndFailsOnOneChangedByte()
        {
            Program.RunJob(_algo, "Blank", _images);
            Program.RunJob(_algo, "NonBlankCheck", _images);

            // The OTP byte stays flipped during the flash run, yet that run reports ReadbackError
            // rather than VerifyFail, so the flash fault is reported before the OTP check would
            // fail; its address appears as eight hex digits.
            _chip.Otp[5] ^= 0x10;
            var otp = Assert.Throws<ViperException>(() => Program.RunJob(_algo, "NonBlankCheck", _images));
            _chip.Flash[0x12345] ^= 0x10;
            var flash = Assert.Throws<ViperException>(() => Program.RunJob(_algo, "NonBlankCheck", _images));

            Assert.Equal(ErrorCodes.VerifyFail, otp.ErrorCode);
            Assert.Equal(ErrorCodes.ReadbackError, flash.ErrorCode);
            Assert.Contains("0x00012345", flash.Message);
        }

        [Fact]
        public void ReadBceReadsTheChipBeforeErasingIt()
        {
            Program.RunJob(_algo, "Blank", _images);

            // Only the flash image is passed; the logged size and CRC-32 match the image the Blank
            // job left on the chip, so the read happens before the erase.
            string output = Chip.Output(() => Program.RunJob(_algo, "Blank:PagedVerifyEraseVerifyReadBce", new[] { _images[0] }));

            Assert.Contains($"Read Flash: 134217728 bytes, CRC-32 0x{Crc32.HashToUInt32(_images[0]):X8}", output);
        }

        [Fact]
        public void BlankCheckOfANonBlankChipFails()
        {
            Program.RunJob(_algo, "Blank", _images);

            // EraseVerify with only the flash image throws BlankCheckFail, while
            // PagedVerifyEraseVerify with both images throws BlankCheckError, the code the OTP
            // blank check throws in RegionTests.
            var flash = Assert.Throws<ViperException>(() => Program.RunJob(_algo, "Blank:EraseVerify", new[] { _images[0] }));
            var otp = Assert.Throws<ViperException>(() => Program.RunJob(_algo, "Blank:PagedVerifyEraseVerify", _images));

            Assert.Equal(ErrorCodes.BlankCheckFail, flash.ErrorCode);
            Assert.Equal(ErrorCodes.BlankCheckError, otp.ErrorCode);
        }

        [Fact]
        public void PerIgChecksTheIdAndBlankChecksTheEnabledRegions()
        {
            Program.RunJob(_algo, "PerIg", _images);
            Assert.Equal(Chip.Serial, _algo.Parameters.UniqueId);

            // A single zero byte is enough to make the OTP region non-blank.
            _chip.Otp[3] = 0x00;
            var e = Assert.Throws<ViperException>(() => Program.RunJob(_algo, "PerIg", _images));
            Assert.Equal(ErrorCodes.BlankCheckError, e.ErrorCode);

            // With no enabled regions the queue is refused when it is built, before anything runs.
            var none = Assert.Throws<ViperException>(() => _algo.ConstructOperationQueue(ExecutionFlowType.PerIg, new int[0]));
            Assert.Equal(ErrorCodes.BadOrInvalidArgument, none.ErrorCode);
        }

        [Fact]
        public void DeviceReportHoldsTheChipSerial()
        {
            string report = Program.RunJob(_algo, "PerIg", _images);

            // The serial 0xA0 to 0xAF is reported as uppercase hex bytes separated by spaces.
            Assert.Equal("A0 A1 A2 A3 A4 A5 A6 A7 A8 A9 AA AB AC AD AE AF", (string)JObject.Parse(report)["Serial"]["Value"]);
        }

        [Fact]
        public void TheStartFailsAVerifyOfAFreshChip()
        {
            string flash = Path.GetTempFileName();
            File.WriteAllBytes(flash, _images[0].Take(1 << 20).ToArray());
            int exitCode = 0;

            // Main returns its exit code, so it is captured through the closure because Output
            // only takes an Action; the fresh chip does not hold the file's data, so the verify
            // fails with exit code 1.
            string output = Chip.Output(() => exitCode = Program.Main(new[] { flash, "NonBlankCheck" }));

            File.Delete(flash);
            Assert.Equal(1, exitCode);
            Assert.Contains("FAIL ReadbackError: Flash Verify", output);
        }
    }
}
