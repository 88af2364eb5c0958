/*
 * Sets, verifies or reads the one-byte protection-mode value of a flash device's sector protection
 * register, depending on the shared job operation. A write job sends the selected enum value
 * followed by 0xFF. It then reads one byte back and requires it to equal the selection. A
 * verify-only job does only that read-back. The selection is the only configurable value and
 * defaults to the no-lock choice; Validate makes no checks.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ViperExceptions;

namespace AlgoLorririaMt25
{
    [System.Serializable]
    public class AlgoMt25SectorProtectionRegister : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Device command interface supplied by the constructor; the write and both reads use it.
        /// </summary>
        private IAlgoFpgaV04 _api;

        /// <summary>
        /// Only JobOperation is read from these settings; nothing is stored back into them.
        /// </summary>
        private AlgoMt25AlgorithmSettings _parms;

        #region IOperation Member:

        public bool Optional { get { return true; } }
    
        public string Name {get {return "MT25 Device Security Setup";}}

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        #endregion

        /// <summary>
        /// Enables the step and selects the no-lock value 0xFF, so a write job left at the default
        /// asks for no lock.
        /// </summary>
        public AlgoMt25SectorProtectionRegister(IAlgoFpgaV04 api, AlgoMt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;

            //// ---- Initial Values as Place Holder:
            ProtectionTypeSelection = ProtectionType.DefaultPersistentProtection;
        }

        #region User Parameters:

        /// <summary>
        /// Each member's numeric value is the exact byte that is written and expected back, and its
        /// Description text labels the choice.
        /// </summary>
        public enum ProtectionType
        {
            [Description("0xFF: No Lock Selected (Default)")]
            DefaultPersistentProtection = 0xFF, //Default
            [Description("0xFD: Select Persistent Protection Lock (OTP)")]
            PersistentProtectionMode = 0xFD,
            [Description("0xFB: Select Password Protection Lock (OTP)")]
            PasswordProtectionMode = 0xFB,
        }
        #endregion

        #region Data Members:
        //-----  Devices Specific Features:
        byte _readCommand = 0x2D;
        /// <summary>
        /// Opcode for the write in Run; the read opcode in _readCommand serves both
        /// VerifyAspRegister and the current-state read.
        /// </summary>
        byte _writeCommand = 0x2C;
        byte _readAspRegCommand = 0x2D;
        byte _readPassRegCommand = 0x27;
        byte _writePassRegCommand = 0x28;


        /// <summary>
        /// The enum value chosen here is cast to a byte whenever it is written or compared.
        /// </summary>
        [Configurable("Sector Protection Security Register", ConfigurationAccess.Test, "See Notes for more info... ", ConfigurationPresentation.Default)]
        public ProtectionType ProtectionTypeSelection { get; set; }

        #endregion

        #region Methods:

        /// <summary>
        /// Handles three job operations and ignores any other; every failure throws ViperException.
        /// </summary>
        public void Run()
        {

            switch (_parms.JobOperation)
            {
                case JobOperation.WriteReadVerify:

                    //------ Write - Sector Protection Security Register
                    SQspiCommandParameters cmdWriteSecReg = new SQspiCommandParameters("Write Sector Protection Security Register", _writeCommand, 1, 0, 1, 0, 0x000, 0x000, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
                    // Two bytes go out: the selection byte, then 0xFF. Example:
                    // PasswordProtectionMode sends 0xFB, 0xFF. The write is always followed by a
                    // read-back check.
                    spiApiResponse response = _api.WriteCmdFifoData(cmdWriteSecReg, 0, new byte[] { (byte)ProtectionTypeSelection, 0xff });
                    if (response.Fail) throw new ViperException(ErrorCodes.DeviceWriteError, "Failed to Write Sector Protection Security Register - " + response.ResponseString);

                    // ---- verify if write was successful
                    VerifyAspRegister();

                    break;

                case JobOperation.VerifyOnly:
                    // Checks the device against the selection without writing.
                    VerifyAspRegister();

                    break;

                case JobOperation.CurrentState:

                    //-- Read current state of Registers and update GUI:
                    SQspiCommandParameters cmdReadSecReg = new SQspiCommandParameters("Read Sector Protection Security Register", _readCommand, 1, 0, 1, 0, 0x000, 0x000);
                    // Logs the single byte read and leaves ProtectionTypeSelection unchanged.
                    spiApiResponse ReadRegResponse = _api.ReadDataFifo(cmdReadSecReg, 0, 1, 1, out byte[] readRegData);
                    if (ReadRegResponse.Fail) throw new ViperException(ErrorCodes.ApiReadError, "Failed to Read Sector Protection Security Register - " + ReadRegResponse.ResponseString);
                    Logger.Info("Read - Sector Protection Security Register (Protection Type Mode): {0}", readRegData[0].ToString("X2"));

                    break;
            }
        }

        /// <summary>
        /// Reads one byte with _readCommand and throws DataVerify, not a write error, when it
        /// differs from the selection. Example: selection 0xFD against a read of 0xFF fails with
        /// Expected:0xFD and Actual:0xFF. It logs only on a match.
        /// </summary>
        private void VerifyAspRegister()
        {
            //------- Verify - Sector Protection Security Register
            SQspiCommandParameters cmdReadSecReg = new SQspiCommandParameters("Read Sector Protection Security Register", _readCommand, 1, 0, 1, 0, 0x000, 0x000);
            spiApiResponse ReadRegResponse = _api.ReadDataFifo(cmdReadSecReg, 0, 1, 1, out byte[] readRegData);
            if (ReadRegResponse.Fail) 
                throw new ViperException(ErrorCodes.ApiReadError, "Failed to Read Sector Protection Security Register - " + ReadRegResponse.ResponseString);
            if ((byte)ProtectionTypeSelection != readRegData[0])
                throw new ViperException(ErrorCodes.DataVerify, string.Format("Verify Protection Type, Sector Protection Security Register - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X}",
                                                                                (byte)ProtectionTypeSelection, readRegData[0]));
            Logger.Info("SectorProtectionSecurity Register: {0:X2}", readRegData[0]);
        }

        #endregion

        #region Validate

        /// <summary>
        /// Makes no checks, never adds to errors and returns false, meaning no error.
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
