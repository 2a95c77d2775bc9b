using System;
using System.Collections;
using System.Collections.Specialized;
using Ixlevik.DBPL.Common;

namespace Ixlevik.DBPL.Persistence
{
	/// <summary>
	/// the database persistence manager entry class. Provides basic operations depending on configuration
	/// </summary>
	public class DbPersistenceManager
	{
		/// <summary>
		/// Volatile so that a thread reading the field outside the lock sees a fully built manager.
		/// The double-checked lock in Instance relies on this.
		/// </summary>
		private static volatile DbPersistenceManager instance = null;
		private static object syncRoot = new object();

		private NHibernate.Cfg.Configuration configuration;
		private IServiceManager serviceManager = null;
		private bool isInitialized = false;
		private HybridDictionary catalogs = new HybridDictionary();

		/// <summary>
		/// the class is implemented as singleton
		/// </summary>
		private DbPersistenceManager() 
		{
			configuration = new NHibernate.Cfg.Configuration();
		}

		/// <summary>
		/// singleton accessor method
		/// </summary>
		public static DbPersistenceManager Instance 
		{
			get 
			{
				if (instance == null) 
				{
					lock(syncRoot) 
					{
						// Checked again under the lock because two threads can both pass the outer
						// test. Only the first thread to enter creates the instance.
						if (instance == null) 
						{
							instance = new DbPersistenceManager();
						}
					}
				}

				return instance;
			}
		}

		/// <summary>
		/// initializes the database persistence manager
		/// </summary>
		/// <param name="configurationFile">configuration file path</param>
		public void Init(string configurationFile)
		{
			if (configurationFile == null) 
			{
				throw new ArgumentException();
			}

			// Serializes the Init overloads. Only the first successful call configures the
			// manager; later calls return without error, whatever file or assembly they pass.
			lock(this)
			{
				if (!this.isInitialized) 
				{
					// The configuration must be complete before ServiceManager builds its session
					// factory from it. isInitialized is set last, so if any step throws, the
					// manager stays uninitialized. Init may then be called again on the same
					// configuration, which is already modified.
					this.configuration.Configure(configurationFile);
					this.serviceManager = new ServiceManager(this.configuration);
					InitDbCatalog(this.configuration);
					this.isInitialized = true;
				}
			}
		}

		/// <summary>
		/// initializes the database persistence manager
		/// </summary>
		/// <param name="configurationFile">configuration file</param>
		/// <param name="assemblyName">entities assembly name</param>
		public void Init(string configurationFile, string assemblyName)
		{
			if (configurationFile == null) 
			{
				throw new ArgumentException();
			}
			
			lock(this)
			{
				if (!this.isInitialized)
				{
					this.configuration.Configure(configurationFile);
					this.configuration.AddAssembly(assemblyName);
					this.serviceManager = new ServiceManager(this.configuration);
					InitDbCatalog(this.configuration);
					this.isInitialized = true;
				}
			}
		}

		/// <summary>
		/// initializes the database persistence manager
		/// </summary>
		/// <param name="properties">persistence manager properties</param>
		/// <param name="entityClassesAsmName">entities assembly name</param>
		public void Init(IDictionary properties, string entityClassesAsmName)
		{
			// A null properties dictionary or a null entry value throws NullReferenceException
			// below, not ArgumentException.
			if (entityClassesAsmName == null || entityClassesAsmName == string.Empty) 
			{
				throw new ArgumentException();
			}

			lock(this)
			{
				if (!this.isInitialized)
				{
					foreach(DictionaryEntry entry in properties) 
					{
						configuration.SetProperty(entry.Key.ToString(), entry.Value.ToString());
					}

					configuration.AddAssembly(entityClassesAsmName);
					this.serviceManager = new ServiceManager(this.configuration);
					InitDbCatalog(this.configuration);
					this.isInitialized = true;
				}
			}
		}

		/// <summary>
		/// service manager accessor method
		/// </summary>
		/// <returns>service manager</returns>
		public IServiceManager ServiceManager
		{
			get 
			{
				if (!this.isInitialized)
				{
					throw new InvalidOperationException(Common.Constants.NotInitialized);
				}

				return this.serviceManager;
			}
		}

		/// <summary>
		/// catalog command accessor method
		/// </summary>
		public ICatalogCommand CatalogCommand
		{
			get 
			{
				if (!this.isInitialized)
				{
					throw new InvalidOperationException(Common.Constants.NotInitialized);
				}

				// The catalog is chosen by the configured dialect string. Only
				// "NHibernate.Dialect.MsSql2000Dialect" is registered, and HybridDictionary
				// compares keys case-sensitively, so any other value gives ImproperConfiguration.
				ICatalogFactory catalogFactory = (ICatalogFactory)catalogs[this.configuration.GetProperty("dialect")];
				if (catalogFactory == null) 
				{
					throw new InvalidOperationException(Constants.ImproperConfiguration);
				}

				return catalogFactory.CreateCatalog();
			}
		}

		private void InitDbCatalog(NHibernate.Cfg.Configuration cfg)
		{
			ICatalogFactory factory = new MsSqlCatalogFactory(cfg);
			// Add throws on a duplicate key. This runs only once because every caller is guarded
			// by isInitialized.
			catalogs.Add(factory.Key, factory);
		}

		/// <summary>
		/// catalog factory interface definition
		/// </summary>
		private interface ICatalogFactory
		{
			ICatalogCommand CreateCatalog();
			string Key
			{
				get;
			}
		}

		/// <summary>
		/// sql server catalog factory
		/// </summary>
		private class MsSqlCatalogFactory : ICatalogFactory
		{
			private readonly string key;
			private readonly NHibernate.Cfg.Configuration configuration;

			internal MsSqlCatalogFactory(NHibernate.Cfg.Configuration configuration)
			{
				this.configuration = configuration;
				this.key = "NHibernate.Dialect.MsSql2000Dialect";
			}

			public ICatalogCommand CreateCatalog()
			{
				return new MsSqlCatalogCommand(configuration);
			}

			public string Key
			{
				get 
				{
					return key;
				}
			}
		}
	}
}
