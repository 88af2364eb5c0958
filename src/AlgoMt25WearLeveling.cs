/*
 * Reads, verifies or one-time disables wear leveling on each die of a flash device, addressing die
 * n at n times DieOffset. Run first copies the selected enum value into _parms.WearLevelingState,
 * which AlgoMt25VerifyWearLeveling later expects every die to report. A write job reads every die
 * first, then returns early, aborts, or sends the disable command to all dies and verifies. A
 * verify-only job compares each die with the selection, and a current-state job reads the dies and
 * sets the selection from the result. The step starts disabled.
 */
using AlgoApi;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ViperExceptions;

namespace AlgoLorririaMt25
{
    [Serializable]
    public class AlgoMt25WearLeveling : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Concrete API class, used for the status command's four-argument write and for the
        /// disable write.
        /// </summary>
        private AlgoFpgaApiv04 _apiV04;

        private AlgoMt25AlgorithmSettings _parms;

        #region IOperation Member:

        public bool Optional { get { return true; } }
    
        public string Name {get {return "MT25 Device Wear Leveling Setup";}}

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        /// <summary>
        /// The constructor starts this false. Its label is the one named by the
        /// DependentConfigurable attribute on WearLevelingSelection.
        /// </summary>
        [Configurable("Device Register Settings - Enable:", ConfigurationAccess.Device, "To enable or disable the Device Wear Leveling")]
        public bool Enabled { get; set; }

        #endregion

        #region User Parameters:

        /// <summary>
        /// Member values are the status bytes the device reports, 1 for enabled and 0 for disabled,
        /// so a cast compares directly with a read.
        /// </summary>
        public enum WearLevelingSetup
        {
            [Description("Enabled Wear Leveling (default)")]
            EnabledWearLevelingDefault = 1,    //Default 
            [Description("Disable Wear Leveling - OTP")]
            DisabledWearLeveling = 0           // OTP
       }
        #endregion

        #region Data Members:
        [Configurable("Wear Leveling Selection:", ConfigurationAccess.Test, "See Notes for more info... ", ConfigurationPresentation.Default)]
        [DependentConfigurable("Device Register Settings - Enable:", Condition.Equals, true)]

        public WearLevelingSetup WearLevelingSelection { get; set; }

        #endregion

        /// <summary>
        /// Defaults to the Enabled selection with the step itself disabled.
        /// </summary>
        public AlgoMt25WearLeveling(AlgoFpgaApiv04 api, AlgoMt25AlgorithmSettings parms)
        {
            _apiV04 = api;
            _parms = parms;

            Enabled = false;

            // ---- Initial Values as Place Holder:
            WearLevelingSelection = WearLevelingSetup.EnabledWearLevelingDefault;
        }


        #region Methods:

        public void Run()
        {
            // Set before the switch, so every job operation, including current-state, records the
            // selection as it stood on entry.
            _parms.WearLevelingState = (byte) WearLevelingSelection;

            byte wearStatus;
            switch (_parms.JobOperation)
            {
                case JobOperation.WriteReadVerify:

                    // Every die is checked. If a die already reads 0x00 (disabled, OTP) while
                    // Enabled is selected, the job is aborted, because that state can't be undone.
                    // Only when every die already matches the selection does the method return
                    // without writing.
                    bool allDiesMatch = true;
                    for (uint die = 0; die < _parms.DieCnt; die++)
                    {
                        // Every die is read even after a mismatch, so a later die that reads 0x00
                        // still triggers the abort.
                        wearStatus = ReadWearLevelingStatus(die * _parms.DieOffset);
                        if (wearStatus == 0x00 && WearLevelingSelection == WearLevelingSetup.EnabledWearLevelingDefault)
                            throw new ViperException(ErrorCodes.TestAbort, string.Format("Wear Leveling Status is already set - Expected:0x{0:X} - Actual:0x{1:X} ", (byte)WearLevelingSelection, wearStatus));
                        if (wearStatus != (byte)WearLevelingSelection)
                            allDiesMatch = false;
                    }
                    // Example with two dies. Disabled selected with reads 0x01, 0x00 falls through
                    // to the disable write for both dies. Enabled with reads 0x01, 0x01 returns
                    // here. Enabled with 0x01, 0x00 has already aborted in the loop.
                    if (allDiesMatch)
                    {
                        Logger.Info("Nothing to do - Wear Leveling has the correct state - Expected:0x{0:X} - Actual:0x{0:X} ", (byte)WearLevelingSelection);
                        return;
                    }

                    // Only a Disabled selection writes the one-time disable, to every die. No
                    // command turns wear leveling back on, so an Enabled selection that a die
                    // doesn't report is left to the verify below to fail.
                    if (WearLevelingSelection == WearLevelingSetup.DisabledWearLeveling)
                        DisableWearLeveling();

                    VerifyWearLevelingStatus();
                    break;

                case JobOperation.VerifyOnly:
                    VerifyWearLevelingStatus();
                    break;
                // Reads every die with logging on, but only the last die's byte sets the
                // selection. 0x01 selects Enabled, and any other value, including an unknown one,
                // selects Disabled. With DieCnt zero nothing is read and wearStatus stays 0, which
                // gives Disabled.
                case JobOperation.CurrentState:
                    wearStatus = 0;
                    for (uint die = 0; die < _parms.DieCnt; die++)
                    {
                        wearStatus = ReadWearLevelingStatus(die * _parms.DieOffset, true);
                    }
                    WearLevelingSelection = wearStatus == 0x01 ? WearLevelingSetup.EnabledWearLevelingDefault : WearLevelingSetup.DisabledWearLeveling;     // convert
                    break;
            }
        }

        /// <summary>
        /// Reads each die at its index times DieOffset, logs the byte, and throws DataVerify at the
        /// first die that differs from the selection's byte.
        /// </summary>
        void VerifyWearLevelingStatus()
        {
            for (uint die = 0; die < _parms.DieCnt; die++)
            {
                byte wearStatus = ReadWearLevelingStatus(die * _parms.DieOffset);

                Logger.Info("Status value from device at address 0x{0:X8}: 0x{1:X2} ", die * _parms.DieOffset, wearStatus);

                if (wearStatus != (byte)WearLevelingSelection)
                    throw new ViperException(ErrorCodes.DataVerify, string.Format("Wear Leveling Status - Expected:0x{0:X} - Actual:0x{1:X} ", (byte)WearLevelingSelection, wearStatus));
            }
        }

        /// <summary>
        /// Sends the disable command once per die at each die's base address, with a fixed
        /// three-byte parameter. The first failed write throws, and any later dies are left
        /// unwritten.
        /// </summary>
        private void DisableWearLeveling()
        {
            SQspiCommandParameters cmdWriteWearLevel = new SQspiCommandParameters("Disable Wear Leveling", 0x9B, 1, 1, 1, 0, 0x000, 0x000, 0x70, 0x06, 0xFFFFFF7F, 0x80, 0xFFFFFFFF);

            for (uint die = 0; die < _parms.DieCnt; die++)
            {
                byte[] cmdParam = new byte[3] { 0x17, 0x01, 0xfe };
                
                spiApiResponse response = _apiV04.WriteCmdFifoData(cmdWriteWearLevel, die * _parms.DieOffset, cmdParam);
                if (response.Fail) throw new ViperException(ErrorCodes.DeviceWriteError, "Disable Wear Leveling - Write Error - value: 0x" + response.ResponseValue.ToString("X8") + " ");
            }
        }

        /// <summary>
        /// Uses the same two-step read as AlgoMt25VerifyWearLeveling, except that any length of two
        /// bytes or more is accepted. Only the current-state job passes printValue as true.
        /// </summary>
        private byte ReadWearLevelingStatus(uint address, bool printValue = false)
        {
            SQspiCommandParameters cmdWearStatus = new SQspiCommandParameters("Cmd Wear Status", 0x9B, 1, 1, 1, 0, 0x000, 0x000, 0x70, 0x06, 0xFFFFFF7F, 0x80, 0xFFFFFFFF);
            byte[] cmdParam = new byte[] { 0x9C, 0x00, 0x00, 0x00, 0x00 };
            spiApiResponse response = _apiV04.WriteCmdFifoData(cmdWearStatus, address, cmdParam, false);
            if (response.Fail)
                throw new ViperException(ErrorCodes.DeviceWriteError, "Cmd Wear Status Write Error - value: 0x" + response.ResponseValue.ToString("X8") + " ");

            var cmdReadWearStatus = new SQspiCommandParameters("Read Wear Status", 0x96, 1, 1, 1, 0, 0, 8);
            if ((response = _apiV04.ReadDataFifo(cmdReadWearStatus, 0, 1, 64, out byte[] readData)).Fail)
                throw new ViperException(ErrorCodes.DeviceReadError, "Failed to read Wear Level Status !!! ");
            if (readData.Length < 2)                
                throw new ViperException(ErrorCodes.DeviceReadError, string.Format("Wear Level Status - unexpected value length from device - {0} !!! ", readData.Length));

            // Labels the byte as enabled for 0x01, disabled for 0x00 and unknown for anything
            // else; the returned value is the same either way.
            if (printValue)
            {
                if (readData[0] == 0x01)
                    Logger.Info("Wear Level Status at address 0x{0:X8}: 0x{1:X2} - Wear Leveling is Enabled ", address, readData[0]);
                else if (readData[0] == 0x00)
                    Logger.Info("Wear Level Status at address 0x{0:X8}: 0x{1:X2} - Wear Leveling is DISABLED - OTP", address, readData[0]);
                else
                    Logger.Info("Wear Level Status at address 0x{0:X8}: 0x{1:X2} - Unknown State from chip ", address, readData[0]);
            }

            return readData[0];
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
