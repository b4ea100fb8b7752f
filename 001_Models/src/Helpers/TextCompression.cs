using System.IO.Compression;
using System.Text;

namespace Models.Helpers
{
    /// <summary>
    /// GZip-compresses text into Base64 for storage, and back.
    /// </summary>
    public static class TextCompression
    {
        public static string CompressString(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
            {
                gzip.Write(bytes, 0, bytes.Length);
            }

            return Convert.ToBase64String(output.ToArray());
        }

        public static string DecompressString(string compressed)
        {
            using var input = new MemoryStream(Convert.FromBase64String(compressed));
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// True only for Base64 text that holds GZip data, so plain messages that happen to be
        /// valid Base64 are shown as stored.
        /// </summary>
        public static bool IsBase64String(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length % 4 != 0)
            {
                return false;
            }

            var buffer = new byte[value.Length];
            return Convert.TryFromBase64String(value, buffer, out var written)
                   && written > 2 && buffer[0] == 0x1f && buffer[1] == 0x8b;
        }
    }
}
