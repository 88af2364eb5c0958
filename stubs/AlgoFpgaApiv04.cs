// Stand-in for the programmer hardware: a simulated programmer with an MT25 serial NOR flash in its
// socket. A plain model of the chip, driven only by the commands the algorithm sends.
using System;
using System.Collections.Generic;
using System.IO.Hashing;

namespace AlgoApi
{
    public class AlgoFpgaApiv04 : AlgoFpgaApi, IAlgoFpgaV04
    {
        // Register write opcode -> the read opcode the register is kept under.
        private static readonly Dictionary<uint, uint> WriteToRead = new Dictionary<uint, uint>
        {
            { 0x01, 0x05 }, { 0xB1, 0xB5 }, { 0x2C, 0x2D }, { 0x28, 0x27 }, { 0xC5, 0xC8 }
        };

        private readonly Dictionary<uint, byte[]> _registers;
        private readonly Dictionary<uint, byte> _wearStatus = new Dictionary<uint, byte>();
        private readonly Crc32 _crc = new Crc32();
        private DutCrcMode _crcMode = DutCrcMode.NeverLoad;
        private uint _wearAddress;
        private byte[] _buffer = Array.Empty<byte>();
        private spiApiResponse _lastResult = Ok();

        public AlgoFpgaApiv04(byte[] readIdData, long flashBytes)
        {
            Flash = Blank(flashBytes);
            Otp = Blank(65);
            _registers = new Dictionary<uint, byte[]>
            {
                { 0x05, new byte[] { 0x00 } },
                { 0xB5, Blank(2) },
                { 0x2D, Blank(2) },
                { 0x27, Blank(8) },
                { 0xC8, new byte[] { 0x00 } },
                { 0x70, new byte[] { 0x80 } },
                { 0x9F, readIdData }
            };
        }

        /// <summary>The flash array of the chip in the socket.</summary>
        public byte[] Flash { get; }

        /// <summary>The OTP array: 64 data bytes, then the control byte at 0x40.</summary>
        public byte[] Otp { get; }

        /// <summary>The supply the programmer applies, in millivolts (0 when powered down).</summary>
        public int SupplyMillivolts { get; set; }

        public spiApiResponse WriteCmdFifoData(SQspiCommandParameters cmd, uint address, byte[] data, bool waitWhile = true, bool pollBUSY = true)
        {
            if (cmd.OpCode == 0x42)
            {
                if (address + data.Length > Otp.Length)
                    return Fail(address, "OTP address out of range");
                for (int i = 0; i < data.Length; i++)
                    Otp[address + i] &= data[i];
            }
            else if (cmd.OpCode == 0x9B && data.Length > 0 && data[0] == 0x9C)
                _wearAddress = address;
            else if (cmd.OpCode == 0x9B && data.AsSpan().SequenceEqual(new byte[] { 0x17, 0x01, 0xFE }))
                _wearStatus[address] = 0x00;
            else if (WriteToRead.TryGetValue(cmd.OpCode, out uint readOpCode))
                _registers[readOpCode] = (byte[])data.Clone();
            else
                return Unknown(cmd);
            return Ok();
        }

        public spiApiResponse ReadDataFifo(SQspiCommandParameters cmd, uint address, uint count, uint length, out byte[] data)
        {
            byte[] source;
            if (cmd.OpCode == 0x4B)
                source = Otp.AsSpan((int)Math.Min(address, (uint)Otp.Length)).ToArray();
            else if (cmd.OpCode == 0x96)
            {
                source = new byte[64];
                source[0] = _wearStatus.GetValueOrDefault(_wearAddress, (byte)0x01);
            }
            else if (!_registers.TryGetValue(cmd.OpCode, out source))
            {
                data = Array.Empty<byte>();
                return Unknown(cmd);
            }
            // Bytes past the end of the register read as 0xFF.
            data = Blank(length);
            Array.Copy(source, data, Math.Min(source.Length, data.Length));
            return Ok();
        }

        public void ResetCommandInterface()
        {
        }

        public spiApiResponse EraseDevice(SQspiCommandParameters cmd, uint count, uint size, uint address, uint stride)
        {
            _lastResult = Ok();
            for (long block = 0; block < count; block++)
            {
                long start = address + block * stride;
                if (start + size > Flash.Length)
                    return _lastResult = Fail((uint)start, "erase address out of range");
                Array.Fill(Flash, (byte)0xFF, (int)start, (int)size);
            }
            return _lastResult;
        }

        /// <summary>The host streams the slice data into the programmer's buffer.</summary>
        public void WriteDataBuffer(byte[] data)
        {
            _buffer = data;
        }

        /// <summary>Programs the buffer at sliceOffset; programming only clears bits.</summary>
        public spiApiResponse BeginWriteData(SQspiCommandParameters cmd, long numSlices, long cmdAndOffsetSize, long sliceOffset, long sliceSize)
        {
            long length = numSlices * sliceSize;
            if (sliceOffset + length > Flash.Length || length > _buffer.Length)
                return _lastResult = Fail((uint)sliceOffset, "write address out of range");
            for (long i = 0; i < length; i++)
                Flash[sliceOffset + i] &= _buffer[i];
            if (_crcMode == DutCrcMode.CalcWriteData)
                _crc.Append(_buffer.AsSpan(0, (int)length));
            return _lastResult = Ok();
        }

        /// <summary>Compares the chip with the buffer; EndVerifyData answers the first differing address.</summary>
        public spiApiResponse BeginVerifyData(SQspiCommandParameters cmd, long numSlices, long cmdAndOffsetSize, long sliceSize, long sliceOffset, long stride)
        {
            _lastResult = Ok();
            for (long slice = 0; slice < numSlices; slice++)
            {
                long chip = sliceOffset + slice * stride;
                long buffered = slice * sliceSize;
                if (chip + sliceSize > Flash.Length || buffered + sliceSize > _buffer.Length)
                    return _lastResult = Fail((uint)chip, "verify address out of range");
                var read = Flash.AsSpan((int)chip, (int)sliceSize);
                if (_crcMode == DutCrcMode.VerifyReadData)
                    _crc.Append(read);
                int differs = read.CommonPrefixLength(_buffer.AsSpan((int)buffered, (int)sliceSize));
                if (differs < sliceSize && !_lastResult.Fail)
                    _lastResult = Fail((uint)(chip + differs), $"data differs at address 0x{chip + differs:X8}");
            }
            return Ok();
        }

        public override spiApiResponse EndVerifyData(uint timeoutMs)
        {
            return _lastResult;
        }

        public spiApiResponse ReadData(SQspiCommandParameters cmd, uint address, uint numSlices, uint sliceSize, uint stride, byte[] data, uint timeoutMs)
        {
            for (long slice = 0; slice < numSlices; slice++)
            {
                long chip = address + slice * stride;
                if (chip + sliceSize > Flash.Length)
                    return Fail((uint)chip, "read address out of range");
                Array.Copy(Flash, chip, data, slice * sliceSize, sliceSize);
            }
            return Ok();
        }

        /// <summary>Restarts the CRC-32 register and selects what it takes in.</summary>
        public void SetCrcLoadValue(uint value, DutCrcMode mode)
        {
            _crc.Reset();
            _crcMode = mode;
        }

        public uint GetCrcResultRegisterValue()
        {
            return _crc.GetCurrentHashAsUInt32();
        }

        private static byte[] Blank(long length)
        {
            var data = new byte[length];
            Array.Fill(data, (byte)0xFF);
            return data;
        }

        private static spiApiResponse Ok() => new spiApiResponse(false);

        private static spiApiResponse Fail(uint address, string text) => new spiApiResponse(true, address, text);

        private static spiApiResponse Unknown(SQspiCommandParameters cmd) => new spiApiResponse(true, cmd.OpCode, $"0x{cmd.OpCode:X2}");
    }
}
