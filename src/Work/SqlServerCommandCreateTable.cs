/*
 * Queues the SQL Server statements that rebuild a migration table from an Access table's column
 * list: first a conditional drop, then, when columns exist, a CREATE TABLE built from the
 * supported columns. Execute passes the queued items to the inherited SqlServer_Execute on a
 * caller-supplied connection.
 */
using System;
using GalreVo.Migration;
using System.Data.SqlClient;
using System.Data;
using System.Text;

namespace GalreVo.Work
{
    class SqlServerCommandCreateTable : SqlServerCommand
    {
        #region Constructor

        public SqlServerCommandCreateTable(
            AccessTable accessTable, 
            string migrationTableName)
            : base()
        {
            // The drop is always queued, even when no CREATE follows.
            _commands.Add(
                new SqlServerCommandItem(
                    false,
                    string.Format(
                        @"IF OBJECT_ID(N'{0}', N'U') IS NOT NULL DROP TABLE [{1}];",
                        Tools.Tool.ToSqlLiteral(migrationTableName),
                        Tools.Tool.ToSqlIdentifier(migrationTableName))));

            if (accessTable.Columns == null || accessTable.Columns.Count < 1)
                return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("CREATE TABLE [{0}]", Tools.Tool.ToSqlIdentifier(migrationTableName)));
            sb.AppendLine("(");
            string comma = string.Empty;
            foreach (AccessColumn column in accessTable.Columns)
            {
                if (!column.IsSupported)
                    continue;
                // The type name is the lower-cased SqlDbType enum name, so a VarChar column named
                // Code with Length 50 becomes [Code] varchar(50).
                string command = string.Format("{0}[{1}] {2}",
                    comma, Tools.Tool.ToSqlIdentifier(column.ColumnName), column.SqlDbType.ToString().ToLower());
                if (column.SqlDbType == SqlDbType.VarChar)
                    command += string.Format("({0})", column.Length);
                // Primary wins over unique: a column flagged as both only gets not null primary
                // key.
                if(column.IsPrimary)
                    command += " not null primary key";
                else if (column.IsUnique)
                    command += " unique";
                sb.AppendLine(command);
                // The comma is prefixed to every column after the first written one, so skipped
                // unsupported columns leave no stray commas.
                comma = ",";
            }
            sb.AppendLine(");");
            _commands.Add(new SqlServerCommandItem(false, sb.ToString()));
            sb = null;
        }
        #endregion //Constructor

        #region public methods

        public bool Execute(SqlConnection connection, out string error)
        {
            return this.SqlServer_Execute(connection, _commands, out error);
        } 
        #endregion //public methods
    }
}
