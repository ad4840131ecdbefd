// Stand-in for the SDK's picture matching, compiled into both the tracker stand-in and the service stand-in:
// each picture is shrunk to a small grey thumbnail, and two pictures match when the mean difference of their
// thumbnails is under Threshold.
using System;
using StbImageSharp;

namespace DWSingleAR
{
    static class PictureMatch
    {
        public const float Threshold = 20;
        const int Size = 16;

        /// <summary>
        /// Decodes a PNG or JPEG file into RGBA bytes, top row first.
        /// </summary>
        public static ImageResult Decode(byte[] file) => ImageResult.FromMemory(file, ColorComponents.RedGreenBlueAlpha);

        public static float[] Thumbnail(ImageResult picture)
        {
            var grey = new float[Size * Size];
            var count = new int[Size * Size];
            for (int y = 0; y < picture.Height; y++)
                for (int x = 0; x < picture.Width; x++)
                {
                    int i = (y * picture.Width + x) * 4, cell = y * Size / picture.Height * Size + x * Size / picture.Width;
                    grey[cell] += 0.299f * picture.Data[i] + 0.587f * picture.Data[i + 1] + 0.114f * picture.Data[i + 2];
                    count[cell]++;
                }
            for (int cell = 0; cell < grey.Length; cell++)
                grey[cell] /= Math.Max(count[cell], 1);
            return grey;
        }

        public static float Difference(float[] a, float[] b)
        {
            float sum = 0;
            for (int i = 0; i < a.Length; i++)
                sum += Math.Abs(a[i] - b[i]);
            return sum / a.Length;
        }
    }
}
