/*
 * Renders pages of a generated five-page book in packs of two, so three pack files, and checks
 * each result's size and centre colour. Page numbers start at 1. renderPageAt takes the page, a
 * thumbnail flag, a target width and height where -1 means none given, and a rendering mode.
 * getPageDimensionAt gives a page's width and height, or (-1, -1) when the pack is missing.
 * GlobalDispose clears state that engines share, so the tests that use it start from none.
 */
using System.Drawing;
using ElvoMex;
using Xunit;

namespace ElvoMex.Tests
{
    // MuPdfEngine through the dx3d.dll stand-in, on a book of 5 pages in packs of 2
    public class MuPdfEngineTests
    {
        /// <summary>
        /// Each tuple is width, height, then red, green, blue; pack 0 holds pages 1–2, pack 1 pages
        /// 3–4, pack 2 page 5.
        /// </summary>
        private static readonly string dir = TestPacks.MakeBook("42", 2,
            (100, 200, 255, 0, 0), (120, 160, 0, 128, 0), (200, 100, 0, 0, 255), (150, 150, 255, 255, 0), (80, 120, 128, 0, 128));

        private static MuPdfEngine Engine(bool invert_reading, string book_id = "42")
        {
            return new MuPdfEngine("guid", dir, book_id, "0", 5, 3, 2, invert_reading);
        }

        private static void AssertPage(CustomBitmap page, int width, int height, int r, int g, int b)
        {
            Assert.NotNull(page);
            Assert.Equal(width, page.bitmap.Width);
            Assert.Equal(height, page.bitmap.Height);
            // Every page is one flat colour, so the centre pixel stands for the whole page.
            Color c = page.bitmap.GetPixel(width / 2, height / 2);
            Assert.Equal((r, g, b), (c.R, c.G, c.B));
        }

        // a page of the second pack, fitted to the reader's height
        [Fact]
        public void RendersAPageOfTheSecondPackFittedToTheHeight()
        {
            MuPdfEngine engine = Engine(false);
            CustomBitmap page = engine.renderPageAt(3, false, -1, 50, Global.RENDERING_MODE.DAY_MODE);
            // Page 3 is 200×100, so its ratio is 2, and a height of 50 gives a width of 100.
            AssertPage(page, 100, 50, 0, 0, 255);
            Assert.Equal(2f, page.ratio);
            engine.Release();
        }

        [Fact]
        public void MapsPagesToPacksAndInvertsRightToLeftBooks()
        {
            MuPdfEngine engine = Engine(false);
            AssertPage(engine.renderPageAt(2, false, -1, 160, Global.RENDERING_MODE.DAY_MODE), 120, 160, 0, 128, 0);
            // Page 5 is alone in the third pack, which has only one page.
            AssertPage(engine.renderPageAt(5, false, -1, 120, Global.RENDERING_MODE.DAY_MODE), 80, 120, 128, 0, 128);
            engine.Release();

            MuPdfEngine inverted = Engine(true);
            // Inverted, page n shows page 6 − n: page 1 gives page 5 (80×120, purple), and page 4
            // gives page 2.
            AssertPage(inverted.renderPageAt(1, false, -1, 120, Global.RENDERING_MODE.DAY_MODE), 80, 120, 128, 0, 128);
            AssertPage(inverted.renderPageAt(4, false, -1, 160, Global.RENDERING_MODE.DAY_MODE), 120, 160, 0, 128, 0);
            inverted.Release();
        }

        [Fact]
        public void RendersThumbnailsAtHalfSizeAndFitsAGivenWidth()
        {
            MuPdfEngine engine = Engine(false);
            // A thumbnail with no size is half of the natural size: 120×160 becomes 60×80; a width
            // of 300 on the square page gives 300×300.
            AssertPage(engine.renderPageAt(2, true, -1, -1, Global.RENDERING_MODE.DAY_MODE), 60, 80, 0, 128, 0);
            AssertPage(engine.renderPageAt(4, false, 300, -1, Global.RENDERING_MODE.DAY_MODE), 300, 300, 255, 255, 0);
            engine.Release();
        }

        [Fact]
        public void NightInvertsAndSepiaTonesThePixels()
        {
            MuPdfEngine engine = Engine(false);
            // Night mode turns each channel c into 255 − c: red (255, 0, 0) becomes (0, 255, 255),
            // in full size and as a 50×100 thumbnail.
            AssertPage(engine.renderPageAt(1, false, -1, 200, Global.RENDERING_MODE.NIGHT_MODE), 100, 200, 0, 255, 255);
            AssertPage(engine.renderPageAt(1, true, -1, -1, Global.RENDERING_MODE.NIGHT_MODE), 50, 100, 0, 255, 255);
            // grey = (byte)(0.2126 * R + 0.7152 * G + 0.0722 * B) = 236, then 245/255, 239/255, 220/255 of it
            AssertPage(engine.renderPageAt(4, false, -1, 150, Global.RENDERING_MODE.SEPIA_MODE), 150, 150, 226, 221, 203);
            // The thumbnail is half of 150×150 and gets the same sepia tone.
            AssertPage(engine.renderPageAt(4, true, -1, -1, Global.RENDERING_MODE.SEPIA_MODE), 75, 75, 226, 221, 203);
            engine.Release();
        }

        [Fact]
        public void FreshEngineOpensThePackForAPageSize()
        {
            // Clearing before the test leaves no pack open, so getPageDimensionAt must open pack 1
            // itself; clearing after keeps that state from reaching other tests.
            MuPdfEngine.GlobalDispose();
            MuPdfEngine engine = Engine(false);
            Assert.Equal(new Point(200, 100), engine.getPageDimensionAt(3));
            engine.Release();
            MuPdfEngine.GlobalDispose();
        }

        [Fact]
        public void MissingPackGivesNoPage()
        {
            MuPdfEngine.GlobalDispose();
            // No files exist for book 43, so there is no page to render and no size to read.
            MuPdfEngine engine = Engine(false, "43");
            Assert.Null(engine.renderPageAt(1, false, -1, 100, Global.RENDERING_MODE.DAY_MODE));
            Assert.Equal(new Point(-1, -1), engine.getPageDimensionAt(1));
            engine.Release();
        }
    }
}
