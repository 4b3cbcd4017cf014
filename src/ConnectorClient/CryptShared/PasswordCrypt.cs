using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Scada.WebEngine.CryptShared {

    /// <summary>
    /// Static class to generate the encrypted password
    /// </summary>
    public class PasswordCrypt {

        /// <summary>
        /// Generate an new salt
        /// </summary>
        public static ulong GetNewSalt() {
            // Fills 8 random bytes and reads them as one 64-bit salt; byte order does not matter
            // for random data.
            using (var rand = new RNGCryptoServiceProvider()) {    
                byte[] rand_bytes = new byte[8];
                rand.GetBytes(rand_bytes);
                return BitConverter.ToUInt64(rand_bytes, 0);
            }
        }

        /// <summary>
        /// Returns the hex representation of the salt
        /// </summary>
        /// <param name="salt"></param>
        /// <returns></returns>
        static private string GetHexString(ulong salt) {
            // Always 16 lowercase, zero-padded hex digits, e.g. 255 gives "00000000000000ff". Both
            // sides must format salts identically.
            return String.Format("{0:x16}", salt);
        }

        /// <summary>
        /// Encrypt the Passwort with the Client salt and the server's salt
        /// </summary>
        /// <param name="password"></param>
        /// <param name="serverSalt"></param>
        /// <param name="clientSalt"></param>
        /// <returns></returns>
        static public string EncryptPasswort(string password, ulong serverSalt, ulong clientSalt) {
            var strServerSalt = GetHexString(serverSalt);
            var strclientSalt = GetHexString(clientSalt);
            return EncryptPasswort(password, strServerSalt, strclientSalt);
        }

        /// <summary>
        /// Encrypt the Passwort with the Client salt and the server's salt
        /// </summary>
        /// <param name="password"></param>
        /// <param name="strServerSalt"></param>
        /// <param name="strclientSalt"></param>
        /// <returns></returns>
        static public string EncryptPasswort(string password, string strServerSalt, string strclientSalt) {
            var iv = new Byte[] { 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7, 7 };
            // UTF-16LE bytes of server salt followed by client salt. The order matters; two
            // 16-digit salts give 64 bytes.
            var key = System.Text.Encoding.Unicode.GetBytes(strServerSalt + strclientSalt);

            using (var sha1 = SHA1.Create()) {
                // 102 SHA-1 rounds, each producing 20 bytes. The count must match the side that
                // decrypts.
                for (int counter = 0; counter < 102; counter++) {
                    key = sha1.ComputeHash(key);
                }
            }

            // Keeps the first 16 of the 20 digest bytes for the 128-bit key.
            Array.Resize(ref key, 16);

            Aes aes = Aes.Create();
            aes.KeySize = 128;
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            // UTF-16LE with PKCS7 padding: a 5-character password (10 bytes) gives 16 bytes, or 32
            // hex chars. An 8-character one (16 bytes) gives 32 bytes.
            var clearText = System.Text.Encoding.Unicode.GetBytes(password);

            var encryptedStr = aes.CreateEncryptor().TransformFinalBlock(clearText, 0, clearText.Length);
            
            var sb = new System.Text.StringBuilder(encryptedStr.Length * 2);

            foreach (var b in encryptedStr) {
                // Two lowercase hex digits per byte, so the string length is twice the ciphertext
                // length.
                sb.AppendFormat("{0:x2}", b);
            }

            return sb.ToString();
        }

    }

    /// <summary>
    /// A class for a secrate signature
    /// </summary>
    public class KeysForAutologin {

        /// <summary>
        /// public key
        /// </summary>
        public static readonly ulong ServerHash = 16121307890083696745;

        /// <summary>
        /// private key, read from the environment variable SCADA_AUTOLOGIN_CLIENT_HASH
        /// </summary>
        public static ulong ClientHash => ulong.Parse(Environment.GetEnvironmentVariable("SCADA_AUTOLOGIN_CLIENT_HASH")
            ?? throw new InvalidOperationException("SCADA_AUTOLOGIN_CLIENT_HASH is not set"));

    }
}
