using System.IO;
using System.IO.Compression;

namespace Rds.Utilities.ZLib
{
    /// <summary>
    /// Inflates gzip data (a "Content-Encoding: gzip" body).
    /// </summary>
    public static class GZipStream
    {
        /// <summary>
        /// Reads the whole stream and returns the inflated bytes.
        /// </summary>
        public static byte[] UncompressBuffer(Stream sCompressed)
        {
            using (System.IO.Compression.GZipStream gzsInflater = new System.IO.Compression.GZipStream(sCompressed, CompressionMode.Decompress))
            using (MemoryStream msResult = new MemoryStream())
            {
                gzsInflater.CopyTo(msResult);
                return msResult.ToArray();
            }
        }
    }
}
