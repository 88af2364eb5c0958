using ViperExceptions;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Memory;
using DataIO.Viper.DriverInterface.Driver;
using AlgoApi;
using AlgoBase.AlgoExtensions;
using System;
using AlgoFoundation;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverBase.Configurables;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// Read operation that copies the chip's single OTP page into the slice the framework provides.
    /// </summary>
    [Serializable]
    internal class OtpReadOperation : IProduceData
    {
        #region constructors

        private IAlgoFpgaV04 _api;
        private AlgoMt25AlgorithmSettings _parms;
        private IMemoryRegion _currentRegion;
        private uint _startOffset;

        /// <summary>
        /// Initializes a new instance of the <see cref="OtpReadOperation"/> class.
        /// </summary>
        /// <param name="api">Interface to use when executing instructions</param>
        /// <param name="parameters">Parameters to use during device operation</param>
        public OtpReadOperation(IAlgoFpgaV04 api, AlgoMt25AlgorithmSettings parameters)
        {
            _api = api;
            _parms = parameters;
        }

        #endregion

        #region ISliceOpearion/IOperation Implementations

        /// <summary>
        /// Performs the actual read
        /// </summary>
        /// <param name="dataSlice">Slice that is produced</param>
        /// <exception cref="ViperException">Unrecoverable error occurred while reading slice</exception>
        public void Read(IMultiSlice dataSlice)
        {
            // _startOffset is logged for tracing only; the device read below always starts at
            // address 0.
            Logger.Info("   DUT{0}  ****   OtpReadOperation **** - Read @ 0x{1:X} - Page Size: 0x{2:X} ", _parms.DutId, _startOffset, _parms.OtpPageSize);
            Logger.Info("   DUT{0}  ****   OtpReadOperation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

            var command = new SQspiCommandParameters("Read OTP", 0x4B, 0x1, 0x1, 0x1, 3, 0, 8);
            if (_parms.Support4ByteAddressing)
            {
                command = new SQspiCommandParameters("Read OTP", 0x4B, 0x1, 0x1, 0x1, 4, 0, 8);
            }

            // One full OTP page is read from address 0, so dataSlice.Data must hold at least
            // OtpPageSize bytes or Array.Copy throws.
            var results = _api.ReadDataFifo(command, 0x00000000, 1, (uint)_parms.OtpPageSize, out var otpData);
            // The data is logged before the failure check, so a failed read still leaves its
            // buffer in the log.
            Logger.Info(_api.CreateStringFromBuffer($"OTP Data from device: ", otpData));

            if (results.Fail)
            {
                throw new ViperException(ErrorCodes.HardwareError, $"Read OTP Error !!! ");
            }

            // The length check guards the copy below, which always copies exactly OtpPageSize
            // bytes.
            if (otpData.Length != _parms.OtpPageSize)
            {
                throw new ViperException(ErrorCodes.HardwareError, $"Read OTP Error - unexpected data length from device - {otpData.Length} !!! ");
            }

            Array.Copy(otpData, 0, dataSlice.Data, 0, (int)_parms.OtpPageSize);

            // Reset is skipped when an exception is thrown above.
            _api.ResetCommandInterface();
        }

        /// <summary>
        /// Prepares memory mapped device for upcoming access and/or verifies device is in proper state for access
        /// </summary>
        /// <param name="region"></param>Memory region for upcoming read operation</param>
        /// <param name="startSliceIndex"></param>Index of slice in region that will be provided in first slice for write(IRepeatDataV3.BeginWrite)</param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // Byte offset of the first slice, e.g. slice index 2 with a 0x40-byte page gives 0x80;
            // the cast to uint drops high bits of very large products.
            _startOffset = (uint)(startSliceIndex * _parms.OtpPageSize);
        }


        /// <summary>
        /// Finishes memory mapped device programming (not necessarily write).
        /// </summary>
        public void EndRange()
        {
            // Do nothing
        }

        /// <summary>
        /// The slice size (determines the size of data slice provided to Read)
        /// </summary>
        public long SliceSize
        {
            get
            {
                return _parms.OtpPageSize;
            }
            set
            {
                // Writing the slice size changes OtpPageSize in the shared settings, so the other
                // OTP operations using the same settings object see the new size too.
                _parms.OtpPageSize = value;
            }
        }

        /// <summary>
        /// Performs any overall validations that may be required
        /// </summary>
        /// <param name="errors"></param>Errors are returned through this parameter</param>
        /// <returns>True if error (Abort) has occurred</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IOperation Implementations

        public bool Optional => true;

        private bool _enabled = true;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Read OTP";

        public bool ModifiesDevice => false;


        /// <summary>
        /// Performs any area specific BIST operations.
        /// </summary>
        /// <param name="errors"></param>Collection of reportable errors to be created</param>
        /// <returns>True if the test passed, false otherwise</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Do nothing
            return false;
        }


        public string Get(string msg)
        {
            // No Config here
            return null;
        }
        public string Put(string cmd)
        {
            // No Config here
            return null;
        }


        #endregion
        static protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }
}
