/*
 * Turns a string into GZip-compressed UTF-8 bytes and back again, with Unzip reversing Zip.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Rocks.Utils
{
    /// <summary>
    /// Compressione GZip di un testo (UTF-8) e decompressione.
    /// </summary>
    internal class Compression
    {
        #region Zip
        public async Task<byte[]> Zip(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (MemoryStream output = new MemoryStream())
            {
                // The GZipStream must be closed before ToArray so that its last block and footer
                // get written. Closing it also closes output, but a MemoryStream's ToArray still
                // works after disposal.
                using (GZipStream gzip = new GZipStream(output, CompressionLevel.Optimal))
                {
                    await gzip.WriteAsync(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }
        #endregion

        #region Unzip
        public async Task<string> Unzip(byte[] data)
        {
            using (MemoryStream input = new MemoryStream(data))
            using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
            using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
            {
                // Input that is not valid GZip throws InvalidDataException during the read.
                return await reader.ReadToEndAsync();
            }
        }
        #endregion
    }
}
