/*
 * Programs, verifies or reads one OTP array control byte on the device, depending on the job
 * operation in the shared settings. Run builds a program or read command whose form depends on
 * Support4ByteAddressing and sends it through the FPGA API. Any failed transfer raises a
 * ViperException. After a successful program, the byte is read back by VerifyByte and compared
 * with OtpControlByte. The Read job only logs the value it finds.
 */
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ViperExceptions;
using DataIO.Viper.DriverBase.Configurables;
using AlgoBase.AlgoExtensions;
using AlgoFoundation;
using System.Threading;

namespace AlgoLorririaMt25
{
    [Serializable]
    public class AlgoMt25OtpControlByte : IRun
    {
        /// <summary>
        /// The numeric value of each member is the raw byte written to and expected from the
        /// device, so casting the enum to byte gives the data directly.
        /// </summary>
        public enum ProtectionType
        {
            [Description("0xFF: No Lock Selected (Default)")]
            ControlUnlock = 0xFF,

            [Description("0xFE: Lock Selected (OTP)")]
            ControlLock = 0xFE

        }

        #region Contructors

        IAlgoFpgaV04 _api;
        AlgoMt25AlgorithmSettings _parms;

        /// <summary>
        /// OtpControlByte starts as ControlUnlock, so an unchanged Program job writes and then
        /// expects 0xFF.
        /// </summary>
        public AlgoMt25OtpControlByte(IAlgoFpgaV04 api, AlgoMt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            this.Enabled = true;
            OtpControlByte = ProtectionType.ControlUnlock;
        }

        #endregion

        #region IOperation Implementations

        public bool Optional => true;

        public string Name => "MT25 OTP Control Byte";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        #endregion


        #region Customer Configurables

        /// <summary>
        /// The same value is the data written in Program and the expected value in Verify.
        /// </summary>
        [Configurable("OTP Array Control Byte"
            , ConfigurationAccess.Public
            , "See Notes for more info... "
            , ConfigurationPresentation.Default)]
        public ProtectionType OtpControlByte { get; set; }

        #endregion

        #region Run Implementation

        public void Run()
        {
            // JobOperation values other than Program, Verify and Read match no case and leave the
            // device untouched.
            switch (_parms.JobOperation) 
            {
                case JobOperation.Program:
                    // The 4-byte variant differs only in the argument that goes from 3 to 4; both
                    // variants target address 0x40, like the reads below.
                    var command = new SQspiCommandParameters("Program OTP Array Control Byte", 0x42, 0x1, 0x1, 0x1, 3, 0, 0, 5, 6, 0xFFFFFFFE, 0, uint.MaxValue);
                    if (_parms.Support4ByteAddressing)
                    {
                        command = new SQspiCommandParameters("Program OTP Array Control Byte", 0x42, 0x1, 0x1, 0x1, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0, uint.MaxValue);
                    }

                    // The enum is cast to byte, giving 0xFE or 0xFF; the call waits
                    // and polls BUSY so the readback below sees the finished write.
                    var resultsprg = _api.WriteCmdFifoData(command, 0x00000040, new byte[] { (byte)OtpControlByte }, waitWhile:true, pollBUSY:true);
                    // The failure message shows the device status value in hex.
                    if (resultsprg.Fail) 
                    {
                        throw new ViperException(ErrorCodes.ProgramError, $" Failed to write OTP Array Control Byte - Status: {resultsprg.ResponseValue:X}");
                    }

                    // A successful write can still fail the job here, with VerifyError, if the
                    // byte read back differs from the one written.
                    VerifyByte();

                    break;
                case JobOperation.Verify:
                    VerifyByte();
                    break;
                case JobOperation.Read:
                    // This is the same read that VerifyByte builds, but this path only logs the
                    // result and never compares it.
                    var commandrd = new SQspiCommandParameters("Read OTP Array Control Byte", 0x4B, 0x1, 0x1, 0x1, 3, 0, 0x08);
                    if (_parms.Support4ByteAddressing)
                    {
                        commandrd = new SQspiCommandParameters("Read OTP Array Control Byte", 0x4B, 0x1, 0x1, 0x1, 4, 0, 0x08);
                    }

                    // Only controlByteData[0] is used afterwards.
                    var resultsrd = _api.ReadDataFifo(commandrd, 0x00000040, 1, 1, out var controlByteData);

                    if (resultsrd.Fail)
                    {
                        throw new ViperException(ErrorCodes.HardwareError, "Failed to Read OTP Array Control Byte - " + resultsrd.ResponseString);
                    }

                    Logger.Info($"Read - OTP Array Control Byte: {controlByteData[0]:X2}");


                    break;
            }
            
        }

        /// <summary>
        /// Reads back the control byte and fails in one of two ways: HardwareError if the transfer
        /// fails, VerifyError on a mismatch. For example, with ControlLock configured, a device
        /// returning 0xFF gives "Expected:0xFE - Actual:0xFF".
        /// </summary>
        private void VerifyByte() 
        {
            var commandrd = new SQspiCommandParameters("Read OTP Array Control Byte", 0x4B, 0x1, 0x1, 0x1, 3, 0, 0x08);
            if (_parms.Support4ByteAddressing)
            {
                commandrd = new SQspiCommandParameters("Read OTP Array Control Byte", 0x4B, 0x1, 0x1, 0x1, 4, 0, 0x08);
            }

            var resultsrd = _api.ReadDataFifo(commandrd, 0x00000040, 1, 1, out var controlByteData);

            if (resultsrd.Fail)
            {
                throw new ViperException(ErrorCodes.HardwareError, "Failed to Read OTP Array Control Byte - " + resultsrd.ResponseString);
            }

            if ((byte)OtpControlByte != controlByteData[0])
            {
                throw new ViperException(ErrorCodes.VerifyError, $" Failed to Verify OTP Array Control Byte: Expected:0x{(byte)OtpControlByte:X2} - Actual:0x{controlByteData[0]:X2} ");
            }

            Logger.Info($"OTP Array Control Byte: {controlByteData[0]:X2}");

        }

        #endregion

        #region Validate and Test Implmentation

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Adds no errors and returns false, so this operation has no settings to reject.
            return false;
        }

        /// <summary>
        /// Test as a stand alone function if any.
        /// </summary>
        /// <returns></returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IConfigurableObject implementation

        /// <summary>
        /// These IConfigurableObject members have no behaviour here; each returns null.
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

        /// <summary>
        /// One logger is shared by every instance of the class.
        /// </summary>
        static protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
