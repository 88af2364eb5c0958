// Stand-in for the device programmer's SPI algorithm base library: the abstract algorithm the host
// talks to, its generic settings, and the standard supply operations.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using AlgoFoundation.Enums;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoDioBase
{
    public class StdSpiAlgorithmSettings
    {
        public JobOperation JobOperation { get; set; }
        public int DutId { get; set; }
        public long PageSize { get; set; }
        public long NumUserPages { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public byte[] ChipId { get; set; }
        public byte BlankState { get; set; }
    }

    public abstract class StdSpiAlgorithm
    {
        // Device description, read by the host.
        public int DeviceId { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int AlgoTypeVersion { get; set; }
        public long DriverId { get; set; }
        public string Keywords { get; set; }
        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string MemorySize { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public List<int> AdapterIds { get; set; }
        public string PartNamesString { get; set; }
        public List<string> PartNames { get; set; }
        public string FootNotes { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }

        // Generic SPI settings.
        public int DutId { get; set; }
        public long PageSize { get; set; }
        public long NumUserPages { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public int DataWidth { get; set; }
        public int DataMode { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int EraseTimeoutMs { get; set; }
        public byte[] ChipId { get; set; }
        public byte BlankState { get; set; }

        // Set by the host before Init and before each job.
        public AlgoFpgaApi FpgaApi { get; set; }
        public JobProcesses JobProcessEnum { get; set; }
        public JobProcessesBce JobBceProcessEnum { get; set; }

        // Built by Init.
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();

        public abstract void Init();
        public abstract string CollectDeviceInfo();
        public abstract Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((long)deviceId << 24) | ((long)version << 16) | ((long)algoTypeVersion << 8) | (long)algoFlavor;
        }

        public List<int> CreateAdapterListFromAdapterString(string adapters)
        {
            return adapters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToList();
        }

        public List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return partNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        /// <summary>Runs every operation's Validate; true if any of them asks for an abort.</summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, params IEnumerable<IRun>[] operationLists)
        {
            bool result = false;
            foreach (IRun operation in operationLists.SelectMany(list => list))
                result |= operation.Validate(errors);
            return result;
        }
    }
}

namespace AlgoDioBase.StdOperations
{
    /// <summary>Sets the simulated supply to a share of IoVoltage and logs it.</summary>
    public abstract class SupplyOperation : IRun
    {
        private readonly AlgoFpgaApiv04 _api;
        private readonly StdSpiAlgorithmSettings _parms;
        private readonly int _percent;

        protected SupplyOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parms, string name, int percent)
        {
            _api = api;
            _parms = parms;
            _percent = percent;
            Name = name;
            Enabled = true;
        }

        public string Name { get; }
        public bool Enabled { get; set; }
        public bool ModifiesDevice => false;

        public bool Validate(Collection<DriverValidationError> errors) => false;

        public void Run()
        {
            _api.SupplyMillivolts = (int)_parms.IoVoltage * _percent / 100;
            DAIOLogManager.GetCurrentClassLogger().Info("{0}: {1} mV", Name, _api.SupplyMillivolts);
        }
    }

    public class PowerUpOperation : SupplyOperation
    {
        public PowerUpOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parms) : base(api, parms, "Power Up", 100) { }
    }

    public class PowerDownOperation : SupplyOperation
    {
        public PowerDownOperation(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parms) : base(api, parms, "Power Down", 0) { }
    }

    public class SetSupplyLow : SupplyOperation
    {
        public SetSupplyLow(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parms) : base(api, parms, "Supply Low", 95) { }
    }

    public class SetSupplyHigh : SupplyOperation
    {
        public SetSupplyHigh(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parms) : base(api, parms, "Supply High", 105) { }
    }

    public class SetSupplyNominal : SupplyOperation
    {
        public SetSupplyNominal(AlgoFpgaApiv04 api, StdSpiAlgorithmSettings parms) : base(api, parms, "Supply Nominal", 100) { }
    }
}
