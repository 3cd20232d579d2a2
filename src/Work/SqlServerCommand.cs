/*
 * Runs SQL on one SQL Server database per call, opening a fresh connection each time through
 * SqlServer_Open. SqlServer_Open turns any exception inside the connection into false plus the
 * exception's message. Derived classes fill _commands and run it on the master database, run other
 * lists, or read one scalar value as a string or a bool. Success comes back as the return value
 * and the reason for a failure through the error out parameter.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using GalreVo.Tools;

namespace GalreVo.Work
{
    /// <summary>
    /// Base of the SQL Server command lists: runs them, or a single-value query, on one database.
    /// </summary>
    class SqlServerCommand
    {
        #region protected fields

        /// <summary>
        /// Filled by derived classes. Only SqlServer_ExecuteCommandsOnMasterDatabase runs this
        /// list; the other Execute overloads take their own.
        /// </summary>
        protected List<SqlServerCommandItem> _commands = new List<SqlServerCommandItem>();

        #endregion //protected fields

        #region protected methods

        protected bool SqlServer_GetBool(string databaseName, string query, out bool value, out string error)
        {
            string text;
            bool succeed = SqlServer_GetString(databaseName, query, out text, out error);
            // value is set even when the query failed, so it means something only when true is
            // returned; it is true only for a non-zero number.
            value = Tool.ObToInt32(text) != 0;
            return succeed;
        }

        protected bool SqlServer_GetString(string databaseName, string query, out string value, out string error)
        {
            object result = null;
            bool succeed = SqlServer_Open(databaseName, connection =>
            {
                using (SqlCommand command = new SqlCommand(query, connection))
                    result = command.ExecuteScalar();
            }, out error);
            // The ?? keeps value non-null, including after a failure, where result stays null.
            value = Tool.ObToString(result) ?? string.Empty;
            return succeed;
        }

        protected bool SqlServer_ExecuteCommandsOnMasterDatabase(out string error)
        {
            return SqlServer_Execute(GlobalData.SqlServer_MasterDatabaseName, _commands, out error);
        }

        protected bool SqlServer_Execute(string databaseName, List<SqlServerCommandItem> commands, out string error)
        {
            string executeError = string.Empty;
            bool executed = false;
            bool opened = SqlServer_Open(databaseName,
                connection => executed = SqlServer_Execute(connection, commands, out executeError), out error);
            // The error from SqlServer_Open covers only opening and exceptions. A list that fails
            // without throwing reports through executeError, which is used only when the
            // connection opened.
            if (opened && !executed)
                error = executeError;
            return opened && executed;
        }

        /// <summary>
        /// Runs the commands in order on one connection; a failing command that may be ignored is
        /// passed over, any other stops the list.
        /// </summary>
        protected bool SqlServer_Execute(SqlConnection connection, List<SqlServerCommandItem> commands, out string error)
        {
            error = string.Empty;
            foreach (SqlServerCommandItem item in commands)
            {
                string itemError;
                // For example, take A (ignorable, failing), then B (failing), then C: A is passed
                // over, B's error is returned and C never runs.
                if (!Tool.Execute(connection, item.Command, out itemError) && !item.IgnoreResult)
                {
                    error = itemError;
                    return false;
                }
            }
            return true;
        }

        #endregion //protected methods

        #region private methods

        private bool SqlServer_Open(string databaseName, Action<SqlConnection> action, out string error)
        {
            error = string.Empty;
            // The using block disposes the connection even when Open or the action throws, so
            // Close is reached only on success.
            using (SqlConnection connection = new SqlConnection(GlobalData.SqlServer_ConnectionString(databaseName)))
            {
                try
                {
                    connection.Open();
                    action(connection);
                    connection.Close();
                    return true;
                }
                catch (Exception ex)
                {
                    // Only the message survives; the caller sees false and this text.
                    error = ex.Message;
                }
            }
            return false;
        }

        #endregion //private methods
    }
}
