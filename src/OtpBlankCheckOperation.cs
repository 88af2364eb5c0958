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
using System.Linq;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// Blank-check operation for the OTP area: compares one OTP page read from the chip against an
    /// all-0xFF page and fails on any difference.
    /// </summary>
    [Serializable]
    public class OtpBlankCheckOperation : IRepeatDataV3
    {
        #region constructors

        private AlgoMt25AlgorithmSettings _parms;
        private IAlgoFpgaV04 _api;
        byte[] buffer;

        public OtpBlankCheckOperation(IAlgoFpgaV04 api, AlgoMt25AlgorithmSettings parameters)
        {
            _parms = parameters;
            _api = api;
            _enabled = true;
            
            // Expected blank image sized to one OTP page; it is also served as RepeatData, so the
            // slice, repeat length and expected data all share OtpPageSize.
            buffer = new byte[_parms.OtpPageSize];

            // Every byte is set to 0xFF, the erased value the device read is compared against; a
            // new array holds zeros, so without this loop a blank chip would always fail.
            for (int i = 0; i < _parms.OtpPageSize; i++)
            {
                buffer[i] = 0xFF;
            }
        }

        #endregion

        #region ISliceOpearion/IOperation Implementations

        /// <summary>
        /// Prepares memory mapped device for upcoming access and/or verifies device is in proper state for access
        /// </summary>
        /// <param name="region"></param>Memory region for upcoming read operation</param>
        /// <param name="startSliceIndex"></param>Index of slice in region that will be provided in first slice for write(IRepeatDataV3.BeginWrite)</param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Do nothing here. Work is done in EndWrite
        }

        /// <summary>
        /// Gets memory mapped device ready for upcoming write.
        /// </summary>
        /// <param name="slice">Slice for write preparation</param>
        public void BeginWrite(IMultiSlice slice)
        {
            // Do nothing here. Work is done in EndWrite
        }

        /// <summary>
        /// Execute Blank Check as slice for slice is written
        /// </summary>
        /// <param name="slice"></param>Slice that has just been written</param>
        /// <exception cref="ViperException">Unrecoverable error occurred while processing write</exception>
        public void EndWrite(IMultiSlice slice)
        {
            // Read OTP uses opcode 0x4B with 3 address bytes by default; the trailing 8 is passed
            // the same way by every OTP read in this program.
            var command = new SQspiCommandParameters("Read OTP", 0x4B, 0x1, 0x1, 0x1, 3, 0, 8);
            if (_parms.Support4ByteAddressing)
            {
                // Same command with a 4-byte address for parts configured for 4-byte addressing;
                // only the address width changes.
                command = new SQspiCommandParameters("Read OTP", 0x4B, 0x1, 0x1, 0x1, 4, 0, 8);
            }

            // The whole OTP page is read from address 0 in one transfer, whatever slice the
            // framework passes in, so the check is done once per call and not per slice offset.
            var results = _api.ReadDataFifo(command, 0x00000000, 1, (uint)_parms.OtpPageSize, out var otpData);

            if (results.Fail)
            {
                throw new ViperException(ErrorCodes.HardwareError, $"Read OTP Error !!! ");
            }

            // A short or long read is treated as a hardware fault before comparing, so a truncated
            // buffer is never reported as a blank-check failure.
            if (otpData.Length != _parms.OtpPageSize)
            {
                throw new ViperException(ErrorCodes.HardwareError, $"Read OTP Error - unexpected data length from device - {otpData.Length} !!! ");
            }

            // One byte other than 0xFF fails the check; the actual data is logged first because
            // the exception text only points to the log.
            if (!otpData.SequenceEqual(buffer))
            {
                Logger.Info(_api.CreateStringFromBuffer($"Actual   OTP data: ", otpData));
                throw new ViperException(ErrorCodes.BlankCheckError, "OTP Memory BlankCheck - See Log for OTP data");
            }

            // The command interface is reset only on success; every failure path above throws
            // before reaching it.
            _api.ResetCommandInterface();

        }


        /// <summary>
        /// Finishes memory mapped device programming (not necessarily write).
        /// </summary>
        public void EndRange()
        {
            // Do nothing
        }

        /// <summary>
        /// Finishes memory mapped device programming (not necessarily write).
        /// </summary>
        public void EndRange(int[] rangeCrcs)
        {
            // Do nothing
        }

        /// <summary>
        /// Performs any overall validations required when stack is being executed
        /// </summary>
        /// <param name="errors"></param>Collection of reportable errors to be created</param>
        /// <returns>True if errors require abort</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // No settings to check, so this never asks for an abort.
            return false;
        }

        /// <summary>
        /// Performs any area specific BIST operations.
        /// </summary>
        /// <param name="errors"></param>Collection of reportable errors to be created</param>
        /// <returns>True if the test passed, false otherwise</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IConfigurableObject Implementations

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion

        #region IOperation Implementations

        public bool Optional => true;

        private  bool _enabled = true;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "BlankCheck OTP";

        /// <summary>
        /// Only reads the chip, so the framework can run it without treating the device as changed.
        /// </summary>
        public bool ModifiesDevice => false;

        public long SliceSize
        {
            get
            {
                return _parms.OtpPageSize;
            }
        }

        public long RepeatLength
        {
            get
            {
                return _parms.OtpPageSize;
            }

            // Ignored: the repeat length always follows OtpPageSize.
            set
            {
            }
        }

        public byte[] RepeatData
        {
            get
            {
                return buffer;
            }

            // Ignored: the expected data is always the all-0xFF page built in the constructor.
            set
            {
            }
        }

        #endregion

        #region Private Properties

        static protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #endregion


    }


}
