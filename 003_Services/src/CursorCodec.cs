using System.Buffers.Text;
using System.Globalization;
using System.Text;

namespace Services
{
    /// <summary>
    /// Turns a paging position into the opaque NextToken handed to API callers and back. The
    /// position is the key of the last row returned (DirectoryWorkspaceId); the next page starts
    /// after it. The token is URL-safe Base64 of "c1:" and the key, so a caller cannot mistake it
    /// for a plain number, and anything else fails to decode.
    /// </summary>
    public class CursorCodec
    {
        private const string Prefix = "c1:";

        public string Encode(int lastId)
        {
            if (lastId <= 0)
                throw new ArgumentOutOfRangeException(nameof(lastId), "A cursor key must be positive.");

            var payload = Prefix + lastId.ToString(CultureInfo.InvariantCulture);
            return Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payload));
        }

        /// <summary>
        /// False for a null, empty or malformed token, never an exception.
        /// </summary>
        public bool TryDecode(string token, out int lastId)
        {
            lastId = 0;

            if (string.IsNullOrWhiteSpace(token) || token.Length > 64)
                return false;

            byte[] bytes;
            try
            {
                bytes = Base64Url.DecodeFromChars(token);
            }
            catch (FormatException)
            {
                return false;
            }

            string payload;
            try
            {
                payload = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return false;
            }

            if (!payload.StartsWith(Prefix, StringComparison.Ordinal))
                return false;

            if (!int.TryParse(payload.AsSpan(Prefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0)
                return false;

            lastId = id;
            return true;
        }
    }
}
