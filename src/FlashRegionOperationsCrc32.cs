/*
 * Builds a flash memory region whose program, read, verify and blank-check operations move
 * page-sized slices through the FPGA QSPI API. The program and verify results are checked with a
 * CRC32 that the DUT register accumulates over a whole range. Write and verify follow a strict
 * order guarded by an initialized flag: BeginRange, then BeginWrite and EndWrite for each
 * multi-slice, then EndRange(int[]). BeginRange arms the CRC register in a mode, and EndRange
 * reads its result, disarms it and compares it with the tester's expected value. Blank check
 * supplies a page of 0xFF bytes as its repeat data, and read copies device data straight into the
 * caller's slice buffer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoFoundation;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// Region of numUserPages pages of PageSize bytes, blank value 0xFF, no ECC correction, with
    /// one page per slice. Operations holds write, read and verify, and BlankCheckOperation holds
    /// the blank check.
    /// </summary>
    public class AlgoMt25FlashCrc32 : MemoryRegionV4
    {
        public AlgoMt25FlashCrc32(string name, long numUserPages,
                                    IDictionary<string, string> regionFeature,
                                    AlgoFpgaApiv04 api,
                                    AlgoMt25AlgorithmSettings parameters,
                                    SQspiCommandParameters readCommand,
                                    SQspiCommandParameters writeCommand,
                                    IRun setBcSupply = null)
                                    : base(name,
                                            numUserPages,
                                            parameters.PageSize,        // bytesPerPage
                                            0,                          // firstByteOffset
                                            0xFF /* BlankCheckFill */,
                                            parameters.PageSize,        // slicePageSize  NO paging - programmingFillBytes
                                            false,                      // CanEccCorrect
                                            0, /* ContiguousPageOffset */
                                            regionFeature)              // IDictionary<string, string>
        {
            // All operations share the same API and settings. The verify operation receives
            // readCommand as both its verify-only and its program-verify command.
            Operations.Add(new FlashWriteOperationCrc32(api, parameters, writeCommand, name));
            Operations.Add(new FlashReadOperationCrc32(api, parameters, readCommand, name));
            Operations.Add(new FlashVerifyOperationCrc32(api, parameters, readCommand, readCommand, name));

            // setBcSupply defaults to null; the blank check runs it only when DoHighLowVerify is
            // true.
            BlankCheckOperation.Add(new FlashBlankCheckOperationCrc32(api, parameters, readCommand, name, setBcSupply));
        }
    }
    /// <summary>
    /// Programs page-sized slices and compares the CRC32 that the DUT register computes over the
    /// data written during one range with the tester's value.
    /// </summary>
    [Serializable]
    public class FlashWriteOperationCrc32 : IConsumeDataV3
    {
        private         AlgoMt25AlgorithmSettings           _parms;
        private         AlgoFpgaApiv04                      _api;
        /// <summary>
        /// True between BeginRange and EndRange(int[]). A failed BeginWrite or EndWrite also clears
        /// it, so the next BeginRange is accepted.
        /// </summary>
        private         bool                                initialized;
        private readonly SQspiCommandParameters             _writeCommand;
        private readonly string                             _regionName;


        #region Implementing ISliceOperation

        /// <summary>
        /// Fixed name and flags; SliceSize reads the settings' PageSize each time it is asked.
        /// </summary>
        public string Name              { get { return "Program"; } }
        public bool Optional            { get { return true; } }
        public bool Enabled             { get; set; }
        public bool ModifiesDevice      { get { return true; } }
        public long SliceSize           { get { return _parms.PageSize; } }

        #endregion

        #region Initializing

        public FlashWriteOperationCrc32(AlgoFpgaApiv04 api, AlgoMt25AlgorithmSettings parameters, SQspiCommandParameters writeCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _writeCommand = writeCommand;
            _regionName = regionName;
            Enabled = true;
            initialized = false;

        }

        #endregion

        #region Implementing IDeviceOperation4

        /// <summary>
        /// Rejects a second BeginRange until EndRange clears the flag. It then loads 0 into the DUT
        /// CRC register in CalcWriteData mode, so only data written in this range is accumulated.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (initialized)
            {
                throw new ViperException(ErrorCodes.ConfigurationError,
                                          " WRITE: BeginRange has already been called ");
            }
            initialized = true;
            _api.SetCrcLoadValue(0, DutCrcMode.CalcWriteData);      // Setup DUT CRC32 register for Write Only
        }
        /// <summary>
        /// Starts writing NumberOfSlices pages at SliceOffset; PageSize is passed both as the
        /// command-and-offset size and as the slice size.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            spiApiResponse sp = _api.BeginWriteData(_writeCommand,
                                                    slice.NumberOfSlices,
                                                    _parms.PageSize, /* CmdCodeAndOffsetSize */
                                                    slice.SliceOffset,
                                                    _parms.PageSize /* Slice size size */);
            // Before throwing, the CRC register is set to NeverLoad and the range flag is cleared,
            // so the failed range leaves no armed state behind.
            if (sp.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.NeverLoad);
                initialized = false;
                throw new ViperException(ErrorCodes.VerifyFail,
                                          $"{_regionName} Program: {slice.SliceOffset} - {sp.ResponseString}");
            }
        }
        public void EndWrite(IMultiSlice slice)
        {
            // The write is finished through the same end call and 9000 timeout that verify uses.
            spiApiResponse sp = _api.EndVerifyData(9000U);            // Same as verify End
            // Same cleanup as BeginWrite: disarm the CRC, clear the range flag, then throw with
            // the status shown as eight hex digits.
            if (sp.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.NeverLoad);
                initialized = false;
                throw new ViperException(ErrorCodes.VerifyFail,
                                            $"{_regionName} Program {sp.ResponseString} - Status:0x{sp.ResponseValue:X8}");
            }
        }
        /// <summary>
        /// Only the overload taking CRC values is supported by this operation.
        /// </summary>
        public void EndRange()
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Throws ConfigurationError if no BeginRange preceded it. Otherwise it clears the flag,
        /// reads the chip's CRC result and sets NeverLoad before comparing, so the register is
        /// disarmed even when the comparison throws.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
            if (!initialized)
            {
                throw new ViperException(ErrorCodes.ConfigurationError,
                                          " WRITE: EndRange call without BeginRange called previously ");
            }
            initialized = false;
            long chipValue = _api.GetCrcResultRegisterValue();
            _api.SetCrcLoadValue(0, DutCrcMode.NeverLoad);

            // An empty array means the tester supplied no expected CRC, and the chip value is only
            // logged; when present, only the first element is used.
            if (rangeCrc.Length > 0)
            {
                // Calculated CRC32 value, on the semiconductor ATE tester, after program/Write data
                long calcCrc32 = rangeCrc[0];
                // The int is sign-extended into the long, so masking keeps its low 32 bits as an
                // unsigned value: -1 becomes 0xFFFFFFFF before the comparison.
                calcCrc32 &= 0xFFFFFFFFL;
                if (calcCrc32 != chipValue)
                {
                    throw new ViperException(ErrorCodes.VerifyFail,
                                            $"DUT{_parms.DutId} - Write EndRange -CRC32 ERROR: Expected CRC32 value = 0x{calcCrc32:X8}, CRC32 value from chip: 0x{chipValue:X8}");
                }
            }
            else
            {
                Logger.Info($"DUT{_parms.DutId} - EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{chipValue:X8}");
            }
        }

        #endregion

        /// <summary>
        /// This method does nothing but return false. It is called by Factory Setup.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Nothing to check here
            return false;
        }
        /// <summary>
        /// This method does nothing but return false. It is called by Test Programs.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Nothing to check here
            return false;
        }
        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }
        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Logger shared by all instances of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Reads back page-sized slices and checks the CRC32 that the DUT register computes over the
    /// verified data. It uses the same range order and flag rules as the write operation.
    /// </summary>
    [Serializable]
    public class FlashVerifyOperationCrc32 : IConsumeDataV3
    {
        private         AlgoMt25AlgorithmSettings           _parms;
        private         AlgoFpgaApiv04                      _api;
        private         bool                                initialized;
        /// <summary>
        /// Command used for every job operation except PROGRAM.
        /// </summary>
        private readonly SQspiCommandParameters             _verifyOnlyCommand;
        /// <summary>
        /// Command used when JobOperation is PROGRAM.
        /// </summary>
        private readonly SQspiCommandParameters             _progVerifyCommand;
        private readonly string                             _regionName;

        #region Implementing ISliceOperation

        public bool Optional            { get { return true; } }
        public bool Enabled { get; set; }
        public string Name               { get { return "Verify"; } }
        public bool ModifiesDevice      { get { return false; } }      // Note: flag must be false to enable uPage Cache (output buffer)
        public long SliceSize        { get { return _parms.PageSize; } }

        #endregion

        #region Initializing

        public FlashVerifyOperationCrc32(AlgoFpgaApiv04 api, AlgoMt25AlgorithmSettings parameters, SQspiCommandParameters verifyOnlyCommand, SQspiCommandParameters progVerifyCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _verifyOnlyCommand = verifyOnlyCommand;
            _progVerifyCommand = progVerifyCommand;
            _regionName = regionName;
            Enabled = true;
            initialized = false;
        }

        #endregion

        #region Implementing IDeviceOperation4

        /// <summary>
        /// Same single-range guard as the write operation, but it arms the CRC register in
        /// VerifyReadData mode.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (initialized)
            {
                throw new ViperException(ErrorCodes.ConfigurationError,
                                          " VERIFY: BeginRange has already been called ");
            }
            initialized = true;
            _api.SetCrcLoadValue(0, DutCrcMode.VerifyReadData);         // Setup DUT CRC32 register for Verify Only
        }
        public void BeginWrite(IMultiSlice slice)
        {
            spiApiResponse sp;
            // PROGRAM selects the program-verify command and every other operation the verify-only
            // command; all other arguments are the same in both branches.
            if (_parms.JobOperation == JobOperation.PROGRAM)
            {
                // Include time for flash program and earse time
                sp = _api.BeginVerifyData(_progVerifyCommand,
                                            slice.NumberOfSlices,
                                            _parms.PageSize, /* CmdCodeAndOffsetSize */
                                            SliceSize,
                                            slice.SliceOffset,
                                            _parms.PageSize /* Slice size */);
            }
            else
            {
                // Only Verify
                sp = _api.BeginVerifyData(_verifyOnlyCommand,
                                            slice.NumberOfSlices,
                                            _parms.PageSize, /* CmdCodeAndOffsetSize */
                                            SliceSize,
                                            slice.SliceOffset,
                                            _parms.PageSize /* Slice size */);
            }
            // Errors here use ReadbackError rather than the write path's VerifyFail. The CRC is
            // disarmed and the range closed before throwing.
            if (sp.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.NeverLoad);         // Terminating Verify CRC32 checking
                initialized = false;
                throw new ViperException(ErrorCodes.ReadbackError,
                                          $"{_regionName} Verify: {slice.SliceOffset} - {sp.ResponseString}");
            }
        }
        public void EndWrite(IMultiSlice slice)
        {
            spiApiResponse sp = _api.EndVerifyData(9000U);               // Same as Program End
            // Same cleanup as BeginWrite, so a failed end does not leave the range open.
            if (sp.Fail)
            {
                _api.SetCrcLoadValue(0, DutCrcMode.NeverLoad);         // Terminating Verify CRC32 checking
                initialized = false;
                throw new ViperException(ErrorCodes.ReadbackError,
                                          $"{_regionName} Verify {sp.ResponseString}");
            }
        }
        public void EndRange()
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Same sequence as the write EndRange. It checks the flag, reads the chip CRC, sets
        /// NeverLoad, then compares the low 32 bits of rangeCrc[0]; an empty array only logs the
        /// chip value.
        /// </summary>
        public void EndRange(int[] rangeCrc)
        {
            if (!initialized)
            {
                throw new ViperException(ErrorCodes.ConfigurationError,
                                          " VERIFY: EndRange call without BeginRange called previously ");
            }
            initialized = false;
            long chipValue = _api.GetCrcResultRegisterValue();
            _api.SetCrcLoadValue(0, DutCrcMode.NeverLoad);               // Terminating CRC32 checking

            if (rangeCrc.Length > 0)
            {
                // Calculated CRC32 value, on the semiconductor ATE tester, after verify chip data
                long calcCrc32 = rangeCrc[0];
                // e.g. rangeCrc[0] = -2 becomes 0xFFFFFFFE after masking.
                calcCrc32 &= 0xFFFFFFFFL;
                if (calcCrc32 != chipValue)
                {
                    throw new ViperException(ErrorCodes.VerifyFail,
                                            $"DUT{_parms.DutId} - VERIFY EndRange -CRC32 ERROR: Expected CRC32 value = 0x{calcCrc32:X8}," +
                                            $" CRC32 value from chip: 0x{chipValue:X8}");
                }
            }
            else
            {
                Logger.Info($"DUT{_parms.DutId} - VERIFY EndRange: Write to Chip No Expected CRC32 value, CRC32 value from chip: 0x{chipValue:X8}");
            }
        }

        #endregion

        /// <summary>
        /// This method does nothing but return false. It is called by Factory Setup.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Nothing to check here
            return false;
        }
        /// <summary>
        /// This method does nothing but return false. It is called by Test Programs.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Nothing to check here
            return false;
        }

        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Reads page-sized slices with the read command and offers a page of 0xFF bytes as the
    /// repeated data. It keeps no range flag and does no CRC check.
    /// </summary>
    [Serializable]
    public class FlashBlankCheckOperationCrc32 : IRepeatDataV3
    {
        private         AlgoMt25AlgorithmSettings           _parms;
        private         AlgoFpgaApiv04                      _api;
        /// <summary>
        /// Optional supply step, run at the start of each range when DoHighLowVerify is true.
        /// </summary>
        private         IRun                                _SetSupply;
        /// <summary>
        /// One page of 0xFF bytes, built once by the constructor.
        /// </summary>
        private         byte[]                              buffer;
        private readonly SQspiCommandParameters             _readCommand;
        private readonly string                             _regionName;

        #region Implementing ISliceOperation

        public bool Optional            { get { return true; } }
        public bool Enabled             { get; set; }
        public string Name               { get { return "Verify"; } }
        public bool ModifiesDevice      { get { return false; } }      // Note: flag must be false to enable uPage Cache (output buffer)
        public long SliceSize           { get { return _parms.PageSize; } }

        #endregion

        #region Implementing ISliceOperation2

        /// <summary>
        /// The setters are empty, so assigned values are discarded and the getters keep returning
        /// PageSize and the 0xFF page.
        /// </summary>
        public long RepeatLength        { get { return _parms.PageSize; } set { } }
        public byte[] RepeatData        { get { return buffer; } set { } }
        #endregion

        #region Initializing

        public FlashBlankCheckOperationCrc32(AlgoFpgaApiv04 api, AlgoMt25AlgorithmSettings parameters, SQspiCommandParameters readCommand, string regionName, IRun setBcSupply)
        {
            _parms = parameters;
            _api = api;
            _readCommand = readCommand;
            _regionName = regionName;
            _SetSupply = setBcSupply;
            Enabled = true;

            // e.g. a PageSize of 256 gives 256 bytes, each set to 0xFF by the loop.
            buffer = new byte[_parms.PageSize];
            for (int i = 0; i < _parms.PageSize; i++)
            {
                buffer[i] = 0xFF;
            }
        }

        #endregion

        #region Implementing IDeviceOperation4

        /// <summary>
        /// Runs the supply step only when DoHighLowVerify is true, so _SetSupply must be non-null
        /// whenever that setting is on.
        /// </summary>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            if (_parms.DoHighLowVerify == true)
            {
                _SetSupply.Run();
            }
        }
        public void BeginWrite(IMultiSlice slice)
        {
            spiApiResponse sp = _api.BeginVerifyData(_readCommand,
                                                    slice.NumberOfSlices,
                                                    _parms.PageSize /* CmdCodeAndOffsetSize */,
                                                    SliceSize,
                                                    slice.SliceOffset,
                                                    _parms.PageSize /* Slice size size */);
            // Failures throw BlankCheckFail; no CRC state is touched because this operation never
            // arms the register.
            if (sp.Fail)
            {
                throw new ViperException(ErrorCodes.BlankCheckFail,
                                          $"{_regionName} BlankCheck: {slice.SliceOffset} - {sp.ResponseString}");
            }
        }
        public void EndWrite(IMultiSlice slice)
        {
            spiApiResponse sp = _api.EndVerifyData(9000U);               // Same as Program End
            if (sp.Fail)
            {
                throw new ViperException(ErrorCodes.BlankCheckFail,
                                          $"{_regionName} Blank Check {sp.ResponseString}");
            }
        }
        /// <summary>
        /// Both EndRange overloads do nothing, because there is no range flag or CRC to close.
        /// </summary>
        public void EndRange()
        {

        }
        public void EndRange(int[] rangeCrcs)
        {

        }
        #endregion

        /// <summary>
        /// This method does nothing but return false. It is called by Factory Setup.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Nothing to check here
            return false;
        }
        /// <summary>
        /// This method does nothing but return false. It is called by Test Programs.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Nothing to check here
            return false;
        }

        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }

    }


    /// <summary>
    /// Reads slices from the device into the caller's buffer, using the slice size of the region
    /// captured by BeginRange.
    /// </summary>
    [Serializable]
    internal class FlashReadOperationCrc32 : IProduceDataV3
    {
        private         AlgoFpgaApiv04                      _api;
        private         AlgoMt25AlgorithmSettings           _parms;
        /// <summary>
        /// Set by BeginRange; Read uses its SliceSizeBytes, so BeginRange must run before Read.
        /// </summary>
        private         IMemoryRegion                       _currentRegion;
        /// <summary>
        /// Byte offset of the range start, written to the BeginRange log.
        /// </summary>
        private         uint                                _startOffset;
        /// <summary>
        /// Starts as PageSize, and SliceSize's setter can replace it, which changes the offset
        /// computed by the next BeginRange.
        /// </summary>
        private         long                                _pageSize;
        private readonly SQspiCommandParameters             _readCommand;
        private readonly string                             _regionName;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        #region Initializing

        public FlashReadOperationCrc32(AlgoFpgaApiv04 api,
                                        AlgoMt25AlgorithmSettings parameters,
                                        SQspiCommandParameters readCommand,
                                        string regionName)
        {
            _api = api;
            _parms = parameters;
            _readCommand = readCommand;
            _regionName = regionName;
            _pageSize = parameters.PageSize;
            Enabled = true;
        }

        #endregion

        /// <summary>
        /// Reads NumberOfSlices slices starting at SliceOffset straight into dataSlice.Data, with
        /// slice size and stride both equal to the region's slice size so slices are packed back to
        /// back. The timeout comes from BusyTimeoutMs.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  ****   {1} Read **** - Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X} ",
                                    _parms.DutId,
                                    _regionName,
                                    dataSlice.Length,
                                    dataSlice.NumberOfSlices,
                                    dataSlice.SliceOffset);
            _api.ReadData(_readCommand,                                                                 // SQspiCommandParameters command,
                                (uint)dataSlice.SliceOffset,                                            // uint chipAddress,
                                (uint)dataSlice.NumberOfSlices,                                         // uint numSlices,
                                (uint)_currentRegion.SliceSizeBytes,                                    // uint sliceSize,
                                (uint)_currentRegion.SliceSizeBytes,                                    // uint sliceStride,
                                dataSlice.Data,                                                         // byte[] data,
                                (uint)_parms.BusyTimeoutMs);                                            // uint timeoutMs)
        }
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // e.g. startSliceIndex 4 with a 256-byte page gives 0x400; the uint cast keeps only
            // the low 32 bits of the product.
            _startOffset = (uint)(startSliceIndex * _pageSize);

            Logger.Info("  ****   {0} Read - BeginRange**** : DUT{1} Read @ 0x{2:X} - Page Size: 0x{3:X} ",
                                            _regionName,
                                            _parms.DutId,
                                            _startOffset,
                                            _pageSize);
        }
        /// <summary>
        /// Only the CRC overload is supported; it does nothing because reads are not CRC-checked.
        /// </summary>
        public void EndRange()
        {
            throw new NotSupportedException();
        }
        public void EndRange(int[] rangeCrc)
        {

        }

        /// <summary>
        /// The setter updates _pageSize, which BeginRange then uses to compute its start offset.
        /// </summary>
        public long SliceSize         { get { return _pageSize; } set { _pageSize = value; } }
        public bool Validate(Collection<DriverValidationError> errors) { return false; }
        public bool Optional            { get { return true; } }
        public bool Enabled { get; set; }
        public string Name               { get { return "Read"; } }
        public bool ModifiesDevice      { get { return false; } }

        /// <summary>
        /// This method returns true if some errors were found in the property and false if no errors were found.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// This method does nothing but return null.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }

    }
}
