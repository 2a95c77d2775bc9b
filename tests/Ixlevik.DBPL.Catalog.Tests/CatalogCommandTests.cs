/*
 * Runs the catalog commands against a SqlServer.dll process that the fixture launches on a free
 * loopback port in a fresh temporary folder. Before the tests run, the fixture hands the
 * process-wide DbPersistenceManager an NHibernate configuration with the MsSql2000 dialect. xUnit
 * builds the class fixture before the test class, so Init has run by the time the test's field
 * reads CatalogCommand. Results are checked through the command interface and through the files
 * the server writes.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ixlevik.DBPL.Persistence;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Ixlevik.DBPL.Catalog.Tests
{
	/// <summary>
	/// starts the SQL Server stand-in and initializes the persistence manager with the MsSql2000 dialect
	/// </summary>
	public class CatalogFixture : IDisposable
	{
		internal const string Database = "ixcatalog";
		/// <summary>
		/// A new folder per fixture keeps each run's config, master catalogs and database files
		/// apart from other runs.
		/// </summary>
		internal readonly string m_folder = Path.Combine(Path.GetTempPath(), "ixlevik-catalog-" + Guid.NewGuid().ToString("N"));
		internal readonly int m_port;
		private Process m_server;

		public CatalogFixture()
		{
			Directory.CreateDirectory(Path.Combine(m_folder, "config"));
			// Points the config home into the temp folder, where the tests look for the created
			// data and log files under config/Ixlevik/IxAdmin.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(m_folder, "config"));
			// Binding port 0 lets the OS choose a free loopback port, and the listener is stopped
			// again so the server can take it. m_port is reused on every restart, so the
			// connection string written below stays valid.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			m_port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			StartServer("master1");

			string file = Path.Combine(m_folder, "hibernate.cfg.xml");
			File.WriteAllText(file, "<hibernate-configuration xmlns=\"urn:nhibernate-configuration-2.2\"><session-factory>" +
				"<property name=\"dialect\">NHibernate.Dialect.MsSql2000Dialect</property>" +
				"<property name=\"connection.connection_string\">Server=localhost," + m_port + "; Database=" + Database + ";User Id=sa;Password=sa</property>" +
				"<property name=\"hbm2ddl.keywords\">none</property>" +
				"</session-factory></hibernate-configuration>");
			DbPersistenceManager.Instance.Init(file);
		}

		/// <summary>
		/// starts the stand-in with its master catalog in the given folder, stopping the one running
		/// </summary>
		internal void StartServer(string masterFolder)
		{
			// Stops any running server first, and ClearAllPools drops pooled connections to it so
			// later commands open new ones against the new process.
			Dispose();
			SqlConnection.ClearAllPools();
			m_server = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(AppContext.BaseDirectory, "SqlServer.dll"), m_port, Path.Combine(m_folder, masterFolder))) { RedirectStandardOutput = true });
			// Waits for the server's first line of output before returning, so no test connects to
			// a process that has only just been launched.
			m_server.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			if (m_server != null)
			{
				m_server.Kill();
				m_server.WaitForExit();
			}
		}
	}

	/// <summary>
	/// the catalog commands, through DbPersistenceManager.Instance.CatalogCommand against the stand-in
	/// </summary>
	public class CatalogCommandTests : IClassFixture<CatalogFixture>
	{
		private readonly CatalogFixture m_fixture;
		private readonly ICatalogCommand m_catalog = DbPersistenceManager.Instance.CatalogCommand;

		public CatalogCommandTests(CatalogFixture fixture)
		{
			m_fixture = fixture;
		}

		private string FileOf(string name)
		{
			return Path.Combine(m_fixture.m_folder, "config", "Ixlevik", "IxAdmin", name);
		}

		[Fact]
		public void CheckDatabase_IsTrueOnlyAfterCreateDatabase()
		{
			string name = "db" + Guid.NewGuid().ToString("N");
			Assert.False(m_catalog.CheckDatabase(name));

			m_catalog.CreateDatabase(name);
			Assert.True(m_catalog.CheckDatabase(name));
			Assert.True(File.Exists(FileOf(name + "_Data.MDF")));
			Assert.True(File.Exists(FileOf(name + "_Log.LDF")));
		}

		[Fact]
		public void ExecuteNonQuery_RunsInConfiguredDatabaseAndBadStatementThrows()
		{
			m_catalog.CreateDatabase(CatalogFixture.Database);
			m_catalog.ExecuteNonQuery("create table if not exists item (name text)");
			m_catalog.ExecuteNonQuery("insert into item (name) values ('first')");

			// The server keeps each database as a SQLite file, so the inserted row can be read
			// straight from the data file.
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + FileOf(CatalogFixture.Database + "_Data.MDF")))
			{
				connection.Open();
				SqliteCommand command = connection.CreateCommand();
				command.CommandText = "select count(*) from item where name = 'first'";
				Assert.True((long)command.ExecuteScalar() >= 1);
			}
			Assert.Throws<SqlException>(() => m_catalog.ExecuteNonQuery("insert into missing values (1)"));
		}

		[Fact]
		public void CreateDatabase_WithFilesPresent_SkipsOrAttaches()
		{
			string name = "db" + Guid.NewGuid().ToString("N");
			m_catalog.CreateDatabase(name);
			// Calling CreateDatabase again on an existing database does not fail.
			m_catalog.CreateDatabase(name);
			Assert.True(m_catalog.CheckDatabase(name));

			// Restarting with an empty master folder makes the server forget the database while
			// its files stay in the config folder, and CreateDatabase then registers it again from
			// those files.
			m_fixture.StartServer("master2");
			Assert.False(m_catalog.CheckDatabase(name));
			m_catalog.CreateDatabase(name);
			Assert.True(m_catalog.CheckDatabase(name));
		}
	}
}
