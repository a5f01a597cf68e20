// The map service stand-in's static map: a plain PNG (background by map type, a grid, the
// gazetteer's places in view as dots) with a pin of the marker's colour at the centre.
using System.IO.Compression;

namespace MapServiceStandIn
{
    public static class MapImage
    {
        private static readonly Dictionary<string, (byte, byte, byte)> Colours = new()
        {
            ["red"] = (220, 40, 40), ["blue"] = (40, 90, 220), ["green"] = (30, 160, 60), ["yellow"] = (240, 200, 0),
            ["orange"] = (245, 130, 20), ["purple"] = (140, 60, 190), ["black"] = (20, 20, 20), ["white"] = (255, 255, 255),
        };

        /// <summary>Web-Mercator pixel position of a point at a zoom level (256-pixel tiles).</summary>
        private static (double x, double y) Pixel(double lat, double lng, int zoom)
        {
            double size = 256 * Math.Pow(2, zoom), s = Math.Sin(lat * Math.PI / 180);
            return ((lng + 180) / 360 * size, (0.5 - Math.Log((1 + s) / (1 - s)) / (4 * Math.PI)) * size);
        }

        public static byte[] Draw(double lat, double lng, int zoom, int width, int height, string type, string marker)
        {
            var rgb = new byte[width * height * 3];
            void Put(int x, int y, (byte r, byte g, byte b) c)
            {
                if (x < 0 || y < 0 || x >= width || y >= height) return;
                int i = (y * width + x) * 3;
                rgb[i] = c.r; rgb[i + 1] = c.g; rgb[i + 2] = c.b;
            }
            void Disc(double cx, double cy, double radius, (byte, byte, byte) c)
            {
                for (int y = (int)(cy - radius); y <= cy + radius; y++)
                    for (int x = (int)(cx - radius); x <= cx + radius; x++)
                        if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius) Put(x, y, c);
            }

            (byte, byte, byte) ground = type switch
            {
                "standard-night" => (40, 44, 52), "standard-day" => (242, 239, 233), "dreamy" => (236, 230, 250), _ => (240, 240, 240)
            };
            (byte, byte, byte) grid = type == "standard-night" ? ((byte)70, (byte)76, (byte)88) : ((byte)205, (byte)200, (byte)215);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    Put(x, y, x % 64 == 0 || y % 64 == 0 ? grid : ground);

            var (cx, cy) = Pixel(lat, lng, zoom);
            foreach (var p in Gazetteer.Places)
            {
                var (px, py) = Pixel(p.Latitude, p.Longitude, zoom);
                Disc(px - cx + width / 2.0, py - cy + height / 2.0, 4, (90, 90, 90));
            }

            var colour = Colours.TryGetValue(marker ?? "red", out var m) ? m : Colours["red"];
            double mx = width / 2.0, my = height / 2.0;
            Disc(mx, my - 22, 10, colour);
            for (int dy = 0; dy <= 22; dy++)
                for (int dx = -(22 - dy) * 8 / 22; dx <= (22 - dy) * 8 / 22; dx++)
                    Put((int)mx + dx, (int)(my - 22) + dy, colour);
            Disc(mx, my - 22, 4, (255, 255, 255));
            return Png(width, height, rgb);
        }

        /// <summary>An 8-bit RGB PNG of the pixels, each row with filter 0.</summary>
        public static byte[] Png(int width, int height, byte[] rgb)
        {
            using var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = 0; y < height; y++)
                {
                    z.WriteByte(0);
                    z.Write(rgb, y * width * 3, width * 3);
                }
            using var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            BigEndian(header, 0, (uint)width); BigEndian(header, 4, (uint)height);
            header[8] = 8; header[9] = 2;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            BigEndian(b, 0, (uint)data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
            data.CopyTo(b, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            BigEndian(b, 8 + data.Length, ~crc);
            s.Write(b);
        }
    }
}
