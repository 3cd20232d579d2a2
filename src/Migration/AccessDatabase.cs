/*
 * Models one Access source and loads the tables chosen for migration, with their columns, from its
 * schema. A configuration pass first feeds table names and IDs through AddTableNameFromConfig,
 * which also sets the database kind. Initialise then opens the connection and records the matching
 * tables in Tables. When DailyTableName is set, only that one table is loaded instead of the
 * configured list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using GalreVo.Tools;


namespace GalreVo.Migration
{
    // =================================================================================
    // Solnovan Access database
    // =================================================================================
    public class AccessDatabase 
    {
        public SqlDatabaseType SqlDatabaseType { get; private set; }

        public string ConnectionString { get; private set; }

        public List<AccessTable> Tables { get; private set; }

        public Dictionary<string, string> TableNamesFromConfig { get; private set; }

        public string Name { get; private set; }

        public string DailyTableName { get; private set; }

        public bool IsMigrating { get; set; }

        public virtual int DatabaseCount { get { return 1; } }

        /// <summary>
        /// Any table with IsMigrating set gives true; an empty Tables list gives false.
        /// </summary>
        public bool HasMigratingTables
        {
            get
            {
                foreach (AccessTable t in Tables)
                {
                    if (t.IsMigrating)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Parses the Data Source out of ConnectionString. It gives an empty string when the string
        /// is blank or cannot be parsed, so callers never get null.
        /// </summary>
        public string DatabasePath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(ConnectionString))
                {
                    try
                    {
                        OleDbConnectionStringBuilder cb = new OleDbConnectionStringBuilder(ConnectionString);
                        return cb.DataSource;
                    }
                    catch { }
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// For subclasses that build their connection strings later; ConnectionString and
        /// DailyTableName are left null.
        /// </summary>
        protected AccessDatabase(string name, SqlDatabaseType type)
        {
            Tables = new List<AccessTable>();
            TableNamesFromConfig = new Dictionary<string, string>();
            Name = name;
            this.SqlDatabaseType = type;
            IsMigrating = true;
        }

        public AccessDatabase( SqlDatabaseType type, string name, string dailyTableName, string connectionString )
        {
            Tables = new List<AccessTable>();
            TableNamesFromConfig = new Dictionary<string, string>();
            Name = name;
            ConnectionString = connectionString;
            IsMigrating = true;
            DailyTableName = dailyTableName;
            this.SqlDatabaseType = type;
        }

        /// <summary>
        /// The kind starts as general data when a data source can be read and as Unknown otherwise.
        /// AddTableNameFromConfig may replace it later.
        /// </summary>
        public AccessDatabase(string name, string connectionString)
        {
            Tables = new List<AccessTable>();
            TableNamesFromConfig = new Dictionary<string, string>();
            Name = name;
            ConnectionString = connectionString;
            IsMigrating = true;

            if (string.IsNullOrWhiteSpace(DatabasePath.ToLower()))
                this.SqlDatabaseType = SqlDatabaseType.Unknown;
            else
                this.SqlDatabaseType = SqlDatabaseType.DB_SOLNOVAN_DATA;
        }

        /// <summary>
        /// Keys are upper-cased so later lookups ignore case, and a repeated name keeps its first
        /// ID. GlobalData receives the name in its original case. Each special ID overwrites the
        /// kind, so if one database lists several such tables, the last one added wins.
        /// </summary>
        public void AddTableNameFromConfig(string tableName, string tableID)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                return;

            string tn = tableName;

            tableName = tableName.ToUpper();

            if (!TableNamesFromConfig.ContainsKey(tableName))
            {
                TableNamesFromConfig.Add(tableName, tableID);

                if (tableID.Equals("DBT_ACC", StringComparison.OrdinalIgnoreCase))
                {
                    GlobalData.AccessAccumeTableName = tn;
                    this.SqlDatabaseType = SqlDatabaseType.DB_SOLNOVAN_ACCUME;
                }
                else if (tableID.Equals("DBT_AUDIT", StringComparison.OrdinalIgnoreCase))
                {
                    GlobalData.AccessAuditTableName = tn;
                    this.SqlDatabaseType = SqlDatabaseType.DB_SOLNOVAN_AUDIT;
                }
                else if (tableID.Equals("DBT_LOGGING", StringComparison.OrdinalIgnoreCase))
                {
                    GlobalData.AccessLogTableName = tn;
                    this.SqlDatabaseType = SqlDatabaseType.DB_SOLNOVAN_LOGGING;
                }
            }
        }

        /// <summary>
        /// An Unknown kind returns false at once with an empty error. Tables is cleared first so
        /// that a repeated call does not duplicate entries.
        /// </summary>
        public bool Initialise(out string error)
        {
            error = string.Empty;

            Tables.Clear();

            if (this.SqlDatabaseType == SqlDatabaseType.Unknown)
                return false;

            bool bOpened = false;
            bool bFinished = false;

            // An exception from opening or reading gives a false result with its message.
            using (OleDbConnection connection = new OleDbConnection(ConnectionString))
            {
                try
                {
                    connection.Open();
                    bOpened = true;
                    bFinished = Initialise(connection, out error);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                // Close is attempted only after a successful Open, and any failure it raises is
                // ignored; the using block still disposes the connection.
                if (bOpened)
                {
                    try
                    {
                        connection.Close();
                    }
                    catch
                    { }
                }
            }

            return bFinished;
        }

        /// <summary>
        /// The Tables schema is read with no restriction, so every table name in the file is tested
        /// here.
        /// </summary>
        private bool Initialise(OleDbConnection connection, out string error)
        {
            error = string.Empty;

            try
            {
                DataTable schemaTable = connection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);

                foreach (DataRow row in schemaTable.Rows)
                {
                    string tableName = row["TABLE_NAME"].ToString();

                    // With no DailyTableName, only names in the config dictionary pass. With one,
                    // only the table of that name, compared without case, is taken, and
                    // DailyTableName also serves as its table ID.
                    if (!string.IsNullOrWhiteSpace(DailyTableName) || TableNamesFromConfig.ContainsKey(tableName.ToUpper()))
                    {
                        if (string.IsNullOrWhiteSpace(DailyTableName) || DailyTableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
                        {
                            string tableID = DailyTableName;
                            if (string.IsNullOrWhiteSpace(tableID))
                                tableID = TableNamesFromConfig[tableName.ToUpper()];

                            AccessTable t = new AccessTable( tableID, tableName);

                            string err = string.Empty;
                            // A table whose columns fail to load, or that has no supported
                            // columns, is skipped and its error is discarded.
                            if (t.Initialise(connection, out err))
                            {
                                Tables.Add(t);
                            }
                            else
                                t = null;
                        }
                    }
                }

                // Success needs at least one loaded table.
                return (Tables.Count > 0);

            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Prints nothing unless bTables is set. Column output also depends on bColumns, and each
        /// table is given a one-tab indent.
        /// </summary>
        public void Dump(bool bTables, bool bColumns)
        {
            if (bTables)
            {
                foreach (AccessTable t in Tables)
                {
                    t.Dump(bColumns, "\t");
                }
            }
        }
    }


    // =====================================================================
    // Database comparer, for sorting
    // =====================================================================
    class AccessDatabaseComparer : IComparer<AccessDatabase>
    {
        /// <summary>
        /// Orders by Name using string.CompareTo, which is culture-sensitive.
        /// </summary>
        public int Compare( AccessDatabase d1, AccessDatabase d2 )
        {
            return d1.Name.CompareTo(d2.Name);
        }
    }
}
