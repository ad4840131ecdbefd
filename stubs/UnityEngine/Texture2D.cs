// Stand-in for the engine's textures and colours: a Texture2D keeps its pixels in memory with row 0 the
// bottom row, as the engine does, and EncodeToJPG writes the top row first (StbImageWriteSharp).
using System;
using System.IO;
using StbImageWriteSharp;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public enum TextureFormat { RGBA32 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture2D : Object
    {
        /// <summary>
        /// Colours are kept as floats with no 8-bit rounding, so a value that is set reads back
        /// exactly, where Unity's RGBA32 texture keeps bytes.
        /// </summary>
        readonly Color[] pixels;
        public int anisoLevel;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int width { get; }
        public int height { get; }
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored and no mipmaps exist, unlike Unity.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }

        /// <summary>
        /// Does nothing here, where Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            return block;
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(colors, row * blockWidth, pixels, (y + row) * width + x, blockWidth);
        }

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x = (int)Math.Floor(fx), y = (int)Math.Floor(fy);
            return Mix(Mix(At(x, y), At(x + 1, y), fx - x), Mix(At(x, y + 1), At(x + 1, y + 1), fx - x), fy - y);
        }

        Color At(int x, int y) => pixels[Wrap(y, height) * width + Wrap(x, width)];

        int Wrap(int i, int size) => wrapMode == TextureWrapMode.Repeat ? (i % size + size) % size : Math.Clamp(i, 0, size - 1);

        static Color Mix(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        public byte[] EncodeToJPG()
        {
            var rgba = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                var color = pixels[(height - 1 - i / width) * width + i % width];
                rgba[i * 4] = ToByte(color.r);
                rgba[i * 4 + 1] = ToByte(color.g);
                rgba[i * 4 + 2] = ToByte(color.b);
                rgba[i * 4 + 3] = ToByte(color.a);
            }
            var jpeg = new MemoryStream();
            new ImageWriter().WriteJpg(rgba, width, height, ColorComponents.RedGreenBlueAlpha, jpeg, 75);
            return jpeg.ToArray();
        }

        static byte ToByte(float value) => (byte)Math.Clamp(value * 255 + 0.5f, 0, 255);
    }
}
