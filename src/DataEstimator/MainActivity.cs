/*
 * Opens and closes a single reader window for an external host. startReadingBook turns an
 * unmanaged ANSI string pointer into a URL, builds a ReaderView for it and keeps the result in a
 * static instance. The close entry points and the window's own Closed handler all lead to Dispose,
 * which releases the window and clears instance so that later close calls do nothing. Each entry
 * point catches exceptions and shows them only in debug mode.
 */
using System;
using System.Windows;
using System.Data.SQLite;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime;

namespace ElvoMex
{
    public class MainActivity : IDisposable
    {
        private const string ALRINIA_WINDOW_TITLE = "ALRINIA: Mobile E-Books - ";

        private string username;
        private string book_title;
        private string book_id;
        private string book_id_offset;
       

        private bool invert_reading = false;
        private bool syncLastRead = true;

        private ReaderView reader;
        private string db_file_path;
        private String userToken;

        private static MainActivity instance;

        /// <summary>
        /// If ReaderView construction throws, reader stays null and startReadingBook discards the
        /// instance.
        /// </summary>
        public MainActivity(string url)
        {
            try
            {
                reader = new ReaderView(url);
                reader.Show();
                reader.Activate();
                // Queued on the window's dispatcher, so maximizing and focusing run after the
                // current call returns rather than during construction.
                reader.Dispatcher.BeginInvoke(new InvokeDelegate(bringWindowToFront));
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        delegate void InvokeDelegate();
        [STAThread]
        [HandleProcessCorruptedStateExceptions]
        public static void startReadingBook(IntPtr churl)
        {
            try
            {
                // Reads a null-terminated ANSI string from the pointer, which must stay valid
                // until this call returns.
                instance = new MainActivity(Marshal.PtrToStringAnsi(churl));
                if (instance.reader == null) //the window could not be made: there is nothing to close
                {
                    instance = null;
                }
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        private void bringWindowToFront()
        {
            reader.Show();
            reader.Activate();
            reader.WindowState = WindowState.Maximized;
            reader.Focus();
        }

        [HandleProcessCorruptedStateExceptions]
        public static void close_media_viewer()
        {
            try
            {
                if (instance != null)
                {
                    Global.Log("On Terminate: !");
                    
                    instance.Dispose();

                    // Forces a full blocking collection of every generation right after the window
                    // is released.
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);    
                }
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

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
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

        public static void Terminate()
        {
            // Follows the same path as close_media_viewer, apart from the corrupted-state
            // attribute.
            ClosePdfReader();
        }

        [HandleProcessCorruptedStateExceptions]
        public void Dispose()
        {
            try
            {
                username = null;
                book_title = null;
                book_id = null;

                // Release unhooks the window's Closed handler before closing it, so this close
                // does not call back into Terminate.
                reader.Release();
                reader = null;
                instance = null;
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }

    }
}
