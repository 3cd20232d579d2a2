using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using GalreVo.Tools;
using SqlServerStandIn;

namespace GalreVo.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started in process on a free port with a temporary data folder.
    /// </summary>
    sealed class StandIn : IDisposable
    {
        public const string Password = "Sa-Secret1";

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "galrevo-sql-" + Guid.NewGuid().ToString("N"));
        private readonly TdsServer _server;

        public StandIn()
        {
            _server = new TdsServer(0, _folder, Password);
            _server.Start();
        }

        public string Name { get { return "127.0.0.1," + _server.Port; } }

        /// <summary>
        /// What the SQL Server page leaves in GlobalData.
        /// </summary>
        public void UseInWizard()
        {
            GlobalData.SqlServer_Name = Name;
            GlobalData.SqlServer_Main_Password = Password;
        }

        public List<object> Column(string database, string sql)
        {
            return FirstColumn(new SqlConnection(GlobalData.SqlServer_ConnectionString(database)), sql);
        }

        /// <summary>
        /// The first column of the query's rows; the connection is closed afterwards.
        /// </summary>
        public static List<object> FirstColumn(IDbConnection connection, string sql)
        {
            List<object> values = new List<object>();
            using (connection)
            using (IDbCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                connection.Open();
                using (IDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        values.Add(reader[0]);
            }
            return values;
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            _server.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }
}
