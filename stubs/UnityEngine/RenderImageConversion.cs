// Stand-in for the Unity engine: ImageConversion (LoadImage decodes PNG data into a Texture2D).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (8/16-bit grey, grey+alpha, RGB, RGBA, palette; not interlaced) and resizes the texture to it. False when the data is not such an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            try
            {
                if (!DecodePng(data, out int w, out int h, out Color32[] pixels)) return false;
                tex.HostLoadPixels(w, h, pixels, markNonReadable);
                return true;
            }
            catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException || e is EndOfStreamException)
            {
                return false;
            }
        }

        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        static int BE32(byte[] b, int i) => b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];

        static bool DecodePng(byte[] data, out int width, out int height, out Color32[] pixels)
        {
            width = height = 0; pixels = null;
            if (data.Length < 8) return false;
            for (int i = 0; i < 8; i++) if (data[i] != Signature[i]) return false;
            int bitDepth = 0, colorType = 0, interlace = 0;
            byte[] palette = null, trns = null;
            var idat = new MemoryStream();
            int pos = 8;
            while (pos + 8 <= data.Length)
            {
                int length = BE32(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (length < 0 || body + length > data.Length) return false;
                switch (type)
                {
                    case "IHDR":
                        width = BE32(data, body); height = BE32(data, body + 4);
                        bitDepth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12];
                        break;
                    case "PLTE": palette = new byte[length]; Array.Copy(data, body, palette, 0, length); break;
                    case "tRNS": trns = new byte[length]; Array.Copy(data, body, trns, 0, length); break;
                    case "IDAT": idat.Write(data, body, length); break;
                }
                pos = body + length + 4;
                if (type == "IEND") break;
            }
            if (width <= 0 || height <= 0 || interlace != 0) return false;
            int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
            if (channels == 0 || (colorType == 3 && palette == null)) return false;
            if (bitDepth != 1 && bitDepth != 2 && bitDepth != 4 && bitDepth != 8 && bitDepth != 16) return false;

            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] bytes = raw.ToArray();

            int bitsPerPixel = channels * bitDepth;
            int stride = (width * bitsPerPixel + 7) / 8;
            int bpp = Math.Max(1, bitsPerPixel / 8);
            if (bytes.Length < (stride + 1) * height) return false;
            var prev = new byte[stride];
            var line = new byte[stride];
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int filter = bytes[y * (stride + 1)];
                Array.Copy(bytes, y * (stride + 1) + 1, line, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                    int add = filter switch
                    {
                        0 => 0, 1 => a, 2 => b, 3 => (a + b) / 2,
                        4 => Paeth(a, b, c),
                        _ => throw new InvalidDataException("bad PNG filter"),
                    };
                    line[i] = (byte)(line[i] + add);
                }
                // PNG rows run top to bottom; texture rows run bottom to top.
                int row = (height - 1 - y) * width;
                for (int x = 0; x < width; x++) pixels[row + x] = Pixel(line, x, colorType, bitDepth, channels, palette, trns);
                (prev, line) = (line, prev);
            }
            return true;
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static int Sample(byte[] line, int index, int bitDepth)
        {
            if (bitDepth == 8) return line[index];
            if (bitDepth == 16) return line[index * 2]; // high byte
            int perByte = 8 / bitDepth;
            int shift = 8 - bitDepth * (index % perByte + 1);
            return (line[index / perByte] >> shift) & ((1 << bitDepth) - 1);
        }

        static Color32 Pixel(byte[] line, int x, int colorType, int bitDepth, int channels, byte[] palette, byte[] trns)
        {
            int S(int ch) => Sample(line, x * channels + ch, bitDepth);
            byte Scale(int v) => bitDepth >= 8 ? (byte)v : (byte)(v * 255 / ((1 << bitDepth) - 1));
            switch (colorType)
            {
                case 0:
                {
                    int v = S(0); byte g = Scale(v);
                    bool clear = trns != null && trns.Length >= 2 && (bitDepth == 16 ? trns[0] : (trns[0] << 8 | trns[1])) == v;
                    return new Color32(g, g, g, clear ? (byte)0 : (byte)255);
                }
                case 2:
                    return new Color32((byte)S(0), (byte)S(1), (byte)S(2), 255);
                case 3:
                {
                    int i = S(0);
                    if (i * 3 + 2 >= palette.Length) return new Color32(0, 0, 0, 255);
                    byte alpha = trns != null && i < trns.Length ? trns[i] : (byte)255;
                    return new Color32(palette[i * 3], palette[i * 3 + 1], palette[i * 3 + 2], alpha);
                }
                case 4:
                {
                    byte g = Scale(S(0));
                    return new Color32(g, g, g, Scale(S(1)));
                }
                default:
                    return new Color32((byte)S(0), (byte)S(1), (byte)S(2), (byte)S(3));
            }
        }
    }
}
