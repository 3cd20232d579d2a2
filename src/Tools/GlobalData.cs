/*
 * Holds process-wide static state for the migration: SQL Server connection settings, the Access
 * table names being shown, and the AccessDatabases registry that every lookup here walks by its
 * Databases keys. The list getters filter that registry by IsMigrating, by whether an entry is an
 * AccessDailyDatabase, and by its tables, then sort with AccessDatabaseComparer. Each list getter
 * returns null rather than an empty list when nothing matches. SQL Server connection strings are
 * built on each read from the static fields, so SqlServer_Name and the login fields must be set
 * before any of those strings is requested.
 */
using System;
using System.Collections.Generic;
using GalreVo.Migration;

namespace GalreVo.Tools
{
    static class GlobalData
    {
        #region properties

        /// <summary>
        /// SQL Server连接字符串
        /// </summary>
        public static string SqlConnectionString { get; set; }
        /// <summary>
        /// DataBase数据库连接
        /// </summary>
        public static string ConfigDatabaseConnectionString
        {
            get
            {
                // A constant OLE DB string to one fixed .mdb file, opened in shared mode; unlike
                // the SQL Server strings below, it reads none of the static fields.
                return @"Provider=Microsoft.Jet.OLEDB.4.0;User ID=Admin;Data Source=C:\Seltalor3\Config\DataBase.mdb;Mode=Share Deny None;Extended Properties="""";Jet OLEDB:System database="""";Jet OLEDB:Registry Path="""";Jet OLEDB:Database Password="""";Jet OLEDB:Engine Type=4;Jet OLEDB:Database Locking Mode=0;Jet OLEDB:Global Partial Bulk Ops=2;Jet OLEDB:Global Bulk Transactions=1;Jet OLEDB:New Database Password="""";Jet OLEDB:Create System Database=False;Jet OLEDB:Encrypt Database=False;Jet OLEDB:Don't Copy Locale on Compact=False;Jet OLEDB:Compact Without Replica Repair=False;Jet OLEDB:SFP=False";
            }
        } 
        /// <summary>
        /// 日志表名,主要用于显示日志表的转换情况
        /// </summary>
        public static string AccessLogTableName
        {
            get;
            set;
        }
        /// <summary>
        /// 计数表名,主要用于显示计数表的转换情况
        /// </summary>
        public static string AccessAccumeTableName
        {
            get;
            set;
        }
        /// <summary>
        /// 图片表名,主要用于显示图片表的转换情况
        /// </summary>
        public static string AccessAuditTableName 
        { 
            get;
            set; 
        } 
        #endregion //properties

        #region public static methods

        /// <summary>
        /// 取得数据库，这里对数据库做了排序：1：设置1，2：设置2，1：日志1，2：日志2，1：图片1，2：图片2，1：计数1，2：计数2
        /// </summary>
        /// <returns>数据</returns>
        public static List<AccessDatabase> GetAccessDatabases()
        {
            // The list is created lazily on the first entry, so an empty registry returns null and
            // callers must check for it.
            List<AccessDatabase> list = null;
            foreach (int key in AccessDatabases.Databases.Keys)
            {
                if (list == null)
                    list = new List<AccessDatabase>();
                list.Add(AccessDatabases.Databases[key]);
            }

            if (list != null)
            {
                AccessDatabaseComparer ac = new AccessDatabaseComparer();
                // Sorting runs only on a non-null list, and the order comes entirely from
                // AccessDatabaseComparer.
                list.Sort(ac);
            }
            return list;
        }
        /// <summary>
        /// 取得IsMigrating属性为True的正常数据库和/或日常数据库
        /// 这里对数据库做了排序：1:设置1，2：设置2，1：日志1，2：日志2，1：图片1，2：图片2，1：计数1，2：计数2
        /// </summary>
        /// <param name="bNormalDatabase">是否为正常数据库,取true</param>
        /// <param name="bDaily">是否为日常数据,取false</param>
        /// <returns>数据</returns>
        public static List<AccessDatabase> GetSelectedAccessDatabases(bool bNormalDatabase, bool bDaily)
        {
            List<AccessDatabase> list = null;
            foreach (int key in AccessDatabases.Databases.Keys)
            {
                AccessDatabase accessDatabase = AccessDatabases.Databases[key];
                // Entries whose IsMigrating is false never reach the type test below.
                if (accessDatabase.IsMigrating)
                {
                    AccessDailyDatabase accessDailyDatabase = accessDatabase as AccessDailyDatabase;
                    // The two flags select by type independently: (true, false) keeps only
                    // non-daily databases and (false, true) only AccessDailyDatabase entries.
                    // (true, true) keeps both, and (false, false) keeps nothing, so the method
                    // returns null.
                    if ((bNormalDatabase && accessDailyDatabase == null) || (bDaily && accessDailyDatabase != null))
                    {
                        if (list == null)
                            list = new List<AccessDatabase>();
                        list.Add(accessDatabase);
                    }
                }
            }

            if (list != null)
            {
                AccessDatabaseComparer ac = new AccessDatabaseComparer();
                list.Sort(ac);
            }
            return list;
        }
        /// <summary>
        /// 取得数据连接字符串
        /// </summary>
        /// <param name="type">数据库类型</param>
        /// <returns>连接字符串</returns>
        public static string GetAccessDatabaseConnectionString(SqlDatabaseType type)
        {
            foreach (int key in AccessDatabases.Databases.Keys)
            {
                AccessDatabase accessDatabase = AccessDatabases.Databases[key];
                // The first entry in key enumeration order with a matching SqlDatabaseType wins;
                // with no match the result is an empty string, not null.
                if (accessDatabase.SqlDatabaseType == type)
                    return accessDatabase.ConnectionString;
            }
            return string.Empty;
        }
        /// <summary>
        /// 获得待迁移数据库
        /// </summary>
        /// <returns>待迁移数据库</returns>
        public static List<AccessDatabase> GetMigrationAccessDatabases()
        {
            List<AccessDatabase> list = null;
            foreach (int key in AccessDatabases.Databases.Keys)
            {
                AccessDatabase accessDatabase = AccessDatabases.Databases[key];
                if (accessDatabase.IsMigrating)
                {
                    AccessDailyDatabase accessDailyDatabase = accessDatabase as AccessDailyDatabase;
                    // A daily database qualifies whatever its tables; a normal one qualifies only
                    // when HasMigratingTables is true.
                    if(accessDailyDatabase != null || accessDatabase.HasMigratingTables)
                    {
                        if (accessDailyDatabase != null)
                        {
                            // Only the date parts are compared, so a range with DtFrom on the 5th
                            // and DtTo on the 4th is skipped, while both on the same day is kept
                            // whatever the times.
                            if (accessDailyDatabase.DtFrom.Date > accessDailyDatabase.DtTo.Date)
                                continue;
                        }
                        if(list == null)
                            list = new List<AccessDatabase>();
                        list.Add(accessDatabase);
                    }
                }
            }

            if (list != null)
            {
                AccessDatabaseComparer ac = new AccessDatabaseComparer();
                list.Sort(ac);
            }
            return list;
        } 
        #endregion //public static methods

        #region SQL Server string, method

        /// <summary>
        /// 全局数据
        /// </summary>
        public static AccessDatabases AccessDatabases = new AccessDatabases();

        // 连接
        public static string SqlServer_Name = string.Empty;
        public static string SqlServer_MasterDatabaseName = "master";
        public static string SqlServer_Main_Login = "sa";
        public static string SqlServer_Main_Password = string.Empty;
        public static string SqlServer_Solnovan_Login = "Solnovan";
        public static string SqlServer_Solnovan_Password = @"YOUR_PASSWORD";

        // 其它
        public static int SqlServer_Compatibility_Level = 100;

        /// <summary>
        /// Uses the same builder as any other database, pointed at SqlServer_MasterDatabaseName.
        /// </summary>
        public static string SqlServer_ConnectionString_Master
        {
            get
            {
                return GlobalData.SqlServer_ConnectionString(
                    GlobalData.SqlServer_MasterDatabaseName);
            }
        }
        public static string SqlServer_ConnectionString(string databaseName)
        {
            // Always uses the main login and password, never the Solnovan ones. With
            // SqlServer_Name "srv" and databaseName "Db1", the result begins Data
            // Source=srv;Initial Catalog=Db1; followed by User ID and Password taken from those
            // fields.
            return string.Format(
                @"Data Source={0};Initial Catalog={1};User ID={2};Password={3};",
                SqlServer_Name,
                databaseName,
                SqlServer_Main_Login,
                SqlServer_Main_Password);
        }
        /// <summary>
        /// Collects non-blank TableID values from the first database of the given type only. The
        /// break below stops the search even if that database yields no IDs, in which case the
        /// result is null.
        /// </summary>
        public static List<string> GetAccessTableIDs(SqlDatabaseType type)
        {
            List<string> result = null;
            foreach (int key in AccessDatabases.Databases.Keys)
            {
                AccessDatabase accessDatabase = AccessDatabases.Databases[key];
                if (accessDatabase.SqlDatabaseType == type)
                {
                    foreach (AccessTable table in accessDatabase.Tables)
                    {
                        if (!string.IsNullOrWhiteSpace(table.TableID))
                        {
                            if (result == null)
                                result = new List<string>();
                            result.Add(table.TableID);
                        }
                    }
                    break;
                }
            }
            return result;
        }
        #endregion //SQL Server string, method
    }
}
