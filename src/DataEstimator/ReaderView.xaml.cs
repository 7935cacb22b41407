/*
 * Shows a window whose webView control navigates to the URL passed in, with an instance of
 * Constants as its data context. Closing the window while the Closed handler is attached calls
 * MainActivity.Terminate. Release detaches that handler first, then disposes webView and closes
 * the window, so teardown started from MainActivity does not re-enter it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.ExceptionServices;

namespace ElvoMex
{
    /// <summary>
    /// Interaction logic for ReaderView.xaml
    /// </summary>
    public partial class ReaderView : Window
    {
        private static System.Windows.Controls.ListBox sReaderListBox;
        private const int DELTA_THRESHOLD = 200;

        
       
        private bool isPageNoTxtWasChanged = false;
        private bool isZoomLevelTextWasChanged = false;

        private int last_reader_height;
        private String url;
        private System.Windows.Forms.WebBrowser Browser;
        private System.Windows.Input.KeyEventHandler hookKeyEvent;
        private string db_file_path;
        private Global.RENDERING_MODE color_mode;

        public ReaderView(String url)
        {
            InitializeComponent();
            

            this.rootParent.DataContext = new Constants();

            this.Closed += new EventHandler(onWindowClosed);
            this.url = url;
            // Navigation starts here, after InitializeComponent has created webView.
            webView.Navigate(url);
        }

        
        [HandleProcessCorruptedStateExceptions]
        void onWindowClosed(object sender, EventArgs e)
        {
            try
            {
                // Goes through ClosePdfReader, which disposes the MainActivity instance and so
                // calls Release on this window.
                MainActivity.Terminate();
            }
            catch (Exception ex)
            {
                Global.showExceptionDetailsWindow(ex);
            }
            
        }

        private void onWindowDeactivated(object sender, EventArgs e)
        {
        }

        private void onWindowDeactivated(object sender, RoutedEventArgs e)
        {
            
        }

        private void onWindowActivated(object sender, EventArgs e)
        {
        }

        [HandleProcessCorruptedStateExceptions]
        public void Release()
        {
            try
            {
                // A fresh delegate removes the one added in the constructor, because delegates
                // compare equal by target and method.
                this.Closed -= new EventHandler(onWindowClosed);
                webView.Dispose();
                this.Close();
            }
            catch (Exception e)
            {
                Global.showExceptionDetailsWindow(e);
            }
        }
    }
}
