using ViperExceptions;
using DataIO.Viper.DriverBase.Memory;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// Verify operation for the OTP area: reads the OTP page through OtpReadOperation and compares
    /// it with the slice.
    /// </summary>
    [Serializable]
    public class OtpVerifyOperation : IConsumeDataV3
    {
        private AlgoMt25AlgorithmSettings _parms;
        private OtpReadOperation _read;

        public OtpVerifyOperation(IAlgoFpgaV04 api, AlgoMt25AlgorithmSettings parameters)
        {
            _parms = parameters;
            _read = new OtpReadOperation(api, parameters);
            Enabled = true;
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _read.BeginRange(region, startSliceIndex);
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Do nothing here. Work is done in EndWrite
        }

        public void EndWrite(IMultiSlice slice)
        {
            var otpData = new MultiSlice(new byte[_parms.OtpPageSize], 1, slice.SliceOffset);
            _read.Read(otpData);

            if (!otpData.Data.SequenceEqual(slice.Data.Take((int)_parms.OtpPageSize)))
            {
                throw new ViperException(ErrorCodes.VerifyFail, "OTP Memory Verify - See Log for OTP data");
            }
        }

        public void EndRange(int[] rangeCrcs)
        {
            // Do nothing: the page is compared byte by byte in EndWrite
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Enabled { get; set; }

        public string Name => "Verify OTP";

        public bool ModifiesDevice => false;

        public long SliceSize => _parms.OtpPageSize;
    }
}
