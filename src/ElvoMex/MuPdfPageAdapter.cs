/*
 * Keeps an observable list of page models for a reader view, sizes each entry from page dimensions
 * read through MuPdfEngine, and renders bitmaps for a sliding window of up to six entries around
 * the current page. The step methods move the static current page, mark entries in the new window
 * as presented, start a render thread, and start a low-priority thread that turns the entry
 * leaving the window back into a thumbnail. Fit-height, fit-width, zoom, two-page layout and color
 * mode live mostly in static fields, so every instance shares them and Dispose resets them. Each
 * worker thread opens and releases its own MuPdfEngine, while gEngine serves dimension queries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Drawing;
using System.ComponentModel;
using System.Threading.Tasks;

namespace ElvoMex {
    public class MuPdfPageAdapter : IDisposable {

        /// <summary>
        /// Number of placeholder entries setFitHeightAsDefaultMode creates when page_count is not
        /// positive; in two-page mode that becomes entries for pages 1, 2 and 4, plus 6 standing
        /// alone.
        /// </summary>
        private const int MAX_PAGE_BUFFER = 6;
        private const int MAX_FORWARD_BUFFER = 3;

        /// <summary>
        /// Sizing mode flags shared by all instances and read by the static accessors below. Render
        /// threads test them in the order height, width, zoom, so the first true flag picks the
        /// target size; with none true both targets stay -1.
        /// </summary>
        private static bool isFitHeight = false;
        private static bool isFitWidth = false;
        private static bool isZoom = false;

        /// <summary>
        /// Passed to every engine and thumbnail generator this class creates, and to the two-page
        /// bitmap update.
        /// </summary>
        private bool isInvertedReading;
        /// <summary>
        /// Single-page mode holds one entry per page, numbered 1 to page_count. Two-page mode holds
        /// page 1 alone, then one entry per spread starting at each even page, with an
        /// even-numbered last page alone; curr_page / 2 indexes this layout, so the two must change
        /// together.
        /// </summary>
        public ObservableCollection<ALRINIAPdfPageModel> pageList; //master page for all double and single page

        /// <summary>
        /// Size of the starting page scaled to the initial reader height. Used as the entry size
        /// when the single-page list is rebuilt and as the base from which fitWidth derives its
        /// zoom percent.
        /// </summary>
        private int default_width = -1;
        private int default_height = -1;

        /// <summary>
        /// Current viewport size used as render target; -1 means not set, and entering fit height
        /// puts the width back to -1.
        /// </summary>
        private int reader_height = -1;
        private int reader_width = -1;

        /// <summary>
        /// Zoom relative to fit height, where 100 is fit height. applyZoom scales entry sizes by
        /// the new percent over this value, so it must match the zoom the current sizes were built
        /// at.
        /// </summary>
        private int zoomPercent = 100;

        /// <summary>
        /// Page and pack counts from the caller, handed unchanged to every engine and thumbnail
        /// generator; Dispose sets them to -1.
        /// </summary>
        private int page_count = -1;
        private int total_pack = -1;
        private int pack_size = -1;

        private string guid;
        private string dir_path;
        private string book_id_compacted;
        private string book_id_offset;

        /// <summary>
        /// Long-lived engine used only for page dimension queries, both on the calling thread and
        /// inside mode-change and two-page render threads.
        /// </summary>
        private MuPdfEngine gEngine; //for getting dimensions

        private List<MuPdfEngine> rEnginePool; //for rendering

        private ThumbnailsGenerator thumbGenerator;

        private Task render_task;
        private CancellationTokenSource cancel_token_src;

        BackgroundWorker worker;

        /// <summary>
        /// Public and static, so the layout choice is shared by every instance and by code outside
        /// the class.
        /// </summary>
        public static bool isTwoPage = false;
        private static Global.RENDERING_MODE renderMode = Global.RENDERING_MODE.DAY_MODE;

        private ReaderView reader;

        /// <summary>
        /// 1-based current page shared by all instances. In two-page mode it holds 1 or the page a
        /// step landed on, usually the even left page of a spread; -1 after Dispose.
        /// </summary>
        private static int curr_page = -1;

        /// <summary>
        /// Set by a layout switch and cleared by whichever render thread finishes next, which then
        /// scrolls the view back to the current page.
        /// </summary>
        private bool changingReadingMode = false;

        /// <summary>
        /// Creates gEngine first because updateDefaultPageDimension queries it, computes the
        /// default size before setFitHeightAsDefaultMode divides by it, then renders the window
        /// around the start page and begins thumbnail generation for the rest. A starting_page of 0
        /// or less means page 1. reader_width is still -1 when handed to the thumbnail generator,
        /// since the fit-height setup resets it.
        /// </summary>
        public MuPdfPageAdapter(ReaderView reader, string guid, string dir_path, string book_id_compacted, string book_id_offset, int total_page,
            int total_pack, int page_per_pack, int starting_page, bool invert_reading, int desired_width, int desired_height,
                bool start_with_two_page, Global.RENDERING_MODE color_mode) {

            this.reader = reader;

            this.guid = guid;
            this.dir_path = dir_path;
            this.book_id_compacted = book_id_compacted;
            this.book_id_offset = book_id_offset;

            this.page_count = total_page;
            this.total_pack = total_pack;
            this.pack_size = page_per_pack;
            this.isInvertedReading = invert_reading;
            MuPdfPageAdapter.curr_page = starting_page;
            isTwoPage = start_with_two_page;
            renderMode = color_mode;

            gEngine = new MuPdfEngine(guid, dir_path, book_id_compacted, book_id_offset,
                total_page, total_pack, pack_size, isInvertedReading);

            pageList = new ObservableCollection<ALRINIAPdfPageModel>();
            updateDefaultPageDimension(starting_page, desired_height);
            setFitHeightAsDefaultMode(desired_height);

            // Overwrites the value stored above so that 0 or -1 becomes page 1 before rendering
            // and thumbnails start.
            curr_page = (starting_page > 0) ? starting_page : 1;
            thumbGenerator = new ThumbnailsGenerator(isInvertedReading);

            if (starting_page > 0) {
                goToPage(starting_page, false);
                thumbGenerator.execute(pageList, starting_page, guid, dir_path, book_id_compacted, book_id_offset,
                    page_count, total_pack, pack_size, reader_width, reader_height);
            } else {
                goToPage(1, false);
                thumbGenerator.execute(pageList, 1, guid, dir_path, book_id_compacted, book_id_offset,
                    page_count, total_pack, pack_size, reader_width, reader_height);
            }
        }

        /// <summary>
        /// Fills pageList at fit-height size; called only from the constructor right after the list
        /// is created, where default_height equals reader_height, so ratio is 1 and each single
        /// page gets default_width. Two-page mode adds page 1 alone, then double-width spreads at
        /// each even page, and a single-width last entry when the page count is even. For 7 pages
        /// that yields entries 1, 2, 4, 6; for 6 pages it yields 1, 2, 4 and a lone 6.
        /// </summary>
        private void setFitHeightAsDefaultMode(int reader_height) {
            zoomPercent = 100;
            isFitHeight = true;
            this.reader_height = reader_height;
            isFitWidth = false;
            this.reader_width = -1;

            float ratio = (float)reader_height / (float)default_height;
            int height = reader_height;
            int width = (int)(ratio * default_width);

            try {

                if (!isTwoPage) { //single page

                    if (page_count > 0) {
                        for (int i = 0; i < page_count; i++) {
                            pageList.Add(new ALRINIAPdfPageModel(i + 1, width, height));
                        }
                    } else {
                        for (int i = 0; i < MAX_PAGE_BUFFER; i++) {
                            pageList.Add(new ALRINIAPdfPageModel(i + 1, width, height));
                        }
                    }
                } else {
                    //  first page add separately
                    pageList.Add(new ALRINIAPdfPageModel(1, width, height));

                    if (page_count > 0) {
                        for (int i = 2; i <= page_count; i += 2) {
                            pageList.Add(new ALRINIAPdfPageModel(i, (width * 2), height));
                            if ((i + 2) == page_count) {
                                pageList.Add(new ALRINIAPdfPageModel(i + 2, width, height));
                                break;
                            }
                        }
                    } else {
                        for (int i = 2; i <= MAX_PAGE_BUFFER; i += 2) {
                            pageList.Add(new ALRINIAPdfPageModel(i, (width * 2), height));
                            if ((i + 2) == MAX_PAGE_BUFFER) {
                                pageList.Add(new ALRINIAPdfPageModel(i + 2, width, height));
                                break;
                            }
                        }
                    }
                }
            } catch (Exception e) {
                // On failure the list keeps whatever entries were added before the exception.
                Global.showExceptionDetailsWindow(e);
            }
        }

        private void setFitWidthAsDefaultMode(int reader_width) {
            this.reader_width = reader_width;
        }

        private void setZoomAsDefaultMode(int lastZoomPercent, int last_reader_height) {
        }

        /// <summary>
        /// Stores the size only; entries are not resized or re-rendered until the next render, fit
        /// or mode change reads these fields.
        /// </summary>
        public void updateReaderSize(int width, int height) {
            this.reader_width = width;
            this.reader_height = height;
        }

        /// <summary>
        /// build a default page dimension values so the page list can be initialized
        /// the default dimension is calculated via MUPDF open page 
        /// </summary>
        private void updateDefaultPageDimension(int starting_page, int reader_height) {
            // Only -1 is mapped to page 1; other values go to the engine unchanged.
            if (starting_page == -1) {
                starting_page = 1; //default starts from page 1
            }
            Point defaultDimension = gEngine.getPageDimensionAt(starting_page);
            // Scales the page's aspect ratio to the reader height, e.g. a 600 x 800 page with
            // reader height 1000 gives 750 x 1000.
            this.default_width = (int)((float)reader_height * (float)defaultDimension.X / (float)defaultDimension.Y);
            this.default_height = reader_height;
        }

        /// <summary>
        /// Must run after curr_page changes, since it looks up the model for the new page; the
        /// static call then scrolls the shared view.
        /// </summary>
        private void scrollToCurrentPage() {
            reader.scrollToPage(this.getCurrentPageModel());
            ReaderView.staticScrollToCurrentPage();
        }

        /// <summary>
        /// Two-page step: from page 1 it moves 1 to the first spread at page 2, from a spread it
        /// moves 2, and when two more pages would pass the end it moves 1. With 7 pages that walks
        /// 1, 2, 4, 6, 7, and page 7 still maps to the entry for pages 6 and 7. Single-page mode
        /// always moves 1.
        /// </summary>
        public void goNextPage() {
            int step = 1;
            if (isTwoPage && (curr_page == 1 || (curr_page + 2) > page_count)) {
                step = 1;
            } else {
                if (isTwoPage && curr_page != 1 ) {
                    step = 2;
                }
            }

            // At the last page nothing happens, not even a scroll.
            if ((curr_page + step) <= page_count) {
                Global.Log("curr page = " + (curr_page + step));
                curr_page += step;

                scrollToCurrentPage();
                goToPage(curr_page, false);

                //set old bitmap to be garbage
                Point startingStopRange = getBitmapCacheRange();
                // The window is recomputed from the new page, and the entry just before its start
                // is the one that has just dropped out. In single-page mode moving from 4 to 5
                // shifts the window from 2..7 to 3..8, so page 2 at list index 1 is unmarked.
                int startPage = startingStopRange.X;
                int idx = startPage - 1; //startingPage
                if (startPage > 1) {
                    ALRINIAPdfPageModel old = pageList[idx - 1];
                    old.setPresented(false);
                }

                // The thumbnail swap runs on its own lowest-priority background thread with a
                // private engine, so navigation returns at once and an exiting process does not
                // wait for it. startPage is captured as a local, so later page moves do not change
                // which entry is swapped.
                Thread thread = new Thread(new ThreadStart(
                delegate() {
                    try {
                        MuPdfEngine engine = new MuPdfEngine(guid, dir_path, book_id_compacted, book_id_offset,
                        page_count, total_pack, pack_size, isInvertedReading);

                        if (startPage > 1) {
                            int curr_idx = startPage - 1;
                            ThumbnailsGenerator.replaceWithThumbnailsAtPage(pageList[curr_idx - 1], engine,
                                isInvertedReading, page_count);
                        }

                        if (engine != null) {
                            engine.Release();
                            engine = null;
                        }

                    } catch (Exception exc) {
                        // Frame 0 of a fresh StackTrace is this delegate, so the logged name is
                        // where the error was caught; exc.StackTrace carries where it was thrown.
                        StackTrace st = new StackTrace();
                        StackFrame sf = st.GetFrame(0);

                        Global.Log("<" + sf.GetMethod().Name + "> NullReferenceException: " + exc.StackTrace);
                        Global.showExceptionDetailsWindow(exc);
                    }
                }));
                thread.Priority = ThreadPriority.Lowest;
                thread.IsBackground = true;
                thread.Start();

            }
        }

        /// <summary>
        /// Same stepping and thumbnail swap as goNextPage, but without scrolling the view. goToPage
        /// and the swap run even when already at the last page, and the worker thread finishes by
        /// asking the reader to update its layout.
        /// </summary>
        public void goNextPageInBackground() {
            int step = 1;
            if (isTwoPage && (curr_page == 1 || (curr_page + 2) > page_count)) {
                step = 1;
            } else {
                if (isTwoPage && curr_page != 1) {
                    step = 2;
                }
            }

            if ((curr_page + step) <= page_count) {
                Global.Log("curr page = " + (curr_page + step));
                curr_page += step;
            }

            goToPage(curr_page, false);

            //set old bitmap to be garbage
            Point startingStopRange = getBitmapCacheRange();
            int startPage = startingStopRange.X;
            int idx = startPage - 1; //startingPage
            if (startPage > 1) {
                ALRINIAPdfPageModel old = pageList[idx - 1];
                old.setPresented(false);
            }

            Thread thread = new Thread(new ThreadStart(
            () => {
                try {
                    MuPdfEngine engine = new MuPdfEngine(guid, dir_path, book_id_compacted, book_id_offset,
                    page_count, total_pack, pack_size, isInvertedReading);

                    if (startPage > 1) {
                        int curr_idx = startPage - 1;
                        ThumbnailsGenerator.replaceWithThumbnailsAtPage(pageList[curr_idx - 1], engine,
                            isInvertedReading, page_count);
                    }

                    if (engine != null) {
                        engine.Release();
                        engine = null;
                    }

                } catch (Exception exc) {
                    StackTrace st = new StackTrace();
                    StackFrame sf = st.GetFrame(0);

                    Global.Log("<" + sf.GetMethod().Name + "> NullReferenceException: " + exc.StackTrace);
                    Global.showExceptionDetailsWindow(exc);
                }

                ReaderView.updateReaderLayout();
            }));
            thread.Priority = ThreadPriority.Lowest;
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Two-page step is 1 from page 2, landing on the lone page 1, and 2 otherwise; at page 1
        /// the step of 2 would go below 1, so no move happens. Single-page mode always steps 1.
        /// </summary>
        public void goPrevPage() {

            int step = 1;
            if (isTwoPage && curr_page == 2) {
                step = 1;
            } else {
                if (isTwoPage) {
                    step = 2;
                }
            }

            if ((curr_page - step) >= 1) {
                Global.Log("curr page = " + (curr_page - step));
                curr_page -= step;

                scrollToCurrentPage();
                goToPage(curr_page, false);

                //set old bitmap to be garbage
                Point startingStopRange = getBitmapCacheRange();
                // The entry just past the window's end has dropped out. In single-page mode moving
                // from 6 to 5 shifts the window from 4..9 to 3..8, so page 9 at list index 8 is
                // unmarked. When the window already reaches the end of the book or the list there
                // is nothing after it.
                int curr_stopPage = startingStopRange.Y;
                int idx = curr_stopPage + 1; //startingPage
                if (curr_stopPage < page_count && curr_stopPage < pageList.Count) {
                    ALRINIAPdfPageModel old = pageList[idx - 1];
                    old.setPresented(false);
                }

                Thread thread = new Thread(new ThreadStart(
                    delegate() {
                        try {
                            MuPdfEngine engine = new MuPdfEngine(guid, dir_path, book_id_compacted, book_id_offset,
                            page_count, total_pack, pack_size, isInvertedReading);
                            if (curr_stopPage < page_count && curr_stopPage < pageList.Count) {
                                int curr_idx = curr_stopPage + 1;
                                ThumbnailsGenerator.replaceWithThumbnailsAtPage(pageList[curr_idx - 1], engine,
                                    isInvertedReading, page_count);
                            }

                            if (engine != null) {
                                engine.Release();
                                engine = null;
                            }

                        } catch (Exception exc) {
                            StackTrace st = new StackTrace();
                            StackFrame sf = st.GetFrame(0);

                            Global.Log("<" + sf.GetMethod().Name + "> NullReferenceException: " + exc.StackTrace);
                            Global.showExceptionDetailsWindow(exc);
                        }

                        ReaderView.updateReaderLayout();
                    }));
                thread.Priority = ThreadPriority.Lowest;
                thread.IsBackground = true;
                thread.Start();

            } else {
                // No move from page 1, but the view is scrolled back to it so it lines up again.
                if (curr_page == 1) {//scroll to page 1 again to be overlapped
                    reader.scrollToPage(this.getCurrentPageModel());
                }
            }
        }

        /// <summary>
        /// Differs from goPrevPage in its step test: two-page mode steps 2 from any page but 2, so
        /// page 1 stays put. It never scrolls, always runs the thumbnail swap, and ends by updating
        /// the reader layout.
        /// </summary>
        public void goPrevPageInBackground() {

            int step = 1;
            if (isTwoPage && curr_page != 2) {
                step = 2;
            }

            if ((curr_page - step) >= 1) {
                Global.Log("curr page = " + (curr_page - step));
                curr_page -= step;
                goToPage(curr_page, false);
            }

            //set old bitmap to be garbage
            Point startingStopRange = getBitmapCacheRange();
            int curr_stopPage = startingStopRange.Y;
            int idx = curr_stopPage + 1; //startingPage
            if (curr_stopPage < page_count && curr_stopPage < pageList.Count) {
                ALRINIAPdfPageModel old = pageList[idx - 1];
                old.setPresented(false);
            }

            Thread thread = new Thread(new ThreadStart(
                () => {
                    try {
                        MuPdfEngine engine = new MuPdfEngine(guid, dir_path, book_id_compacted, book_id_offset,
                        page_count, total_pack, pack_size, isInvertedReading);
                        if (curr_stopPage < page_count && curr_stopPage < pageList.Count) {
                            int curr_idx = curr_stopPage + 1;
                            ThumbnailsGenerator.replaceWithThumbnailsAtPage(pageList[curr_idx - 1], engine,
                                isInvertedReading, page_count);
                        }

                        if (engine != null) {
                            engine.Release();
                            engine = null;
                        }

                    } catch (Exception exc) {
                        StackTrace st = new StackTrace();
                        StackFrame sf = st.GetFrame(0);

                        Global.Log("<" + sf.GetMethod().Name + "> NullReferenceException: " + exc.StackTrace);
                        Global.showExceptionDetailsWindow(exc);
                    }

                    ReaderView.updateReaderLayout();
                }));
            thread.Priority = ThreadPriority.Lowest;
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Unmarks old-window entries that fall outside the target's window on the calling thread,
        /// then swaps them to thumbnails and restarts thumbnail generation on a worker thread, and
        /// finally renders the target. Single-page example in a long book: from page 10 (window
        /// 8..13) to page 50 (window 48..53) all six old entries are unmarked.
        /// </summary>
        public void jumpToPage(int page) {

            //restore old thumbnail
            Point oldStartingStopRange = getBitmapCacheRange();
            // Must be taken before goToPage moves curr_page, since it reads the current page.
            int oldStartPage = oldStartingStopRange.X;
            int oldStopPage = oldStartingStopRange.Y;

            //then reconfig new range
            Point startingStopRange = getBitmapCacheRangeFrom(page);
            int new_startPage = startingStopRange.X;
            int new_stopPage = startingStopRange.Y;

            for (int i = oldStartPage; i <= oldStopPage && i <= pageList.Count; i++) { //not set off the range, but within the range
                if ((i > new_stopPage || i < new_startPage)) {
                    ALRINIAPdfPageModel old = pageList[i - 1];
                    old.setPresented(false);
                    Global.Log("<jump> setPresented = false on " + old.getPageNo() + ", i = " + i);
                }
            }

            //check by non-concurrent
            Global.Log("<non-concurrent> page = " + page + ", curr_page = " + curr_page);
            Global.Log("sp = " + oldStartPage + ", stp = " + oldStopPage + ", nsp = " + new_startPage + ", nstp = " + new_stopPage);
            // By this point the unmarking loop has run; when page equals curr_page both windows
            // are the same, so it changed nothing.
            if (page == curr_page || page > page_count) {
                return;
            }

            Thread thread = new Thread(new ThreadStart(
                () => {

                    try {
                        MuPdfEngine engine = new MuPdfEngine(guid, dir_path, book_id_compacted, book_id_offset,
                        page_count, total_pack, pack_size, isInvertedReading);

                        // Stopping the running generator first keeps it from walking the list
                        // while old entries are swapped; the new generator then starts from
                        // curr_page as it reads at that moment.
                        thumbGenerator.stopExecution();
                        //replace with thumbnail that is out of new range
                        for (int i = oldStartPage; i <= oldStopPage && i <= pageList.Count; i++) { //not set off the range, but within the range
                            if ((i > new_stopPage || i < new_startPage)) {
                                ThumbnailsGenerator.replaceWithThumbnailsAtPage(pageList[i - 1], engine,
                                    isInvertedReading, page_count);
                                Global.Log("<jump> replace with thumb @ page no = " + pageList[i - 1].getPageNo());
                            }
                        }

                        thumbGenerator = new ThumbnailsGenerator(isInvertedReading);
                        thumbGenerator.execute(pageList, curr_page, guid, dir_path, book_id_compacted, book_id_offset,
                            page_count, total_pack, pack_size, reader_width, reader_height);

                        if (engine != null) {
                            engine.Release();
                            engine = null;
                        }

                    } catch (Exception exc) {
                        StackTrace st = new StackTrace();
                        StackFrame sf = st.GetFrame(0);

                        Global.Log("<" + sf.GetMethod().Name + "> NullReferenceException: " + exc.StackTrace);
                        Global.showExceptionDetailsWindow(exc);
                    }

                    ReaderView.updateReaderLayout();

                }));
            thread.IsBackground = true;
            thread.Start();

            //run current after assigning new thumbnail gen
            goToPage(page, false);
            // Refreshes the view after goToPage has set curr_page and marked the new window; the
            // bitmaps keep arriving from goToPage's own thread.
            reader.refresh();
        }

        /// <summary>
        /// Returns the 1-based list positions of the render window as (start, stop). The position
        /// is curr_page, or curr_page / 2 + 1 in two-page mode (page 1 to 1, pages 2-3 to 2, pages
        /// 4-5 to 3). The nominal window runs from position - 2 to position + 3; near the start it
        /// is pushed to begin at 1 and keep six entries, e.g. position 2 gives 1..6.
        /// </summary>
        private Point getBitmapCacheRange() {
            int index = curr_page;
            if (isTwoPage) {
                index = curr_page / 2 + 1;
            }

            int start_offset = 2;
            int stop_offset = 3;

            int start_page = index - start_offset;
            if (start_page < 1) {
                stop_offset += start_offset - (index - 1);
                start_offset = (index - 1);
                start_page = 1;
            }

            // Near the end the window slides down one step at a time until it fits both page_count
            // and the list length; once it reaches position 1 the stop is set to page_count
            // instead. With 20 single pages and page 19, 17..22 slides to 15..20. Callers also
            // bound their loops by pageList.Count, since page_count can exceed the list length in
            // two-page mode.
            int stop_page = index + stop_offset;
            while (stop_page > page_count || stop_page > pageList.Count) {
                if ((start_page - 1) < 1) {
                    stop_page = page_count;
                    break;
                }
                stop_page--;
                start_page--;
                start_offset += 1;
                stop_offset -= 1;
            }

            Global.Log("range: " + start_page + " : " + stop_page);
            return new Point(start_page, stop_page);
        }

        /// <summary>
        /// Same window calculation as getBitmapCacheRange but for any page, leaving curr_page
        /// alone; jumpToPage uses it for the target window.
        /// </summary>
        private Point getBitmapCacheRangeFrom(int currentPage) {
            int index = currentPage;
            if (isTwoPage) {
                index = currentPage / 2 + 1;
            }

            int start_offset = 2;
            int stop_offset = 3;

            int start_page = index - start_offset;
            if (start_page < 1) {
                stop_offset += start_offset - (index - 1);
                start_offset = (index - 1);
                start_page = 1;
            }

            int stop_page = index + stop_offset;
            while (stop_page > page_count || stop_page > pageList.Count) {

                if ((start_page - 1) < 1) {
                    stop_page = page_count;
                    break;
                }
                stop_page--;
                start_page--;
                start_offset += 1;
                stop_offset -= 1;
            }

            Global.Log("range: " + start_page + " : " + stop_page);
            return new Point(start_page, stop_page);
        }

        /// <summary>
        /// Dispatches on the layout flag at call time; force_render re-renders window entries even
        /// if they already hold a full bitmap.
        /// </summary>
        public void goToPage(int page, bool force_render) {

            if (!isTwoPage) {
                this.goToPageSingleMode(page, force_render);
            } else {
                this.goToPageDoubleMode(page, force_render);
            }

        }

        /// <summary>
        /// Pages beyond page_count are ignored without touching curr_page. The window is computed
        /// like getBitmapCacheRange but slides only against page_count; the loops below cap it at
        /// the list length.
        /// </summary>
        public void goToPageSingleMode(int page, bool force_render) {
            if (page <= this.page_count) {
                MuPdfPageAdapter.curr_page = page;
            } else {
                return;
            }

            int start_offset = 2;
            int stop_offset = 3;

            int start_page = MuPdfPageAdapter.curr_page - start_offset;
            if (start_page < 1) {
                stop_offset += start_offset - (MuPdfPageAdapter.curr_page - 1);
                start_offset = (MuPdfPageAdapter.curr_page - 1);
                start_page = 1;
            }

            int stop_page = MuPdfPageAdapter.curr_page + stop_offset;
            while (stop_page > this.page_count) {
                if ((start_page - 1) < 1) {
                    stop_page = this.page_count;
                    break;
                }
                stop_page--;
                start_page--;
                start_offset += 1;
                stop_offset -= 1;
            }

            ////pre-emptive show
            for (int i = start_page; i <= stop_page && i <= pageList.Count; i++) {
                ALRINIAPdfPageModel spm = pageList[i - 1];
                spm.setPresented(true);
            }

            // Entries are marked presented on the calling thread so the view shows them at once;
            // the bitmaps follow from this background thread, which opens its own engine and holds
            // the pageList lock so a layout rebuild cannot change the list mid-walk.
            Thread thread = new Thread(new ThreadStart(
                delegate() {
                    MuPdfEngine engine = null;
                    try {
                        engine = new MuPdfEngine(guid, dir_path, book_id_compacted, book_id_offset,
                        page_count, total_pack, pack_size, isInvertedReading);
                        lock (pageList) {
                            for (int i = start_page; pageList != null && (i <= stop_page && i <= pageList.Count); i++) {
                                ALRINIAPdfPageModel spm = pageList[i - 1];
                                // Only entries still showing the blank bitmap or a thumbnail are
                                // rendered, unless force_render is set, so repeated visits reuse
                                // finished pages.
                                if (spm.getBitmapData() == ALRINIAPdfPageModel.getBlankBitmap() || spm.isThumbnailShown() || force_render) {
                                    int desired_width = -1;
                                    int desired_height = -1;
                                    // Chooses one target dimension and leaves the other -1: the
                                    // reader height for fit height, the reader width for fit
                                    // width, or the reader height times zoom, e.g. 800 at 150%
                                    // gives 1200.
                                    if (MuPdfPageAdapter.isFitHeight) {
                                        desired_height = this.reader_height;
                                    } else if (MuPdfPageAdapter.isFitWidth) {
                                        desired_width = this.reader_width;
                                    } else if (MuPdfPageAdapter.isZoom) {
                                        desired_height = (int)(this.reader_height * (float)zoomPercent / 100f);
                                    }

                                    Global.Log("going to render: " + (i));
                                    CustomBitmap bitmap = engine.renderPageAt(i, false, desired_width, desired_height, MuPdfPageAdapter.getColorMode());
                                    spm.updateBitmapData(BitmapWorker.bitmapToBitmapImage(bitmap.bitmap), bitmap.ratio, i,
                                        false, reader_width, reader_height, engine);
                                }
                            }
                        }
                        Global.Log("goToSingleMode Finish");
                    } catch (Exception exc) {
                        Global.showExceptionDetailsWindow(exc);
                    } finally {
                        // The engine is released even after a failure; the layout update and the
                        // reading-mode scroll below still run.
                        if (engine != null) {
                            engine.Release();
                            engine = null;
                        }
                    }

                    ReaderView.updateReaderLayout();

                    if (changingReadingMode) { //auto scroll and refresh when change reading mode
                        changingReadingMode = false;
                        ReaderView.staticScrollToCurrentPage();
                    }

                }));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Works on list positions rather than page numbers: curr_page / 2 + 1 maps page 1 to entry
        /// 1, pages 2-3 to entry 2 and pages 4-5 to entry 3. The window otherwise follows
        /// getBitmapCacheRange, sliding against both the list length and page_count.
        /// </summary>
        public void goToPageDoubleMode(int page, bool force_render) {

            if (page <= page_count) {
                MuPdfPageAdapter.curr_page = page;
            } else {
                return;
            }

            int start_offset = 2;
            int stop_offset = 3;

            int curr_item = MuPdfPageAdapter.curr_page / 2 + 1;
            int start_item = curr_item - start_offset;
            if (start_item < 1) {
                stop_offset += start_offset - (curr_item - 1);
                start_offset = (curr_item - 1);
                start_item = 1;
            }

            int stop_item = curr_item + stop_offset;
            while (stop_item > this.pageList.Count || stop_item > page_count) {
                if ((start_item - 1) < 1) {
                    stop_item = page_count;
                    break;
                }
                stop_item--;
                start_item--;
                start_offset += 1;
                stop_offset -= 1;
            }

            ////pre-emptive show
            for (int i = start_item; i <= stop_item && i <= pageList.Count; i++) {
                ALRINIAPdfPageModel spm = pageList[i - 1];
                spm.setPresented(true);
            }

            Global.Log("<gotoPageDouble> start_item: " + start_item + ", " + stop_item);

            Thread thread = new Thread(new ThreadStart(
                delegate() {
                    MuPdfEngine engine = null;
                    try {
                        engine = new MuPdfEngine(guid, dir_path, book_id_compacted, book_id_offset,
                        page_count, total_pack, pack_size, isInvertedReading);
                        lock (pageList) {
                            for (int i = start_item; i <= stop_item && i <= pageList.Count; i++) {
                                Global.Log("<gotoPageDouble> access page_model: " + (i - 1));
                                ALRINIAPdfPageModel spm = pageList[i - 1];
                                // Also renders entries the model reports as blank.
                                if (spm.getBitmapData() == ALRINIAPdfPageModel.getBlankBitmap() || spm.isThumbnailShown()
                                || force_render || spm.isBlank()) {
                                    int desired_width = -1;
                                    int desired_height = -1;
                                    if (MuPdfPageAdapter.isFitHeight) {
                                        desired_height = this.reader_height;
                                    } else if (MuPdfPageAdapter.isFitWidth) {
                                        // Fit width gives each page of a spread half the reader
                                        // width.
                                        desired_width = this.reader_width / 2;
                                    } else if (MuPdfPageAdapter.isZoom) {
                                        Global.Log("render with zoom: " + zoomPercent + ", reader height: " + reader_height);
                                        desired_height = (int)(this.reader_height * (float)zoomPercent / 100f);
                                    }

                                    // A spread renders two pages side by side; page 1 and a lone
                                    // last page render one page each.
                                    if ((spm.getPageNo() + 1) <= page_count && (spm.getPageNo()) != 1) {

                                        //calculate desired width
                                        if (MuPdfPageAdapter.isFitWidth) {
                                            Point defaultDimension1 = new Point(0, 0);
                                            Point defaultDimension2 = new Point(0, 0);
                                            if (gEngine != null) {
                                                defaultDimension1 = gEngine.getPageDimensionAt(spm.getPageNo());
                                            }
                                            if (gEngine != null) {
                                                defaultDimension2 = gEngine.getPageDimensionAt(spm.getPageNo() + 1);
                                            }

                                            // When the two pages' aspect ratios differ by more
                                            // than 0.05, equal half-widths would give unequal
                                            // heights, so a common height is chosen at which both
                                            // together fill reader_width. Example: pages 600 x 800
                                            // and 800 x 800 give width_2 = 800 and a total of
                                            // 1400; with reader_width 1000 the height becomes 1000
                                            // x 800 / 1400 = 571 and the width target is dropped.
                                            if (Math.Abs(((float)defaultDimension1.X / (float)defaultDimension1.Y) -
                                                ((float)defaultDimension2.X / (float)defaultDimension2.Y)) > 0.05) {
                                                // if diff aspect ratio, find ideal ration that can fit both within half screen
                                                int max_height = defaultDimension1.Y;
                                                float width_2 = (float)defaultDimension1.Y * (float)defaultDimension2.X / (float)defaultDimension2.Y;
                                                float total_width = defaultDimension1.X + width_2;
                                                if (total_width != reader_width) {
                                                    desired_height = (int)(((float)reader_width * max_height) / total_width);
                                                    desired_width = -1;
                                                }
                                            }
                                        }
                                        // Both pages use the same targets, and the spread's ratio
                                        // is the sum of the two page ratios.
                                        CustomBitmap bitmap1 = engine.renderPageAt(spm.getPageNo(), false, desired_width,
                                            desired_height, MuPdfPageAdapter.getColorMode());
                                        CustomBitmap bitmap2 = engine.renderPageAt(spm.getPageNo() + 1, false, desired_width,
                                            desired_height, MuPdfPageAdapter.getColorMode());
                                        spm.updateBitmapData(bitmap1.bitmap, bitmap2.bitmap, (bitmap1.ratio + bitmap2.ratio),
                                            spm.getPageNo(), false, isInvertedReading, engine);
                                    } else if ((spm.getPageNo()) == 1) {
                                        CustomBitmap bitmap = engine.renderPageAt(spm.getPageNo(), false, desired_width,
                                            desired_height, MuPdfPageAdapter.getColorMode());
                                        spm.updateBitmapData(
                                            BitmapWorker.bitmapToBitmapImage(bitmap.bitmap),
                                            bitmap.ratio, spm.getPageNo(), false, reader_width,
                                            reader_height, engine);

                                    } else {
                                        CustomBitmap bitmap = engine.renderPageAt(spm.getPageNo(), false, desired_width,
                                            desired_height, MuPdfPageAdapter.getColorMode());
                                        spm.updateBitmapData(
                                            BitmapWorker.bitmapToBitmapImage(bitmap.bitmap),
                                            bitmap.ratio, spm.getPageNo(), false, reader_width,
                                            reader_height, engine);
                                    }
                                }
                            }
                        }
                        Global.Log("goToDoubleMode Finish");
                    } catch (Exception exc) {
                        StackTrace st = new StackTrace();
                        StackFrame sf = st.GetFrame(0);

                        Global.Log("<" + sf.GetMethod().Name + "> NullReferenceException: " + exc.StackTrace);
                        Global.showExceptionDetailsWindow(exc);
                    } finally {
                        if (engine != null) {
                            engine.Release();
                            engine = null;
                        }
                    }

                    ReaderView.updateReaderLayout();

                    if (changingReadingMode) { //auto scroll and refresh when change reading mode
                        changingReadingMode = false;
                        ReaderView.staticScrollToCurrentPage();
                    }

                }));
            // This thread is not marked background, unlike the single-page one, so a running
            // render keeps the process alive until it ends.
            thread.Start();


        }

        /// <summary>
        /// Skips work when already fitting this width. Otherwise each entry takes the full width
        /// with its height scaled by the same factor; in two-page mode page 1 and, for an even page
        /// count, the lone last entry take half. Example at 1200: a 1200 x 800 spread keeps its
        /// size and a lone 600 x 800 page stays 600 x 800. The window is then force-rendered.
        /// </summary>
        public void fitWidth(int desired_width) {
            if (isFitWidth && reader_width == desired_width) {
                return;
            }

            isFitWidth = true;
            this.reader_width = desired_width;
            isFitHeight = false;

            for (int i = 0; i < pageList.Count; i++) {
                ALRINIAPdfPageModel spm = pageList[i];
                //render with full width always
                int curr_width = spm.PageWidth;
                float ratio = (float)desired_width / (float)curr_width;

                int width = desired_width;
                int height = (int)(ratio * spm.PageHeight);
                if (isTwoPage && i == 0) {
                    width = (desired_width / 2);
                    spm.PageWidth = width;
                    ratio = (float)width / (float)curr_width;
                    spm.PageHeight = (int)(ratio * spm.PageHeight);
                } else if (isTwoPage && (page_count % 2 == 0) && i == pageList.Count - 1) { //last item
                    int _width = (desired_width / 2);
                    spm.PageWidth = _width;
                    ratio = (float)_width / (float)curr_width;
                    spm.PageHeight = (int)(ratio * spm.PageHeight);
                } else {
                    spm.PageWidth = width;
                    spm.PageHeight = height;
                }
            }

            reader.refresh();
            goToPage(getCurrentPageNo(), true);

            //update zoom percent
            int new_default_height = this.reader_height;
            // zoomPercent is recomputed against the default page's width at the current reader
            // height: with reader height 800, a 600 x 800 default and width 1200 it becomes 200 in
            // single mode, and 100 in two-page mode where each page gets half.
            int new_default_width = (int)(((float)new_default_height * default_width) / default_height);
            if (isTwoPage) {
                zoomPercent = (int)(((float)desired_width / 2f) / (float)new_default_width * 100);
            } else {
                zoomPercent = (int)((float)desired_width / (float)new_default_width * 100);
            }
        }

        /// <summary>
        /// zoomPercent goes back to 100 before the early return, so a call at the current height
        /// still resets it. Each entry keeps its aspect ratio at the new height, e.g. a 1200 x 800
        /// spread at 600 becomes 900 x 600, then the window is force-rendered.
        /// </summary>
        public void fitHeight(int desired_height) {
            Global.Log("fitHeight: " + desired_height);
            zoomPercent = 100;
            if (isFitHeight && reader_height == desired_height) {
                return;
            }

            isFitHeight = true;
            this.reader_height = desired_height;
            isFitWidth = false;
            this.reader_width = -1;

            for (int i = 0; i < pageList.Count; i++) {
                ALRINIAPdfPageModel spm = pageList[i];
                int curr_height = spm.PageHeight;
                float ratio = (float)desired_height / (float)curr_height;

                int height = desired_height;
                int width = (int)(ratio * spm.PageWidth);
                spm.PageHeight = height;
                spm.PageWidth = width;

            }

            reader.refresh();
            goToPage(getCurrentPageNo(), true);
        }

        public int getCurrentPageNo() {
            return MuPdfPageAdapter.curr_page;
        }

        /// <summary>
        /// Single-page mode searches for the entry numbered curr_page and returns null if none
        /// matches. Two-page mode indexes directly: page 1 to 0, pages 2-3 to 1, pages 4-5 to 2,
        /// matching the spread layout.
        /// </summary>
        public ALRINIAPdfPageModel getCurrentPageModel() {
            if (!MuPdfPageAdapter.isTwoPage) {
                for (int i = 0; i < pageList.Count; i++) {
                    if (pageList[i].getPageNo() == MuPdfPageAdapter.curr_page) {
                        return pageList[i];
                    }
                }
            } else {
                return pageList[MuPdfPageAdapter.curr_page / 2];
            }
            Global.Log("CURRENT MODEL AT " + MuPdfPageAdapter.curr_page + " NOT FOUND!!!!");
            return null;
        }

        public ObservableCollection<ALRINIAPdfPageModel> getSinglePageList() {
            return this.pageList;
        }

        /// <summary>
        /// Builds a new collection from entries 0, 2, 4 and so on of pageList; the adapter's own
        /// list is not changed.
        /// </summary>
        public ObservableCollection<ALRINIAPdfPageModel> getDoublePageList() {
            ObservableCollection<ALRINIAPdfPageModel> doublePageList = new ObservableCollection<ALRINIAPdfPageModel>();

            for (int i = 0; i < pageList.Count; i = i + 2) {
                doublePageList.Add(this.pageList[i]);
            }

            return doublePageList;
        }

        public static bool isFitPageWidth() {
            return isFitWidth;
        }

        public static bool isFitPageHeight() {
            return isFitHeight;
        }

        /// <summary>
        /// Always resets to fit height at 100%, even when already in two-page mode. Converting
        /// removes the entries at indices 2, 4, 6, which are pages 3, 5, 7 in a single-page list,
        /// leaving 1, 2, 4, 6 as the spread layout; for 6 pages, 6 stays alone. The removed models
        /// are collected first because removing during a forward walk would shift indices, then
        /// released and removed under the lock render threads hold.
        /// </summary>
        public void changeToTwoPageMode() {
            Global.Log("changeToTwoPage: " + isTwoPage + ", curr page = " + curr_page);
            isFitHeight = true;
            isFitWidth = false;
            isZoom = false;
            zoomPercent = 100;
            if (!MuPdfPageAdapter.isTwoPage) {
                changingReadingMode = true;
                MuPdfPageAdapter.isTwoPage = true;
                thumbGenerator.stopExecution();

                List<ALRINIAPdfPageModel> toRemoveList = new List<ALRINIAPdfPageModel>();
                for (int i = 2; i < pageList.Count; i = i + 2) {
                    toRemoveList.Add(pageList[i]);
                }

                lock (pageList) {
                    for (int i = 0; i < toRemoveList.Count; i++) {
                        toRemoveList[i].Release();
                        pageList.Remove(toRemoveList[i]);
                    }
                }
                // Resizes the remaining entries off the calling thread, since each needs up to two
                // dimension queries. A spread's width is the sum of both pages at the target size
                // and its height the taller one: at reader height 800, pages 600 x 800 and 800 x
                // 1000 give 600 + 640 = 1240 by 800. When no next page exists the first page's
                // size is reused.
                Thread thread = new Thread(new ThreadStart(() => {
                    for (int i = 0; i < pageList.Count; i++) {
                        Point defaultDimen = gEngine.getPageDimensionAt(pageList[i].getPageNo());
                        Point defaultDimen2;
                        if ((pageList[i].getPageNo() + 1) <= page_count) {
                            defaultDimen2 = gEngine.getPageDimensionAt(pageList[i].getPageNo() + 1);
                        } else {
                            defaultDimen2 = defaultDimen;
                        }

                        if (isFitHeight) {
                            defaultDimen.X = (int)((float)reader_height / defaultDimen.Y * defaultDimen.X);
                            defaultDimen.Y = reader_height;

                            defaultDimen2.X = (int)((float)reader_height / defaultDimen2.Y * defaultDimen2.X);
                            defaultDimen2.Y = reader_height;
                        } else if (isFitWidth) {
                            defaultDimen.Y = (int)((reader_width / 2f) / defaultDimen.X * defaultDimen.Y);
                            defaultDimen.X = reader_width / 2;

                            defaultDimen2.Y = (int)((reader_width / 2f) / defaultDimen2.X * defaultDimen2.Y);
                            defaultDimen2.X = reader_width / 2;
                        } else if (isZoom) {
                            int new_height = (int)(this.reader_height * (float)zoomPercent / 100f);
                            defaultDimen.X = (int)((float)new_height / defaultDimen.Y * defaultDimen.X);
                            defaultDimen.Y = new_height;

                            new_height = (int)(this.reader_height * (float)zoomPercent / 100f);
                            defaultDimen2.X = (int)((float)new_height / defaultDimen2.Y * defaultDimen2.X);
                            defaultDimen2.Y = new_height;
                        }

                        pageList[i].PageWidth = defaultDimen.X + defaultDimen2.X;
                        pageList[i].PageHeight = Math.Max(defaultDimen.Y, defaultDimen2.Y);

                        if (i == 0) { //1st--last page set back
                            pageList[i].PageWidth = defaultDimen.X;
                        }

                        // An even page count ends in a lone page, which keeps one page width, as
                        // page 1 does above.
                        if (page_count % 2 == 0 && i == pageList.Count - 1) {
                            pageList[i].PageWidth = defaultDimen.X;
                        }

                        // Resetting to the blank bitmap makes every entry pass
                        // goToPageDoubleMode's needs-render test at its new size.
                        pageList[i].BitmapData = ALRINIAPdfPageModel.getBlankBitmap();
                    }

                    ReaderView.updateReaderLayout();

                    // The layout is updated first so the view has the new sizes; thumbnails from
                    // the old layout are then released and generation restarts from curr_page.
                    this.goToPage(this.getCurrentPageNo(), true);

                    clearAllThumbnails();
                    thumbGenerator = new ThumbnailsGenerator(isInvertedReading);
                    thumbGenerator.execute(pageList, curr_page, guid, dir_path, book_id_compacted, book_id_offset,
                        page_count, total_pack, pack_size, reader_width, reader_height);

                    if (isFitWidth) {
                        zoomPercent /= 2;
                    }
                }));
                thread.Start();
            }
        }

        /// <summary>
        /// Also always resets to fit height at 100%. Converting stops thumbnails, releases every
        /// model and rebuilds one entry per page at the default size under the pageList lock, then
        /// refreshes the view so it binds to the new entries before their sizes are recomputed on a
        /// thread.
        /// </summary>
        public void changeToSinglePageMode() {
            Global.Log("changeToSinglePage: " + isTwoPage);
            isFitHeight = true;
            isFitWidth = false;
            isZoom = false;
            zoomPercent = 100;

            if (MuPdfPageAdapter.isTwoPage) {
                changingReadingMode = true;
                MuPdfPageAdapter.isTwoPage = false;
                if (isFitWidth) {
                    zoomPercent *= 2;
                }

                thumbGenerator.stopExecution();
                lock (pageList) { //wait for the render and thumbnail threads that are going through the list
                    for (int i = 0; i < pageList.Count; i++) {
                        pageList[i].Release();
                    }
                    pageList.Clear();
                    for (int i = 1; i <= page_count; i++) {
                        pageList.Add(new ALRINIAPdfPageModel(i, default_width, default_height));
                    }
                }
                reader.refresh();
                reader.UpdateLayout();

                // Each entry takes its own page's size scaled to the active mode, e.g. a 600 x 800
                // page at reader height 1000 becomes 750 x 1000; the window is then force-rendered
                // and thumbnail generation restarts.
                Thread thread = new Thread(new ThreadStart(() => {
                    for (int i = 0; i < pageList.Count; i++) {
                        Point defaultDimen = gEngine.getPageDimensionAt(pageList[i].getPageNo());

                        if (isFitHeight) {
                            defaultDimen.X = (int)((float)reader_height / defaultDimen.Y * defaultDimen.X);
                            defaultDimen.Y = reader_height;
                        } else if (isFitWidth) {
                            defaultDimen.Y = (int)((float)reader_width / defaultDimen.X * defaultDimen.Y);
                            defaultDimen.X = reader_width;
                        } else if (isZoom) {
                            int new_height = (int)(this.reader_height * (float)zoomPercent / 100f);
                            defaultDimen.X = (int)((float)new_height / defaultDimen.Y * defaultDimen.X);
                            defaultDimen.Y = new_height;
                        }

                        pageList[i].PageWidth = defaultDimen.X;
                        pageList[i].PageHeight = defaultDimen.Y;

                        Global.showDebugWindow("adjust page size to : " + defaultDimen.X + " : " + defaultDimen.Y + "\n");
                    }
                    ReaderView.updateReaderLayout();

                    this.goToPage(this.getCurrentPageNo(), true);

                    thumbGenerator = new ThumbnailsGenerator(isInvertedReading);
                    thumbGenerator.execute(pageList, curr_page, guid, dir_path, book_id_compacted, book_id_offset,
                        page_count, total_pack, pack_size, reader_width, reader_height);

                    Global.Log("finish change to single page");
                }));
                thread.Start();
            }
        }

        /// <summary>
        /// Releases bitmaps only where a thumbnail is shown, so fully rendered pages stay.
        /// </summary>
        private void clearAllThumbnails() {
            for (int i = 0; i < pageList.Count; i++) {
                if (pageList[i].isThumbnailShown()) {
                    pageList[i].releaseBitmapData();
                }
            }
        }

        /// <summary>
        /// -1 selects the default step. The result is capped at the maximum, and nothing happens
        /// when zoom is already at or above it.
        /// </summary>
        public void zoomIn(int percentIncreased) {
            if (percentIncreased == -1) {
                percentIncreased = Constants.DEFAULT_ZOOM_PERCENT_INCREASE;
            }

            int newPercent = 0;
            if (this.zoomPercent < Constants.ZOOM_MAX_PERCENT) {
                newPercent = zoomPercent + percentIncreased;
                if (newPercent > Constants.ZOOM_MAX_PERCENT) {
                    newPercent = Constants.ZOOM_MAX_PERCENT;
                }
            } else {
                return; //already at max zoom
            }
            this.applyZoom(newPercent);
        }

        /// <summary>
        /// -1 selects the default step. The result is raised to the minimum when it falls below; a
        /// zoom already below the minimum snaps up to it, and one exactly at the minimum does
        /// nothing.
        /// </summary>
        public void zoomOut(int percentDecreased) {
            if (percentDecreased == -1) {
                percentDecreased = Constants.DEFAULT_ZOOM_PERCENT_DECREASE;
            }

            int newPercent = 0;
            if (this.zoomPercent > Constants.ZOOM_MIN_PERCENT) {
                newPercent = zoomPercent - percentDecreased;
                if (newPercent < Constants.ZOOM_MIN_PERCENT) {
                    newPercent = Constants.ZOOM_MIN_PERCENT;
                }
            } else {
                if (this.zoomPercent == Constants.ZOOM_MIN_PERCENT) {
                  return; //already at min zoom
                }
                newPercent = Constants.ZOOM_MIN_PERCENT;
            }
            Global.Log("zoomOut at: " + zoomPercent);
            this.applyZoom(newPercent);
        }

        /// <summary>
        /// Scales every entry by new over old percent in integer math, e.g. 800 high going from 100
        /// to 125 becomes 800 x 125 / 100 = 1000. zoomPercent is stored only after the loop because
        /// the loop divides by the old value. Only sizes and layout change; no re-render is started
        /// here.
        /// </summary>
        private void applyZoom(int new_zoom_percent) {
            isFitHeight = false;
            isFitWidth = false;
            isZoom = true;
            for (int i = 0; i < pageList.Count; i++) {
                ALRINIAPdfPageModel spm = pageList[i];

                int new_height = ((spm.PageHeight) * (new_zoom_percent)) / (zoomPercent);
                int new_width = ((spm.PageWidth) * (new_zoom_percent)) / (zoomPercent);

                spm.PageHeight = new_height;
                spm.PageWidth = new_width;

            }
            ReaderView.updateReaderLayout();

            this.zoomPercent = new_zoom_percent;
        }

        public int getZoomPercentLevel() {
            return zoomPercent;
        }

        /// <summary>
        /// Only sets the flags and value without resizing entries: 100 means fit height, anything
        /// else means zoom. A later applyZoom scales from this value.
        /// </summary>
        public void setZoomPercentLevel(int zoomPercent) {
            if (zoomPercent != 100) {
                isFitHeight = false;
                isFitWidth = false;
                isZoom = true;
            } else {
                isFitHeight = true;
                isFitWidth = false;
                isZoom = false;
            }

            this.zoomPercent = zoomPercent;
        }

        /// <summary>
        /// Previews a zoom by sizing every entry to reader height x level / 100 with its aspect
        /// ratio kept, e.g. level 150 at height 800 turns 600 x 800 into 900 x 1200. zoomPercent
        /// and the mode flags stay unchanged and nothing is re-rendered.
        /// </summary>
        public void showZoomPreview(int zoom_level) {
            for (int i = 0; i < pageList.Count; i++) {
                ALRINIAPdfPageModel spm = pageList[i];

                int curr_width = spm.PageWidth;
                int curr_height = spm.PageHeight;

                int curr_desired_height = (int)(reader_height * (float)zoom_level / 100f);
                int curr_desired_width = (int)((float)curr_desired_height / (float)curr_height * curr_width);

                spm.PageHeight = curr_desired_height;
                spm.PageWidth = curr_desired_width;
            }

            reader.refresh();
        }

        /// <summary>
        /// Forces the current window to re-render at its present sizes and refreshes the view.
        /// </summary>
        public void refreshCurrentPage() {
            this.goToPage(this.getCurrentPageNo(), true);
            reader.refresh();
        }

        public static bool isBeingZoomed() {
            return isZoom;
        }

        /// <summary>
        /// Does nothing when the mode is unchanged. Otherwise it stops thumbnail generation, drops
        /// each entry's bitmap, restarts thumbnails, stores the new mode, and force-renders the
        /// window, whose threads read the mode through getColorMode. A value outside the three
        /// listed cases leaves renderMode as it was, though the bitmaps are already released.
        /// </summary>
        public void changeToMode(Global.RENDERING_MODE mode) {
            if (renderMode != mode) {
                thumbGenerator.stopExecution();

                //release all
                Global.Log("release: ");
                for (int i = 0; i < pageList.Count; i++) {
                    pageList[i].releaseBitmapData();
                }

                thumbGenerator = new ThumbnailsGenerator(isInvertedReading);
                thumbGenerator.execute(pageList, curr_page, guid, dir_path, book_id_compacted, book_id_offset,
                        page_count, total_pack, pack_size, reader_width, reader_height);

                switch (mode) {
                    case Global.RENDERING_MODE.NIGHT_MODE:
                        renderMode = Global.RENDERING_MODE.NIGHT_MODE;
                        break;
                    case Global.RENDERING_MODE.SEPIA_MODE:
                        renderMode = Global.RENDERING_MODE.SEPIA_MODE;
                        break;
                    case Global.RENDERING_MODE.DAY_MODE:
                        renderMode = Global.RENDERING_MODE.DAY_MODE;
                        break;
                }

                this.goToPage(this.getCurrentPageNo(), true);
            }
        }

        /// <summary>
        /// Sets the shared mode without releasing or re-rendering anything, unlike changeToMode;
        /// only later renders pick it up.
        /// </summary>
        public void setColorMode(Global.RENDERING_MODE mode) {
            MuPdfPageAdapter.renderMode = mode;
        }

        public static Global.RENDERING_MODE getColorMode() {
            return renderMode;
        }

        //debug stat
        private void showCurrentMemoryUsage() {
            // Divides byte counts by 1048576 to log megabytes for private memory and peak virtual
            // memory.
            Process currentProcess = Process.GetCurrentProcess();

            Global.Log(">>>>> current memory consumption: " + currentProcess.PrivateMemorySize64 / 1048576.0f + " MB, "
                + "peak at: " + currentProcess.PeakVirtualMemorySize64 / 1048576.0f + " MB.");
        }

        public bool isFittingHeight() {
            return isFitHeight;
        }

        public void Release() {
            this.Dispose();
        }

        /// <summary>
        /// Resets the static mode, layout, page and color fields as well as instance ones, which
        /// affects every other instance. Thumbnail generation is stopped, each page model released
        /// and the list dropped; MuPdfEngine.GlobalDispose runs only while pageList is still set,
        /// so a second call skips it.
        /// </summary>
        public void Dispose() {
            default_width = -1;
            default_height = -1;

            isFitHeight = false;
            isFitWidth = false;
            isZoom = false;

            reader_height = -1;
            reader_width = -1;

            isTwoPage = false;

            changingReadingMode = false;

            if (thumbGenerator != null) {
                thumbGenerator.stopExecution();
                thumbGenerator = null;
            }

            if (gEngine != null) {
                //use same engine obj, won't release here
                gEngine = null;
            }
            if (pageList != null) {
                for (int i = 0; i < pageList.Count; i++) {
                    pageList[i].Release();
                }
                pageList = null;
                MuPdfEngine.GlobalDispose();
            }
            zoomPercent = 100;

            renderMode = Global.RENDERING_MODE.DAY_MODE;

            guid = null;
            dir_path = null;
            book_id_compacted = null;

            curr_page = -1;
            page_count = -1;
            total_pack = -1;
            pack_size = -1;
            isInvertedReading = false;
            reader = null;
        }
    }
}
