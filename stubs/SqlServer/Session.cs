// Part of the SQL Server stand-in (see Program.cs).
// One client connection: PRELOGIN, LOGIN7, and the requests that follow (SQL batch, RPC,
// transaction manager, attention). The T-SQL itself is run by Engine.cs and Sqlite.cs.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>An argument of a procedure call; for an OUTPUT one, Value holds the result afterwards.</summary>
    sealed class CallArg
    {
        public string Name;
        public object Value;
        public bool Output;
        public string Target;    // the caller's variable an EXEC ... OUTPUT writes back to
        public byte[] TypeInfo;  // RPC only: the TYPE_INFO the client sent, used for RETURNVALUE
        public int Ordinal;
    }

    sealed partial class Session
    {
        static long lastTransaction;
        static readonly object SessionsLock = new object();

        readonly TcpClient client;
        readonly NetworkStream ns;
        readonly Store store;
        readonly TdsWriter Out = new TdsWriter();
        int packetSize = 4096;
        string loginDb;
        string Db;              // the current database
        int Err;                // @@ERROR
        bool requestError;      // an ERROR went out in this request: the final DONE carries the error bit
        SQLiteConnection conn;  // opened per request; kept while a transaction is open
        string connDb;
        bool inTransaction;
        long transactionId;

        public Session(TcpClient client, Store store)
        {
            this.client = client;
            this.store = store;
            ns = client.GetStream();
        }

        /// <summary>One line on standard output per request and per error, for the log.</summary>
        void Log(string text)
        {
            text = text.Replace("\r", " ").Replace("\n", " ");
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + GetHashCode().ToString("x") + " " + Db + "] " + (text.Length > 300 ? text.Substring(0, 300) + "..." : text));
        }

        string ServerName => Environment.MachineName + "\\" + Program.Instance;

        public void Run()
        {
            try
            {
                TdsMessage m;
                while ((m = TdsIo.Read(ns)) != null)
                {
                    if ((m.Status & 0x08) != 0) Reset();
                    Handle(m);
                    Out.Send(ns, packetSize);
                }
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine(e); }
            finally
            {
                EndTransaction(false);
                client.Close();
            }
        }

        void Handle(TdsMessage m)
        {
            switch (m.Type)
            {
                case 18: PreLogin(); break;
                case 16: Login(m.Data); break;
                case 1: Batch(m.Data); break;
                case 3: Rpc(m.Data); break;
                case 14: TransactionRequest(m.Data); break;
                case 6: Out.Done(0xFD, 0x20, 0); break;
                default:
                    Error(new SqlError(8009, "The stand-in does not handle TDS packets of type " + m.Type + "."), null);
                    Out.Done(0xFD, 0x02, 0);
                    break;
            }
        }

        /// <summary>The connection pool's reset flag: back to the login's database, open transaction rolled back.</summary>
        void Reset()
        {
            // Only the open transaction and the current database are reset here, while SQL
            // Server's connection reset also clears session state such as SET options and
            // temporary tables.
            EndTransaction(false);
            Db = loginDb;
        }

        void PreLogin()
        {
            var v = Tds.VersionParts(store.Version);
            var data = new List<byte[]>
            {
                new byte[] { (byte)v[0], (byte)v[1], (byte)(v[2] >> 8), (byte)v[2], 0, 0 }, // VERSION
                new byte[] { 0x02 },      // ENCRYPTION: not supported
                new byte[] { 0x00 },      // INSTOPT
                new byte[] { 0, 0, 0, 0 },// THREADID
                new byte[] { 0x00 },      // MARS off
            };
            int offset = data.Count * 5 + 1;
            var payload = new MemoryStream();
            for (int i = 0; i < data.Count; i++)
            {
                payload.WriteByte((byte)i);
                payload.WriteByte((byte)(offset >> 8)); payload.WriteByte((byte)offset);
                payload.WriteByte(0); payload.WriteByte((byte)data[i].Length);
                offset += data[i].Length;
            }
            payload.WriteByte(0xFF);
            foreach (var d in data) payload.Write(d, 0, d.Length);
            Out.Raw(payload.ToArray());
        }

        void Login(byte[] data)
        {
            // LOGIN7 is read only for the packet size and the database name. The user name and
            // password are never checked, so every login succeeds when its database exists,
            // whereas SQL Server authenticates it.
            int requested = BitConverter.ToInt32(data, 8);
            int dbOffset = BitConverter.ToUInt16(data, 68), dbLength = BitConverter.ToUInt16(data, 70);
            string wanted = Encoding.Unicode.GetString(data, dbOffset, dbLength * 2);
            if (wanted == "") wanted = "master";
            string db = store.Find(wanted);
            if (db == null)
            {
                Out.Message(true, 4060, "Cannot open database \"" + wanted + "\" requested by the login. The login failed.", ServerName, "", 1);
                Out.Done(0xFD, 0x02, 0);
                return;
            }
            loginDb = Db = db;
            int size = requested < 512 ? 4096 : Math.Min(requested, 32767);
            Out.EnvChange(1, db, "master");
            Out.Collation7();
            Out.EnvChange(4, size.ToString(), packetSize.ToString());
            Out.LoginAck(store.Version);
            Out.Done(0xFD, 0, 0);
            Out.Send(ns, packetSize); // the new size applies from the next message on
            packetSize = size;
        }

        void Batch(byte[] data)
        {
            var r = new TdsReader(data);
            r.SkipAllHeaders();
            string text = Encoding.Unicode.GetString(data, r.Pos, data.Length - r.Pos);
            Log("batch: " + text);
            requestError = false;
            var scope = new Scope { Depth = 0 };
            try { RunBatch(text, scope); }
            catch (Exception e) { Error(e, scope); }
            finally { EndRequest(); }
            Out.Done(0xFD, requestError ? 0x02 : 0, 0);
        }

        void Rpc(byte[] data)
        {
            var r = new TdsReader(data);
            r.SkipAllHeaders();
            requestError = false;
            int nameLength = r.U16();
            // Of the well-known procedure IDs only 10 is mapped, to sp_executesql. Any other ID
            // becomes '?' and fails as an unknown procedure, whereas SQL Server also runs
            // sp_prepare, sp_execute and the rest.
            string name = nameLength == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Ucs2(nameLength);
            r.U16(); // option flags
            var args = new List<CallArg>();
            int ret = 0;
            bool called = false;
            try
            {
                while (!r.AtEnd)
                {
                    var a = new CallArg { Name = r.BVarChar(), Ordinal = args.Count };
                    a.Output = (r.U8() & 0x01) != 0;
                    a.Value = r.ParamValue(out a.TypeInfo);
                    if (a.Name == "") a.Name = null;
                    args.Add(a);
                }
                Log("rpc " + name + "(" + string.Join(", ", args.ConvertAll(a => a.Name + "=" + Tds.ToText(a.Value))) + ")");
                ret = CallProc(name, args, 1, () => called = true);
            }
            catch (Exception e) { Error(e, null); }
            finally { EndRequest(); }
            if (called)
            {
                Out.ReturnStatus(ret);
                foreach (var a in args)
                    if (a.Output) Out.ReturnValue(a.Ordinal, a.Name ?? "", a.TypeInfo, a.Value);
            }
            Out.Done(0xFE, requestError ? 0x02 : 0, 0);
        }

        void TransactionRequest(byte[] data)
        {
            var r = new TdsReader(data);
            r.SkipAllHeaders();
            int type = r.U16();
            Log("transaction request " + type);
            requestError = false;
            try
            {
                if (type == 5) // TM_BEGIN_XACT
                {
                    if (inTransaction) throw new SqlError(8009, "The stand-in does not nest transactions.");
                    Execute(Conn(), "BEGIN");
                    inTransaction = true;
                    lock (SessionsLock) transactionId = ++lastTransaction;
                    Out.EnvChangeBytes(8, BitConverter.GetBytes(transactionId), new byte[0]);
                }
                else if (type == 7 || type == 8) // TM_COMMIT_XACT, TM_ROLLBACK_XACT
                {
                    long id = transactionId;
                    EndTransaction(type == 7);
                    Out.EnvChangeBytes(type == 7 ? 9 : 10, new byte[0], BitConverter.GetBytes(id));
                }
                else throw new SqlError(8009, "The stand-in does not handle transaction request " + type + ".");
            }
            catch (Exception e) { Error(e, null); }
            Out.Done(0xFD, requestError ? 0x02 : 0, 0);
        }

        /// <summary>Commits or rolls back the open transaction, if any, and lets go of the SQLite file.</summary>
        void EndTransaction(bool commit)
        {
            try
            {
                if (inTransaction && conn != null) Execute(conn, commit ? "COMMIT" : "ROLLBACK");
            }
            finally
            {
                inTransaction = false;
                CloseConn();
            }
        }

        void EndRequest()
        {
            if (!inTransaction) CloseConn();
        }

        /// <summary>The SQLite connection to the current database, opened on first use in a request.</summary>
        SQLiteConnection Conn()
        {
            if (conn != null && string.Equals(connDb, Db, StringComparison.OrdinalIgnoreCase)) return conn;
            if (inTransaction) throw new SqlError(8009, "The stand-in cannot change databases inside a transaction.");
            CloseConn();
            conn = store.Open(Db);
            connDb = Db;
            Functions.Bind(conn, this);
            return conn;
        }

        void CloseConn()
        {
            if (conn == null) return;
            conn.Dispose();
            conn = null;
        }

        /// <summary>Any failure while running a request, as the T-SQL error the client is sent.</summary>
        static SqlError AsSqlError(Exception e)
        {
            if (e is SqlError) return (SqlError)e;
            if (e is SQLiteException) return Translate((SQLiteException)e);
            return new SqlError(50000, e.GetType().Name + ": " + e.Message);
        }

        void Error(Exception error, Scope scope)
        {
            for (var x = AsSqlError(error); x != null; x = x.Next)
            {
                Log("error " + x.Number + ": " + x.Message);
                Out.Message(true, x.Number, x.Message, ServerName, scope?.Proc, 1);
            }
            requestError = true;
        }
    }
}
