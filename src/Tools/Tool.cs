using System;
using System.Data;
using System.Data.SqlClient;
using GalreVo.Migration;
using System.Text;
using System.Windows.Forms;
using System.Data.OleDb;

namespace GalreVo.Tools
{
    /// <summary>
    /// Shared helpers for value conversion, SQL execution and string encryption.
    /// </summary>
    static class Tool
    {
        #region Constructor data, method

        /// <summary>
        /// Lower bound applied by ObToNullDateTime.
        /// </summary>
        public static DateTime MinDate = new DateTime(2001, 1, 1);

        #endregion //Constructor data, method

        #region CONVERTION STANDARD FUNCTION

        /// <summary>
        /// 将对象转为bool值
        /// </summary>
        /// <param name="ob">输入对象</param>
        /// <returns>bool值</returns>
        public static bool ObToBool(object ob)
        {
            // Accepts "true"/"false" or an integer, where any non-zero integer is true; text such
            // as "yes" or "1.5" gives false.
            string s = Tool.ObToString(ob);
            if (string.IsNullOrWhiteSpace(s))
                return false;
            bool result = false;
            if (bool.TryParse(s, out result))
                return result;
            int value = 0;
            int.TryParse(s, out value);
            return value != 0;
        }

        /// <summary>
        /// 转换为byte[]数组
        /// </summary>
        /// <param name="ob">输入对象</param>
        /// <returns>byte[]数组</returns>
        public static byte[] ObToByteArray(object ob)
        {
            // Only a non-empty byte[] produces a result, and it is a new array, so changes to it
            // leave the source untouched.
            if (ob == null || ob == DBNull.Value || !(ob is byte[]))
                return null;
            byte[] bTmp = ob as byte[];
            if (bTmp == null || bTmp.Length < 1)
                return null;
            byte[] result = new byte[bTmp.Length];
            Buffer.BlockCopy(bTmp, 0, result, 0, result.Length);
            return result;
        }
        /// <summary>
        /// 将对象转为Int32值
        /// </summary>
        /// <param name="ob">输入对象</param>
        /// <returns>int值</returns>
        public static int ObToInt32(object ob)
        {
            // Unparsable or out-of-range text, such as "1.5" or "3000000000", gives 0, which
            // cannot be told apart from a real 0.
            string s = Tool.ObToString(ob);
            if (string.IsNullOrWhiteSpace(s))
                return 0;
            int tmp = 0;
            int.TryParse(s, out tmp);
            return tmp;
        }
        /// <summary>
        /// 将对象转为Nullable Int32值
        /// </summary>
        /// <param name="ob">输入对象</param>
        /// <returns>Nullable int值</returns>
        public static Nullable<int> ObToNullInt32(object ob)
        {
            // null for null, DBNull, blank or unparsable input, so unlike ObToInt32 a failure is
            // visible.
            string s = Tool.ObToString(ob);
            if (string.IsNullOrWhiteSpace(s))
                return null;
            int tmp = 0;
            if (int.TryParse(s, out tmp))
                return tmp;
            return null;
        }
        /// <summary>
        /// 将对象转为字符串
        /// </summary>
        /// <param name="ob">输入对象</param>
        /// <returns>字符串</returns>
        public static string ObToString(object ob)
        {
            // null only for null or DBNull; a blank result or a ToString that throws both give
            // string.Empty.
            if (ob == null || ob == DBNull.Value)
                return null;
            string tmp = null;
            try
            {
                tmp = ob.ToString();
            }
            catch
            {
            }
            if (string.IsNullOrWhiteSpace(tmp))
                tmp = string.Empty;
            return tmp;
        }
        /// <summary>
        /// 将对象转为DateTime值
        /// </summary>
        /// <param name="ob">输入对象</param>
        /// <returns>时间值</returns>
        public static Nullable<DateTime> ObToNullDateTime(object ob)
        {
            // Conversion failures are swallowed and give null.
            if (ob == null || ob == DBNull.Value)
                return null;
            DateTime? dt = null;
            try
            {
                dt = Convert.ToDateTime(ob);
            }
            catch
            {
            }
            if (dt.HasValue)
            {
                // 检查最小值
                if (dt.Value < MinDate)
                {
                    // Moves an early date into MinDate's year, keeping month, day and time:
                    // 1999-03-15 10:00 becomes 2001-03-15 10:00. 2000-02-29 becomes 2001-02-28
                    // because the day is clamped to the month length. Milliseconds are dropped.
                    DateTime dtt = dt.Value;
                    dt = new DateTime(
                        MinDate.Year,
                        dtt.Month,
                        Math.Min(dtt.Day, DateTime.DaysInMonth(MinDate.Year, dtt.Month)),
                        dtt.Hour,
                        dtt.Minute,
                        dtt.Second);
                    return dt;

                }
            }
            return dt;
        }
        #endregion //CONVERTION STANDARD FUNCTION

        #region CONVERTION SQL FUNCTION

        /// <summary>
        /// Escape a value to be placed inside an SQL string literal
        /// </summary>
        /// <param name="value">Value to escape</param>
        /// <returns>Escaped value</returns>
        public static string ToSqlLiteral(string value)
        {
            // Only valid inside a single-quoted literal: O'Brien becomes O''Brien.
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// Escape a name to be placed inside square brackets
        /// </summary>
        /// <param name="value">Name to escape</param>
        /// <returns>Escaped name</returns>
        public static string ToSqlIdentifier(string value)
        {
            // Only valid inside square brackets: a]b becomes a]]b.
            return value == null ? null : value.Replace("]", "]]");
        }
        /// <summary>
        /// 将空参数转为SQL参数
        /// </summary>
        /// <param name="parameterName">SQL参数名</param>
        /// <param name="type">数据库,SQL参数类型</param>
        /// <returns>SQL参数</returns>
        public static SqlParameter ToSqlParameter(string parameterName, SqlDbType type)
        {
            // Typed NULL parameter used by the other overloads for missing values.
            return new SqlParameter(parameterName, type) { Value = DBNull.Value };
        }
        /// <summary>
        /// 将int参数转为SQL参数
        /// </summary>
        /// <param name="parameterName">SQL参数名</param>
        /// <param name="iValue">参数值</param>
        /// <returns>SQL参数</returns>
        public static SqlParameter ToSqlParameter(string parameterName, int iValue)
        {
            return new SqlParameter(parameterName, SqlDbType.Int) { Value = iValue };
        }
        /// <summary>
        /// 将Nullable int参数转为SQL参数
        /// </summary>
        /// <param name="parameterName">SQL参数名</param>
        /// <param name="iValue">参数值</param>
        /// <returns>SQL参数</returns>
        public static SqlParameter ToSqlParameter(string parameterName, Nullable<int> iValue)
        {
            if (!iValue.HasValue)
                return ToSqlParameter(parameterName, SqlDbType.Int);
            return ToSqlParameter(parameterName, iValue.Value);
        }
        /// <summary>
        /// 将byte[]参数转为SQL参数
        /// </summary>
        /// <param name="parameterName">SQL参数名</param>
        /// <param name="byteData">参数值</param>
        /// <returns>SQL参数</returns>
        public static SqlParameter ToSqlParameter(string parameterName, byte[] byteData)
        {
            // An empty array is sent as NULL, not as zero-length binary.
            if (byteData == null || byteData.Length < 1)
                return ToSqlParameter(parameterName, SqlDbType.VarBinary);
            return new SqlParameter(parameterName, SqlDbType.VarBinary) { Value = byteData };
        }
        /// <summary>
        /// 将string参数转为SQL参数
        /// </summary>
        /// <param name="parameterName">SQL参数名</param>
        /// <param name="value">参数值</param>
        /// <returns>SQL参数</returns>
        public static SqlParameter ToSqlParameter(string parameterName, string value)
        {
            // Null or whitespace-only strings are stored as an empty string, never NULL, so
            // whitespace-only values are lost.
            if (string.IsNullOrWhiteSpace(value))
                value = string.Empty;
            return new SqlParameter(parameterName, SqlDbType.VarChar) { Value = value };
        }
        public static SqlParameter ToSqlParameter(string parameterName, Nullable<DateTime> dt)
        {
            if (!dt.HasValue)
                return ToSqlParameter(parameterName, SqlDbType.DateTime);
            return new SqlParameter(parameterName, SqlDbType.DateTime) { Value = dt.Value };
        }
        /// <summary>
        /// Execute an SQL statement
        /// </summary>
        /// <param name="cmdText">SQL statement</param>
        /// <param name="error">The error detail when failed</param>
        /// <returns>True for success; false for failure</returns>
        public static bool Execute(String cmdText, out string error)
        {
            // Opens a fresh connection from GlobalData.SqlConnectionString for each call; failures
            // come back through error and never throw.
            error = string.Empty;
            bool bResult = false;
            using (SqlConnection connection = new SqlConnection(GlobalData.SqlConnectionString))
            {
                try
                {
                    connection.Open();
                    bResult = Tool.Execute(connection, cmdText, out error);
                    connection.Close();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }
            return bResult;
        }
        /// <summary>
        /// Execute an SQL statement
        /// </summary>
        /// <param name="connection">The connection</param>
        /// <param name="cmdText">SQL statement</param>
        /// <param name="error">The error detail when failed</param>
        /// <returns>True for success; false for failure</returns>
        public static bool Execute(SqlConnection connection, String cmdText, out string error)
        {
            // The caller owns the connection and must have opened it.
            error = string.Empty;
            using (SqlCommand command = new SqlCommand(cmdText, connection))
            {
                try
                {
                    command.ExecuteNonQuery();
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }
            return false;
        }
        /// <summary>
        /// Execute SQL statement, then get a boolean result
        /// </summary>
        /// <param name="cmdText">SQL statement</param>
        /// <param name="error">The error detail when failed</param>
        /// <returns>The boolean result in SQL Server</returns>
        public static bool ExecuteBoolResult(string cmdText, out string error)
        {
            // A failed query also yields 0 and reads as false; only a non-empty error tells the
            // two cases apart.
            return Tool.ExecuteIntResult(cmdText, out error) != 0;
        }
        /// <summary>
        /// Execute SQL statement, then get a boolean result
        /// </summary>
        /// <param name="connection">Connection to SQL Server</param>
        /// <param name="cmdText">SQL statement</param>
        /// <param name="error">The error detail when failed</param>
        /// <returns>The boolean result in SQL Server</returns>
        public static bool ExecuteBoolResult(
            SqlConnection connection, 
            String cmdText, 
            out string error)
        {
            return Tool.ExecuteIntResult(connection, cmdText, out error) != 0;
        }
        /// <summary>
        /// Execute SQL statement, then get an integer result
        /// </summary>
        /// <param name="cmdText">SQL statement</param>
        /// <param name="error">The error detail when failed</param>
        /// <returns>The integer result in SQL Server</returns>
        public static int ExecuteIntResult(string cmdText, out string error)
        {
            error = string.Empty;
            int result = 0;
            using (SqlConnection connection = new SqlConnection(GlobalData.SqlConnectionString))
            {
                try
                {
                    connection.Open();
                    result = Tool.ExecuteIntResult(connection, cmdText, out error);
                    connection.Close();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }
            return result;
        }
        /// <summary>
        /// Execute SQL statement, then get an integer result
        /// </summary>
        /// <param name="connection">Connection to SQL Server</param>
        /// <param name="cmdText">SQL statement</param>
        /// <param name="error">The error detail when failed</param>
        /// <returns>The integer result in SQL Server</returns>
        public static int ExecuteIntResult(
            SqlConnection connection, 
            string cmdText,
            out string error)
        {
            // Returns 0 when the statement fails or returns no value; check error to tell this
            // from a real 0.
            error = string.Empty;
            object result = null;
            using (SqlCommand command = new SqlCommand(cmdText, connection))
            {
                try
                {
                    result = command.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }
            return Tool.ObToInt32(result);
        }
        /// <summary>
        /// Drop a table in the SQL Server
        /// </summary>
        /// <param name="tableName">Name of the table</param>
        /// <param name="error">The error detail when failed</param>
        /// <returns>True for success; false for failure</returns>
        public static bool DropTable(string tableName, out string error)
        {
            // The name is escaped twice in different ways: "a'b]" becomes OBJECT_ID('a''b]', 'U')
            // and DROP TABLE [a'b]]].
            StringBuilder sbCommand = new StringBuilder();
            sbCommand.AppendLine(string.Format(
                "IF OBJECT_ID('{0}', 'U') IS NOT NULL",
                Tool.ToSqlLiteral(tableName)));
            sbCommand.AppendLine(string.Format("DROP TABLE [{0}]", Tool.ToSqlIdentifier(tableName)));
            return Tool.Execute(sbCommand.ToString(), out error);
        }
        /// <summary>
        /// Check whether the table exists or not
        /// </summary>
        /// <param name="tableName">Name of the table</param>
        /// <param name="error">The error detail when failed</param>
        /// <returns>true if tables exists; otherwise false</returns>
        public static bool IsTableExist(string tableName, out string error)
        {
            // 'U' limits the check to user tables, so a view with this name reports false.
            string cmdText = string.Format(
                "IF OBJECT_ID('{0}', 'U') IS NULL SELECT 0 ELSE SELECT 1",
                Tool.ToSqlLiteral(tableName));
            return Tool.ExecuteBoolResult(cmdText, out error);
        }
        /// <summary>
        /// Execute an SQL statement
        /// </summary>
        /// <param name="connection">The connection</param>
        /// <param name="cmdText">SQL statement</param>
        /// <param name="error">The error detail when failed</param>
        /// <returns>True for success; false for failure</returns>
        public static bool OleDbExecute(OleDbConnection connection, String cmdText, out string error)
        {
            error = string.Empty;
            using (OleDbCommand command = new OleDbCommand(cmdText, connection))
            {
                try
                {
                    command.ExecuteNonQuery();
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }
            return false;
        }
        /// <summary>
        /// Execute SQL statement, then get an integer result
        /// </summary>
        /// <param name="connection">OleDb connection</param>
        /// <param name="cmdText">SQL statement</param>
        /// <param name="error">The error detail when failed</param>
        /// <returns>The integer result</returns>
        public static int OleDbExecuteIntResult(
            OleDbConnection connection, 
            string cmdText,
            out string error)
        {
            error = string.Empty;
            object result = null;
            using (OleDbCommand command = new OleDbCommand(cmdText, connection))
            {
                try
                {
                    result = command.ExecuteScalar();
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }
            return Tool.ObToInt32(result);
        }
        /// <summary>
        /// Execute SQL statement, then check whether record exist or not
        /// </summary>
        /// <param name="connection">OleDb connection</param>
        /// <param name="cmdText">SQL statement</param>
        /// <param name="bExist">Indicate whether record exist in the table</param>
        /// <param name="error">The error detail when failed</param>
        /// <returns>True for success; false for failure</returns>
        public static bool OleDbExecuteIsExist(
            OleDbConnection connection,
            string cmdText,
            out bool bExist,
            out string error)
        {
            // The return value says whether the query ran; bExist says whether it returned at
            // least one row.
            error = string.Empty;
            bExist = false;
            using (OleDbCommand command = new OleDbCommand(cmdText, connection))
            {
                try
                {
                    using (OleDbDataReader reader = command.ExecuteReader())
                    {
                        bExist = reader.HasRows;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }
            return false;
        }
        /// <summary>
        /// Check Access Column For Existance
        /// </summary>
        /// <param name="connection">Access connection to check</param>
        /// <param name="tableName">Name of the table</param>
        /// <param name="columnName">Name of the column</param>
        /// <param name="bExist">true if column exists; otherwise false</param>
        /// <param name="error">The error detail</param>
        /// <returns>Command succeed or not</returns>
        public static bool CheckColumnForExistance(
            OleDbConnection connection, 
            string tableName,
            string columnName,
            out bool bExist,
            out string error)
        {
            error = string.Empty;
            bExist = false;

            // TOP 1 reads at most one row; the column list is filled from the result schema even
            // for an empty table.
            string selectCmd = string.Format("SELECT TOP 1 * FROM [{0}]", tableName);

            using (DataTable dtTable = new DataTable())
            {
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(
                    selectCmd, connection))
                {
                    try
                    {
                        adapter.Fill(dtTable);
                    }
                    catch (Exception ex)
                    {
                        error = ex.Message;
                        return false;
                    }
                    if(dtTable.Columns != null && 
                        dtTable.Columns.IndexOf(columnName) > -1)
                        bExist = true;
                    return true;
                }
            }
        }
        #endregion //CONVERTION SQL FUNCTION

        #region encryption methods
        /// <summary>
        /// The data source text to encypt the input string
        /// </summary>
        private static string DataSourceEncryption
        {
            get
            {
                return @"YOUR_ENCRYPTION_KEY";
            }
        }

        /// <summary>
        /// The start of encryption character
        /// </summary>
        private static int EncryptionCharacter
        {
            // Starting key index. Both Encrypt and Decrypt advance before use, so the first
            // character uses index 11 unless that wraps to 0.
            get { return 10; }
        }

        /// <summary>
        /// Write an integer into a byte array
        /// </summary>
        private static void IntToByteArray(byte[] dest, int iOffset, int iValue)
        {
            // Writes the bytes in BitConverter order, which is the machine's byte order;
            // ByteArrayToInt reads them back the same way.
            byte[] srcByte = BitConverter.GetBytes(iValue);
            for (int i = 0; i < 4; i++)
            {
                if (
                    srcByte.Length > 3 ||
                    (srcByte.Length == 1 && i == 3) ||
                    (srcByte.Length == 2 && i > 1) ||
                    (srcByte.Length == 3 && i > 0))
                {
                    dest[iOffset + i] = srcByte[i];
                }
                else if (srcByte.Length == 1)
                {
                    dest[iOffset + i] = (byte)0;
                }
            }
        }

        /// <summary>
        /// Encrypt a string to a byte array
        /// </summary>
        /// <param name="value">String to be encrypted</param>
        /// <returns>Encrypted string</returns>
        public static byte[] Encrypt(string value)
        {
            // Layout is a 4-byte length prefix followed by one 4-byte int per character, so "abc"
            // gives 16 bytes. value must not be null.
            byte[] result = new byte[(value.Length + 1) * 4];
            int iTextEncriptLen = DataSourceEncryption.Length;
            int iEncryptionCharacter = EncryptionCharacter;
            int index = 0;
            Tool.IntToByteArray(result, index, value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                // The character code plus the key character is stored as a full int, so the sum
                // never has to fit in a char.
                int iT = value[i];
                // The key index steps and wraps exactly as in Decrypt; changing either alone
                // breaks round-tripping.
                iEncryptionCharacter++;
                if (iEncryptionCharacter >= iTextEncriptLen)
                {
                    iEncryptionCharacter = 0;
                }
                iT += DataSourceEncryption[iEncryptionCharacter];
                index += 4;
                try
                {
                    Tool.IntToByteArray(result, index, iT);
                }
                catch
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Convert a byte[] to an integer
        /// </summary>
        /// <param name="source">Byte array to convert</param>
        /// <param name="iOffset">The starting offset</param>
        /// <returns>The converted integer</returns>
        private static int ByteArrayToInt(byte[] source, int iOffset)
        {
            // Out-of-range reads yield 0 instead of throwing.
            if (
                source == null ||
                iOffset < 0 ||
                source.Length < iOffset + 4)
            {
                return 0;
            }
            byte[] tmp = new byte[4];
            Buffer.BlockCopy(source, iOffset, tmp, 0, 4);
            return BitConverter.ToInt32(tmp, 0);
        }

        /// <summary>
        /// Decrypt a string encrypted with method Encrypt
        /// </summary>
        /// <param name="byteSource">Byte array to decrypt</param>
        /// <returns>Decrypted string</returns>
        public static string Decrypt(byte[] byteSource)
        {
            // Needs at least one character; an encrypted empty string is only 4 bytes and also
            // comes back as string.Empty.
            if (byteSource == null || byteSource.Length < 8)
                return string.Empty;
            int iTextLen = Tool.ByteArrayToInt(byteSource, 0);
            // check result
            if (byteSource.Length != (iTextLen + 1) * 4)
                return string.Empty;
            string result = string.Empty;
            int iTextEncriptLen = DataSourceEncryption.Length;
            int iEncryptionCharacter = EncryptionCharacter;
            for (int i = 0; i < iTextLen; i++)
            {
                int index = (i + 1) * 4;
                // check result
                if (index + 4 > byteSource.Length)
                    return string.Empty;
                int iTmp = Tool.ByteArrayToInt(byteSource, index);
                iEncryptionCharacter++;
                if (iEncryptionCharacter >= iTextEncriptLen)
                {
                    iEncryptionCharacter = 0;
                }
                iTmp -= DataSourceEncryption[iEncryptionCharacter];
                // The cast keeps the low 16 bits, reversing the addition made in Encrypt.
                result += ((char)iTmp).ToString();
            }
            return result;
        }
        #endregion //encryption methods
    }
}
