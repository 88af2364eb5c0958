/*
 * Writes, reads back and checks, or only reads and logs, one configurable byte of the device's
 * extended address register through the FPGA QSPI command interface. The job operation in the
 * shared algorithm settings chooses the action. Run branches on JobOperation: PROGRAM sends the
 * write command and then calls VerifyRegister, PROGRAM_VERIFY only calls VerifyRegister, and
 * CurrentState reads and logs without comparing. Validate checks the configured byte against the
 * settings' usable-bit mask, and the remaining interface members return fixed false or null
 * values.
 */
using System;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// Runs as a device setup step: it writes the register for PROGRAM, reads it back for PROGRAM
    /// and PROGRAM_VERIFY, and only logs it for CurrentState.
    /// </summary>
    [Serializable]
    public class AlgoMt25ExtendedAddressRegister : IRun, IOperation
    {
        #region Private fields

        /// <summary>
        /// FPGA API used for every command FIFO write and data FIFO read; set once by the
        /// constructor.
        /// </summary>
        private IAlgoFpgaV04 _api;
        /// <summary>
        /// Algorithm settings: Run reads JobOperation from it and Validate reads ExtAddressMask.
        /// </summary>
        private AlgoMt25AlgorithmSettings _parms;

        #endregion

        #region IRun implementation

        /// <summary>
        /// Fixed IRun flags: the step is optional, reports that it modifies the device, and is not
        /// run serially; only Enabled can be changed.
        /// </summary>
        public bool Optional { get { return true; } }
        public string Name { get { return "MT25 Device Register Setup"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        /// <summary>
        /// Set true by the constructor; writable so the step can be switched off.
        /// </summary>
        public bool Enabled { get; set; }

        #endregion

        #region ExtendedAddressReg

        /// <summary>
        /// The byte that PROGRAM writes and VerifyRegister expects. All eight bits are sent, and
        /// Validate rejects any bit that is not set in the settings' ExtAddressMask.
        /// </summary>
        [Configurable(@"Extended Address Register (Bit: 7-0)",
                  ConfigurationAccess.RWAccess,
                  @"See Notes for more info... ",
                  ConfigurationPresentation.Visible)]
        public byte ExtendedAddressReg { get; set; }
        #endregion

        #region Initializing

        /// <summary>
        /// Stores the API and settings as given and enables the step. The register value starts at
        /// 0x00, which passes Validate for any mask because zero has no bits set.
        /// </summary>
        public AlgoMt25ExtendedAddressRegister(IAlgoFpgaV04 api, AlgoMt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;

            ExtendedAddressReg = 0x00;
        }
        #endregion

        #region IOperation implementation


        /// <summary>
        /// PROGRAM writes and then verifies, so a wrong device value surfaces as a VerifyFail
        /// exception from this same call. Any operation not listed falls out of the switch without
        /// device access.
        /// </summary>
        public void Run()
        {
            switch(_parms.JobOperation)
            {
                case JobOperation.PROGRAM:

                    // One opcode byte, no address, no dummy bytes and one data byte, so the
                    // command carries only the register value; the five trailing arguments are
                    // passed through to the command parameters as written.
                    SQspiCommandParameters cmdPar = new SQspiCommandParameters("Write Extended Address Register",    // string MemOpName
                                                                                    0xC5U,                           // uint opCode
                                                                                    1U,                              // uint OpCodeLength
                                                                                    0U,                              // uint AddressLength
                                                                                    1U,                              // uint DataLength
                                                                                    0U,                              // uint DummyByteLength1
                                                                                    0U,                              // uint DummyByteLength2
                                                                                    0U,                              // uint DummyByteLength3
                                                                                    0x05U,
                                                                                    0x06U,
                                                                                    0xFFFFFFFEU,
                                                                                    0U,
                                                                                    0xFFFFFFFFU);
                    // Sends the single configured byte; what the device actually holds is checked
                    // by the read-back in VerifyRegister that follows.
                    _api.WriteCmdFifoData(cmdPar,
                                          0,
                                          new[] { ExtendedAddressReg },
                                          true, true);
                    VerifyRegister();
                    break;
                case JobOperation.PROGRAM_VERIFY:
                    VerifyRegister();
                    break;
                // Only CurrentState reaches this read-and-log branch; any other operation does
                // nothing.
                case JobOperation.CurrentState:
                    // Same one-byte read command that VerifyRegister builds, but here the value is
                    // only logged, never compared with ExtendedAddressReg.
                    SQspiCommandParameters cmdParRead = new SQspiCommandParameters("Read Extended Address Register",  // string MemOpName
                                                                                   0xC8U,                            // uint opCode
                                                                                   1U,                               // uint OpCodeLength
                                                                                   0U,                               // uint AddressLength
                                                                                   1U,                               // uint DataLength
                                                                                   0U,                               // uint DummyByteLength1
                                                                                   0U,                               // uint DummyByteLength2
                                                                                   0U);                              // uint DummyByteLength3
                    byte[] readData;
                    spiApiResponse sRespRead = _api.ReadDataFifo(cmdParRead,
                                                                0U,
                                                                1U,
                                                                1U,
                                                                out readData);
                    // A failed read stops the step with a General error carrying the API's
                    // response text and its code in hex.
                    if (sRespRead.Fail)
                    {
                        throw new ViperException(ErrorCodes.General,
                                               $"Fail to Read Extended Address Register - {sRespRead.ResponseString} - {sRespRead.ResponseValue:X} ");
                    }
                    // The byte is logged as two hex digits, e.g. 0x03 prints as 03.
                    Logger.Info ($"Read - Extended Address Register: {readData[0] :X2}");
            break ;
            }
        }
        #endregion

        /// <summary>
        /// One logger shared by all instances of this class.
        /// </summary>
        protected static readonly DAIOLogger      Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Issues a one-byte read and compares it with ExtendedAddressReg. A failed transfer throws
        /// General, a mismatch throws VerifyFail naming the expected and actual bytes, and a match
        /// is logged. It runs after the PROGRAM write and on its own for PROGRAM_VERIFY.
        /// </summary>
        private void VerifyRegister()
        {
            SQspiCommandParameters cmdParRead = new SQspiCommandParameters("Read Extended Address Register",  // string MemOpName
                                                                            0xC8U,                            // uint opCode
                                                                            1U,                               // uint OpCodeLength
                                                                            0U,                               // uint AddressLength
                                                                            1U,                               // uint DataLength
                                                                            0U,                               // uint DummyByteLength1
                                                                            0U,                               // uint DummyByteLength2
                                                                            0U);                              // uint DummyByteLength3
            byte[] readData;
            spiApiResponse sRespRead = _api.ReadDataFifo(cmdParRead,
                                                        0U,
                                                        1U,
                                                        1U,
                                                        out readData);
            if (sRespRead.Fail)
            {
                throw new ViperException(ErrorCodes.General,
                                       $"Fail to Read Extended Address Register - {sRespRead.ResponseString} - {sRespRead.ResponseValue:X} ");
            }

            // All eight bits must match: e.g. expected 0x01 and read 0x00 throws with Expected:
            // 0x01 - Actual: 0x00.
            if (readData[0] != ExtendedAddressReg)
            {
                throw new ViperException(ErrorCodes.VerifyFail,
                                       $"Extended Address Register - Bit:[7-0] - Expected: 0x{ExtendedAddressReg:X2} - Actual: 0x{readData[0]:X2} ");
            }
            Logger.Info ($"Extended Address Register: 0x{ExtendedAddressReg:X2}");
        }
        /// <summary>
        /// Check that register values remain within the appropriate range, otherwise -> Error.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // True is returned only when an error was added to the collection.
            bool errorFlag = false;

            // A value passes only if each of its set bits is also set in the mask, because OR-ing
            // in any other bit changes the result. With mask 0x03, value 0x02 gives 0x03 and
            // passes, while 0x04 gives 0x07 and is reported.
            if ((ExtendedAddressReg | _parms.ExtAddressMask) != _parms.ExtAddressMask)
            {
                errors.Add(new DriverValidationError(AlgoErrors.ParameterOutOfRange,
                                                             $"Invalid value in Extended Address Register - Value:0x{ExtendedAddressReg:X2} - Usable bit Mask:0x{_parms.ExtAddressMask:X2} "));
                errorFlag = true;
            }
            return errorFlag;
        }
        /// <summary>
        /// This method returns true if some errors were found in the property and false if no errors were found.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }
        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }
        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }
        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }
    }

}
