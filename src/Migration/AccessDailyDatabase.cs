/*
 * Treats a series of per-day Access files as one migration source, with one file for each day from
 * DtFrom to DtTo. The constructor picks a folder, a two-letter file prefix and a table name by
 * database kind. The table name is read from GlobalData, so the configuration pass that sets those
 * names must run first. For a given day the class builds the file path, the target SQL Server
 * table name and a connection string, which is the parent's string with only its data source
 * replaced.
 */
using System;
using System.Data.OleDb;
using GalreVo.Tools;

namespace GalreVo.Migration
{
    public class AccessDailyDatabase : AccessDatabase
    {
        private string AccessDatabaseFolder { get; set; }

        private string AccessDatabasePrefix { get; set; }

        public string AccessTableName { get; private set; }

        public string SqlServerDatabaseName { get; private set; }

        public DateTime DtFrom { get; set; }

        public DateTime DtTo { get; set; }

        /// <summary>
        /// Uses the protected base constructor, so ConnectionString and DailyTableName stay unset.
        /// Any type other than the three daily kinds also leaves the folder, prefix and names null.
        /// </summary>
        public AccessDailyDatabase( string name, SqlDatabaseType type )
            : base( name, type )
        {
            DtFrom = new DateTime( 2020, 4, 14 );
            DtTo = new DateTime( 2020, 4, 15 );


            switch (type)
            {
                case SqlDatabaseType.DB_DAILY_AUDIT:
                    AccessDatabaseFolder = "C:\\Seltalor3\\AUDIT";
                    AccessTableName = GlobalData.AccessAuditTableName;
                    AccessDatabasePrefix = "au";
                    SqlServerDatabaseName = SqlDatabaseType.DB_SOLNOVAN_AUDIT.ToString();
                    break;
                case SqlDatabaseType.DB_DAILY_LOGS:
                    AccessDatabaseFolder = "C:\\Seltalor3\\LOG";
                    AccessTableName = GlobalData.AccessLogTableName;
                    AccessDatabasePrefix = "lg";
                    SqlServerDatabaseName = SqlDatabaseType.DB_SOLNOVAN_LOGGING.ToString();
                    break;
                case SqlDatabaseType.DB_DAILY_ACCUME:
                    AccessDatabaseFolder = "C:\\Seltalor3\\ACCUME";
                    AccessTableName = GlobalData.AccessAccumeTableName;
                    AccessDatabasePrefix = "ac";
                    SqlServerDatabaseName = SqlDatabaseType.DB_SOLNOVAN_ACCUME.ToString();
                    break;
            }
        }

        public string GetAccessDataBasePath(DateTime dt)
        {
            // The file name is the prefix plus a two-digit year, month and day, each zero-padded:
            // year % 100 keeps the last two digits, and a month of 5 is written 05.
            return $"{AccessDatabaseFolder}\\{AccessDatabasePrefix}{(dt.Year % 100).ToString("00")}{dt.Month.ToString("00")}{dt.Day.ToString("00")}.mdb";
        }

        public string GetSqlServerTableName(DateTime dt)
        {
            // Unlike the file name, the table suffix uses a four-digit year, so the two names for
            // the same day differ in length.
            return $"{AccessTableName}_{dt.Year.ToString("0000")}{dt.Month.ToString("00")}{dt.Day.ToString("00")}";
        }

        public SqlDatabaseType ParentDatabaseType
        {
            get
            {
                switch (this.SqlDatabaseType)
                {
                    case SqlDatabaseType.DB_DAILY_ACCUME:
                        return SqlDatabaseType.DB_SOLNOVAN_ACCUME;
                    case SqlDatabaseType.DB_DAILY_AUDIT:
                        return SqlDatabaseType.DB_SOLNOVAN_AUDIT;
                    case SqlDatabaseType.DB_DAILY_LOGS:
                        return SqlDatabaseType.DB_SOLNOVAN_LOGGING;
                    default:
                        return SqlDatabaseType.Unknown;
                }
            }
        }

        /// <summary>
        /// Counts days inclusively: equal bounds give 1, bounds one day apart give 2, and a
        /// reversed range gives 0. A fractional span is truncated before the 1 is added.
        /// </summary>
        public override int DatabaseCount
        {
            get
            {
                if (DtFrom > DtTo)
                    return 0;

                TimeSpan spn = DtTo - DtFrom;

                return (int)spn.TotalDays + 1;
            }
        }

        /// <summary>
        /// ParentDatabaseType decides which configured string is reused. The method returns false
        /// when that kind has no string or when the builder cannot parse it.
        /// </summary>
        public bool GetAccessDatabaseConnectionString(DateTime dt, out string connectionString)
        {
            connectionString = GlobalData.GetAccessDatabaseConnectionString(this.ParentDatabaseType);
            if (string.IsNullOrWhiteSpace(connectionString))
                return false;

            try
            {
                OleDbConnectionStringBuilder cb = new OleDbConnectionStringBuilder(connectionString);
                cb.DataSource = GetAccessDataBasePath(dt);

                connectionString = cb.ConnectionString;
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
