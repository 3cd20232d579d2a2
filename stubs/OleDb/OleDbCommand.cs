// Stand-in for the Jet OLE DB provider on Mono, which has none: commands run on the SQLite file
// through Mono.Data.Sqlite. Only the members the wizard calls are here.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public sealed class OleDbParameter
    {
        public string ParameterName { get; private set; }
        public OleDbType OleDbType { get; private set; }
        public object Value { get; set; }

        internal OleDbParameter(string name, OleDbType type)
        {
            ParameterName = name;
            OleDbType = type;
        }
    }

    public sealed class OleDbParameterCollection
    {
        internal readonly List<OleDbParameter> Items = new List<OleDbParameter>();

        public OleDbParameter Add(string name, OleDbType type)
        {
            OleDbParameter parameter = new OleDbParameter(name, type);
            Items.Add(parameter);
            return parameter;
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        private readonly string _commandText;
        private readonly OleDbConnection _connection;

        public OleDbParameterCollection Parameters { get; private set; }

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            _commandText = commandText;
            _connection = connection;
            Parameters = new OleDbParameterCollection();
        }

        public int ExecuteNonQuery()
        {
            using (SqliteCommand command = ToSqlite())
                return command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            using (SqliteCommand command = ToSqlite())
                return command.ExecuteScalar();
        }

        public OleDbDataReader ExecuteReader()
        {
            SqliteCommand command = ToSqlite();
            return new OleDbDataReader(command, command.ExecuteReader());
        }

        /// <summary>
        /// Unlike the real OleDbCommand, Dispose does nothing here; each execute call makes and
        /// frees its own SQLite command.
        /// </summary>
        public void Dispose() { }

        internal SqliteCommand ToSqlite()
        {
            SqliteCommand command = new SqliteCommand(ToSqliteText(_commandText), _connection.Sqlite);
            foreach (OleDbParameter parameter in Parameters.Items)
                command.Parameters.Add(new SqliteParameter(parameter.ParameterName, parameter.Value ?? DBNull.Value));
            return command;
        }

        /// <summary>
        /// Rewrites the Access forms that SQLite lacks; everything else passes as it is.
        /// </summary>
        internal static string ToSqliteText(string sql)
        {
            // The real provider hands Access SQL to Jet unchanged. Here a leading TOP is
            // rewritten: SELECT TOP 5 * FROM T; becomes SELECT * FROM T LIMIT 5.
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (top.Success)
                sql = string.Format("SELECT {0} LIMIT {1}", top.Groups[2].Value, top.Groups[1].Value);
            sql = Regex.Replace(sql, @"^\s*SELECT\s+(.*?)\s+INTO\s+(\[[^\]]+\]|\w+)\s+FROM\s", "CREATE TABLE $2 AS SELECT $1 FROM ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            sql = Regex.Replace(sql, @"^\s*DELETE\s+\*\s+FROM\s", "DELETE FROM ", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\+\s*CStr\(([^)]*)\)", "|| CAST($1 AS TEXT)", RegexOptions.IgnoreCase);
        }
    }

    public sealed class OleDbDataReader : IDisposable
    {
        private readonly SqliteCommand _command;
        private readonly SqliteDataReader _reader;

        internal OleDbDataReader(SqliteCommand command, SqliteDataReader reader)
        {
            _command = command;
            _reader = reader;
        }

        public bool Read() { return _reader.Read(); }

        public object this[int index] { get { return _reader[index]; } }

        public int FieldCount { get { return _reader.FieldCount; } }

        public bool HasRows { get { return _reader.HasRows; } }

        public void Dispose()
        {
            _reader.Dispose();
            _command.Dispose();
        }
    }

    public sealed class OleDbDataAdapter : IDisposable
    {
        private readonly OleDbCommand _command;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
        {
            _command = new OleDbCommand(selectCommandText, connection);
        }

        public int Fill(DataTable dataTable)
        {
            using (SqliteCommand command = _command.ToSqlite())
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(command))
                return adapter.Fill(dataTable);
        }

        public void Dispose() { }
    }
}
