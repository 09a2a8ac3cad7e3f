/*
 * Turns a 4-byte-per-pixel RGBA or BGRA buffer into a palette of at most 256 colors and one
 * palette index per pixel, ignoring the fourth byte. Quantize counts pixels per 15-bit color (5
 * bits per channel) and keeps the most frequent buckets as the palette. It then maps each pixel to
 * its nearest palette entry through FindNearestPaletteIndex, caching the answer per bucket.
 */
namespace Bastion.Core.Export
{
    using System;
    using System.Collections.Generic;

    public class ColorQuantizer
    {
        /// <summary>
        /// PaletteRgb always holds 768 bytes (256 RGB triples, unused ones zero), and IndexedPixels
        /// holds width*height indices in row order.
        /// </summary>
        public record QuantizedResult(byte[] PaletteRgb, byte[] IndexedPixels);

        public QuantizedResult Quantize(byte[] pixelBuffer, int width, int height, bool isBgra = false)
        {
            int pixelsCount = width * height;
            byte[] indexedPixels = new byte[pixelsCount];

            // One counter per 15-bit color, with red in bits 10-14, green in 5-9 and blue in 0-4.
            // For example, r=200, g=100, b=50 reduce to 25, 12 and 6, giving the key
            // 25*1024+12*32+6=25990.
            int[] histogram = new int[32768];
            int bytesPerPixel = 4;
            for (int y = 0; y < pixelsCount; ++y)
            {
                int i = y * bytesPerPixel;
                byte r = isBgra ? pixelBuffer[i + 2] : pixelBuffer[i + 0];
                byte g = pixelBuffer[i + 1];
                byte b = isBgra ? pixelBuffer[i + 0] : pixelBuffer[i + 2];
                int reducedColor = ((r >> 3) << 10) | ((g >> 3) << 5) | (b >> 3);
                histogram[reducedColor]++;
            }

            var topColors = new List<(int Color, int Count)>(2048);
            for (int c = 0; c < histogram.Length; ++c)
            {
                if (histogram[c] > 0)
                {
                    topColors.Add((c, histogram[c]));
                }
            }
            // Sorting by descending count puts the most common buckets first, so the first 256
            // become the palette; buckets with equal counts have no fixed order.
            topColors.Sort((a, b) => b.Count.CompareTo(a.Count));

            byte[] palette = new byte[256 * 3];
            int paletteColorCount = Math.Min(256, topColors.Count);

            for (int i = 0; i < paletteColorCount; ++i)
            {
                int reducedColor = topColors[i].Color;
                // Shifting left expands 5 bits back to 8, so each palette entry is its bucket's
                // lowest value: 205 and 200 both become 200.
                byte r = (byte)(((reducedColor >> 10) & 0x1F) << 3);
                byte g = (byte)(((reducedColor >> 5) & 0x1F) << 3);
                byte b = (byte)((reducedColor & 0x1F) << 3);
                palette[i * 3 + 0] = r;
                palette[i * 3 + 1] = g;
                palette[i * 3 + 2] = b;
            }

            for (int i = paletteColorCount; i < 256; ++i)
            {
                palette[i * 3 + 0] = 0;
                palette[i * 3 + 1] = 0;
                palette[i * 3 + 2] = 0;
            }

            // The cache holds the nearest index for each bucket, filled from the first pixel that
            // lands there; later pixels in that bucket reuse it even when their low bits differ.
            byte[] cache = new byte[32768];
            bool[] cachedFlags = new bool[32768];

            for (int y = 0; y < pixelsCount; ++y)
            {
                int i = y * bytesPerPixel;
                byte r = isBgra ? pixelBuffer[i + 2] : pixelBuffer[i + 0];
                byte g = pixelBuffer[i + 1];
                byte b = isBgra ? pixelBuffer[i + 0] : pixelBuffer[i + 2];
                int reducedColor = ((r >> 3) << 10) | ((g >> 3) << 5) | (b >> 3);

                if (!cachedFlags[reducedColor])
                {
                    cache[reducedColor] = FindNearestPaletteIndex(r, g, b, palette, paletteColorCount);
                    cachedFlags[reducedColor] = true;
                }

                indexedPixels[y] = cache[reducedColor];
            }

            return new QuantizedResult(palette, indexedPixels);
        }

        /// <summary>
        /// Scans the palette linearly using squared RGB distance; ties keep the lower index, an
        /// exact match stops the scan early, and with zero palette colors it returns 0.
        /// </summary>
        private static byte FindNearestPaletteIndex(byte r, byte g, byte b, byte[] palette, int paletteColors)
        {
            int bestDist = int.MaxValue;
            byte bestIdx = 0;

            for (int i = 0; i < paletteColors; ++i)
            {
                int pR = palette[i * 3 + 0];
                int pG = palette[i * 3 + 1];
                int pB = palette[i * 3 + 2];

                int dr = r - pR;
                int dg = g - pG;
                int db = b - pB;
                int dist = dr * dr + dg * dg + db * db;

                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestIdx = (byte)i;
                    if (dist == 0) break;
                }
            }

            return bestIdx;
        }
    }
}
