// Stand-in for UnityEngine's Texture, Texture2D and ImageConversion: a texture's size, read from a PNG's header.
using System;

namespace UnityEngine
{
    public partial class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            SetSize(width, height);
        }

        internal void SetSize(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // The size comes from the PNG's IHDR chunk, which follows the signature; the pixels are
        // not decoded, since nothing here looks at them. Data that is not a PNG is refused.
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length < 24) return false;
            if (!data.AsSpan(0, 8).SequenceEqual(PngSignature) || !data.AsSpan(12, 4).SequenceEqual("IHDR"u8)) return false;
            int width = BigEndian(data, 16);
            int height = BigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            tex.SetSize(width, height);
            return true;
        }

        static int BigEndian(byte[] data, int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
    }
}
