// Stand-in for Unity's ImageConversion module: LoadImage reads a PNG's size from its header without decoding pixels.
namespace UnityEngine
{
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // Signature, then the IHDR chunk: length, "IHDR", width, height (big-endian). Anything but a PNG gives false.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            for (int i = 0; i < Signature.Length; i++)
            {
                if (data[i] != Signature[i])
                {
                    return false;
                }
            }
            return tex.Reinitialize(ReadInt(data, 16), ReadInt(data, 20));
        }

        static int ReadInt(byte[] data, int offset) => (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }
}
