/*
 * Runs a paged document reader window: a list box is bound to page models produced by a
 * MuPdfPageAdapter, and buttons, text boxes, the slider, the mouse and the keyboard drive paging,
 * zoom, fitting, single or two-page layout and color modes. The adapter is built on the first
 * list-box size change (or in ReInit) and copied into static fields, so the static helpers at the
 * end can refresh or scroll from any thread by re-dispatching onto the list box's dispatcher.
 * Wheel scrolling, Ctrl+wheel zoom and the zoom buttons are settled by 500 ms dispatcher timers;
 * once input stops, the current page is re-derived from the vertical scroll offset or reloaded
 * through goToPage with true. Release saves the last page and mode before Dispose and Close, Reset
 * and ReInit let the same window load another book, and focus changes and an external process
 * alert decide which overlay hides the pages.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace ElvoMex
{
    /// <summary>
    /// Interaction logic for ReaderView.xaml
    /// </summary>
    public partial class ReaderView : Window, IDisposable
    {
        // delta threshold to allow ctrl+mouse wheel zooming
        private const int DELTA_THRESHOLD = 200;

        // the minimum width , height window size
        public const int MIN_WIDTH = 1050;
        /// <summary>
        /// Both minimums are the fallback size in ReInit when the list box reports a width or
        /// height of zero or less.
        /// </summary>
        public const int MIN_HEIGHT = 768;

        // static to invoke update gui from static manner
        private static ListBox sReaderListBox;
        /// <summary>
        /// Static copies of the list box and adapter, read by the static helpers at the end of the
        /// class; sAdapter is set to null in Dispose and Reset, sReaderListBox only in Reset, and
        /// onListBoxSizeChange and ReInit assign them again.
        /// </summary>
        private static MuPdfPageAdapter sAdapter;

        // private instance variables
        private bool isPageNoTxtWasChanged;
        /// <summary>
        /// Both text-box flags are set by their TextChanged handlers; while a flag is false, the
        /// next key press in that box clears it first, so typing replaces the shown value instead
        /// of appending to it.
        /// </summary>
        private bool isZoomLevelTextWasChanged;
        /// <summary>
        /// Null until the first size change or ReInit creates it; most handlers call it without a
        /// null check and rely on their catch blocks.
        /// </summary>
        private MuPdfPageAdapter adapter;
        /// <summary>
        /// Comes from adapter.getSinglePageList(); list-box item indexes are positions in this
        /// list, and in two-page mode the entry at item index minus one supplies the real page
        /// number through getPageNo.
        /// </summary>
        private ObservableCollection<ALRINIAPdfPageModel> pageList; // is an observable list for gui to periodically update it
        /// <summary>
        /// List-box height at the last resize; the next resize scales the zoom percentage by old
        /// height over new height, and ReInit falls back to it when the list box reports no height.
        /// </summary>
        private int last_reader_height;
        /// <summary>
        /// Pointer position of the previous drag sample, relative to the list box; -1 means no drag
        /// is in progress.
        /// </summary>
        private double start_drag_x_pos = -1;
        private double start_drag_y_pos = -1;
        /// <summary>
        /// Becomes true on the first move with the button down; button-up uses it to re-detect the
        /// page only after a real drag, not after a plain click.
        /// </summary>
        private bool isDraging;
        private bool isReaderListLeftMouseDown;
        /// <summary>
        /// ScrollViewer inside the list box, found lazily by FindVisualChild on resize, drag or
        /// page detection; the zoom handlers read it directly.
        /// </summary>
        private ScrollViewer sv;
        /// <summary>
        /// Running total of Ctrl+wheel deltas in one direction; it restarts from the new delta when
        /// the direction flips and is reduced by delta_threshold each time a zoom step fires.
        /// </summary>
        private int delta_sum;
        /// <summary>
        /// Working copy of DELTA_THRESHOLD; Dispose sets it to -1 and Reset restores the constant.
        /// </summary>
        private int delta_threshold = DELTA_THRESHOLD;

        // externally given variables
        private string userToken;
        private string guid;
        private string dir_path;
        private string book_id_compacted;
        private string book_id_offset;
        private bool has_struct;
        /// <summary>
        /// Address opened in the embedded browser by viewMedia.
        /// </summary>
        private string mediaURL;
        /// <summary>
        /// Packs of pack_size pages, rounded up, computed in the constructor and ReInit; e.g. 250
        /// pages in packs of 20 give 12 full packs plus a remainder of 10, so 13.
        /// </summary>
        private int total_pack = -1;
        private int page_count = -1;
        private int pack_size = -1;
        private int starting_page = -1; // the current page we start the book

        // variables for sensing scroll time
        private int scroll_threshold = 400;
        /// <summary>
        /// Sum of absolute wheel deltas since the page box was last refreshed by plain scrolling;
        /// once it exceeds scroll_threshold the box is recomputed and the counter restarts at zero.
        /// </summary>
        private int scroll_counter;
        /// <summary>
        /// One 500 ms timer serves both plain wheel scrolling and Ctrl+wheel zoom; isTimerStarted
        /// says whether it runs, and isBeingScrolled is set by every wheel event and cleared by
        /// each tick, so a tick that finds it already clear marks the end of the gesture.
        /// </summary>
        private DispatcherTimer timer;
        private bool isBeingScrolled;
        private bool isTimerStarted;

        /// <summary>
        /// Passed to the adapter and also decides whether the inverted-reading notice is shown.
        /// </summary>
        private bool isInvertReading;

        /// <summary>
        /// Only handed to the adapter when it is created.
        /// </summary>
        private bool start_with_two_page;
        /// <summary>
        /// Kept so that Dispose and Reset can detach the same delegate from PreviewKeyUp; ReInit
        /// creates and attaches a new one.
        /// </summary>
        private KeyEventHandler hookKeyEvent;

        /// <summary>
        /// Set while a Ctrl+wheel zoom is pending; cleared either by the next mouse move after both
        /// Ctrl keys are up, which calls onZoomSliderMouseRelease, or by a quiet timer tick, which
        /// reloads the current page.
        /// </summary>
        private bool isZoomByMouseWheel;

        private bool syncLastRead = true;

        /// <summary>
        /// Vertical offset as a percentage of the extent, captured on slider mouse down; -1 means
        /// nothing is captured, and slider release resets it to -1.
        /// </summary>
        private double scroll_y_offset_percent = -1;

        /// <summary>
        /// After the user dismisses the notice, window activation stops showing it again; ReInit
        /// clears it for the next book.
        /// </summary>
        private bool invertReadingTooltipsConfirmed;
        /// <summary>
        /// Database path used by Release for the last-read save and by the two exit buttons for the
        /// mode flags.
        /// </summary>
        private string db_file_path;

        // qualitify the zoom progress progressively fast ~ debounce mechanism
        private int zoomSliderThreshold = 10;
        /// <summary>
        /// Initial rendering mode handed to the adapter; the mode buttons change the adapter
        /// directly, and Release reads the current mode back from MuPdfPageAdapter.getColorMode.
        /// </summary>
        private Global.RENDERING_MODE color_mode;

        /// <summary>
        /// Created on the first zoom button press or +/- key; each zoom sets beingPressed and each
        /// 500 ms tick clears it, so the first tick that finds it already false stops the timer,
        /// clears isZoomInOutTimerAlive and reloads the current page.
        /// </summary>
        private DispatcherTimer zoomInOutBtnTimer;
        private bool isZoomInOutTimerAlive;
        private bool beingPressed;

        /// <summary>
        /// Process name given to AlertBadProcScreen; while it is non-null, activation and
        /// deactivation leave the alert screen as it is and the kill button acts on it, and
        /// DismissAlertBadProcScreen clears it.
        /// </summary>
        private string badProcToBeKilled;
        public bool isHandlingBadProc;

        // zoom slider drag count-down work around
        private int zoomSliderCounter = -1;

        // main constructor fo ReaderView (visual component)
        public ReaderView(string guid, string dir_path,
           string bookid, string bookid_offset, string page_count,
           string pack_size, string current_page, bool invert_read, string db_file_path, bool start_with_two_page,
           Global.RENDERING_MODE color_mode, string userToken, bool syncLastRead, bool has_struct, string mediaURL)
        {
            // The named XAML elements used below only exist after InitializeComponent, so it has
            // to run first.
            InitializeComponent();
            // Bindings under rootParent get a Constants instance as their source.
            this.rootParent.DataContext = new Constants();

            Global.Log("reader view constructor");
            // The static list box is set before the adapter exists so the static helpers have a
            // target as soon as the window is built.
            ReaderView.sReaderListBox = readerListBox;
            // Closing the window calls MainActivity.Terminate through onWindowClosed; Dispose
            // detaches this handler, so Release's Close does not go through it.
            Closed += this.onWindowClosed;

            // instance vavriable init
            this.guid = guid;
            this.dir_path = dir_path;
            this.book_id_compacted = bookid;
            this.book_id_offset = bookid_offset;
            // Convert.ToInt32 throws FormatException on non-numeric text and the constructor has
            // no catch, so bad strings fail window creation; a null string becomes 0, and
            // pack_size must be non-zero for the total_pack division below.
            this.page_count = Convert.ToInt32(page_count);
            this.pack_size = Convert.ToInt32(pack_size);
            this.starting_page = Convert.ToInt32(current_page);
            this.isInvertReading = invert_read;
            this.db_file_path = db_file_path;
            this.start_with_two_page = start_with_two_page;
            this.color_mode = color_mode;
            this.userToken = userToken;
            this.syncLastRead = syncLastRead;
            this.has_struct = has_struct;
            this.mediaURL = mediaURL;

            // total packs of pages
            this.total_pack = (this.page_count / this.pack_size) + ((this.page_count % this.pack_size) > 0 ? 1 : 0);

            // Shortcuts hang on PreviewKeyUp, so each fires once when the key is released rather
            // than repeating while it is held.
            this.hookKeyEvent = new KeyEventHandler(this.OnApplicationKeyDownListener);
            this.PreviewKeyUp += this.hookKeyEvent;

            // The notice stays until the user confirms it in onInvertReadingTooltipConfirmed.
            if (this.isInvertReading)
            {
                this.invertReadingTooltip.Visibility = Visibility.Visible;
            }
            else
            {
                this.invertReadingTooltip.Visibility = Visibility.Hidden;
            }
            // The browser starts hidden; the media button appears only for books with has_struct
            // set, and viewMedia toggles the browser.
            this.webMediaViewer.Visibility = Visibility.Hidden;
            if (this.has_struct)
            {
                this.viewMediaBtn.Visibility = Visibility.Visible;
            }
            else
            {
                this.viewMediaBtn.Visibility = Visibility.Hidden;
            }
            this.closeMedia.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Runs on every list-box resize, including the first layout pass. With no adapter yet it
        /// builds one from the stored book parameters and the list-box size minus the fit gaps,
        /// binds its page list, scrolls to the starting page and shows the page number and total.
        /// Later calls rescale the zoom so it follows the height change, pass the new size to the
        /// adapter and re-sync the zoom display.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void onListBoxSizeChange(object sender, SizeChangedEventArgs e)
        {
            // update sreaderListBox
            ReaderView.sReaderListBox = this.readerListBox;

            try
            {
                Global.Log("list box size change");
                // init
                if (adapter == null)
                {
                    Global.Log("create new adapter");
                    // init Adatper with starting_page parameter
                    this.adapter = new MuPdfPageAdapter(this,
                        this.guid, this.dir_path,
                        this.book_id_compacted, this.book_id_offset,
                        this.page_count, this.total_pack, this.pack_size,
                        this.starting_page,
                        this.isInvertReading,
                        (int)this.readerListBox.ActualWidth - Constants.FIT_WIDTH_GAP, (int)this.readerListBox.ActualHeight - Constants.FIT_HEIGHT_GAP,
                        this.start_with_two_page, this.color_mode);

                    // staticScrollToCurrentPage reads the current page model through this static
                    // copy.
                    ReaderView.sAdapter = this.adapter;

                    // remember the reader height to rescale the zoom when the window changes its size
                    this.last_reader_height = (int)this.readerListBox.ActualHeight;

                    // After binding, scrollToCurrentPage and updatePageNo bring the view and the
                    // page box in line with starting_page.
                    this.pageList = this.adapter.getSinglePageList();
                    this.readerListBox.ItemsSource = this.pageList;
                    // sync with page_no textbox when software request to open
                    this.scrollToCurrentPage();

                    this.updatePageNo();

                    this.totalPageLabel.Content = "/" + this.page_count;
                }
                else
                {
                    // update adapter.PackWidth != this.readerListBox.ActualWidth
                    int zoom_level = (int)(Math.Round(((float)adapter.getZoomPercentLevel() * (float)this.last_reader_height) / (100 * (int)this.readerListBox.ActualHeight) * 100));
                    // The zoom above is scaled by old height over new height, e.g. 100% with the
                    // height going from 700 to 1000 gives 100*700/(100*1000)*100, which rounds to
                    // 70; the old height has to be read before this line overwrites it.
                    this.last_reader_height = (int)this.readerListBox.ActualHeight;
                    // Order matters: the adapter gets the new size first, then the rescaled zoom,
                    // and only then are the percentage box and slider updated from the adapter.
                    this.adapter.updateReaderSize((int)this.readerListBox.ActualWidth, (int)this.readerListBox.ActualHeight);
                    this.adapter.setZoomPercentLevel(zoom_level);
                    this.updateZoomLevelVisualInfo();
                }

                // The ScrollViewer only appears once the list box's template is applied, so the
                // lookup is retried on each resize until it succeeds.
                if (this.sv == null)
                {
                    this.sv = FindVisualChild<ScrollViewer>(this.readerListBox);
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // go to shelf button
        [HandleProcessCorruptedStateExceptions]
        private void goToShelf(Object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Stores switching status false before leaving, whereas changeToNormalMode stores
                // true, so the two exits leave different values in the database.
                Global.dbUpdateModeSwitchingStatus(db_file_path, false);

                this.Close();
                MainActivity.Terminate();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // go next page button
        [HandleProcessCorruptedStateExceptions]
        private void goNextPage(Object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The adapter moves its current page; updatePageNo then copies the adapter's page
                // number into the box.
                this.adapter.goNextPage();

                this.updatePageNo();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // go previous page button
        [HandleProcessCorruptedStateExceptions]
        private void goPrevPage(Object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.adapter.goPrevPage();

                this.updatePageNo();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // go to next if fitting
        [HandleProcessCorruptedStateExceptions]
        private void goNext(Object sender, MouseButtonEventArgs e)
        {
            try
            {
                // At 100% or less, Down turns a whole page; when zoomed in it scrolls by
                // GO_NEXT_PREV_PERCENT_CHANGE percent of the list-box height instead and then
                // re-derives the page from that offset.
                if (this.adapter.getZoomPercentLevel() <= 100)
                    this.goNextPage(sender, e);

                else
                {
                    double ypos = this.getVerticalScrollPosition();
                    double scroll_y_percent_threshold = this.readerListBox.ActualHeight * Constants.GO_NEXT_PREV_PERCENT_CHANGE / 100;
                    ypos += scroll_y_percent_threshold;
                    // The page check below gets the target offset computed here rather than
                    // reading VerticalOffset again, so the page is judged from where the view is
                    // being sent.
                    this.scrollToPosY(ypos);

                    // detect and update pagination
                    this.detectAndUpdatePagination(ypos);
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // go to prev if fitting
        [HandleProcessCorruptedStateExceptions]
        private void goPrev(Object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Up mirrors Down: a whole page back at 100% or less, otherwise a partial scroll
                // upward.
                if (this.adapter.getZoomPercentLevel() <= 100)
                    this.goPrevPage(sender, e);

                else
                {
                    double ypos = this.getVerticalScrollPosition();
                    double scroll_y_percent_threshold = this.readerListBox.ActualHeight * Constants.GO_NEXT_PREV_PERCENT_CHANGE / 100;
                    ypos -= scroll_y_percent_threshold;
                    // A target above the top is replaced by 0 for the scroll itself.
                    if (ypos > 0)
                    {
                        this.scrollToPosY(ypos);
                    }
                    else
                    {
                        this.scrollToPosY(0);
                    }

                    // detect and update pagination
                    this.detectAndUpdatePagination(ypos);
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        /// <summary>
        /// Toggles the embedded browser: when it is visible, hides it and its close button and
        /// navigates to about:blank so the media page is unloaded; otherwise shows both and
        /// navigates to mediaURL. new Uri throws on a null or malformed mediaURL.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void viewMedia(Object sender, EventArgs e)
        {
            if (this.webMediaViewer.Visibility == Visibility.Visible)
            {
                this.webMediaViewer.Visibility = Visibility.Hidden;
                this.webMediaViewer.Navigate(new Uri("about:blank"));
                this.closeMedia.Visibility = Visibility.Hidden;
                return;
            }

            this.closeMedia.Visibility = Visibility.Visible;
            this.webMediaViewer.Visibility = Visibility.Visible;
            this.webMediaViewer.Navigate(new Uri(mediaURL));
        }

        // scrolling algorithm
        // scroll to PdfPackPage 
        public void scrollToPage(ALRINIAPdfPageModel page)
        {
            // Scrolls the list until the container of this page model is in view.
            Global.LogMI("scroll to page: " + page.getPageNo() + "\n\n");

            this.readerListBox.ScrollIntoView(page);
        }

        private void scrollToCurrentPage()
        {
            // A null current page model is skipped without scrolling.
            ALRINIAPdfPageModel page = this.adapter.getCurrentPageModel();
            if (page != null)
                this.scrollToPage(page);
        }

        private void scrollToPosY(double posY)
        {
            // Each call searches the visual tree again with FindScrollViewer instead of using the
            // cached sv; when none is found it only logs.
            var scrollViewer = FindScrollViewer(this.readerListBox);
            if (scrollViewer == null)
            {
                Global.Log("cannot find scroll view > > cannot scroll to specify y position");
                return;
            }

            scrollViewer.ScrollToVerticalOffset(posY);
        }

        private void scrollToPosX(double posX)
        {
            var scrollViewer = FindScrollViewer(this.readerListBox);
            if (scrollViewer == null)
            {
                Global.Log("cannot find scroll view > > cannot scroll to specify x position");
                return;
            }

            scrollViewer.ScrollToHorizontalOffset(posX);
        }

        private double getVerticalScrollPosition()
        {
            // Returns -1 when no ScrollViewer is in the tree yet, otherwise the current vertical
            // offset.
            ScrollViewer scrollViewer = FindScrollViewer(this.readerListBox);
            if (scrollViewer == null)
            {
                Global.Log("cannot find scroll view > > cannot get position");
                return -1;
            }

            return scrollViewer.VerticalOffset;
        }

        /// <summary>
        /// Depth-first walk over visual children: each child is tested before its own subtree, so
        /// the first ScrollViewer in visit order wins, which for a list box is the template's
        /// viewer rather than one inside an item, since the items lie beneath it. Returns null when
        /// there is none, and also after showing the error window if the walk throws.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private static ScrollViewer FindScrollViewer(DependencyObject parent)
        {
            try
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(parent);

                for (int i = 0; i < childrenCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);

                    if (child is ScrollViewer)
                    {
                        return (ScrollViewer)child;
                    }

                    var scrollViewer = FindScrollViewer(child);
                    if (scrollViewer != null)
                    {
                        return scrollViewer;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
                return null;
            }
        }

        // update page no display to specified value
        private void OnPageNoTxtChanged(object sender, TextChangedEventArgs e)
        {
            // Any change sets the flag, including programmatic writes such as updatePageNo and
            // onListItemSelected.
            Global.Log("onPageNoTxtChg");
            this.isPageNoTxtWasChanged = true;
        }

        /// <summary>
        /// Key handler for the page box: digits pass through to the text box, Return jumps to the
        /// typed page, Delete and Back clear the box, arrow keys go to the window's base preview
        /// handling, and any other key is forwarded to the shortcut listener so reader shortcuts
        /// keep working while the box has focus.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void OnPageNoTxtKeyDownHandler(object sender, KeyEventArgs e)
        {
            try
            {
                Global.Log("onPageNoKeyDown");

                // If the text has not changed since the flag was last reset, the first key press
                // empties the box so a new number starts fresh.
                if (!this.isPageNoTxtWasChanged)
                {
                    this.pageNoTxt.Text = "";
                }

                // Abort the event if user input is not a number.
                // re-implement behaviour of off pageNoTxt.KeyDown                 
                if (e.Key == Key.Return)
                {
                    // Double.TryParse only screens the text; Convert.ToInt32 then needs an
                    // integer, so input like 3.5 raises FormatException into the outer catch,
                    // while values beyond Int32 raise the OverflowException handled here.
                    double page_no;

                    // jump to page
                    if (this.isPageNoTxtWasChanged && Double.TryParse(this.pageNoTxt.Text, out page_no))
                    {
                        try
                        {
                            this.adapter.jumpToPage(Convert.ToInt32(this.pageNoTxt.Text));

                        }
                        catch (System.OverflowException overflow)
                        {
                            Global.Log(overflow.ToString());
                            Global.showExceptionDetailsWindow(overflow);
                        }

                    }

                    // update page_no            
                    this.updatePageNo();
                    // Reset after updatePageNo, because its text write has just set the flag again
                    // through TextChanged; this makes the next key start from an empty box.
                    this.isPageNoTxtWasChanged = false;

                    // scroll to target page
                    ReaderView.staticScrollToCurrentPage();
                }
                else if (((e.Key >= Key.D0 && e.Key <= Key.D9)
                    || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)))
                {
                    // Digits are left unhandled so the text box inserts them.
                    Global.Log("append number");
                    // let it be :)
                }
                else if (e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.Down || e.Key == Key.Up)
                {
                    Global.Log("key left-right");
                    // Arrow keys are passed to the window's OnPreviewKeyDown and are not marked
                    // handled here.
                    base.OnPreviewKeyDown(e);

                }
                else if (e.Key == Key.Delete || e.Key == Key.Back)
                {
                    // The flag is cleared after the text, because clearing the text itself raises
                    // TextChanged and sets it.
                    this.pageNoTxt.Text = "";
                    this.isPageNoTxtWasChanged = false;
                }
                else if (!(e.Key >= Key.D0 && e.Key <= Key.D9))
                {
                    // e.g. E,F, other keys...
                    if (!(e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
                    {
                        // Letters and other keys go to the shortcut listener, which marks the
                        // event handled.
                        Global.Log("other key: " + e.Key);
                        this.OnApplicationKeyDownListener(sender, e);
                    }
                }

            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // button fitWidth
        [HandleProcessCorruptedStateExceptions]
        private void fitWidth(Object sender, EventArgs e)
        {
            // Order: push the current list-box size to the adapter, fit to the width minus
            // FIT_WIDTH_GAP, scroll back to the current page, then show the new zoom level.
            try
            {
                // update readerWidth
                this.adapter.updateReaderSize((int)this.readerListBox.ActualWidth, (int)this.readerListBox.ActualHeight);

                this.adapter.fitWidth((int)this.readerListBox.ActualWidth - Constants.FIT_WIDTH_GAP);

                // sync with page_no textbox when software request to open
                this.scrollToCurrentPage();

                this.updateZoomLevelVisualInfo();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // button fitHeight
        [HandleProcessCorruptedStateExceptions]
        private void fitHeight(Object sender, EventArgs e)
        {
            // Same order as fitWidth, fitting to the list-box height minus FIT_HEIGHT_GAP.
            try
            {
                // update readerHeight         
                this.adapter.updateReaderSize((int)this.readerListBox.ActualWidth, (int)this.readerListBox.ActualHeight);

                this.adapter.fitHeight((int)this.readerListBox.ActualHeight - Constants.FIT_HEIGHT_GAP);

                // sync with page_no textbox when software request to open
                this.scrollToCurrentPage();

                this.updateZoomLevelVisualInfo();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        private void onListItemSelected(object sender, RoutedEventArgs e)
        {
            // Selection only rewrites the page box when the selected model's page differs from the
            // adapter's current page; the adapter is not moved here, so the box can show another
            // page until Return or scrolling re-syncs it.
            if (this.readerListBox.SelectedIndex >= 0 && this.adapter.getCurrentPageNo() != this.pageList[this.readerListBox.SelectedIndex].getPageNo())
            {
                // update page no
                this.pageNoTxt.Text = "" + this.pageList[this.readerListBox.SelectedIndex].getPageNo();
            }

        }

        // update page no
        private void updatePageNo()
        {
            // Writing Text raises TextChanged, which sets isPageNoTxtWasChanged.
            if (pageNoTxt != null)
            {
                this.pageNoTxt.Text = "" + this.adapter.getCurrentPageNo();
            }
        }

        /// <summary>
        /// Maps the 1-based page number onto the 0-based list index, e.g. page 5 selects index 4,
        /// which matches only when each item holds one page.
        /// </summary>
        private void setSelectionOnCurrentPage()
        {
            if (this.readerListBox != null)
                this.readerListBox.SelectedIndex = this.adapter.getCurrentPageNo() - 1;
        }

        /// <summary>
        /// Items.Refresh regenerates the list's view from the bound collection, so the items
        /// re-read page models the adapter has changed; errors go to the error window.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void refresh()
        {
            try
            {
                this.readerListBox.Items.Refresh();
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        /// <summary>
        /// After the layout switch, the page number, zoom display and scroll position are all
        /// re-synced from the adapter, since item indexes map to pages differently in two-page mode
        /// (see detectAndUpdatePagination).
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void changeToTwoPageMode(Object sender, EventArgs e)
        {
            try
            {
                this.adapter.changeToTwoPageMode();
                this.updatePageNo();
                this.updateZoomLevelVisualInfo();
                this.scrollToCurrentPage();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void changeToSinglePageMode(Object sender, EventArgs e)
        {
            try
            {
                this.adapter.changeToSinglePageMode();
                this.updatePageNo();
                this.updateZoomLevelVisualInfo();
                this.scrollToCurrentPage();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        /// <summary>
        /// Used by the zoom-in button and the + keys. Each call starts the 500 ms settle timer if
        /// it is idle and sets beingPressed, so the high-quality reload waits until presses stop.
        /// The vertical position is kept as a percentage of the extent: offset 3000 of extent 12000
        /// is 25%, and with an extent of 15000 after zooming the view scrolls to 3750.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void zoomIn(Object sender, EventArgs e)
        {
            if (zoomInOutBtnTimer == null)
            {
                zoomInOutBtnTimer = new DispatcherTimer();
                zoomInOutBtnTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                zoomInOutBtnTimer.Tick += OnZoomInOutButtonStopPressingTimerTickHandler;
            }

            if (!this.isZoomInOutTimerAlive)
            {
                this.isZoomInOutTimerAlive = true;
                this.zoomInOutBtnTimer.Start();
            }

            this.beingPressed = true;

            try
            {
                double posY = (100 * sv.ContentVerticalOffset) / sv.ExtentHeight;

                this.adapter.zoomIn(-1);
                this.updateZoomLevelVisualInfo();

                this.scrollToPosY((posY * sv.ExtentHeight) / 100);
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        /// <summary>
        /// Mirror of zoomIn for the zoom-out button and the - keys; below 100% the content is also
        /// centered horizontally through the static helper.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void zoomOut(Object sender, EventArgs e)
        {
            if (zoomInOutBtnTimer == null)
            {
                zoomInOutBtnTimer = new DispatcherTimer();
                zoomInOutBtnTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                zoomInOutBtnTimer.Tick += OnZoomInOutButtonStopPressingTimerTickHandler;
            }

            if (!this.isZoomInOutTimerAlive)
            {
                this.isZoomInOutTimerAlive = true;
                this.zoomInOutBtnTimer.Start();
            }

            this.beingPressed = true;

            try
            {
                double posY = (100 * sv.ContentVerticalOffset) / sv.ExtentHeight;

                this.adapter.zoomOut(-1);
                this.updateZoomLevelVisualInfo();

                this.scrollToPosY((posY * sv.ExtentHeight) / 100);

                if (adapter.getZoomPercentLevel() < 100)
                {
                    // centerlized strategy
                    ReaderView.scrollToCenterHorizontal();
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // on Zoom in out button timeout handler
        private void OnZoomInOutButtonStopPressingTimerTickHandler(Object sender, EventArgs e)
        {
            // Two-tick settle: a tick that finds beingPressed set only clears it, and the next
            // tick without a press in between stops the timer and reloads the current page through
            // goToPage with true, so the reload comes 500 to 1000 ms after the last press.
            try
            {
                if (this.isZoomInOutTimerAlive)
                {
                    if (this.beingPressed)
                    {
                        this.beingPressed = false;
                    }
                    else
                    {
                        // final gesture
                        this.isZoomInOutTimerAlive = false;
                        this.zoomInOutBtnTimer.Stop();

                        // reload pages with high quality
                        if (this.adapter != null)
                            this.adapter.goToPage(this.adapter.getCurrentPageNo(), true);
                    }
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }
        /// <summary>
        /// Setting zoomSlider.Value raises onZoomLevelSliderChanged, which counts the change toward
        /// its threshold; when such a sync lands on the threshold the slider already equals the
        /// adapter's level, so no zoom is applied again.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void updateZoomLevelVisualInfo()
        {
            try
            {
                // update zoom percent text all
                zoomPercentTxt.Text = "" + this.adapter.getZoomPercentLevel();
                // update zoom value <=> to globally sync the data
                this.zoomSlider.Value = this.adapter.getZoomPercentLevel();
                Global.LogMI("set zoom slider value: " + adapter.getZoomPercentLevel());
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        /// <summary>
        /// Captures the scroll position as a percentage only when none is held, e.g. offset 500 of
        /// extent 2000 stores 25; onZoomSliderMouseRelease resets it to -1.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void onZoomSliderMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (this.scroll_y_offset_percent < 0)
                {
                    this.scroll_y_offset_percent = this.sv.VerticalOffset / this.sv.ExtentHeight * 100;
                    Global.LogMI("set y_offset_percent: " + this.scroll_y_offset_percent);
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // on zoom slider changed
        [HandleProcessCorruptedStateExceptions]
        private void onZoomLevelSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Debounces slider changes: the first event only arms the counter at
            // zoomSliderThreshold, and each later one decrements it, so with a threshold of 10 the
            // 11th event applies a zoom and then every 10th after it. The applied zoom uses the
            // slider value at that moment, e.g. slider 140 against level 100 calls zoomIn(40).
            // Nothing happens while the adapter is null.
            try
            {
                if (this.adapter != null)
                {
                    if (this.zoomSliderCounter == -1)
                    {
                        // first init zoom slider counter
                        this.zoomSliderCounter = this.zoomSliderThreshold;
                    }

                    // window of reading data
                    else this.zoomSliderCounter -= 1;

                    // completed counter => stop oscillating => read the last input value
                    if (this.zoomSliderCounter == 0) // self counter
                    {
                        // reset counter
                        this.zoomSliderCounter = this.zoomSliderThreshold;
                        // Equal integer values, as after updateZoomLevelVisualInfo synced the
                        // slider, apply nothing.
                        if (((int)zoomSlider.Value) == this.adapter.getZoomPercentLevel())
                        {
                            return; // outo increment cause entropy drift				
                        }

                        int ori = adapter.getZoomPercentLevel();
                        int delta = (int)(zoomSlider.Value - ori);

                        if (delta == 0) return; // out of control event responder

                        // Percentage of the extent before zooming, restored after it so the same
                        // part of the document stays in view.
                        double posY = (100 * sv.ContentVerticalOffset) / sv.ExtentHeight;

                        if (delta > 0)
                        {
                            this.adapter.zoomIn(delta);
                        }
                        else
                        {
                            this.adapter.zoomOut(-delta);
                        }
                        this.updateZoomLevelVisualInfo();

                        this.scrollToPosY((posY * sv.ExtentHeight) / 100);
                    }
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        /// <summary>
        /// Applies the final slider value on release regardless of the debounce counter, restores
        /// the scroll percentage and reloads the current page at high quality.
        /// OnReaderListMouseMove also calls it with null arguments to commit a Ctrl+wheel zoom;
        /// neither argument is read. It returns early, before the reload, when the integer slider
        /// value already equals the adapter's level, after resetting scroll_y_offset_percent.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void onZoomSliderMouseRelease(object sender, MouseButtonEventArgs e)
        {
            try
            {
                this.scroll_y_offset_percent = -1;
                int ori = adapter.getZoomPercentLevel();
                int delta = (int)(zoomSlider.Value - ori);

                if (delta == 0) return; // out of control event responder

                double posY = (100 * sv.ContentVerticalOffset) / sv.ExtentHeight;

                if (delta > 0)
                {
                    this.adapter.zoomIn(delta);
                }
                else
                {
                    this.adapter.zoomOut(-delta);
                }

                this.updateZoomLevelVisualInfo();

                this.scrollToPosY((posY * sv.ExtentHeight) / 100);

                // reload pages with high quality
                if (this.adapter != null)
                    this.adapter.goToPage(this.adapter.getCurrentPageNo(), true);
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // update zoom percent text only, without calling the zoom in/out api
        private void setPreviewZoomLevelText(int zoom_level)
        {
            // Writing the text raises OnZoomLevelTxtChanged, which sets isZoomLevelTextWasChanged.
            if (this.zoomPercentTxt != null)
            {
                this.zoomPercentTxt.Text = "" + zoom_level;
            }
        }

        private void OnZoomLevelTxtChanged(object sender, TextChangedEventArgs e)
        {
            this.isZoomLevelTextWasChanged = true;
            Global.Log("zoom text change");
        }

        /// <summary>
        /// Same scheme as the page box: Return applies the typed percentage as a difference from
        /// the adapter's level through zoomIn or zoomOut, Delete and Back clear the box, digits
        /// pass through, and other keys go to the shortcut listener.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void OnZoomLevelTxtKeyDownHandler(object sender, KeyEventArgs e)
        {
            try
            {
                Global.Log("zoom key down: " + (e.Key == Key.Return) + ", " + this.isZoomLevelTextWasChanged);

                // First key after a reset empties the box so the new value replaces the shown one.
                if (!this.isZoomLevelTextWasChanged)
                {
                    this.zoomPercentTxt.Text = "";
                }

                // Abort the event if user input is not a number.
                // re-implement behaviour of off zoomPercentTxt.KeyDown  
                if (e.Key == Key.Return)
                {
                    if (this.isZoomLevelTextWasChanged)
                    {
                        int ori = adapter.getZoomPercentLevel();
                        // E.g. typing 150 at level 120 gives delta 30 and zoomIn(30); an empty or
                        // non-integer box makes Convert.ToInt32 throw into the outer catch with
                        // the flag still set.
                        int delta = Convert.ToInt32(zoomPercentTxt.Text) - ori;

                        if (delta == 0)
                        {
                            // Cleared before the early return so the next key empties the box
                            // again.
                            this.isZoomLevelTextWasChanged = false;
                            return; // out of control event responder
                        }

                        if (delta > 0)
                        {
                            this.adapter.zoomIn(delta);
                        }
                        else
                        {
                            this.adapter.zoomOut(-delta);
                        }

                        // updateZoomLevelVisualInfo below then sets both the slider and the box to
                        // whatever level the adapter reports.
                        this.zoomSlider.Value = Convert.ToInt32(zoomPercentTxt.Text);

                        this.refresh();
                        this.updateZoomLevelVisualInfo();

                        // This path re-anchors on the current page rather than on the old scroll
                        // percentage used by the slider and buttons.
                        this.scrollToCurrentPage();

                        // Cleared last, after updateZoomLevelVisualInfo's text write has set it
                        // through TextChanged.
                        this.isZoomLevelTextWasChanged = false;
                    }
                }
                else if (e.Key == Key.Delete || e.Key == Key.Back)
                {
                    this.zoomPercentTxt.Text = "";
                    this.isZoomLevelTextWasChanged = false;
                }
                else if (!(e.Key >= Key.D0 && e.Key <= Key.D9))
                {
                    // e.g. E,F, other keys...
                    if (!(e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
                    {
                        Global.Log("other key: " + e.Key);
                        this.OnApplicationKeyDownListener(sender, e);
                    }
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // external helper functions
        [HandleProcessCorruptedStateExceptions]
        public static childItem FindVisualChild<childItem>(DependencyObject obj) where childItem : DependencyObject
        {
            // Generic depth-first search for the first descendant of type childItem, testing each
            // child before descending into it; returns null when there is none, and also after
            // showing the error window if the walk throws.
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                    if (child != null && child is childItem)
                        return (childItem)child;
                    else
                    {
                        childItem childOfChild = FindVisualChild<childItem>(child);
                        if (childOfChild != null)
                            return childOfChild;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
                return null;
            }
        }


        // mouse down => drag => instant preview the page
        [HandleProcessCorruptedStateExceptions]
        private void OnReaderListMouseMove(object sender, MouseEventArgs e)
        {
            // While the left button is held over the list, each move scrolls by the pointer delta
            // since the previous move, so the content follows the pointer: moving down 30 units
            // lowers VerticalOffset by 30. Horizontal panning only happens when the current page
            // is wider than the list box; otherwise the view is centered. When not dragging, a
            // pending Ctrl+wheel zoom is committed on the first move after both Ctrl keys are up.
            try
            {
                if (this.isReaderListLeftMouseDown)
                {
                    if (this.sv == null)
                        this.sv = FindVisualChild<ScrollViewer>(this.readerListBox);

                    // Marks the gesture as a drag so button-up re-detects the page.
                    this.isDraging = true;
                    double delta_x = e.GetPosition(this.readerListBox).X - this.start_drag_x_pos;
                    double delta_y = e.GetPosition(this.readerListBox).Y - this.start_drag_y_pos;

                    // The reference point moves to the current position on each move, which makes
                    // every delta incremental.
                    this.start_drag_x_pos = e.GetPosition(this.readerListBox).X;
                    this.start_drag_y_pos = e.GetPosition(this.readerListBox).Y;

                    // isReaderListLeftMouseDown is only cleared by a button-up over the list, so
                    // the live button state is checked before scrolling.
                    if (e.LeftButton == MouseButtonState.Pressed) //left btn == pressed
                    {
                        if (this.adapter.getCurrentPageModel().PageWidth > this.readerListBox.ActualWidth)
                        {
                            this.sv.ScrollToHorizontalOffset(this.sv.HorizontalOffset - delta_x);
                        }
                        else
                        {
                            this.sv.ScrollToHorizontalOffset((this.sv.ScrollableWidth) / 2);
                        }

                        this.sv.ScrollToVerticalOffset(this.sv.VerticalOffset - delta_y);
                    }
                }
                else if (this.isZoomByMouseWheel && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // apply the zoom collected by ctrl+mouse wheel
                    Global.Log("do real zoom");
                    this.isZoomByMouseWheel = false;
                    this.onZoomSliderMouseRelease(null, null);
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void OnReaderListLeftMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records the press point as the first drag reference; nothing scrolls until the
            // pointer moves.
            try
            {
                this.isReaderListLeftMouseDown = true;
                Global.Log("mouse down");
                this.start_drag_x_pos = e.GetPosition(this.readerListBox).X;
                this.start_drag_y_pos = e.GetPosition(this.readerListBox).Y;
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void OnReaderListLeftMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A click without movement leaves isDraging false, so only a real drag clears the
                // reference point to -1 and re-derives the page from the scroll offset.
                this.isReaderListLeftMouseDown = false;
                if (this.isDraging) // detect dragging on computer
                {
                    this.isDraging = false;
                    this.start_drag_x_pos = -1;
                    this.start_drag_y_pos = -1;

                    // update
                    this.detectAndUpdatePagination(sender, e);
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void OnReaderListMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Handles both wheel zoom and wheel scroll. With either Ctrl key held, the event is
            // marked handled so the list does not scroll, and deltas accumulate per direction;
            // each time the sum passes delta_threshold, one zoom step of 25 is applied while
            // keeping the vertical percentage and centering horizontally. Without Ctrl the list
            // scrolls normally and the page box is refreshed after enough wheel travel. Both cases
            // start the shared timer so the end of the gesture can be detected.
            try
            {
                if (this.timer == null)
                {
                    this.timer = new DispatcherTimer();
                    this.timer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                    this.timer.Tick += OnMouseScrollStopMovingTimerTickHandler;
                }

                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    e.Handled = true;
                    this.isZoomByMouseWheel = true;

                    if (!this.isTimerStarted)
                    {
                        this.isTimerStarted = true;
                        this.timer.Start();
                    }
                    this.isBeingScrolled = true;

                    // With the common 120 per notch: +120 then +120 sums to 240, which exceeds
                    // 200, zooms in once and leaves 40; a following -120 drops the 40 and restarts
                    // the sum at -120.
                    if (this.delta_sum == 0)
                    {

                        this.delta_sum = e.Delta;

                    }
                    else if (delta_sum > 0 && e.Delta > 0 || delta_sum < 0 && e.Delta < 0)
                    {

                        this.delta_sum += e.Delta;

                    }
                    else if (delta_sum > 0 && e.Delta < 0 || delta_sum < 0 && e.Delta > 0)
                    {

                        this.delta_sum = e.Delta;

                    }

                    if (this.delta_sum > this.delta_threshold || this.delta_sum < -this.delta_threshold)
                    {
                        if (this.delta_sum > 0)
                        {

                            this.delta_sum -= this.delta_threshold;

                            double posY = (100 * sv.ContentVerticalOffset) / sv.ExtentHeight;

                            adapter.zoomIn(25);
                            this.updateZoomLevelVisualInfo();
                            this.scrollToPosY((posY * sv.ExtentHeight) / 100);

                            // Centering after each step keeps the horizontal view in the middle of
                            // the resized content.
                            ReaderView.scrollToCenterHorizontal();

                        }
                        else
                        {
                            // Subtracting the negative threshold moves a negative sum toward zero,
                            // e.g. -240 becomes -40.
                            this.delta_sum -= (-this.delta_threshold);
                            double posY = (100 * sv.ContentVerticalOffset) / sv.ExtentHeight;

                            adapter.zoomOut(25);
                            this.updateZoomLevelVisualInfo();
                            this.scrollToPosY((posY * sv.ExtentHeight) / 100);

                            ReaderView.scrollToCenterHorizontal();
                        }
                    }
                }
                else
                {

                    if (!this.isTimerStarted)
                    {
                        this.isTimerStarted = true;
                        this.timer.Start();
                    }
                    this.isBeingScrolled = true;

                    // Traced with 120 per notch from 0: the counter reaches 120, 240, 360 and 480,
                    // and the fifth notch finds 480 > 400, refreshes the page box and restarts at
                    // 0 without adding its own delta.
                    if (this.scroll_counter > this.scroll_threshold) // prevent direction detect error
                    {
                        this.scroll_counter = 0;
                        int page_no = this.determineCurrentPageIndexFromScrollOffset();

                        // In two-page mode the item index is not a page number, so item n is
                        // looked up at pageList[n - 1] and its model's page number is shown.
                        int real_page_no = MuPdfPageAdapter.isTwoPage ? this.pageList[page_no - 1].getPageNo() : page_no;
                        this.pageNoTxt.Text = String.Empty + real_page_no;
                    }
                    else
                    {
                        this.scroll_counter += Math.Abs(e.Delta);
                    }
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }


        [HandleProcessCorruptedStateExceptions]
        private void OnMouseScrollStopMovingTimerTickHandler(Object sender, EventArgs e)
        {

            // Three-way settle on each 500 ms tick: if a wheel event arrived since the last tick,
            // only clear isBeingScrolled; otherwise, if a Ctrl+wheel zoom is pending, clear it and
            // reload the current page at high quality while the timer keeps running; otherwise
            // stop the timer and re-derive the current page from the scroll offset. After a zoom
            // gesture, pagination therefore runs only on a further quiet tick.
            try
            {
                if (isTimerStarted)
                {
                    if (isBeingScrolled)
                    {
                        isBeingScrolled = false;
                    }
                    else if (this.isZoomByMouseWheel)
                    {
                        this.isZoomByMouseWheel = false;
                        // reload pages with high quality
                        if (this.adapter != null)
                            this.adapter.goToPage(this.adapter.getCurrentPageNo(), true);
                    }
                    else
                    {
                        this.isTimerStarted = false;
                        timer.Stop();

                        this.detectAndUpdatePagination(sender, e);
                    }
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void detectAndUpdatePagination(Object sender, EventArgs e)
        {
            // Compares the item index under the live scroll offset with the adapter's current item
            // and moves the adapter to match: a one-item step forward or back uses the background
            // variants, any larger gap jumps to the page read from that item. Two-page mode turns
            // the current page into an item index as page / 2 + 1, so page 1 is item 1, pages 2
            // and 3 are item 2, and pages 4 and 5 are item 3.
            try
            {
                Global.Log("detecting in progress !! peep peep - scroll");
                int pageIndex = this.determineCurrentPageIndexFromScrollOffset();
                int current_page_no = this.adapter.getCurrentPageNo();
                int current_page_index = current_page_no;

                if (MuPdfPageAdapter.isTwoPage)
                {
                    current_page_index = ((current_page_no / 2) + 1);
                }

                if (pageIndex != current_page_index)
                {
                    // update content to fit with discovered item id
                    if (pageIndex == current_page_index + 1 && current_page_index + 1 < readerListBox.Items.Count)
                    {
                        // The forward step also needs current_page_index + 1 below the item count;
                        // with 10 items, moving from item 9 to item 10 fails that test and is
                        // handled by the jump branch instead.
                        Global.Log("goNextPageInBg by scroll action");
                        this.adapter.goNextPageInBackground();

                        // update current textbox content
                        this.updatePageNo();
                        this.refresh();
                    }
                    else if (pageIndex == (current_page_index - 1) && ((current_page_index - 1) >= 0))
                    {
                        Global.Log("goPrevPageInBg by scroll action");
                        this.adapter.goPrevPageInBackground();

                        // update current textbox content
                        this.updatePageNo();
                        this.refresh();
                    }
                    else if (pageIndex != current_page_index)
                    {
                        // update current textbox content  
                        Global.Log("jump by scroll action: " + pageIndex);
                        // pageList is 0-based, hence pageIndex - 1; in single-page mode the item
                        // index already equals the page number.
                        int real_num = MuPdfPageAdapter.isTwoPage ? this.pageList[pageIndex - 1].getPageNo() : pageIndex;
                        // The box is written here because this branch ends with refresh rather
                        // than updatePageNo.
                        this.pageNoTxt.Text = "" + real_num;
                        this.adapter.jumpToPage(real_num);

                        this.refresh();
                    }
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void detectAndUpdatePagination(double scroll_offset)
        {
            // Same decision as the overload above, but the item index comes from the offset passed
            // in instead of the live VerticalOffset; goNext and goPrev pass the offset they have
            // just scrolled to.
            try
            {
                // determine page index by scroll
                int pageIndex = this.determineCurrentPageIndexFromScrollOffset(scroll_offset);
                int current_page_no = this.adapter.getCurrentPageNo();
                int current_page_index = current_page_no;

                if (MuPdfPageAdapter.isTwoPage)
                {
                    current_page_index = ((current_page_no / 2) + 1);
                }

                if (pageIndex != current_page_index)
                {
                    // update content to fit with discovered item id
                    if (pageIndex == current_page_index + 1 && current_page_index + 1 < readerListBox.Items.Count)
                    {
                        this.adapter.goNextPageInBackground();

                        // update current textbox content
                        this.updatePageNo();
                        this.refresh();
                    }
                    else if (pageIndex == (current_page_index - 1) && ((current_page_index - 1) >= 0))
                    {
                        this.adapter.goPrevPageInBackground();

                        // update current textbox content
                        this.updatePageNo();
                        this.refresh();
                    }
                    else if (pageIndex != current_page_index)
                    {
                        // update current textbox content  
                        int real_num = MuPdfPageAdapter.isTwoPage ? this.pageList[pageIndex - 1].getPageNo() : pageIndex;
                        Global.Log("jump case 3");
                        this.pageNoTxt.Text = "" + real_num;
                        this.adapter.jumpToPage(real_num);

                        this.refresh();
                    }
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private int determineCurrentPageIndexFromScrollOffset()
        {
            // Maps the offset's share of the extent onto the item count, 1-based, treating items
            // as equal in height: with 20 items, offset 3100 of extent 10000 gives (int)6.2 + 1 =
            // 7. Returns -1 when no ScrollViewer can be found or the calculation throws.
            try
            {
                if (this.sv == null)
                    this.sv = FindVisualChild<ScrollViewer>(this.readerListBox);

                if (this.sv != null)
                {
                    double scrollY = this.sv.VerticalOffset;

                    int totalPage = this.readerListBox.Items.Count;
                    int pageIndex = ((int)((totalPage * scrollY / sv.ExtentHeight))) + 1;

                    return pageIndex;
                }

                return -1;
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
                return -1;
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private int determineCurrentPageIndexFromScrollOffset(double y_offset)
        {
            // Same formula with the caller's offset, e.g. 5000 of extent 10000 with 20 items gives
            // item 11.
            try
            {
                if (this.sv == null)
                    this.sv = FindVisualChild<ScrollViewer>(this.readerListBox);

                if (this.sv != null)
                {
                    int totalPage = this.readerListBox.Items.Count;
                    int pageIndex = ((int)((totalPage * y_offset / this.sv.ExtentHeight))) + 1;

                    return pageIndex;
                }

                return -1;
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
                return -1;
            }
        }


        // button sepiaMode
        [HandleProcessCorruptedStateExceptions]
        private void changeToSepiaMode(Object sender, EventArgs e)
        {
            // The rendering mode is kept by the adapter; refresh makes the list re-read the page
            // models so the change shows.
            try
            {

                this.adapter.changeToMode(Global.RENDERING_MODE.SEPIA_MODE);
                this.refresh();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // button dayMode
        [HandleProcessCorruptedStateExceptions]
        private void changeToDayMode(Object sender, EventArgs e)
        {
            try
            {

                this.adapter.changeToMode(Global.RENDERING_MODE.DAY_MODE);
                this.refresh();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // change to nightMode
        [HandleProcessCorruptedStateExceptions]
        private void changeToNightMode(Object sender, EventArgs e)
        {
            try
            {
                this.adapter.changeToMode(Global.RENDERING_MODE.NIGHT_MODE);
                this.refresh();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // handler events from keyboard

        [HandleProcessCorruptedStateExceptions]
        private void OnApplicationKeyDownListener(Object sender, KeyEventArgs e)
        {
            // Shortcut table, reached from PreviewKeyUp and from both text boxes for non-digit
            // keys: Left/PageUp and Right/PageDown turn whole pages, Up/Down go through
            // goPrev/goNext, plus and minus zoom, and T, S, H, W, D, P and N pick layout, fit and
            // color mode. The handlers are called with null sender and arguments, which they do
            // not read.
            try
            {
                Global.Log("OnAppKeyDown");

                if (e.Key == Key.Left || e.Key == Key.Prior) // PageUp
                {
                    this.goPrevPage(null, null);
                }
                else if (e.Key == Key.Right || e.Key == Key.Next) // PageDown
                {
                    this.goNextPage(null, null);
                }
                else if (e.Key == Key.Up)
                {
                    this.goPrev(null, null);
                }
                else if (e.Key == Key.Down)
                {
                    this.goNext(null, null);
                }
                else if (e.Key == Key.OemPlus || e.Key == Key.Add)
                {
                    this.zoomIn(null, null);
                }
                else if (e.Key == Key.OemMinus || e.Key == Key.Subtract)
                {
                    // key '-'
                    this.zoomOut(null, null);
                }
                else if (e.Key == Key.T)
                {
                    this.changeToTwoPageMode(null, null);
                }
                else if (e.Key == Key.S)
                {
                    this.changeToSinglePageMode(null, null);
                }
                else if (e.Key == Key.H)
                {
                    this.fitHeight(null, null);
                }
                else if (e.Key == Key.W)
                {
                    this.fitWidth(null, null);
                }
                else if (e.Key == Key.D)
                {
                    this.changeToDayMode(null, null);
                }
                else if (e.Key == Key.P)
                {
                    this.changeToSepiaMode(null, null);
                }
                else if (e.Key == Key.N)
                {
                    this.changeToNightMode(null, null);
                }

                // Every key is marked handled, whether it matched a shortcut or not.
                e.Handled = true;

            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // button fullscreen advanced  :)
        [HandleProcessCorruptedStateExceptions]
        private void changeToFullScreen(Object sender, MouseButtonEventArgs e)
        {
            // Hides the navigation panel, shows the floating full-screen controls, removes the
            // list's margin and turns the active window into a borderless, maximized, topmost
            // window. The state goes to Normal before Maximized so that a window already maximized
            // is maximized again after its border is removed.
            try
            {
                this.NavigationPanel.Visibility = Visibility.Collapsed;
                this.goPrevFullScreen.Visibility = Visibility.Visible;
                this.goNextFullScreen.Visibility = Visibility.Visible;
                this.closeFullScreen.Visibility = Visibility.Visible;
                this.fitHeightFullScreen.Visibility = Visibility.Visible;
                this.fitWidthFullScreen.Visibility = Visibility.Visible;

                // adjust reader list view size
                this.readerListBox.Margin = new Thickness(0, 0, 0, 0);

                //get current window
                Window mainWindow = (from window in Application.Current.Windows.OfType<Window>() where window.IsActive select window).SingleOrDefault();

                //maximize window and hide window's border
                mainWindow.WindowStyle = WindowStyle.None;

                // for the sake of gui
                mainWindow.WindowState = WindowState.Normal; // to maximize
                mainWindow.WindowState = WindowState.Maximized; // to maximize
                mainWindow.Topmost = true;
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // button  normalscreen
        [HandleProcessCorruptedStateExceptions]
        private void changeToNormalScreen(Object sender, MouseButtonEventArgs e)
        {
            // Reverses full screen: the panel returns, the floating controls collapse, the list
            // gets back its top margin of 75, and the active window regains its border and drops
            // topmost; the window state is left as it is.
            try
            {
                this.NavigationPanel.Visibility = Visibility.Visible;
                this.goPrevFullScreen.Visibility = Visibility.Collapsed;
                this.goNextFullScreen.Visibility = Visibility.Collapsed;
                this.closeFullScreen.Visibility = Visibility.Collapsed;
                this.fitHeightFullScreen.Visibility = Visibility.Collapsed;
                this.fitWidthFullScreen.Visibility = Visibility.Collapsed;

                // adjust reader list view size
                readerListBox.Margin = new Thickness(0, 75, 0, 0);

                //get current window
                Window mainWindow = (from win in Application.Current.Windows.OfType<Window>() where win.IsActive select win).SingleOrDefault();

                mainWindow.WindowStyle = WindowStyle.SingleBorderWindow;

                mainWindow.Topmost = false;
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // event nulling
        private void nullEventHandler(object sender, EventArgs e)
        {
            // Marks key and mouse-button events handled so they stop routing; other event types
            // pass through unchanged.
            if (e is KeyEventArgs)
            {
                ((KeyEventArgs)e).Handled = true;
            }
            else if (e is MouseButtonEventArgs)
            {
                ((MouseButtonEventArgs)e).Handled = true;
            }
        }

        /** Lifecycle and Lifetime Handler**/

        // Release: for database saving last read
        [HandleProcessCorruptedStateExceptions]
        public void Release()
        {
            // Saves the reading state, then tears down: the two-page flag, the color mode coded as
            // "0" day, "1" night and "2" sepia (null for any other mode) and the adapter's current
            // page go to Global.dbUpdate. This has to run before Dispose, which releases and nulls
            // the adapter; Dispose also detaches onWindowClosed, so the Close that follows does
            // not call MainActivity.Terminate.
            try
            {
                bool page_mode = MuPdfPageAdapter.isTwoPage;

                String mode = null;
                if (MuPdfPageAdapter.getColorMode() == Global.RENDERING_MODE.DAY_MODE)
                {
                    mode = "0";
                }
                else if (MuPdfPageAdapter.getColorMode() == Global.RENDERING_MODE.NIGHT_MODE)
                {
                    mode = "1";
                }
                else if (MuPdfPageAdapter.getColorMode() == Global.RENDERING_MODE.SEPIA_MODE)
                {
                    mode = "2";
                }

                // dismiss the webbrowser
                this.webMediaViewer.Navigate(new Uri("about:blank"));

                Global.dbUpdate(book_id_compacted, db_file_path, page_mode, mode, this.adapter.getCurrentPageNo());
                this.Dispose();
                this.Close();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        public void Dispose()
        {
            // Releases the adapter, unbinds and drops the list box and clears the remaining fields
            // and timers without closing the window. Unlike Reset it nulls readerListBox and
            // detaches the Closed handler, so it suits a window that is going away rather than one
            // that will be reused.
            try
            {
                isPageNoTxtWasChanged = false;
                isZoomLevelTextWasChanged = false;

                if (this.adapter != null)
                {
                    this.adapter.Release();
                    this.adapter = null;
                    sAdapter = null;
                }

                this.readerListBox.ItemsSource = null; // breakk the binding directly           
                this.readerListBox.InvalidateVisual(); // redraw the visual
                this.readerListBox = null;

                if (pageList != null)
                {
                    pageList = null;
                }

                last_reader_height = 0;
                this.start_drag_x_pos = -1;
                this.start_drag_y_pos = -1;
                this.isDraging = false;
                this.isReaderListLeftMouseDown = false;

                sv = null;

                isZoomByMouseWheel = false;
                delta_sum = -1;
                delta_threshold = -1;

                // externally given variables la
                guid = null;
                dir_path = null;

                this.book_id_compacted = null;
                this.total_pack = -1;
                this.page_count = -1;
                this.pack_size = -1;
                this.starting_page = -1;

                scroll_threshold = -1;
                scroll_counter = -1;

                if (timer != null)
                {
                    timer.Stop();
                    timer = null;
                }

                isBeingScrolled = false;
                isTimerStarted = false;

                this.Closed -= this.onWindowClosed;

                if (this.hookKeyEvent != null)
                {
                    this.PreviewKeyUp -= this.hookKeyEvent;
                    this.hookKeyEvent = null;
                }
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void onWindowClosed(object sender, EventArgs e)
        {
            // A close that did not go through Dispose calls MainActivity.Terminate.
            try
            {
                MainActivity.Terminate();
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        public void Reset()
        {

            // Prepares the window for another book without closing it: releases the adapter, drops
            // the page list and the static list box, restores the thresholds to their defaults and
            // detaches the key hook, while readerListBox stays attached to its XAML element.
            // ReInit then re-attaches the hook and, because the adapter is null, builds a new one;
            // last_reader_height is kept for its size fallback.
            try
            {
                // destroy 
                sReaderListBox = null;

                isPageNoTxtWasChanged = false;
                isZoomLevelTextWasChanged = false;

                if (this.adapter != null)
                {
                    this.adapter.Release();
                    this.adapter = null;
                    sAdapter = null;
                }

                if (pageList != null)
                {
                    pageList = null;
                }


                this.start_drag_x_pos = -1;
                this.start_drag_y_pos = -1;
                this.isDraging = false;
                this.isReaderListLeftMouseDown = false;

                sv = null;

                isZoomByMouseWheel = false;
                delta_sum = -1;
                delta_threshold = DELTA_THRESHOLD;

                // externally given variables la
                guid = null;
                dir_path = null;

                this.book_id_compacted = null;
                this.total_pack = -1;
                this.page_count = -1;
                this.pack_size = -1;
                this.starting_page = -1;

                this.userToken = null;
                this.syncLastRead = true;

                this.has_struct = false;
                this.mediaURL = null;

                scroll_threshold = 400;
                scroll_counter = -1;

                if (timer != null)
                {
                    timer.Stop();
                    timer = null;
                }

                isBeingScrolled = false;
                isTimerStarted = false;

                if (this.hookKeyEvent != null)
                {
                    this.PreviewKeyUp -= this.hookKeyEvent;
                    this.hookKeyEvent = null;
                }
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        public void ReInit(
            string guid, string dir_path,
            string bookid, string bookid_offset, string page_count,
            string pack_size, string current_page, bool invert_reading,
            bool start_with_two_page, Global.RENDERING_MODE color_mode, string userToken, bool syncLastRead,
            bool has_struct, string mediaURL)
        {
            // Loads a new book into this window after Reset: stores the parameters, resets the
            // invert notice and the media browser, recomputes total_pack and re-attaches the key
            // hook. The adapter is only built when it is null, sized from the list box; a width of
            // zero or less falls back to MIN_WIDTH, and a height of zero or less to
            // last_reader_height, or to MIN_HEIGHT when that is not positive either.
            try
            {
                // update static reader listbox
                ReaderView.sReaderListBox = this.readerListBox;

                this.guid = guid;
                this.dir_path = dir_path;
                this.book_id_compacted = bookid;
                this.book_id_offset = bookid_offset;
                this.isInvertReading = invert_reading;
                this.page_count = Convert.ToInt32(page_count);
                this.pack_size = Convert.ToInt32(pack_size);
                this.starting_page = Convert.ToInt32(current_page);
                this.userToken = userToken;
                this.syncLastRead = syncLastRead;
                this.has_struct = has_struct;
                this.mediaURL = mediaURL;

                // the new book's notice and media button, as a new window shows them
                this.invertReadingTooltipsConfirmed = false;
                this.invertReadingTooltip.Visibility = this.isInvertReading ? Visibility.Visible : Visibility.Hidden;
                // Hides and blanks any browser page left from the previous book.
                this.closeMedia_Click(null, null);
                this.viewMediaBtn.Visibility = this.has_struct ? Visibility.Visible : Visibility.Hidden;

                this.total_pack = (this.page_count / this.pack_size) + ((this.page_count % this.pack_size) > 0 ? 1 : 0);

                this.color_mode = color_mode; // also apply for new window opening

                this.hookKeyEvent = new KeyEventHandler(this.OnApplicationKeyDownListener);
                this.PreviewKeyUp += this.hookKeyEvent;

                // init
                int reader_h = (int)(this.readerListBox.ActualHeight);

                // check for small window during transition
                if (reader_h <= 0 && last_reader_height > 0)
                {
                    // E.g. ActualHeight 0 with a previous height of 900 uses 900; Dispose sets
                    // last_reader_height to 0, which leads to MIN_HEIGHT instead.
                    reader_h = last_reader_height;
                }
                else if (reader_h <= 0)
                {
                    reader_h = MIN_HEIGHT;
                }

                int reader_w = (int)this.readerListBox.ActualWidth;
                if (reader_w <= 0)
                {
                    reader_w = ReaderView.MIN_WIDTH;
                }

                if (this.adapter == null)
                {
                    this.adapter = new MuPdfPageAdapter(this,
                        this.guid, this.dir_path,
                        this.book_id_compacted, this.book_id_offset,
                        this.page_count,
                        this.total_pack, this.pack_size,
                        this.starting_page, this.isInvertReading,
                        reader_w - Constants.FIT_WIDTH_GAP, reader_h - Constants.FIT_HEIGHT_GAP,
                        start_with_two_page, color_mode); // reinit

                    ReaderView.sAdapter = this.adapter;

                    // The chosen height is stored even when it is a fallback, so the next resize
                    // rescales zoom against it.
                    this.last_reader_height = reader_h;
                    this.pageList = this.adapter.getSinglePageList();
                    this.readerListBox.ItemsSource = this.pageList;
                    // sync with page_no textbox when software request to open
                    this.scrollToCurrentPage();

                    this.updatePageNo();

                    this.totalPageLabel.Content = "/" + this.pageList.Count;
                }

                if (this.sv == null)
                {
                    this.sv = FindVisualChild<ScrollViewer>(this.readerListBox);
                }

            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        /// <summary>
        /// Losing focus hides the pages, the notice, the alert text and the kill button and shows
        /// the sleeping text, unless a process alert is pending, in which case the screen is left
        /// as it is. The two overloads differ only in the argument type, so either event signature
        /// can be wired to this behavior.
        /// </summary>
        private void onWindowDeactivated(object sender, EventArgs e)
        {
            if (badProcToBeKilled == null)
            {
                if (this.readerListBox != null)
                {
                    this.readerListBox.Visibility = Visibility.Hidden;
                }

                if (invertReadingTooltip != null)
                {
                    invertReadingTooltip.Visibility = Visibility.Hidden;
                }

                if (badProcAlertTxt != null)
                {
                    badProcAlertTxt.Visibility = Visibility.Hidden;
                }

                if (killBadProcBtn != null)
                {
                    killBadProcBtn.Visibility = Visibility.Hidden;
                }

                if (sleepingTxt != null)
                {
                    sleepingTxt.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// RoutedEventArgs overload with the same body as the one above.
        /// </summary>
        private void onWindowDeactivated(object sender, RoutedEventArgs e)
        {
            if (badProcToBeKilled == null)
            {
                if (this.readerListBox != null)
                {
                    this.readerListBox.Visibility = Visibility.Hidden;
                }

                if (invertReadingTooltip != null)
                {
                    invertReadingTooltip.Visibility = Visibility.Hidden;
                }

                if (badProcAlertTxt != null)
                {
                    badProcAlertTxt.Visibility = Visibility.Hidden;
                }

                if (killBadProcBtn != null)
                {
                    killBadProcBtn.Visibility = Visibility.Hidden;
                }

                if (sleepingTxt != null)
                {
                    sleepingTxt.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Regaining focus shows the pages and hides the sleeping text; the invert notice comes
        /// back only if inverted reading is on and the user has not confirmed it. Nothing changes
        /// while a process alert is pending, so the pages stay hidden until
        /// DismissAlertBadProcScreen.
        /// </summary>
        private void onWindowActivated(object sender, EventArgs e)
        {
            if (badProcToBeKilled == null)
            {
                if (this.readerListBox != null)
                {
                    this.readerListBox.Visibility = Visibility.Visible;
                }

                if (sleepingTxt != null)
                {
                    sleepingTxt.Visibility = Visibility.Hidden;
                }

                if (this.isInvertReading && this.invertReadingTooltipsConfirmed && invertReadingTooltip != null)
                {
                    invertReadingTooltip.Visibility = Visibility.Hidden;
                }
                else if (this.isInvertReading && !this.invertReadingTooltipsConfirmed && invertReadingTooltip != null)
                {
                    invertReadingTooltip.Visibility = Visibility.Visible;
                }
            }
        }

        // acknowledge that the user has known that the content has been inverted
        private void onInvertReadingTooltipConfirmed(object sender, MouseButtonEventArgs e)
        {
            // The confirmation is kept until ReInit loads another book.
            this.invertReadingTooltipsConfirmed = true;
            // setVisibility hide : )
            if (this.invertReadingTooltip != null)
            {
                this.invertReadingTooltip.Visibility = Visibility.Hidden;
            }
        }

        // bad process detection alert

        public void AlertBadProcScreen(string proc_name)
        {
            // Replaces the page view with the alert text and kill button and stores the process
            // name, after which the activation handlers leave the screen alone until
            // DismissAlertBadProcScreen.
            if (this.readerListBox != null)
            {
                this.readerListBox.Visibility = Visibility.Hidden;
            }

            if (sleepingTxt != null)
            {
                sleepingTxt.Visibility = Visibility.Hidden;
            }

            if (invertReadingTooltip != null)
            {
                invertReadingTooltip.Visibility = Visibility.Hidden;
            }


            if (badProcAlertTxt != null)
            {
                badProcAlertTxt.Visibility = Visibility.Visible;
            }
            if (killBadProcBtn != null)
            {
                killBadProcBtn.Visibility = Visibility.Visible;
            }

            badProcToBeKilled = proc_name;
        }

        public void DismissAlertBadProcScreen()
        {
            // Only the page list is shown again; the alert text and kill button keep their
            // visibility until the next deactivation hides them.
            if (this.readerListBox != null)
            {
                this.readerListBox.Visibility = Visibility.Visible;
            }

            badProcToBeKilled = null;
        }

        [HandleProcessCorruptedStateExceptions]
        private void onBadProcKillBtnPressed(object sender, MouseButtonEventArgs e)
        {
            // Cuts the stored name at its first dot, e.g. tool.exe becomes tool, and kills each
            // running process whose name contains that text, so tool also matches mytools.
            // Process.Kill can throw for a process that has exited or cannot be opened, and the
            // first such exception ends the loop in the catch.
            try
            {

                if (badProcToBeKilled != null)
                {
                    // proc_name + ".exe"
                    foreach (Process clsProcess in Process.GetProcesses())
                    {
                        string proc_name = badProcToBeKilled.Split(new char[] { '.' })[0];

                        if (clsProcess.ProcessName.Contains(proc_name))
                        {

                            clsProcess.Kill();
                        }

                    }
                }
            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        // for external req => update thread manner
        // delgate

        public delegate void InvokeDelegate();

        /// <summary>
        /// Static entry for callers on any thread: on the list box's dispatcher thread it refreshes
        /// the items and layout at once; otherwise it queues itself with BeginInvoke and returns
        /// immediately, so the refresh happens later. sReaderListBox must be non-null, which Reset
        /// breaks until the next resize or ReInit.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static void updateReaderLayout()
        {
            if (ReaderView.sReaderListBox.Dispatcher.Thread == Thread.CurrentThread)
            {
                // assume that the current UI thread<callstack> responsible for the component
                ReaderView.sReaderListBox.Items.Refresh(); // called from service thread but listbox is running on main thread
                ReaderView.sReaderListBox.UpdateLayout();

                Global.showDebugWindow("updateReaderLayout in static manner - main thread - done");
            }
            else
            {

                ReaderView.sReaderListBox.Dispatcher.BeginInvoke(
                       new ReaderView.InvokeDelegate(updateReaderLayout)
                    );

            }
        }

        // return current readerSize
        public static float getCurrentReaderWidth()
        {
            // Reads ActualWidth directly, so it has to be called on the UI thread; WPF throws
            // InvalidOperationException for access from other threads.
            return (float)ReaderView.sReaderListBox.ActualWidth;
        }

        /// <summary>
        /// Sets the static list box's horizontal offset to half its scrollable width, e.g. 400
        /// gives 200, and queues itself onto the UI thread when called from another thread.
        /// </summary>
        public static void scrollToCenterHorizontal()
        {
            if (ReaderView.sReaderListBox.Dispatcher.Thread == Thread.CurrentThread)
            {
                ScrollViewer sv = FindVisualChild<ScrollViewer>(ReaderView.sReaderListBox);
                sv.ScrollToHorizontalOffset((sv.ScrollableWidth) / 2);
            }
            else
            {
                ReaderView.sReaderListBox.Dispatcher.BeginInvoke(
                    new ReaderView.InvokeDelegate(scrollToCenterHorizontal)
                    );
            }
        }

        /// <summary>
        /// UpdateLayout forces a synchronous layout pass so that ScrollIntoView works against the
        /// current items; called after a page jump from the page box, and queued onto the UI thread
        /// when called elsewhere.
        /// </summary>
        public static void staticScrollToCurrentPage()
        {
            if (ReaderView.sReaderListBox.Dispatcher.Thread == Thread.CurrentThread)
            {
                ALRINIAPdfPageModel page = ReaderView.sAdapter.getCurrentPageModel();
                ReaderView.sReaderListBox.UpdateLayout();
                ReaderView.sReaderListBox.ScrollIntoView(page);
            }
            else
            {
                ReaderView.sReaderListBox.Dispatcher.BeginInvoke(
                       new ReaderView.InvokeDelegate(staticScrollToCurrentPage)
                    );
            }

        }

        /// <summary>
        /// Truncates ActualHeight to an integer; UI thread only, like the width getter.
        /// </summary>
        public static int getCurrentReaderHeight()
        {
            return (int)ReaderView.sReaderListBox.ActualHeight;
        }

        // change reading to normal mode
        private void changeToNormalMode(object sender, MouseButtonEventArgs e)
        {
            // Records reading mode false and switching status true in the database, then closes
            // and calls MainActivity.Terminate; goToShelf stores switching status false instead.
            Global.dbUpdateReadingMode(db_file_path, false);
            Global.dbUpdateModeSwitchingStatus(db_file_path, true);
            try
            {
                this.Close();
                MainActivity.Terminate();

            }
            catch (Exception exe)
            {
                Global.showExceptionDetailsWindow(exe);
            }
        }

        /// <summary>
        /// Hides the browser and its close button and navigates to about:blank to unload the media
        /// page; ReInit calls it with null arguments, which it does not read.
        /// </summary>
        private void closeMedia_Click(object sender, RoutedEventArgs e)
        {
            this.webMediaViewer.Visibility = Visibility.Hidden;
            this.webMediaViewer.Navigate(new Uri("about:blank"));
            this.closeMedia.Visibility = Visibility.Hidden;
        }

    }
}
