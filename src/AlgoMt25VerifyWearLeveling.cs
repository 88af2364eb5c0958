/*
 * Checks that every die of a flash device reports the wear-leveling status byte recorded in the
 * shared settings by AlgoMt25WearLeveling.Run, without changing it. For each die it sends a status
 * command at the die's base address, reads back a 64-byte block and compares only its first byte.
 * The step starts disabled and acts only on write and verify-only jobs. The first die that fails
 * to read or mismatches throws ViperException.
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
    public class AlgoMt25VerifyWearLeveling : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Concrete API class; the status command below uses its four-argument WriteCmdFifoData
        /// call.
        /// </summary>
        private AlgoFpgaApiv04 _apiV04;

        private AlgoMt25AlgorithmSettings _parms;


        #region IOperation Member:

        public bool Optional { get { return true; } }

        public string Name { get { return "MT25 Device Wear Leveling Verify"; } }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        #endregion

        /// <summary>
        /// Stores its dependencies and leaves the step disabled.
        /// </summary>
        public AlgoMt25VerifyWearLeveling(AlgoFpgaApiv04 api, AlgoMt25AlgorithmSettings parms)
        {
            _apiV04 = api;
            _parms = parms;

            Enabled = false;
        }


        #region Methods:

        /// <summary>
        /// Both handled job operations run the same verification; any other value does nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.WriteReadVerify:
                    VerifyWearLevelingStatus();                         
                    break;

                case JobOperation.VerifyOnly:
                    VerifyWearLevelingStatus();
                    break;
            }
        }

        /// <summary>
        /// Die base addresses are the die index times DieOffset. With DieOffset 0x2000000, die 2 is
        /// checked at 0x4000000. A DieCnt of zero checks nothing and passes.
        /// </summary>
        void VerifyWearLevelingStatus()
        {
            for (uint die = 0; die < _parms.DieCnt; die++)
            {
                byte wearStatus = ReadWearLevelingStatus(die * _parms.DieOffset);

                Logger.Info("Wear Leveling Status value from device at address 0x{0:X8}: 0x{1:X2} ", die * _parms.DieOffset, wearStatus);

                if (wearStatus != _parms.WearLevelingState)
                    throw new ViperException(ErrorCodes.DataVerify, string.Format("Wear Leveling Status - Expected:0x{0:X} - Actual:0x{1:X} ", _parms.WearLevelingState, wearStatus));
            }
        }

        /// <summary>
        /// Works in two steps. First the command labelled Cmd Wear Status is written at the die
        /// address with five parameter bytes. Then the command labelled Read Wear Status reads from
        /// address 0. Each step throws on failure.
        /// </summary>
        private byte ReadWearLevelingStatus(uint address)
        {
            SQspiCommandParameters cmdWearStatus = new SQspiCommandParameters("Cmd Wear Status", 0x9B, 1, 1, 1, 0, 0x000, 0x000, 0x70, 0x06, 0xFFFFFF7F, 0x80, 0xFFFFFFFF);
            byte[] cmdParam = new byte[] { 0x9C, 0x00, 0x00, 0x00, 0x00 };
            spiApiResponse response = _apiV04.WriteCmdFifoData(cmdWearStatus, address, cmdParam, false);
            if (response.Fail)
                throw new ViperException(ErrorCodes.DeviceWriteError, "Cmd Wear Status Write Error - value: 0x" + response.ResponseValue.ToString("X8") + " ");

            var cmdReadWearStatus = new SQspiCommandParameters("Read Wear Status", 0x96, 1, 1, 1, 0, 0, 8);
            if ((response = _apiV04.ReadDataFifo(cmdReadWearStatus, 0, 1, 64, out byte[] readData)).Fail)
                throw new ViperException(ErrorCodes.DeviceReadError, "Failed to read Wear Level Status !!! ");
            // The read must return exactly 64 bytes; only the first one is returned as the status.
            if (readData.Length != 64)                
                throw new ViperException(ErrorCodes.DeviceReadError, string.Format("Wear Level Status - unexpected value length from device - {0} !!! ", readData.Length));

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
