/*
 * Tests the service manager's save, load, delete, count, list, transaction and filter operations
 * against a local PostgreSQL database. All of them go through the single DbPersistenceManager
 * instance that DbFixture initializes once for the "db" collection. Because that instance and its
 * database are shared, the collection runs without parallelization, and each test keeps its rows
 * apart with a random title or branch id rather than clearing tables. Writes follow
 * BeginTransaction, Save or Delete, then Commit, and are read back through title filters.
 */
using System;
using System.Collections;
using System.IO;
using Ixlevik.DBPL.Persistence;
using Xunit;

namespace Ixlevik.DBPL.Tests
{
	/// <summary>
	/// initializes the process-wide persistence manager once, against PostgreSQL
	/// </summary>
	public class DbFixture
	{
		/// <summary>
		/// Shared with the config-file test, so both managers point at the same database.
		/// </summary>
		internal const string ConnectionString = "Host=localhost;Database=ixlevik_dbpl;Username=postgres;Password=postgres";

		public DbFixture()
		{
			Hashtable properties = new Hashtable();
			properties["dialect"] = "NHibernate.Dialect.PostgreSQL83Dialect";
			properties["connection.driver_class"] = "NHibernate.Driver.NpgsqlDriver";
			properties["connection.connection_string"] = ConnectionString;
			// With "create", NHibernate drops and recreates the mapped schema when the session
			// factory is built, so each run starts from empty tables.
			properties["hbm2ddl.auto"] = "create";
			DbPersistenceManager.Instance.Init(properties, "Ixlevik.DBPL.Tests");
		}
	}

	/// <summary>
	/// Tests share one service manager and its transaction state, so running them in parallel would
	/// interleave their transactions.
	/// </summary>
	[CollectionDefinition("db", DisableParallelization = true)]
	public class DbCollection : ICollectionFixture<DbFixture>
	{
	}

	/// <summary>
	/// the persistence operations, through DbPersistenceManager.Instance.ServiceManager
	/// </summary>
	[Collection("db")]
	public class ServiceManagerTests
	{
		private IServiceManager m_sm = DbPersistenceManager.Instance.ServiceManager;

		private static string Unique()
		{
			// Exactly ten hex characters, which is the most Title accepts according to the
			// ValidatePropertiesLength test.
			return Guid.NewGuid().ToString("N").Substring(0, 10);
		}

		private static FindFilter ByTitle(string title)
		{
			return new FindFilter(typeof(Document), new FilterParameter[] { new FilterParameter("Title", title, true) });
		}

		/// <summary>
		/// Each save is committed in its own transaction, and the same instance is returned so
		/// callers can use its Id.
		/// </summary>
		private Document Saved(string title, int branchId = 0, int versionNo = 0, bool readOnly = false)
		{
			Document doc = new Document { Title = title, branchId = branchId, versionNo = versionNo, readOnly = readOnly };
			m_sm.BeginTransaction();
			m_sm.Save(doc);
			m_sm.Commit();
			return doc;
		}

		private int Count(string title)
		{
			return m_sm.GetCount(typeof(Document), ByTitle(title));
		}

		[Fact]
		public void Init_FromConfigFile_HandsOutServiceManagerOnlyAfterInit()
		{
			// The non-public constructor yields a second manager apart from Instance, and both
			// accessors must throw until Init has run.
			DbPersistenceManager manager = (DbPersistenceManager)Activator.CreateInstance(typeof(DbPersistenceManager), true);
			Assert.Throws<InvalidOperationException>(() => manager.ServiceManager);
			Assert.Throws<InvalidOperationException>(() => manager.CatalogCommand);

			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<hibernate-configuration xmlns=\"urn:nhibernate-configuration-2.2\"><session-factory>" +
				"<property name=\"dialect\">NHibernate.Dialect.PostgreSQL83Dialect</property>" +
				"<property name=\"connection.driver_class\">NHibernate.Driver.NpgsqlDriver</property>" +
				"<property name=\"connection.connection_string\">" + DbFixture.ConnectionString + "</property>" +
				"</session-factory></hibernate-configuration>");
			// The row is saved through the shared Instance but counted through this manager; both
			// use the same database.
			manager.Init(file, "Ixlevik.DBPL.Tests");
			string title = Unique();
			Saved(title);

			Assert.Equal(1, manager.ServiceManager.GetCount(typeof(Document), ByTitle(title)));
		}

		[Fact]
		public void Transaction_CommitSavesAndRollbackDiscards()
		{
			string title = Unique();
			Saved(title);
			Assert.Equal(1, Count(title));

			m_sm.BeginTransaction();
			m_sm.Save(new Document { Title = title });
			// The rollback discards the second save, so the count stays at one.
			m_sm.Rollback();
			Assert.Equal(1, Count(title));
		}

		[Fact]
		public void NestedTransaction_CommitsOnlyAtOutermostCommit()
		{
			string title = Unique();
			m_sm.BeginTransaction();
			m_sm.BeginTransaction();
			m_sm.Save(new Document { Title = title });
			// The inner Commit only closes the nested level, so the outer Rollback still discards
			// the save. In the second round, only the outer Commit writes it.
			m_sm.Commit();
			m_sm.Rollback();
			Assert.Equal(0, Count(title));

			m_sm.BeginTransaction();
			m_sm.BeginTransaction();
			m_sm.Save(new Document { Title = title });
			m_sm.Commit();
			m_sm.Commit();
			Assert.Equal(1, Count(title));
		}

		[Fact]
		public void SaveOrDelete_OutsideTransaction_Throws()
		{
			Document doc = Saved(Unique());
			// Assert.Throws matches the exact type, so these calls throw plain System.Exception.
			Assert.Throws<Exception>(() => m_sm.Save(new Document()));
			Assert.Throws<Exception>(() => m_sm.Delete(doc));
		}

		[Fact]
		public void Commit_StaleVersion_ThrowsStaleObjectStateException()
		{
			Document doc = Saved(Unique());
			// Both loaded objects start with the same version. After the first one commits, the
			// second still carries the old version, so its commit is rejected with the persistence
			// layer's exception wrapping NHibernate's.
			Document first = (Document)m_sm.Load(typeof(Document), doc.Id);
			Document second = (Document)m_sm.Load(typeof(Document), doc.Id);
			first.Title = "first";
			m_sm.BeginTransaction();
			m_sm.Save(first);
			m_sm.Commit();

			second.Title = "second";
			m_sm.BeginTransaction();
			m_sm.Save(second);
			StaleObjectStateException e = Assert.Throws<StaleObjectStateException>(() => m_sm.Commit());
			Assert.IsType<NHibernate.StaleObjectStateException>(e.InnerException);
		}

		[Fact]
		public void Load_ById_ReturnsObjectAndMissingIdThrows()
		{
			string title = Unique();
			Document doc = Saved(title);

			Assert.Equal(title, ((Document)m_sm.Load(typeof(Document), doc.Id)).Title);
			// int.MaxValue stands for an id no saved row has.
			Exception e = Assert.Throws<Exception>(() => m_sm.Load(typeof(Document), int.MaxValue));
			Assert.StartsWith("Load Failed", e.Message);
		}

		[Fact]
		public void Load_ByBranchAndVersion_ReturnsVersionOrTheWritableOne()
		{
			// A random branch id keeps this test's versions apart from rows left by earlier runs.
			int branchId = Random.Shared.Next(1, int.MaxValue);
			Saved("v1", branchId, 1, true);
			Saved("v2", branchId, 2, false);

			Assert.Equal("v1", ((Document)m_sm.Load(typeof(Document), branchId, 1)).Title);
			// Version 0 selects the writable document, here v2, not the read-only v1; version 3
			// does not exist and throws.
			Assert.Equal("v2", ((Document)m_sm.Load(typeof(Document), branchId, 0)).Title);
			Assert.Throws<Exception>(() => m_sm.Load(typeof(Document), branchId, 3));
		}

		[Fact]
		public void Delete_ByTypeAndIdOrByInstance_RemovesObject()
		{
			string title = Unique();
			Document first = Saved(title);
			Document second = Saved(title);

			m_sm.BeginTransaction();
			m_sm.Delete(typeof(Document), first.Id);
			m_sm.Delete(second);
			m_sm.Commit();
			Assert.Equal(0, Count(title));
		}

		[Fact]
		public void LoadList_AllPageOrFiltered_AndGetValue()
		{
			string title = Unique();
			Saved(title);
			Saved(title);
			Saved(title);

			// Zero for both paging arguments returns every row. With three matches, a page size of
			// 2 gives 2 rows on page 1 and the remaining 1 on page 2.
			Assert.Equal(m_sm.GetCount(typeof(Document), null), m_sm.LoadList(typeof(Document), 0, 0, null).Count);
			Assert.Equal(3, m_sm.LoadList(typeof(Document), 0, 0, ByTitle(title)).Count);
			Assert.Equal(2, m_sm.LoadList(typeof(Document), 2, 1, ByTitle(title)).Count);
			Assert.Single(m_sm.LoadList(typeof(Document), 2, 2, ByTitle(title)));

			string single = Unique();
			Assert.Equal(Saved(single).Id, ((Document)m_sm.GetValue(ByTitle(single))).Id);

			// Two documents now share this title, with versions 0 and 2. The default direction
			// lists version 2 first, and Ascending puts version 0 first.
			Saved(single, 0, 2);
			OrderedFindFilter ordered = new OrderedFindFilter(single);
			Assert.Equal("versionNo", ordered.orderByColumn);
			Assert.Equal(2, ((Document)m_sm.LoadList(typeof(Document), 0, 0, ordered)[0]).versionNo);
			ordered.orderDirection = OrderDirection.Ascending;
			Assert.Equal(0, ((Document)m_sm.LoadList(typeof(Document), 0, 0, ordered)[0]).versionNo);
		}

		[Fact]
		public void GetCount_AllOrFiltered()
		{
			int all = m_sm.GetCount(typeof(Document), null);
			string title = Unique();
			Saved(title);
			Saved(title);

			Assert.Equal(all + 2, m_sm.GetCount(typeof(Document), null));
			Assert.Equal(2, Count(title));
		}

		[Fact]
		public void Collection_LoadsAndCountsWithOrWithoutFilter()
		{
			Document doc = new Document { Title = Unique() };
			doc.Pages.Add(new Page { Text = "p1" });
			doc.Pages.Add(new Page { Text = "p2" });
			m_sm.BeginTransaction();
			m_sm.Save(doc);
			m_sm.Commit();

			Document parent = (Document)m_sm.Load(typeof(Document), doc.Id);
			// The filter string is applied to the lazy bag, so only the page with text p1 is
			// counted. LoadList on the collection leaves the bag initialized.
			Assert.Equal(2, m_sm.GetCount(parent, (IList)parent.Pages));
			Assert.Equal(1, m_sm.GetCount(parent, (IList)parent.Pages, "this.Text = 'p1'"));
			Assert.Equal(2, m_sm.LoadList(parent, (IList)parent.Pages).Count);
			Assert.True(NHibernate.NHibernateUtil.IsInitialized(parent.Pages));
		}

		[Fact]
		public void ValidatePropertiesLength_ThrowsOnlyWhenStringIsLongerThanColumn()
		{
			// Ten characters pass and eleven throw, so the Title column holds ten.
			m_sm.ValidatePropertiesLength(new Document { Title = "0123456789" });
			Assert.Throws<Exception>(() => m_sm.ValidatePropertiesLength(new Document { Title = "0123456789x" }));
		}

		[Fact]
		public void FindFilter_BuildsWhereClauseAndNeedsColumns()
		{
			FindFilter filter = new FindFilter(typeof(Document), new FilterParameter[] { new FilterParameter("Title", "a", true), new FilterParameter("branchId", "1", true) });

			// Both flagged parameters appear in the clause, joined by "and", with this exact
			// spacing.
			Assert.Equal("select obj from Ixlevik.DBPL.Tests.Document as obj WHERE obj. Title =: Title and obj. branchId =: branchId ", filter.SQLCommand(false));
			string title = Unique();
			Saved(title);
			// The saved document has branchId 0 and is still found once, so the branchId parameter
			// without the flag does not restrict the query.
			Assert.Single(m_sm.LoadList(typeof(Document), 0, 0, new FindFilter(typeof(Document), new FilterParameter[] { new FilterParameter("Title", title, true), new FilterParameter("branchId", "1") })));
			// A filter with no parameters is rejected at construction.
			Assert.Throws<ArgumentException>(() => new FindFilter(typeof(Document), new FilterParameter[0]));
		}

		[Fact]
		public void CatalogCommand_WithPostgreSqlDialect_Throws()
		{
			// Instance was initialized with the PostgreSQL dialect, and the catalog command is
			// refused with this message.
			InvalidOperationException e = Assert.Throws<InvalidOperationException>(() => DbPersistenceManager.Instance.CatalogCommand);
			Assert.Contains("not been properly initialized", e.Message);
		}
	}
}
