using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    public static class SHAHelper
    {
        /// <summary>
        /// Encodes a text, a password for one, as the lower case hex digits of its SHA-256 digest
        /// </summary>
        public static string Encode(string text)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")).Select(x => x.ToString("x2")));
            }
        }
    }
}
