/*
 * Builds throwaway SQLite files that stand for the wizard's configuration database, Access sources
 * and day files. The constructor creates a uniquely named temporary folder and makes it the
 * process's current folder, so the relative file names in connection strings and Execute calls
 * land there; Dispose switches back and deletes it. WithSources, AddSource and Daily all write
 * through the static Execute, which opens a new connection for each statement.
 */
using System;
using System.IO;
using GalreVo.Tools;
using Mono.Data.Sqlite;

namespace GalreVo.Tests
{
    /// <summary>
    /// Makes the configuration database, the sources and the daily files as SQLite files in a new
    /// temporary current folder, under the names the wizard uses.
    /// </summary>
    sealed class SeltalorFiles : IDisposable
    {
        public const string ConfigPath = @"C:\Seltalor3\Config\DataBase.mdb";

        /// <summary>
        /// This is a field initialiser, so it captures the folder before the constructor body
        /// changes it.
        /// </summary>
        private readonly string _previousFolder = Directory.GetCurrentDirectory();

        public string Folder { get; private set; }

        public SeltalorFiles()
        {
            Folder = Path.Combine(Path.GetTempPath(), "galrevo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
        }

        /// <summary>
        /// Settings (two configured tables and one it lacks), the accumulation, audit and log
        /// sources, and a source whose file is missing.
        /// </summary>
        public SeltalorFiles WithSources()
        {
            // CHECK and UPDATE are bracketed because they are SQL keywords; AddSource sets only
            // CHECK and leaves UPDATE NULL.
            Execute(ConfigPath,
                "CREATE TABLE SOURCES (ID INTEGER, Name TEXT(50), ConnectionString LONGBINARY, [CHECK] YESNO, [UPDATE] YESNO)",
                "CREATE TABLE TABLES (ID TEXT(50), NAME TEXT(50), SOURCE_ID INTEGER)");
            // GONE is configured but never created, EXTRA is created but not configured, and
            // lost.mdb is never written.
            AddSource(1, "Settings", "settings.mdb", "CARD_T:CARD", "USER_T:USERS", "GONE_T:GONE");
            AddSource(2, "Accumulation", "accume.mdb", "DBT_ACC:ACCUM");
            AddSource(3, "Audit", "audit.mdb", "DBT_AUDIT:AUDIT");
            AddSource(4, "Log", "log.mdb", "DBT_LOGGING:LOGS");
            AddSource(5, "Lost", "lost.mdb", "LOST_T:LOST");
            // Rows 2 and 3 leave the UNIQUE column CODE NULL, and both users leave BADGE NULL,
            // which gives repeated NULLs in unique columns.
            Execute("settings.mdb",
                "CREATE TABLE CARD (ID INTEGER PRIMARY KEY, CODE TEXT(20) UNIQUE, PHOTO LONGBINARY, ISSUED DATETIME, NOTE MEMO, ACTIVE YESNO)",
                "CREATE TABLE USERS (ID INTEGER PRIMARY KEY, LOGIN TEXT(20), BADGE INTEGER UNIQUE)",
                "CREATE TABLE EXTRA (ID INTEGER PRIMARY KEY)",
                "INSERT INTO CARD VALUES (1, 'A1', X'0102', '2021-03-01 10:20:30', 'memo', 1)",
                "INSERT INTO CARD VALUES (2, NULL, NULL, NULL, NULL, 0)",
                "INSERT INTO CARD VALUES (3, NULL, NULL, NULL, NULL, 0)",
                "INSERT INTO USERS VALUES (7, 'anna', NULL)",
                "INSERT INTO USERS VALUES (8, 'ben', NULL)");
            foreach (string file in new[] { "accume.mdb", "audit.mdb", "log.mdb" })
                Daily(file, 5);
            return this;
        }

        public void AddSource(int id, string name, string file, params string[] tables)
        {
            Execute(ConfigPath, "INSERT INTO SOURCES (ID, Name, ConnectionString, [CHECK]) VALUES (@p0, @p1, @p2, 1)",
                id, name, Tool.Encrypt("Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=" + file + ";Mode=Share Deny None"));
            foreach (string table in tables)
                Execute(ConfigPath, "INSERT INTO TABLES (ID, NAME, SOURCE_ID) VALUES (@p0, @p1, @p2)",
                    table.Split(':')[0], table.Split(':')[1], id);
        }

        /// <summary>
        /// A file holding the accumulation, audit and log tables with the given number of rows.
        /// </summary>
        public void Daily(string path, int rows)
        {
            foreach (string table in new[] { "ACCUM", "AUDIT", "LOGS" })
            {
                Execute(path, string.Format("CREATE TABLE {0} (ID INTEGER PRIMARY KEY, TEXT TEXT(40), AT DATETIME)", table));
                // Rows are dated 2021-03-i, so a count above 31 makes DateTime throw, and a second
                // call on the same file fails at CREATE TABLE.
                for (int i = 1; i <= rows; i++)
                    Execute(path, string.Format("INSERT INTO {0} VALUES (@p0, @p1, @p2)", table), i, table + i, new DateTime(2021, 3, i));
            }
        }

        public static void Execute(string path, params string[] statements)
        {
            foreach (string sql in statements)
                Execute(path, sql, new object[0]);
        }

        public static void Execute(string path, string sql, params object[] values)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.Add(new SqliteParameter("@p" + i, values[i]));
                command.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            // The previous folder is restored first so that the temporary one is not current while
            // it is deleted; an IOException leaves the folder behind instead of failing the test.
            Directory.SetCurrentDirectory(_previousFolder);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
