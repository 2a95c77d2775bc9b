// Stand-in for Microsoft SQL Server, which can't be had here. It speaks just enough TDS for
// MsSqlCatalogCommand (System.Data.SqlClient): login, SQL batches and sp_executesql RPCs, int or text
// results and errors. Each database is a SQLite file; the master catalog is a SQLite file with the
// table sysdatabases (name, filename). Usage: SqlServer <port> <master catalog folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace Ixlevik.DBPL.Stubs.SqlServer
{
	/// <summary>
	/// a TDS listener on the loopback that runs the statements it receives in SQLite
	/// </summary>
	public static class Program
	{
		private static readonly object m_lock = new object();
		private static string m_master;

		private const string Quoted = @"N'((?:[^']|'')*)'";
		private static readonly Regex CreateDatabase = new Regex(@"CREATE DATABASE \[((?:[^\]]|\]\])*)\].*?FILENAME = " + Quoted + @".*?FILENAME = " + Quoted, RegexOptions.Singleline);
		private static readonly Regex AttachDatabase = new Regex(@"^\s*(?:exec\s+)?sp_attach_db\s+" + Quoted + @"\s*,\s*" + Quoted + @"\s*,\s*" + Quoted, RegexOptions.IgnoreCase);

		public static void Main(string[] args)
		{
			int port = int.Parse(args[0]);
			Directory.CreateDirectory(args[1]);
			m_master = Path.GetFullPath(Path.Combine(args[1], "master.db"));
			Run(m_master, "create table if not exists sysdatabases (name text primary key, filename text)", null);

			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("Listening on port {0}", port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		/// <summary>
		/// answers one client's messages until it disconnects
		/// </summary>
		private static void Serve(TcpClient client)
		{
			string database = null;
			using (client)
			{
				NetworkStream stream = client.GetStream();
				try
				{
					while (true)
					{
						byte type;
						byte[] message = ReadMessage(stream, out type);
						MemoryStream reply = new MemoryStream();
						BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
						if (type == 0x12)
						{
							// PRELOGIN: VERSION and ENCRYPTION = 2 (not supported)
							w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
						}
						else if (type == 0x10)
						{
							// Only the database name is taken from the login packet and no
							// credentials are checked, unlike SQL Server, which authenticates the
							// login.
							int offset = BitConverter.ToUInt16(message, 68);
							database = Encoding.Unicode.GetString(message, offset, BitConverter.ToUInt16(message, 70) * 2);
							w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
							byte[] program = Encoding.Unicode.GetBytes("SqlServer");
							w.Write((byte)0xAD);
							w.Write((ushort)(1 + 4 + 1 + program.Length + 4));
							w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(program.Length / 2) });
							w.Write(program);
							w.Write(new byte[] { 8, 0, 0, 0 });
							WriteDone(w, 0, 0);
						}
						else if (type == 0x01 || type == 0x03)
						{
							Execute(w, message, type == 0x03, database);
						}
						else
						{
							// Any other message type gets no reply at all, whereas SQL Server
							// answers an attention with a done token.
							continue;
						}
						Send(stream, reply.ToArray());
					}
				}
				catch (EndOfStreamException)
				{
				}
				catch (IOException)
				{
				}
			}
		}

		/// <summary>
		/// reads the packets of one message, up to the one marked end of message
		/// </summary>
		private static byte[] ReadMessage(Stream stream, out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			do
			{
				stream.ReadExactly(header);
				byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
				stream.ReadExactly(payload);
				message.Write(payload);
			}
			while ((header[1] & 0x01) == 0);
			type = header[0];
			return message.ToArray();
		}

		/// <summary>
		/// sends a reply as tabular result packets
		/// </summary>
		private static void Send(Stream stream, byte[] reply)
		{
			const int size = 4088;
			int offset = 0;
			do
			{
				int length = Math.Min(size, reply.Length - offset);
				bool last = offset + length == reply.Length;
				stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
				stream.Write(reply, offset, length);
				offset += length;
			}
			while (offset < reply.Length);
		}

		/// <summary>
		/// reads a SQL batch or an sp_executesql call, runs it and writes its results or its error
		/// </summary>
		private static void Execute(BinaryWriter w, byte[] message, bool rpc, string database)
		{
			BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
			r.ReadBytes(r.ReadInt32() - 4);
			string statement;
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			try
			{
				if (rpc)
				{
					r.ReadBytes(6);
					statement = ReadParameter(r, out _);
					ReadParameter(r, out _);
					while (r.BaseStream.Position < r.BaseStream.Length)
					{
						string name;
						object value = ReadParameter(r, out name);
						parameters[name] = value;
					}
				}
				else
				{
					statement = Encoding.Unicode.GetString(message, (int)r.BaseStream.Position, message.Length - (int)r.BaseStream.Position);
				}

				// One lock serialises every statement of every client, where SQL Server runs
				// sessions concurrently.
				lock (m_lock)
				{
					List<object[]> rows = Dispatch(statement, parameters, database);
					if (rows == null)
					{
						// Statements without a result set report zero rows affected, unlike SQL
						// Server, which reports the real count.
						WriteDone(w, 0, 0);
					}
					else
					{
						WriteRows(w, rows);
					}
				}
			}
			catch (Exception e)
			{
				byte[] text = Encoding.Unicode.GetBytes(e.Message);
				byte[] server = Encoding.Unicode.GetBytes("SqlServer");
				w.Write((byte)0xAA);
				w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
				// Every failure goes out with the same fixed error number, state and class and the
				// exception's message, not the specific error SQL Server would raise.
				w.Write(50000);
				w.Write(new byte[] { 1, 16 });
				w.Write((ushort)(text.Length / 2));
				w.Write(text);
				w.Write((byte)(server.Length / 2));
				w.Write(server);
				w.Write(new byte[] { 0, 1, 0, 0, 0 });
				WriteDone(w, 0x02, 0);
			}
		}

		/// <summary>
		/// reads one nvarchar RPC parameter
		/// </summary>
		private static string ReadParameter(BinaryReader r, out string name)
		{
			name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
			r.ReadByte();
			if (r.ReadByte() != 0xE7)
			{
				throw new NotSupportedException("Only nvarchar parameters are supported.");
			}
			ushort maxLength = r.ReadUInt16();
			r.ReadBytes(5);
			if (maxLength != 0xFFFF)
			{
				ushort length = r.ReadUInt16();
				return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
			}

			if (r.ReadUInt64() == ulong.MaxValue)
			{
				return null;
			}
			MemoryStream value = new MemoryStream();
			for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
			{
				value.Write(r.ReadBytes(chunk));
			}
			return Encoding.Unicode.GetString(value.ToArray());
		}

		/// <summary>
		/// creates or attaches a database, or runs the statement in the login's database
		/// </summary>
		/// <returns>the result rows, the column names first; null when the statement returns none</returns>
		private static List<object[]> Dispatch(string statement, Dictionary<string, object> parameters, string database)
		{
			Match match = CreateDatabase.Match(statement);
			if (match.Success)
			{
				string name = match.Groups[1].Value.Replace("]]", "]");
				// Creating a database whose name is already registered silently succeeds, whereas
				// SQL Server raises an error.
				if (FileOf(name) == null)
				{
					string data = LocalPath(match.Groups[2].Value);
					Run(data, "vacuum", null);
					File.WriteAllBytes(LocalPath(match.Groups[3].Value), new byte[0]);
					AddDatabase(name, data);
				}
				return null;
			}

			match = AttachDatabase.Match(statement);
			if (match.Success)
			{
				string name = match.Groups[1].Value.Replace("''", "'");
				string data = LocalPath(match.Groups[2].Value);
				if (FileOf(name) != null)
				{
					throw new InvalidOperationException(string.Format("Database '{0}' already exists.", name));
				}
				if (!File.Exists(data) || !File.Exists(LocalPath(match.Groups[3].Value)))
				{
					throw new FileNotFoundException("Device activation error: a database file is missing.");
				}
				AddDatabase(name, data);
				return null;
			}

			string file = m_master;
			if (!string.IsNullOrEmpty(database) && !string.Equals(database, "master", StringComparison.OrdinalIgnoreCase))
			{
				file = FileOf(database);
				if (file == null)
				{
					throw new InvalidOperationException(string.Format("Cannot open database \"{0}\" requested by the login.", database));
				}
			}
			return Run(file, statement, parameters);
		}

		private static string LocalPath(string quoted)
		{
			return quoted.Replace("''", "'").Replace('\\', '/');
		}

		private static string FileOf(string name)
		{
			List<object[]> rows = Run(m_master, "select filename from sysdatabases where name = @name", new Dictionary<string, object> { { "@name", name } });
			return rows.Count > 1 ? (string)rows[1][0] : null;
		}

		private static void AddDatabase(string name, string file)
		{
			Run(m_master, "insert into sysdatabases (name, filename) values (@name, @file)", new Dictionary<string, object> { { "@name", name }, { "@file", file } });
		}

		/// <summary>
		/// runs a statement in a SQLite file, with the master catalog attached as master
		/// </summary>
		/// <returns>the column names and the rows, or null when the statement returns no columns</returns>
		private static List<object[]> Run(string file, string statement, Dictionary<string, object> parameters)
		{
			// Each statement opens its own unpooled connection, so no transaction or setting
			// carries from one batch to the next, unlike a SQL Server session.
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
			{
				connection.Open();
				SqliteCommand command = connection.CreateCommand();
				if (file != m_master)
				{
					command.CommandText = "attach database @master as master";
					command.Parameters.AddWithValue("@master", m_master);
					command.ExecuteNonQuery();
					command.Parameters.Clear();
				}

				command.CommandText = statement.Replace("master..sysdatabases", file == m_master ? "sysdatabases" : "master.sysdatabases");
				foreach (KeyValuePair<string, object> parameter in parameters ?? new Dictionary<string, object>())
				{
					command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
				}
				using (SqliteDataReader reader = command.ExecuteReader())
				{
					if (reader.FieldCount == 0)
					{
						return null;
					}
					object[] names = new object[reader.FieldCount];
					for (int i = 0; i < names.Length; i++)
					{
						names[i] = reader.GetName(i);
					}
					List<object[]> rows = new List<object[]> { names };
					while (reader.Read())
					{
						object[] values = new object[reader.FieldCount];
						reader.GetValues(values);
						rows.Add(values);
					}
					return rows;
				}
			}
		}

		/// <summary>
		/// writes a result set: integer columns as int, the others as nvarchar
		/// </summary>
		private static void WriteRows(BinaryWriter w, List<object[]> rows)
		{
			object[] names = rows[0];
			bool[] isInt = new bool[names.Length];
			w.Write((byte)0x81);
			w.Write((ushort)names.Length);
			for (int i = 0; i < names.Length; i++)
			{
				// Column types are inferred from the values. A column is int only when it has rows
				// and every value is an integer, so an empty result is all nvarchar. SQL Server
				// sends each column's declared type.
				isInt[i] = rows.Count > 1 && rows.TrueForAll(row => row == names || row[i] is long);
				w.Write(0);
				w.Write((ushort)0);
				if (isInt[i])
				{
					w.Write((byte)0x38);
				}
				else
				{
					w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
				}
				w.Write((byte)((string)names[i]).Length);
				w.Write(Encoding.Unicode.GetBytes((string)names[i]));
			}

			for (int row = 1; row < rows.Count; row++)
			{
				w.Write((byte)0xD1);
				for (int i = 0; i < names.Length; i++)
				{
					object value = rows[row][i];
					if (isInt[i])
					{
						w.Write((int)(long)value);
					}
					else if (value is DBNull)
					{
						w.Write((ushort)0xFFFF);
					}
					else
					{
						byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
						w.Write((ushort)text.Length);
						w.Write(text);
					}
				}
			}
			WriteDone(w, 0x10, rows.Count - 1);
		}

		private static void WriteDone(BinaryWriter w, ushort status, long count)
		{
			w.Write((byte)0xFD);
			w.Write(status);
			w.Write((ushort)0);
			w.Write(count);
		}
	}
}
