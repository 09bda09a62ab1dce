// Stand-in for the Unity engine's ImageConversion: LoadImage decodes PNG or JPEG bytes (through StbImageSharp)
// and sizes the texture to the image. The pixels themselves are not kept.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            return LoadImage(tex, data, false);
        }

        /// <summary>True when the bytes are an image StbImageSharp reads; the texture then has its size.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.SetSize(image.Width, image.Height);
            return true;
        }
    }
}
