using System.Linq;
using AlgoApi;
using AlgoLorririaMt25;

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
    }
}
