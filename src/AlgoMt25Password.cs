/*
 * Manages the device password register. In a Program job it writes either a user-supplied or a
 * randomly generated 8-byte password and reads it back. In a Verify job it compares the register
 * with the expected password, and in a Read job it logs what the ASP register says about
 * protection. Each device access goes through ReadDataFifo or WriteCmdFifoData on the FPGA API,
 * and failures raise ViperException. Validate rejects enabling both password sources and passwords
 * that are not 8 bytes long, and copies the chosen password into _parms.Ref.Password. An all-0xFF
 * value is treated throughout as the unwritten default.
 */
using AlgoApi;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Configurables;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoBase.AlgoExtensions;
using AlgoFoundation;
using System.Linq;
using System.Security.Cryptography;


namespace AlgoLorririaMt25
{
    [Serializable]
    public class AlgoMt25Password : IRun
    {
        #region Contructors

        IAlgoFpgaV04 _api;
        AlgoMt25AlgorithmSettings _parms;

        /// <summary>
        /// Both properties start out referencing the same static all-0xFF array, so until one is
        /// replaced each compares equal to the default.
        /// </summary>
        public AlgoMt25Password(IAlgoFpgaV04 api, AlgoMt25AlgorithmSettings parms)
        {
            _api = api;
            _parms = parms;
            this.Enabled = true;
            this.Password = _defaultPassword;
            this.RandomPassword = _defaultPassword;
        }

        #endregion

        #region IOperation Implementations

        public bool Optional => true;

        public string Name => "MT25 Device Security Setup";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled { get; set; }

        #endregion

        #region Customer Configurables

        /// <summary>
        /// Selects the user-password path in Run; Validate rejects it when RandomEnabled is also
        /// set.
        /// </summary>
        [Configurable("Password - Enable"
            , ConfigurationAccess.Writable
            , "Enables or Disables Program and/or Verify Password Register Operation")]
        public bool UserEnabled { get; set; }

        /// <summary>
        /// Validate requires exactly 8 bytes here even when UserEnabled is false.
        /// </summary>
        [Configurable("Password Bits (63-0)"
            , ConfigurationAccess.Public
            , "Write Password in Password Protection Mode"
            , ConfigurationPresentation.HexArray)]
        [DependentConfigurable("Password - Enable"
            , Condition.EqualTo, true)]
        public byte[] Password { get; set; }

        [Configurable("Random Password - Enable"
            , ConfigurationAccess.Writable
            , "Generates a Random Password to the Device and Locks the Protection Memory Regions in Lock Bits Register")]
        public bool RandomEnabled { get; set; }

        /// <summary>
        /// Readable only: Run overwrites this with fresh random bytes on every Program job that
        /// reaches the random path.
        /// </summary>
        [Configurable("Password Bits (63-0)"
            , ConfigurationAccess.Readable
            , "Random Password"
            , ConfigurationPresentation.HexArray)]
        [DependentConfigurable("Random Password - Enable"
            , Condition.EqualTo, true)]
        public byte[] RandomPassword { get; set; }


        #endregion

        #region Run Implementation

        const byte ReadAspRegCommand = 0x2D;
        const byte ReadPassRegCommand = 0x27;
        const byte WritePassRegCommand = 0x28;

        public void Run()
        {
            // Both Program paths act only while the ASP register does not report password
            // protection mode. That register is read again for each path.
            if (_parms.JobOperation == JobOperation.Program)
                if (UserEnabled && !PasswordProtectionModeEnabled())
                {

                    // The write happens only when the user value is non-default and the register
                    // still reads all 0xFF. If the register already holds some other password,
                    // nothing is written, and the verify below throws VerifyError unless the
                    // stored value equals Password.
                    if (!Enumerable.SequenceEqual(Password, _defaultPassword) && Enumerable.SequenceEqual(ReadPasswordRegister(), _defaultPassword))
                    {
                        // The bytes are reversed before writing, and ReadPasswordRegister reverses
                        // the readback. For example, Password {01,02,...,08} goes out as
                        // {08,...,01} and compares equal to Password when read back.
                        var bytes = Password.Reverse().ToArray();

                        // The trailing true, true arguments sit in the waitWhile and pollBUSY
                        // positions named in the control-byte write, so the readback follows a
                        // completed write.
                        SQspiCommandParameters command = new ("Write Password", WritePassRegCommand, 0x01, 0x00, 0x01, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, uint.MaxValue);
                        
                        var results2PR = _api.WriteCmdFifoData(command, 0x00000000, bytes, true, true);
                        
                        if (results2PR.Fail)
                        {
                            throw new ViperException(ErrorCodes.ProgramError, $"Failed to write Password Register :0x{results2PR.ResponseValue:X8} - {results2PR.ResponseString}");
                        }

                        Logger.Info($"Password has been written by user");

                    }

                    // Runs whether or not a write took place, so a Program job also confirms an
                    // existing password.
                    VerifyPasswordRegister();
                }

            if (_parms.JobOperation == JobOperation.Program)
                if (RandomEnabled && !PasswordProtectionModeEnabled())
                {
                    var bytes = new byte[8];

                    // New bytes are generated before the register is checked. When the register
                    // already holds a non-default value, no write occurs and the verify below
                    // compares the register against these new bytes.
                    RandomNumberGenerator.Fill(bytes);

                    RandomPassword = bytes;

                    // The non-default check also skips the write in the case where the generator
                    // happens to produce eight 0xFF bytes.
                    if (!Enumerable.SequenceEqual(RandomPassword, _defaultPassword) && Enumerable.SequenceEqual(ReadPasswordRegister(), _defaultPassword))
                    {
                        var bytes2 = RandomPassword.Reverse().ToArray();

                        SQspiCommandParameters command = new("Write Password", WritePassRegCommand, 0x01, 0x00, 0x01, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, uint.MaxValue);

                        var results2PR = _api.WriteCmdFifoData(command, 0x00000000, bytes2, true, true);

                        if (results2PR.Fail)
                        {
                            throw new ViperException(ErrorCodes.ProgramError, $"Failed to write Password Register :0x{results2PR.ResponseValue:X8} - {results2PR.ResponseString}");
                        }

                        Logger.Info($"Password has just been Randomly Generated");

                    }
                    else
                    {
                        Logger.Info($"Password has previously been written");
                    }


                    VerifyRandomPasswordRegister();
                }
                

            // Verify checks nothing once password protection mode is on, because the register is
            // then not compared.
            if (_parms.JobOperation == JobOperation.Verify)
            {
                if (!PasswordProtectionModeEnabled())
                {
                    if (UserEnabled)
                    {
                        VerifyPasswordRegister();
                    }

                    if (RandomEnabled)
                    {
                        VerifyRandomPasswordRegister();
                    }
                }
            }
            
            // The ASP register is tested in the order default, persistent, then password mode,
            // reading it up to three times. An ASP value matching none of these logs nothing.
            if (_parms.JobOperation == JobOperation.Read)
            {
                if (DefaultMode())
                {
                    if (Enumerable.SequenceEqual(ReadPasswordRegister(), _defaultPassword))
                    {
                        Logger.Info($"Password has not been written");
                    }
                    else
                    {
                        Logger.Info($"Password is written");
                    }
                }
                else if (PersistentProtectionModeEnabled())
                {
                    Logger.Info($"Device in Persistent Protection Mode - Password is Default");
                }
                else if (PasswordProtectionModeEnabled())
                {
                    Logger.Info($"Device in Password Protection Mode - Password is Unknown");
                }
            }

        }

        #endregion

        #region Validate and Test Implmentation

        /// <summary>
        /// Validates this instance.
        /// </summary>
        /// <param name="errors">The errors.</param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returning true after adding an error reports the settings as invalid; the later
            // checks and the Ref.Password assignment are then skipped.
            if (UserEnabled && RandomEnabled)
            {
                errors.Add(new DriverValidationError(AlgoErrors.ParameterOutOfRange, $"Choose Only 1 Option: User Input Password or Random Generated Password"));
                return true;
            }

            if (Password.Length != _defaultPassword.Length)
            {
                errors.Add(new DriverValidationError(AlgoErrors.ParameterOutOfRange, $"Invalid Password Register definition length, Password Register definition must be 8 bytes in length. Current Password register definition length: {Password.Length}"));
                return true;
            }

            // Ref.Password records the expected password; VerifyPasswordRegister puts it in its
            // failure message.
            if (UserEnabled)
            {
                _parms.Ref.Password = Password;
            }
            else if (RandomEnabled)
            {
                _parms.Ref.Password = RandomPassword; 
            }
            else 
            {
                _parms.Ref.Password = _defaultPassword;
            }

            return false;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Compares against Password, but the error text prints _parms.Ref.Password, which Validate
        /// set.
        /// </summary>
        private void VerifyPasswordRegister()
        {
            var readPassReg = ReadPasswordRegister();

            if (!Enumerable.SequenceEqual(Password, readPassReg))
            {
                throw new ViperException(ErrorCodes.VerifyError, "Verify Password Register - Bit:[64-0] - " + _api.CreateStringFromBuffer("Expected:0x ", _parms.Ref.Password));
            }

        }

        private void VerifyRandomPasswordRegister()
        {
            var readPassReg = ReadPasswordRegister();

            if (!Enumerable.SequenceEqual(RandomPassword, readPassReg))
            {
                throw new ViperException(ErrorCodes.VerifyError, "Fail to Verify with Random Password");
            }
        }

        /// <summary>
        /// Reads 8 bytes, then reverses them so the result has the same byte order as Password and
        /// RandomPassword.
        /// </summary>
        private byte[] ReadPasswordRegister()
        {
            SQspiCommandParameters command = new("Read Password Register", ReadPassRegCommand, 0x01, 0x00, 0x01, 0, 0, 0);

            var status = _api.ReadDataFifo(command, 0x00000000, 0x01, 0x08, out byte[] data);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.HardwareError, $"Fail to Read Password Register - {status.ResponseValue} - {status.ResponseString}");
            }

            return data.Reverse().ToArray();
        }

       /// <summary>
       /// OR with 0xFB gives 0xFB only when bit 2 of the ASP byte is 0. For example, 0xFB or 0xFA
       /// returns true, and 0xFF returns false.
       /// </summary>
       private bool PasswordProtectionModeEnabled()
        {
            SQspiCommandParameters command = new("Read Protection Mode from ASP", ReadAspRegCommand, 0x01, 0x00, 0x01, 0, 0, 0);

            var status = _api.ReadDataFifo(command, 0x00000000, 0x01, 0x01, out byte[] data);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.HardwareError, $"Fail to Read ASP Register - {status.ResponseValue} - {status.ResponseString}");
            }

            return (data[0] | 0xFB) == 0xFB;
        }

        /// <summary>
        /// The same test on bit 1: 0xFD returns true and 0xFF returns false. An ASP value of 0xF9
        /// satisfies both this and the password-mode test.
        /// </summary>
        private bool PersistentProtectionModeEnabled() 
        {
            SQspiCommandParameters command = new("Read PersistentProtectionModeEnabled Mode from ASP", ReadAspRegCommand, 0x01, 0x00, 0x01, 0, 0, 0);

            var status = _api.ReadDataFifo(command, 0x00000000, 0x01, 0x01, out byte[] data);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.HardwareError, $"Fail to Read ASP Register - {status.ResponseValue} - {status.ResponseString}");
            }

            return (data[0] | 0xFD) == 0xFD;
        }

        /// <summary>
        /// True only when every ASP bit is set, which Read treats as neither protection mode being
        /// chosen.
        /// </summary>
        private bool DefaultMode()
        {
            SQspiCommandParameters command = new("Read PersistentProtectionModeEnabled Mode from ASP", ReadAspRegCommand, 0x01, 0x00, 0x01, 0, 0, 0);

            var status = _api.ReadDataFifo(command, 0x00000000, 0x01, 0x01, out byte[] data);

            if (status.Fail)
            {
                throw new ViperException(ErrorCodes.HardwareError, $"Fail to Read ASP Register - {status.ResponseValue} - {status.ResponseString}");
            }

            return (data[0]) == 0xFF;
        }

        #endregion

        #region IConfigurableObject implementation

        /// <summary>
        /// These IConfigurableObject members and Test have no behaviour here; each returns null or
        /// false.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region Private Members
        static protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Eight 0xFF bytes act both as the unwritten-register value and as the length Validate
        /// requires of Password.
        /// </summary>
        private static readonly byte[] _defaultPassword = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        #endregion
    }
}
