using System;
using System.IO;
using System.Linq;
using AlgoApi;
using AlgoLorririaMt25;
using Xunit;

// The tests capture standard output, where the algorithm logs, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The algorithm built as the host builds it, with a simulated chip in the socket.</summary>
    public static class Chip
    {
        public static readonly byte[] Serial = Enumerable.Range(0xA0, 16).Select(i => (byte)i).ToArray();

        public static AlgoMt25DSTN NewAlgorithm(out AlgoFpgaApiv04 chip, byte[] chipId = null)
        {
            var algo = new AlgoMt25DSTN();
            byte[] readId = (chipId ?? algo.ChipId).Concat(new byte[] { 0x10 }).Concat(Serial).ToArray();
            chip = new AlgoFpgaApiv04(readId, algo.NumUserPages * algo.PageSize);
            algo.FpgaApi = chip;
            algo.Init();
            return algo;
        }

        /// <summary>A 1 MiB random flash image and a 64-byte OTP image, filled up as the start does.</summary>
        public static byte[][] Images(AlgoMt25DSTN algo)
        {
            var random = new Random(25);
            var flash = new byte[1 << 20];
            var otp = new byte[64];
            random.NextBytes(flash);
            random.NextBytes(otp);
            return new[] { Example.Program.Image(flash, algo.MemoryRegions[0]), Example.Program.Image(otp, algo.MemoryRegions[1]) };
        }

        /// <summary>What the action logs to standard output.</summary>
        public static string Output(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>Reads a register of the chip the way the algorithm does, by its read opcode.</summary>
        public static byte[] Read(AlgoFpgaApiv04 chip, uint opCode, uint length, uint address = 0)
        {
            chip.ReadDataFifo(new SQspiCommandParameters("Test read", opCode, 1, 0, 1, 0, 0, 0), address, 1, length, out byte[] data);
            return data;
        }

        public static void Write(AlgoFpgaApiv04 chip, uint opCode, uint address, params byte[] data)
        {
            chip.WriteCmdFifoData(new SQspiCommandParameters("Test write", opCode, 1, 0, 1, 0, 0, 0), address, data);
        }

        public static byte WearStatus(AlgoFpgaApiv04 chip, uint address)
        {
            Write(chip, 0x9B, address, 0x9C, 0x00, 0x00, 0x00, 0x00);
            return Read(chip, 0x96, 64)[0];
        }
    }
}
