/*
 * Copies one Access table's rows into a SQL Server table after checking its unique columns.
 * GetRecordCount and CheckUniqueKeys run scalar queries on the Access connection through GetInt.
 * When a unique column holds repeated values, UpdateUniqueKeys rewrites that column's NULLs in the
 * Access table itself, working through primary-key ranges. InsertRecords then streams every row
 * through an OleDbDataReader and runs one parameterized INSERT per row on the SQL Server
 * connection, raising OnIncreaseCurrentRecord after each. The target table must already exist and
 * contain every column listed in AccessTable.Columns.
 */
using System;
using System.Data;
using GalreVo.Migration;
using System.Data.OleDb;
using System.Text;
using System.Data.SqlClient;

namespace GalreVo.Work
{
    class SqlServerCommandTable
    {
        #region events

        public delegate void IncreaseCurrentRecord();
        /// <summary>
        /// Raised synchronously once per row, after that row's INSERT succeeds; handlers see
        /// exactly one call per inserted row.
        /// </summary>
        public event IncreaseCurrentRecord OnIncreaseCurrentRecord;

        #endregion //events

        #region private properties

        /// <summary>
        /// Set once by the constructor; every query built here takes its table name and its column
        /// order from this object.
        /// </summary>
        private AccessTable AccessTable { get; set; }

        #endregion //private properties

        #region Constructor

        public SqlServerCommandTable(AccessTable table)
            : base()
        {
            this.AccessTable = table;
        }

        #endregion //Constructor

        #region public methods

        /// <summary>
        /// 获得Access数据库的记录条数
        /// </summary>
        /// <param name="accessConnection">Access连接</param>
        /// <param name="recordCount">返回记录数</param>
        /// <param name="error">返回错误信息</param>
        /// <returns>成功为true，否则为false</returns>
        public bool GetRecordCount(
            OleDbConnection accessConnection,
            out int recordCount,
            out string error)
        {
            error = string.Empty;
            recordCount = 0;
            // The single count(*) value is read back by GetInt as the first column of the first
            // row.
            string query = string.Format(
                "SELECT count(*) FROM [{0}];",
                this.AccessTable.TableName);
            string errorCount = string.Empty;
            bool succeed = this.GetInt(accessConnection, query, out recordCount, out errorCount);
            // On failure recordCount stays 0, because GetInt sets it before running the query.
            if (!succeed)
                error = string.Format(
                    "Can't check record count{0}{1}",
                    Environment.NewLine,
                    errorCount);
            return succeed;
        }

        /// <summary>
        /// 检查唯一键
        /// </summary>
        /// <param name="accessConnection">Access连接</param>
        /// <param name="error">返回错误信息</param>
        /// <returns>成功为true，否则为false</returns>
        public bool CheckUniqueKeys(
            OleDbConnection accessConnection,
            out string error)
        {
            error = string.Empty;

            // 检查主键
            AccessColumn primaryColumn = null;
            // Only the first primary column found is used, so a table with several keeps just that
            // one as the basis for new values.
            foreach (AccessColumn column in this.AccessTable.Columns)
                if (column.IsPrimary)
                {
                    primaryColumn = column;
                    break;
                }
            // A table without a primary column fails here even when it has no unique columns to
            // check.
            if (primaryColumn == null)
            {
                error = "Unknown table primary key";
                return false;
            }

            // 检查每一个唯一键
            foreach (AccessColumn column in this.AccessTable.Columns)
            {
                if (column.IsPrimary)
                    continue;
                if (!column.IsUnique)
                    continue;
                // Returns the size of the largest group: values A, A, B give groups of 2 and 1, so
                // 2 comes back. NULLs form one group, so two NULL rows also count as a repeat.
                string query = string.Format(
                    "SELECT TOP 1 count(*) FROM [{0}] GROUP BY [{1}] ORDER BY 1 DESC;",
                    this.AccessTable.TableName,
                    column.ColumnName);
                int numberDuplicate = 0;
                string errorCount = string.Empty;
                // A failed count query stops the whole check, with the column named in the error.
                if (!this.GetInt(accessConnection, query, out numberDuplicate, out errorCount))
                {
                    error = string.Format(
                        "Can't check duplicate values in column {0}{1}{2}",
                        column.ColumnName,
                        Environment.NewLine,
                        errorCount);
                    return false;
                }
                // A result of 1 means every value is distinct, and an empty table returns no row,
                // leaving 0, which also passes. The first failing update ends the whole check.
                if (numberDuplicate > 1)
                    if (!this.UpdateUniqueKeys(
                        primaryColumn, column, accessConnection, out error))
                        return false;
            }

            // Result
            return true;
        }
        #endregion //public methods

        #region private methods

        /// <summary>
        /// 获得Int值
        /// </summary>
        /// <param name="accessConnection">Access连接</param>
        /// <param name="query">SQL命令</param>
        /// <param name="value">返回的Int值</param>
        /// <param name="error">返回错误信息</param>
        /// <returns>成功为true，否则为false</returns>
        private bool GetInt(
            OleDbConnection accessConnection,
            string query,
            out int value,
            out string error)
        {
            error = string.Empty;
            value = 0;
            bool succeed = true;

            // Read records
            using (OleDbCommand accessCommand = new OleDbCommand(query, accessConnection))
            {
                try
                {
                    using (OleDbDataReader accessReader = accessCommand.ExecuteReader())
                    {
                        // Only the first column of the first row is read. With no row, or with a
                        // null or unparsable value, the default and ObToInt32 leave 0.
                        if (accessReader.Read())
                            value = Tools.Tool.ObToInt32(accessReader[0]);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    // The exception becomes the out error, and value stays 0.
                    succeed = false;
                }
            }

            // Result
            return succeed;
        }

        /// <summary>
        /// Access 读取命令
        /// </summary>
        /// <returns>Access 读取命令</returns>
        private string ReadQuery
        {
            get 
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("SELECT");
                string comma = string.Empty;
                // Every column is selected in AccessTable.Columns order; CreateSqlParameters
                // depends on field n of the reader being Columns[n].
                foreach (AccessColumn column in this.AccessTable.Columns)
                {
                    sb.AppendLine(string.Format("\t{0}[{1}]", comma, column.ColumnName));
                    comma = ",";
                }

                sb.AppendLine(string.Format("FROM [{0}]", this.AccessTable.TableName));
                string query = sb.ToString();
                sb = null;
                return query;
            }
        }

        /// <summary>
        /// SQL Server写入命令
        /// </summary>
        /// <param name="migrationTableName">临时表名</param>
        /// <returns>SQL Server写入命令</returns>
        private string InsertQuery(string migrationTableName)
        {
            StringBuilder sb = new StringBuilder();
            // Names here pass through ToSqlIdentifier, which doubles any closing bracket, so a]b
            // is written as [a]]b].
            sb.AppendLine(string.Format("INSERT INTO [{0}]", Tools.Tool.ToSqlIdentifier(migrationTableName)));
            sb.AppendLine("(");
            string comma = string.Empty;
            foreach (AccessColumn column in this.AccessTable.Columns)
            {
                sb.AppendLine(string.Format("\t{0}[{1}]", comma, Tools.Tool.ToSqlIdentifier(column.ColumnName)));
                comma = ",";
            }
            sb.AppendLine(")");
            sb.AppendLine("VALUES");
            sb.AppendLine("(");
            comma = string.Empty;
            int index = 1;
            foreach (AccessColumn column in this.AccessTable.Columns)
            {
                // Placeholders are numbered from 1 in column order, so three columns give @P1, @P2
                // and @P3, matching the names CreateSqlParameters adds.
                string parameterName = string.Format("@P{0}", index);
                index++;
                sb.AppendLine(string.Format("\t{0}{1}", comma, parameterName));
                comma = ",";
            }
            sb.AppendLine(")");
            string query = sb.ToString();
            sb = null;
            return query;
        }

        /// <summary>
        /// Insert记录到SQL Server
        /// </summary>
        /// <param name="accessConnection">Access连接</param>
        /// <param name="sqlConnection">SQL Server连接</param>
        /// <param name="migrationTableName">临时表名</param>
        /// <param name="error">返回错误信息</param>
        /// <returns>成功为true，否则为false</returns>
        public bool InsertRecords(
            OleDbConnection accessConnection,
            SqlConnection sqlConnection,
            string migrationTableName,
            out string error)
        {
            error = string.Empty;
            // Both statements are built once and reused for every row.
            string selectQuery = this.ReadQuery;
            string insertQuery = this.InsertQuery(migrationTableName);

            bool succeed = true;
            int index = 0;
            using (OleDbCommand accessCommand = new OleDbCommand(selectQuery, accessConnection))
            {
                try
                {
                    using (OleDbDataReader accessReader = accessCommand.ExecuteReader())
                    {
                        while (accessReader.Read())
                        {
                            // The first failing row stops the copy. Rows already inserted stay in
                            // the target table, since no transaction is opened here.
                            if (!this.InsertRecords(
                                accessReader, sqlConnection, insertQuery, migrationTableName, out error))
                            {
                                succeed = false;
                                break;
                            }
                            index++;
                            // index is at least 1 after the increment, so the pause is 3 ms after
                            // the 10th, 20th, 30th row and so on. After every other row it is
                            // Sleep(0), which only yields the rest of the time slice.
                            System.Threading.Thread.Sleep(
                                index > 0 && index % 10 == 0 ? 3 : 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // This catch sees failures opening or reading the Access reader; insert
                    // failures arrive through the out error of the per-row overload without
                    // throwing.
                    succeed = false;
                    error = string.Format(
                        "Can't read records from table {0}{1}{2}",
                        this.AccessTable.TableName,
                        Environment.NewLine,
                        ex.Message);
                }
            }
            
            // Result
            return succeed;
        }

        /// <summary>
        /// Insert记录到SQL Server
        /// </summary>
        /// <param name="accessReader">Access读取器</param>
        /// <param name="sqlConnection">SQL Server连接</param>
        /// <param name="insertQuery">Insert语句</param>
        /// <param name="migrationTableName">临时表名</param>
        /// <param name="error">返回错误信息</param>
        /// <returns>成功为true，否则为false</returns>
        private bool InsertRecords(
            OleDbDataReader accessReader,
            SqlConnection sqlConnection,
            string insertQuery,
            string migrationTableName,
            out string error)
        {
            error = string.Empty;
            bool succeed = true;
            // A new command per row keeps the parameter collection fresh; reusing one would add a
            // second @P1 on the next row.
            using (SqlCommand sqlCommand = new SqlCommand(insertQuery, sqlConnection))
            {
                try
                {
                    this.CreateSqlParameters(sqlCommand, accessReader);
                    sqlCommand.ExecuteNonQuery();
                    // Raised only after ExecuteNonQuery returns, so a failed row is not counted.
                    if (this.OnIncreaseCurrentRecord != null)
                        this.OnIncreaseCurrentRecord.Invoke();
                }
                catch (Exception ex)
                {
                    succeed = false;
                    error = string.Format(
                        "Can't insert record to table {0}{1}{2}",
                        migrationTableName,
                        Environment.NewLine,
                        ex.Message);
                }
            }

            // Result
            return succeed;
        }

        /// <summary>
        /// 创建SQL Server参数
        /// </summary>
        /// <param name="sqlCommand">SQL Server命令</param>
        /// <param name="accessReader">Access读取器</param>
        private void CreateSqlParameters(
            SqlCommand sqlCommand,
            OleDbDataReader accessReader)
        {
            // Each reader field index maps to Columns[index] and to @P(index+1). The SQL type
            // comes from the column metadata, not from the value read.
            for (int index=0; index<accessReader.FieldCount; index++)
            {
                string parameterName = string.Format("@P{0}", index + 1);
                AccessColumn accessColumn = this.AccessTable.Columns[index];
                object value = accessReader[index];
                // Null and DBNull are both sent as DBNull with the column's declared type.
                if (value == null || value == DBNull.Value)
                {
                    sqlCommand.Parameters.Add(parameterName, accessColumn.SqlDbType).Value =
                        DBNull.Value;
                }
                else
                {
                    sqlCommand.Parameters.Add(parameterName, accessColumn.SqlDbType).Value =
                        value;
                }
            }
        }

        /// <summary>
        /// 更改Access唯一键记录，允许不同表使用相同唯一键
        /// </summary>
        /// <param name="primaryColumn">主键列</param>
        /// <param name="unique">唯一键列</param>
        /// <param name="accessConnection">Access连接</param>
        /// <param name="error">返回错误信息</param>
        /// <returns></returns>
        private bool UpdateUniqueKeys(
            AccessColumn primaryColumn, 
            AccessColumn unique,
            OleDbConnection accessConnection,
            out string error)
        {
            // 出错条件
            if (primaryColumn.OleDbType != OleDbType.BigInt &&
                primaryColumn.OleDbType != OleDbType.Integer)
            {
                // New values are derived from the primary key, so only Integer or BigInt keys are
                // accepted.
                error = string.Format(
                    "You have duplicate values in column {0}{1}{2}",
                        unique.ColumnName,
                        Environment.NewLine,
                        "The primary key column must be integer");
                return false;
            }

            // 得到主键的最大值
            int maxPrimaryValue = 0;
            // The largest key bounds the batch loop below; an empty table gives 0 and the loop
            // does not run.
            string query = string.Format(
                "SELECT max([{0}]) FROM [{1}]",
                primaryColumn.ColumnName,
                this.AccessTable.TableName);
            if (!this.GetInt(accessConnection, query, out maxPrimaryValue, out error))
            {
                error = string.Format(
                    "Can't get maximum value of {0}{1}{2}",
                    primaryColumn.ColumnName,
                    Environment.NewLine,
                    error);
                return false;
            }
            // Handles rows with negative keys, which the batches below, starting at 0, never
            // reach. Only NULL values in the unique column are replaced: text columns get '?'
            // followed by the key, so key 42 becomes '?42', while other types get the negated key,
            // so -7 becomes 7.
            query = string.Format(
                "UPDATE [{0}] SET [{1}]={2} WHERE [{3}]<0 AND [{1}] IS NULL;",
                this.AccessTable.TableName,
                unique.ColumnName,
                unique.SqlDbType == SqlDbType.VarChar ?
                    string.Format("'?' + CStr([{0}])", primaryColumn.ColumnName) :
                    string.Format("(-1)*[{0}]", primaryColumn.ColumnName),
                primaryColumn.ColumnName);
            if (!this.ExecuteCommand(accessConnection, query, out error))
            {
                error = string.Format(
                    "You have duplicate values in column {0}{1}{2}{1}{3}",
                    unique.ColumnName,
                    Environment.NewLine,
                    "The wizard could not modify those values automatically",
                    error);
                return false;
            }

            // 更新已经保存的记录
            int beginValue = 0;
            int endValue = 1000;
            // Ranges are inclusive, since BETWEEN includes both ends. With maxPrimaryValue 2500
            // the ranges are 0–1000, 1001–2000 and 2001–3000; beginValue then becomes 3001 and the
            // loop stops. A maximum of exactly 1000 stops after the first range.
            while (beginValue < maxPrimaryValue)
            {
                // 更改记录
                query = string.Format(
                    "UPDATE [{0}] SET [{1}]={2} WHERE [{3}] BETWEEN {4} AND {5} AND [{1}] IS NULL;",
                    this.AccessTable.TableName,
                    unique.ColumnName,
                    unique.SqlDbType == SqlDbType.VarChar ?
                        string.Format("'?' + CStr([{0}])", primaryColumn.ColumnName) :
                        string.Format("(-1)*[{0}]", primaryColumn.ColumnName),
                    primaryColumn.ColumnName,
                    beginValue,
                    endValue);
                // Any failed batch aborts the rewrite, and batches already run stay applied in the
                // Access table.
                if (!this.ExecuteCommand(accessConnection, query, out error))
                {
                    error = string.Format(
                        "You have duplicate values in column {0}{1}{2}{1}{3}",
                        unique.ColumnName,
                        Environment.NewLine,
                        "The wizard could not modify those values automatically",
                        error);
                    return false;
                }

                // Move forward
                beginValue = endValue + 1;
                endValue = endValue + 1000;
            }

            // Result
            return true;
        }

        /// <summary>
        /// 运行Access语句
        /// </summary>
        /// <param name="accessConnection">Access连接</param>
        /// <param name="command">命令</param>
        /// <param name="error">返回错误信息</param>
        /// <returns></returns>
        private bool ExecuteCommand(
            OleDbConnection accessConnection, 
            string command,
            out string error)
        {
            error = string.Empty;

            // Runs one non-query on the Access connection and turns any exception into the out
            // error with a false result.
            using (OleDbCommand accessCommand = new OleDbCommand(command, accessConnection))
            {
                try
                {
                    accessCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
            }
            return true;
        }
        #endregion //private methods
    }
}
