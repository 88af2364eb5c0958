/*
 * Rechecks a flash device's status and nonvolatile configuration registers against values recorded
 * earlier in the shared settings, without writing anything. It depends on AlgoMt25Register having
 * verified and stored StatusRegisterState and ConfigurationState in the same settings object
 * first. Otherwise the comparison uses whatever those members held before. Write and verify-only
 * jobs do the same two reads, status first, and any failed read or mismatch throws ViperException.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoLorririaMt25
{
    [Serializable]
    public class AlgoMt25VerifyNvRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Device command interface used for both register reads.
        /// </summary>
        private IAlgoFpgaV04 _api;

        /// <summary>
        /// Source of the job operation, the DUT id for log lines, and the expected register values.
        /// </summary>
        private AlgoMt25AlgorithmSettings _parms;


        #region IOperation Member:

        public bool Optional { get { return true; } }
    
        public string Name { get {return "MT25 Device Register Verify";}}

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        #endregion


        /// <summary>
        /// Stores its dependencies and enables the step; it has no configurable values of its own.
        /// </summary>
        public AlgoMt25VerifyNvRegister(IAlgoFpgaV04 api, AlgoMt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;
        }


        #region Methods:

        /// <summary>
        /// Write and verify-only jobs differ only in their log line. Any other job operation,
        /// including a current-state request, does nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.WriteReadVerify:

                    // Indexes ConfigurationState at 0 and 1 for the log, so it needs a two-element
                    // value recorded beforehand.
                    Logger.Info("   DUT{0} - Verify - Device Register {1:X2}, {2:X2} {3:X2} ", _parms.DutId, _parms.StatusRegisterState, _parms.ConfigurationState[0], _parms.ConfigurationState[1]);

                    VerifyStatusRegister();                         // verify Status Register value

                    VerifyNonvolatileConfigurationRegister();        // verify Nonvolatile Configuration Register:

                    break;

                case JobOperation.VerifyOnly:
                    Logger.Info("   DUT{0} - Verify Only - Device Register ",  _parms.DutId);

                    VerifyStatusRegister();                         // verify Status Register value

                    VerifyNonvolatileConfigurationRegister();       // verify Nonvolatile Configuration Register:

                    break;
            }
        }  

        /// <summary>
        /// Compares one byte read against StatusRegisterState, all eight bits. It only throws;
        /// nothing is logged or stored on success.
        /// </summary>
        private void VerifyStatusRegister()
        {
            //------- Read Status Register value, verify it holds the value AlgoMt25Register recorded:
            SQspiCommandParameters cmdReadStatus = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0x000, 0x000);
            spiApiResponse readResponse = _api.ReadDataFifo(cmdReadStatus, 0, 1, 1, out byte[] readData);
            if (readResponse.Fail) 
                throw new ViperException(ErrorCodes.ApiReadError, "Fail to Read Status Register - " + readResponse.ResponseString + " - " + readResponse.ResponseValue.ToString("X") +" " );

            if (readData[0] != _parms.StatusRegisterState)
                throw new ViperException(ErrorCodes.DeviceWriteError, string.Format("Status Register - Bit:[7-0] - Expected: 0x{0:X2} - Actual: 0x{1:X2} ", _parms.StatusRegisterState, readData[0]));
        }

        /// <summary>
        /// Uses the same crosswise comparison as the writing step: the first byte read must equal
        /// ConfigurationState[1], and the second must equal ConfigurationState[0]. Example:
        /// recorded {0xAB, 0xCD} passes when the device returns 0xCD, 0xAB.
        /// </summary>
        private void VerifyNonvolatileConfigurationRegister()
        {
            SQspiCommandParameters cmdReadConfReg = new SQspiCommandParameters("Read Nonvolatile Configuration Register", 0xb5, 1, 0, 1, 0, 0x000, 0x000);
            spiApiResponse ReadRegResponse = _api.ReadDataFifo(cmdReadConfReg, 0, 1, 2, out byte[] readRegData);
            if (ReadRegResponse.Fail) 
                throw new ViperException(ErrorCodes.ApiReadError, "Fail to Read Nonvolatile Configuration Register - " + ReadRegResponse.ResponseString + " - " + ReadRegResponse.ResponseValue.ToString("X") + " ");
            if (readRegData[0] != _parms.ConfigurationState[1] || readRegData[1] != _parms.ConfigurationState[0])
                throw new ViperException(ErrorCodes.DeviceWriteError, string.Format("Nonvolatile Configuration Register - Bit:[7-0] - Expected: {0:X2} {1:X2} - Actual: {2:X2} {3:X2}", _parms.ConfigurationState[0], _parms.ConfigurationState[1], readRegData[1], readRegData[0]));
        }

        #endregion


        #region Validate

        /// <summary>
        /// Makes no checks and returns false, meaning no error.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool result = false;

            //--- Validate all List items: (none at this time)

            return result;  // true if Error
        }

        #endregion


        /// <summary>
        /// Makes no checks and always returns false.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            bool result = false;

            return result;
        }

        #region Framework Persistence

        /// <summary>
        /// These four persistence members return null for every input.
        /// </summary>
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

        #endregion
    }



}
