using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// Program operation for the OTP area: programs the slice's OTP page at address 0.
    /// </summary>
    [Serializable]
    public class OtpWriteOperation : IConsumeDataV3
    {
        private AlgoMt25AlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;

        public OtpWriteOperation(IAlgoFpgaV04 api, AlgoMt25AlgorithmSettings parameters)
        {
            _parms = parameters;
            _api = api;
            Enabled = true;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Do nothing here. Work is done in EndWrite
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Do nothing here. Work is done in EndWrite
        }

        /// <summary>
        /// Programs the first OtpPageSize bytes of the slice, so the control byte at 0x40 is never
        /// touched here.
        /// </summary>
        public void EndWrite(IMultiSlice slice)
        {
            var command = new SQspiCommandParameters("Program OTP", 0x42, 0x1, 0x1, 0x1, 3, 0, 0, 5, 6, 0xFFFFFFFE, 0, uint.MaxValue);
            if (_parms.Support4ByteAddressing)
            {
                command = new SQspiCommandParameters("Program OTP", 0x42, 0x1, 0x1, 0x1, 4, 0, 0, 5, 6, 0xFFFFFFFE, 0, uint.MaxValue);
            }

            var results = _api.WriteCmdFifoData(command, 0x00000000, slice.Data.Take((int)_parms.OtpPageSize).ToArray(), waitWhile: true, pollBUSY: true);
            if (results.Fail)
            {
                throw new ViperException(ErrorCodes.ProgramError, $"Failed to Program OTP - {results.ResponseString} - Status: {results.ResponseValue:X}");
            }

            Logger.Info("   DUT{0}  ****   OTP Program **** - Length:0x{1:X}", _parms.DutId, _parms.OtpPageSize);
            _api.ResetCommandInterface();
        }

        public void EndRange(int[] rangeCrcs)
        {
            // Do nothing: OtpVerifyOperation compares the page with the data
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Enabled { get; set; }

        public string Name => "Program OTP";

        public bool ModifiesDevice => true;

        public long SliceSize => _parms.OtpPageSize;

        static protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
