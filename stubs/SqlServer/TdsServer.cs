// Stand-in for SQL Server: a plain TDS listener on 127.0.0.1 that answers the two statements
// torvaRexResolver sends (the table's rowguid column from sys.columns, and sp_showrowreplicainfo)
// from replica metadata in a DataSet XML file, filtered by @tablename and @rowguid.
// It accepts any sign-in without checking it and keeps the session unencrypted.
// Usage: mono SqlServer.exe <port> <replicas.xml>
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public static class TdsServer
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public static void Main(string[] args)
        {
            var data = new DataSet();
            data.ReadXml(args[1]);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + args[0]);
            Serve(listener, data);
        }

        public static void Serve(TcpListener listener, DataSet data)
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Talk(client.GetStream(), data)) { IsBackground = true }.Start();
            }
        }

        static void Talk(NetworkStream stream, DataSet data)
        {
            using (stream)
                while (true)
                {
                    int type;
                    byte[] message = Read(stream, out type);
                    if (message == null) return;
                    var reply = new MemoryStream();
                    var w = new BinaryWriter(reply);
                    if (type == 0x12) // PRELOGIN: VERSION, ENCRYPTION = NOT_SUP
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2 });
                    else if (type == 0x10) // LOGIN7
                        Login(message, w);
                    else if (type != 3 || !Answer(message, data, w)) // RPC
                        return;
                    Send(stream, reply.ToArray());
                }
        }

        static void Login(byte[] message, BinaryWriter w)
        {
            string database = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
            // The database named in LOGIN7 is accepted and echoed back without checking that it
            // exists, unlike SQL Server, which rejects a login to an unknown database.
            EnvChange(w, 1, database);
            string name = "SQL Server stand-in";
            w.Write((byte)0xAD); w.Write((ushort)(10 + 2 * name.Length)); w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, name); w.Write(new byte[] { 14, 0, 0, 0 });
            EnvChange(w, 4, "4096");
            w.Write((byte)0xE3); w.Write((ushort)8); w.Write((byte)7); w.Write((byte)5); w.Write(Collation); w.Write((byte)0);
            Done(w, 0, 0);
        }

        static bool Answer(byte[] message, DataSet data, BinaryWriter w)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
            // Any request other than sp_executesql, or any statement other than the two handled
            // below, makes Talk close the connection without an error token, unlike SQL Server,
            // which replies with an error and keeps the session open.
            if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10) return false; // sp_executesql
            r.ReadUInt16();
            string statement = null;
            var values = new Dictionary<string, string>();
            while (r.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                r.ReadByte();
                if (r.ReadByte() != 0xE7) return false; // NVARCHAR
                r.ReadBytes(7);
                string value = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16()));
                if (statement == null) statement = value; else values[name] = value;
            }
            string table = values["@tablename"];
            if (statement.Contains("sys.columns"))
                Result(w, Rows(data, "RowGuidColumn", table, null), new[] { "name" }, false);
            else if (statement.Contains("sp_showrowreplicainfo"))
            {
                // Replica metadata is only read from the file, so changes made on the server are
                // never reflected, unlike sp_showrowreplicainfo on a real server.
                Result(w, Rows(data, "RowVersion", table, values["@rowguid"]), new[] { "server_name", "db_name", "version", "current_state" }, true);
                Result(w, Rows(data, "ColumnVersion", table, values["@rowguid"]), new[] { "server_name", "db_name", "version", "colname" }, false);
            }
            else return false;
            return true;
        }

        static DataRow[] Rows(DataSet data, string name, string table, string rowguid)
        {
            if (data.Tables[name] == null) return new DataRow[0];
            return data.Tables[name].Rows.Cast<DataRow>().Where(row => Is(row, "table_name", table) && (rowguid == null || Is(row, "rowguid", rowguid))).ToArray();
        }

        static bool Is(DataRow row, string column, string value)
        {
            return string.Equals(row[column].ToString(), value, StringComparison.OrdinalIgnoreCase);
        }

        static void Result(BinaryWriter w, DataRow[] rows, string[] columns, bool more)
        {
            w.Write((byte)0x81); w.Write((ushort)columns.Length);
            foreach (string column in columns)
            {
                w.Write(0u); w.Write((ushort)1);
                if (column == "version") { w.Write((byte)0x26); w.Write((byte)4); } // INTN
                else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
                BVarChar(w, column);
            }
            foreach (DataRow row in rows)
            {
                w.Write((byte)0xD1);
                foreach (string column in columns)
                    if (column == "version") { w.Write((byte)4); w.Write(int.Parse(row[column].ToString())); }
                    else { byte[] text = Encoding.Unicode.GetBytes(row[column].ToString()); w.Write((ushort)text.Length); w.Write(text); }
            }
            Done(w, more ? 0x11 : 0x10, rows.Length);
        }

        static void EnvChange(BinaryWriter w, byte type, string value)
        {
            w.Write((byte)0xE3); w.Write((ushort)(3 + 2 * value.Length)); w.Write(type); BVarChar(w, value); w.Write((byte)0);
        }

        static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length); w.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Done(BinaryWriter w, int status, long count)
        {
            w.Write((byte)0xFD); w.Write((ushort)status); w.Write((ushort)0); w.Write(count);
        }

        static byte[] Read(Stream stream, out int type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!Fill(stream, header)) return null;
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, body)) return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int done = 0, read; done < buffer.Length; done += read)
                if ((read = stream.Read(buffer, done, buffer.Length - done)) <= 0) return false;
            return true;
        }

        static void Send(Stream stream, byte[] payload)
        {
            int offset = 0, packet = 0;
            do
            {
                int size = Math.Min(4088, payload.Length - offset);
                bool last = offset + size == payload.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, (byte)++packet, 0 }, 0, 8);
                stream.Write(payload, offset, size);
                offset += size;
            } while (offset < payload.Length);
        }
    }
}
