using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Utility
{
    public static class MD5
    {
        /// <summary>
        /// The hash of the text's UTF-8 bytes, as 32 lower-case hex digits.
        /// </summary>
        public static string ComputeMD5(string text)
        {
            return GetMD5String(ComputeMD5(Encoding.UTF8.GetBytes(text)));
        }

        public static byte[] ComputeMD5(byte[] data)
        {
            return System.Security.Cryptography.MD5.HashData(data);
        }

        /// <summary>
        /// Reads the stream from its position to its end, then closes it.
        /// </summary>
        public static async Task<byte[]> ComputeMD5Async(Stream stream, CancellationToken cancellationToken)
        {
            using (stream)
            {
                return await System.Security.Cryptography.MD5.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            }
        }

        public static string GetMD5String(byte[] hash)
        {
            return Convert.ToHexStringLower(hash);
        }
    }
}
