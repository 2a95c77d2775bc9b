/*
 * Runs server-level commands against SQL Server, using the connection string and command timeout
 * read from the NHibernate configuration given at construction. CreateDatabase looks for data and
 * log files in a per-user folder and tries to attach them; if it cannot, it runs a creation
 * script. Both paths connect through a connection string whose database entry is blanked, so they
 * can run before the target database exists. CheckDatabase counts matching names in the server's
 * database list through a bound parameter, while ExecuteNonQuery runs a statement against the
 * configured database. Every path builds its command through GetSqlCommand and opens and closes
 * its own connection per call.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Text;
using System.Configuration;
using System.IO;

namespace Ixlevik.DBPL.Persistence
{
	/// <summary>
	/// ms sql server catalog handling commands
	/// </summary>
	internal class MsSqlCatalogCommand : ICatalogCommand
	{
		/// <summary>
		/// Read again on each call for the connection string and the command timeout. No connection
		/// is kept between calls.
		/// </summary>
		private readonly NHibernate.Cfg.Configuration configuration;

		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="configuration">nhibernate configuration</param>
		internal MsSqlCatalogCommand(NHibernate.Cfg.Configuration configuration)
		{
			this.configuration = configuration;
		}

		/// <summary>
		/// {0} is the name escaped for N'...' literals, {1} is the escaped folder path and {2} is
		/// the name escaped for use inside brackets. For example, a name of a]b'c gives a]b''c for
		/// {0} and a]]b'c for {2}. The IF NOT EXISTS guard makes the script do nothing when the
		/// server already lists that name.
		/// </summary>
		private const string databaseCreationScriptTemplate = "IF NOT EXISTS(select 1 from master..sysdatabases where name = N'{0}')\n" +
			"begin\n" +
			"CREATE DATABASE [{2}] ON (NAME = N'{0}_Data', FILENAME = N'{1}\\{0}_Data.MDF', SIZE = 2, FILEGROWTH = 10%) LOG ON (NAME = N'{0}_Log', FILENAME = N'{1}\\{0}_Log.LDF', SIZE = 1, FILEGROWTH = 10%)\n" +
			"COLLATE SQL_Latin1_General_CP1_CI_AS\n" +
			"exec sp_dboption N'{0}', N'autoclose', N'true'\n" +
			"exec sp_dboption N'{0}', N'bulkcopy', N'false'exec sp_dboption N'{0}', N'trunc. log', N'true'exec sp_dboption N'{0}', N'torn page detection', N'true'exec sp_dboption N'{0}', N'read only', N'false'exec sp_dboption N'{0}', N'dbo use', N'false'exec sp_dboption N'{0}', N'single', N'false'exec sp_dboption N'{0}', N'autoshrink', N'true'exec sp_dboption N'{0}', N'ANSI null default', N'false'exec sp_dboption N'{0}', N'recursive triggers', N'false'exec sp_dboption N'{0}', N'ANSI nulls', N'false'exec sp_dboption N'{0}', N'concat null yields null', N'false'exec sp_dboption N'{0}', N'cursor close on commit', N'false'exec sp_dboption N'{0}', N'default to local cursor', N'false'exec sp_dboption N'{0}', N'quoted identifier', N'false'exec sp_dboption N'{0}', N'ANSI warnings', N'false'exec sp_dboption N'{0}', N'auto create statistics', N'true'exec sp_dboption N'{0}', N'auto update statistics', N'true'if(((@@microsoftversion / power(2, 24) = 8) and (@@microsoftversion & 0xffff >= 724)) or ((@@microsoftversion / power(2, 24) = 7) and (@@microsoftversion & 0xffff >= 1082)))" +
			"\texec sp_dboption N'{0}', N'db chaining', N'false'end";

		/// <summary>
		/// database creation script
		/// </summary>
		/// <param name="databaseName">database name</param>
		public void CreateDatabase(string databaseName)
		{
			// The files live in a fixed two-level subfolder of the current user's roaming
			// application data folder. The subfolder is joined with the platform separator, so the
			// same code works on any separator.
			string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
			string companyFolder = "Ixlevik";
			string productFolder = "IxAdmin";
			string ixlevikPath = String.Format("{0}{1}{2}", companyFolder, Path.DirectorySeparatorChar, productFolder);
			path = Path.Combine(path, ixlevikPath);
			string script;

			// Check if the directory already exists
			if (!Directory.Exists(path))
			{
				// Create a new one
				Directory.CreateDirectory(path);
			}
			else
			{
				// These paths are checked only when the folder already existed, because a newly
				// created folder cannot hold files. Both files present means an earlier database
				// can be attached instead of created.
				string pathMdf = Path.Combine(path, databaseName + "_Data.MDF");	//数据库存储路径
				string pathLdf = Path.Combine(path, databaseName + "_Log.LDF");

				// Check if the database already exists
				if (File.Exists(pathMdf) && File.Exists(pathLdf))
				{
					//attach database
					script = string.Format(databaseAttachScriptTemplate, QuoteLiteral(databaseName), QuoteLiteral(path));
					// A successful attach returns at once, so the creation script never runs after
					// it. Any attach error is swallowed and control falls through to creation.
					try 
					{
						ExecuteQuery(GetGeneralConnectionString(this.configuration.GetProperty("connection.connection_string")), script);
						return;
					}
					catch (Exception) 
					{
						//无法attach 跳过
					}
				}
				else {
					// The file probably had been deleted
					File.Delete(pathMdf);
					// If only one file or neither exists, both are deleted before creation.
					// Deleting an absent file raises no error, so a single leftover file is
					// removed without trouble.
					File.Delete(pathLdf);
				}
			}

			//创建数据库
			script = string.Format(databaseCreationScriptTemplate, QuoteLiteral(databaseName), QuoteLiteral(path), QuoteIdentifier(databaseName));
			// This line is reached when the folder was new, the files were incomplete or the
			// attach failed. It uses the database-less connection string because the target may
			// not exist yet.
			ExecuteQuery(GetGeneralConnectionString(this.configuration.GetProperty("connection.connection_string")), script);
		}

		/// <summary>
		/// The file names match the ones the creation template writes ({0}_Data.MDF and {0}_Log.LDF
		/// in folder {1}), so files created earlier are found here.
		/// </summary>
		private const string databaseAttachScriptTemplate = @"sp_attach_db N'{0}', N'{1}\{0}_Data.MDF', N'{1}\{0}_Log.LDF'";

		/// <summary>
		/// executes a database statement
		/// </summary>
		/// <param name="statement">statement</param>
		public void ExecuteNonQuery(string statement)
		{
			// Unlike the other commands, this one keeps the configured connection string as is, so
			// the statement runs in the configured database.
			ExecuteQuery(this.configuration.GetProperty("connection.connection_string"), statement);
		}

		/// <summary>
		/// generic query executor
		/// </summary>
		/// <param name="connectionString">connection string</param>
		/// <param name="statement">DML or DCL statement</param>
		private void ExecuteQuery(string connectionString, string statement) 
		{
			// The connection is declared outside the try so that finally can close it when opening
			// or executing throws. The catch rethrows the error unchanged.
			SqlConnection conn = null;

			try 
			{
				conn = new SqlConnection(connectionString);
				SqlCommand cmd = GetSqlCommand(conn, statement);
				
				// The using block disposes the command. The connection itself is closed in
				// finally.
				using (cmd) 
				{
					conn.Open();
					cmd.ExecuteNonQuery();
				}
			}
			catch(Exception) 
			{
				throw;
			}
			finally 
			{
				if (conn != null) 
				{
					conn.Close();
				}
			}
		}
		
		/// <summary>
		/// builds a sql command
		/// </summary>
		/// <param name="connection">Database connection</param>
		/// <param name="statement">sql statement</param>
		/// <returns>sql command</returns>
		private SqlCommand GetSqlCommand(SqlConnection connection, string statement)
		{
			SqlCommand command = new SqlCommand();

			command.Connection = connection;
			// A readable "command_timeout" value is used in seconds: for example, "30" gives 30. A
			// malformed or too-large value keeps the default of short.MaxValue (32767). A missing
			// property converts to 0, which SqlCommand treats as no time limit.
			string timeout = this.configuration.GetProperty("command_timeout");
			int commandTimeout = short.MaxValue;
			
			try 
			{
				commandTimeout = Convert.ToInt32(timeout);
			}		
			catch (ArgumentException) 
			{
			}
			catch (FormatException) 
			{
			}
			catch (OverflowException) 
			{
			}
			finally 
			{
				// This runs in finally, so a timeout is assigned on every path, including the
				// swallowed conversion errors.
				command.CommandTimeout = commandTimeout;
			}
			command.CommandText = statement;

			return command;
		}

		#region "Helper methods"

		/// <summary>
		/// verifies that the database exists
		/// </summary>
		/// <param name="databaseName">database name</param>
		/// <returns>true if database exists</returns>
		public bool CheckDatabase(string databaseName)
		{
			SqlConnection conn = null; //数据库连接

			// Every row is buffered as an object array before the count is read.
			ArrayList res = new ArrayList();

			try 
			{
				conn = new SqlConnection(GetGeneralConnectionString(this.configuration.GetProperty("connection.connection_string")));
				SqlCommand command = GetSqlCommand(conn, databaseVerificationScriptTemplate);
				// A null name is sent as an empty string.
				command.Parameters.AddWithValue("@databaseName", databaseName ?? string.Empty);
			
				using (command)
				{
					conn.Open();
					using (IDataReader reader = command.ExecuteReader())
					{
						while (reader.Read()) 
						{
							object[] values = new object[reader.FieldCount];
							reader.GetValues(values);
							res.Add(values);
						}
					}

					// count(*) returns one row with a single int column. The result is true only
					// when exactly one database has that name.
					int recordsNo = (int)(res[0] as object[])[0];
					return recordsNo == 1;
				}
			}
			catch (Exception) 
			{
				throw;
			}
			finally 
			{
				if (conn != null) 
				{
					conn.Close();
				}
			}
		}

		private const string databaseVerificationScriptTemplate = @"select count(*) from master..sysdatabases where name = @databaseName";

		/// <summary>
		/// parse generic database connection string
		/// </summary>
		/// <param name="connectionString">connection string</param>
		/// <returns>generic connection string</returns>
		private string GetGeneralConnectionString(string connectionString) 
		{
			// Splits the string on ';' and replaces any segment whose trimmed text starts with
			// "database" (any case) with "database=". For example,
			// "Server=.;Database=App;Integrated Security=true" becomes
			// "Server=.;database=;Integrated Security=true;", with a trailing ';' added after
			// every segment.
			StringBuilder sb = new StringBuilder();
			char separator = ';';
			foreach(string s in connectionString.Split(separator)) 
			{
				string current = s;

				if (s.Trim().StartsWith("database", StringComparison.OrdinalIgnoreCase))
				{
					current = "database=";
				}

				sb.Append(current);
				sb.Append(separator);
			}

			return sb.ToString();
		}

		/// <summary>
		/// escapes a value used inside a sql string literal
		/// </summary>
		/// <param name="value">value</param>
		/// <returns>escaped value</returns>
		private static string QuoteLiteral(string value)
		{
			// Doubles single quotes so a value stays inside an N'...' literal: O'Neil becomes
			// O''Neil. A null value stays null.
			return value == null ? null : value.Replace("'", "''");
		}

		/// <summary>
		/// escapes a value used inside a bracketed sql identifier
		/// </summary>
		/// <param name="value">value</param>
		/// <returns>escaped value</returns>
		private static string QuoteIdentifier(string value)
		{
			// Doubles closing brackets so a value stays inside [...]: a]b becomes a]]b. A null
			// value stays null.
			return value == null ? null : value.Replace("]", "]]");
		}

		#endregion
	}
}
