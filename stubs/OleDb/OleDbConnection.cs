// Stand-in for the Jet OLE DB provider on Mono, which has none: an Access database is a SQLite
// file at the connection string's Data Source, opened through Mono.Data.Sqlite. Only the members
// the wizard calls are here.
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbSchemaGuid
    {
        public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Columns = new Guid("c8b52214-5cf3-11ce-ade5-00aa0044773d");
        public static readonly Guid Indexes = new Guid("c8b5221e-5cf3-11ce-ade5-00aa0044773d");
    }

    public sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public OleDbConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string DataSource
        {
            get { object value; return TryGetValue("Data Source", out value) ? (string)value : string.Empty; }
            set { this["Data Source"] = value; }
        }
    }

    public sealed class OleDbConnection : IDisposable
    {
        private readonly string _path;

        internal SqliteConnection Sqlite { get; private set; }

        public OleDbConnection(string connectionString)
        {
            // Only Data Source is read, and Provider and every other keyword are ignored, whereas
            // the real connection requires a Provider.
            _path = new OleDbConnectionStringBuilder(connectionString).DataSource;
        }

        /// <summary>
        /// Opens the file that exists at the Data Source; a missing file is never created.
        /// </summary>
        public void Open()
        {
            if (!File.Exists(_path))
                throw new InvalidOperationException(string.Format("Could not find file '{0}'.", _path));
            Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path }.ConnectionString);
            Sqlite.Open();
        }

        public void Close()
        {
            if (Sqlite != null)
                Sqlite.Dispose();
            Sqlite = null;
        }

        public void Dispose()
        {
            Close();
        }

        public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
        {
            // Only the table-name restriction at index 2 is read, and the Tables rowset ignores
            // even that; the real method filters on every restriction given.
            string tableName = restrictions != null && restrictions.Length > 2 ? restrictions[2] as string : null;
            if (schema == OleDbSchemaGuid.Tables)
            {
                // This rowset has just a TABLE_NAME column with the SQLite user tables sorted by
                // name. The real Tables rowset also has TABLE_TYPE and other columns, and it lists
                // views and system tables too.
                DataTable tables = NewTable("TABLE_NAME");
                foreach (string name in TableNames())
                    tables.Rows.Add(name);
                return tables;
            }
            if (schema == OleDbSchemaGuid.Columns)
            {
                DataTable columns = NewTable("TABLE_NAME", "COLUMN_NAME", "DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH");
                foreach (object[] column in Pragma("table_info", tableName))
                {
                    object length;
                    OleDbType type = ColumnType(Convert.ToString(column[2]), out length);
                    columns.Rows.Add(tableName, column[1], (int)type, length);
                }
                return columns;
            }
            if (schema == OleDbSchemaGuid.Indexes)
            {
                DataTable indexes = NewTable("TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "INDEX_NAME", "PRIMARY_KEY", "UNIQUE", "COLUMN_NAME");
                foreach (string table in tableName == null ? TableNames() : new List<string> { tableName })
                {
                    foreach (object[] column in Pragma("table_info", table))
                        if (Convert.ToInt64(column[5]) > 0)
                            indexes.Rows.Add(null, null, table, "PrimaryKey", true, true, column[1]);
                    foreach (object[] index in Pragma("index_list", table))
                        foreach (object[] column in Pragma("index_info", (string)index[1]))
                            indexes.Rows.Add(null, null, table, index[1], "pk".Equals(index[3]), Convert.ToInt64(index[2]) != 0, column[2]);
                }
                return indexes;
            }
            // Any other schema GUID throws here, where the real provider serves many more rowsets.
            throw new NotSupportedException("Schema rowset " + schema + " is not supported.");
        }

        private static DataTable NewTable(params string[] columnNames)
        {
            DataTable table = new DataTable();
            foreach (string name in columnNames)
                table.Columns.Add(name, typeof(object));
            return table;
        }

        private List<string> TableNames()
        {
            List<string> names = new List<string>();
            using (SqliteCommand command = new SqliteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%' ORDER BY name", Sqlite))
            using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    names.Add(reader.GetString(0));
            return names;
        }

        private List<object[]> Pragma(string pragma, string name)
        {
            List<object[]> rows = new List<object[]>();
            string sql = string.Format("PRAGMA {0}(\"{1}\")", pragma, (name ?? string.Empty).Replace("\"", "\"\""));
            using (SqliteCommand command = new SqliteCommand(sql, Sqlite))
            using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            return rows;
        }

        /// <summary>
        /// Maps a SQLite declared type, written as Access names its types, to an OLE DB type.
        /// </summary>
        private static OleDbType ColumnType(string declaredType, out object length)
        {
            Match match = Regex.Match(declaredType.ToUpperInvariant(), @"^\s*(\w+)\s*(?:\(\s*(\d+)[^)]*\))?");
            string name = match.Groups[1].Value;
            bool sized = match.Groups[2].Success;
            length = sized ? (object)int.Parse(match.Groups[2].Value) : DBNull.Value;
            switch (name)
            {
                case "INTEGER": case "INT": case "LONG": case "COUNTER": return OleDbType.Integer;
                case "SMALLINT": case "SHORT": return OleDbType.SmallInt;
                case "TEXT": case "VARCHAR": case "CHAR": case "MEMO":
                    return sized && name != "MEMO" ? OleDbType.WChar : OleDbType.LongVarWChar;
                case "DATETIME": case "DATE": return OleDbType.Date;
                case "BIT": case "YESNO": return OleDbType.Boolean;
                case "DOUBLE": case "FLOAT": case "REAL": return OleDbType.Double;
                case "CURRENCY": return OleDbType.Currency;
                case "DECIMAL": case "NUMERIC": return OleDbType.Numeric;
                case "BLOB": case "IMAGE": case "LONGBINARY": return OleDbType.Binary;
                default: return OleDbType.Variant;
            }
        }
    }
}
