using System.IO;
using System.IO.Compression;

namespace Rds.Utilities.ZLib
{
    /// <summary>
    /// Inflates zlib data (a "Content-Encoding: deflate" body, RFC 1950).
    /// </summary>
    public static class ZlibStream
    {
        /// <summary>
        /// Reads the whole stream and returns the inflated bytes.
        /// </summary>
        public static byte[] UncompressBuffer(Stream sCompressed)
        {
            using (ZLibStream zlsInflater = new ZLibStream(sCompressed, CompressionMode.Decompress))
            using (MemoryStream msResult = new MemoryStream())
            {
                zlsInflater.CopyTo(msResult);
                return msResult.ToArray();
            }
        }
    }
}
