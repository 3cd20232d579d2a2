// Stand-in for SQL Server: the master database, a SQLite file in the data folder that lists the
// databases, the logins and, per database, its users, role members, compatibility level and options.
using System;
using System.IO;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// A T-SQL error as the server reports it.
    /// </summary>
    public sealed class SqlError : Exception
    {
        public int Number { get; private set; }

        public SqlError(int number, string format, params object[] args)
            : base(string.Format(format, args))
        {
            Number = number;
        }
    }

    sealed class Catalog : IDisposable
    {
        public const string Master = "master";

        private readonly string _folder;
        private readonly SqliteConnection _master;

        public Catalog(string folder, string saPassword)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
            _master = Open(Path.Combine(folder, "master.db"));
            // Only master is registered here, while SQL Server also has tempdb, model and msdb, so
            // a batch that names any of those gets error 911 or 15010.
            Execute(@"CREATE TABLE IF NOT EXISTS databases (id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE, file TEXT NOT NULL, compatibility_level INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS logins (id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE, password TEXT NOT NULL, enabled INTEGER NOT NULL, check_policy INTEGER NOT NULL, check_expiration INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS users (database_id INTEGER NOT NULL, name TEXT NOT NULL COLLATE NOCASE, login_id INTEGER NOT NULL, default_schema TEXT, PRIMARY KEY (database_id, name));
CREATE TABLE IF NOT EXISTS role_members (database_id INTEGER NOT NULL, role TEXT NOT NULL COLLATE NOCASE, user_name TEXT NOT NULL COLLATE NOCASE, PRIMARY KEY (database_id, role, user_name));
CREATE TABLE IF NOT EXISTS database_options (database_id INTEGER NOT NULL, name TEXT NOT NULL COLLATE NOCASE, value TEXT NOT NULL, PRIMARY KEY (database_id, name));
INSERT OR IGNORE INTO databases (id, name, file, compatibility_level) VALUES (1, 'master', 'master.db', 100);
INSERT OR IGNORE INTO logins (id, name, password, enabled, check_policy, check_expiration) VALUES (1, 'sa', '', 1, 1, 1);");
            Execute("UPDATE logins SET password = @p0, enabled = 1 WHERE id = 1", saPassword);
        }

        public static SqliteConnection Open(string file)
        {
            SqliteConnection connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, DefaultTimeout = 30 }.ConnectionString);
            connection.Open();
            return connection;
        }

        public object DatabaseId(string name)
        {
            return Scalar("SELECT id FROM databases WHERE name = @p0", name);
        }

        /// <summary>
        /// The database's id, or error 911 when it does not exist.
        /// </summary>
        public long RequireDatabase(string name)
        {
            object id = DatabaseId(name);
            if (id == null)
                throw new SqlError(911, "Database '{0}' does not exist. Make sure that the name is entered correctly.", name);
            return Convert.ToInt64(id);
        }

        public string DatabaseFile(string name)
        {
            return Path.Combine(_folder, (string)Scalar("SELECT file FROM databases WHERE name = @p0", name));
        }

        public string DatabaseName(string name)
        {
            return (string)Scalar("SELECT name FROM databases WHERE name = @p0", name);
        }

        public void CreateDatabase(string name)
        {
            if (DatabaseId(name) != null)
                throw new SqlError(1801, "Database '{0}' already exists. Choose a different database name.", name);
            string file = name + ".db";
            // An existing file of that name is deleted and replaced by an empty database, whereas
            // SQL Server refuses to create a database over a file that already exists; nothing is
            // copied from a model database.
            File.Delete(Path.Combine(_folder, file));
            Open(Path.Combine(_folder, file)).Dispose();
            Execute("INSERT INTO databases (name, file, compatibility_level) VALUES (@p0, @p1, 100)", name, file);
        }

        public void SetCompatibilityLevel(string name, int level)
        {
            if (DatabaseId(name) == null)
                throw new SqlError(15010, "The database '{0}' does not exist. Supply a valid database name.", name);
            if (level != 80 && level != 90 && level != 100)
                throw new SqlError(15048, "Valid values of the database compatibility level are 80, 90, or 100.");
            Execute("UPDATE databases SET compatibility_level = @p0 WHERE name = @p1", level, name);
        }

        public void SetDatabaseOption(string name, string option, string value)
        {
            object id = DatabaseId(name);
            if (id == null)
                throw new SqlError(5011, "User does not have permission to alter database '{0}', the database does not exist, or the database is not in a state that allows access checks.", name);
            Execute("INSERT OR REPLACE INTO database_options (database_id, name, value) VALUES (@p0, @p1, @p2)", id, option, value);
        }

        public object LoginId(string name)
        {
            return Scalar("SELECT id FROM logins WHERE name = @p0", name);
        }

        /// <summary>
        /// The login's id when the name, password and state let it in; otherwise error 18456.
        /// </summary>
        public long Authenticate(string name, string password)
        {
            // Only the name, password and enabled flag are checked: check_policy and
            // check_expiration are stored but never applied, unlike SQL Server, which enforces
            // password policy and expiry when they are on.
            object id = Scalar("SELECT id FROM logins WHERE name = @p0 AND password = @p1 AND enabled = 1", name, password);
            if (id == null)
                throw new SqlError(18456, "Login failed for user '{0}'.", name);
            return Convert.ToInt64(id);
        }

        public void CreateLogin(string name, string password, bool checkPolicy, bool checkExpiration)
        {
            if (LoginId(name) != null)
                throw new SqlError(15025, "The server principal '{0}' already exists.", name);
            Execute("INSERT INTO logins (name, password, enabled, check_policy, check_expiration) VALUES (@p0, @p1, 1, @p2, @p3)",
                name, password, checkPolicy, checkExpiration);
        }

        /// <summary>
        /// Sets one of the login's columns: password, enabled, check_policy or check_expiration.
        /// </summary>
        public void AlterLogin(string name, string column, object value)
        {
            if (LoginId(name) == null)
                throw new SqlError(15151, "Cannot alter the login '{0}', because it does not exist or you do not have permission.", name);
            Execute(string.Format("UPDATE logins SET {0} = @p0 WHERE name = @p1", column), value, name);
        }

        public bool HasUser(long databaseId, long loginId)
        {
            return Scalar("SELECT 1 FROM users WHERE database_id = @p0 AND login_id = @p1", databaseId, loginId) != null;
        }

        public void GrantAccess(long databaseId, string login, string user)
        {
            object loginId = LoginId(login);
            if (loginId == null)
                throw new SqlError(15007, "'{0}' is not a valid login or you do not have permission.", login);
            if (UserExists(databaseId, user))
                throw new SqlError(15023, "User, group, or role '{0}' already exists in the current database.", user);
            Execute("INSERT INTO users (database_id, name, login_id, default_schema) VALUES (@p0, @p1, @p2, 'dbo')", databaseId, user, loginId);
        }

        public void RevokeAccess(long databaseId, string user)
        {
            if (!UserExists(databaseId, user))
                throw new SqlError(15008, "User '{0}' does not exist in the current database.", user);
            Execute("DELETE FROM role_members WHERE database_id = @p0 AND user_name = @p1", databaseId, user);
            Execute("DELETE FROM users WHERE database_id = @p0 AND name = @p1", databaseId, user);
        }

        public void AddRoleMember(long databaseId, string role, string user)
        {
            RequireUser(databaseId, user);
            // The role name is not checked, so any name becomes a role here, whereas SQL Server's
            // sp_addrolemember fails when the role does not exist in the database.
            Execute("INSERT OR IGNORE INTO role_members (database_id, role, user_name) VALUES (@p0, @p1, @p2)", databaseId, role, user);
        }

        public void DropRoleMember(long databaseId, string role, string user)
        {
            RequireUser(databaseId, user);
            Execute("DELETE FROM role_members WHERE database_id = @p0 AND role = @p1 AND user_name = @p2", databaseId, role, user);
        }

        public void SetDefaultSchema(long databaseId, string user, string schema)
        {
            RequireUser(databaseId, user);
            Execute("UPDATE users SET default_schema = @p0 WHERE database_id = @p1 AND name = @p2", schema, databaseId, user);
        }

        private bool UserExists(long databaseId, string user)
        {
            return Scalar("SELECT 1 FROM users WHERE database_id = @p0 AND name = @p1", databaseId, user) != null;
        }

        private void RequireUser(long databaseId, string user)
        {
            if (!UserExists(databaseId, user))
                throw new SqlError(15151, "Cannot find the user '{0}', because it does not exist or you do not have permission.", user);
        }

        private object Scalar(string sql, params object[] values)
        {
            using (SqliteCommand command = Command(sql, values))
            {
                object value = command.ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }

        private void Execute(string sql, params object[] values)
        {
            using (SqliteCommand command = Command(sql, values))
                command.ExecuteNonQuery();
        }

        private SqliteCommand Command(string sql, object[] values)
        {
            SqliteCommand command = new SqliteCommand(sql, _master);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.Add(new SqliteParameter("@p" + i, values[i]));
            return command;
        }

        public void Dispose()
        {
            _master.Dispose();
        }
    }
}
