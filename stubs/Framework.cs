// Stand-in for the device programmer's framework libraries (logger, exceptions, job enums,
// extensions): only what the algorithm calls.
using System;
using AlgoApi;

namespace DataIO.Logger
{
    public class DAIOLogger
    {
        /// <summary>Writes one line to standard output; the message is formatted only when there are args.</summary>
        public void Info(string message, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? message : string.Format(message, args));
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger() => new DAIOLogger();
    }
}

namespace ViperExceptions
{
    public enum ErrorCodes
    {
        General, BadOrInvalidArgument, ConfigurationError, HardwareError, HardwareTimeout, ApiReadError,
        DeviceReadError, DeviceWriteError, IdVerificationFailed, AlgoEraseFailure, BlankCheckFail,
        BlankCheckError, ProgramError, VerifyFail, VerifyError, ReadbackError, DataVerify, TestAbort
    }

    public class ViperException : Exception
    {
        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}

namespace AlgoFoundation
{
    public enum JobOperation
    {
        CurrentState = 0, WriteReadVerify, VerifyOnly, EraseVerify, ErasePerformBlankCheckFlash, Erase,
        Program, Verify, Read, PROGRAM, PROGRAM_VERIFY
    }

    public static class AlgoErrors
    {
        public const int ParameterOutOfRange = 200;
    }

    public class AlgoVersioning
    {
        public AlgoVersioning(string version)
        {
            Version = version;
        }

        public string Version { get; }
    }
}

namespace AlgoFoundation.Enums
{
    public enum JobProcesses { Blank, NonBlankCheck }

    public enum JobProcessesBce { None = 0, PagedVerifyEraseVerifyReadBce, PagedVerifyEraseVerify, Erase, EraseVerify }

    public enum ManufacturerList { Micron }
}

namespace AlgoBase.AlgoExtensions
{
    public static class AlgoFpgaExtensions
    {
        public static string CreateStringFromBuffer(this IAlgoFpgaV04 api, string text, byte[] data)
        {
            return ((AlgoFpgaApi)api).CreateStringFromBuffer(text, data);
        }
    }
}
