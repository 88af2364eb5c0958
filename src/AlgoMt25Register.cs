/*
 * Writes, verifies or reads back two configuration registers of a flash device through a command
 * FIFO interface. Which of these happens depends on the job operation in the shared settings. A
 * write job writes the nonvolatile configuration register, then the status register, and then
 * reads both back and compares them. A verify-only job does only the read-back. Each successful
 * verification stores the checked value in the settings object, where AlgoMt25VerifyNvRegister
 * later compares the device against it. Validate checks the configured values against bit rules
 * and returns true when it has added at least one error.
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
    public class AlgoMt25Register : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Device command interface supplied by the constructor; every register read and write in
        /// this class goes through it.
        /// </summary>
        private IAlgoFpgaV04 _api;

        /// <summary>
        /// Shared settings: they supply the job operation, plus the status mask and page count that
        /// Validate uses, and they receive the verified register values.
        /// </summary>
        private AlgoMt25AlgorithmSettings _parms;


        #region IOperation Member:

        /// <summary>
        /// Fixed answers to the operation interface: the step is optional, modifies the device and
        /// is not marked to run serially.
        /// </summary>
        public bool Optional { get { return true; } }
    
        public string Name { get {return "MT25 Device Register Setup";}}

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        /// <summary>
        /// Public setter; the constructor turns it on.
        /// </summary>
        public bool Enabled { get; set; }

        #endregion

        #region Data Members:


        //---- MT24KY and MT25QU:
        [Configurable("Status Register (Bit: 7-0)", ConfigurationAccess.Test, "See Notes for more info... ", ConfigurationPresentation.HexByte)]
        public byte StatusReg { get; set; }

        /// <summary>
        /// Two bytes, kept in the order the setting presents them. Run sends and compares them
        /// reversed, element 1 first. Every method here indexes elements 0 and 1, so a shorter
        /// array throws IndexOutOfRangeException.
        /// </summary>
        [Configurable("Nonvolatile Configuration Register (Bit: 15-0)", ConfigurationAccess.Test, "See Notes for more info... ", ConfigurationPresentation.HexByteArray)]
        public byte[] NonVolatileConfReg { get; set; }

        #endregion


        /// <summary>
        /// Stores the dependencies and sets placeholder values: status 0x00 and configuration
        /// {0xFF, 0xFF}. Both pass every check in Validate for any mask and page count.
        /// </summary>
        public AlgoMt25Register(IAlgoFpgaV04 api, AlgoMt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;

            Enabled = true;

            //// ---- Initial Values as Place Holder:
            StatusReg = 0x00;
            NonVolatileConfReg = new byte[] { 0xff, 0xff };
        }


        #region Methods:

        /// <summary>
        /// Dispatches on _parms.JobOperation; a value other than the three handled cases does
        /// nothing. Each failed device call or mismatch throws ViperException, so the job stops at
        /// the first problem.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.WriteReadVerify:

                    //------ Write - Nonvolatile Configuration Register:
                    SQspiCommandParameters cmdWriteConfReg = new SQspiCommandParameters("Write Configuration Register", 0xb1, 1, 0, 1, 0, 0x000, 0x000, 0x70, 0x06, 0xFFFFFF7F, 0x80, 0xFFFFFF89);
                    // The pair is sent element 1 first, so a setting of {0xAB, 0xCD} goes out as
                    // 0xCD, 0xAB. On failure the flag register is read only to add detail to the
                    // message. If that read also fails, its ApiReadError is thrown in place of the
                    // write error.
                    if (_api.WriteCmdFifoData(cmdWriteConfReg, 0, new byte[] { NonVolatileConfReg[1], NonVolatileConfReg[0] }).Fail)
                    {
                        byte flagReg = ReadFlagRegister();
                        throw new ViperException(ErrorCodes.DeviceWriteError, String.Format(" Failed to write Nonvolatile Configuration Register - Flag Register:0x{0:X2} to value: 0x{1:X4} - ?!invalid value!?  ", flagReg, BitConverter.ToString(NonVolatileConfReg)));
                    };

                    // Written after the configuration register, so if this write fails, the
                    // configuration register may already hold its new value.
                    SQspiCommandParameters cmdWriteStatReg = new SQspiCommandParameters("Write Status Register", 0x01, 1, 0, 1, 0, 0x000, 0x000, 0x70, 0x06, 0xFFFFFF7F, 0x80, 0xFFFFFF89);
                    if (_api.WriteCmdFifoData(cmdWriteStatReg, 0, new byte[] { StatusReg }).Fail)
                    {
                        byte flagReg = ReadFlagRegister();
                        throw new ViperException(ErrorCodes.DeviceWriteError, String.Format(" Failed to write Status Register value: {0:X2} - Status:0x{1:X8} ", StatusReg, flagReg));
                    };

                    // Both checks run only after both writes. The status check comes first, so a
                    // status mismatch throws before the configuration register is compared or
                    // recorded.
                    VerifyStatusRegister();                         // verify Status Register value was written
                    VerifyNonvolatileConfigurationRegister();        // verify Nonvolatile Configuration Register:

                    break;

                // Reads and compares the device against the configured values without writing, and
                // on success still records them in the settings.
                case JobOperation.VerifyOnly:
                    VerifyStatusRegister();                         // verify Status Register value was written
                    VerifyNonvolatileConfigurationRegister();       // verify Nonvolatile Configuration Register:

                    break;

                // Reads both registers and only logs them; the configured properties and the
                // settings stay unchanged.
                case JobOperation.CurrentState:

                    //-- Read current state of Registers and update GUI:

                    SQspiCommandParameters cmdReadStatus = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0x000, 0x000);
                    spiApiResponse ReadRegResp = _api.ReadDataFifo(cmdReadStatus, 0, 1, 1, out byte[] readRegData);
                    if (ReadRegResp.Fail) throw new ViperException(ErrorCodes.ApiReadError, "Fail to Read Status Register - " + ReadRegResp.ResponseString + " - " +ReadRegResp.ResponseValue.ToString("X") +" " );
                    Logger.Info("Read - Status Register: {0}", readRegData[0].ToString("X2"));

                    cmdReadStatus = new SQspiCommandParameters("Read Nonvolatile Configuration Register", 0xb5, 1, 0, 1, 0, 0x000, 0x000);
                    // The two bytes come back in device order, so the log prints element 1 and
                    // then element 0 to match the order of the setting.
                    ReadRegResp = _api.ReadDataFifo(cmdReadStatus, 0, 1, 2, out readRegData);
                    if (ReadRegResp.Fail) throw new ViperException(ErrorCodes.ApiReadError, "Fail to Read Nonvolatile Configuration Register - " + ReadRegResp.ResponseString + " - " + ReadRegResp.ResponseValue.ToString("X") + " ");
                    Logger.Info("Read - Nonvolatile Configuration Register: {0} {1}", readRegData[1].ToString("X2"), readRegData[0].ToString("X2"));

                    break;
            }
        }  

        /// <summary>
        /// Reads one byte and requires all eight bits to equal StatusReg. On a match it logs the
        /// value and records it as StatusRegisterState for the later verify step.
        /// </summary>
        private void VerifyStatusRegister()
        {
            //------- Read Status Register value, verify value was written:
            SQspiCommandParameters cmdReadStatus = new SQspiCommandParameters("Read Status Register", 0x05, 1, 0, 1, 0, 0x000, 0x000);
            spiApiResponse readResponse = _api.ReadDataFifo(cmdReadStatus, 0, 1, 1, out byte[] readData);
            if (readResponse.Fail)
                throw new ViperException(ErrorCodes.ApiReadError, "Fail to Read Status Register - " + readResponse.ResponseString + " - " + readResponse.ResponseValue.ToString("X") + " ");

            if (readData[0] != StatusReg)
                throw new ViperException(ErrorCodes.DeviceWriteError, string.Format("Status Register - Bit:[7-0] - Expected: 0x{0:X2} - Actual: 0x{1:X2} ", StatusReg, readData[0]));

            Logger.Info("Status Register: 0x{0:X2}", StatusReg);

            _parms.StatusRegisterState = StatusReg;
        }

        /// <summary>
        /// Reads two bytes and compares them crosswise: the first byte read must equal element 1,
        /// and the second must equal element 0, which undoes the reversal used when writing.
        /// Example: setting {0xAB, 0xCD} passes when the device returns 0xCD, 0xAB.
        /// </summary>
        private void VerifyNonvolatileConfigurationRegister()
        {
            SQspiCommandParameters cmdReadConfReg = new SQspiCommandParameters("Read Nonvolatile Configuration Register", 0xb5, 1, 0, 1, 0, 0x000, 0x000);
            spiApiResponse ReadRegResponse = _api.ReadDataFifo(cmdReadConfReg, 0, 1, 2, out byte[] readRegData);
            if (ReadRegResponse.Fail)
                throw new ViperException(ErrorCodes.ApiReadError, "Fail to Read Nonvolatile Configuration Register - " + ReadRegResponse.ResponseString + " - " + ReadRegResponse.ResponseValue.ToString("X") + " ");

            if (readRegData[0] != NonVolatileConfReg[1] || readRegData[1] != NonVolatileConfReg[0])
                throw new ViperException(ErrorCodes.DeviceWriteError, string.Format("Nonvolatile Configuration Register - Bit:[7-0] - Expected: {0:X2} {1:X2} - Actual: {2:X2} {3:X2}", NonVolatileConfReg[0], NonVolatileConfReg[1], readRegData[1], readRegData[0]));

            // Recorded only after both bytes matched, so AlgoMt25VerifyNvRegister compares against
            // a value this device has already confirmed.
            _parms.ConfigurationState = NonVolatileConfReg;
            Logger.Info("Configuration Register: {0:X2} {1:X2}", NonVolatileConfReg[0], NonVolatileConfReg[1]);
        }

        /// <summary>
        /// Reads one byte with the command labelled Read Flag Register. It is used only to add
        /// detail to write-failure messages, and it throws ApiReadError itself if the read fails.
        /// </summary>
        private byte ReadFlagRegister()
        {
            SQspiCommandParameters cmdReadFlag = new SQspiCommandParameters("Read Flag Register", 0x70, 1, 0, 1, 0, 0x000, 0x000);
            spiApiResponse readResponse = _api.ReadDataFifo(cmdReadFlag, 0, 1, 1, out byte[] readData);
            if (readResponse.Fail)
                throw new ViperException(ErrorCodes.ApiReadError, "Fail to Read Flag Register - " + readResponse.ResponseString + " - " + readResponse.ResponseValue.ToString("X") + " ");

            return readData[0];
        }

        #endregion


        #region Validate

        /// <summary>
        /// Runs every check even after one has failed, adding one entry per failed check, and
        /// returns true if any failed. The collection is touched only when a check fails.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool result = false;


            //--- Validate Status Register (1 Byte)
            if ((StatusReg | _parms.StatusRegisterMask) != _parms.StatusRegisterMask)
            {
                // Reached when StatusReg has a bit set outside the usable mask, because the OR
                // then differs from the mask. Example: mask 0x7C with value 0x80 gives 0xFC, not
                // 0x7C, so this error is added; value 0x0C gives 0x7C and passes.
                errors.Add(new DriverValidationError(AlgoErrors.ParameterOutOfRange, String.Format("Invalid value in Status Register - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg, _parms.StatusRegisterMask))); result = true;
            }

            //--- Validate Nonvolatile Configuration Register (2 Byte)
            if (_parms.NumUserPages == 256 * 256) // 65536
            {
                var dummyCyclesMsb = new byte[] { 0x00, 0x03 };
            
                // Example: element 1 of 0xFE ANDed with 0x03 gives 0x02, not 0x03, so it fails;
                // 0xFF gives 0x03 and passes.
                if ((NonVolatileConfReg[1] & dummyCyclesMsb[1]) != dummyCyclesMsb[1])
                { 
                    errors.Add(new DriverValidationError(AlgoErrors.ParameterOutOfRange, "Invalid value in Configuration Register - Bits 0 and 1 must be 1.")); 
                    result = true; 
                }
            }

            // Rejects element 1 when its bit 6 is clear. 0xBF shifted right by 6 is 2, which is
            // even, so it fails; 0xFF gives 3 and passes.
            if ((NonVolatileConfReg[1] >> 6) % 2 == 0)
            {
                errors.Add(new DriverValidationError(AlgoErrors.ParameterOutOfRange, "Invalid Output Driver Setting in Configuration Register - Value: " + BitConverter.ToString(NonVolatileConfReg) + " - Usable bit Mask: " + BitConverter.ToString(_parms.ConfRegisterMask)));
                result = true;
            }

            // Takes bits 1 to 3 of element 0 as a number from 0 to 7 and rejects 5 and 6. Example:
            // 0x0B AND 0x0E is 0x0A, and one shift right gives 5, an error; 0xFF gives 7 and
            // passes.
            int xipConfigS1_S3_Bits = (NonVolatileConfReg[0] & 0x0E) >> 1;
            if (xipConfigS1_S3_Bits == 5 || xipConfigS1_S3_Bits == 6)
            {
                errors.Add(new DriverValidationError(AlgoErrors.ParameterOutOfRange, "Invalid XIP Setting in Configuration Register - Value: " + BitConverter.ToString(NonVolatileConfReg) + " - Usable bit Mask: " + BitConverter.ToString(_parms.ConfRegisterMask)));
                result = true;
            }


            return result;  // true if Error
        }

        #endregion


        /// <summary>
        /// Makes no checks and always returns false, which means no error.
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
