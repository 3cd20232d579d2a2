/*
 * Tests the connection page and the migration Process against a StandIn server fed with
 * SeltalorFiles sources. Load fixes the order each migration test needs: it initialises the Access
 * databases, limits every daily group to 1 and 2 March 2021, calls UseInWizard and builds a
 * Process that reports into the given error list. After Do, results are read back from the server
 * with StandIn.Column and from the SQLite configuration file with Config. The cases cover a full
 * copy, a failed login, a table without a primary key, NULLs in unique columns and a rerun.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using GalreVo.Migration;
using GalreVo.Tools;
using GalreVo.Work;
using Mono.Data.Sqlite;
using Xunit;

namespace GalreVo.Tests
{
    public class MigrationTests
    {
        /// <summary>
        /// Kept in the order of the new SOURCES rows, so index i pairs each database with the i-th
        /// decrypted connection string below.
        /// </summary>
        private static readonly string[] ServerDatabases = { "DB_SOLNOVAN_DATA", "DB_SOLNOVAN_ACCUME", "DB_SOLNOVAN_AUDIT", "DB_SOLNOVAN_LOGGING" };

        [Fact]
        public void TestConnectionAcceptsTheServerAndKeepsTheTrimmedSettings()
        {
            using (StandIn server = new StandIn())
            using (UserControl_SqlServer page = new UserControl_SqlServer())
            {
                // The padding around the name and the password is expected to be trimmed before
                // the values reach GlobalData.
                page.Controls.Find("textBoxSqlServerName", true)[0].Text = "  " + server.Name + " ";
                page.Controls.Find("textBoxPassword", true)[0].Text = StandIn.Password + " ";

                Assert.True(page.TestConnection(false));
                Assert.Equal(server.Name, GlobalData.SqlServer_Name);
                Assert.Equal(StandIn.Password, GlobalData.SqlServer_Main_Password);
            }
        }

        private static Process Load(StandIn server, List<string> errors)
        {
            string error;
            Assert.True(GlobalData.AccessDatabases.Initialise(out error), error);
            foreach (AccessDailyDatabase daily in GlobalData.AccessDatabases.Databases.Values.OfType<AccessDailyDatabase>())
            {
                daily.DtFrom = new DateTime(2021, 3, 1);
                daily.DtTo = new DateTime(2021, 3, 2);
            }
            server.UseInWizard();
            Process process = new Process();
            // errors gathers every message the Process reports, so a test can show them all when
            // Do fails or count them.
            process.OnError += errors.Add;
            return process;
        }

        private static List<object> Config(string sql)
        {
            return StandIn.FirstColumn(new SqliteConnection("Data Source=" + SeltalorFiles.ConfigPath), sql);
        }

        [Fact]
        public void MigrationCopiesTheSourcesAndRepointsTheConfiguration()
        {
            using (SeltalorFiles files = new SeltalorFiles().WithSources())
            using (StandIn server = new StandIn())
            {
                // Gives the accumulation group one day file, for 1 March, with three rows in each
                // table.
                files.Daily(@"C:\Seltalor3\ACCUME\ac210301.mdb", 3);
                List<string> errors = new List<string>();
                // The level an earlier run against an older server left behind.
                GlobalData.SqlServer_Compatibility_Level = 80;

                // On failure the collected errors become the assert message.
                Assert.True(Load(server, errors).Do(), string.Join(Environment.NewLine, errors));

                foreach (string database in ServerDatabases)
                {
                    // Opening each database with the Solnovan login shows that the migration
                    // created that login with access to all four databases.
                    string solnovan = string.Format("Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                        server.Name, database, GlobalData.SqlServer_Solnovan_Login, GlobalData.SqlServer_Solnovan_Password);
                    using (SqlConnection connection = new SqlConnection(solnovan))
                        connection.Open();
                }
                // The stand-in is version 10.50, which takes level 100.
                Assert.Equal(new object[] { 100, 100, 100, 100 }, server.Column("master", "SELECT compatibility_level FROM databases WHERE name LIKE 'DB_SOLNOVAN_%'"));
                Assert.Equal(new object[] { 1, 2, 3 }, server.Column("DB_SOLNOVAN_DATA", "SELECT ID FROM CARD ORDER BY ID"));
                Assert.Equal(new object[] { new byte[] { 1, 2 } }, server.Column("DB_SOLNOVAN_DATA", "SELECT PHOTO FROM CARD WHERE ID = 1"));
                Assert.Equal(new object[] { new DateTime(2021, 3, 1, 10, 20, 30) }, server.Column("DB_SOLNOVAN_DATA", "SELECT ISSUED FROM CARD WHERE ID = 1"));
                Assert.Equal(new object[] { "anna", "ben" }, server.Column("DB_SOLNOVAN_DATA", "SELECT LOGIN FROM USERS ORDER BY ID"));
                // The sources of the daily groups give their structure only; each day's file its rows.
                Assert.Equal(new object[] { 0 }, server.Column("DB_SOLNOVAN_ACCUME", "SELECT COUNT(*) FROM ACCUM"));
                Assert.Equal(new object[] { 0 }, server.Column("DB_SOLNOVAN_AUDIT", "SELECT COUNT(*) FROM AUDIT"));
                Assert.Equal(new object[] { 0 }, server.Column("DB_SOLNOVAN_LOGGING", "SELECT COUNT(*) FROM LOGS"));
                // The day table is named from the file's date, and its rows are ACCUM1 to ACCUM3
                // as Daily wrote them.
                Assert.Equal(new object[] { "ACCUM1", "ACCUM2", "ACCUM3" }, server.Column("DB_SOLNOVAN_ACCUME", "SELECT TEXT FROM ACCUM_20210301 ORDER BY ID"));
                // No file exists for 2 March, so OBJECT_ID is expected to give NULL for that day's
                // table.
                Assert.Equal(new object[] { DBNull.Value }, server.Column("DB_SOLNOVAN_ACCUME", "SELECT OBJECT_ID(N'ACCUM_20210302', N'U')"));

                // All five former sources, Lost included, are expected in SOURCES_ACCESS, while
                // SOURCES now lists the four server databases.
                Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, Config("SELECT ID FROM SOURCES_ACCESS ORDER BY ID").Select(Convert.ToInt64));
                Assert.Equal(new object[] { "DB_SOLNOVAN_DATA", "DB_SOLNOVAN_ACCUME", "DB_SOLNOVAN_AUDIT", "DB_SOLNOVAN_LOGGING" }, Config("SELECT NAME FROM SOURCES ORDER BY ID"));
                // Connection strings are stored encrypted by Tool.Encrypt, so they are decrypted
                // before the catalog and server are checked.
                List<string> connectionStrings = Config("SELECT ConnectionString FROM SOURCES ORDER BY ID").Select(v => Tool.Decrypt((byte[])v)).ToList();
                for (int i = 0; i < ServerDatabases.Length; i++)
                {
                    Assert.Contains("Initial Catalog=" + ServerDatabases[i] + ";", connectionStrings[i]);
                    Assert.Contains("Data Source=" + server.Name + ";", connectionStrings[i]);
                }
                // ORDER BY ID sorts the text IDs, so the values belong in turn to CARD_T, DBT_ACC,
                // DBT_AUDIT, DBT_LOGGING, GONE_T, LOST_T and USER_T.
                Assert.Equal(new long[] { 1, 2, 4, 6, 1, 1, 1 }, Config("SELECT SOURCE_ID FROM TABLES ORDER BY ID").Select(Convert.ToInt64));
            }
        }

        [Fact]
        public void MigrationStopsWithTheServerErrorWhenTheLoginFails()
        {
            using (new SeltalorFiles().WithSources())
            using (StandIn server = new StandIn())
            {
                List<string> errors = new List<string>();
                Process process = Load(server, errors);
                // Set after Load, which calls UseInWizard, so the wrong password is the one in
                // place when Do runs; exactly one error is expected, and it carries the server's
                // own message.
                GlobalData.SqlServer_Main_Password = "wrong";

                Assert.False(process.Do());
                Assert.Equal(1, errors.Count);
                Assert.StartsWith("Can't create Sql Server DB_SOLNOVAN_AUDIT database", errors[0]);
                Assert.Contains("Login failed for user 'sa'.", errors[0]);
            }
        }

        [Fact]
        public void MigrationRulesForKeysMissingPrimaryKeysAndReruns()
        {
            using (SeltalorFiles files = new SeltalorFiles().WithSources())
            using (StandIn server = new StandIn())
            {
                files.Daily(@"C:\Seltalor3\ACCUME\ac210301.mdb", 3);
                // NOPK has no primary key and is configured on source 1, so its copy must fail
                // while CARD and USERS are still copied.
                SeltalorFiles.Execute("settings.mdb", "CREATE TABLE NOPK (NAME TEXT(20))", "INSERT INTO NOPK VALUES ('x')");
                SeltalorFiles.Execute(SeltalorFiles.ConfigPath, "INSERT INTO TABLES VALUES ('NOPK_T', 'NOPK', 1)");
                List<string> errors = new List<string>();

                Assert.False(Load(server, errors).Do());
                Assert.Contains(errors, e => e.Contains("table NOPK") && e.Contains("Unknown table primary key"));
                // NULLs repeated in a unique column get '?' and the key, or minus the key.
                Assert.Equal(new object[] { "A1", "?2", "?3" }, server.Column("DB_SOLNOVAN_DATA", "SELECT CODE FROM CARD ORDER BY ID"));
                // BADGE is an integer column, so users 7 and 8 get -7 and -8, where the text
                // column CODE gave rows 2 and 3 the values ?2 and ?3.
                Assert.Equal(new object[] { -7, -8 }, server.Column("DB_SOLNOVAN_DATA", "SELECT BADGE FROM USERS ORDER BY ID"));
                // A failed migration leaves the configuration as it was.
                Assert.Equal(5, Config("SELECT ID FROM SOURCES").Count);

                // A second run on the same server and error list fails again, and the counts below
                // show that it added no duplicate rows.
                Assert.False(Load(server, errors).Do());
                Assert.Equal(new object[] { 3 }, server.Column("DB_SOLNOVAN_DATA", "SELECT COUNT(*) FROM CARD"));
                Assert.Equal(new object[] { 3 }, server.Column("DB_SOLNOVAN_ACCUME", "SELECT COUNT(*) FROM ACCUM_20210301"));
            }
        }
    }
}
