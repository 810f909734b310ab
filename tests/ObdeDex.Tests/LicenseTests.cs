/*
 * Checks that a registration key is the serial number-keyed encryption of the text "ObdeDex", and
 * that Crypto.Base64Decode gives an empty string for text that is not Base64. It also checks that
 * LicenseInfo reports Invalid for an activation key bound to a different registration key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ObdeDex.Enums;
using ObdeDex.Helpers;
using ObdeDex.Models;
using Xunit;

namespace ObdeDex.Tests
{
    public class LicenseTests
    {
        // The parameters with which MainViewModel makes the registration key from a serial number
        private static string RegistrationKey(string serialNumber) =>
            Crypto.Encrypt("ObdeDex", serialNumber, "LanleTro", "SHA1", 3, "IV_PLACEHOLDER16", 256);

        /// <summary>
        /// Reverses Crypto.Encrypt independently. It derives a 32-byte key from the serial number
        /// with PasswordDeriveBytes, using the same salt text, SHA1 and 3 iterations. It then
        /// decrypts the Base64 text with Rijndael in CBC mode and the same 16-byte IV, and reads
        /// the result as UTF-8.
        /// </summary>
        private static string Decrypt(string cipherText, string serialNumber)
        {
            using (var password = new PasswordDeriveBytes(serialNumber, Encoding.ASCII.GetBytes("LanleTro"), "SHA1", 3))
            using (var rijndael = new RijndaelManaged { Mode = CipherMode.CBC })
            using (var decryptor = rijndael.CreateDecryptor(password.GetBytes(32), Encoding.ASCII.GetBytes("IV_PLACEHOLDER16")))
            using (var stream = new CryptoStream(new MemoryStream(Convert.FromBase64String(cipherText)), decryptor, CryptoStreamMode.Read))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        [Fact]
        public void RegistrationKeyIsMadeFromTheSerialNumber()
        {
            // The round trip must give back "ObdeDex", and another serial number must give a
            // different key.
            var key = RegistrationKey("WD-WCC4N1234567");

            Assert.Equal("ObdeDex", Decrypt(key, "WD-WCC4N1234567"));
            Assert.NotEqual(key, RegistrationKey("S3Z9NB0K123456"));
        }

        [Fact]
        public void Base64DecodeOfTextThatIsNotBase64IsEmpty()
        {
            // Invalid Base64 returns an empty string rather than throwing.
            Assert.Equal(string.Empty, Crypto.Base64Decode("not a key!"));
        }

        [Fact]
        public void KeyIssuedForAnotherRegistrationKeyIsInvalid()
        {
            // The activation key is Base64 of $-separated fields. The first field names a
            // registration key other than "CURRENT-KEY", and the other fields match the
            // constructor arguments.
            var activationKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                "KEY-OF-ANOTHER-COMPUTER$01.01.2020$1200$AutoCAD$5"));
            // LicenseInfo is disposable, so it is used in a using block.
            using (var license = new LicenseInfo("CURRENT-KEY", activationKey, 1200, ProductLicenseType.AutoCAD,
                       new DateTime(2020, 1, 1), 5))
            {
                Assert.Equal(SubscribeStatus.Invalid, license.Status);

                // Changing the current registration key re-checks the status. A third, still
                // different key stays Invalid, and LeftTime then shows the text of m40.
                license.CurrentRegistrationKey = "THIRD-KEY";
                Assert.Equal(SubscribeStatus.Invalid, license.Status);
                Assert.Equal(Localization.GetItem("m40"), license.LeftTime);
            }
        }
    }
}
