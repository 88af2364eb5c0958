/*
 * Builds the password and OTP control byte operations by hand from the algorithm's API and
 * Parameters, then runs them under different job operations. Program writes the value, Verify
 * compares the chip with the setting and throws VerifyError, and Read logs the chip's state. The
 * password is read back through opcode 0x27 in reversed byte order.
 */
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using AlgoLorririaMt25;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using Xunit;

namespace Tests
{
    /// <summary>The password and the OTP control byte, which nothing registers.</summary>
    public class SecurityTests
    {
        /// <summary>
        /// Eight bytes, the length Validate demands.
        /// </summary>
        private static readonly byte[] UserPassword = { 1, 2, 3, 4, 5, 6, 7, 8 };

        private readonly AlgoMt25DSTN _algo;
        private readonly AlgoFpgaApiv04 _chip;
        private readonly AlgoMt25Password _password;

        public SecurityTests()
        {
            _algo = Chip.NewAlgorithm(out _chip);
            _password = new AlgoMt25Password(_algo.FpgaApiV04, _algo.Parameters);
        }

        /// <summary>
        /// The operation takes its job from the shared Parameters, so the job is set before each
        /// run and the log is returned.
        /// </summary>
        private string Run(JobOperation operation)
        {
            _algo.Parameters.JobOperation = operation;
            return Chip.Output(_password.Run);
        }

        [Fact]
        public void UserPasswordIsProgrammedReversedVerifiedAndReported()
        {
            _password.UserEnabled = true;
            _password.Password = UserPassword;
            // Besides checking the settings, Validate copies the chosen password to the
            // algorithm's Password.
            _password.Validate(new Collection<DriverValidationError>());

            // Before programming, Read reports the password as not written; afterwards it reports
            // it as written. Changing only the last byte to 9 makes Verify throw VerifyError.
            string before = Run(JobOperation.Read);
            Run(JobOperation.Program);
            Run(JobOperation.Verify);
            string after = Run(JobOperation.Read);
            _password.Password = new byte[] { 1, 2, 3, 4, 5, 6, 7, 9 };
            var e = Assert.Throws<ViperException>(() => Run(JobOperation.Verify));

            Assert.Equal(UserPassword.Reverse(), Chip.Read(_chip, 0x27, 8));
            Assert.Contains("Password has not been written", before);
            Assert.Contains("Password is written", after);
            Assert.Equal(ErrorCodes.VerifyError, e.ErrorCode);
        }

        [Fact]
        public void RandomPasswordIsProgrammedAndVerified()
        {
            // Program makes up RandomPassword; it is not left at eight 0xFF bytes and lands on the
            // chip reversed like the user password.
            _password.RandomEnabled = true;

            Run(JobOperation.Program);
            Run(JobOperation.Verify);

            Assert.NotEqual(Enumerable.Repeat((byte)0xFF, 8), _password.RandomPassword);
            Assert.Equal(_password.RandomPassword.Reverse(), Chip.Read(_chip, 0x27, 8));
        }

        [Fact]
        public void PasswordIsLeftAloneInPasswordProtectionMode()
        {
            // Puts 0xFB first, the value RegisterTests reads back for PasswordProtectionMode. In
            // that mode Program leaves the password at FF, Verify does not throw and Read reports
            // the password as unknown.
            Chip.Write(_chip, 0x2C, 0, 0xFB, 0xFF);
            _password.UserEnabled = true;
            _password.Password = UserPassword;

            Run(JobOperation.Program);
            Run(JobOperation.Verify);
            string read = Run(JobOperation.Read);

            Assert.Equal(Enumerable.Repeat((byte)0xFF, 8), Chip.Read(_chip, 0x27, 8));
            Assert.Contains("Password Protection Mode - Password is Unknown", read);
        }

        [Fact]
        public void ValidateRefusesBothPasswordsAndAWrongLengthAndSharesTheChosenOne()
        {
            var errors = new Collection<DriverValidationError>();
            _password.UserEnabled = true;
            _password.Password = UserPassword;
            // A valid user password adds no error and becomes the algorithm's Password.
            Assert.False(_password.Validate(errors));
            Assert.Equal(UserPassword, _algo.Password);

            // Errors pile up in one collection: enabling both passwords adds "Choose Only 1
            // Option", and a 7-byte password adds the 8-byte rule, for two errors in all.
            _password.RandomEnabled = true;
            Assert.True(_password.Validate(errors));
            _password.RandomEnabled = false;
            _password.Password = new byte[7];
            Assert.True(_password.Validate(errors));

            Assert.Equal(2, errors.Count);
            Assert.Contains("Choose Only 1 Option", errors[0].Message);
            Assert.Contains("8 bytes", errors[1].Message);
        }

        [Fact]
        public void OtpControlByteIsProgrammedVerifiedAndRead()
        {
            // ControlLock is stored as 0xFE at OTP offset 0x40, right after the 64 data bytes, and
            // Read logs it. Verify with ControlUnlock then throws VerifyError.
            var control = new AlgoMt25OtpControlByte(_algo.FpgaApiV04, _algo.Parameters)
            {
                OtpControlByte = AlgoMt25OtpControlByte.ProtectionType.ControlLock
            };

            _algo.Parameters.JobOperation = JobOperation.Program;
            control.Run();
            _algo.Parameters.JobOperation = JobOperation.Read;
            string read = Chip.Output(control.Run);
            control.OtpControlByte = AlgoMt25OtpControlByte.ProtectionType.ControlUnlock;
            _algo.Parameters.JobOperation = JobOperation.Verify;
            var e = Assert.Throws<ViperException>(control.Run);

            Assert.Equal(0xFE, _chip.Otp[0x40]);
            Assert.Contains("Read - OTP Array Control Byte: FE", read);
            Assert.Equal(ErrorCodes.VerifyError, e.ErrorCode);
        }
    }
}
