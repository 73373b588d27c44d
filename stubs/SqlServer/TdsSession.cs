// SQL Server stand-in (see Program.cs): one session of a connection -- a MARS (SMP) session, or the connection
// itself without MARS. It joins the client's packets into messages, answers them in order on its own thread
// (SQL batch, RPC sp_executesql, transaction manager, bulk load, attention) and sends the replies within the
// client's SMP window.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsSession
    {
        private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;

        private readonly TdsConnection connection;
        private readonly bool mars;
        private readonly BlockingCollection<TdsMessage> messages = new BlockingCollection<TdsMessage>();
        private TdsMessage incoming;
        private MemoryStream incomingData;
        private uint sendSequence;
        private uint clientWindow = 4;
        private uint received;
        private bool finished;
        private string bulkTable;

        public readonly ushort Id;

        public TdsSession(TdsConnection connection, ushort id, bool mars)
        {
            this.connection = connection;
            this.mars = mars;
            Id = id;
            new Thread(Work) { IsBackground = true, Name = "TDS session " + id }.Start();
        }

        /// <summary>The window the stand-in grants the client: four packets past those received.</summary>
        public uint ReceiveWindow
        {
            get { lock (this) { return received + 4; } }
        }

        /// <summary>One TDS packet (header included); a message is handed on at its end-of-message packet.</summary>
        public void Receive(byte[] packet)
        {
            lock (this)
            {
                received++;
            }
            if (incoming == null)
            {
                incoming = new TdsMessage { Type = packet[0], Status = packet[1] };
                incomingData = new MemoryStream();
            }
            incomingData.Write(packet, 8, packet.Length - 8);
            if ((packet[1] & TdsMessage.StatusEndOfMessage) != 0)
            {
                incoming.Data = incomingData.ToArray();
                messages.Add(incoming);
                incoming = null;
            }
        }

        public void UpdateWindow(uint window)
        {
            lock (this)
            {
                clientWindow = window;
                Monitor.PulseAll(this);
            }
        }

        public void Finish()
        {
            messages.CompleteAdding();
            lock (this)
            {
                finished = true;
                Monitor.PulseAll(this);
            }
        }

        private void Work()
        {
            try
            {
                foreach (var message in messages.GetConsumingEnumerable())
                {
                    Send(Answer(message));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // the connection is gone
            }
        }

        private void Send(byte[] reply)
        {
            var payload = connection.PacketSize - 8;
            for (var offset = 0; offset == 0 || offset < reply.Length; offset += payload)
            {
                var length = Math.Min(payload, reply.Length - offset);
                var packet = new byte[8 + length];
                packet[0] = 0x04; // tabular result
                packet[1] = offset + length >= reply.Length ? TdsMessage.StatusEndOfMessage : (byte)0;
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                // The SPID bytes stay zero and every packet carries packet id 1, whereas SQL
                // Server puts the session's SPID in the header and numbers its packets in turn.
                packet[6] = 1;
                Array.Copy(reply, offset, packet, 8, length);
                if (!mars)
                {
                    connection.Write(packet);
                    continue;
                }
                uint sequence, window;
                lock (this)
                {
                    while (sendSequence >= clientWindow && !finished && !connection.Closed)
                    {
                        Monitor.Wait(this, 1000);
                    }
                    sequence = sendSequence++;
                    window = received + 4;
                }
                connection.WriteSmp(TdsConnection.SmpData, Id, sequence, window, packet);
            }
        }

        private byte[] Answer(TdsMessage message)
        {
            var writer = new TdsWriter();
            // An attention waits in the queue behind the messages sent before it, so it cancels
            // nothing and is only acknowledged, unlike SQL Server, which stops the running
            // request.
            if (message.Type == TdsMessage.Attention)
            {
                writer.WriteDone(Done, TdsWriter.DoneAttention, 0, 0);
                return writer.ToArray();
            }
            lock (connection.EngineLock)
            {
                var engine = connection.Engine;
                try
                {
                    if ((message.Status & (TdsMessage.StatusResetConnection | TdsMessage.StatusResetConnectionSkipTran)) != 0)
                    {
                        connection.Reset((message.Status & TdsMessage.StatusResetConnectionSkipTran) == 0);
                    }
                    var wasInTransaction = engine.InTransaction;
                    var database = engine.Database;
                    var reader = new TdsReader(message.Data);
                    switch (message.Type)
                    {
                        case TdsMessage.SqlBatch:
                            reader.ReadAllHeaders();
                            var text = reader.ReadUnicode((message.Data.Length - reader.Position) / 2);
                            if (IsInsertBulk(text))
                            {
                                writer.WriteDone(Done, TdsWriter.DoneFinal, 0, 0);
                                break;
                            }
                            var results = engine.Execute(text, new List<BatchParameter>());
                            WriteStateChanges(writer, wasInTransaction, database);
                            WriteResults(writer, results, Done, false);
                            break;
                        case TdsMessage.Rpc:
                            AnswerRpc(reader, writer, wasInTransaction, database);
                            break;
                        case TdsMessage.TransactionManager:
                            AnswerTransactionRequest(reader, writer);
                            break;
                        case TdsMessage.BulkLoad:
                            AnswerBulkLoad(reader, writer);
                            break;
                        default:
                            throw new NotSupportedException($"TDS message type 0x{message.Type:X2} is not supported");
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"session {Id}: {e.GetType().Name}: {e.Message}");
                    writer = new TdsWriter();
                    var number = e.Data["Number"] is int n ? n : 50000;
                    writer.WriteError(new SqlServerError { Number = number, Message = e.Message }, TdsConnection.ServerName);
                    writer.WriteDone(Done, TdsWriter.DoneError, 0, 0);
                }
            }
            return writer.ToArray();
        }

        private void AnswerRpc(TdsReader reader, TdsWriter writer, bool wasInTransaction, string database)
        {
            reader.ReadAllHeaders();
            var nameLength = reader.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : reader.ReadUnicode(nameLength);
            reader.ReadUInt16(); // option flags
            var parameters = new List<BatchParameter>();
            while (!reader.AtEnd)
            {
                var name = reader.ReadBVarChar();
                // The status byte, which marks output parameters, is dropped, so no RETURNVALUE
                // token comes back for them as it would from SQL Server.
                reader.ReadByte(); // status
                var type = reader.ReadTypeInfo();
                parameters.Add(new BatchParameter
                {
                    Name = name, Type = type.ColumnType, Value = reader.ReadValue(type)
                });
            }
            // Only sp_executesql is run, by procedure id 10 or by a name ending in it; any other
            // procedure, system procedures included, gets error 2812, which SQL Server gives only
            // for a procedure that does not exist.
            if (procedure != "#10" && !procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                writer.WriteError(new SqlServerError { Number = 2812, Message = $"Could not find stored procedure '{procedure}'." },
                    TdsConnection.ServerName);
                writer.WriteDone(DoneProc, TdsWriter.DoneError, 0, 0);
                return;
            }
            // @stmt, then the declaration @params, then the parameters themselves
            var statement = Convert.ToString(parameters[0].Value);
            var results = connection.Engine.Execute(statement, parameters.Count > 2 ? parameters.GetRange(2, parameters.Count - 2) : new List<BatchParameter>());
            WriteStateChanges(writer, wasInTransaction, database);
            WriteResults(writer, results, DoneInProc, true);
            var failed = results.Exists(r => r.Error != null);
            if (!failed)
            {
                writer.WriteReturnStatus(0);
            }
            writer.WriteDone(DoneProc, failed ? TdsWriter.DoneError : TdsWriter.DoneFinal, 0, 0);
        }

        private void AnswerTransactionRequest(TdsReader reader, TdsWriter writer)
        {
            reader.ReadAllHeaders();
            var request = reader.ReadUInt16();
            var engine = connection.Engine;
            var beginAgain = false;
            switch (request)
            {
                case 5: // TM_BEGIN_XACT: isolation level, name
                    // The isolation level and transaction name are read and not applied, unlike
                    // SQL Server, which sets the level for the new transaction.
                    reader.ReadByte();
                    reader.ReadBVarChar();
                    beginAgain = true;
                    break;
                case 7: // TM_COMMIT_XACT: name, flags (1: begin a new one: isolation level, name)
                case 8: // TM_ROLLBACK_XACT
                    reader.ReadBVarChar();
                    beginAgain = !reader.AtEnd && (reader.ReadByte() & 1) != 0;
                    var descriptor = BitConverter.GetBytes(connection.TransactionDescriptor);
                    if (request == 7)
                    {
                        engine.Commit();
                        writer.WriteEnvChange(TdsWriter.EnvCommitTransaction, new byte[0], descriptor);
                    }
                    else
                    {
                        engine.Rollback();
                        writer.WriteEnvChange(TdsWriter.EnvRollbackTransaction, new byte[0], descriptor);
                    }
                    break;
                default:
                    // Other requests, such as savepoints or distributed transactions, end in an
                    // error here but are handled by SQL Server.
                    throw new NotSupportedException($"transaction manager request {request} is not supported");
            }
            if (beginAgain)
            {
                engine.BeginTransaction();
                writer.WriteEnvChange(TdsWriter.EnvBeginTransaction, BitConverter.GetBytes(++connection.TransactionDescriptor), new byte[0]);
            }
            writer.WriteDone(Done, TdsWriter.DoneFinal, 0, 0);
        }

        /// <summary>SqlBulkCopy's "insert bulk [table] ([column] type, ...)": the bulk-load message that follows goes to that table.</summary>
        private bool IsInsertBulk(string text)
        {
            text = text.TrimStart();
            if (!text.StartsWith("insert bulk ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Only the last part of a dotted or bracketed name is kept, so schema and database
            // qualifiers are not resolved as in SQL Server, and the column list and WITH options
            // after the name are not read.
            var position = "insert bulk ".Length;
            var part = string.Empty;
            while (position < text.Length && text[position] != '(' && !char.IsWhiteSpace(text[position]))
            {
                if (text[position] == '[')
                {
                    var end = position + 1;
                    part = string.Empty;
                    while (end < text.Length && (text[end] != ']' || (end + 1 < text.Length && text[end + 1] == ']')))
                    {
                        part += text[end];
                        end += text[end] == ']' ? 2 : 1;
                    }
                    position = end + 1;
                }
                else if (text[position] == '.')
                {
                    part = string.Empty;
                    position++;
                }
                else
                {
                    part += text[position++];
                }
            }
            bulkTable = part;
            return true;
        }

        private void AnswerBulkLoad(TdsReader reader, TdsWriter writer)
        {
            var types = new List<TdsTypeInfo>();
            var names = new List<string>();
            var rows = new List<object[]>();
            while (!reader.AtEnd)
            {
                var token = reader.ReadByte();
                if (token == 0x81) // COLMETADATA
                {
                    var count = reader.ReadUInt16();
                    for (var i = 0; i < count && count != 0xFFFF; i++)
                    {
                        reader.ReadInt32(); // user type
                        reader.ReadUInt16(); // flags
                        types.Add(reader.ReadTypeInfo());
                        names.Add(reader.ReadBVarChar());
                    }
                }
                else if (token == 0xD1) // ROW
                {
                    var row = new object[types.Count];
                    for (var i = 0; i < row.Length; i++)
                    {
                        row[i] = reader.ReadValue(types[i]);
                    }
                    rows.Add(row);
                }
                else
                {
                    break; // DONE
                }
            }
            var inserted = connection.Engine.BulkInsert(bulkTable, names, rows);
            writer.WriteDone(Done, TdsWriter.DoneCount, 0, inserted);
        }

        /// <summary>ENVCHANGE for what a batch changed: the transaction (BEGIN/COMMIT/ROLLBACK in text) and the database (USE).</summary>
        private void WriteStateChanges(TdsWriter writer, bool wasInTransaction, string database)
        {
            var engine = connection.Engine;
            if (wasInTransaction && !engine.InTransaction)
            {
                writer.WriteEnvChange(TdsWriter.EnvCommitTransaction, new byte[0], BitConverter.GetBytes(connection.TransactionDescriptor));
            }
            else if (!wasInTransaction && engine.InTransaction)
            {
                writer.WriteEnvChange(TdsWriter.EnvBeginTransaction, BitConverter.GetBytes(++connection.TransactionDescriptor), new byte[0]);
            }
            if (!string.Equals(database, engine.Database, StringComparison.OrdinalIgnoreCase))
            {
                writer.WriteEnvChange(TdsWriter.EnvDatabase, engine.Database, database);
            }
        }

        /// <summary>Each statement's result set and DONE token; <paramref name="more"/> when more tokens follow the last.</summary>
        private static void WriteResults(TdsWriter writer, List<StatementResult> results, byte doneToken, bool more)
        {
            for (var i = 0; i < results.Count; i++)
            {
                var result = results[i];
                var status = i < results.Count - 1 || more ? TdsWriter.DoneMore : TdsWriter.DoneFinal;
                if (result.Error != null)
                {
                    writer.WriteError(result.Error, TdsConnection.ServerName);
                    writer.WriteDone(doneToken, (ushort)(status | TdsWriter.DoneError), 0, 0);
                }
                else if (result.ResultSet != null && result.ResultSet.Columns.Count > 0)
                {
                    writer.WriteColumnMetadata(result.ResultSet);
                    foreach (var row in result.ResultSet.Rows)
                    {
                        writer.WriteRow(result.ResultSet, row);
                    }
                    writer.WriteDone(doneToken, (ushort)(status | TdsWriter.DoneCount), TdsWriter.CmdSelect, result.ResultSet.Rows.Count);
                }
                else if (result.RowsAffected >= 0)
                {
                    // Every row count goes out with the INSERT command code, even for UPDATE or
                    // DELETE, where SQL Server uses the code for that statement.
                    writer.WriteDone(doneToken, (ushort)(status | TdsWriter.DoneCount), TdsWriter.CmdInsert, result.RowsAffected);
                }
                else
                {
                    writer.WriteDone(doneToken, status, 0, 0);
                }
            }
            if (results.Count == 0 && !more)
            {
                writer.WriteDone(doneToken, TdsWriter.DoneFinal, 0, 0);
            }
        }
    }
}
