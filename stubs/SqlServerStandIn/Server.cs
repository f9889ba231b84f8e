// Stand-in for SQL Server: not the real server. It speaks enough of SQL Server's wire protocol (TDS)
// for System.Data.SqlClient and hands every statement to SQLite, one SQLite connection a client.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public class Server
	{
		SqliteConnection Db;
		NetworkStream Net;
		long TransactionId;

		///<summary>
		///SqlServerStandIn port file.db
		///</summary>
		public static void Main(string[] args)
		{
			Console.WriteLine("SQL Server stand-in on 127.0.0.1," + Listen(int.Parse(args[0]), args[1]));
			Thread.Sleep(Timeout.Infinite);
		}

		///<summary>
		///Listens on 127.0.0.1 at the port given (0 = any free one) and returns that port;
		///each client is served on a thread of its own.
		///</summary>
		public static int Listen(int port, string dbFile)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				while(true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => new Server().Serve(client, dbFile)) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		void Serve(TcpClient client, string dbFile)
		{
			client.NoDelay = true;
			Net = client.GetStream();
			// Closing the SQLite connection rolls back whatever the client left open.
			Db = new SqliteConnection("Data Source=" + dbFile + ";Pooling=False");
			try
			{
				Db.Open();
				Exec("CREATE TABLE IF NOT EXISTS procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)");
				while(true)
				{
					int type, status;
					byte[] m = ReadMessage(out type, out status);
					if((status & 0x08) != 0 && TransactionId != 0)
						EndTransaction("ROLLBACK");
					MemoryStream answer = new MemoryStream();
					BinaryWriter w = new BinaryWriter(answer);
					try
					{
						Answer(type, m, w);
					}
					catch(Exception e)
					{
						Error(w, e.Message);
						Done(w, type == 3 ? 0xFE : 0xFD, 2, 0, 0);
					}
					Send(answer.ToArray());
				}
			}
			catch(Exception)
			{
				// The client went away.
			}
			finally
			{
				Db.Dispose();
				client.Close();
			}
		}

		byte[] ReadMessage(out int type, out int status)
		{
			MemoryStream m = new MemoryStream();
			byte[] h = new byte[8];
			type = -1;
			status = 0;
			do
			{
				Net.ReadExactly(h, 0, 8);
				byte[] p = new byte[(h[2] << 8 | h[3]) - 8];
				Net.ReadExactly(p, 0, p.Length);
				m.Write(p, 0, p.Length);
				if(type < 0)
				{
					type = h[0];
					status = h[1];
				}
			}
			while((h[1] & 1) == 0);
			return m.ToArray();
		}

		void Send(byte[] data)
		{
			int at = 0;
			byte id = 1;
			do
			{
				int n = Math.Min(4088, data.Length - at);
				byte[] p = new byte[n + 8];
				p[0] = 4;
				p[1] = (byte)(at + n == data.Length ? 1 : 0);
				p[2] = (byte)((n + 8) >> 8);
				p[3] = (byte)(n + 8);
				p[6] = id++;
				Array.Copy(data, at, p, 8, n);
				Net.Write(p, 0, p.Length);
				at += n;
			}
			while(at < data.Length);
		}

		void Answer(int type, byte[] m, BinaryWriter w)
		{
			if(type == 0x12)
				// PRELOGIN: version 16.0, encryption not supported
				w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
			else if(type == 0x10)
			{
				// LOGIN7: any user and password; collation, LOGINACK and DONE
				EnvChange(w, 7, new byte[] { 9, 4, 0xD0, 0, 0x34 }, new byte[0]);
				string name = "SQL Server stand-in";
				w.Write((byte)0xAD);
				w.Write((short)(10 + 2 * name.Length));
				w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
				BVarChar(w, name);
				w.Write(new byte[] { 16, 0, 0, 0 });
				Done(w, 0xFD, 0, 0, 0);
			}
			else if(type == 0x01)
			{
				int at = BitConverter.ToInt32(m, 0);
				Run(Encoding.Unicode.GetString(m, at, m.Length - at), new List<SqliteParameter>(), w, 0xFD);
			}
			else if(type == 0x03)
				Rpc(m, w);
			else if(type == 0x0E)
				TransactionRequest(m, w);
			else if(type == 0x06)
				Done(w, 0xFD, 0x20, 0, 0);
		}

		///<summary>
		///Runs a batch or a procedure's body in SQLite; CREATE PROCEDURE keeps name and body in the
		///table procedures.
		///</summary>
		void Run(string sql, List<SqliteParameter> parameters, BinaryWriter w, int done)
		{
			Match procedure = Regex.Match(sql, @"^\s*CREATE\s+(OR\s+ALTER\s+)?PROC(?:EDURE)?\s+(?:dbo\.)?(\w+).*?\bAS\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if(procedure.Success)
			{
				sql = "INSERT " + (procedure.Groups[1].Success ? "OR REPLACE " : "") + "INTO procedures (name, body) VALUES (@name, @body)";
				parameters = new List<SqliteParameter> { new SqliteParameter("@name", procedure.Groups[2].Value), new SqliteParameter("@body", procedure.Groups[3].Value) };
			}
			SqliteCommand command = new SqliteCommand(sql, Db);
			command.Parameters.AddRange(parameters);
			using(SqliteDataReader r = command.ExecuteReader())
			{
				do
				{
					if(r.FieldCount > 0)
						ResultSet(r, w, done == 0xFE ? 0xFF : 0xFD);
				}
				while(r.NextResult());
				Done(w, done, r.RecordsAffected >= 0 ? 0x10 : 0, 0, r.RecordsAffected);
			}
		}

		///<summary>
		///COLMETADATA, ROWs and DONE of one result set; a column's type is chosen from its values:
		///4 or 8 = INTN, 9 = FLTN, 0 = NVARCHAR.
		///</summary>
		static void ResultSet(SqliteDataReader r, BinaryWriter w, int done)
		{
			List<object[]> rows = new List<object[]>();
			while(r.Read())
			{
				object[] row = new object[r.FieldCount];
				r.GetValues(row);
				rows.Add(row);
			}
			int[] types = new int[r.FieldCount];
			w.Write((byte)0x81);
			w.Write((short)r.FieldCount);
			for(int i = 0; i < r.FieldCount; i++)
			{
				int t = -1;
				foreach(object[] row in rows)
				{
					object v = row[i];
					// A column's wire type comes from the values it holds, so an integer column
					// with a value beyond 32 bits goes out as an 8-byte integer and one mixing
					// text with numbers goes out as nvarchar; SQL Server instead reports each
					// column's declared type.
					int k = v is long l ? (l == (int)l ? 4 : 8) : v is double ? 9 : v is DBNull ? t : 0;
					t = t < 0 ? k : t == 0 || k == 0 ? 0 : Math.Max(t, k);
				}
				if(t < 0)
				{
					string declared = r.GetDataTypeName(i).ToUpperInvariant();
					t = declared.Contains("INT") ? 4 : Regex.IsMatch(declared, "REAL|FLOA|DOUB") ? 9 : 0;
				}
				types[i] = t;
				w.Write(0);
				w.Write((short)1);
				if(t == 0)
					w.Write(new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
				else
					w.Write(new byte[] { (byte)(t == 9 ? 0x6D : 0x26), (byte)(t == 9 ? 8 : t) });
				BVarChar(w, r.GetName(i));
			}
			foreach(object[] row in rows)
			{
				w.Write((byte)0xD1);
				for(int i = 0; i < row.Length; i++)
				{
					object v = row[i];
					if(types[i] == 0)
					{
						byte[] s = v is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
						w.Write((ushort)(s == null ? 0xFFFF : s.Length));
						if(s != null)
							w.Write(s);
					}
					else if(v is DBNull)
						w.Write((byte)0);
					else if(types[i] == 9)
					{
						w.Write((byte)8);
						w.Write(Convert.ToDouble(v));
					}
					else
					{
						w.Write((byte)types[i]);
						if(types[i] == 4)
							w.Write((int)(long)v);
						else
							w.Write((long)v);
					}
				}
			}
			Done(w, done, 0x11, 0xC1, rows.Count);
		}

		///<summary>
		///sp_executesql (ProcID) or a stored procedure by name, with its parameters bound by name.
		///</summary>
		void Rpc(byte[] m, BinaryWriter w)
		{
			int at = BitConverter.ToInt32(m, 0);
			int length = BitConverter.ToUInt16(m, at);
			string name = length == 0xFFFF ? null : Encoding.Unicode.GetString(m, at + 2, 2 * length);
			at += length == 0xFFFF ? 6 : 4 + 2 * length;
			List<SqliteParameter> parameters = new List<SqliteParameter>();
			// Each parameter's status byte is skipped and no output values are sent back, whereas
			// SQL Server returns the values of output parameters after the call.
			while(at < m.Length && m[at] < 0x80)
			{
				string parameter = Encoding.Unicode.GetString(m, at + 1, 2 * m[at]);
				at += 2 + 2 * m[at];
				parameters.Add(new SqliteParameter(parameter, Value(m, ref at)));
			}
			string sql;
			if(name == null)
			{
				sql = (string)parameters[0].Value;
				parameters.RemoveRange(0, 2);
			}
			else
			{
				SqliteCommand command = new SqliteCommand("SELECT body FROM procedures WHERE name = @name", Db);
				command.Parameters.AddWithValue("@name", Regex.Replace(name, @"^dbo\.", "", RegexOptions.IgnoreCase));
				sql = command.ExecuteScalar() as string ?? throw new Exception("Could not find stored procedure '" + name + "'.");
			}
			Run(sql, parameters, w, 0xFE);
		}

		///<summary>
		///One RPC parameter value: INTN, FLTN, BITN or NVARCHAR, and nvarchar(max) in chunks.
		///</summary>
		static object Value(byte[] m, ref int at)
		{
			byte type = m[at++];
			if(type == 0xE7)
			{
				int max = BitConverter.ToUInt16(m, at);
				at += 7;
				MemoryStream s = new MemoryStream();
				if(max != 0xFFFF)
				{
					int n = BitConverter.ToUInt16(m, at);
					at += 2;
					if(n == 0xFFFF)
						return DBNull.Value;
					s.Write(m, at, n);
					at += n;
				}
				else
				{
					at += 8;
					if(BitConverter.ToInt64(m, at - 8) == -1)
						return DBNull.Value;
					for(int n; (n = BitConverter.ToInt32(m, at)) > 0; at += 4 + n)
						s.Write(m, at + 4, n);
					at += 4;
				}
				return Encoding.Unicode.GetString(s.ToArray());
			}
			int size = m[at + 1];
			at += 2 + size;
			int v = at - size;
			if(size == 0)
				return DBNull.Value;
			if(type == 0x26)
				return size == 4 ? BitConverter.ToInt32(m, v) : BitConverter.ToInt64(m, v);
			if(type == 0x6D)
				return size == 4 ? BitConverter.ToSingle(m, v) : BitConverter.ToDouble(m, v);
			if(type == 0x68)
				return m[v] != 0;
			// Non-null datetime or decimal values throw here, while SQL Server accepts both types.
			throw new NotSupportedException("Parameter type " + type);
		}

		///<summary>
		///Transaction manager: 5 BEGIN, 7 COMMIT, 8 ROLLBACK.
		///</summary>
		void TransactionRequest(byte[] m, BinaryWriter w)
		{
			int request = BitConverter.ToUInt16(m, BitConverter.ToInt32(m, 0));
			if(request == 5)
			{
				Exec("BEGIN");
				TransactionId = DateTime.UtcNow.Ticks;
				EnvChange(w, 8, BitConverter.GetBytes(TransactionId), new byte[0]);
			}
			else
			{
				byte[] id = BitConverter.GetBytes(TransactionId);
				EndTransaction(request == 7 ? "COMMIT" : "ROLLBACK");
				EnvChange(w, (byte)(request == 7 ? 9 : 10), new byte[0], id);
			}
			Done(w, 0xFD, 0, 0, 0);
		}

		void EndTransaction(string sql)
		{
			TransactionId = 0;
			Exec(sql);
		}

		void Exec(string sql)
		{
			new SqliteCommand(sql, Db).ExecuteNonQuery();
		}

		static void Done(BinaryWriter w, int token, int status, int command, long count)
		{
			w.Write((byte)token);
			w.Write((short)status);
			w.Write((short)command);
			w.Write(count);
		}

		static void EnvChange(BinaryWriter w, byte type, byte[] now, byte[] was)
		{
			w.Write((byte)0xE3);
			w.Write((short)(3 + now.Length + was.Length));
			w.Write(type);
			w.Write((byte)now.Length);
			w.Write(now);
			w.Write((byte)was.Length);
			w.Write(was);
		}

		/// <summary>
		/// Every failure is sent as error number 50000, state 1, severity 16 with the SQLite
		/// message, whereas SQL Server gives each kind of error its own number and wording.
		/// </summary>
		static void Error(BinaryWriter w, string message)
		{
			w.Write((byte)0xAA);
			w.Write((short)(14 + 2 * message.Length));
			w.Write(50000);
			w.Write((byte)1);
			w.Write((byte)16);
			w.Write((short)message.Length);
			w.Write(Encoding.Unicode.GetBytes(message));
			w.Write((short)0);
			w.Write(0);
		}

		static void BVarChar(BinaryWriter w, string s)
		{
			w.Write((byte)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}
	}
}
