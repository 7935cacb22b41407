/*
 * Static helpers shared by the reader: console logging tagged with thread id and calling method
 * names, debug and exception windows, MD5 and Base64 string encoding, and three writers that
 * persist reader settings to a SQLite database at a caller-supplied path. Every logging and window
 * helper does nothing unless Constants.debugable is true. Each database writer opens its own
 * connection, runs parameterized UPDATEs and closes it. Any exception goes to
 * showExceptionDetailsWindow instead of being rethrown, so callers get no signal of a failed
 * write.
 */
using System;
using System.Text;
using System.Data.SQLite;
using System.Runtime.ExceptionServices;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Security.Cryptography;

namespace ElvoMex
{
    public static class Global
    {
        /// <summary>
        /// Frame 1 is the method that called Log and frame 2 is its caller, so the output reads
        /// &lt;threadId&gt;[Caller&gt;CallersCaller] message. The stack walk happens only when
        /// debugging is on.
        /// </summary>
        public static void Log(String message)
        {
            if (Constants.debugable)
            {
                StackTrace st = new StackTrace();
                StackFrame sf1 = st.GetFrame(1);
                StackFrame sf2 = st.GetFrame(2);
                Console.WriteLine("<" + Thread.CurrentThread.ManagedThreadId + ">[" + sf1.GetMethod().Name + ">" + sf2.GetMethod().Name + "] " + message);  
            }
        }

        public static void LogMI(String message)
        {
            if (Constants.debugable)
            {
                StackTrace st = new StackTrace();
                MethodBase mb1 = st.GetFrame(1).GetMethod();
                MethodBase mb2 = st.GetFrame(2).GetMethod();
                Console.WriteLine("<" + Thread.CurrentThread.ManagedThreadId + ">[" + mb1.Name + ">" + mb2.Name + "] " + message);  
            }
        }

        /// <summary>
        /// Frame 0 is LogST itself, so the bracketed name is always LogST; the caller chain appears
        /// only in the full trace appended after the message.
        /// </summary>
        public static void LogST(String message)
        {
            if (Constants.debugable)
            {
                StackTrace stackTrace = new StackTrace();
                StackFrame sf = stackTrace.GetFrame(0);
                Console.WriteLine("<" + Thread.CurrentThread.ManagedThreadId + ">[" + sf.GetMethod().Name + "] " + message + "\nwith stack trace: " + stackTrace.ToString());  
            }
        }
        
        /// <summary>
        /// Generates MD5 hash.of a string(input) and returns it as a hex encoded string
        /// </summary>
        /// <param name="input">string</param>
        /// <returns>string</returns>
        public static string getMD5_WithHexOut(string input)
        {
            byte[] data;
            using (MD5 md5 = MD5.Create())
            {
                // MD5 yields 16 bytes, so the hex result is 32 uppercase characters; an empty
                // input hashes normally.
                data = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
            }
            if (data != null)
            {
                return BytesToHex(data);
            }
            return null;
        }
        
        public static string BytesToHex(byte[] bytes)
        {
            char[] c = new char[bytes.Length * 2];
            int b;
            for (int i = 0; i < bytes.Length; i++)
            {
                b = bytes[i] >> 4;
                // Branch-free nibble to hex. For b below 10, (b - 10) >> 31 is -1, which keeps the
                // mask -7, so 55 + b - 7 gives '0' to '9'. For 10 to 15 the shift gives 0, so 55 +
                // b gives 'A' to 'F'. For example, byte 0x3C yields 48 + 3 = '3', then 55 + 12 =
                // 'C'.
                c[i * 2] = (char)(55 + b + (((b - 10) >> 31) & -7));
                b = bytes[i] & 0xF;
                c[i * 2 + 1] = (char)(55 + b + (((b - 10) >> 31) & -7));
            }
            return new string(c);
        }

        /// <summary>
        /// Encodes a string to its base64 formatted output
        /// </summary>
        /// <param name="input">string</param>
        /// <returns>string</returns>
        public static string toBase64(string input)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            return Convert.ToBase64String(bytes);
        }
        
        /// <summary>
        /// Single shared debug window; messages accumulate in its text box across calls until the
        /// user closes it.
        /// </summary>
        static DebugWindow debugWindow;
        public static void showDebugWindow(String msg)
        {
            if (Constants.debugable && Constants.debugWindowEnable)
            {
                StackTrace stackTrace = new StackTrace();
                StackFrame sf = stackTrace.GetFrame(1);
                // Frame 1 is the direct caller and frame 3 is two levels above it; frame 2 is
                // skipped.
                StackFrame sf2 = stackTrace.GetFrame(3);
                if (debugWindow == null)
                {
                    debugWindow = new DebugWindow();
                    debugWindow.Closed += (sender, e) => debugWindow = null; // a closed window cannot be shown again
                }
                debugWindow.Title = "Debug";
                debugWindow.errTxtBox.Text += "\n[" + sf.GetMethod().Name + "] [" + sf2.GetMethod().Name + "] " + msg;
                debugWindow.Show();
            }
        }
        
        public static void showExceptionDetailsWindow(Exception e)
        {
            if (Constants.debugable)
            {
                // Unlike showDebugWindow, this opens a new window for every exception, so repeated
                // failures stack up as separate windows.
                DebugWindow exceptionWindow = new DebugWindow();
                exceptionWindow.Title = "Exception: " + e.ToString();
                exceptionWindow.errTxtBox.Text = e.ToString() + "\n" + e.StackTrace;
                exceptionWindow.Show();
            }
        }

        /// <summary>
        /// Lets the catch block below also receive corrupted-state exceptions such as access
        /// violations, which the .NET Framework otherwise does not deliver to managed catch blocks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public static void dbUpdate(String bookid, String db_file_path, bool doublePageMode, String colorMode, int current_page)
        {
            try
            {
                using (SQLiteConnection con = new SQLiteConnection("data source = " + db_file_path))
                {
                    con.Open();
                    // There is no WHERE clause, so the display settings are written to every row
                    // of users, while the page update below touches only the matching book.
                    using (SQLiteCommand cmd = new SQLiteCommand("UPDATE users set doublePageMode = @double_page, colorMode = @color_mode", con))
                    {
                        cmd.Parameters.AddWithValue("@double_page", doublePageMode);
                        cmd.Parameters.AddWithValue("@color_mode", colorMode);
                        cmd.ExecuteNonQuery();
                    }

                    // Runs outside any transaction, so if this statement fails the users update
                    // above stays committed.
                    using (SQLiteCommand cmd = new SQLiteCommand("UPDATE mybooks set current_page = @curr_page WHERE book_id = @bookid", con))
                    {
                        cmd.Parameters.AddWithValue("@curr_page", current_page);
                        cmd.Parameters.AddWithValue("@bookid", bookid);
                        cmd.ExecuteNonQuery();
                    }
                    con.Close();

                }
            }
            catch (Exception e)
            {

                showExceptionDetailsWindow(e);
            }
        }
        [HandleProcessCorruptedStateExceptions]
        public static void dbUpdateReadingMode(String db_file_path, bool is_lite_mode)
        {
            try
            {
                using (SQLiteConnection con = new SQLiteConnection("data source = " + db_file_path))
                {
                    con.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("UPDATE users set lite_mode = @lite_mode", con))
                    {
                        // Stored as the text "1" or "0" rather than as a bound bool.
                        cmd.Parameters.AddWithValue("@lite_mode", is_lite_mode ? "1" : "0");
                        cmd.ExecuteNonQuery();
                    }
                    con.Close();
                }
            }
            catch (Exception e)
            {

                showExceptionDetailsWindow(e);
            }
        }

        public static void dbUpdateModeSwitchingStatus(String db_file_path, bool is_mode_changing)
        {
            try
            {
                using (SQLiteConnection con = new SQLiteConnection("data source = " + db_file_path))
                {
                    con.Open();
                    using (SQLiteCommand cmd = new SQLiteCommand("UPDATE users set mode_switching = @mode_switching", con))
                    {
                        // Writes "1" while switching and "2" otherwise.
                        cmd.Parameters.AddWithValue("@mode_switching", is_mode_changing ? "1" : "2");
                        cmd.ExecuteNonQuery();
                    }
                    con.Close();
                }
            }
            catch (Exception e)
            {

                showExceptionDetailsWindow(e);
            }
        }
               
        public enum RENDERING_MODE
        {
            /// <summary>
            /// Only DAY_MODE is numbered explicitly; SEPIA_MODE and NIGHT_MODE follow as 1 and 2.
            /// </summary>
            DAY_MODE = 0, SEPIA_MODE, NIGHT_MODE
        }
    }
}
