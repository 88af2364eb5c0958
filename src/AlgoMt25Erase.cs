using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// Full-array erase done as a loop of 64 KiB sector erases, optionally preceded by a supply
    /// change.
    /// </summary>
    [Serializable]
    public class AlgoMT25Erase : IRun, IOperation

    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private bool _enabled = true;

        private AlgoFpgaApiv04 _apiV04;
        private AlgoMt25AlgorithmSettings _parms;
        private IRun _setSupply;


        /// <summary>
        /// Defines whether the operation is optional
        /// </summary>
        public bool Optional => false;

        /// <summary>
        /// Defines whether the operation is enabled
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }

            set { _enabled = value; }
        }

        /// <summary>
        /// Gets the name of the operation
        /// </summary>
        public string Name => "MT25-Erase";

        /// <summary>
        /// Gets whether the operation modifies the device
        /// </summary>
        public bool ModifiesDevice => true;

        /// <summary>
        /// Gets whether to run the operation serially
        /// </summary>
        public bool RunSerial => false;

        public AlgoMT25Erase(AlgoFpgaApiv04 apiV04, AlgoMt25AlgorithmSettings parms, IRun setSupply = null)
        {
            _apiV04 = apiV04;
            _parms = parms;
            _setSupply = setSupply;
        }

        /// <summary>
        /// Implements the selected operation
        /// </summary>
        public void Run()
        {
            // _setSupply defaults to null, so a caller that constructs this with DoHighLowVerify
            // set to true must pass a supply operation.
            if (_parms.DoHighLowVerify)
                _setSupply.Run();

            SQspiCommandParameters cmd = new SQspiCommandParameters("Erase Command - 64K", 0xD8, 1, 1, 1, 3, 0, 0, 112, 6, 0xFFFFFF5F, 128, 0xFFFFFFAF);
            if (_parms.Support4ByteAddressing) { cmd = new SQspiCommandParameters("Erase Command - 64K", 0xD8, 1, 1, 1, 4, 0, 0, 112, 6, 0xFFFFFF5F, 128, 0xFFFFFFAF); }

            // NumUserPages / 256 gives the number of 64 KiB sectors, which is 2048 for 524288
            // pages. _startingSector advances by 32, so each pass erases the next 32 sectors
            // (2 MiB) from _startingSector * 65536.
            for (uint _startingSector = 0; _startingSector < (_parms.NumUserPages / 256); _startingSector += 32)
            {
                uint _address = _startingSector * 65536;
                _apiV04.EraseDevice(cmd, 32, 65536, _address, 65536);
                // Each batch gets up to 20000 ms to finish; a failure aborts the erase and reports
                // the starting address of that batch.
                if (_apiV04.EndVerifyData(20000).Fail) { throw new ViperException(ErrorCodes.AlgoEraseFailure, string.Format(" Device Erase TimeOut ERROR at address 0x{0:X} ", _address)); }
            }
        }

        /// <summary>
        /// Validates an AlgoErase object
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Tests an AlgoErase object
        /// </summary>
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
