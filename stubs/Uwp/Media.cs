// Stand-in of the Windows platform (Windows.UI.Xaml.Media and .Imaging) for running on Linux.
using Windows.Storage.Streams;

namespace Windows.UI.Xaml.Media
{
    public class ImageSource : DependencyObject
    {
        internal ImageSource() { }
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public class BitmapSource : ImageSource
    {
        internal BitmapSource(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
        }

        public int PixelWidth { get; }
        public int PixelHeight { get; }
    }

    public sealed class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight) : base(pixelWidth, pixelHeight)
        {
            PixelBuffer = new Buffer(new byte[pixelWidth * pixelHeight * 4]);
        }

        // The pixels, 4 bytes each: blue, green, red, alpha.
        public IBuffer PixelBuffer { get; }
    }
}
