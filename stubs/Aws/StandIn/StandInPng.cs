// AWS stand-in: a small PNG writer that draws line charts for CloudWatch's GetMetricWidgetImage.
using System.IO.Compression;

namespace AwsStandIn
{
    public static class StandInPng
    {
        private static readonly (byte r, byte g, byte b)[] Palette =
        {
            (31, 119, 180), (255, 127, 14), (44, 160, 44), (214, 39, 40), (148, 103, 189), (140, 86, 75),
        };

        /// <summary>White background, grey axes, one coloured polyline per series, scaled to the data.</summary>
        public static byte[] LineChart(int width, int height, DateTime start, DateTime end, List<List<(DateTime t, double v)>> series)
        {
            var pixels = new byte[width * height * 3];
            Array.Fill(pixels, (byte)255);
            void Set(int x, int y, (byte r, byte g, byte b) c)
            {
                if (x < 0 || y < 0 || x >= width || y >= height) return;
                var i = (y * width + x) * 3;
                pixels[i] = c.r; pixels[i + 1] = c.g; pixels[i + 2] = c.b;
            }
            void Line(int x0, int y0, int x1, int y1, (byte, byte, byte) c)
            {
                int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1, dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1, err = dx + dy;
                while (true)
                {
                    Set(x0, y0, c);
                    if (x0 == x1 && y0 == y1) break;
                    var e2 = 2 * err;
                    if (e2 >= dy) { err += dy; x0 += sx; }
                    if (e2 <= dx) { err += dx; y0 += sy; }
                }
            }

            int left = Math.Min(40, width / 5), right = width - 10, top = 10, bottom = height - Math.Min(25, height / 5);
            var axis = ((byte)150, (byte)150, (byte)150);
            Line(left, top, left, bottom, axis);
            Line(left, bottom, right, bottom, axis);

            var values = series.SelectMany(s => s.Select(p => p.v)).ToList();
            if (values.Count > 0 && right > left && bottom > top)
            {
                double min = Math.Min(0, values.Min()), max = values.Max();
                if (max <= min) max = min + 1;
                var span = Math.Max(1, (end - start).TotalSeconds);
                for (var s = 0; s < series.Count; s++)
                {
                    var colour = Palette[s % Palette.Length];
                    (int x, int y)? last = null;
                    foreach (var (t, v) in series[s].OrderBy(p => p.t))
                    {
                        var x = left + (int)Math.Round((t - start).TotalSeconds / span * (right - left));
                        var y = bottom - (int)Math.Round((v - min) / (max - min) * (bottom - top));
                        if (last is { } l) Line(l.x, l.y, x, y, colour);
                        else Set(x, y, colour);
                        last = (x, y);
                    }
                }
            }
            return Encode(width, height, pixels);
        }

        public static byte[] Encode(int width, int height, byte[] rgb)
        {
            using var output = new MemoryStream();
            output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteInt(header, 0, width);
            WriteInt(header, 4, height);
            header[8] = 8; // bit depth
            header[9] = 2; // truecolour
            Chunk(output, "IHDR", header);
            using (var raw = new MemoryStream())
            {
                using (var z = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
                {
                    for (var y = 0; y < height; y++)
                    {
                        z.WriteByte(0);
                        z.Write(rgb, y * width * 3, width * 3);
                    }
                }
                Chunk(output, "IDAT", raw.ToArray());
            }
            Chunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        private static void WriteInt(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            WriteInt(len, 0, data.Length);
            s.Write(len);
            var typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(typeBytes);
            s.Write(data);
            var crc = Crc(Crc(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
            var c = new byte[4];
            WriteInt(c, 0, (int)crc);
            s.Write(c);
        }

        private static uint[] _table;

        private static uint Crc(uint crc, byte[] data)
        {
            if (_table == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    var c = n;
                    for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                _table = t;
            }
            foreach (var b in data) crc = _table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
