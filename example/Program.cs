// The start: does the host's part (the programmer's software can't be had) and no more. It builds
// AlgoMt25DSTN on the simulated programmer in stubs/, then runs each job's operation queue.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using AlgoApi;
using AlgoFoundation.Enums;
using AlgoLorririaMt25;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverBase.Memory;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace Example
{
    /// <summary>
    /// Main, RunJob and RunQueue form one call chain, while Consume and Produce move region data in
    /// subranges for the queue entries that name regions. The algorithm object is shared across
    /// every job in a run, so settings made by one job, such as JobProcessEnum, are still there for
    /// the next.
    /// </summary>
    public static class Program
    {
        /// <summary>dotnet run --project example -- FLASH.bin [OTP.bin] JOB...
        /// where JOB is Blank[:BCE], NonBlankCheck[:BCE] or PerIg.</summary>
        public static int Main(string[] args)
        {
            // Two arguments are the least that can run anything: a flash image and one job.
            // "FLASH.bin OTP.bin" with no job passes this check, reads both images, runs nothing
            // and returns 0.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: FLASH.bin [OTP.bin] JOB...   JOB: Blank[:BCE], NonBlankCheck[:BCE], PerIg");
                // Exit codes are 2 for usage, 1 for validation errors or a failed job, and 0 when
                // all jobs pass.
                return 2;
            }

            var algo = new AlgoMt25DSTN();
            // The simulated chip answers READ ID with ChipId, then the 0x10 length byte, then
            // these 16 random bytes. The random bytes are read back as the unique ID, so each run
            // reports a different one.
            var serial = new byte[16];
            Random.Shared.NextBytes(serial);
            // The flash array is sized NumUserPages * PageSize bytes and starts all 0xFF.
            algo.FpgaApi = new AlgoFpgaApiv04(algo.ChipId.Concat(new byte[] { 0x10 }).Concat(serial).ToArray(), algo.NumUserPages * algo.PageSize);
            // Init runs only after FpgaApi is assigned, because it sets FpgaApiV04, which Consume
            // calls.
            algo.Init();

            var errors = new Collection<DriverValidationError>();
            // Any validation error stops the run before any image file is read.
            algo.Validate(ref errors);
            foreach (var error in errors)
                Console.WriteLine($"Validate {error.Code}: {error.Message}");
            if (errors.Count > 0)
                return 1;

            // The second argument counts as an OTP image only when it does not parse as a job.
            // "f.bin Blank PerIg" gives one image, and "f.bin o.bin Blank" gives two.
            bool hasOtp = !IsJob(args[1]);
            // images[i] pairs with MemoryRegions[i]. Index 0 is flash and index 1 is OTP, and
            // RunQueue uses the same index for both.
            var images = new byte[hasOtp ? 2 : 1][];
            for (int region = 0; region < images.Length; region++)
                images[region] = Image(File.ReadAllBytes(args[region]), algo.MemoryRegions[region]);

            // Jobs run in command-line order. The first ViperException returns 1 and skips the
            // rest, and any other exception type is not caught here.
            foreach (string job in args.Skip(images.Length))
            {
                Console.WriteLine($"== {job}");
                try
                {
                    Console.WriteLine(RunJob(algo, job, images));
                    Console.WriteLine("PASS");
                }
                catch (ViperException e)
                {
                    Console.WriteLine($"FAIL {e.ErrorCode}: {e.Message}");
                    return 1;
                }
            }
            return 0;
        }

        private static bool IsJob(string arg)
        {
            // "Blank:BCE" becomes "Blank". Enum.TryParse also accepts a numeric string such as
            // "3".
            string process = arg.Split(':')[0];
            return process == "PerIg" || Enum.TryParse(process, out JobProcesses _);
        }

        /// <summary>The region's image: the content, filled up with 0xFF to the region's size.</summary>
        public static byte[] Image(byte[] content, MemoryRegionV4 region)
        {
            // Content shorter than the region is padded with 0xFF. Content longer than the region
            // makes CopyTo throw ArgumentException.
            var image = new byte[RegionBytes(region)];
            Array.Fill(image, (byte)0xFF);
            content.CopyTo(image, 0);
            return image;
        }

        /// <summary>One job on the chip: power up, the queue, power down; answers the device report.
        /// images[0] is the flash image, images[1] (enabling the OTP region) the OTP image.</summary>
        public static string RunJob(AlgoMt25DSTN algo, string job, byte[][] images)
        {
            string[] parts = job.Split(':');
            // PerIg leaves JobProcessEnum as the last PerImage job set it.
            var flow = parts[0] == "PerIg" ? ExecutionFlowType.PerIg : ExecutionFlowType.PerImage;
            if (flow == ExecutionFlowType.PerImage)
                algo.JobProcessEnum = Enum.Parse<JobProcesses>(parts[0]);
            // An unknown name makes Enum.Parse throw ArgumentException, which Main does not catch.
            algo.JobBceProcessEnum = parts.Length > 1 ? Enum.Parse<JobProcessesBce>(parts[1]) : JobProcessesBce.None;

            // Power down sits in finally, so it runs even when the queue throws. CollectDeviceInfo
            // is reached only after a queue that did not throw.
            algo.PowerUp.Run();
            try
            {
                // Region indices 0..images.Length-1 are passed, so the OTP region takes part only
                // when an OTP image was given.
                RunQueue(algo, algo.ConstructOperationQueue(flow, Enumerable.Range(0, images.Length).ToArray()), images);
            }
            finally
            {
                algo.PowerDown.Run();
            }
            return algo.CollectDeviceInfo();
        }

        public static void RunQueue(AlgoMt25DSTN algo, IEnumerable<DriverOperation> queue, byte[][] images)
        {
            foreach (DriverOperation operation in queue)
            {
                // Operation and Erase entries carry their own IRun. The remaining entry types name
                // region indices and are carried out through each region's operation lists.
                if (operation.Type == DriverOperationType.Operation || operation.Type == DriverOperationType.Erase)
                {
                    operation.Operation.Run();
                    continue;
                }
                foreach (int index in operation.Regions)
                {
                    MemoryRegionV4 region = algo.MemoryRegions[index];
                    switch (operation.Type)
                    {
                        case DriverOperationType.BlankCheck:
                        case DriverOperationType.MultiBlankCheck:
                            // Each blank check consumes a region-sized buffer of its RepeatData,
                            // passed the same way as write data.
                            foreach (IRepeatDataV3 blankCheck in region.BlankCheckOperation)
                                Consume(algo, region, blankCheck, Repeat(blankCheck.RepeatData, region));
                            break;
                        case DriverOperationType.Write:
                        case DriverOperationType.Verify:
                            bool write = operation.Type == DriverOperationType.Write;
                            // Write takes the first IConsumeDataV3 with ModifiesDevice true, and
                            // Verify takes the first with it false. First throws
                            // InvalidOperationException when no operation matches.
                            Consume(algo, region, region.Operations.OfType<IConsumeDataV3>().First(o => o.ModifiesDevice == write), images[index]);
                            break;
                        case DriverOperationType.Read:
                            byte[] data = Produce(region, region.Operations.OfType<IProduceData>().First());
                            Console.WriteLine($"Read {region.Name}: {data.Length} bytes, CRC-32 0x{Crc32.HashToUInt32(data):X8}");
                            break;
                    }
                }
            }
        }

        private static long RegionBytes(MemoryRegionV4 region) => region.NumUserPages * region.BytesPerPage;

        private static byte[] Repeat(byte[] pattern, MemoryRegionV4 region)
        {
            // The pattern is tiled and the last copy is cut short. A 3-byte pattern over 8 bytes
            // copies 3 at offset 0, 3 at offset 3 and 2 at offset 6.
            var data = new byte[RegionBytes(region)];
            for (long offset = 0; offset < data.Length; offset += pattern.Length)
                pattern.AsSpan(0, (int)Math.Min(pattern.Length, data.Length - offset)).CopyTo(data.AsSpan((int)offset));
            return data;
        }

        /// <summary>The region in subranges of MaxSubRangeSize bytes, or whole without it.</summary>
        private static IEnumerable<(long Start, int Length)> SubRanges(MemoryRegionV4 region)
        {
            long total = RegionBytes(region);
            // MaxSubRangeSize is read as bytes. With 1000 bytes and a maximum of 256 the ranges
            // are (0,256), (256,256), (512,256) and (768,232). Without the feature there is one
            // range covering the whole region, and a zero-byte region yields none.
            long size = region.RegionFeature.TryGetValue("MaxSubRangeSize", out string max) ? long.Parse(max) : total;
            for (long start = 0; start < total; start += size)
                yield return (start, (int)Math.Min(size, total - start));
        }

        private static void Consume(AlgoMt25DSTN algo, MemoryRegionV4 region, IConsumeDataV3 operation, byte[] data)
        {
            foreach (var (start, length) in SubRanges(region))
            {
                byte[] chunk = data.AsSpan((int)start, length).ToArray();
                // The slice count uses integer division, so a tail shorter than SliceSizeBytes
                // counts as 0 slices.
                var slice = new MultiSlice(chunk, length / region.SliceSizeBytes, start);
                operation.BeginRange(region, start / region.SliceSizeBytes);
                // The chunk goes into the programmer's buffer before BeginWrite, because the write
                // and verify operations work from that buffer.
                algo.FpgaApiV04.WriteDataBuffer(chunk);
                operation.BeginWrite(slice);
                operation.EndWrite(slice);
                // The uint CRC is cast unchecked to int, so values above int.MaxValue arrive
                // negative with the same bits.
                operation.EndRange(new[] { (int)Crc32.HashToUInt32(chunk) });
            }
        }

        private static byte[] Produce(MemoryRegionV4 region, IProduceData operation)
        {
            var data = new byte[RegionBytes(region)];
            foreach (var (start, length) in SubRanges(region))
            {
                // Each subrange gets a fresh buffer, which the operation's Read fills. It is then
                // copied to its byte offset in the region result.
                var slice = new MultiSlice(new byte[length], length / region.SliceSizeBytes, start);
                operation.BeginRange(region, start / region.SliceSizeBytes);
                operation.Read(slice);
                slice.Data.CopyTo(data, start);
                // Only IProduceDataV3 receives the CRC-32 of what was read. Older producers get
                // the parameterless EndRange.
                if (operation is IProduceDataV3 v3)
                    v3.EndRange(new[] { (int)Crc32.HashToUInt32(slice.Data) });
                else
                    operation.EndRange();
            }
            return data;
        }
    }
}
