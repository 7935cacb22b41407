/*
 * Holds one item of the reader's page list, its layout size and its image. The image starts as,
 * and falls back to, a shared 1×1 white bitmap, and isBlank tells "no render yet" by comparing
 * against that exact object. Both updateBitmapData overloads end in setBitmapData, which resizes
 * one side from the rendered ratio, following MuPdfPageAdapter's fit mode, and records the page
 * number and the thumbnail and two-page flags. The spread overload first joins the two pages in
 * System.Drawing and converts the result through BitmapWorker. releaseBitmapData returns to blank
 * while keeping the size; Release also clears the presented flag.
 */
using System;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElvoMex
{
    // an item of the reader's page list: one page, or one spread in two-page mode
    public class ALRINIAPdfPageModel
    {
        /// <summary>
        /// One instance for every model; isBlank compares by reference, so any other white image
        /// would not count as blank.
        /// </summary>
        private static readonly BitmapSource blankBitmap = createBlankBitmap();

        private int pageNo;
        private bool thumbnailShown;
        private bool twoPageMode;
        private bool presented;

        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
        public ImageSource BitmapData { get; set; }

        public ALRINIAPdfPageModel(int pageNo, int width, int height)
        {
            this.pageNo = pageNo;
            this.PageWidth = width;
            this.PageHeight = height;
            this.BitmapData = blankBitmap;
        }

        private static BitmapSource createBlankBitmap()
        {
            // A 1×1 Bgr24 pixel has a stride of 3 bytes, and all three bytes at 0xff make it
            // white; freezing lets every thread share it.
            BitmapSource blank = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgr24, null, new byte[] { 0xff, 0xff, 0xff }, 3);
            blank.Freeze();
            return blank;
        }

        public static ImageSource getBlankBitmap()
        {
            return blankBitmap;
        }

        public int getPageNo()
        {
            return pageNo;
        }

        public ImageSource getBitmapData()
        {
            return BitmapData;
        }

        public bool isBlank()
        {
            return BitmapData == blankBitmap;
        }

        public bool isThumbnailShown()
        {
            return thumbnailShown;
        }

        public bool isUsingTwoPageMode()
        {
            return twoPageMode;
        }

        public bool isBeingPresented()
        {
            return presented;
        }

        public void setPresented(bool presented)
        {
            this.presented = presented;
        }

        // one page, ready as a WPF image; ratio is its width / height
        public void updateBitmapData(ImageSource image, float ratio, int page_no, bool isThumb, int reader_width, int reader_height, MuPdfEngine engine)
        {
            // The two-page flag is always false here, so the item leaves two-page mode when given
            // a single page.
            setBitmapData(image, ratio, page_no, isThumb, false);
        }

        private void setBitmapData(ImageSource image, float ratio, int page_no, bool isThumb, bool twoPageMode)
        {
            // keep the side that the reader fits, the other follows the rendered ratio
            if (MuPdfPageAdapter.isFitPageWidth())
            {
                // Fit width: PageWidth 600 with ratio 0.75 gives PageHeight 800; fit height:
                // PageHeight 800 with ratio 0.5 gives PageWidth 400; the cast truncates.
                PageHeight = (int)(PageWidth / ratio);
            }
            else
            {
                PageWidth = (int)(PageHeight * ratio);
            }
            this.pageNo = page_no;
            this.thumbnailShown = isThumb;
            this.twoPageMode = twoPageMode;
            this.BitmapData = image;
        }

        // a spread: the two pages side by side, the second on the left for inverted (right-to-left) books
        public void updateBitmapData(Bitmap page1, Bitmap page2, float ratio, int page_no, bool isThumb, bool invert_reading, MuPdfEngine engine)
        {
            Bitmap left = invert_reading ? page2 : page1;
            Bitmap right = invert_reading ? page1 : page2;
            // Width is the sum and height the taller page; a shorter page leaves the white from
            // Clear below it.
            using (Bitmap spread = new Bitmap(left.Width + right.Width, Math.Max(left.Height, right.Height)))
            {
                using (Graphics g = Graphics.FromImage(spread))
                {
                    g.Clear(System.Drawing.Color.White);
                    g.DrawImage(left, 0, 0, left.Width, left.Height);
                    g.DrawImage(right, left.Width, 0, right.Width, right.Height);
                }
                // The WPF image must be made inside the using, before the spread is disposed; the
                // ratio comes from the caller, not from the spread's size.
                setBitmapData(BitmapWorker.bitmapToBitmapImage(spread), ratio, page_no, isThumb, true);
            }
        }

        /// <summary>
        /// PageWidth, PageHeight and pageNo stay as they were, so the list keeps its layout while
        /// the image is dropped.
        /// </summary>
        public void releaseBitmapData()
        {
            this.BitmapData = blankBitmap;
            this.thumbnailShown = false;
            this.twoPageMode = false;
        }

        public void Release()
        {
            releaseBitmapData();
            this.presented = false;
        }
    }
}
