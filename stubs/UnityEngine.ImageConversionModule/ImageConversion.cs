// Stand-in for Unity's ImageConversion module: LoadImage reads a PNG's size from its header without decoding pixels.
using System;

namespace UnityEngine
{
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Signature, then the IHDR chunk: length, "IHDR", width, height (big-endian).
            if (tex == null || data == null || data.Length < 24)
            {
                return false;
            }
            for (int i = 0; i < Signature.Length; i++)
            {
                if (data[i] != Signature[i])
                {
                    return false;
                }
            }
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R')
            {
                return false;
            }
            int width = ReadInt(data, 16);
            int height = ReadInt(data, 20);
            return width > 0 && height > 0 && tex.Reinitialize(width, height);
        }

        static int ReadInt(byte[] data, int offset) => (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }
}
