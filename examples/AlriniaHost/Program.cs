extern alias reader;
extern alias viewer;

using System;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;

namespace AlriniaHost
{
    // Does what the native shelf application does: creates the WPF Application, hands the
    // libraries C strings and ints, and runs until the window closes.
    public static class Program
    {
        private const string USAGE = "usage: AlriniaHost reader <pack folder> <book id> <page count> <pack size> [starting page] [database]\n" +
                                     "       AlriniaHost viewer <url>";

        [STAThread]
        public static int Main(string[] args)
        {
            // the reader's or the viewer's window is the first one made, so it is the main window
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };

            if (args.Length == 2 && args[0] == "viewer")
            {
                viewer::ElvoMex.MainActivity.startReadingBook(C(args[1]));
            }
            else if (args.Length >= 5 && args.Length <= 7 && args[0] == "reader")
            {
                string dir_path = args[1].EndsWith(Path.DirectorySeparatorChar.ToString()) ? args[1] : args[1] + Path.DirectorySeparatorChar;
                string book_id = args[2];
                int starting_page = args.Length > 5 ? int.Parse(args[5]) : 1;
                string db_file_path = Path.GetFullPath(args.Length > 6 ? args[6] : "alrinia.db");
                CreateDatabase(db_file_path, book_id);

                reader::ElvoMex.MainActivity.startReadingBook(C(""), C(dir_path), C("reader"), C("Book " + book_id),
                    C(book_id), C("0"), C(db_file_path), int.Parse(args[3]), int.Parse(args[4]), starting_page,
                    0, 0, 0, C(""), 1, 0, C(""));
            }
            else
            {
                Console.Error.WriteLine(USAGE);
                return 1;
            }
            return app.Run();
        }

        private static IntPtr C(string s)
        {
            return Marshal.StringToHGlobalAnsi(s);
        }

        // the host's database, made from the schema that ships with Global when it is missing,
        // with the one user; and the row of the book that the reader saves its state to, when it lacks one
        private static void CreateDatabase(string db_file_path, string book_id)
        {
            bool is_new = !File.Exists(db_file_path);
            using (SQLiteConnection con = new SQLiteConnection("data source = " + db_file_path))
            {
                con.Open();
                if (is_new)
                {
                    new SQLiteCommand(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "host_database.sql")), con).ExecuteNonQuery();
                    new SQLiteCommand("INSERT INTO users VALUES (0, '0', '1', '0');", con).ExecuteNonQuery();
                }
                SQLiteCommand cmd = new SQLiteCommand("INSERT INTO mybooks SELECT @bookid, 1 WHERE NOT EXISTS (SELECT 1 FROM mybooks WHERE book_id = @bookid);", con);
                cmd.Parameters.AddWithValue("@bookid", book_id);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
