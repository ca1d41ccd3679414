// Part of the SQL Server stand-in: one client connection spoken in TDS 7.4, PRELOGIN with TLS
// carried inside PRELOGIN packets, LOGIN7 against the one login it holds, SQL batches and RPC
// sp_executesql, answered from the SqlSession that runs each statement on SQLite.
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// What the stand-in holds of a server's configuration.
    /// </summary>
    public static class StandInSettings
    {
        /// <summary>
        /// Every connection is checked against this one login and password, where SQL Server checks
        /// them against the logins it has been given.
        /// </summary>
        public const string Login = "sa";
        public const string Password = "StandIn#2026";
        public const string Collation = "SQL_Latin1_General_CP1_CI_AS";
        public const string ServerName = "SQLSTANDIN";
        public const int PacketSize = 4096;

        public static readonly Lazy<X509Certificate2> Certificate = new Lazy<X509Certificate2>(() =>
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        });
    }

    public class TdsConnection
    {
        const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        static readonly byte[] CollationBytes = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpClient _client;
        readonly DatabaseFolder _databases;
        Stream _stream;
        SqlSession _session;
        string _loginDatabase;

        public TdsConnection(TcpClient client, DatabaseFolder databases)
        {
            _client = client;
            _databases = databases;
        }

        public void Run()
        {
            try
            {
                var network = _client.GetStream();
                _stream = network;
                // The client's PRELOGIN options are read and discarded, and the reply below is
                // always the same, where SQL Server bases its answer on what the client asks for,
                // such as its encryption setting.
                var (type, _, payload) = ReadMessage();
                if (type != PreLogin)
                    return;
                WriteMessage(PreLoginResponse());

                var wrapper = new PreLoginTlsStream(network);
                var tls = new SslStream(wrapper);
                tls.AuthenticateAsServer(StandInSettings.Certificate.Value, false, SslProtocols.Tls12, false);
                wrapper.Wrapping = false;
                _stream = tls;

                (type, _, payload) = ReadMessage();
                if (type != Login7 || !LogIn(payload))
                    return;

                while (true)
                {
                    var (messageType, status, message) = ReadMessage();
                    // On a reset-connection request, this stub only switches the session back to
                    // the login's database, where SQL Server resets the whole session state.
                    if ((status & 0x08) != 0)
                        _session.Use(_loginDatabase);
                    switch (messageType)
                    {
                        case SqlBatch:
                            WriteMessage(Answer(_session.Execute(Encoding.Unicode.GetString(message, AllHeadersLength(message), message.Length - AllHeadersLength(message)), new Dictionary<string, object>()), false));
                            break;
                        case Rpc:
                            WriteMessage(AnswerRpc(message));
                            break;
                        case Attention:
                            WriteMessage(Done(0x20, 0, 0, 0xFD));
                            break;
                    }
                }
            }
            catch (Exception exp) when (exp is IOException || exp is EndOfStreamException || exp is AuthenticationException || exp is ObjectDisposedException)
            {
            }
            finally
            {
                _session?.Dispose();
                _client.Dispose();
            }
        }

        #region Login

        static byte[] PreLoginResponse()
        {
            // VERSION, ENCRYPTION (on), INSTOPT, THREADID (empty), MARS (off), then their data.
            var options = new (byte Token, byte[] Data)[]
            {
                (0x00, new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 }),
                (0x01, new byte[] { 0x01 }),
                (0x02, new byte[] { 0x00 }),
                (0x03, new byte[0]),
                (0x04, new byte[] { 0x00 }),
            };
            var body = new MemoryStream();
            var offset = options.Length * 5 + 1;
            foreach (var (token, data) in options)
            {
                body.WriteByte(token);
                body.WriteByte((byte)(offset >> 8));
                body.WriteByte((byte)offset);
                body.WriteByte((byte)(data.Length >> 8));
                body.WriteByte((byte)data.Length);
                offset += data.Length;
            }
            body.WriteByte(0xFF);
            foreach (var (_, data) in options)
                body.Write(data);
            return body.ToArray();
        }

        bool LogIn(byte[] login)
        {
            string Field(int at) => Encoding.Unicode.GetString(login, BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at)),
                BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(at + 2)) * 2);

            var user = Field(40);
            var obfuscated = login.AsSpan(BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(44)), BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(46)) * 2).ToArray();
            for (var i = 0; i < obfuscated.Length; i++)
            {
                var b = (byte)(obfuscated[i] ^ 0xA5);
                obfuscated[i] = (byte)((b << 4) | (b >> 4));
            }
            var password = Encoding.Unicode.GetString(obfuscated);
            var database = Field(68);
            if (database.Length == 0)
                database = "master";
            var hasFeatureExtension = (login[27] & 0x10) != 0;

            var tokens = new TokenWriter();
            if (user != StandInSettings.Login || password != StandInSettings.Password)
            {
                tokens.Error(18456, 1, 14, $"Login failed for user '{user}'.");
                tokens.Raw(Done(0x02, 0, 0, 0xFD));
                WriteMessage(tokens.ToArray());
                return false;
            }
            var found = _databases.Find(database);
            if (found == null)
            {
                tokens.Error(4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                tokens.Raw(Done(0x02, 0, 0, 0xFD));
                WriteMessage(tokens.ToArray());
                return false;
            }

            _loginDatabase = found;
            _session = new SqlSession(_databases, found);
            tokens.EnvChange(1, found, "master");
            tokens.EnvChangeBytes(7, CollationBytes);
            // The packet size stays at this fixed value whatever size the client asks for in
            // LOGIN7, where SQL Server grants the requested size within its limits.
            tokens.EnvChange(4, StandInSettings.PacketSize.ToString(), StandInSettings.PacketSize.ToString());
            var ack = new TokenWriter();
            ack.Byte(1);
            ack.Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server");
            ack.Raw(new byte[] { 16, 0, 0x0F, 0xA0 });
            tokens.Byte(0xAD);
            tokens.UShort((ushort)ack.Length);
            tokens.Raw(ack.ToArray());
            // The feature-extension acknowledgement carries only its terminator, so none of the
            // client's requested features is acknowledged, where SQL Server acknowledges the
            // features it supports.
            if (hasFeatureExtension)
            {
                tokens.Byte(0xAE);
                tokens.Byte(0xFF);
            }
            tokens.Raw(Done(0, 0, 0, 0xFD));
            WriteMessage(tokens.ToArray());
            return true;
        }

        #endregion

        #region Requests

        static int AllHeadersLength(byte[] message) => (int)BinaryPrimitives.ReadUInt32LittleEndian(message);

        /// <summary>
        /// An RPC request: sp_executesql with its statement, its declarations and its parameters.
        /// </summary>
        byte[] AnswerRpc(byte[] message)
        {
            var reader = new TdsReader(message, AllHeadersLength(message));
            var nameLength = reader.UShort();
            // Only sp_executesql is run, whether it is named or given by procedure ID, where SQL
            // Server runs any stored procedure and the other special procedure IDs such as
            // sp_prepare.
            var procedure = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "?") : reader.Chars(nameLength);
            reader.UShort();
            var values = new List<(string Name, object Value)>();
            while (!reader.AtEnd)
            {
                var name = reader.Chars(reader.Byte());
                reader.Byte();
                values.Add((name, reader.TypedValue()));
            }
            if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0)
                return Answer(new SqlOutcome { Error = $"Could not find stored procedure '{procedure}'.", ErrorNumber = 2812 }, true);
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The declarations string in the second parameter is never read, and each value keeps
            // the type it was sent with, where SQL Server parses the declarations for the
            // parameters' types.
            foreach (var (name, value) in values.Skip(2))
                parameters[name.StartsWith("@") ? name : "@" + name] = value;
            return Answer(_session.Execute((string)values[0].Value, parameters), true);
        }

        /// <summary>
        /// The token stream of a batch's or an RPC's outcome: each result set, the database
        /// change, the error, and the closing DONE tokens.
        /// </summary>
        static byte[] Answer(SqlOutcome outcome, bool rpc)
        {
            var tokens = new TokenWriter();
            if (outcome.NewDatabase != null)
                tokens.EnvChange(1, outcome.NewDatabase, outcome.OldDatabase);
            var done = rpc ? (byte)0xFF : (byte)0xFD;
            foreach (var result in outcome.Results)
            {
                tokens.ResultSet(result, CollationBytes);
                tokens.Raw(Done(0x01 | 0x10, 0xC1, result.Rows.Count, done));
            }
            if (outcome.Error != null)
                tokens.Error(outcome.ErrorNumber, 1, 16, outcome.Error);
            var status = (ushort)((outcome.Error != null ? 0x02 : 0) | (outcome.RecordsAffected >= 0 ? 0x10 : 0));
            if (rpc)
            {
                tokens.Raw(Done(status, 0, Math.Max(outcome.RecordsAffected, 0), 0xFF));
                tokens.Byte(0x79);
                tokens.Int(0);
                tokens.Raw(Done((ushort)(outcome.Error != null ? 0x02 : 0), 0, 0, 0xFE));
            }
            else
                tokens.Raw(Done(status, 0, Math.Max(outcome.RecordsAffected, 0), 0xFD));
            return tokens.ToArray();
        }

        static byte[] Done(ushort status, ushort command, long rows, byte token)
        {
            var done = new byte[13];
            done[0] = token;
            BinaryPrimitives.WriteUInt16LittleEndian(done.AsSpan(1), status);
            BinaryPrimitives.WriteUInt16LittleEndian(done.AsSpan(3), command);
            BinaryPrimitives.WriteInt64LittleEndian(done.AsSpan(5), rows);
            return done;
        }

        #endregion

        #region Packets

        (byte Type, byte Status, byte[] Payload) ReadMessage()
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            byte type, status, firstStatus = 0;
            var first = true;
            do
            {
                _stream.ReadExactly(header);
                type = header[0];
                status = header[1];
                if (first)
                    firstStatus = status;
                first = false;
                var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                _stream.ReadExactly(body);
                payload.Write(body);
            }
            while ((status & 0x01) == 0);
            return (type, firstStatus, payload.ToArray());
        }

        void WriteMessage(byte[] payload)
        {
            var chunk = StandInSettings.PacketSize - 8;
            byte packetId = 1;
            for (var offset = 0; offset == 0 || offset < payload.Length; offset += chunk)
            {
                var length = Math.Min(chunk, payload.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(offset + length >= payload.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                // Every packet carries the same fixed SPID, where SQL Server puts the session's
                // own process ID in each packet header.
                packet[5] = 0x33;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, length);
                _stream.Write(packet);
            }
            _stream.Flush();
        }

        #endregion
    }

    /// <summary>
    /// Carries the TLS handshake inside TDS PRELOGIN packets, and the plain TLS records once
    /// Wrapping is turned off.
    /// </summary>
    class PreLoginTlsStream : Stream
    {
        readonly Stream _inner;
        byte[] _pending = new byte[0];
        int _pendingAt;

        public PreLoginTlsStream(Stream inner)
        {
            _inner = inner;
        }

        public bool Wrapping { get; set; } = true;

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!Wrapping)
                return _inner.Read(buffer, offset, count);
            if (_pendingAt == _pending.Length)
            {
                var header = new byte[8];
                _inner.ReadExactly(header);
                _pending = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                _inner.ReadExactly(_pending);
                _pendingAt = 0;
            }
            var n = Math.Min(count, _pending.Length - _pendingAt);
            Array.Copy(_pending, _pendingAt, buffer, offset, n);
            _pendingAt += n;
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!Wrapping)
            {
                _inner.Write(buffer, offset, count);
                return;
            }
            var chunk = StandInSettings.PacketSize - 8;
            for (var at = 0; at < count; at += chunk)
            {
                var length = Math.Min(chunk, count - at);
                var packet = new byte[length + 8];
                packet[0] = 0x12;
                packet[1] = 0x01;
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                Array.Copy(buffer, offset + at, packet, 8, length);
                _inner.Write(packet);
            }
        }

        public override void Flush() => _inner.Flush();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
