// Stand-in for the device programmer's driver framework (the host software is not to be had):
// the interfaces, types and attributes the algorithm is loaded and driven through.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverBase.Configurables;
using DataIO.Viper.DriverBase.Memory;

namespace DataIO.Viper.DriverBase.Configurables
{
    public interface IConfigurableObject
    {
    }
}

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation : IConfigurableObject
    {
        string Name { get; }
        bool Enabled { get; set; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface IMultiSlice
    {
        byte[] Data { get; }
        long Length { get; }
        long NumberOfSlices { get; }
        /// <summary>Chip byte address of the first slice.</summary>
        long SliceOffset { get; }
    }

    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }
    }

    public interface IConsumeDataV3 : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange(int[] rangeCrcs);
    }

    public interface IRepeatDataV3 : IConsumeDataV3
    {
        byte[] RepeatData { get; }
    }

    public interface IProduceDataV3 : IProduceData
    {
        void EndRange(int[] rangeCrcs);
    }

    public class DriverValidationError
    {
        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public int Code { get; }
        public string Message { get; }
    }

    public enum DriverOperationType { Operation, Erase, BlankCheck, MultiBlankCheck, Read, Write, Verify }

    public enum ExecutionFlowType { PerImage, PerIg }

    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation, int[] regions = null)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }
    }

    public enum ConfigurationAccess { Test, Device, Writable, Public, Readable, RWAccess }

    public enum ConfigurationPresentation { Default, HexByte, HexByteArray, HexArray, Visible }

    public enum Condition { Equals, EqualTo }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string label, ConfigurationAccess access, string notes, ConfigurationPresentation presentation = ConfigurationPresentation.Default)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string label, Condition condition, object value)
        {
        }
    }
}

namespace DataIO.Viper.DriverBase.Memory
{
    using DataIO.Viper.DriverInterface.Driver;

    public interface IProduceData : IOperation
    {
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice dataSlice);
        void EndRange();
    }

    /// <summary>The host's slice: Data holds NumberOfSlices slices for the chip at SliceOffset.</summary>
    public class MultiSlice : IMultiSlice
    {
        public MultiSlice(byte[] data, long numberOfSlices, long sliceOffset)
        {
            Data = data;
            NumberOfSlices = numberOfSlices;
            SliceOffset = sliceOffset;
        }

        public byte[] Data { get; }
        public long Length => Data.Length;
        public long NumberOfSlices { get; }
        public long SliceOffset { get; }
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    using DataIO.Viper.DriverInterface.Driver;

    /// <summary>A memory region of NumUserPages pages: the host reads, writes and blank-checks it
    /// through its Operations and BlankCheckOperation.</summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long numUserPages, long bytesPerPage, long firstByteOffset,
                              byte blankCheckFill, long slicePageSize, bool canEccCorrect,
                              long contiguousPageOffset, IDictionary<string, string> regionFeature)
        {
            Name = name;
            NumUserPages = numUserPages;
            BytesPerPage = bytesPerPage;
            SliceSizeBytes = slicePageSize;
            RegionFeature = regionFeature;
        }

        public string Name { get; }
        public long NumUserPages { get; }
        public long BytesPerPage { get; }
        public long SliceSizeBytes { get; }
        public IDictionary<string, string> RegionFeature { get; }
        public List<IOperation> Operations { get; } = new List<IOperation>();
        public List<IRepeatDataV3> BlankCheckOperation { get; } = new List<IRepeatDataV3>();
    }
}
