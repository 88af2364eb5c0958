/*
 * Drives single operations of the erase, the FlashMt25Crc32 region and the Otp region directly,
 * without the queue runner. Flash data passes through IConsumeDataV3 as BeginRange, BeginWrite,
 * EndWrite and then EndRange with the expected CRC-32. OTP data is read through IProduceData and
 * checked by the region's BlankCheckOperation. The flash write and verify operations are told
 * apart only by ModifiesDevice.
 */
using System;
using System.IO.Hashing;
using System.Linq;
using AlgoApi;
using AlgoLorririaMt25;
using DataIO.Viper.DriverBase.Memory;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;

namespace Tests
{
    /// <summary>The erase and the flash and OTP regions' slice operations.</summary>
    public class RegionTests
    {
        private readonly AlgoMt25DSTN _algo;
        private readonly AlgoFpgaApiv04 _chip;

        public RegionTests()
        {
            _algo = Chip.NewAlgorithm(out _chip);
        }

        [Fact]
        public void EraseClearsTheWholeArray()
        {
            // One byte at the start, one at DieOffset + 0x10000 and the last byte are cleared;
            // IndexOfAnyExcept gives -1 only when every byte is back to 0xFF.
            _chip.Flash[0] = 0x00;
            _chip.Flash[_algo.DieOffset + 0x10000] = 0x00;
            _chip.Flash[_chip.Flash.Length - 1] = 0x00;

            _algo.EraseOperation.Run();

            Assert.Equal(-1, _chip.Flash.AsSpan().IndexOfAnyExcept((byte)0xFF));
        }

        [Fact]
        public void FlashWriteKeepsOneRangeOpenAndChecksItsCrc()
        {
            var write = _algo.FlashMt25Crc32.Operations.OfType<IConsumeDataV3>().First(o => o.ModifiesDevice);
            byte[] page = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            // The third argument is the flash address: the page shows up at 0x100 in the final
            // check.
            var slice = new MultiSlice(page, 1, 0x100);

            // Only one range may be open: EndRange without BeginRange and a second BeginRange both
            // throw ConfigurationError.
            var unopened = Assert.Throws<ViperException>(() => write.EndRange(new int[0]));
            write.BeginRange(_algo.FlashMt25Crc32, 1);
            var twice = Assert.Throws<ViperException>(() => write.BeginRange(_algo.FlashMt25Crc32, 1));
            _chip.WriteDataBuffer(page);
            write.BeginWrite(slice);
            write.EndWrite(slice);
            // Flipping the low bit of the expected CRC makes EndRange throw VerifyFail, yet the
            // page is already on the chip, so the CRC is checked only after the data is written.
            var mismatch = Assert.Throws<ViperException>(() => write.EndRange(new[] { (int)Crc32.HashToUInt32(page) ^ 1 }));

            Assert.Equal(ErrorCodes.ConfigurationError, unopened.ErrorCode);
            Assert.Equal(ErrorCodes.ConfigurationError, twice.ErrorCode);
            Assert.Equal(ErrorCodes.VerifyFail, mismatch.ErrorCode);
            Assert.Equal(page, _chip.Flash.Skip(0x100).Take(256));
        }

        [Fact]
        public void FlashVerifyChecksTheCrcOfWhatItReads()
        {
            var verify = _algo.FlashMt25Crc32.Operations.OfType<IConsumeDataV3>().First(o => !o.ModifiesDevice);
            byte[] page = Enumerable.Repeat((byte)0xFF, 256).ToArray();
            var slice = new MultiSlice(page, 1, 0);
            _chip.WriteDataBuffer(page);

            // The first range ends with the right CRC of 256 bytes of 0xFF and passes; the same
            // operation then opens a second range, which fails with CRC 0.
            verify.BeginRange(_algo.FlashMt25Crc32, 0);
            verify.BeginWrite(slice);
            verify.EndWrite(slice);
            verify.EndRange(new[] { (int)Crc32.HashToUInt32(page) });
            verify.BeginRange(_algo.FlashMt25Crc32, 0);
            verify.BeginWrite(slice);
            verify.EndWrite(slice);
            var e = Assert.Throws<ViperException>(() => verify.EndRange(new[] { 0 }));

            Assert.Equal(ErrorCodes.VerifyFail, e.ErrorCode);
        }

        [Fact]
        public void OtpReadAnswersThePageAndBlankCheckRefusesAWrittenOne()
        {
            var read = _algo.Otp.Operations.OfType<IProduceData>().Single();
            var blankCheck = _algo.Otp.BlankCheckOperation.Single();
            var slice = new MultiSlice(new byte[64], 1, 0);
            // The slice holds 64 zero bytes yet this check passes on the fresh chip, and a zero
            // byte counts as written in JobTests, so the blank check reads the chip rather than
            // the slice.
            blankCheck.EndWrite(slice);
            _chip.Otp[63] = 0x5A;

            read.BeginRange(_algo.Otp, 0);
            read.Read(slice);
            var e = Assert.Throws<ViperException>(() => blankCheck.EndWrite(slice));

            Assert.Equal(_chip.Otp.Take(64), slice.Data);
            Assert.Equal(ErrorCodes.BlankCheckError, e.ErrorCode);
        }
    }
}
