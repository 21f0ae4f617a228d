// Stand-in of WriteableBitmapEx's FromByteArray extension (an outside library of UWP apps) for running on Linux.
using System;

namespace Windows.UI.Xaml.Media.Imaging
{
    public static class WriteableBitmapExtensions
    {
        // Copies the BGRA bytes into the bitmap's pixels, as far as either reaches.
        public static WriteableBitmap FromByteArray(this WriteableBitmap bmp, byte[] buffer)
        {
            var pixels = (Windows.Storage.Streams.Buffer)bmp.PixelBuffer;
            Array.Copy(buffer, pixels.Bytes, Math.Min(buffer.Length, (int)pixels.Length));
            return bmp;
        }
    }
}
