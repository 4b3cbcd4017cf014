using System.Globalization;
using System.Text;
using System.Security.Cryptography;

namespace Scada.WebEngine.ConnectorClient
{
    /// <summary>
    /// For Salt Generation
    /// </summary>
    public class SaltGenerator
    {
        /// <summary>
        /// Generate an new salt
        /// </summary>
        public static string GetNewSaltAsString()
        {
            using (var rand = new RNGCryptoServiceProvider())
            {
                var randBytes = new byte[8];
                rand.GetBytes(randBytes);

                return GetHexString(randBytes);
            }
        }

        /// <summary>
        /// Generate an new salt
        /// </summary>
        /// <returns></returns>
        public static ulong GetNewSaltAsULong()
        {
            return ulong.Parse(GetNewSaltAsString(), NumberStyles.HexNumber);
        }

        /// <summary>
        /// Returns the hex representation of the salt
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        static private string GetHexString(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) {
                sb.AppendFormat("{0:x2}", b);
            }

            return sb.ToString();
        }
    }
}
