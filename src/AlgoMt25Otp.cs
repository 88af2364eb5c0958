/*
 * Builds the OTP region as a single page of OtpPageSize bytes, which is also the slice size, so
 * the host moves the whole page in one slice. The page count is fixed at 1 and the blank fill at
 * 0xFF. The constructor fills the region's operation lists, and all four operations share the same
 * FPGA API and settings objects.
 */
using AlgoApi;
using DataIO.Viper.DriverBase.Driver;
using System.Collections.Generic;

namespace AlgoLorririaMt25
{
    /// <summary>
    /// The OTP region: one page of OtpPageSize bytes, written, read, verified and blank-checked as
    /// a whole.
    /// </summary>
    public class AlgoMt25Otp : MemoryRegionV4
    {
        public AlgoMt25Otp(string name,
                           IDictionary<string, string> regionFeature,
                           AlgoFpgaApiv04 api,
                           AlgoMt25AlgorithmSettings parameters)
                           : base(name,
                                   1,                          // numUserPages
                                   parameters.OtpPageSize,     // bytesPerPage
                                   0,                          // firstByteOffset
                                   0xFF /* BlankCheckFill */,
                                   parameters.OtpPageSize,     // slicePageSize
                                   false,                      // CanEccCorrect
                                   0, /* ContiguousPageOffset */
                                   regionFeature)
        {
            // RunQueue chooses among these by IConsumeDataV3 and ModifiesDevice, not by their
            // position in the list.
            Operations.Add(new OtpWriteOperation(api, parameters));
            Operations.Add(new OtpReadOperation(api, parameters));
            Operations.Add(new OtpVerifyOperation(api, parameters));

            BlankCheckOperation.Add(new OtpBlankCheckOperation(api, parameters));
        }
    }
}
