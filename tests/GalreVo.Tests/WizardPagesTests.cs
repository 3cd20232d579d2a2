/*
 * Tests drive the migration wizard's pages in memory. Each test builds AccessDatabase objects,
 * hands them to a page, works the page's controls by name and checks what the page writes back or
 * shows. The confirmation test fills the static GlobalData.AccessDatabases and clears it again.
 * The assembly attribute turns off parallel test runs, so tests that share this static state
 * cannot overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GalreVo.Migration;
using GalreVo.Tools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalreVo.Tests
{
    public class WizardPagesTests
    {
        /// <summary>
        /// Controls.Find with true also searches nested controls, and Single throws unless exactly
        /// one control has the name, so a renamed or duplicated designer name makes the test fail
        /// here.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Every table gets the ID "ID_" plus its name, so CARD becomes ID_CARD, and the Jet
        /// connection string points at C:\Data\&lt;name&gt;.mdb.
        /// </summary>
        private static AccessDatabase Source(string name, params string[] tableNames)
        {
            AccessDatabase database = new AccessDatabase(name, @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=C:\Data\" + name + ".mdb");
            foreach (string tableName in tableNames)
                database.Tables.Add(new AccessTable("ID_" + tableName, tableName));
            return database;
        }

        [Fact]
        public void IncludeAllAndExcludeAllSetEveryTable()
        {
            AccessDatabase database = Source("Settings", "CARD", "USER");
            using (UserControl_Database page = new UserControl_Database())
            {
                page.AccessDatabase = database;

                // Excluding first means the include check starts with every table off, so the
                // include button itself has to switch each table on.
                Find<Button>(page, "buttonExcludeAll").PerformClick();
                Assert.All(database.Tables, t => Assert.False(t.IsMigrating));
                Assert.False(database.HasMigratingTables);

                Find<Button>(page, "buttonIncludeAll").PerformClick();
                Assert.All(database.Tables, t => Assert.True(t.IsMigrating));
                Assert.Equal("Database: Settings", page.ControlName);
            }
        }

        [Fact]
        public void DailyPickersWriteTheRangeBack()
        {
            AccessDailyDatabase daily = new AccessDailyDatabase("Daily Audit Databases", SqlDatabaseType.DB_DAILY_AUDIT);
            using (UserControl_DailyDatabases page = new UserControl_DailyDatabases())
            {
                page.SetAccessDatabases(new List<AccessDatabase> { Source("Settings", "CARD"), daily });

                // The first settings slot holds the daily database, not Settings, even though
                // Settings comes first in the list passed in.
                Control slot = Find<UserControl_DailyDatabaseSettings>(page, "userControl_DailyDatabaseSettings1");
                Assert.Same(daily, ((UserControl_DailyDatabaseSettings)slot).AccessDatabase);
                Find<DateTimePicker>(slot, "dateTimePickerFrom").Value = new DateTime(2021, 3, 1);
                Find<DateTimePicker>(slot, "dateTimePickerTo").Value = new DateTime(2021, 3, 9);

                // Date drops any time of day on the stored values, so only the calendar day is
                // compared.
                Assert.Equal(new DateTime(2021, 3, 1), daily.DtFrom.Date);
                Assert.Equal(new DateTime(2021, 3, 9), daily.DtTo.Date);
            }
        }

        [Fact]
        public void ConfirmationListsTheMigratingTablesAndRanges()
        {
            AccessDatabase settings = Source("Settings", "CARD", "USER");
            // USER is switched off, so only CARD should appear under Settings.
            settings.Tables[1].IsMigrating = false;
            AccessDailyDatabase audit = new AccessDailyDatabase("Daily Audit Databases", SqlDatabaseType.DB_DAILY_AUDIT);
            AccessDailyDatabase logs = new AccessDailyDatabase("Daily Log Databases", SqlDatabaseType.DB_DAILY_LOGS);
            // From is after To here, and the expected groups leave Daily Log Databases out.
            logs.DtFrom = new DateTime(2021, 5, 2);
            logs.DtTo = new DateTime(2021, 5, 1);
            // GlobalData is static, so it is cleared first to keep earlier contents out of this
            // page.
            GlobalData.AccessDatabases.Databases.Clear();
            GlobalData.AccessDatabases.Databases.Add(1, settings);
            GlobalData.AccessDatabases.Databases.Add((int)SqlDatabaseType.DB_DAILY_AUDIT, audit);
            GlobalData.AccessDatabases.Databases.Add((int)SqlDatabaseType.DB_DAILY_LOGS, logs);

            using (UserControl_Finish page = new UserControl_Finish())
            {
                page.LoadData();

                ListView list = Find<ListView>(page, "listView1");
                Assert.Equal(new[] { "Daily Audit Databases", "Settings" }, list.Groups.Cast<ListViewGroup>().Select(g => g.Header));
                Assert.Equal(2, list.Items.Count);
                // The expected text is built with ToShortDateString, so it follows the current
                // culture rather than a fixed date format.
                Assert.Equal(string.Format("From {0} to {1}", audit.DtFrom.ToShortDateString(), audit.DtTo.ToShortDateString()), list.Items[0].SubItems[2].Text);
                Assert.Equal("CARD", list.Items[1].SubItems[1].Text);
            }
            GlobalData.AccessDatabases.Databases.Clear();
        }
    }
}
