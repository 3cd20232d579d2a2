// Stand-in for SQL Server: runs a T-SQL batch. The statements the wizard sends to set up databases
// and logins are carried out here against the catalog; everything else passes to SQLite in the
// current database's file, and SQLite's error comes back as the statement's error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// One statement's answer: a result set when Columns is set, and the row count (-1: none).
    /// </summary>
    sealed class Result
    {
        public List<string> Columns;
        public List<object[]> Rows = new List<object[]>();
        public long Count = -1;
    }

    sealed class Batch
    {
        private enum Kind { Word, Name, String, Number, Variable, Symbol }

        private struct Token
        {
            public Kind Kind;
            public string Text;
            public int Start;
            public int End;
        }

        /// <summary>
        /// Thrown where a statement is not one the batch carries out itself: it goes to SQLite.
        /// </summary>
        private sealed class PassThrough : Exception { }

        private readonly Session _session;
        private readonly string _text;
        private readonly Dictionary<string, object> _parameters;
        private readonly List<Token> _tokens;

        public readonly List<Result> Results = new List<Result>();

        public Batch(Session session, string text, Dictionary<string, object> parameters)
        {
            _session = session;
            _text = text;
            _parameters = parameters;
            _tokens = Tokenize(text);
        }

        public void Run()
        {
            int i = 0;
            while (i < _tokens.Count)
                Statement(ref i, true);
        }

        #region statements

        private void Statement(ref int i, bool run)
        {
            if (IsSymbol(i, ';'))
            {
                i++;
                return;
            }
            if (Is(i, "IF"))
            {
                i++;
                bool condition = Condition(ref i);
                Statement(ref i, run && condition);
                if (IsSymbol(i, ';') && Is(i + 1, "ELSE"))
                    i++;
                if (Is(i, "ELSE"))
                {
                    i++;
                    Statement(ref i, run && !condition);
                }
                return;
            }
            if (Is(i, "BEGIN") && !Is(i + 1, "TRAN") && !Is(i + 1, "TRANSACTION"))
            {
                i++;
                while (i < _tokens.Count && !Is(i, "END"))
                    Statement(ref i, run);
                i++;
                return;
            }
            int end = StatementEnd(i);
            if (run)
                Simple(i, end);
            i = end;
        }

        /// <summary>
        /// A statement ends at a semicolon, or at the END or ELSE of the block around it.
        /// </summary>
        private int StatementEnd(int i)
        {
            int depth = 0, cases = 0;
            for (int j = i; j < _tokens.Count; j++)
            {
                if (IsSymbol(j, '(')) depth++;
                else if (IsSymbol(j, ')')) depth--;
                else if (depth > 0) continue;
                else if (IsSymbol(j, ';')) return j;
                else if (Is(j, "CASE")) cases++;
                else if (Is(j, "END") && cases > 0) cases--;
                else if ((Is(j, "END") || Is(j, "ELSE")) && cases == 0 && j > i) return j;
            }
            return _tokens.Count;
        }

        private void Simple(int i, int end)
        {
            string first = Upper(i), second = Upper(i + 1);
            int results = Results.Count;
            // CREATE DATABASE reads only the name after it, so any ON, COLLATE or other clause is
            // ignored, where SQL Server would apply it.
            if (first == "USE")
                _session.Use(_tokens[i + 1].Text);
            else if (first == "CREATE" && second == "DATABASE")
                _session.Catalog.CreateDatabase(_tokens[i + 2].Text);
            else if (first == "CREATE" && second == "LOGIN")
                CreateLogin(i + 2, end);
            else if (first == "ALTER" && second == "LOGIN")
                AlterLogin(i + 2, end);
            else if (first == "ALTER" && second == "DATABASE" && Is(i + 3, "SET"))
                _session.Catalog.SetDatabaseOption(_tokens[i + 2].Text, Upper(i + 4), Words(i + 5, end));
            else if (first == "ALTER" && second == "USER" && Is(i + 3, "WITH") && Is(i + 4, "DEFAULT_SCHEMA"))
                _session.Catalog.SetDefaultSchema(_session.DatabaseId, _tokens[i + 2].Text, _tokens[i + 6].Text);
            else if (first == "EXEC" || first == "EXECUTE")
                Execute(i + 1, end);
            else if (!(first == "SELECT" && Select(i + 1, end)))
                Sql(i, end);
            if (Results.Count == results)
                Results.Add(new Result());
        }

        private void CreateLogin(int i, int end)
        {
            Dictionary<string, string> options = Options(i + 2, end);
            string password;
            if (!Is(i + 1, "WITH") || !options.TryGetValue("PASSWORD", out password))
                throw Syntax(i + 1);
            _session.Catalog.CreateLogin(_tokens[i].Text, password, OnOff(options, "CHECK_POLICY"), OnOff(options, "CHECK_EXPIRATION"));
        }

        private void AlterLogin(int i, int end)
        {
            string login = _tokens[i].Text;
            if (Is(i + 1, "ENABLE") || Is(i + 1, "DISABLE"))
            {
                _session.Catalog.AlterLogin(login, "enabled", Is(i + 1, "ENABLE"));
                return;
            }
            if (!Is(i + 1, "WITH"))
                throw Syntax(i + 1);
            foreach (KeyValuePair<string, string> option in Options(i + 2, end))
            {
                if (option.Key == "PASSWORD")
                    _session.Catalog.AlterLogin(login, "password", option.Value);
                else if (option.Key == "CHECK_POLICY" || option.Key == "CHECK_EXPIRATION")
                    _session.Catalog.AlterLogin(login, option.Key.ToLowerInvariant(), option.Value.ToUpperInvariant() == "ON");
                else
                    throw Syntax(i + 2);
            }
        }

        /// <summary>
        /// KEY = value pairs separated by commas.
        /// </summary>
        private Dictionary<string, string> Options(int i, int end)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int j = i; j < end; j += 4)
            {
                if (!IsSymbol(j + 1, '=') || j + 2 >= end)
                    throw Syntax(j);
                options[Upper(j)] = _tokens[j + 2].Text;
            }
            return options;
        }

        /// <summary>
        /// An option that is not given counts as ON. So CREATE LOGIN without CHECK_EXPIRATION turns
        /// it on here, where SQL Server leaves it OFF; CHECK_POLICY defaults to ON in both.
        /// </summary>
        private static bool OnOff(Dictionary<string, string> options, string key)
        {
            string value;
            return !options.TryGetValue(key, out value) || value.ToUpperInvariant() == "ON";
        }

        private void Execute(int i, int end)
        {
            string procedure = _tokens[i].Text;
            // In a qualified name such as master.dbo.sp_addrolemember, only the last part is kept,
            // so the database and schema parts are never checked.
            for (i++; i < end && IsSymbol(i, '.'); i += 2)
                procedure = _tokens[i + 1].Text;
            List<object> positional = new List<object>();
            Dictionary<string, object> named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (i < end)
            {
                if (_tokens[i].Kind == Kind.Variable && IsSymbol(i + 1, '='))
                {
                    string name = _tokens[i].Text;
                    i += 2;
                    named[name] = Expression(ref i);
                }
                else
                    positional.Add(Expression(ref i));
                if (IsSymbol(i, ','))
                    i++;
            }
            Func<string, int, string> argument = (name, index) =>
            {
                object value;
                if (!named.TryGetValue(name, out value) && index < positional.Count)
                    value = positional[index];
                return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
            };
            Catalog catalog = _session.Catalog;
            // Only these five system procedures run here. Every other procedure, including ones
            // SQL Server has, fails with error 2812.
            switch (procedure.ToLowerInvariant())
            {
                case "sp_dbcmptlevel":
                    catalog.SetCompatibilityLevel(argument("@dbname", 0), int.Parse(argument("@new_cmptlevel", 1)));
                    break;
                case "sp_grantdbaccess":
                    catalog.GrantAccess(_session.DatabaseId, argument("@loginame", 0), argument("@name_in_db", 1) ?? argument("@loginame", 0));
                    break;
                case "sp_revokedbaccess":
                    catalog.RevokeAccess(_session.DatabaseId, argument("@name_in_db", 0));
                    break;
                case "sp_addrolemember":
                    catalog.AddRoleMember(_session.DatabaseId, argument("@rolename", 0), argument("@membername", 1));
                    break;
                case "sp_droprolemember":
                    catalog.DropRoleMember(_session.DatabaseId, argument("@rolename", 0), argument("@membername", 1));
                    break;
                default:
                    throw new SqlError(2812, "Could not find stored procedure '{0}'.", procedure);
            }
        }

        /// <summary>
        /// A SELECT of values and built-in functions only, with no FROM, is answered here.
        /// </summary>
        private bool Select(int i, int end)
        {
            Result result = new Result { Columns = new List<string>(), Count = 1 };
            List<object> row = new List<object>();
            try
            {
                while (true)
                {
                    row.Add(Expression(ref i));
                    string name = string.Empty;
                    if (Is(i, "AS"))
                    {
                        name = _tokens[i + 1].Text;
                        i += 2;
                    }
                    result.Columns.Add(name);
                    if (!IsSymbol(i, ','))
                        break;
                    i++;
                }
            }
            catch (PassThrough)
            {
                return false;
            }
            if (i != end)
                return false;
            result.Rows.Add(row.ToArray());
            Results.Add(result);
            return true;
        }

        private void Sql(int i, int end)
        {
            string sql = _text.Substring(_tokens[i].Start, _tokens[end - 1].End - _tokens[i].Start);
            using (SqliteCommand command = new SqliteCommand(sql, _session.Connection))
            {
                foreach (KeyValuePair<string, object> parameter in _parameters)
                    if (Regex.IsMatch(sql, Regex.Escape(parameter.Key) + @"(?![\w@$#])", RegexOptions.IgnoreCase))
                        command.Parameters.Add(new SqliteParameter(parameter.Key, parameter.Value ?? DBNull.Value));
                try
                {
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        Result result = new Result();
                        if (reader.FieldCount > 0)
                        {
                            result.Columns = new List<string>();
                            for (int c = 0; c < reader.FieldCount; c++)
                                result.Columns.Add(reader.GetName(c));
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                result.Rows.Add(row);
                            }
                            result.Count = result.Rows.Count;
                        }
                        else
                            result.Count = reader.RecordsAffected;
                        Results.Add(result);
                    }
                }
                catch (SqliteException ex)
                {
                    // SQLite's message, with its line breaks turned into spaces, is raised under
                    // number 50000 rather than the number SQL Server would give for the same
                    // failure.
                    throw new SqlError(50000, "{0}", ex.Message.Replace(Environment.NewLine, " "));
                }
            }
        }

        #endregion //statements

        #region expressions

        /// <summary>
        /// Conditions know only NOT, parentheses, IS [NOT] NULL and a single = between two values.
        /// Forms such as AND, OR or &lt;&gt; are not handled as SQL Server would handle them.
        /// </summary>
        private bool Condition(ref int i)
        {
            if (Is(i, "NOT"))
            {
                i++;
                return !Condition(ref i);
            }
            if (IsSymbol(i, '('))
            {
                i++;
                bool inner = Condition(ref i);
                if (!IsSymbol(i, ')'))
                    throw Syntax(i);
                i++;
                return inner;
            }
            object left = Expression(ref i);
            if (Is(i, "IS"))
            {
                bool not = Is(i + 1, "NOT");
                i += not ? 2 : 1;
                if (!Is(i, "NULL"))
                    throw Syntax(i);
                i++;
                return (left == null) != not;
            }
            if (IsSymbol(i, '='))
            {
                i++;
                object right = Expression(ref i);
                // Both sides are compared as invariant text ignoring case, whatever the collation,
                // and a NULL on either side makes the test false.
                return left != null && right != null &&
                    string.Equals(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }
            throw Syntax(i);
        }

        private object Expression(ref int i)
        {
            if (i >= _tokens.Count)
                throw new PassThrough();
            Token token = _tokens[i];
            switch (token.Kind)
            {
                case Kind.String:
                    i++;
                    return token.Text;
                case Kind.Number:
                    i++;
                    long number;
                    if (!long.TryParse(token.Text, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                        return double.Parse(token.Text, CultureInfo.InvariantCulture);
                    // Whole literals up to int.MaxValue become int and larger ones long. A literal
                    // with a point, such as 1.5, becomes double here, where SQL Server types it
                    // decimal.
                    return number <= int.MaxValue ? (object)(int)number : number;
                case Kind.Variable:
                    object value;
                    i++;
                    // A variable with no supplied parameter reads as NULL here, where SQL Server
                    // stops with error 137 for an undeclared variable.
                    return _parameters.TryGetValue(token.Text, out value) ? value : null;
                case Kind.Word:
                    if (Is(i, "NULL"))
                    {
                        i++;
                        return null;
                    }
                    if (IsSymbol(i + 1, '('))
                        return Function(ref i);
                    break;
            }
            throw new PassThrough();
        }

        private object Function(ref int i)
        {
            string name = Upper(i);
            List<object> arguments = new List<object>();
            for (i += 2; !IsSymbol(i, ')'); )
            {
                arguments.Add(Expression(ref i));
                if (IsSymbol(i, ','))
                    i++;
            }
            i++;
            string argument = arguments.Count > 0 ? Convert.ToString(arguments[0], CultureInfo.InvariantCulture) : null;
            switch (name)
            {
                case "DB_ID":
                    return _session.Catalog.DatabaseId(argument ?? _session.Database);
                case "SUSER_ID":
                    return _session.Catalog.LoginId(argument);
                case "OBJECT_ID":
                    return _session.ObjectId(argument);
                // FULLTEXTSERVICEPROPERTY gives 0 for any property. SERVERPROPERTY answers only
                // ProductVersion and gives NULL for every other property SQL Server would report.
                case "FULLTEXTSERVICEPROPERTY":
                    return 0;
                case "SERVERPROPERTY":
                    return string.Equals(argument, "ProductVersion", StringComparison.OrdinalIgnoreCase) ? Session.ProductVersion : null;
                default:
                    throw new PassThrough();
            }
        }

        #endregion //expressions

        #region tokens

        private bool Is(int i, string word)
        {
            return i < _tokens.Count && _tokens[i].Kind == Kind.Word && string.Equals(_tokens[i].Text, word, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsSymbol(int i, char symbol)
        {
            return i < _tokens.Count && _tokens[i].Kind == Kind.Symbol && _tokens[i].Text[0] == symbol;
        }

        private string Upper(int i)
        {
            return i < _tokens.Count && _tokens[i].Kind == Kind.Word ? _tokens[i].Text.ToUpperInvariant() : string.Empty;
        }

        private string Words(int i, int end)
        {
            List<string> words = new List<string>();
            for (; i < end; i++)
                words.Add(_tokens[i].Text);
            return string.Join(" ", words);
        }

        private SqlError Syntax(int i)
        {
            return new SqlError(102, "Incorrect syntax near '{0}'.", i < _tokens.Count ? _tokens[i].Text : string.Empty);
        }

        private static List<Token> Tokenize(string text)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                char next = i + 1 < text.Length ? text[i + 1] : '\0';
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }
                if (c == '-' && next == '-')
                {
                    int line = text.IndexOf('\n', i);
                    i = line < 0 ? text.Length : line + 1;
                    continue;
                }
                if (c == '/' && next == '*')
                {
                    int close = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = close < 0 ? text.Length : close + 2;
                    continue;
                }
                Token token = new Token { Start = i };
                if (c == '[' || c == '"')
                {
                    token.Kind = Kind.Name;
                    token.Text = Quoted(text, ref i, c == '[' ? ']' : '"');
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && next == '\''))
                {
                    token.Kind = Kind.String;
                    if (c != '\'')
                        i++;
                    token.Text = Quoted(text, ref i, '\'');
                }
                else if (char.IsDigit(c))
                {
                    token.Kind = Kind.Number;
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                        i++;
                    token.Text = text.Substring(token.Start, i - token.Start);
                }
                else if (c == '@' || c == '_' || c == '#' || char.IsLetter(c))
                {
                    token.Kind = c == '@' ? Kind.Variable : Kind.Word;
                    for (i++; i < text.Length && (char.IsLetterOrDigit(text[i]) || "_@$#".IndexOf(text[i]) >= 0); )
                        i++;
                    token.Text = text.Substring(token.Start, i - token.Start);
                }
                else
                {
                    token.Kind = Kind.Symbol;
                    token.Text = c.ToString();
                    i++;
                }
                token.End = i;
                tokens.Add(token);
            }
            return tokens;
        }

        /// <summary>
        /// Reads from an opening quote to its closing one; a doubled closing quote stands for one.
        /// </summary>
        private static string Quoted(string text, ref int i, char close)
        {
            System.Text.StringBuilder value = new System.Text.StringBuilder();
            for (i++; i < text.Length; i++)
            {
                if (text[i] == close)
                {
                    if (i + 1 < text.Length && text[i + 1] == close)
                        i++;
                    else
                        break;
                }
                value.Append(text[i]);
            }
            i++;
            return value.ToString();
        }

        #endregion //tokens
    }
}
