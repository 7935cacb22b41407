/*
 * Renders pages of a book that is split into numbered pack files, using a native library, and
 * returns them as System.Drawing bitmaps. A 1-based reader page number, mirrored first when
 * reading is inverted, is mapped to a pack index and a page inside that pack. If that pack is not
 * the one already open, the previous document and context are closed and the pack file is opened
 * with the book's identifiers. Rendering loads the page to read its media box, frees it, draws
 * into a native pixmap, and copies the pixels into a 24-bit bitmap, with optional sepia or
 * inverted colours. Page sizes are memoised in a static dictionary until GlobalDispose clears it,
 * and Dispose releases native handles and disables rendering until mu_core_init runs again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
namespace ElvoMex
{
    /// <summary>
    /// Holds at most one open native document and context at a time, tracked by doc, context and
    /// curr_pack; a request for a page in another pack replaces all three.
    /// </summary>
    public class MuPdfEngine : IDisposable
    {
        #region MuPdf Engine FZ Constants

        //fz_context *fz_new_context(const fz_alloc_context *alloc, const fz_locks_context *locks, unsigned int max_store);
        [DllImport("dx3d.dll", EntryPoint = "lt_create_new_context", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CreateContext();

        //void fz_free_context(fz_context *ctx);
        [DllImport("dx3d.dll", EntryPoint = "lt_free_context", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FreeContext(IntPtr context);

        //fz_document *fz_open_document(fz_context *ctx, const char *filename); PDF BASE
        [DllImport("dx3d.dll", EntryPoint = "lt_open_document", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr OpenDocument(IntPtr context, IntPtr fileName, IntPtr guid, IntPtr book_id, IntPtr book_id_offset, IntPtr pckno);

        // void fz_close_document(fz_document *doc);
        [DllImport("dx3d.dll", EntryPoint = "lt_pdf_close_document", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CloseDocument(IntPtr doc);

        // void fz_clear_pixmap_with_value(fz_context *ctx, fz_pixmap *pix, int value);
        [DllImport("dx3d.dll", EntryPoint = "lt_clear_pixmap_with_value", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ClearPixmap(IntPtr context, IntPtr pix, int byteValue);

        //void fz_free_page(fz_document *doc, fz_page *page);
        [DllImport("dx3d.dll", EntryPoint = "lt_pdf_free_page", CallingConvention = CallingConvention.Cdecl)]
        public static extern void FreePage(IntPtr doc, IntPtr page);

        //fz_page *fz_load_page(fz_document *doc, int number);
        // PAGE NO SHOULD BE 0-INDEXED.
        [DllImport("dx3d.dll", EntryPoint = "lt_pdf_load_page", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr LoadPage(IntPtr doc, int pageNumber);

        // fz_pixmap *fz_new_pixmap(fz_context *ctx, fz_colorspace *colorspace, int w, int h);
        [DllImport("dx3d.dll", EntryPoint = "lt_new_pixmap", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr NewPixmap(IntPtr context, int width, int height);

        //void fz_drop_pixmap(fz_context *ctx, fz_pixmap *pix);
        [DllImport("dx3d.dll", EntryPoint = "lt_drop_pixmap", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DropPixmap(IntPtr context, IntPtr pix);

        //unsigned char *fz_pixmap_samples(fz_context *ctx, fz_pixmap *pix);
        [DllImport("dx3d.dll", EntryPoint = "lt_pixmap_samples", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetSamples(IntPtr pix);

        /// <summary>
        /// Draws the numbered page of doc into pixmap at width x height; RenderPage and
        /// RenderThumbnail call it after NewPixmap and ClearPixmap and before reading the pixels
        /// through GetSamples.
        /// </summary>
        [DllImport("dx3d.dll", EntryPoint = "lt_drawpage", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr DrawPage(IntPtr ctx, IntPtr doc, int pagenum, int width, int height, IntPtr pixmap);

        #endregion // MuPdf Engine FZ Constants

        /// <summary>
        /// Static, so loading and drawing pages inside renderPageAt is serialized across every
        /// instance, not just this one.
        /// </summary>
        private static readonly object locker_ = new object();

        /// <summary>
        /// Keyed by the 1-based reader page passed to getPageDimensionAt, before any inversion;
        /// entries outlive Dispose and persist across instances until GlobalDispose clears them.
        /// </summary>
        private static Dictionary<int, Point> cachedPageDimensionMap = new Dictionary<int, Point>();


        // MuPDF Engine Core Variabels
        private const int RESOLUTION = 72;

        private const int LINEAR_INTERPOLATION = 1;
        private const int NEAREST_NEIGHBOUR_INTERPOLATION = 0;

        /// <summary>
        /// 256 &lt;&lt; 20 is 268,435,456 bytes, that is 256 MiB.
        /// </summary>
        private const UInt32 FZ_STORE_DEFAULT = 256 << 20;
        private const String FZ_VERSION = "1.3";
        /// <summary>
        /// Halves both media-box sides for thumbnails: a 612 x 792 page is rendered at 306 x 396.
        /// </summary>
        private const float THUMB_ZOOM_FACTOR = 0.5f;

        private String guid = "";
        private String dir_path = "";
        private String book_id_compacted = "";
        private String book_id_offset = "";
        /// <summary>
        /// Used by getTargetPackAtPage to mirror page numbers when invert_reading is set.
        /// </summary>
        private int total_page = 0;
        private int total_pack;
        /// <summary>
        /// Pages per pack file; it is the divisor in getTargetPackAtPage, so it must be positive
        /// before any page lookup.
        /// </summary>
        private int pack_size;
        private bool invert_reading;

        /// <summary>
        /// Gate checked by renderPageAt: set by mu_core_init and cleared by Dispose.
        /// </summary>
        private bool isCoreInit;

        public MuPdfEngine(String guid, String dir_path, String book_id_compacted, String book_id_offset, int total_page, int total_pack, int page_per_pack, Boolean invert_reading)
        {
            // Only stores the parameters; no native resource is created until the first page
            // request calls mu_initialize.
            mu_core_init(guid, dir_path, book_id_compacted, book_id_offset, total_page, total_pack, page_per_pack, invert_reading);
        }

        /// <summary>
        /// Overwrites doc and context with zero without closing them, so any open pack must be
        /// closed through PrepareMupdfCore or Dispose beforehand; this is also how an instance is
        /// re-armed after Dispose.
        /// </summary>
        public void mu_core_init(String guid, String dir_path, String book_id_compacted, String book_id_offset, int total_page, int total_pack, int page_per_pack, Boolean invert_reading)
        {
            this.guid = guid;
            this.dir_path = dir_path;
            this.book_id_compacted = book_id_compacted;
            this.book_id_offset = book_id_offset;
            this.total_page = total_page;
            this.total_pack = total_pack;
            // The page_per_pack argument is kept as pack_size.
            this.pack_size = page_per_pack;
            this.invert_reading = invert_reading;

            isCoreInit = true;
            context = IntPtr.Zero;
            doc = IntPtr.Zero;
        }

        /// <summary>
        /// Non-zero only between a successful mu_initialize and the next PrepareMupdfCore or
        /// Dispose; isReady checks both.
        /// </summary>
        private IntPtr context = IntPtr.Zero, doc = IntPtr.Zero;
        /// <summary>
        /// -1 means no pack has been requested yet; renderPageAt and getPageDimensionAt compare
        /// against it to decide whether to reopen.
        /// </summary>
        private int curr_pack = -1;

        /// <summary>
        /// Opens pack pack_no after closing whatever was open. Returns -1 only for a negative pack
        /// number and 1 otherwise, including when opening throws, so callers check isReady for the
        /// real outcome.
        /// </summary>
        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        public int mu_initialize(int pack_no)
        {
            try
            {
                // close any opened pack doc just in case
                PrepareMupdfCore();
                // Recorded before the range check and the open, so a negative or failed pack still
                // counts as current, and a later request for the same pack does not try to open it
                // again.
                curr_pack = pack_no;

                // Page 0 reaches this branch, because getTargetPackAtPage maps it to pack -1; both
                // native handles stay zero.
                if(pack_no < 0)
                {
                    return -1;
                }

                // Left-pads the compacted id with zeros to ten characters: for "123", Remove(7, 3)
                // leaves "0000000" and the append gives "0000000123"; an id longer than ten
                // characters makes Remove throw.
                String padded_book_id = "0000000000";
                padded_book_id = padded_book_id.Remove(10 - this.book_id_compacted.Length, this.book_id_compacted.Length);
                padded_book_id += this.book_id_compacted;
                // dir_path is concatenated directly, so it must end with a path separator; for
                // pack 2 the file name is "0000000123_2" plus the pack extension.
                String pack_path = this.dir_path + padded_book_id + "_" + pack_no + ".alrinia";
                Global.LogMI("<" + pack_no + "> mu_init @: " + pack_path + ", pack no: " + pack_no);

                // A fresh context is created for each pack open, since PrepareMupdfCore has just
                // freed the previous one.
                context = CreateContext(); // RE-Usable
                // Each string is copied into unmanaged ANSI memory; the array order matches the
                // OpenDocument parameters: path, guid, compacted id, offset, and pack number as
                // text.
                IntPtr[] args = { Marshal.StringToHGlobalAnsi(pack_path), Marshal.StringToHGlobalAnsi(this.guid), Marshal.StringToHGlobalAnsi(this.book_id_compacted), Marshal.StringToHGlobalAnsi(this.book_id_offset), Marshal.StringToHGlobalAnsi(pack_no.ToString()) };
                doc = OpenDocument(context, args[0], args[1], args[2], args[3], args[4]);
                // The buffers are freed as soon as OpenDocument returns, so nothing here keeps
                // them alive beyond that call.
                foreach (IntPtr arg in args)
                {
                    Marshal.FreeHGlobal(arg);
                }
                Global.LogMI("muinit: doc: " + doc + ", context: " + context);
            }
            catch(Exception ex)
            {
                // Errors are logged and shown but not rethrown; doc may remain zero, which isReady
                // then reports.
                Global.LogST(ex.Message);
                Global.showExceptionDetailsWindow(ex);
            }
            return 1;
        }

        /// <summary>
        /// Closes the open document before freeing the context it was opened in, and zeroes each
        /// handle so a repeated call does nothing; mu_initialize calls this before every open.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public void PrepareMupdfCore()
        {
            try
            {
                Global.LogMI("Prepare mupdfCore - closing pack: " + curr_pack);
                if (doc != IntPtr.Zero)
                {
                    CloseDocument(doc);
                    Global.LogMI("close doc: " + doc);
                    doc = IntPtr.Zero;
                }

                if (context != IntPtr.Zero)
                {
                    FreeContext(context);
                    Global.LogMI("close context: " + context);
                    context = IntPtr.Zero;
                }

                Global.LogMI("</END> Prepare mupdfCore - closing pack: " + curr_pack);
            }
            catch(Exception e)
            {
                Global.LogST(e.Message);
                Global.showExceptionDetailsWindow(e);
            }
        }

        /// <summary>
        /// Returns -1 after Dispose.
        /// </summary>
        public int getCurrentPackSize()
        {
            return pack_size;
        }

        /// <summary>
        /// True only when both context and doc are non-zero; callers use this after mu_initialize
        /// because that method's return value does not reveal open failures.
        /// </summary>
        public bool isReady()
        {
            if (context == IntPtr.Zero || doc == IntPtr.Zero)
                return false;

            return true;
        }
        // 0 index page no to be inputted
        [HandleProcessCorruptedStateExceptions]
        private static unsafe Bitmap RenderPage(IntPtr context, IntPtr document, Int32 page_on_pack, Rectangle pageBound, Int32 desired_width, Int32 desired_height, Global.RENDERING_MODE mode)
        {
            // Renders page_on_pack at a size taken from pageBound, optionally rescaled to a
            // requested width or height, then recolours it according to mode; on any exception it
            // returns null.
            try
            {
                IntPtr targetPixmap = IntPtr.Zero;
                // renderPageAt passes bounds with Left and Top at zero, so these are the page's
                // width and height, truncated toward zero.
                Int32 width = (Int32)(pageBound.Right - pageBound.Left);
                Int32 height = (Int32)(pageBound.Bottom - pageBound.Top);
                float zoomAchieved = 0.0f;
                // -1 means not requested, and desired_width wins when both are given; for example,
                // a 612 x 792 page with desired_width 306 gives zoom 0.5 and height 396.
                if (desired_width != -1)
                {
                    zoomAchieved = ((float)(desired_width) / (float)width);
                    height = (Int32)(zoomAchieved * height);
                    width = desired_width;
                    Global.Log("Engine decode at: " + width + ", " + height);
                }
                else if (desired_height != -1)
                {
                    // With only desired_height 396, the same page gets zoom 0.5 and width 306.
                    Global.Log("Engines. render page: by specified height: " + desired_height);
                    zoomAchieved = ((float)(desired_height) / (float)height);
                    width = (Int32)(zoomAchieved * width);
                    height = desired_height;
                }
                else
                {
                    // Neither size requested: the media-box size is used unchanged.
                    zoomAchieved = 1.0f;
                }

                targetPixmap = NewPixmap(context, width, height);
                // Sets every sample byte to 0xff before drawing, so areas the page leaves undrawn
                // come out white.
                ClearPixmap(context, targetPixmap, 0xff);
                DrawPage(context, document, page_on_pack, width, height, targetPixmap);
                // Format24bppRgb stores each pixel in memory as blue, green, red, which is why the
                // copy below swaps bytes 0 and 2 of the source.
                Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);

                System.Drawing.Imaging.BitmapData bitmapData = bmp.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, bmp.PixelFormat);

                // The samples are read as 4 bytes per pixel, with rows exactly 4 * width bytes
                // apart and no row padding.
                byte* imagePointer = (byte*)GetSamples(targetPixmap);
                byte* scan0 = (byte*)(void*)bitmapData.Scan0;

                for (int y = 0; y < height; y++)
                {
                    byte* scan0Write = scan0;
                    byte* imageRead = imagePointer;

                    if (scan0Write != null && imageRead != null)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // RGBA -> BGR
                            *(scan0Write + 0) = *(imageRead + 2);
                            *(scan0Write + 1) = *(imageRead + 1);
                            *(scan0Write + 2) = *(imageRead + 0);

                            scan0Write += 3;
                            imageRead += 4;
                        }
                        // Stride can exceed width * 3 because GDI+ rounds each row up to a
                        // multiple of four bytes; width 306 gives 918 bytes of pixels and a stride
                        // of 920.
                        scan0 += bitmapData.Stride; //move bitmap pointer to next row
                        imagePointer += 4 * width; //move image pointer to next row
                    }
                }
                // A second pass over the finished BGR bitmap; the source pixmap is no longer read.
                if(mode == Global.RENDERING_MODE.SEPIA_MODE)
                {
                    scan0 = (byte*)(void*)bitmapData.Scan0;
                    for (int y = 0; y < height; y++)
                    {
                        byte* scan0Write = scan0;
                        if (scan0Write != null)
                        {
                            // Each pixel becomes a luminance-weighted grey scaled toward a warm
                            // tint. White (255) becomes R 245, G 239, B 220, and black stays 0.
                            // Integer division rounds down, so grey 128 gives R 122, G 119, B 110.
                            // The % 256 never changes a value, since none exceeds 245.
                            for (int x = 0; x < width; x++)
                            {
                                // Greyscale = 0.2126R + 0.7152G + 0.0722*B
                                byte grey = (byte)(0.2126 * *(scan0Write + 2) + 0.7152 * *(scan0Write + 1) + 0.0722 * *(scan0Write + 0));
                                *(scan0Write + 2) = (byte)((grey * 245 / 255) % 256);
                                *(scan0Write + 1) = (byte)((grey * 239 / 255) % 256);
                                *(scan0Write + 0) = (byte)((grey * 220 / 255) % 256);
                                scan0Write += 3;
                            }
                            scan0 += bitmapData.Stride; //move bitmap pointer to next row
                            imagePointer += 4 * width; //move image pointer to next row
                        }
                    }
                }
                else if(mode == Global.RENDERING_MODE.NIGHT_MODE)
                {
                    scan0 = (byte*)(void*)bitmapData.Scan0;
                    for (int y = 0; y < height; y++)
                    {
                        byte* scan0Write = scan0;
                        if (scan0Write != null)
                        {
                            // XOR with 0xff inverts each channel: white 255 becomes 0, and a
                            // channel of 200 becomes 55.
                            for (int x = 0; x < width; x++)
                            {
                                *(scan0Write + 2) = (byte)(*(scan0Write + 2) ^ 0xff);
                                *(scan0Write + 1) = (byte)(*(scan0Write + 1) ^ 0xff);
                                *(scan0Write + 0) = (byte)(*(scan0Write + 0) ^ 0xff);

                                scan0Write += 3;
                            }
                            scan0 += bitmapData.Stride; //move bitmap pointer to next row
                            imagePointer += 4 * width; //move image pointer to next row
                        }
                    }
                }
                // Unlocking commits the writes; the native pixmap can then be dropped because all
                // its pixels have been copied.
                bmp.UnlockBits(bitmapData);

                DropPixmap(context, targetPixmap);

                // The caller owns the returned bitmap.
                return bmp;
            }
            catch (System.Exception ex)
            {
                Global.showExceptionDetailsWindow(ex);
                return null;
            }
        }
        // 0 index page no to be inputted
        [HandleProcessCorruptedStateExceptions]
        private static unsafe Bitmap RenderThumbnail(IntPtr context, IntPtr document, Int32 page_on_pack, Rectangle pageBound, Global.RENDERING_MODE mode)
        {
            // Same copy and recolouring as RenderPage, but always at pageBound's own size, which
            // renderPageAt has already halved for thumbnails.
            try
            {
                IntPtr targetPixmap = IntPtr.Zero;

                Int32 width = (Int32)(pageBound.Right - pageBound.Left);
                Int32 height = (Int32)(pageBound.Bottom - pageBound.Top);

                targetPixmap = NewPixmap(context, width, height);
                ClearPixmap(context, targetPixmap, 0xff);
                DrawPage(context, document, page_on_pack, width, height, targetPixmap);

                Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);

                System.Drawing.Imaging.BitmapData bitmapData = bmp.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, bmp.PixelFormat);


                byte* imagePointer = (byte*)GetSamples(targetPixmap);
                byte* scan0 = (byte*)(void*)bitmapData.Scan0;

                for (int y = 0; y < height; y++)
                    {
                        byte* scan0Write = scan0;
                        byte* imageRead = imagePointer;

                        if (scan0Write != null && imageRead != null)
                        {
                            for (int x = 0; x < width; x++)
                            {
                                // RGBA -> BGR
                                *(scan0Write + 0) = *(imageRead + 2);
                                *(scan0Write + 1) = *(imageRead + 1);
                                *(scan0Write + 2) = *(imageRead + 0);

                                scan0Write += 3;
                                imageRead += 4;
                            }
                            scan0 += bitmapData.Stride; //move bitmap pointer to next row
                            imagePointer += 4 * width; //move image pointer to next row
                        }
                    }
                if (mode == Global.RENDERING_MODE.SEPIA_MODE)
                {
                    scan0 = (byte*)(void*)bitmapData.Scan0;
                    for (int y = 0; y < height; y++)
                    {
                        byte* scan0Write = scan0;
                        if (scan0Write != null)
                        {
                            for (int x = 0; x < width; x++)
                            {
                                // Greyscale = 0.2126R + 0.7152G + 0.0722*B
                                byte grey = (byte)(0.2126 * *(scan0Write + 2) + 0.7152 * *(scan0Write + 1) + 0.0722 * *(scan0Write + 0));
                                *(scan0Write + 2) = (byte)((grey * 245 / 255) % 256);
                                *(scan0Write + 1) = (byte)((grey * 239 / 255) % 256);
                                *(scan0Write + 0) = (byte)((grey * 220 / 255) % 256);
                                scan0Write += 3;
                            }
                            scan0 += bitmapData.Stride; //move bitmap pointer to next row
                            imagePointer += 4 * width; //move image pointer to next row
                        }
                    }
                }
                else if (mode == Global.RENDERING_MODE.NIGHT_MODE)
                {
                    scan0 = (byte*)(void*)bitmapData.Scan0;
                    for (int y = 0; y < height; y++)
                    {
                        byte* scan0Write = scan0;
                        if (scan0Write != null)
                        {
                            for (int x = 0; x < width; x++)
                            {
                                *(scan0Write + 2) = (byte)(*(scan0Write + 2) ^ 0xff);
                                *(scan0Write + 1) = (byte)(*(scan0Write + 1) ^ 0xff);
                                *(scan0Write + 0) = (byte)(*(scan0Write + 0) ^ 0xff);

                                scan0Write += 3;
                            }
                            scan0 += bitmapData.Stride; //move bitmap pointer to next row
                            imagePointer += 4 * width; //move image pointer to next row
                        }
                    }
                }
                bmp.UnlockBits(bitmapData);

                DropPixmap(context, targetPixmap);

                return bmp;
            }
            catch(Exception e)
            {
                Global.Log(e.Message);
                Global.showExceptionDetailsWindow(e);
                return null;
            }
        }

        // 1 index page to be inputted
        [HandleProcessCorruptedStateExceptions]
        public CustomBitmap renderPageAt(int page_index, bool isThumb, Int32 desired_width, Int32 desired_height, Global.RENDERING_MODE mode)
        {
            // page_index is 1-based. Returns null when the engine is not initialised, when the
            // pack is not open after the attempt, or on any exception; otherwise it returns a
            // CustomBitmap whose bitmap may still be null.
            if(!isCoreInit)
            {
                return null;
            }

            try
            {
                Global.Log("");
                Global.Log("renderPageAt: " + page_index);
                RenderTarget target = getTargetPackAtPage(page_index);
                int actualPageNum = target.target_page_on_pack;

                // Reopens only when the target pack differs from the current one, so consecutive
                // pages within one pack reuse the open document.
                if (curr_pack == -1 || target.target_pack_no != curr_pack)
                {
                    mu_initialize(target.target_pack_no);
                }

                if (!isReady())
                {
                    return null;
                }

                lock (locker_)
                {
                    // LoadPage takes a 0-based number, so the 1-based in-pack page is decremented;
                    // reader page 25 with ten-page packs becomes in-pack page 5 and native page 4.
                    IntPtr pPage = LoadPage(doc, actualPageNum - 1);
                    // Copies the leading fields of the native page into NativePage, so the
                    // struct's field order must match the native layout.
                    NativePage nP = (NativePage)Marshal.PtrToStructure(pPage, typeof(NativePage));
                    MuPdfEngine.Rectangle mBox = nP.MediaBox;
                    MuPdfEngine.Rectangle mbox_shifted = new Rectangle();

                    // Left and Top of mbox_shifted stay 0, so Right and Bottom hold the media
                    // box's width and height.
                    if (!isThumb)
                    {
                        mbox_shifted.Right = mBox.Right - mBox.Left;
                        mbox_shifted.Bottom = mBox.Bottom - mBox.Top;
                    }
                    else
                    {
                        mbox_shifted.Right = THUMB_ZOOM_FACTOR * (mBox.Right - mBox.Left);
                        mbox_shifted.Bottom = THUMB_ZOOM_FACTOR * (mBox.Bottom - mBox.Top);
                    }

                    // The page is freed right after its box is read, because drawing goes through
                    // DrawPage by page number.
                    FreePage(doc, pPage);

                    Bitmap bm = null;
                    // A bitmap is rendered only when at least one side is positive; otherwise bm
                    // stays null.
                    if (mbox_shifted.Right - mbox_shifted.Left > 0 || mbox_shifted.Bottom - mbox_shifted.Top > 0)
                    {
                        if (!isThumb)
                        {
                            bm = RenderPage(context, doc, actualPageNum, mbox_shifted, desired_width, desired_height, mode);
                        }
                    }
                    if (mbox_shifted.Right - mbox_shifted.Left > 0 || mbox_shifted.Bottom - mbox_shifted.Top > 0)
                    {
                        if(isThumb)
                        {
                            bm = RenderThumbnail(context, doc, actualPageNum, mbox_shifted, mode);
                        }
                    }

                    // ratio is width over height, for example 612 / 792 ≈ 0.773; for thumbnails
                    // the 0.5 factor cancels out, and because this is float division a zero height
                    // gives infinity or NaN rather than an exception.
                    return new CustomBitmap()
                    {
                        bitmap = bm,
                        ratio = (mbox_shifted.Right - mbox_shifted.Left) / (mbox_shifted.Bottom - mbox_shifted.Top),
                    };
                }
            }
            catch (System.Exception e)
            {
                Global.Log(e.Message);
                Global.showExceptionDetailsWindow(e);
                return null;
            }
        }

        // 1 index page to be inputted
        [HandleProcessCorruptedStateExceptions]
        public Point getPageDimensionAt(int page)
        {
            // A cached page returns without touching any pack, even after Dispose.
            if(cachedPageDimensionMap.ContainsKey(page))
            {
                return cachedPageDimensionMap[page];
            }

            try
            {
                Global.Log("getPageDimension");
                RenderTarget target = getTargetPackAtPage(page);
                int targetPack = target.target_pack_no;
                int targetPageIndividual = target.target_page_on_pack;

                if (targetPack != curr_pack || curr_pack == -1)
                {
                    // Only a negative pack, such as the one page 0 maps to, yields -1 here, giving
                    // (0, 0); the (-1, -1) results below mean not ready or an error. No failure
                    // result is cached.
                    if (mu_initialize(targetPack) == -1)
                    {
                        return new Point(0, 0);
                    }
                }

                if (!isReady())
                {
                    return new Point(-1, -1);
                }

                IntPtr pPage = LoadPage(doc, targetPageIndividual - 1);
                NativePage nP = (NativePage)Marshal.PtrToStructure(pPage, typeof(NativePage));

                MuPdfEngine.Rectangle mBox = nP.MediaBox;
                MuPdfEngine.Rectangle mbox_mod = new MuPdfEngine.Rectangle();
                mbox_mod.Right = mBox.Right - mBox.Left;
                mbox_mod.Bottom = mBox.Bottom - mBox.Top;

                FreePage(doc, pPage);

                // Truncated to int: a width of 612.5 becomes 612.
                Point page_dimension = new Point((int)(mbox_mod.Right - mbox_mod.Left), (int)(mbox_mod.Bottom - mbox_mod.Top));
                // The key is known to be absent because of the check at the top, so Add does not
                // throw here.
                cachedPageDimensionMap.Add(page, page_dimension);

                return page_dimension;
            }
            catch (System.Exception e)
            {
                Global.Log(e.Message);
                Global.showExceptionDetailsWindow(e);
                return new Point(-1, -1);
            }
        }

        /// <summary>
        /// Maps a 1-based reader page to a 0-based pack number and a 1-based page inside that pack.
        /// </summary>
        private RenderTarget getTargetPackAtPage(int page_no)
        {
            if (invert_reading)
            {
                // Mirrors the page: with 100 pages, page 1 becomes 100 and page 100 becomes 1.
                page_no = this.total_page - page_no + 1;
            }
            // The ceiling of page_no / pack_size, minus one: with pack_size 10, page 25 gives 2 +
            // 1 - 1 = pack 2, and page 20 gives 2 + 0 - 1 = pack 1.
            int targetPack = (page_no / pack_size) + (page_no % pack_size > 0 ? 1 : 0) - 1;
            int targetPageIndividual = page_no % pack_size;
            // An exact multiple is the last page of its pack: page 20 is in-pack page 10 of pack
            // 1.
            if (targetPageIndividual == 0)
            {
                targetPageIndividual = pack_size;
            }
            return new RenderTarget(targetPack, targetPageIndividual);
        }

        public void Release()
        {
            Dispose();
        }

        [HandleProcessCorruptedStateExceptions]
        public void Dispose()
        {
            // Releases the handles in the same order as PrepareMupdfCore, then resets the fields
            // whether or not that step threw.
            try
            {
                if (doc != IntPtr.Zero)
                {
                    CloseDocument(doc);
                    Global.LogMI("close doc: " + doc);
                    doc = IntPtr.Zero;
                }

                if (context != IntPtr.Zero)
                {
                    FreeContext(context);
                    Global.LogMI("close context: " + context);
                    context = IntPtr.Zero;
                }
            }
            catch(Exception e)
            {
                Global.LogST(e.Message);
                Global.showExceptionDetailsWindow(e);
            }

            // After this, renderPageAt returns null until mu_core_init is called again; the static
            // dimension cache is left untouched.
            this.guid = null;
            this.dir_path = null;
            this.book_id_compacted = null;
            this.total_page = -1;
            this.total_pack = -1;
            this.pack_size = -1;
            this.curr_pack = -1;

            this.isCoreInit = false;
        }

        /// <summary>
        /// Affects every instance, since the cache is static.
        /// </summary>
        public static void GlobalDispose()
        {
            // Clearing any cached values.
            cachedPageDimensionMap.Clear();
        }

        #region Custom Structs required by MuPDF Library

        public struct BBox
        {
            public Int32 Left, Top, Right, Bottom;
        }
        
        /// <summary>
        /// Six floats that only appear as NativePage.Ctm; their 24 bytes set the offset at which
        /// MediaBox is read.
        /// </summary>
        public struct Matrix
        {
            public float zoomX, B, C, zoomY, E, F;
        }

        /// <summary>
        /// Sequential layout read from the start of the native page: Ctm (24 bytes), then MediaBox
        /// (16 bytes), then Rotate.
        /// </summary>
        public struct NativePage
        {
            public Matrix Ctm;
            public Rectangle MediaBox;
            public Int32 Rotate;
        }

        /// <summary>
        /// Float page edges; callers take the width as Right - Left and the height as Bottom - Top.
        /// </summary>
        public struct Rectangle
        {
            public float Left, Top, Right, Bottom;
            
        }
        #endregion

    }
}
