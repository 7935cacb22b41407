using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace ElvoMex
{
    public static class BitmapWorker
    {
        // the WPF image of the same pixels, frozen so that the UI thread can draw it while workers make more
        public static BitmapImage bitmapToBitmapImage(System.Drawing.Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Bmp);
                // Save leaves the stream at its end, so it is rewound for the decoder to read from
                // the start.
                stream.Position = 0;

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // OnLoad decodes everything during EndInit, so the stream can be disposed when
                // this method returns.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
