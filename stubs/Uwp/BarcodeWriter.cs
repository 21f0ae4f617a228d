// Stand-in of ZXing's UWP BarcodeWriter (an outside library) for running on Linux, on ZXing.Net's BarcodeWriter<T>.
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing
{
    public class BarcodeWriter
    {
        public BarcodeFormat Format { get; set; }

        // The matrix drawn black on white, as BGRA bytes (4 a pixel), one pixel a module.
        public byte[] Write(BitMatrix matrix)
        {
            var writer = new BarcodeWriter<PixelData> { Format = Format, Renderer = new PixelDataRenderer() };
            return writer.Write(matrix).Pixels;
        }
    }
}
