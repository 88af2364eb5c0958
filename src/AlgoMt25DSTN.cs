using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using AlgoFoundation.Enums;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ViperExceptions;
using static AlgoApi.AlgoFpgaApi;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// Device definition for the two-die 1 Gbit part. It fixes the geometry, IDs, register masks
    /// and pin filter, and builds the operation lists whose indices ConstructOperationQueue relies
    /// on.
    /// </summary>
    public class AlgoMt25DSTN : AlgoMt25
    {
        public AlgoMt25DSTN() : base()
        {
            /// Definition of base algorithm characteristics
            /// <summary> The device ComboID for MT25QU01GBBB8E12-0SIT from WCS DB, Comb ID 35634</summary>
            DeviceId = 0x8B32;

            Version = 0;
            AlgoFlavor = 0;
            // The driver and StdReports use this to select compatible devices to program
            Keywords = "Serial NOR Flash, FBGA-Code: RW351";

            Name = "Micron MT25 Support";
            DriverFeature = "Valderia MT25 Algo flow";
            AlgoTypeVersion = 1;

            ///Device and Vendor info
            MemorySize = "1GBit";
            Manufacturer = ManufacturerList.Micron;
            DeviceMenuName = "MT25QU01GBBB8E12E-0AUT DTN"; //this name will be mentioned in the programming driver list
            DevicePackage = "TPBGA24";

            AdapterListString = "110119";
            ///<summary> Whole number of pages 512 * 1024 = 524288 </summary>
            NumUserPages = 524288;

            IoVoltage = VoltageLevel.V1800;

            Support4ByteAddressing = true;
            HasResetPin = true;
            ConfigurationRegisterMask = new byte[2] { 0xFF, 0xFF };

            ///<summary> Add manufacturer specific ID for Verify </summary>
            ChipId = new byte[] { 0x20, 0xBB, 0x21 };

            PartNamesString = "MT25QU01GBBB8E12-0AUT DTN";

            /// <summary> Wear Leveling can be Enabled or Disabled through Device Error Detection and Correction Register </summary>

            SupportWearLeveling = true;

            ///<summary> Down DOP controlled devices integration </summary>
            DieCnt = 2;
            // 0x04000000 is 64 MiB, half of the 128 MiB array, so each of the two dies covers one
            // half.
            DieOffset = 0x04000000;

            /// <summary> Calculate Driver Id based on DeviceID, Version, AlgoTypeId and AlgoFlavor </summary>
            DriverId = this.CalculateDriverId(DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);

            /// <summary> Set Timeout Values </summary>
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            /// <summary> Max SPI clock frequency in [MHz] </summary>
            ClockSpeed = ClockFrequency.FREQ_25MHz;

            // Add footnotes to the register table Report
            FootNotes = this.Support4ByteAddressing
                ? "Register definition:\r\n" +
                            "Status Register:\r\n" +
                            "  Bit        Name                            Settings:    \r\n" +
                            "   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled\r\n" +
                            "   5         Top/Bottom                      0: Top(Default), 1: Bottom\r\n" +
                            "6, 4-2       BP[3:0]                         See Protected Area table\r\n" +
                            "\r\n" +
                            "Nonvolatile Configuration Register:\r\n" +
                            "  Bit        Name                            Settings:    \r\n" +
                            " 15:12       Number of dummy clocks          0000=1111=Default, 0001=1, 0010=2 ...\r\n" +
                            " 11:9        XIP mode at power-on reset      \r\n" +
                            "  8:6        Output driver strength          \r\n" +
                            "   5         Double Transfer rate protocol   1=Disabled(Default), 0=Enabled\r\n" +
                            "   4         Reset/hold                      1=Enabled(Default), 0=Disabled\r\n" +
                            "   3         Quad I/O                        1=Disabled(Default), 0=Enabled\r\n" +
                            "   2         Dual I/O                        1=Disabled(Default), 0=Enabled\r\n" +
                            "   1         Reserved                        1 \r\n" +
                            "   0         Reserved                        1 "
                : "Register definition:\r\n" +
                                "Status Register:\r\n" +
                                "  Bit        Name                            Settings:    \r\n" +
                                "   7         Status Register Write Enable    0: Enabled(Default), 1: Disabled\r\n" +
                                "   5         Top/Bottom                      0: Top(Default), 1: Bottom\r\n" +
                                "6, 4-2       BP[3:0]                         See Protected Area table\r\n" +
                                "\r\n" +
                                "Nonvolatile Configuration Register:\r\n" +
                                "  Bit        Name                            Settings:    \r\n" +
                                " 15:12       Number of dummy clocks          0000=1111=Default, 0001=1, 0010=2 ...\r\n" +
                                " 11:9        XIP mode at power-on reset\r\n" +
                                "  8:6        Output driver strength\r\n" +
                                "   5         Double Transfer rate protocol   1=Disabled(Default), 0=Enabled\r\n" +
                                "   4         Reset/hold                      1=Enabled(Default), 0=Disabled\r\n" +
                                "   3         Quad I/O                        1=Disabled(Default), 0=Enabled\r\n" +
                                "   2         Dual I/O                        1=Disabled(Default), 0=Enabled\r\n" +
                                "   1         128Mb Segment Select            1:Lowest 128Mb segment, 0: Highest 128Mb segment\r\n" +
                                "   0         Number of address bytes         1: 3-byte address mode, 0: 4-byte address mode";
            
            // Because the wear-leveling note is appended after FootNotes is assigned, it follows
            // either register table.
            if(this.SupportWearLeveling)
                FootNotes += "\r\n\r\nWear Leveling can be disabled";


            // With a reset pin, EX17 is included in the pin filter; without one, the list is the
            // same except that EX17 is left out.
            if (this.HasResetPin)
                PinResourceFilter = new[] { "EX1", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX17", "EX18" };
            else
                PinResourceFilter = new[] { "EX1", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX18" };

            /// This sets the driver versioning information, can be seen in the Algo programming
            /// driver, each enabled region gets the driver version from this, add new and delete
            /// unnecessary
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }
        /// <summary>
        /// Init method helps in arranging all run order operations identically for PreProgramming, Program and Post Programming.  
        /// Prerequisite of all addresses is by default sent as byte param, based on the page size it are mentioned by operation 
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            //init step comprised of following:
            //1)check the boundary case (specific to device)
            //2)Generate a list of operations in the order of execution (may be specific to device)
            //3)Add Prerun & Postrun Operations (mostly generic)
            //4)Execute in the same order to program based on user selected regions

            /// <summary> API MUST BE STRONG TYPED TO THE HIGHEST API VERSION SUPPORTED </summary>
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Generic Init to Populate Standard AlgorithmSettings for SPI

            SQspiCommandParameters FlashMt25Crc32cmd_readFlash = new SQspiCommandParameters("Read 3 Byte Addressing", 0x6B, 1, 1, 4, 3, 0, 8);

            // This is the 3-byte-addressing default, which the block below overwrites whenever
            // Support4ByteAddressing is set, as it is in this constructor.
            SQspiCommandParameters FlashMt25Crc32cmd_writeFlash = new SQspiCommandParameters("Write 3 Byte Addressing", 0x32, 1, 1, 4, 3, 0, 0, 112, 6, 0xFFFFFF5F, 0x80, 0xFFFFFF89);

            if (Support4ByteAddressing)
            {
                FlashMt25Crc32cmd_readFlash = new SQspiCommandParameters("Read 4 Byte Addressing", 0x6C, 1, 1, 4, 4, 0, 8);

                FlashMt25Crc32cmd_writeFlash = new SQspiCommandParameters("Write 4 Byte Addressing", 0x34, 1, 1, 4, 4, 0, 0, 112, 6, 0xFFFFFF5F, 0x80, 0xFFFFFF89);
            }

            // Parameters is built from fields set in the constructor, so Init must run after
            // construction and before any operation uses Parameters.
            Parameters = new AlgoMt25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,

                Support4ByteAddressing = this.Support4ByteAddressing,
                HasResetPin = this.HasResetPin,

                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,

                ChipId = ChipId,
                BlankState = BlankState,

                // OTP Page Size to 64 byptes (512 bits)
                OtpPageSize = 64,

                ValueVolatileConfRegister = 0x8B,
                ValueEnhVolatileConfRegister = 0xFF,
                StatusRegisterMask = 0xFC,
                ConfRegisterMask = this.ConfigurationRegisterMask,
                DoHighLowVerify = true,

                DieCnt = this.DieCnt,
                DieOffset = this.DieOffset
            };

            /// Initialize operations.  New user operations MUST be initialized before being used.
            /// <summary> If your algo is using the remote-hf driver change the types of FpgaApiV04 to FpgaApiV04RemoteHf
            /// This in turn allow you to support the small number of commands that differ from v04/03 </summary>

            /// <summary> Put PowerUp at the beginning of queue </summary>
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            ///<summary> Add Id check, if no user input of IdMaskRegister </summary>
            PreRegionOperations.Add(new AlgoMt25IdCheck(FpgaApiV04, Parameters));
            // Index order matters: ConstructOperationQueue uses PreRegionOperations[0] as the ID
            // check and [1] as the register clear.
            PreRegionOperations.Add(new AlgoMt25ClearRegister(FpgaApiV04, Parameters));

            // ChipId Verify with Sequence DIO Different Voltage Levels 

            ///<summary> Pre-Operations Set2 Operations </summary>
            PreRegionOperationsSet2.Add(new SetSupplyLow(FpgaApiV04, Parameters));
            PreRegionOperationsSet2.Add(new SetSupplyHigh(FpgaApiV04, Parameters));
            // These supply operations are addressed by index: [0] is low, [1] is high and [2] is
            // nominal. Reordering them would change the voltage applied at each step of the queue.
            PreRegionOperationsSet2.Add(new SetSupplyNominal(FpgaApiV04, Parameters));

            ///<summary> Add Post-Operations </summary>
            PostRegionOperations.Add(new AlgoMt25Register(FpgaApiV04, Parameters));
            // The queue uses PostRegionOperations[1] as the wear-leveling step and enables its
            // readback, PostRegionOperationsSet2[1], on the same flag.
            PostRegionOperations.Add(new AlgoMt25WearLeveling(FpgaApiV04, Parameters));
            
            PostRegionOperationsSet2.Add(new AlgoMt25VerifyNvRegister(FpgaApiV04, Parameters));
            PostRegionOperationsSet2.Add(new AlgoMt25VerifyWearLeveling(FpgaApiV04, Parameters));

            /// <summary> Erase The Flash and Verify Erased State </summary>
            EraseOperation = new AlgoMT25Erase(FpgaApiV04, Parameters, PreRegionOperationsSet2[2]);

            Dictionary<string, string> FlashMt25Crc32parms = new Dictionary<string, string>();
            // 8388608 bytes is 8 MiB, so the 128 MiB flash region is handled in 16 subranges.
            FlashMt25Crc32parms.Add("MaxSubRangeSize", "8388608");

            Dictionary<string, string> OtpMt25parms = new Dictionary<string, string>();
            OtpMt25parms.Add("IsDataAlgoBound", "true");

            /// <summary> Flash Memory Regions</summary>
            FlashMt25Crc32 = new AlgoMt25FlashCrc32("Flash", NumUserPages, FlashMt25Crc32parms, FpgaApiV04, Parameters, FlashMt25Crc32cmd_readFlash, FlashMt25Crc32cmd_writeFlash, PreRegionOperationsSet2[0]);
            MemoryRegions.Add(FlashMt25Crc32);

            Otp = new AlgoMt25Otp("OTP", OtpMt25parms, FpgaApiV04, Parameters);
            MemoryRegions.Add(Otp);
        }



        /// <summary> This method is used to dump unique id to job report </summary>

        /// <remarks>This method contains the manufacturer specific Unique ID Serial number conversion. This string is populated in the Job Report.</remarks>
        public override string CollectDeviceInfo()
        {
            // The serial is built from Parameters.UniqueId; the value is expected to have been
            // filled in earlier in the run.
            var uniqueIdColumn = new { Value = FpgaApi.CreateStringFromBuffer("", this.Parameters.UniqueId) };

            //// Middle header
            var row1Value = new { };

            // Serialize column headings and values
            return JsonConvert.SerializeObject(new { Serial = uniqueIdColumn, headers = row1Value });
        }
 

        /// <summary>
        /// Builds the execution order. For PerImage the sequence is: ID check, optional register
        /// clear and OTP blank check, erase and blank check as the BCE mode selects, nominal
        /// supply, register and wear-leveling writes, program, then readback and verify at low and
        /// again at high supply, and finally the OTP region at nominal supply.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();
            int jobprocessenum = Convert.ToInt32(this.JobProcessEnum);
            if (type == ExecutionFlowType.PerImage)
            {
                // Only a Blank job selects EraseVerify; every other job process uses
                // ErasePerformBlankCheckFlash, which skips the register clear and the early OTP
                // blank check.
                Parameters.JobOperation = (jobprocessenum == (int)JobProcesses.Blank) ? JobOperation.EraseVerify : JobOperation.ErasePerformBlankCheckFlash;

                if (this.PreRegionOperations[0].Enabled)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PreRegionOperations[0]));
                }
                if (Parameters.JobOperation == JobOperation.EraseVerify)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PreRegionOperations[1]));
                    // Blank check region 1, only when it is enabled
                    if (enabledRegions != null && enabledRegions.Contains<int>(1))
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[1] { 1 }));
                    }
                }

                var jobreadbce = Convert.ToInt32(this.JobBceProcessEnum);
                if (jobreadbce == (int)JobProcessesBce.PagedVerifyEraseVerifyReadBce)
                {
                    // A Read with an empty region array is queued here, before any erase in this
                    // mode.
                    queue.Enqueue(new DriverOperation(DriverOperationType.Read, null, new int[1]));
                }
                if (jobreadbce == (int)JobProcessesBce.PagedVerifyEraseVerifyReadBce || jobreadbce == (int)JobProcessesBce.PagedVerifyEraseVerify || jobreadbce == (int)JobProcessesBce.Erase)
                {
                    // Erase Entire Device
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, this.EraseOperation));
                }
                if (jobreadbce == (int)JobProcessesBce.PagedVerifyEraseVerifyReadBce || jobreadbce == (int)JobProcessesBce.PagedVerifyEraseVerify || jobreadbce == (int)JobProcessesBce.EraseVerify)
                {
                    //Check Erase Status ECC Fail
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, new int[1]));
                }

                // Set Nominal Voltage
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PreRegionOperationsSet2[2]));

                if (this.PostRegionOperations[0].Enabled)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PostRegionOperations[0]));
                }
                if (this.PostRegionOperations[1].Enabled)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PostRegionOperations[1]));
                }
                
                // Region 0 is written only in a Blank job, but it is verified in every PerImage
                // job where it is enabled.
                if (enabledRegions != null && enabledRegions.Contains<int>(0) && jobprocessenum == (int)JobProcesses.Blank)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Write, null, new int[1] { 0 }));
                }

                // Verify at low voltage
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PreRegionOperationsSet2[0]));
                // Register readback
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PostRegionOperationsSet2[0]));
                // Register readback, after change in voltage value
                if (this.PostRegionOperations[1].Enabled)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PostRegionOperationsSet2[1]));
                }
                if (enabledRegions != null && enabledRegions.Contains<int>(0))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[1] { 0 }));
                }

                // Verify at high voltage
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PreRegionOperationsSet2[1]));
                // Register readback
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PostRegionOperationsSet2[0]));
                // Register readback after change in voltage value
                if (this.PostRegionOperations[1].Enabled)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PostRegionOperationsSet2[1]));
                }
                if (enabledRegions != null && enabledRegions.Contains<int>(0))
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[1] { 0 }));
                }
                if (enabledRegions != null && enabledRegions.Contains<int>(1))
                {
                    // Region 1 at nominal voltage, set at PreRegionOperationsSet2[2]
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PreRegionOperationsSet2[2]));
                    switch (jobprocessenum)
                    {
                        case (int)JobProcesses.Blank:

                            queue.Enqueue(new DriverOperation(DriverOperationType.Write, null, new int[1] { 1 }));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[1] { 1 }));
                            break;

                        case (int)JobProcesses.NonBlankCheck:

                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, new int[1] { 1 }));
                            break;
                        default:
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.PerIg)
            {
                // In PerIg mode, every post-region operation is queued no matter what its Enabled
                // flag is, because the condition below is always true for this type.
                Parameters.JobOperation = JobOperation.Erase;

                // Check the device ID
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, this.PreRegionOperations[0]));

                //If enabled regions then for that to perform blank check
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.MultiBlankCheck, null, enabledRegions));


                    foreach (IRun op in this.PostRegionOperations)
                    {
                        //verify register settings in customer modes like OTP mode
                        if (op != null && op.Enabled || type == ExecutionFlowType.PerIg)
                        {
                            queue.Enqueue(new DriverOperation(DriverOperationType.Operation, op));
                        }
                    }
                }
                else
                {
                    // PerIg requires at least one enabled region; a null or empty array throws
                    // instead of returning an empty queue.
                    throw new ViperException(ErrorCodes.BadOrInvalidArgument, "ConstructOperationQueue has been called without a region enabled.");
                }
            }
            // Any flow type other than PerImage or PerIg returns an empty queue.
            return queue;
        }


        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }
}
