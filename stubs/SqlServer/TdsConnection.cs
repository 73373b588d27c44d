// SQL Server stand-in (see Program.cs): one client connection. It answers PRELOGIN (no encryption, MARS on) and
// LOGIN7 (SQL login: user and database are read, no user list is kept), then reads the socket: SMP
// packets (SYN, DATA, ACK, FIN) for the MARS sessions, or plain TDS packets when the client runs without MARS.
// Its sessions share one SqlSession, which they call one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace SqlServerStandIn
{
    public class TdsConnection
    {
        public const string ServerName = "localhost";
        public const byte SmpSyn = 0x01, SmpAck = 0x02, SmpFin = 0x04, SmpData = 0x08;

        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly string folder;
        private readonly object sendLock = new object();
        private readonly Dictionary<ushort, TdsSession> sessions = new Dictionary<ushort, TdsSession>();

        public readonly object EngineLock = new object();
        public SqlSession Engine;
        public int PacketSize = 4096;
        public string LoginDatabase;
        /// <summary>The descriptor of the current transaction, sent in ENVCHANGE begin/commit/rollback.</summary>
        public long TransactionDescriptor;
        public bool Closed;

        public TdsConnection(TcpClient client, string folder)
        {
            this.client = client;
            this.folder = folder;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                // The client's PRELOGIN options are read and ignored, so every client is told that
                // encryption is not supported and MARS is on; SQL Server instead builds its answer
                // from the options the client sends.
                ReadPacket(); // PRELOGIN: the answer is the same for every client
                WriteMessage(PreLoginAnswer());
                var login = ReadPacket();
                if (login[0] != TdsMessage.Login7)
                {
                    return;
                }
                var loginAnswer = Login(login);
                WriteMessage(loginAnswer);
                if (Engine == null)
                {
                    return;
                }
                TdsSession single = null;
                while (true)
                {
                    var first = stream.ReadByte();
                    if (first < 0)
                    {
                        break;
                    }
                    if (first == 0x53)
                    {
                        ReadSmp();
                    }
                    else
                    {
                        single ??= new TdsSession(this, 0, false);
                        single.Receive(ReadPacket((byte)first));
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException)
            {
                // the client went away
            }
            finally
            {
                Close();
            }
        }

        private void Close()
        {
            Closed = true;
            lock (sessions)
            {
                foreach (var session in sessions.Values)
                {
                    session.Finish();
                }
            }
            client.Close();
            lock (EngineLock)
            {
                Engine?.Dispose();
                Engine = null;
            }
        }

        private void ReadExactly(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = stream.Read(buffer, offset, count);
                if (read <= 0)
                {
                    throw new IOException("connection closed");
                }
                offset += read;
                count -= read;
            }
        }

        /// <summary>One TDS packet, header included; <paramref name="first"/> is its first byte when already read.</summary>
        private byte[] ReadPacket(int first = -1)
        {
            var header = new byte[8];
            var start = 0;
            if (first >= 0)
            {
                header[0] = (byte)first;
                start = 1;
            }
            ReadExactly(header, start, 8 - start);
            var packet = new byte[(header[2] << 8) | header[3]];
            Array.Copy(header, packet, 8);
            ReadExactly(packet, 8, packet.Length - 8);
            return packet;
        }

        /// <summary>One SMP packet (its first byte, 0x53, already read): the session layer of MARS.</summary>
        private void ReadSmp()
        {
            var header = new byte[16];
            header[0] = 0x53;
            ReadExactly(header, 1, 15);
            var flags = header[1];
            var id = BitConverter.ToUInt16(header, 2);
            var length = BitConverter.ToInt32(header, 4);
            var window = BitConverter.ToUInt32(header, 12);
            var data = new byte[length - 16];
            ReadExactly(data, 0, data.Length);
            TdsSession session;
            lock (sessions)
            {
                if (flags == SmpSyn)
                {
                    sessions[id] = new TdsSession(this, id, true);
                }
                if (!sessions.TryGetValue(id, out session))
                {
                    return;
                }
                if (flags == SmpFin)
                {
                    sessions.Remove(id);
                    session.Finish();
                    return;
                }
            }
            session.UpdateWindow(window);
            if (flags == SmpData)
            {
                session.Receive(data);
                if ((data[1] & TdsMessage.StatusEndOfMessage) == 0)
                {
                    // let the client send the rest of a message of several packets
                    WriteSmp(SmpAck, id, 0, session.ReceiveWindow, null);
                }
            }
        }

        public void Write(byte[] packet)
        {
            lock (sendLock)
            {
                stream.Write(packet, 0, packet.Length);
            }
        }

        public void WriteSmp(byte flags, ushort id, uint sequence, uint window, byte[] packet)
        {
            var smp = new byte[16 + (packet?.Length ?? 0)];
            smp[0] = 0x53;
            smp[1] = flags;
            BitConverter.GetBytes(id).CopyTo(smp, 2);
            BitConverter.GetBytes(smp.Length).CopyTo(smp, 4);
            BitConverter.GetBytes(sequence).CopyTo(smp, 8);
            BitConverter.GetBytes(window).CopyTo(smp, 12);
            packet?.CopyTo(smp, 16);
            Write(smp);
        }

        /// <summary>A reply before MARS starts (PRELOGIN, LOGIN7), as one packet.</summary>
        private void WriteMessage(byte[] reply)
        {
            var packet = new byte[8 + reply.Length];
            packet[0] = 0x04;
            packet[1] = TdsMessage.StatusEndOfMessage;
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            packet[6] = 1;
            reply.CopyTo(packet, 8);
            Write(packet);
        }

        private static byte[] PreLoginAnswer()
        {
            // options VERSION, ENCRYPTION, INSTOPT, MARS: token, offset, length (big-endian); then their data
            var options = new (byte Token, byte[] Data)[]
            {
                (0, new byte[] { 14, 0, 0x0C, 0x1C, 0, 0 }),
                (1, new byte[] { 2 }), // ENCRYPT_NOT_SUP
                (2, new byte[] { 0 }),
                (4, new byte[] { 1 }), // MARS on
            };
            var answer = new MemoryStream();
            var offset = options.Length * 5 + 1;
            foreach (var option in options)
            {
                answer.Write(new[] { option.Token, (byte)(offset >> 8), (byte)offset, (byte)0, (byte)option.Data.Length }, 0, 5);
                offset += option.Data.Length;
            }
            answer.WriteByte(0xFF);
            foreach (var option in options)
            {
                answer.Write(option.Data, 0, option.Data.Length);
            }
            return answer.ToArray();
        }

        /// <summary>LOGIN7: user and database; the database is opened (made when missing).</summary>
        private byte[] Login(byte[] packet)
        {
            var reader = new TdsReader(packet[8..]);
            string Field(int position)
            {
                reader.Position = position;
                var offset = reader.ReadUInt16();
                var length = reader.ReadUInt16();
                reader.Position = offset;
                return reader.ReadUnicode(length);
            }
            reader.Position = 8;
            var packetSize = reader.ReadInt32();
            var user = Field(40);
            var database = Field(68);
            if (string.IsNullOrEmpty(database))
            {
                // An empty database name falls back to master here, whereas SQL Server opens the
                // default database set for the login.
                database = "master";
            }
            var writer = new TdsWriter();
            // Only an empty user name is refused, and no password is checked, so any SQL login
            // with a non-empty name gets in; SQL Server checks the name and password against its
            // logins.
            if (string.IsNullOrEmpty(user))
            {
                writer.WriteError(new SqlServerError { Number = 18456, Class = 14, Message = "Login failed: this server takes SQL logins only." }, ServerName);
                writer.WriteDone(0xFD, TdsWriter.DoneError, 0, 0);
                return writer.ToArray();
            }
            try
            {
                Engine = new SqlSession(folder, database);
            }
            catch (Exception e)
            {
                writer.WriteError(new SqlServerError { Number = 4060, Class = 11, Message = $"Cannot open database \"{database}\" requested by the login. {e.Message}" }, ServerName);
                writer.WriteDone(0xFD, TdsWriter.DoneError, 0, 0);
                return writer.ToArray();
            }
            LoginDatabase = database;
            PacketSize = packetSize >= 512 && packetSize <= 32767 ? packetSize : 4096;
            Console.WriteLine($"login {user} to {database}");
            writer.WriteEnvChange(TdsWriter.EnvDatabase, database, "master");
            writer.WriteEnvChange(TdsWriter.EnvCollation, TdsWriter.Collation, new byte[0]);
            writer.WriteEnvChange(TdsWriter.EnvLanguage, "us_english", string.Empty);
            writer.WriteEnvChange(TdsWriter.EnvPacketSize, PacketSize.ToString(), "4096");
            writer.WriteLoginAck("Microsoft SQL Server");
            writer.WriteDone(0xFD, TdsWriter.DoneFinal, 0, 0);
            return writer.ToArray();
        }

        /// <summary>The RESETCONNECTION bit of a pooled connection's next request: back to the login's state.</summary>
        public void Reset(bool rollback)
        {
            // Only the open transaction, the temp tables and the current database are put back
            // here; SQL Server's connection reset also restores SET options and other session
            // state.
            if (rollback && Engine.InTransaction)
            {
                Engine.Rollback();
            }
            Engine.DropTempTables();
            if (!string.Equals(Engine.Database, LoginDatabase, StringComparison.OrdinalIgnoreCase))
            {
                Engine.ChangeDatabase(LoginDatabase);
            }
        }
    }
}
