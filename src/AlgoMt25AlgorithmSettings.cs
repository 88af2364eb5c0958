using AlgoDioBase;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// The generic SPI settings plus the MT25 settings the operations share. The register and
    /// wear-leveling steps record the states they verified here, for the readbacks that follow.
    /// </summary>
    public class AlgoMt25AlgorithmSettings : StdSpiAlgorithmSettings
    {
        public AlgoMt25AlgorithmSettings(AlgoMt25 algorithm)
        {
            Ref = algorithm;
        }

        /// <summary> The algorithm these settings were built from </summary>
        public AlgoMt25 Ref { get; }

        public bool Support4ByteAddressing { get; set; }

        public bool HasResetPin { get; set; }

        public long OtpPageSize { get; set; }

        public byte ValueVolatileConfRegister { get; set; }

        public byte ValueEnhVolatileConfRegister { get; set; }

        public byte StatusRegisterMask { get; set; }

        public byte[] ConfRegisterMask { get; set; }

        public byte ExtAddressMask { get; set; }

        public bool DoHighLowVerify { get; set; }

        public uint DieCnt { get; set; }

        public uint DieOffset { get; set; }

        public byte StatusRegisterState { get; set; }

        public byte[] ConfigurationState { get; set; }

        public byte WearLevelingState { get; set; }

        /// <summary> The 16-byte unique ID read by AlgoMt25IdCheck </summary>
        public byte[] UniqueId { get; set; }
    }
}
