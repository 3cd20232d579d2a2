// Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1 (MS-TDS), enough for SqlClient to
// log in, run batches and sp_executesql calls, and read their results. No TLS: PRELOGIN answers
// that encryption is not supported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        private readonly TcpListener _listener;

        internal readonly Catalog Catalog;

        /// <summary>
        /// Batches run one at a time, so the SQLite files see one writer.
        /// </summary>
        internal readonly object Lock = new object();

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Port 0 takes a free port; Port tells which after Start.
        /// </summary>
        public TdsServer(int port, string dataFolder, string saPassword)
        {
            Catalog = new Catalog(dataFolder, saPassword);
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (Lock)
                Catalog.Dispose();
        }
    }

    sealed class Session
    {
        public const string ProductVersion = "10.50.1600.1";

        private const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private const ushort SpExecuteSql = 10;

        // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409 with its comparison flags, sort id 52 (code page 1252).
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TdsServer _server;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private int _packetSize = 4096;
        private long _loginId;
        private string _login;
        private string _loginDatabase;
        private string _databaseChangedFrom;

        public string Database { get; private set; }
        public SqliteConnection Connection { get; private set; }
        public Catalog Catalog { get { return _server.Catalog; } }
        public long DatabaseId { get { return Catalog.RequireDatabase(Database); } }

        public Session(TdsServer server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] message;
                while ((message = ReadMessage(out type, out status)) != null)
                {
                    // One lock on the server serializes every request of every session, whereas
                    // SQL Server runs sessions concurrently; a long batch here makes all other
                    // connections wait.
                    lock (_server.Lock)
                    {
                        if (!Handle(type, status, message))
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // A broken or stopped connection ends this session only.
            }
            finally
            {
                if (Connection != null)
                    Connection.Dispose();
                _client.Close();
            }
        }

        private bool Handle(byte type, byte status, byte[] message)
        {
            switch (type)
            {
                case PreLogin:
                    SendPreLogin();
                    return true;
                case Login7:
                    return Login(message);
                case Attention:
                    Tokens tokens = new Tokens();
                    tokens.Done(0xFD, DoneAttention, 0);
                    Send(tokens);
                    return true;
                case SqlBatch:
                case Rpc:
                    // RESETCONNECTION (and its transaction-keeping form) puts the pooled connection
                    // back on its login database.
                    if ((status & 0x18) != 0)
                        Open(_loginDatabase);
                    Request(type == Rpc, message);
                    return true;
                // Any other message type, such as a bulk load or a transaction manager request,
                // ends the session, where SQL Server handles those messages.
                default:
                    return false;
            }
        }

        #region login

        private void SendPreLogin()
        {
            // VERSION, ENCRYPTION (0x02: not supported), INSTOPT, THREADID, MARS (off), terminator.
            byte[][] options =
            {
                new byte[] { 10, 50, 0x06, 0x40, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 },
                BitConverter.GetBytes(Thread.CurrentThread.ManagedThreadId), new byte[] { 0 }
            };
            MemoryStream payload = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                payload.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length }, 0, 5);
                offset += options[i].Length;
            }
            payload.WriteByte(0xFF);
            foreach (byte[] option in options)
                payload.Write(option, 0, option.Length);
            SendMessage(payload.ToArray());
        }

        private bool Login(byte[] message)
        {
            int requested = BitConverter.ToInt32(message, 8);
            string user = LoginText(message, 40);
            string database = LoginText(message, 68);
            int passwordOffset = BitConverter.ToUInt16(message, 44);
            byte[] password = new byte[BitConverter.ToUInt16(message, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = message[passwordOffset + i] ^ 0xA5;
                password[i] = (byte)((b >> 4) | ((b & 0x0F) << 4));
            }
            Tokens tokens = new Tokens();
            try
            {
                // Only SQL logins are supported: a client using integrated security sends no user
                // name or password, so it gets error 18456 here, where SQL Server would run
                // Windows authentication.
                _loginId = Catalog.Authenticate(user, Encoding.Unicode.GetString(password));
                _login = user;
                database = string.IsNullOrEmpty(database) ? Catalog.Master : database;
                object databaseId = Catalog.DatabaseId(database);
                if (databaseId == null || !CanAccess(Convert.ToInt64(databaseId)))
                    throw new SqlError(4060, "Cannot open database \"{0}\" requested by the login. The login failed.", database);
                Open(database);
                _loginDatabase = Database;
            }
            catch (SqlError error)
            {
                tokens.Error(error);
                tokens.Done(0xFD, DoneError, 0);
                Send(tokens);
                return false;
            }
            tokens.EnvChange(1, Database, Catalog.Master);
            tokens.EnvChange(7, Collation, new byte[0]);
            tokens.LoginAck();
            int packetSize = requested >= 512 && requested <= 32767 ? requested : 4096;
            tokens.EnvChange(4, packetSize.ToString(), _packetSize.ToString());
            tokens.Done(0xFD, 0, 0);
            Send(tokens);
            _packetSize = packetSize;
            return true;
        }

        private static string LoginText(byte[] message, int position)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, position), BitConverter.ToUInt16(message, position + 2) * 2);
        }

        /// <summary>
        /// sa may use every database; another login only one where it has a user.
        /// </summary>
        private bool CanAccess(long databaseId)
        {
            // Only a login named sa passes without a user, and no guest user exists, so unlike SQL
            // Server, where master's guest lets every login in, another login needs a user even in
            // master.
            return string.Equals(_login, "sa", StringComparison.OrdinalIgnoreCase) || Catalog.HasUser(databaseId, _loginId);
        }

        #endregion //login

        #region requests

        public void Use(string database)
        {
            long id = Catalog.RequireDatabase(database);
            if (!CanAccess(id))
                throw new SqlError(916, "The server principal \"{0}\" is not able to access the database \"{1}\" under the current security context.", _login, database);
            if (_databaseChangedFrom == null)
                _databaseChangedFrom = Database;
            Open(database);
        }

        public object ObjectId(string name)
        {
            if (name == null)
                return null;
            string[] parts = name.Split('.');
            using (SqliteCommand command = new SqliteCommand("SELECT rowid FROM sqlite_master WHERE type = 'table' AND name = @name COLLATE NOCASE", Connection))
            {
                command.Parameters.Add(new SqliteParameter("@name", parts[parts.Length - 1].Trim('[', ']')));
                return command.ExecuteScalar();
            }
        }

        private void Open(string database)
        {
            if (Connection != null)
                Connection.Dispose();
            Database = Catalog.DatabaseName(database);
            Connection = Catalog.Open(Catalog.DatabaseFile(Database));
        }

        private void Request(bool rpc, byte[] message)
        {
            Tokens tokens = new Tokens();
            Batch batch = null;
            SqlError failure = null;
            _databaseChangedFrom = null;
            try
            {
                BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                reader.BaseStream.Position = reader.ReadInt32(); // ALL_HEADERS
                string text;
                Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (rpc)
                    text = ReadExecuteSql(reader, parameters);
                else
                    text = Encoding.Unicode.GetString(message, (int)reader.BaseStream.Position, message.Length - (int)reader.BaseStream.Position);
                batch = new Batch(this, text, parameters);
                batch.Run();
            }
            catch (SqlError error)
            {
                failure = error;
            }
            catch (Exception ex)
            {
                failure = new SqlError(50000, "{0}", ex.Message);
            }
            if (_databaseChangedFrom != null)
                tokens.EnvChange(1, Database, _databaseChangedFrom);
            foreach (Result result in batch == null ? new List<Result>() : batch.Results)
            {
                if (result.Columns != null)
                    tokens.ResultSet(result);
                tokens.Done(rpc ? (byte)0xFF : (byte)0xFD, (ushort)(DoneMore | (result.Count >= 0 ? DoneCount : 0)), result.Count);
            }
            if (failure != null)
                tokens.Error(failure);
            if (rpc)
                tokens.ReturnStatus(failure == null ? 0 : -6);
            tokens.Done(rpc ? (byte)0xFE : (byte)0xFD, failure == null ? (ushort)0 : DoneError, 0);
            Send(tokens);
        }

        /// <summary>
        /// Reads an sp_executesql call: @stmt, @params, then each parameter's value.
        /// </summary>
        private static string ReadExecuteSql(BinaryReader reader, Dictionary<string, object> parameters)
        {
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? null : new string(reader.ReadChars(nameLength));
            // Only sp_executesql is accepted, by name or by its procedure id; any other procedure
            // gets error 2812, whereas SQL Server runs whatever stored procedure the RPC names.
            if (nameLength == 0xFFFF ? reader.ReadUInt16() != SpExecuteSql : !string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new SqlError(2812, "Could not find stored procedure '{0}'.", procedure);
            reader.ReadUInt16(); // option flags
            string statement = null;
            for (int index = 0; reader.BaseStream.Position < reader.BaseStream.Length; index++)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                // The flags are ignored, so output parameters are never sent back, unlike SQL
                // Server, which returns their values in RETURNVALUE tokens.
                reader.ReadByte(); // status flags
                object value = TypedValue.Read(reader);
                if (index == 0)
                    statement = (string)value;
                else if (index > 1)
                    parameters[name] = value;
            }
            return statement;
        }

        #endregion //requests

        #region packets

        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = status = 0;
            bool first = true;
            while (true)
            {
                if (!ReadExactly(header))
                    return null;
                if (first)
                {
                    type = header[0];
                    status = header[1];
                    first = false;
                }
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(body))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = _stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        private void Send(Tokens tokens)
        {
            SendMessage(tokens.ToArray());
        }

        private void SendMessage(byte[] payload)
        {
            int chunk = _packetSize - 8;
            byte packetId = 1;
            int offset = 0;
            do
            {
                int length = Math.Min(chunk, payload.Length - offset);
                bool last = offset + length >= payload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = Reply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                // Bytes 4 and 5 stay zero, where SQL Server puts the session's SPID in every reply
                // packet header.
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < payload.Length);
        }

        #endregion //packets

        /// <summary>
        /// Builds the token stream of one reply.
        /// </summary>
        private sealed class Tokens
        {
            private readonly MemoryStream _buffer = new MemoryStream();
            private readonly BinaryWriter _writer;

            public Tokens()
            {
                _writer = new BinaryWriter(_buffer, Encoding.Unicode);
            }

            public byte[] ToArray()
            {
                return _buffer.ToArray();
            }

            public void Done(byte token, ushort status, long count)
            {
                _writer.Write(token);
                _writer.Write(status);
                _writer.Write((ushort)0);
                _writer.Write(count < 0 ? 0L : count);
            }

            public void Error(SqlError error)
            {
                string server = Environment.MachineName;
                _writer.Write((byte)0xAA);
                _writer.Write((ushort)(4 + 1 + 1 + 2 + error.Message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
                _writer.Write(error.Number);
                _writer.Write((byte)1); // state
                _writer.Write((byte)(error.Number == 18456 || error.Number == 4060 ? 14 : 16));
                UsVarChar(error.Message);
                BVarChar(server);
                BVarChar(string.Empty);
                // The line is always 1 here, whereas SQL Server reports the line of the batch that
                // raised the error.
                _writer.Write(1); // line
            }

            public void EnvChange(byte type, string newValue, string oldValue)
            {
                _writer.Write((byte)0xE3);
                _writer.Write((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
                _writer.Write(type);
                BVarChar(newValue);
                BVarChar(oldValue);
            }

            public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
            {
                _writer.Write((byte)0xE3);
                _writer.Write((ushort)(3 + newValue.Length + oldValue.Length));
                _writer.Write(type);
                _writer.Write((byte)newValue.Length);
                _writer.Write(newValue);
                _writer.Write((byte)oldValue.Length);
                _writer.Write(oldValue);
            }

            public void LoginAck()
            {
                const string name = "Microsoft SQL Server";
                _writer.Write((byte)0xAD);
                _writer.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
                _writer.Write((byte)1); // SQL_TSQL
                // TDS 7.4 is acknowledged whatever version the client's LOGIN7 asked for, whereas
                // SQL Server answers with the version it negotiates with the client.
                _writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4, high byte first
                BVarChar(name);
                _writer.Write(new byte[] { 10, 50, 0x06, 0x40 });
            }

            public void ReturnStatus(int value)
            {
                _writer.Write((byte)0x79);
                _writer.Write(value);
            }

            public void ResultSet(Result result)
            {
                char[] kinds = new char[result.Columns.Count];
                _writer.Write((byte)0x81);
                _writer.Write((ushort)kinds.Length);
                for (int c = 0; c < kinds.Length; c++)
                {
                    kinds[c] = TypedValue.ColumnKind(result.Rows, c);
                    _writer.Write(0); // user type
                    // Every column is reported as nullable and user type 0, whatever the data,
                    // unlike SQL Server, which reports each column's real nullability.
                    _writer.Write((ushort)0x0001); // nullable
                    TypedValue.WriteType(_writer, kinds[c], Collation);
                    BVarChar(result.Columns[c]);
                }
                foreach (object[] row in result.Rows)
                {
                    _writer.Write((byte)0xD1);
                    for (int c = 0; c < kinds.Length; c++)
                        TypedValue.Write(_writer, kinds[c], row[c]);
                }
            }

            private void BVarChar(string value)
            {
                _writer.Write((byte)value.Length);
                _writer.Write(Encoding.Unicode.GetBytes(value));
            }

            private void UsVarChar(string value)
            {
                _writer.Write((ushort)value.Length);
                _writer.Write(Encoding.Unicode.GetBytes(value));
            }
        }
    }
}
