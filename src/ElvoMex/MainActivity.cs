/*
 * Hosts one book-reader window for a native caller, which passes strings as ANSI pointers and
 * flags as integers. startReadingBook turns these into managed values and keeps a single static
 * MainActivity: the first call builds the window, and later calls reload it through ReInit.
 * alertForBlackListedProgram shows or hides an alert on that window. The close methods and
 * Terminate dispose it, and Dispose clears the static instance so the next open builds a new
 * window. Errors are caught at each entry point and shown in a details window rather than passed
 * back to the native caller.
 */
using System;
using System.Linq;
using System.Windows;

using System.Windows.Controls;

using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace ElvoMex
{
    public class MainActivity : IDisposable
    {
        /// <summary>
        /// Win32 call that sets how a window may be shown outside the desktop, used below on this
        /// process's main window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowDisplayAffinity")]
        private static extern bool SetWindowDisplayAffinity(IntPtr hWnd, int dwAffinity);
        private delegate void InvokeDelegate();
        private const string ALRINIA_WINDOW_TITLE = "ALRINIA: Mobile E-Books - ";
        string username;
        string book_title;
        string book_id;
        string book_id_offset;
        bool invert_reading;
        ReaderView reader;
        string db_file_path;
        String userToken;
        bool syncLastRead = true;
        bool has_struct;
        string mediaURL;
        public MainActivity(string guid, string dir_path, string username, string booktitle, string bookid, string bookid_offset, string page_count, string pack_size, string current_page, bool invert_reading, string db_file_path, bool start_with_two_page, Global.RENDERING_MODE color_mode, String userToken, bool syncLastRead, bool has_struct, string mediaURL)
        {
            try
            {
                this.username = username;
                this.book_title = booktitle;
                this.book_id = bookid;
                this.book_id_offset = bookid_offset;
                this.invert_reading = invert_reading;                
                this.db_file_path = db_file_path;                
                this.userToken = userToken;
                this.syncLastRead = syncLastRead;
                this.has_struct = has_struct;
                this.mediaURL = mediaURL;

                // If ReaderView throws, the catch below leaves reader null, and startReadingBook
                // then drops this instance.
                this.reader = new ReaderView(guid, dir_path, bookid, bookid_offset, page_count, pack_size, current_page, invert_reading, db_file_path, start_with_two_page, color_mode, userToken, syncLastRead, has_struct, mediaURL);
                reader.MinHeight = ReaderView.MIN_HEIGHT;
                reader.MinWidth = ReaderView.MIN_WIDTH;
                reader.Title = booktitle + " reader";
                reader.Show();
                    
                reader.Activate();

                // SetWindowDisplayAffinity exists only on Windows 7 (NT 6.1) and later, so older
                // versions skip it.
                if (Environment.OSVersion.Version.Major > 6 || Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 1)
                {
                    // Each process whose main window title contains " reader" triggers the call;
                    // the title set above makes this process match. The call always targets the
                    // current process's window, never the matched one.
                    foreach (Process p in Process.GetProcesses())
                    {
                        if (p.MainWindowTitle.Contains(" reader"))
                        {
                            IntPtr pWnd = Process.GetCurrentProcess().MainWindowHandle;
                            // Affinity 1 is WDA_MONITOR, which asks Windows to show the window's
                            // content only on a monitor.
                            SetWindowDisplayAffinity(pWnd, 1);
                        }
                    }
                }

                // Queued on the window's dispatcher, so it runs after the work in progress there;
                // bringWindowToFront then maximizes and focuses the window.
                reader.Dispatcher.BeginInvoke(new InvokeDelegate(bringWindowToFront));
            }
            catch (System.Exception e)
            {
                // Failures are shown, not rethrown, so the native caller never sees a managed
                // exception.
                Global.showExceptionDetailsWindow(e);
            }
        }

        //This is called multiple times
        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        public static void startReadingBook(IntPtr chguid, IntPtr chdir_path, IntPtr chusername, IntPtr chbooktitle, 
            IntPtr chbookid, IntPtr chbookid_offset, IntPtr chdb_file_path, int ipage_count, int ipack_size, int icurrent_page, 
            int iinvert_reading, int istart_with_two_page, int istart_color_mode, IntPtr chusertoken, int isyncLastRead, int ihas_struct, IntPtr chmediaURL)
        {
            try
            {
                // Each pointer is read as a null-terminated ANSI string; a zero pointer gives
                // null.
                string guid = Marshal.PtrToStringAnsi(chguid);
                string dir_path = Marshal.PtrToStringAnsi(chdir_path);
                string username = Marshal.PtrToStringAnsi(chusername);
                string booktitle = Marshal.PtrToStringAnsi(chbooktitle);
                string bookid = Marshal.PtrToStringAnsi(chbookid);
                string bookid_offset = Marshal.PtrToStringAnsi(chbookid_offset);
                string db_file_path = Marshal.PtrToStringAnsi(chdb_file_path);
                // The page values are passed on as decimal text, for example 120 becomes "120".
                String page_count = "" + ipage_count;
                String pack_size = "" + ipack_size;
                String current_page = "" + icurrent_page;
                // Only 1 means true; 0, 2 or any other value gives false.
                bool invert_reading = iinvert_reading == 1;
                bool start_with_two_page = istart_with_two_page == 1;
                bool syncLastRead = isyncLastRead == 1;
                String userToken = Marshal.PtrToStringAnsi(chusertoken);
                bool has_struct = ihas_struct == 1;
                string mediaURL = Marshal.PtrToStringAnsi(chmediaURL);

                // 1 selects night mode and 2 selects sepia; any other value, including 0, keeps
                // day mode.
                Global.RENDERING_MODE color_mode = Global.RENDERING_MODE.DAY_MODE;
                if (istart_color_mode == 1)
                {
                    color_mode = Global.RENDERING_MODE.NIGHT_MODE;
                }
                else if (istart_color_mode == 2)
                {
                    color_mode = Global.RENDERING_MODE.SEPIA_MODE;
                }

                // Only one reader window exists: the first call builds it and each later call
                // reuses it through ReInit.
                if (instance == null)
                {
                    instance = new MainActivity(guid, dir_path, username, booktitle, bookid, bookid_offset, page_count, pack_size, current_page, invert_reading, db_file_path, start_with_two_page, color_mode,
                        userToken, syncLastRead, has_struct, mediaURL);
                    if (instance.reader == null) //the window could not be made: the next open makes a new one
                    {
                        instance = null;
                    }
                }
                else
                {
                    instance.ReInit(guid, dir_path, username, booktitle, bookid, bookid_offset, page_count, pack_size, current_page, db_file_path, invert_reading, start_with_two_page, color_mode,
                        userToken, syncLastRead, has_struct, mediaURL);
                }
            }
            catch (System.Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        /// <summary>
        /// Shared by all static entry points; set by startReadingBook and cleared by Dispose.
        /// </summary>
        private static MainActivity instance = null;        

        /// <summary>
        /// In .NET Framework this attribute lets the catch below also receive corrupted-state
        /// exceptions such as access violations.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static void alertForBlackListedProgram(int has_bad_proc, IntPtr badProc)
        {
            try
            {                
                // 1 shows the alert with the process name read from badProc; any other value
                // dismisses it. With no open reader, both branches do nothing.
                if (has_bad_proc == 1)
                {
                    string detectedBadProc = Marshal.PtrToStringAnsi(badProc);
                    if (instance != null)
                    {
                        instance.reader.AlertBadProcScreen(detectedBadProc);
                    }
                }
                else
                {
                    if (instance != null)
                    {
                        instance.reader.DismissAlertBadProcScreen();
                    }
                }
                

            }
            catch (System.Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        private void ReInit(string guid, string dir_path, string username, string booktitle, string bookid, string bookid_offset, string page_count, string pack_size, string current_page, string db_file_path, bool invert_reading, bool start_with_two_page, Global.RENDERING_MODE color_mode,
                        String userToken, bool syncLastRead, bool has_struct, String mediaURL)
        {
            try
            {
                // Only the book fields are stored again; invert_reading, userToken, syncLastRead,
                // has_struct and mediaURL go to the reader but keep their old values here.
                this.username = username;
                this.book_title = booktitle;
                this.book_id = bookid;
                this.book_id_offset = bookid_offset;
                                
                this.db_file_path = db_file_path;

                // The reader is reset before the new book is loaded into it.
                this.reader.Reset();
                this.reader.ReInit(guid, dir_path, bookid, this.book_id_offset, page_count, pack_size, current_page, invert_reading, start_with_two_page, 
                    color_mode, userToken, syncLastRead, has_struct, mediaURL);
                reader.MinHeight = ReaderView.MIN_HEIGHT;
                reader.MinWidth = ReaderView.MIN_WIDTH;
                // Here the title is the bare book title, without the " reader" suffix the
                // constructor adds.
                reader.Title = booktitle;
                reader.Dispatcher.BeginInvoke(new InvokeDelegate(bringWindowToFront));
            }
            catch (System.Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        private void bringWindowToFront()
        {
            reader.Show();
            reader.Activate();
            // Show and Activate come first so the window is visible and active before it is
            // maximized and given focus.
            reader.WindowState = WindowState.Maximized;
            reader.Focus();
        }

        [HandleProcessCorruptedStateExceptions]
        public static void close_pdf_reader()
        {
            try
            {
                if (instance != null)
                {
                    // Does nothing when no reader is open, so repeated calls are harmless.
                    Global.Log("On Terminate: !");
                    instance.Dispose();
                    // Forces a full blocking collection of every generation right after the reader
                    // is released.
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                }
                
            }
            catch (System.Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }
        

        
        /// <summary>
        /// Same steps as close_pdf_reader.
        /// </summary>
        public static void ClosePdfReader()
        {
            try
            {
                if (instance != null)
                {      
                    Global.Log("On Terminate: !");
                    instance.Dispose();
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
                }
                
            }
            catch (System.Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        

        /// <summary>
        /// Calls ClosePdfReader.
        /// </summary>
        public static void Terminate()
        {
            ClosePdfReader();
        }


        [HandleProcessCorruptedStateExceptions]
        public void Dispose()
        {
            // These fields are cleared before the try, so they are cleared even if Release throws.
            username = null;
            book_title = null;
            book_id = null;
            try
            {   
                this.reader.Release();
                this.reader = null;
                // Clearing the shared instance makes the next startReadingBook build a new window.
                // If Release throws, this line is skipped and the instance stays set.
                MainActivity.instance = null;

            }
            catch (System.Exception e)
            {
                Global.showExceptionDetailsWindow(e); 
            }
        }
    }
}
