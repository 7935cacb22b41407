/*
 * Renders page thumbnails for a list of page models on one low-priority background thread.
 * `execute` stops and joins any earlier thread, copies the page numbers of the list into `queue`,
 * stores the book parameters and starts `generateThumbnails`. That thread builds its own
 * `MuPdfEngine` and renders the pages around `page_of_interest` first, then later pages, then
 * earlier ones, checking `_should_stop` between pages. Each page is rendered by
 * `getThumbnailsAtPage` under locks on the list and the model, as one page or as a two-page
 * spread. At the end `Released` clears all state. The static `replaceWithThumbnailsAtPage` does
 * the same rendering for one model with an engine the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.ExceptionServices;
using System.Security.Permissions;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;

namespace ElvoMex
{
    public class ThumbnailsGenerator
    {
        /// <summary>
        /// Together with the forward limit, this sets the high-priority window around
        /// `page_of_interest`, which includes both ends: with page 50 of interest, pages 40 to 60
        /// come first.
        /// </summary>
        private const int MAX_BACKWARD_THUMB_BUFFER = 10;
        private const int MAX_FORWARD_THUMB_BUFFER = 10;
        /// <summary>
        /// The running worker thread; `execute` joins it before starting a new one, and `Released`
        /// sets it to null.
        /// </summary>
        private Thread Executor;
        BackgroundWorker worker;
        Task render_task;
        CancellationTokenSource cancel_token_src;
        /// <summary>
        /// Page numbers copied from the list, in list order, each time `execute` runs.
        /// </summary>
        private List<int> queue = new List<int>();
        private bool isRunning;
        /// <summary>
        /// Read by the three render loops between pages, so a stop takes effect only after the page
        /// being rendered finishes.
        /// </summary>
        private bool _should_stop;

        private int page_of_interest = -1;

        private ObservableCollection<ALRINIAPdfPageModel> PageList;

        /// <summary>
        /// Created on the worker thread in `generateThumbnails`, not in `execute`; `Released`
        /// releases it and sets it to null.
        /// </summary>
        private MuPdfEngine engine;

        /// <summary>
        /// Holds the same value as `total_page` and serves as the upper bound when a page is paired
        /// with the next one in two-page mode.
        /// </summary>
        private int page_count = -1;

        private bool invert_reading;

        /// <summary>
        /// Static so that the static `replaceWithThumbnailsAtPage` can read it; every instance
        /// shares the values from the latest `execute` call.
        /// </summary>
        private static int reader_width;
        private static int reader_height;

        private string guid;
        private string dir_path;
        private string book_id_compacted;
        private string book_id_offset;

        private int total_page;

        private int total_pack;

        private int page_per_pack;

        /// <summary>
        /// Only stores the reading direction, which is later passed to the engine and to two-page
        /// bitmap updates.
        /// </summary>
        public ThumbnailsGenerator(bool is_invert_reading)
        {
            this.invert_reading = is_invert_reading;
        }

        /// <summary>
        /// Starts a fresh thumbnail run. The old thread is stopped and joined first, and its normal
        /// exit runs `Released`, which nulls `PageList`, `queue` and `engine`. So all fields are
        /// assigned only after `Join` returns; assigning them earlier would let the old thread wipe
        /// the new values. `Join` blocks the caller until the old thread finishes the page it is
        /// rendering.
        /// </summary>
        public void execute(ObservableCollection<ALRINIAPdfPageModel> list, int current_page, string guid, string dir_path, string book_id_compacted, string book_id_offset, int total_page, int total_pack, int page_per_pack, int reader_width, int reader_height)
        {
            Thread previous = Executor;
            if (previous != null)
            {
                stopExecution();
                previous.Join();
            }

            PageList = list;
            queue = new List<int>();
            for (int i = 0; i < list.Count; i++)
            {
                queue.Add(this.PageList[i].getPageNo());
            }

            page_of_interest = current_page;

            // Any engine still held here gets `PrepareMupdfCore` and is dropped; the new thread
            // builds its own engine.
            if (engine != null)
            {
                engine.PrepareMupdfCore();
                engine = null;
            }
            
            page_count = total_page;
            this.guid = guid;
            this.dir_path = dir_path;
            this.book_id_compacted = book_id_compacted;
            this.book_id_offset = book_id_offset;

            this.total_page = total_page;
            this.total_pack = total_pack;
            this.page_per_pack = page_per_pack;

            ThumbnailsGenerator.reader_width = reader_width;
            ThumbnailsGenerator.reader_height = reader_height;

            // A background thread does not keep the process alive, and lowest priority leaves CPU
            // time to the reader itself.
            this.Executor = new Thread(new ThreadStart(generateThumbnails));
            this.Executor.Priority = ThreadPriority.Lowest;
            this.Executor.IsBackground = true;
            this.Executor.Name = "ThumbThread";
            // The flag is cleared before `Start` because the previous stop or `Released` left it
            // set, and otherwise the new loops would exit at once.
            _should_stop = false;
            
            Executor.Start();

        }
        /// <summary>
        /// This attribute lets the catch below receive corrupted-state exceptions, such as access
        /// violations, which the runtime otherwise does not deliver to managed catch blocks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void generateThumbnails()
        {
            try
            {
                this.engine = new MuPdfEngine(this.guid, this.dir_path, this.book_id_compacted, this.book_id_offset, this.total_page, this.total_pack, this.page_per_pack, this.invert_reading);
                this.isRunning = true;

                List<int> pagesWithinBufferRange = new List<int>();
                List<int> pagesGreaterThanCurPage = new List<int>();
                List<int> pagesLesserThanCurPage = new List<int>();

                Global.Log("get Thumbnails");

                // The token is checked only here; once the loops start, only `_should_stop` ends
                // them.
                if (cancel_token_src != null)
                    cancel_token_src.Token.ThrowIfCancellationRequested();

                // separate the queue
                // put pages into different queue for different priority
                for (int i = 0; i < this.queue.Count; i++)
                {
                    // The split keeps queue order within each group. With page 50 of interest,
                    // page 39 goes to the lesser group, page 61 to the greater group, and pages 40
                    // and 60 to the window group.
                    if (this.queue[i] < (page_of_interest - MAX_BACKWARD_THUMB_BUFFER))
                        pagesLesserThanCurPage.Add(this.queue[i]);
                    else if (this.queue[i] > (page_of_interest + MAX_FORWARD_THUMB_BUFFER))
                        pagesGreaterThanCurPage.Add(this.queue[i]);
                    else
                        pagesWithinBufferRange.Add(this.queue[i]);
                }
                // The groups run strictly in sequence, and each loop checks the stop flag, so a
                // stop also skips every group not yet started.
                for (int i = 0; i < pagesWithinBufferRange.Count && (!_should_stop); i++)
                {
                    getThumbnailsAtPage(pagesWithinBufferRange[i]);
                }
                for (int i = 0; i < pagesGreaterThanCurPage.Count && (!_should_stop); i++)
                {
                    getThumbnailsAtPage(pagesGreaterThanCurPage[i]);
                }
                for (int i = 0; i < pagesLesserThanCurPage.Count && (!_should_stop); i++)
                {
                    getThumbnailsAtPage(pagesLesserThanCurPage[i]);
                }
                // This is the normal-completion path only. The catch path shows the error and
                // refreshes the layout but does not call `Released`.
                Global.Log("Thumbnail thread is being terminated!");
                this.isRunning = false;
                Released();
                ReaderView.updateReaderLayout();
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
                ReaderView.updateReaderLayout();
            }
        }

        /// <summary>
        /// Renders one page into its model. `PageList` is locked first and the model second, so
        /// other code taking the same locks cannot touch the list or that model mid-update.
        /// Exceptions are shown and swallowed, and the calling loop moves on to the next page.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void getThumbnailsAtPage(int page_to_render)
        {
            try
            {
                Global.LogMI("Should_stop = " + _should_stop);
                lock (PageList)
                {
                    int render = page_to_render;
                    // In two-page mode one model holds a spread, so the model number is `page / 2
                    // + 1`: page 1 maps to model 1, pages 2 and 3 to model 2, and pages 4 and 5 to
                    // model 3. The list index is that number minus one.
                    if (MuPdfPageAdapter.isTwoPage)
                        render = (page_to_render / 2) + 1;
                    lock (PageList[render - 1])
                    {
                        if (MuPdfPageAdapter.isTwoPage)
                        {
                        
                            if (MuPdfPageAdapter.isTwoPage || PageList[render - 1].getBitmapData() == ALRINIAPdfPageModel.getBlankBitmap() || PageList[render - 1].isUsingTwoPageMode())
                            {
                                // A model that reports being presented is left alone, so its
                                // current bitmap is not swapped for a thumbnail.
                                if (!PageList[render - 1].isBeingPresented())
                                {
                                    // A page is paired with the next one only if that page exists
                                    // and the page is not page 1. With 10 pages, page 1 and page
                                    // 10 each fall to the single-page branches below.
                                    if ((page_to_render + 1) <= page_count && page_to_render != 1)
                                    {


                                        int forced_width = -1;
                                        int forced_height = -1;

                                        Point page_dimen1 = new Point(0, 0);
                                        Point page_dimen2 = new Point(0, 0);

                                        if (this.engine != null)
                                            page_dimen1 = this.engine.getPageDimensionAt(PageList[render - 1].getPageNo());

                                        if (this.engine != null)
                                            page_dimen2 = this.engine.getPageDimensionAt(PageList[render - 1].getPageNo() + 1);

                                        // Each ratio is width over height. If the two differ by
                                        // more than 0.05, the second page is scaled to the first
                                        // page's height, and the spread is fitted to the reader
                                        // width through a forced height. Example: pages of 600×800
                                        // and 800×800 give 0.75 and 1.0. Then `width2` =
                                        // 800·800/800 = 800 and the spread is 1400 wide, so with a
                                        // reader width of 1050 the forced height is 1050·800/1400
                                        // = 600.
                                        float ratio = (float)page_dimen1.X / page_dimen1.Y;
                                        float ratio2 = (float)page_dimen2.X / page_dimen2.Y;

                                        Global.LogMI("render: " + render + ", ratio: " + ratio + ", " + ratio2);
                                        if (Math.Abs(ratio - ratio2) > 0.05)
                                        {
                                            float width2 = ((float)page_dimen1.Y * page_dimen2.X) / page_dimen2.Y;
                                            float spread_width = page_dimen1.X + width2;
                                            if (spread_width != ReaderView.getCurrentReaderWidth())
                                            {
                                                forced_height = (int)(ReaderView.getCurrentReaderWidth() * page_dimen1.Y / spread_width);
                                                // When the ratios match, both forced values stay -1,
                                                // the same values the single-page calls pass.
                                                forced_width = -1;

                                            }
                                        }
                                        CustomBitmap img = engine.renderPageAt(page_to_render, true, forced_width, forced_height, MuPdfPageAdapter.getColorMode());
                                        CustomBitmap img2 = engine.renderPageAt(page_to_render + 1, true, forced_width, forced_height, MuPdfPageAdapter.getColorMode());

                                        // The two raw bitmaps go to the two-page overload with
                                        // their ratios added together, while the single-page paths
                                        // first convert the bitmap with `bitmapToBitmapImage`.
                                        PageList[render - 1].updateBitmapData(img.bitmap, img2.bitmap, img.ratio + img2.ratio, PageList[render - 1].getPageNo(), true, this.invert_reading, this.engine);
                                    }
                                    else if (page_to_render == 1)
                                    {
                                        CustomBitmap image = engine.renderPageAt(page_to_render, true, -1, -1, MuPdfPageAdapter.getColorMode());
                                        PageList[render - 1].updateBitmapData(BitmapWorker.bitmapToBitmapImage(image.bitmap), image.ratio, PageList[render - 1].getPageNo(), true, ThumbnailsGenerator.reader_width, reader_height, this.engine);
                                    }
                                    else
                                    {
                                        CustomBitmap image = engine.renderPageAt(page_to_render, true, -1, -1, MuPdfPageAdapter.getColorMode());
                                        PageList[render - 1].updateBitmapData(BitmapWorker.bitmapToBitmapImage(image.bitmap), image.ratio, PageList[render - 1].getPageNo(), true, reader_width, reader_height, this.engine);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // In single-page mode a model is rendered only while it still holds
                            // the shared blank bitmap, compared by reference, so pages already
                            // rendered are skipped.
                            if (!MuPdfPageAdapter.isTwoPage && PageList[render - 1].getBitmapData() == ALRINIAPdfPageModel.getBlankBitmap())
                            {
                                if (!PageList[render - 1].isBeingPresented() && PageList.Count > render - 1)
                                {
                                    CustomBitmap image = engine.renderPageAt(page_to_render, true, -1, -1, MuPdfPageAdapter.getColorMode());
                                    PageList[render - 1].updateBitmapData(BitmapWorker.bitmapToBitmapImage(image.bitmap), image.ratio, PageList[render - 1].getPageNo(), true, ThumbnailsGenerator.reader_width, ThumbnailsGenerator.reader_height, this.engine);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }
        /// <summary>
        /// Re-renders one model's thumbnail with the caller's engine, whatever thread the caller is
        /// on. It acts only on a model that neither shows a thumbnail nor is presented, and
        /// releases the model's current bitmap before rendering. The page-1 and last-page rules
        /// match `getThumbnailsAtPage`, but there is no ratio-matching step: every render here
        /// passes -1 for both sizes.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static void replaceWithThumbnailsAtPage(ALRINIAPdfPageModel pageModel, MuPdfEngine engine, bool invert_reading, int page_count)
        {
            try
            {
                Global.Log("replace with Thumb: mode = " + MuPdfPageAdapter.getColorMode() + ", at page: " + pageModel.getPageNo());
                if (!pageModel.isThumbnailShown() && !pageModel.isBeingPresented())
                {
                    pageModel.releaseBitmapData();
                    if (!MuPdfPageAdapter.isTwoPage)
                    {
                        CustomBitmap image = engine.renderPageAt(pageModel.getPageNo(), true, -1, -1, MuPdfPageAdapter.getColorMode());
                        pageModel.updateBitmapData(BitmapWorker.bitmapToBitmapImage(image.bitmap), image.ratio, pageModel.getPageNo(), true, ThumbnailsGenerator.reader_width, reader_height, engine);
                    }
                    else
                    {
                        if ((pageModel.getPageNo() + 1) <= page_count && pageModel.getPageNo () != 1)
                        {
                            CustomBitmap image = engine.renderPageAt(pageModel.getPageNo(), true, -1, -1, MuPdfPageAdapter.getColorMode());
                            CustomBitmap image2 = engine.renderPageAt(pageModel.getPageNo() + 1, true, -1, -1, MuPdfPageAdapter.getColorMode());
                            pageModel.updateBitmapData(image.bitmap, image2.bitmap, image.ratio + image2.ratio, pageModel.getPageNo(), true, invert_reading, engine);
                        }
                        else if (pageModel.getPageNo() == 1)
                        {
                            CustomBitmap image = engine.renderPageAt(pageModel.getPageNo(), true, -1, -1, MuPdfPageAdapter.getColorMode());
                            pageModel.updateBitmapData(BitmapWorker.bitmapToBitmapImage(image.bitmap), image.ratio, pageModel.getPageNo(), true, ThumbnailsGenerator.reader_width, reader_height, engine);
                        }
                        else
                        {
                            CustomBitmap image = engine.renderPageAt(pageModel.getPageNo(), true, -1, -1, MuPdfPageAdapter.getColorMode());
                            pageModel.updateBitmapData(BitmapWorker.bitmapToBitmapImage(image.bitmap), image.ratio, pageModel.getPageNo(), true, ThumbnailsGenerator.reader_width, reader_height, engine);
                        }
                    }
                    Global.Log("<jump> finish/decoded replace with thumb on " + pageModel.getPageNo());
                }
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        /// <summary>
        /// Becomes true once the worker has built its engine, and false when the loops finish or
        /// `Released` runs.
        /// </summary>
        public bool isThreadRunning()
        {
            return isRunning;
        }
        
        [SecurityPermission(SecurityAction.Demand, ControlThread = true)]
        public void stopExecution()
        {
            Global.LogMI(":::::::::::::::::::::::: call thread stop execution :::::::::::::::::::::::::::::::::::");
            _should_stop = true;
            if (cancel_token_src != null)
                cancel_token_src.Cancel();
        }
        
        /// <summary>
        /// Resets the generator to its pre-`execute` state. `Executor` is cleared so the next
        /// `execute` has no thread to join, and `queue` is rebuilt there. The engine is released,
        /// and `page_of_interest` and `page_count` return to -1.
        /// </summary>
        public void Released() {
            Global.LogMI("ThumbGen Released");
            if (Executor != null) {
                Executor = null;
            }
            if (worker != null && worker.IsBusy)
                    worker.CancelAsync();
            if (cancel_token_src != null)
                cancel_token_src.Cancel();
            _should_stop = true;
            isRunning = false;
            PageList = null;
            if (queue != null)
            {
                queue.Clear();
                queue = null;
            }
            page_of_interest = -1;
            if (engine != null)
            {
                engine.Release();
                engine = null;
            }
            page_count = -1;
            

        }
    }
}
