/*
 * Sets Parameters.JobOperation, runs one register operation and checks the simulated chip through
 * raw opcodes. The pairs used are 0x01 written and 0x05 read for status, and 0xB1 written and 0xB5
 * read for the nonvolatile configuration. WriteReadVerify and PROGRAM write the value,
 * CurrentState logs what the chip holds, and VerifyOnly and PROGRAM_VERIFY compare the chip with
 * the setting and throw on a mismatch. The register setup is the first post-region operation, the
 * clear is the second pre-region operation and the readback is the first of
 * PostRegionOperationsSet2.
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
    /// <summary>The register setup, its readback and clear, the sector protection and extended
    /// address registers.</summary>
    public class RegisterTests
    {
        private readonly AlgoMt25DSTN _algo;
        private readonly AlgoFpgaApiv04 _chip;
        private readonly AlgoMt25Register _register;

        public RegisterTests()
        {
            _algo = Chip.NewAlgorithm(out _chip);
            _register = (AlgoMt25Register)_algo.PostRegionOperations[0];
        }

        [Fact]
        public void ValidateReportsTheRegisterRules()
        {
            var errors = new Collection<DriverValidationError>();
            // The defaults pass with no errors, so the collection is still empty for the count
            // below.
            Assert.False(_algo.Validate(ref errors));

            // These values break three rules, reported in this order: status register, output
            // driver, XIP. Validate returns true once any error is added.
            _register.StatusReg = 0x1D;
            _register.NonVolatileConfReg = new byte[] { 0xFB, 0xBF };

            Assert.True(_algo.Validate(ref errors));
            Assert.Equal(3, errors.Count);
            Assert.Contains("Status Register", errors[0].Message);
            Assert.Contains("Output Driver", errors[1].Message);
            Assert.Contains("XIP", errors[2].Message);
        }

        [Fact]
        public void ClearRegisterResetsStatusAndConfigurationOnlyInAnEraseVerifyJob()
        {
            var clear = _algo.PreRegionOperations[1];
            // Seeds a status of 0x1C and a configuration of 12 34 so that a clear can be seen.
            Chip.Write(_chip, 0x01, 0, 0x1C);
            Chip.Write(_chip, 0xB1, 0, 0x12, 0x34);

            // Under ErasePerformBlankCheckFlash the clear leaves the status at 0x1C; under
            // EraseVerify it resets the status to 0x00 and the configuration to FF FF.
            _algo.Parameters.JobOperation = JobOperation.ErasePerformBlankCheckFlash;
            clear.Run();
            Assert.Equal(new byte[] { 0x1C }, Chip.Read(_chip, 0x05, 1));

            _algo.Parameters.JobOperation = JobOperation.EraseVerify;
            clear.Run();
            Assert.Equal(new byte[] { 0x00 }, Chip.Read(_chip, 0x05, 1));
            Assert.Equal(new byte[] { 0xFF, 0xFF }, Chip.Read(_chip, 0xB5, 2));
        }

        [Fact]
        public void RegisterSetupWritesSwappedConfigurationVerifiesAndReportsState()
        {
            _register.StatusReg = 0x1C;
            _register.NonVolatileConfReg = new byte[] { 0xAB, 0xCD };

            // The configuration AB CD lands on the chip byte-swapped as CD AB, while Parameters
            // and the CurrentState log keep it as AB CD. The later VerifyOnly with 0x18 against
            // the chip's 0x1C throws DeviceWriteError.
            _algo.Parameters.JobOperation = JobOperation.WriteReadVerify;
            _register.Run();
            _algo.Parameters.JobOperation = JobOperation.CurrentState;
            string state = Chip.Output(_register.Run);
            _register.StatusReg = 0x18;
            _algo.Parameters.JobOperation = JobOperation.VerifyOnly;
            var e = Assert.Throws<ViperException>(_register.Run);

            Assert.Equal(new byte[] { 0xCD, 0xAB }, Chip.Read(_chip, 0xB5, 2));
            Assert.Equal(0x1C, _algo.Parameters.StatusRegisterState);
            Assert.Equal(new byte[] { 0xAB, 0xCD }, _algo.Parameters.ConfigurationState);
            Assert.Contains("Read - Status Register: 1C", state);
            Assert.Contains("Read - Nonvolatile Configuration Register: AB CD", state);
            Assert.Equal(ErrorCodes.DeviceWriteError, e.ErrorCode);
        }

        [Fact]
        public void ReadbackPassesAfterARegisterSetupWithANonZeroStatus()
        {
            _register.StatusReg = 0x1C;
            _algo.Parameters.JobOperation = JobOperation.WriteReadVerify;
            // The configuration is left unset here, and the readback logs it as FF FF next to the
            // status 0x1C.
            _register.Run();

            string output = Chip.Output(_algo.PostRegionOperationsSet2[0].Run);

            Assert.Contains("Verify - Device Register 1C, FF FF", output);
        }

        [Fact]
        public void ReadbackFailsWhenTheChipStatusDiffersFromTheSetup()
        {
            _register.StatusReg = 0x1C;
            _algo.Parameters.JobOperation = JobOperation.WriteReadVerify;
            _register.Run();
            // Overwriting the status after setup makes the readback report the setup value as
            // expected and the chip value as actual.
            Chip.Write(_chip, 0x01, 0, 0x00);

            var e = Assert.Throws<ViperException>(_algo.PostRegionOperationsSet2[0].Run);

            Assert.Equal(ErrorCodes.DeviceWriteError, e.ErrorCode);
            Assert.Contains("Expected: 0x1C - Actual: 0x00", e.Message);
        }

        [Fact]
        public void ReadbackFailsWhenTheChipConfigurationDiffersFromTheSetup()
        {
            _algo.Parameters.JobOperation = JobOperation.WriteReadVerify;
            _register.Run();
            Chip.Write(_chip, 0xB1, 0, 0xFF, 0xFE);

            var e = Assert.Throws<ViperException>(_algo.PostRegionOperationsSet2[0].Run);

            Assert.Contains("Nonvolatile Configuration Register", e.Message);
        }

        [Fact]
        public void SectorProtectionWritesVerifiesAndReportsTheMode()
        {
            // Built directly from the algorithm's API and Parameters rather than taken from the
            // algorithm's lists. PasswordProtectionMode reads back as 0xFB through 0x2D, and a
            // VerifyOnly mismatch throws DataVerify, not DeviceWriteError.
            var protection = new AlgoMt25SectorProtectionRegister(_algo.FpgaApiV04, _algo.Parameters)
            {
                ProtectionTypeSelection = AlgoMt25SectorProtectionRegister.ProtectionType.PasswordProtectionMode
            };

            _algo.Parameters.JobOperation = JobOperation.WriteReadVerify;
            protection.Run();
            _algo.Parameters.JobOperation = JobOperation.CurrentState;
            string state = Chip.Output(protection.Run);
            protection.ProtectionTypeSelection = AlgoMt25SectorProtectionRegister.ProtectionType.PersistentProtectionMode;
            _algo.Parameters.JobOperation = JobOperation.VerifyOnly;
            var e = Assert.Throws<ViperException>(protection.Run);

            Assert.Equal(0xFB, Chip.Read(_chip, 0x2D, 1)[0]);
            Assert.Contains("(Protection Type Mode): FB", state);
            Assert.Equal(ErrorCodes.DataVerify, e.ErrorCode);
        }

        [Fact]
        public void ExtendedAddressRegisterWritesVerifiesAndValidatesAgainstTheMask()
        {
            // Against mask 0x03 the value 0x02 passes Validate and 0x04 fails it with
            // ParameterOutOfRange. PROGRAM_VERIFY with 0x04 against the chip's 0x02, read through
            // 0xC8, throws VerifyFail.
            var extended = new AlgoMt25ExtendedAddressRegister(_algo.FpgaApiV04, _algo.Parameters) { ExtendedAddressReg = 0x02 };
            _algo.Parameters.ExtAddressMask = 0x03;
            var errors = new Collection<DriverValidationError>();

            _algo.Parameters.JobOperation = JobOperation.PROGRAM;
            extended.Run();
            Assert.False(extended.Validate(errors));
            extended.ExtendedAddressReg = 0x04;
            _algo.Parameters.JobOperation = JobOperation.PROGRAM_VERIFY;
            var e = Assert.Throws<ViperException>(extended.Run);

            Assert.Equal(0x02, Chip.Read(_chip, 0xC8, 1)[0]);
            Assert.Equal(ErrorCodes.VerifyFail, e.ErrorCode);
            Assert.True(extended.Validate(errors));
            Assert.Equal(AlgoErrors.ParameterOutOfRange, errors.Single().Code);
        }
    }
}
