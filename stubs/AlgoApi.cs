// Stand-in for the device programmer's FPGA API library: command parameters, responses and the
// API types the algorithm talks to. AlgoFpgaApiv04.cs holds the simulated programmer itself.
using System;
using System.Linq;

namespace AlgoApi
{
    /// <summary>An SPI command; the stand-in keeps only what the simulated chip looks at.</summary>
    public class SQspiCommandParameters
    {
        public SQspiCommandParameters(string memOpName, uint opCode, uint opCodeLength, uint addressLength,
                                      uint dataLength, uint dummyByteLength1, uint dummyByteLength2,
                                      uint dummyByteLength3, uint pollOpCode = 0, uint writeEnableOpCode = 0,
                                      uint pollMask = 0, uint pollExpected = 0, uint errorMask = 0)
        {
            Name = memOpName;
            OpCode = opCode;
        }

        public string Name { get; }
        public uint OpCode { get; }
    }

    public class spiApiResponse
    {
        public spiApiResponse(bool fail, uint responseValue = 0, string responseString = "")
        {
            Fail = fail;
            ResponseValue = responseValue;
            ResponseString = responseString;
        }

        public bool Fail { get; }
        public uint ResponseValue { get; }
        public string ResponseString { get; }
    }

    public enum DutCrcMode { NeverLoad, CalcWriteData, VerifyReadData }

    public enum VoltageLevel { V1800 = 1800 }

    public enum ClockFrequency { FREQ_25MHz }

    public enum PmbusCommandsEnum { }

    public interface IAlgoFpgaV04
    {
        spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool waitWhile = true, bool pollBUSY = true);
        spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, uint count, uint length, out byte[] data);
        void ResetCommandInterface();
    }

    public abstract class AlgoFpgaApi
    {
        /// <summary>Answers the result of the last erase, write or verify.</summary>
        public abstract spiApiResponse EndVerifyData(uint timeoutMs);

        /// <summary>The text, then the bytes as two-digit hex, space apart.</summary>
        public string CreateStringFromBuffer(string text, byte[] data)
        {
            return text + string.Join(" ", data.Select(b => b.ToString("X2")));
        }
    }
}
