/*
 * Reads the chip's identity through the FPGA API in a single 20-byte FIFO read. A failed transfer,
 * or leading bytes that differ from ChipId, throws IdVerificationFailed. Otherwise the unique ID
 * is stored in the shared settings object, where later code such as CollectDeviceInfo can reach
 * it, and is also logged.
 */
using AlgoApi;
using AlgoBase.AlgoExtensions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// Reads 20 bytes of READ ID: the manufacturer and device ID, which must equal ChipId, a length
    /// byte, then the 16-byte unique ID that CollectDeviceInfo reports.
    /// </summary>
    [Serializable]
    public class AlgoMt25IdCheck : IRun, IOperation
    {
        /// <summary>
        /// One logger is shared by every instance of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _api;

        private AlgoMt25AlgorithmSettings _parms;

        public string Name => "MT25 Device ID Check";

        public bool Enabled { get; set; }

        public bool ModifiesDevice => false;

        public AlgoMt25IdCheck(IAlgoFpgaV04 api, AlgoMt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            // Opcode 0x9F carries no address, so the address passed to ReadDataFifo is 0.
            SQspiCommandParameters cmdReadId = new SQspiCommandParameters("Read ID", 0x9F, 1, 0, 1, 0, 0x000, 0x000);
            spiApiResponse response = _api.ReadDataFifo(cmdReadId, 0, 1, 20, out byte[] idData);
            if (response.Fail)
                throw new ViperException(ErrorCodes.IdVerificationFailed, $"Fail to Read ID - {response.ResponseString} - {response.ResponseValue:X} ");

            // The comparison length follows ChipId's length. The unique ID offset is fixed at byte
            // 4 whatever that length is.
            byte[] chipId = idData.Take(_parms.ChipId.Length).ToArray();
            if (!chipId.SequenceEqual(_parms.ChipId))
                throw new ViperException(ErrorCodes.IdVerificationFailed, _api.CreateStringFromBuffer("Device ID - Expected: ", _parms.ChipId) + _api.CreateStringFromBuffer(" - Actual: ", chipId));

            // Bytes 4..19 follow the length byte at index 3.
            _parms.UniqueId = idData.Skip(4).Take(16).ToArray();
            Logger.Info(_api.CreateStringFromBuffer("Unique ID: ", _parms.UniqueId));
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Validate adds no errors.
            return false;
        }
    }
}
