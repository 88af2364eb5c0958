/*
 * Clears two device registers over SPI during an erase-verify job, then reads both back and checks
 * them. Run sends opcode 0x01 with one data byte 0x00 and opcode 0xB1 with two bytes 0xFF 0xFF,
 * and throws a ViperException if either write fails. It then calls the two verify methods, which
 * read the registers with opcodes 0x05 and 0xB5 and throw if the values differ. The remaining
 * interface members return false or null.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using static AlgoApi.AlgoFpgaApi;
using static AlgoApi.PmbusCommandsEnum;

namespace AlgoLorririaMt25
{
    [Serializable]
    public class AlgoMt25ClearRegister : IRun, IOperation
    {
        /// <summary>
        /// Static and shared by every instance; only used to log the values read back.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _api;
        private StdSpiAlgorithmSettings _parms;

        public bool Optional => true;

        public string Name => "MT25 Clear Device Register";

        /// <summary>
        /// The constructor sets this to true. AlgoMt25DSTN.ConstructOperationQueue queues this
        /// operation without checking Enabled, so clearing it does not keep the operation out of
        /// that flow.
        /// </summary>
        public bool Enabled { get; set; }

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public AlgoMt25ClearRegister(IAlgoFpgaV04 api, StdSpiAlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            this.Enabled = true;
        }
        public void Run()
        {
            // For any other JobOperation, Run returns without touching the device. In the DSTN
            // flow, ConstructOperationQueue sets EraseVerify only for a Blank job process, and
            // that is also the only case in which it queues this operation.
            if (_parms.JobOperation == JobOperation.EraseVerify)
            {

                // Writing registers using legacy SPI commands
                SQspiCommandParameters cmd;
                spiApiResponse response;
                cmd = new SQspiCommandParameters("Write Register", 0x01, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                // Writes the single byte 0x00 that VerifyStatusRegister later expects to read
                // back.
                response = _api.WriteCmdFifoData(cmd, 0, new byte[1] { 0x00 }, true, true);
                if (response.Fail)
                    throw new ViperException(ErrorCodes.HardwareTimeout, string.Format(" Failed to write Status Register - Status: {0:X}  ", response.ResponseValue));

                cmd = new SQspiCommandParameters("Write Register", 0xB1, 1, 0, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                // Writes two 0xFF bytes, which VerifyNonvolatileConfigurationRegister checks byte
                // by byte.
                response = _api.WriteCmdFifoData(cmd, 0, new byte[2] { 0xFF, 0xFF }, true, true);
                if (response.Fail)
                    throw new ViperException(ErrorCodes.HardwareTimeout, string.Format(" Failed to write Nonvolatile Configuration Register - Status: {0:X}  ", response.ResponseValue));

                // These checks run only after both writes succeed. The status register is checked
                // first, so a mismatch there throws before the configuration register is read.
                VerifyStatusRegister();
                VerifyNonvolatileConfigurationRegister();
            }

        }

        /// <summary>
        /// Read back and verify status register value
        /// </summary>
        private void VerifyStatusRegister()
        {
            //read status register
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read Status Register",
                                                                    0x05, 1, 0, 1, 0, 0, 0);
            spiApiResponse response;
            byte[] readDatBuf;
            // A failed read throws IdVerificationFailed, while a wrong value below throws
            // HardwareTimeout. Only readDatBuf[0] is examined.
            response = _api.ReadDataFifo(cmd, 0x00, 0x1, 0x1, out readDatBuf);
            if (response.Fail)
                throw new ViperException(ErrorCodes.IdVerificationFailed, $"Fail to Read Status Register - {response.ResponseString} - {response.ResponseValue:X} ");

            // check status register against expected value
            if (readDatBuf[0] != 0x00)
                throw new ViperException(ErrorCodes.HardwareTimeout, $"Status Register - Bit:[7-0] - Expected: 0x00 - Actual: 0x{readDatBuf[0]:X2} ");

            // dbg log
            Logger.Info($"Status Register value from device: 0x{readDatBuf[0]:X2}");
        }

        /// <summary>
        /// Read back and verify configuration register value
        /// </summary>
        private void VerifyNonvolatileConfigurationRegister()
        {
            //read nonvolatile configuration register
            SQspiCommandParameters cmd = new SQspiCommandParameters("Read Nonvolatile Configuration Register",
                                                                    0xB5, 1, 0, 1, 0, 0, 0);
            spiApiResponse response;
            byte[] readDatBuf;
            // Same read pattern as VerifyStatusRegister, with 0x2 in place of 0x1, and both
            // returned bytes are indexed.
            response = _api.ReadDataFifo(cmd, 0x00, 0x1, 0x2, out readDatBuf);
            if (response.Fail)
                throw new ViperException(ErrorCodes.IdVerificationFailed, $"Fail to Read Nonvolatile Configuration Register - {response.ResponseString} - {response.ResponseValue:X} ");

            // check nonvolatile configuration register against expected value
            if (readDatBuf[0] != 0xFF || readDatBuf[1] != 0xFF)
                throw new ViperException(ErrorCodes.HardwareTimeout, $"Nonvolatile Configuration Register - Bit:[7-0] - Expected: FF FF - Actual: {readDatBuf[0]:X2} {readDatBuf[1]:X2}");

            // dbg log
            Logger.Info($"Nonvolatile Configuration Register value from device: 0x{readDatBuf[0]:X2} {readDatBuf[1]:X2}");
        }

        /// <summary>
        /// Validate and Test always report false, and GetData, PutData, Get and Put always return
        /// null, so this operation exposes no data.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
