/*
 * Each test gets a new instance from xUnit, and with it a fresh temp SQLite file built from the
 * shipped host_database.sql, holding one user row and books 7, 8 and 9 at page 1. A test calls one
 * of Global's update methods on that file, then reads single values back through fresh
 * connections. OpenHandles checks through /proc/self/fd that Global left no descriptor open on the
 * file, so these tests only run on Linux.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using ElvoMex;
using Xunit;

namespace ElvoMex.Tests
{
    // Global's updates of the host's database, on one made from the shipped schema
    public class HostDatabaseTests
    {
        /// <summary>
        /// A GUID in the name keeps each test's file apart; SQLite creates the file on the first
        /// open in the constructor.
        /// </summary>
        private readonly string db = Path.Combine(Path.GetTempPath(), "alrinia-" + Guid.NewGuid().ToString("N") + ".db");

        public HostDatabaseTests()
        {
            Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "host_database.sql")));
            // The same user row that the host inserts into a new database.
            Execute("INSERT INTO users VALUES (0, '0', '1', '0');" +
                "INSERT INTO mybooks VALUES ('7', 1); INSERT INTO mybooks VALUES ('8', 1); INSERT INTO mybooks VALUES ('9', 1);");
        }

        private void Execute(string sql)
        {
            using (var con = new SQLiteConnection("data source = " + db))
            {
                con.Open();
                using (var cmd = new SQLiteCommand(sql, con))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private string Read(string sql)
        {
            using (var con = new SQLiteConnection("data source = " + db))
            {
                con.Open();
                using (var cmd = new SQLiteCommand(sql, con))
                {
                    // ExecuteScalar returns the first column of the first row; converting it to
                    // text lets 33 compare as "33".
                    return Convert.ToString(cmd.ExecuteScalar());
                }
            }
        }

        // the file descriptors of this process that are open on the database file (Linux)
        private int OpenHandles()
        {
            // LinkTarget resolves each descriptor's symlink, and only a path exactly equal to db
            // counts; db is absolute because it is built from GetTempPath.
            return Directory.GetFiles("/proc/self/fd").Count(fd => new FileInfo(fd).LinkTarget == db);
        }

        // closing the reader saves the book's page and the page and colour modes, and leaves the host's file closed
        [Fact]
        public void SavesTheCurrentPageOfThatBookAndTheModes()
        {
            Global.dbUpdate("8", db, true, "2", 33);
            Assert.Equal(0, OpenHandles());

            // Books 7 and 9 still at page 1 show that only the row of book 8 was written.
            Assert.Equal("33", Read("SELECT current_page FROM mybooks WHERE book_id = '8'"));
            Assert.Equal("1", Read("SELECT current_page FROM mybooks WHERE book_id = '7'"));
            Assert.Equal("1", Read("SELECT current_page FROM mybooks WHERE book_id = '9'"));
            Assert.Equal("1", Read("SELECT doublePageMode FROM users"));
            Assert.Equal("2", Read("SELECT colorMode FROM users"));
        }

        // back to shelf / normal reading mode
        [Fact]
        public void WritesTheReadingModeAndModeSwitchingFlags()
        {
            Global.dbUpdateReadingMode(db, false);
            Assert.Equal("0", Read("SELECT lite_mode FROM users"));
            Global.dbUpdateReadingMode(db, true);
            Assert.Equal("1", Read("SELECT lite_mode FROM users"));

            Global.dbUpdateModeSwitchingStatus(db, true);
            Assert.Equal("1", Read("SELECT mode_switching FROM users"));
            Global.dbUpdateModeSwitchingStatus(db, false);
            // As checked here, false stores 2, not 0.
            Assert.Equal("2", Read("SELECT mode_switching FROM users"));
            Assert.Equal(0, OpenHandles());
        }
    }
}
