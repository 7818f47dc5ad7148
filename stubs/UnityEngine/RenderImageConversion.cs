// Stand-in for the Unity engine: ImageConversion (LoadImage gives the texture a PNG's size, read from its header).
using System;
using System.Buffers.Binary;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Resizes the texture to the PNG's width and height (bytes 16 to 23, big-endian); the pixels stay blank.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            int w = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), h = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            tex.HostLoadPixels(w, h, new Color32[w * h], markNonReadable);
            return true;
        }
    }
}
