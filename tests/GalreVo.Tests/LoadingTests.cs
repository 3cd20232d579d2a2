/*
 * Checks GlobalData.AccessDatabases.Initialise against the files SeltalorFiles writes into a fresh
 * current folder. One test does a full load and inspects the databases, tables and columns it
 * produces. The other two loads must fail: one has no configuration database, and in the other no
 * source file opens.
 */
using System.Linq;
using GalreVo.Migration;
using GalreVo.Tools;
using Xunit;

namespace GalreVo.Tests
{
    public class LoadingTests
    {
        [Fact]
        public void StartLoadsTheSourcesTheirTablesAndTheDailyGroups()
        {
            using (new SeltalorFiles().WithSources())
            {
                string error;
                Assert.True(GlobalData.AccessDatabases.Initialise(out error), error);

                var databases = GlobalData.GetAccessDatabases();
                // Lost is missing because lost.mdb is never created, and the three daily groups
                // join the four sources that do open.
                Assert.Equal(new[] { "Accumulation", "Audit", "Daily Accumulation Databases", "Daily Audit Databases", "Daily Log Databases", "Log", "Settings" },
                    databases.Select(d => d.Name));

                AccessDatabase settings = databases.Single(d => d.Name == "Settings");
                Assert.Equal(SqlDatabaseType.DB_SOLNOVAN_DATA, settings.SqlDatabaseType);
                // Only configured tables that the file holds, and only supported columns.
                Assert.Equal(new[] { "CARD", "USERS" }, settings.Tables.Select(t => t.TableName));
                // GONE is configured but absent from settings.mdb, and EXTRA is in the file but
                // not configured.
                AccessTable card = settings.Tables[0];
                Assert.Equal("CARD_T", card.TableID);
                // CARD's NOTE (MEMO) and ACTIVE (YESNO) are the columns expected to be dropped.
                Assert.Equal(new[] { "ID", "CODE", "PHOTO", "ISSUED" }, card.Columns.Select(c => c.ColumnName));
                Assert.True(card.Columns[0].IsPrimary);
                Assert.False(card.Columns[1].IsPrimary);
                Assert.True(card.Columns[1].IsUnique);
                // 20 comes from CODE TEXT(20).
                Assert.Equal(20, card.Columns[1].Length);

                Assert.Equal(SqlDatabaseType.DB_SOLNOVAN_AUDIT, databases.Single(d => d.Name == "Audit").SqlDatabaseType);
                AccessDailyDatabase dailyLogs = (AccessDailyDatabase)GlobalData.AccessDatabases.Databases[(int)SqlDatabaseType.DB_DAILY_LOGS];
                Assert.Equal("LOGS", dailyLogs.AccessTableName);
            }
        }

        [Fact]
        public void StartFailsWithoutAConfigurationDatabase()
        {
            using (new SeltalorFiles())
            {
                string error;
                Assert.False(GlobalData.AccessDatabases.Initialise(out error));
                Assert.Empty(GlobalData.AccessDatabases.Databases);
            }
        }

        [Fact]
        public void StartFailsWhenNoSourceOpens()
        {
            using (SeltalorFiles files = new SeltalorFiles().WithSources())
            {
                // Only Lost is left, and its lost.mdb was never created.
                SeltalorFiles.Execute(SeltalorFiles.ConfigPath, "DELETE FROM SOURCES WHERE ID < 5");

                string error;
                Assert.False(GlobalData.AccessDatabases.Initialise(out error));
                Assert.Equal("No Solnovan access databases found!", error);
            }
        }
    }
}
