/*
 * Tests the shared crypt helpers: password encryption against a known answer, the format and
 * freshness of salts, and the autologin client hash read from an environment variable.
 */
using System;
using System.Text.RegularExpressions;
using Scada.WebEngine.CryptShared;
using Xunit;

namespace Scada.WebEngine.ConnectorClient.Tests
{
    public class CryptTests
    {
        // Worked out apart from PasswordCrypt.cs with Python's hashlib (key = first 16 bytes of SHA-1 applied
        // 102 times to UTF-16LE("0123456789abcdef" + "fedcba9876543210")) and
        // `openssl enc -aes-128-cbc -K 6cf4a9e60ceb90e0480df7ab27f2c777 -iv 07070707070707070707070707070707`
        // over UTF-16LE("secret").
        private const string SecretEncrypted = "babb8e8b995158fcea64ba244b354041";

        [Fact]
        public void EncryptPasswortMatchesKnownAnswerForBothSaltForms()
        {
            // The string and ulong overloads must agree when each ulong holds the same sixteen hex
            // digits as the matching string salt.
            Assert.Equal(SecretEncrypted, PasswordCrypt.EncryptPasswort("secret", "0123456789abcdef", "fedcba9876543210"));
            Assert.Equal(SecretEncrypted, PasswordCrypt.EncryptPasswort("secret", 0x0123456789abcdefUL, 0xfedcba9876543210UL));
            // Changing only the lowest bit of the client salt must change the ciphertext, so both
            // salts feed the key.
            Assert.NotEqual(SecretEncrypted, PasswordCrypt.EncryptPasswort("secret", 0x0123456789abcdefUL, 0xfedcba9876543211UL));
        }

        [Fact]
        public void SaltsAreHexAndDifferFromCallToCall()
        {
            Assert.Matches(new Regex("^[0-9a-f]{16}$"), SaltGenerator.GetNewSaltAsString());
            Assert.NotEqual(SaltGenerator.GetNewSaltAsULong(), SaltGenerator.GetNewSaltAsULong());
            Assert.NotEqual(PasswordCrypt.GetNewSalt(), PasswordCrypt.GetNewSalt());
        }

        [Fact]
        public void AutologinPrivateKeyIsReadFromTheEnvironmentNotTheBinary()
        {
            Environment.SetEnvironmentVariable("SCADA_AUTOLOGIN_CLIENT_HASH", "12345");
            try { Assert.Equal(12345UL, KeysForAutologin.ClientHash); }
            finally { Environment.SetEnvironmentVariable("SCADA_AUTOLOGIN_CLIENT_HASH", null); }
            // With the variable removed the property throws, which shows it reads the environment
            // on every access instead of keeping the first value.
            Assert.Throws<InvalidOperationException>(() => KeysForAutologin.ClientHash);
        }
    }
}
