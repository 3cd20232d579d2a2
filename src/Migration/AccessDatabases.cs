/*
 * Builds the full set of migration sources from the configuration database. Each row of a
 * source-to-table join adds one table name to its source's AccessDatabase, and the first row for a
 * source ID creates that object. FinishInitialise then loads each file source, drops those that
 * fail, and adds daily databases for the kinds it found.
 */
using System;
using System.Data.OleDb;
using System.Collections.Generic;
using GalreVo.Tools;

namespace GalreVo.Migration
{
    class AccessDatabases
    {
        public Dictionary<int, AccessDatabase> Databases { get; private set; }

        public AccessDatabases()
        {
            Databases = new Dictionary<int, AccessDatabase>();
        }

        /// <summary>
        /// The three GlobalData table names are cleared first because AddTableNameFromConfig sets
        /// them during this pass. Daily databases are created only when those names are non-empty,
        /// so names left over from an earlier run would otherwise leak in.
        /// </summary>
        public bool Initialise(out string error)
        {
            error = string.Empty;

            Databases.Clear();

            GlobalData.AccessLogTableName = string.Empty;
            GlobalData.AccessAccumeTableName = string.Empty;
            GlobalData.AccessAuditTableName = string.Empty;

            bool bOpened = false;
            bool bFinished = false;

            using (OleDbConnection connection = new OleDbConnection(GlobalData.ConfigDatabaseConnectionString))
            {
                try
                {
                    connection.Open();
                    bOpened = true;

                    bFinished = this.Initialise(connection, out error);
                    // Even when the inner pass succeeds, an empty set counts as failure.
                    bFinished &= Databases.Count > 0;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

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

        private bool Initialise(OleDbConnection connection, out string error)
        {
            error = string.Empty;

            // Returns one row per configured table, sorted by source name and then table name, so
            // tables are added in that order. Sources with ID 0 or below are excluded.
            string sql = "SELECT A.[ID], A.[ConnectionString], A.[Name], B.[NAME], B.[ID] FROM [SOURCES] AS A INNER JOIN [TABLES] AS B ON A.[ID]=B.[SOURCE_ID] WHERE A.[ID] > 0 ORDER BY A.[Name],B.[NAME]";
            using (OleDbCommand cmd = new OleDbCommand(sql, connection))
            {
                try
                {
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            int dbID = Tool.ObToInt32(reader[0]);

                            object connObj = reader[1];
                            // Only a byte-array connection value is used; rows holding anything
                            // else, such as a null, are skipped entirely.
                            if (connObj != null && connObj is byte[])
                            {
                                string connStr = Tool.Decrypt(connObj as byte[]);

                                AccessDatabase sdb = null;

                                // Several rows share a source ID; the first of them creates the
                                // database and fixes its name.
                                if (!Databases.ContainsKey(dbID))
                                {
                                    sdb = new AccessDatabase(Tool.ObToString(reader[2]), connStr);
                                    Databases.Add(dbID, sdb);
                                }
                                else
                                {
                                    sdb = Databases[dbID];
                                }

                                string tableName = Tool.ObToString(reader[3]);
                                string tableID = Tool.ObToString(reader[4]);

                                sdb.AddTableNameFromConfig(tableName, tableID);
                            }
                        }

                        // Runs while the reader is still open; each source then opens its own
                        // connection.
                        return this.FinishInitialise(out error);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }

            return false;
        }

        private bool FinishInitialise(out string error)
        {
            error = string.Empty;

            List<int> toRemove = new List<int>();

            bool hasAccume = false;
            bool hasAudit = false;
            bool hasLogs = false;

            // Initialise the access databases from config file
            foreach (int id in Databases.Keys)
            {
                AccessDatabase db = Databases[id];
                // Only paths containing .mdb or .accdb are loaded. A blank path, as an Unknown
                // kind has, falls to the removal branch.
                string dbPath = db.DatabasePath.ToLower();

                // File database (e.g. not SQL Server)
                if (dbPath.IndexOf(".mdb") > -1 || dbPath.IndexOf(".accdb") > -1)
                {
                    // Each call overwrites error, so after the loop it holds only the result of
                    // the last file database tried.
                    if (!db.Initialise(out error))
                    {
                        toRemove.Add(id);
                    }
                    else
                    {
                        if (db.SqlDatabaseType == SqlDatabaseType.DB_SOLNOVAN_ACCUME)
                            hasAccume = true;
                        else if (db.SqlDatabaseType == SqlDatabaseType.DB_SOLNOVAN_AUDIT)
                            hasAudit = true;
                        else if (db.SqlDatabaseType == SqlDatabaseType.DB_SOLNOVAN_LOGGING)
                            hasLogs = true;

                        db.Dump(false, false);
                    }
                }
                else
                {
                    toRemove.Add(id);
                }
            }

            // Remove invalid ones
            foreach (int id in toRemove)
            {
                // Removal waits until after the loop because changing a dictionary while
                // enumerating its Keys throws.
                Databases.Remove(id);
            }

            // Add daily databases           
            this.AddDailyDatabase(hasAccume, SqlDatabaseType.DB_DAILY_ACCUME, "Daily Accumulation Databases", GlobalData.AccessAccumeTableName);
            this.AddDailyDatabase(hasAudit, SqlDatabaseType.DB_DAILY_AUDIT, "Daily Audit Databases", GlobalData.AccessAuditTableName);
            this.AddDailyDatabase(hasLogs, SqlDatabaseType.DB_DAILY_LOGS, "Daily Log Databases", GlobalData.AccessLogTableName);

            if (Databases.Count < 1)
            {
                error = "No Solnovan access databases found!";
                return false;
            }

            return true;
        }

        /// <summary>
        /// A daily database is created only if a source of the parent kind loaded and its table
        /// name was recorded. It is added without calling Initialise, under its enum value cast to
        /// int.
        /// </summary>
        private void AddDailyDatabase( bool bInclude, SqlDatabaseType type, string name, string accessTableName )
        {
            if (bInclude && !string.IsNullOrWhiteSpace(accessTableName))
            {
                AccessDatabase db = new AccessDailyDatabase(name, type);
                Databases.Add((int)type, db);
            }
        }
    }
}
