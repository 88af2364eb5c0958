using AlgoApi;
using AlgoDioBase;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.Generic;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// Base of the MT25 family's algorithms: the members that only MT25 code reads. The
    /// constructor sets the family's 256-byte page and 0xFF blank state and creates the second
    /// pre- and post-region operation lists.
    /// </summary>
    public abstract class AlgoMt25 : StdSpiAlgorithm
    {
        public AlgoMt25()
        {
            PageSize = 256;
            BlankState = 0xFF;
            PreRegionOperationsSet2 = new List<IRun>();
            PostRegionOperationsSet2 = new List<IRun>();
        }

        public AlgoMt25AlgorithmSettings Parameters { get; set; }

        /// <summary> The FPGA API typed to the highest API version supported, set by Init </summary>
        public AlgoFpgaApiv04 FpgaApiV04 { get; set; }

        public AlgoMt25FlashCrc32 FlashMt25Crc32 { get; set; }

        public AlgoMt25Otp Otp { get; set; }

        /// <summary> Supply steps: [0] low, [1] high, [2] nominal </summary>
        public List<IRun> PreRegionOperationsSet2 { get; }

        /// <summary> Register readbacks: [0] registers, [1] wear leveling </summary>
        public List<IRun> PostRegionOperationsSet2 { get; }

        public bool Support4ByteAddressing { get; set; }

        public bool HasResetPin { get; set; }

        public byte[] ConfigurationRegisterMask { get; set; }

        public bool SupportWearLeveling { get; set; }

        public uint DieCnt { get; set; }

        /// <summary> Byte address of the second die; die n starts at n * DieOffset </summary>
        public uint DieOffset { get; set; }

        /// <summary> The password chosen in AlgoMt25Password.Validate </summary>
        public byte[] Password { get; set; }
    }
}
